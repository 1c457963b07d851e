// Stand-in for Il2CppInterop.Runtime's Il2CppSystem namespace (not the game's runtime library): Object with boxing, Type, Action, List.
using Il2CppInterop.Runtime.InteropTypes;

namespace Il2CppSystem
{
    public class Object : Il2CppObjectBase
    {
        /// <summary>The boxed managed value for an Object made from a string or number; null for other objects.</summary>
        public object? ManagedValue { get; private set; }

        public static Object? Box(object? value) => value == null ? null : new Object { ManagedValue = value };

        public override string ToString() => ManagedValue?.ToString() ?? base.ToString()!;

        public static implicit operator Object?(string? value) => Box(value);
        public static implicit operator Object(int value) => Box(value)!;
        public static implicit operator Object(bool value) => Box(value)!;
        public static implicit operator Object(float value) => Box(value)!;
    }

    public class Type : Object
    {
        public Type(System.Type type) { ManagedType = type; }

        public System.Type ManagedType { get; }
        public string Name => ManagedType.Name;
        public string? FullName => ManagedType.FullName;

        public override string ToString() => FullName ?? Name;
    }

    // Only passed as null (AsyncGPUReadback's callback): nothing makes one.
    public sealed class Action<T> : Object
    {
        private Action() { }
    }

    public sealed class Action<T1, T2> : Object
    {
        readonly System.Action<T1, T2> _call;

        public Action(System.Delegate target)
        {
            _call = target as System.Action<T1, T2> ?? (System.Action<T1, T2>)System.Delegate.CreateDelegate(typeof(System.Action<T1, T2>), target.Target, target.Method);
        }

        public void Invoke(T1 arg1, T2 arg2) => _call(arg1, arg2);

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
    // Grips are given one (their target colliders); nothing reads it back.
    public class List<T> : Object
    {
        public void Add(T item) { }
    }
}
