// Stand-in for Il2CppInterop and the game's Il2CppSystem types: plain managed objects with a made-up Pointer
// that is new for each object, casts that are plain C# casts, and arrays and lists that are managed ones.
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _count;

        public System.IntPtr Pointer { get; internal set; } = Next();

        internal static System.IntPtr Next() => new System.IntPtr(++_count);

        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        private readonly T[] _items;

        internal Il2CppArrayBase(T[] items) { _items = items; }

        public int Length => _items.Length;
        public T this[int index] => _items[index];
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)_items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }
}

namespace Il2CppSystem
{
    public class Type
    {
        internal readonly System.Type Managed;

        internal Type(System.Type managed) { Managed = managed; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T> { }
}
