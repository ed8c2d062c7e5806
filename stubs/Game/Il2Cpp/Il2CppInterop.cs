// Stands in for Il2CppInterop's runtime types: object wrappers with a stable Pointer and a real TryCast, and Il2Cpp arrays.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace Il2CppInterop.Runtime
{
    /// <summary>Only here so that `using Il2CppInterop.Runtime;` resolves; nothing of it is used.</summary>
    public static class UsingOnly { }
}

namespace Il2CppInterop.Runtime.InteropTypes
{
    public class Il2CppObjectBase
    {
        private static long lastPointer;
        private IntPtr pointer = NextPointer();

        /// <summary>The object's id: unique among all objects made, stable for the object's life.</summary>
        public IntPtr Pointer => pointer;

        /// <summary>This object as a T, or null when it is not one.</summary>
        public T TryCast<T>() where T : Il2CppObjectBase => this as T;

        private static IntPtr NextPointer() => (IntPtr)(Interlocked.Increment(ref lastPointer) * 16);

        /// <summary>A copy made by MemberwiseClone gets an id of its own.</summary>
        internal void NewPointer() => pointer = NextPointer();
    }

    /// <summary>A collection whose copy can point at copied objects (used by Instantiate).</summary>
    internal interface IRemapCopy
    {
        object CopyRemapped(Func<object, object> map);
    }
}

namespace Il2CppInterop.Runtime.InteropTypes.Arrays
{
    using Il2CppInterop.Runtime.InteropTypes;

    public abstract class Il2CppArrayBase : Il2CppObjectBase
    {
        public abstract int Length { get; }
    }

    public abstract class Il2CppArrayBase<T> : Il2CppArrayBase, IEnumerable<T>, IRemapCopy
    {
        private protected T[] items;

        private protected Il2CppArrayBase(T[] items) { this.items = items; }

        public override int Length => items.Length;

        public T this[int index] { get => items[index]; set => items[index] = value; }

        public IEnumerator<T> GetEnumerator() => ((IEnumerable<T>)items).GetEnumerator();

        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

        public static implicit operator T[](Il2CppArrayBase<T> a) => a is null ? null : (T[])a.items.Clone();

        object IRemapCopy.CopyRemapped(Func<object, object> map)
        {
            var copy = (Il2CppArrayBase<T>)MemberwiseClone();
            copy.NewPointer();
            copy.items = (T[])items.Clone();
            for (int i = 0; i < copy.items.Length; i++) copy.items[i] = (T)map(copy.items[i]);
            return copy;
        }
    }

    public class Il2CppReferenceArray<T> : Il2CppArrayBase<T> where T : Il2CppObjectBase
    {
        public Il2CppReferenceArray(long size) : base(new T[size]) { }

        public Il2CppReferenceArray(T[] arr) : base((T[])arr.Clone()) { }
    }

    public class Il2CppStructArray<T> : Il2CppArrayBase<T> where T : unmanaged
    {
        public Il2CppStructArray(long size) : base(new T[size]) { }

        public Il2CppStructArray(T[] arr) : base((T[])arr.Clone()) { }
    }
}
