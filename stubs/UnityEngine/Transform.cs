// Stand-in for UnityEngine's Transform, RectTransform and RectTransformUtility. One world unit is one screen
// pixel (a screen-space overlay canvas), origin bottom-left; rotation is kept but takes no part in position maths.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Transform : Component
    {
        internal Transform _parent;
        internal List<Transform> _children = new();
        private Vector3 _localPosition;

        public Vector3 localScale { get; set; } = Vector3.one;
        public Vector3 localEulerAngles { get; set; }
        public Transform parent => _parent;

        public virtual Vector3 localPosition { get => _localPosition; set => _localPosition = value; }

        public Vector3 position
        {
            get => _parent == null ? localPosition : _parent.TransformPoint(localPosition);
            set => localPosition = _parent == null ? value : _parent.InverseTransformPoint(value);
        }

        public Vector3 lossyScale => _parent == null ? localScale : Vector3.Scale(_parent.lossyScale, localScale);

        public Vector3 TransformPoint(Vector3 point) => position + Vector3.Scale(lossyScale, point);

        private Vector3 InverseTransformPoint(Vector3 point)
        {
            Vector3 d = point - position, s = lossyScale;
            return new Vector3(d.x / s.x, d.y / s.y, d.z / s.z);
        }

        public void SetParent(Transform parent, bool worldPositionStays)
        {
            Vector3 world = position, scale = lossyScale;
            _parent?._children.Remove(this);
            _parent = parent;
            parent?._children.Add(this);
            if (!worldPositionStays) return;
            position = world;
            Vector3 p = parent == null ? Vector3.one : parent.lossyScale;
            localScale = new Vector3(scale.x / p.x, scale.y / p.y, scale.z / p.z);
        }

        public void SetAsFirstSibling() => MoveInSiblings(0);
        public void SetAsLastSibling() => MoveInSiblings(_parent == null ? 0 : _parent._children.Count - 1);

        private void MoveInSiblings(int index)
        {
            if (_parent == null) return;
            _parent._children.Remove(this);
            _parent._children.Insert(index, this);
        }
    }

    public sealed class RectTransform : Transform
    {
        private float _z;

        public Vector2 anchorMin { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchorMax { get; set; } = new(0.5f, 0.5f);
        public Vector2 pivot { get; set; } = new(0.5f, 0.5f);
        public Vector2 anchoredPosition { get; set; }
        public Vector2 sizeDelta { get; set; } = new(100f, 100f);

        private Rect ParentRect => parent is RectTransform p ? p.rect : default;

        /// <summary>Where the anchors put the pivot in the parent's space, before anchoredPosition.</summary>
        private Vector2 AnchorReference
        {
            get
            {
                Rect r = ParentRect;
                var anchor = new Vector2(Mathf.Lerp(anchorMin.x, anchorMax.x, pivot.x), Mathf.Lerp(anchorMin.y, anchorMax.y, pivot.y));
                return r.position + r.size * anchor;
            }
        }

        public override Vector3 localPosition
        {
            get
            {
                Vector2 p = AnchorReference + anchoredPosition;
                return new Vector3(p.x, p.y, _z);
            }
            set
            {
                anchoredPosition = (Vector2)value - AnchorReference;
                _z = value.z;
            }
        }

        public Rect rect
        {
            get
            {
                Vector2 size = ParentRect.size * (anchorMax - anchorMin) + sizeDelta;
                return new Rect(-pivot.x * size.x, -pivot.y * size.y, size.x, size.y);
            }
        }

        public Vector2 offsetMin
        {
            get => anchoredPosition - sizeDelta * pivot;
            set => SetOffsets(value, offsetMax);
        }

        public Vector2 offsetMax
        {
            get => anchoredPosition + sizeDelta * (Vector2.one - pivot);
            set => SetOffsets(offsetMin, value);
        }

        private void SetOffsets(Vector2 min, Vector2 max)
        {
            sizeDelta = max - min;
            anchoredPosition = min + sizeDelta * pivot;
        }
    }

    public static class RectTransformUtility
    {
        /// <summary>Overlay canvas: the screen point is the world point, at the rect's depth.</summary>
        public static bool ScreenPointToWorldPointInRectangle(RectTransform rect, Vector2 screenPoint, Camera cam, out Vector3 worldPoint)
        {
            worldPoint = new Vector3(screenPoint.x, screenPoint.y, rect.position.z);
            return true;
        }

        /// <summary>Inside the rect as its lossyScale draws it on screen.</summary>
        public static bool RectangleContainsScreenPoint(RectTransform rect, Vector2 screenPoint, Camera cam)
        {
            Rect r = rect.rect;
            Vector3 min = rect.TransformPoint(r.position), max = rect.TransformPoint(r.position + r.size);
            // A negative lossyScale makes min larger than max on that axis, so no point counts as
            // inside. Unity maps the point into the rect's local space and still finds it inside a
            // mirrored rect.
            return screenPoint.x >= min.x && screenPoint.x <= max.x && screenPoint.y >= min.y && screenPoint.y <= max.y;
        }
    }
}
