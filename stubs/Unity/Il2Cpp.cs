// Plain stand-in for Il2CppInterop written for this project, so the mod builds and runs without the engine.
using System;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        /// <summary>
        /// This is a plain C# as-cast; Il2CppInterop checks the native object's class and wraps it
        /// anew, giving null on a mismatch.
        /// </summary>
        public T TryCast<T>() where T : class => this as T;
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppReferenceArray<T> where T : class
    {
        private readonly T[] items;

        public Il2CppReferenceArray(T[] items) { this.items = items ?? Array.Empty<T>(); }

        public T this[int index] { get => items[index]; set => items[index] = value; }
        public int Length => items.Length;

        public static implicit operator Il2CppReferenceArray<T>(T[] array) => array == null ? null : new Il2CppReferenceArray<T>(array);
    }

    public class Il2CppStructArray<T> where T : struct
    {
        private readonly T[] items;

        public Il2CppStructArray(T[] items) { this.items = items ?? Array.Empty<T>(); }

        public T this[int index] { get => items[index]; set => items[index] = value; }
        public int Length => items.Length;

        public static implicit operator Il2CppStructArray<T>(T[] array) => array == null ? null : new Il2CppStructArray<T>(array);
    }
}
