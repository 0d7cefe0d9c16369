// Stand-in for UnityEngine's object model (Object, GameObject, Component, Behaviour, MonoBehaviour, CanvasGroup,
// Camera). An engine: no renderer, only the scene tree and its state.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    [Flags]
    public enum HideFlags { None = 0, DontUnloadUnusedAsset = 32 }

    public class Object : Il2CppObjectBase
    {
        private string _name = "";

        public virtual string name { get => _name; set => _name = value; }
        public HideFlags hideFlags { get; set; }

        /// <summary>As in Unity: a destroyed object equals null.</summary>
        public static bool operator ==(Object a, Object b)
        {
            bool aNull = a is null || a.Pointer == IntPtr.Zero;
            bool bNull = b is null || b.Pointer == IntPtr.Zero;
            return aNull || bNull ? aNull && bNull : ReferenceEquals(a, b);
        }

        public static bool operator !=(Object a, Object b) => !(a == b);
        /// <summary>
        /// Equals is plain reference identity here, so a destroyed object is not Equals(null) even
        /// though == calls it null. In Unity, Equals compares the same way == does.
        /// </summary>
        public override bool Equals(object other) => ReferenceEquals(this, other);
        public override int GetHashCode() => RuntimeHelpers.GetHashCode(this);

        /// <summary>
        /// Deep-clones the GameObject with its children and components, and points every field that
        /// referred to an object inside the original hierarchy at that object's clone.
        /// </summary>
        public static GameObject Instantiate(GameObject original, Transform parent, bool worldPositionStays)
        {
            var clones = new Dictionary<Object, Object>();
            GameObject copy = CloneTree(original, clones);
            foreach (Object clone in clones.Values)
                for (Type t = clone.GetType(); t != typeof(Il2CppObjectBase); t = t.BaseType!)
                    foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                        if (f.GetValue(clone) is Object target && clones.TryGetValue(target, out Object mapped))
                            f.SetValue(clone, mapped);
            Transform root = copy.transform;
            root._parent = null;
            root.SetParent(parent, worldPositionStays);
            return copy;
        }

        private static GameObject CloneTree(GameObject original, Dictionary<Object, Object> clones)
        {
            var copy = (GameObject)original.CloneWithNewPointer();
            clones[original] = copy;
            copy._components = original._components.Select(c =>
            {
                var k = (Component)c.CloneWithNewPointer();
                clones[c] = k;
                return k;
            }).ToList();
            copy.transform._children = original.transform._children
                .Select(child => CloneTree(child.gameObject, clones).transform).ToList();
            return copy;
        }

        /// <summary>Destroys the object; a GameObject takes its components and children along and leaves its parent.</summary>
        public static void Destroy(Object obj)
        {
            // Everything below happens at once, unlike Unity, where Destroy takes effect only
            // after the current frame's Update.
            if (obj == null) return;
            if (obj is GameObject go)
            {
                Transform t = go.transform;
                t._parent?._children.Remove(t);
                t._parent = null;
                DestroyTree(go);
            }
            else
            {
                if (obj is Component c) c._gameObject._components.Remove(c);
                obj.ReleasePointer();
            }
        }

        private static void DestroyTree(GameObject go)
        {
            foreach (Transform child in go.transform._children) DestroyTree(child._gameObject);
            foreach (Component c in go._components) c.ReleasePointer();
            go.ReleasePointer();
        }
    }

    public sealed class GameObject : Object
    {
        internal List<Component> _components = new();
        private bool _active = true;

        public GameObject(string name)
        {
            this.name = name;
            Attach(new Transform());
        }

        public Transform transform => (Transform)_components[0];
        public bool activeSelf => _active;
        public bool activeInHierarchy => _active && (transform.parent == null || transform.parent._gameObject.activeInHierarchy);

        /// <summary>
        /// Only the flag changes here. Unity would also run OnEnable or OnDisable on the object's
        /// behaviours.
        /// </summary>
        public void SetActive(bool value) => _active = value;

        /// <summary>A RectTransform replaces the Transform, keeping its place in the tree.</summary>
        public T AddComponent<T>() where T : Component, new()
        {
            var component = new T();
            if (component is Transform rt && _components.Count > 0)
            {
                Transform old = transform;
                rt._parent = old._parent;
                rt._children = old._children;
                foreach (Transform child in rt._children) child._parent = rt;
                if (old._parent != null) old._parent._children[old._parent._children.IndexOf(old)] = rt;
                _components.RemoveAt(0);
                old.ReleasePointer();
                _components.Insert(0, rt);
                component._gameObject = this;
                return component;
            }
            Attach(component);
            return component;
        }

        private void Attach(Component component)
        {
            component._gameObject = this;
            _components.Add(component);
        }

        public T GetComponent<T>() where T : class => _components.OfType<T>().FirstOrDefault();

        /// <summary>Self first, then the children depth-first in sibling order.</summary>
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive)
        {
            var found = new List<T>();
            Collect(this, includeInactive, found);
            return new Il2CppArrayBase<T>(found.ToArray());
        }

        private static void Collect<T>(GameObject go, bool includeInactive, List<T> found)
        {
            if (!includeInactive && !go.activeInHierarchy) return;
            found.AddRange(go._components.OfType<T>());
            foreach (Transform child in go.transform._children) Collect(child._gameObject, includeInactive, found);
        }
    }

    public class Component : Object
    {
        internal GameObject _gameObject;

        /// <summary>Like Unity, a destroyed component throws on use instead of answering.</summary>
        public GameObject gameObject => Pointer != IntPtr.Zero ? _gameObject : throw new NullReferenceException($"The {GetType().Name} has been destroyed.");
        public Transform transform => gameObject.transform;
        public override string name { get => gameObject.name; set => gameObject.name = value; }

        public T GetComponent<T>() where T : class => gameObject.GetComponent<T>();
        public Il2CppArrayBase<T> GetComponentsInChildren<T>(bool includeInactive) => gameObject.GetComponentsInChildren<T>(includeInactive);
    }

    public class Behaviour : Component
    {
        public bool enabled { get; set; } = true;
    }

    public class MonoBehaviour : Behaviour { }

    public sealed class Camera : Behaviour { }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
    }
}
