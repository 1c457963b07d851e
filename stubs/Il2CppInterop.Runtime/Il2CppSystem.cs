// Stand-in for Il2CppInterop.Runtime's Il2CppSystem namespace (not the game's runtime library): Object with boxing, Type, Action, List.
using System.Collections;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        /// <summary>The boxed managed value for an Object made from a string or number; null for other objects.</summary>
        public object? ManagedValue { get; private set; }

        public static Object? Box(object? value) => value == null ? null : new Object { ManagedValue = value };

        public T Unbox<T>() => (T)ManagedValue!;

        public override string ToString() => ManagedValue?.ToString() ?? base.ToString()!;

        public static implicit operator Object?(string? value) => Box(value);
        public static implicit operator Object(int value) => Box(value)!;
        public static implicit operator Object(bool value) => Box(value)!;
        public static implicit operator Object(float value) => Box(value)!;
        public static implicit operator Object(long value) => Box(value)!;
        public static implicit operator Object(double value) => Box(value)!;
    }

    public class Type : Object
    {
        public Type(System.Type type) { ManagedType = type; }

        public System.Type ManagedType { get; }
        public string Name => ManagedType.Name;
        public string? FullName => ManagedType.FullName;

        public override string ToString() => FullName ?? Name;
    }

    public sealed class Action : Object
    {
        readonly System.Action _call;

        public Action(System.Delegate target)
        {
            _call = target as System.Action ?? (System.Action)System.Delegate.CreateDelegate(typeof(System.Action), target.Target, target.Method);
        }

        public void Invoke() => _call();

        public static implicit operator Action?(System.Action? value) => value == null ? null : new Action(value);
        public static Action? operator +(Action? a, Action? b) => a == null ? b : b == null ? a : new Action(a._call + b._call);
        public static Action? operator -(Action? a, Action? b)
        {
            System.Action? left = a?._call - b?._call;
            return left == null ? null : new Action(left);
        }
    }

    public sealed class Action<T> : Object
    {
        readonly System.Action<T> _call;

        public Action(System.Delegate target)
        {
            _call = target as System.Action<T> ?? (System.Action<T>)System.Delegate.CreateDelegate(typeof(System.Action<T>), target.Target, target.Method);
        }

        public void Invoke(T arg) => _call(arg);

        public static implicit operator Action<T>?(System.Action<T>? value) => value == null ? null : new Action<T>(value);
        public static Action<T>? operator +(Action<T>? a, Action<T>? b) => a == null ? b : b == null ? a : new Action<T>(a._call + b._call);
        public static Action<T>? operator -(Action<T>? a, Action<T>? b)
        {
            System.Action<T>? left = a?._call - b?._call;
            return left == null ? null : new Action<T>(left);
        }
    }

    public sealed class Action<T1, T2> : Object
    {
        readonly System.Action<T1, T2> _call;

        public Action(System.Delegate target)
        {
            _call = target as System.Action<T1, T2> ?? (System.Action<T1, T2>)System.Delegate.CreateDelegate(typeof(System.Action<T1, T2>), target.Target, target.Method);
        }

        public void Invoke(T1 arg1, T2 arg2) => _call(arg1, arg2);

        public static implicit operator Action<T1, T2>?(System.Action<T1, T2>? value) => value == null ? null : new Action<T1, T2>(value);
        public static Action<T1, T2>? operator +(Action<T1, T2>? a, Action<T1, T2>? b) => a == null ? b : b == null ? a : new Action<T1, T2>(a._call + b._call);
        public static Action<T1, T2>? operator -(Action<T1, T2>? a, Action<T1, T2>? b)
        {
            System.Action<T1, T2>? left = a?._call - b?._call;
            return left == null ? null : new Action<T1, T2>(left);
        }
    }
}

namespace Il2CppSystem.Collections.Generic
{
    public class List<T> : Object, IEnumerable<T>
    {
        readonly System.Collections.Generic.List<T> _items = new System.Collections.Generic.List<T>();

        public int Count => _items.Count;

        public T this[int index]
        {
            get => _items[index];
            set => _items[index] = value;
        }

        public void Add(T item) => _items.Add(item);
        public bool Remove(T item) => _items.Remove(item);
        public bool Contains(T item) => _items.Contains(item);
        public void Clear() => _items.Clear();

        public IEnumerator<T> GetEnumerator() => _items.GetEnumerator();
        IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();
    }
}
