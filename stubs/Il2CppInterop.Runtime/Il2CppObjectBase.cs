// Stand-in for Il2CppInterop.Runtime (not the real interop layer): the root of every wrapped game object, and delegate conversion.
using System;

namespace Il2CppInterop.Runtime.InteropTypes
{
    public abstract class Il2CppObjectBase
    {
        /// <summary>This object as <typeparamref name="T"/>, or null when it is not one.</summary>
        public T? TryCast<T>() where T : class => this as T;

        public Il2CppSystem.Type GetIl2CppType() => new Il2CppSystem.Type(GetType());
    }
}

namespace Il2CppInterop.Runtime
{
    public static class DelegateSupport
    {
        /// <summary>Wraps a managed delegate in an Il2CppSystem delegate class (Il2CppSystem.Action and its generic forms).</summary>
        public static T ConvertDelegate<T>(Delegate @delegate) where T : Il2CppInterop.Runtime.InteropTypes.Il2CppObjectBase
            => (T)Activator.CreateInstance(typeof(T), @delegate)!;
    }
}
