// Stand-in for Il2CppInterop (the loader's IL2CPP interop layer) and the Il2CppSystem collections it
// wraps: every wrapped object has a native Pointer, which is zero once the object is gone.
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _nextPointer;

        public nint Pointer { get; private set; } = (nint)System.Threading.Interlocked.Increment(ref _nextPointer);

        /// <summary>The native object is gone: the wrapper stays, its pointer becomes zero.</summary>
        internal void ReleasePointer() => Pointer = System.IntPtr.Zero;

        /// <summary>A copy of this wrapper around a new native object.</summary>
        internal Il2CppObjectBase CloneWithNewPointer()
        {
            var copy = (Il2CppObjectBase)MemberwiseClone();
            copy.Pointer = (nint)System.Threading.Interlocked.Increment(ref _nextPointer);
            return copy;
        }
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private readonly T[] _items;

        public Il2CppArrayBase(T[] items) => _items = items;

        public int Length => _items.Length;
        public T this[int index] => _items[index];
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => _items.GetEnumerator();
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(T[] items) : base(items) { }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T>
    {
        private readonly System.Collections.Generic.List<T> _items = new();

        public int Count => _items.Count;
        public T this[int index] => _items[index];
        public void Add(T item) => _items.Add(item);
    }
}
