// Stand-in for Il2CppInterop and Il2CppSystem, which no registry serves here: only the members
// the plug-in calls. Each game object has its own non-zero Pointer, as an IL2CPP object does;
// the collections hand on to .NET's.
using System;
using System.Threading;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long lastPointer;

        public IntPtr Pointer { get; } = new IntPtr(Interlocked.Increment(ref lastPointer));
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public sealed class Il2CppStringArray
    {
        private readonly string[] items;

        public Il2CppStringArray(string[] items) => this.items = items;

        public int Length => items.Length;

        public string this[int index] => items[index];
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : System.Collections.Generic.List<T>
    {
    }

    public class Dictionary<TKey, TValue> : System.Collections.Generic.Dictionary<TKey, TValue>
    {
    }
}
