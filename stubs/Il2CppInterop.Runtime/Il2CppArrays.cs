// Stand-in for Il2CppInterop.Runtime (not the real interop layer): game-side arrays, here plain wrappers over managed arrays (no copy is made).
using System;
using System.Collections;
using System.Collections.Generic;

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    public class Il2CppArrayBase<T> : Il2CppObjectBase, IEnumerable<T>
    {
        protected readonly T[] Items;

        protected Il2CppArrayBase(T[] items) { Items = items; }

        public int Length => Items.Length;

        public T this[int index]
        {
            get => Items[index];
            set => Items[index] = value;
        }

        public Span<T> AsSpan() => Items;

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)Items).GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        /// <summary>
        /// In this stub both conversion directions share one managed array. Il2CppInterop copies
        /// elements between the game-side array and a separate managed array, so changes on one
        /// side do not show on the other.
        /// </summary>
        public static implicit operator T[]?(Il2CppArrayBase<T>? array) => array?.Items;
        public static implicit operator Il2CppArrayBase<T>?(T[]? array) => array == null ? null : new Il2CppArrayBase<T>(array);
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : struct
    {
        public Il2CppStructArray(int size) : base(new T[size]) { }
        public Il2CppStructArray(T[] items) : base(items) { }

        public static implicit operator Il2CppStructArray<T>?(T[]? array) => array == null ? null : new Il2CppStructArray<T>(array);
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : class
    {
        public Il2CppReferenceArray(int size) : base(new T[size]) { }
        public Il2CppReferenceArray(T[] items) : base(items) { }

        public static implicit operator Il2CppReferenceArray<T>?(T[]? array) => array == null ? null : new Il2CppReferenceArray<T>(array);
    }
}
