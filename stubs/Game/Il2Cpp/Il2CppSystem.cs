// Stands in for the game's Il2Cpp corlib wrappers (Il2CppSystem): Object, Type, Action, Nullable and List<T>.
using System;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        /// <summary>
        /// This gives a new Type on each call that carries only the managed class name, where
        /// Il2CppInterop returns the object's Il2Cpp runtime type.
        /// </summary>
        public Type GetIl2CppType() => new Type(GetType().Name);
    }

    public class Type : Object
    {
        internal Type(string name) { Name = name; }

        public string Name { get; }
    }

    /// <summary>
    /// This is empty here, with no Invoke, unlike the game's Il2CppSystem.Action.
    /// </summary>
    public class Action : Object { }

    public class Action<T> : Object
    {
        private readonly global::System.Action<T> target;

        private Action(global::System.Action<T> target) { this.target = target; }

        public static implicit operator Action<T>(global::System.Action<T> a) => a == null ? null : new Action<T>(a);

        public void Invoke(T obj) => target(obj);
    }

    public class Nullable<T> : Object where T : new()
    {
        private readonly T value;

        public Nullable(T value) { this.value = value; }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Il2CppSystem.Object, IRemapCopy
    {
        private global::System.Collections.Generic.List<T> items = new global::System.Collections.Generic.List<T>();

        public int Count => items.Count;

        public T this[int index] { get => items[index]; set => items[index] = value; }

        public void Add(T item) => items.Add(item);

        public bool Remove(T item) => items.Remove(item);

        public bool Contains(T item) => items.Contains(item);

        public void RemoveAt(int index) => items.RemoveAt(index);

        public Enumerator GetEnumerator() => new Enumerator(this);

        object IRemapCopy.CopyRemapped(Func<object, object> map)
        {
            var copy = (List<T>)MemberwiseClone();
            copy.NewPointer();
            copy.items = items.ConvertAll(x => (T)map(x));
            return copy;
        }

        public struct Enumerator
        {
            private readonly List<T> list;
            private int index;

            internal Enumerator(List<T> list) { this.list = list; index = -1; }

            public T Current => list.items[index];

            public bool MoveNext() => ++index < list.items.Count;
        }
    }
}
