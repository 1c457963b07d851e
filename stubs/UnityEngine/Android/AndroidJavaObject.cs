// Stand-in for Unity's UnityEngine (not the real engine): AndroidJavaObject and AndroidJavaClass over the managed Java world in JavaWorld.
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public sealed class AndroidJavaException : Exception
    {
        public AndroidJavaException(string message) : base(message) { }
    }

    /// <summary>
    /// A Java object reached by method name. As in Unity, the Java method is chosen from the
    /// argument values, and a null argument array stands for one null argument.
    /// </summary>
    public class AndroidJavaObject : Il2CppSystem.Object, IDisposable
    {
        private IntPtr _raw;

        public AndroidJavaObject(string className, Il2CppReferenceArray<Il2CppSystem.Object> args)
        {
            JClass cls = ClassOrThrow(className);
            _raw = JavaWorld.NewRef(JavaWorld.CallByName(cls, null, "<init>", false, Unpack(args)));
        }

        private protected AndroidJavaObject(IntPtr raw) { _raw = raw; }

        private protected static JClass ClassOrThrow(string className) =>
            JavaWorld.ClassNamed(className) ?? throw new AndroidJavaException("java.lang.ClassNotFoundException: " + className);

        private protected object Self => JavaWorld.Deref(_raw) ?? throw new AndroidJavaException("java.lang.NullPointerException: disposed object");

        private protected JClass OwnClass => Self as JClass ?? JavaWorld.ClassOf(Self);

        public void Call(string methodName, Il2CppReferenceArray<Il2CppSystem.Object> args) =>
            JavaWorld.CallByName(JavaWorld.ClassOf(Self), Self, methodName, false, Unpack(args));

        public T Call<T>(string methodName, Il2CppReferenceArray<Il2CppSystem.Object> args) =>
            Wrap<T>(JavaWorld.CallByName(JavaWorld.ClassOf(Self), Self, methodName, false, Unpack(args)));

        public T CallStatic<T>(string methodName, Il2CppReferenceArray<Il2CppSystem.Object> args) =>
            Wrap<T>(JavaWorld.CallByName(OwnClass, null, methodName, true, Unpack(args)));

        public T GetStatic<T>(string fieldName) => Wrap<T>(JavaWorld.GetStaticByName(OwnClass, fieldName));

        public void Dispose()
        {
            JavaWorld.DeleteRef(_raw);
            _raw = IntPtr.Zero;
        }

        static object?[] Unpack(Il2CppReferenceArray<Il2CppSystem.Object>? args)
        {
            if (args == null) return new object?[] { null };
            var values = new object?[args.Length];
            for (int n = 0; n < values.Length; n++)
                values[n] = args[n] is AndroidJavaObject java ? java.Self : args[n]?.ManagedValue;
            return values;
        }

        static T Wrap<T>(object? value)
        {
            if (value == null) return default!;
            if (typeof(T) == typeof(AndroidJavaObject)) return (T)(object)new AndroidJavaObject(JavaWorld.NewRef(value));
            return (T)value;
        }
    }

    public class AndroidJavaClass : AndroidJavaObject
    {
        public AndroidJavaClass(string className) : base(JavaWorld.NewRef(ClassOrThrow(className))) { }
    }
}
