// Stand-in for Il2CppInterop: the interop layer through which the plug-in sees the engine's objects.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppSystem
{
    /// <summary>
    /// These interop types wrap plain managed objects. Il2CppType.Of wraps the managed Type,
    /// registering a type only records it in a set, and pointers are made-up counter values rather
    /// than native addresses.
    /// </summary>
    public class Type
    {
        internal readonly System.Type Managed;
        internal Type(System.Type t) { Managed = t; }
    }
}

namespace Il2CppInterop.Runtime
{
    public static class Il2CppType
    {
        public static Il2CppSystem.Type Of<T>() => new Il2CppSystem.Type(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.Injection
{
    public static class ClassInjector
    {
        internal static readonly HashSet<System.Type> Registered = new();
        public static void RegisterTypeInIl2Cpp<T>() where T : class => Registered.Add(typeof(T));
    }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long _next = 0x1000;
        public IntPtr Pointer { get; }
        public Il2CppObjectBase(IntPtr pointer) { Pointer = pointer != IntPtr.Zero ? pointer : NewPointer(); }
        internal static IntPtr NewPointer() => new IntPtr(Interlocked.Add(ref _next, 16));
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : IEnumerable<T>
    {
        protected readonly T[] Items;
        protected Il2CppArrayBase(T[] items) { Items = items; }
        public int Length => Items.Length;
        public T this[int i] => Items[i];
        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => Items.GetEnumerator();
        internal T[] ToManaged() => (T[])Items.Clone();
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(T[] items) : base(items) { }
        public static implicit operator Il2CppReferenceArray<T>(T[] items) => items == null ? null : new Il2CppReferenceArray<T>(items);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(T[] items) : base(items) { }
        public static implicit operator Il2CppStructArray<T>(T[] items) => items == null ? null : new Il2CppStructArray<T>(items);
    }
}
