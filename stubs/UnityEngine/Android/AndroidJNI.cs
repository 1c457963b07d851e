// Stand-in for Unity's UnityEngine (not the real engine): AndroidJNI and jvalue, answered by the managed Java world in JavaWorld.
#pragma warning disable CS8981 // Unity's own lower-case type name
using System;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    [StructLayout(LayoutKind.Explicit)]
    public struct jvalue
    {
        [FieldOffset(0)] public bool z;
        [FieldOffset(0)] public sbyte b;
        [FieldOffset(0)] public char c;
        [FieldOffset(0)] public short s;
        [FieldOffset(0)] public int i;
        [FieldOffset(0)] public long j;
        [FieldOffset(0)] public float f;
        [FieldOffset(0)] public double d;
        [FieldOffset(0)] public IntPtr l;
    }

    public static class AndroidJNI
    {
        static T As<T>(object? value) => value == null ? default! : (T)value;

        public static IntPtr FindClass(string name) => JavaWorld.FindClass(name);
        public static IntPtr GetMethodID(IntPtr clazz, string name, string sig) => JavaWorld.MemberId(clazz, name, sig, false, false);
        public static IntPtr GetStaticMethodID(IntPtr clazz, string name, string sig) => JavaWorld.MemberId(clazz, name, sig, true, false);
        public static IntPtr GetFieldID(IntPtr clazz, string name, string sig) => JavaWorld.MemberId(clazz, name, sig, false, true);
        public static IntPtr GetStaticFieldID(IntPtr clazz, string name, string sig) => JavaWorld.MemberId(clazz, name, sig, true, true);

        public static IntPtr NewObject(IntPtr clazz, IntPtr methodID, Il2CppStructArray<jvalue> args) =>
            JavaWorld.NewRef(JavaWorld.Call(clazz, methodID, args));

        public static void CallVoidMethod(IntPtr obj, IntPtr methodID, Il2CppStructArray<jvalue> args) => JavaWorld.Call(obj, methodID, args);
        public static int CallIntMethod(IntPtr obj, IntPtr methodID, Il2CppStructArray<jvalue> args) => As<int>(JavaWorld.Call(obj, methodID, args));
        public static long CallLongMethod(IntPtr obj, IntPtr methodID, Il2CppStructArray<jvalue> args) => As<long>(JavaWorld.Call(obj, methodID, args));
        public static bool CallBooleanMethod(IntPtr obj, IntPtr methodID, Il2CppStructArray<jvalue> args) => As<bool>(JavaWorld.Call(obj, methodID, args));
        public static IntPtr CallObjectMethod(IntPtr obj, IntPtr methodID, Il2CppStructArray<jvalue> args) => JavaWorld.NewRef(JavaWorld.Call(obj, methodID, args));

        public static void CallStaticVoidMethod(IntPtr clazz, IntPtr methodID, Il2CppStructArray<jvalue> args) => JavaWorld.Call(clazz, methodID, args);
        public static long CallStaticLongMethod(IntPtr clazz, IntPtr methodID, Il2CppStructArray<jvalue> args) => As<long>(JavaWorld.Call(clazz, methodID, args));
        public static IntPtr CallStaticObjectMethod(IntPtr clazz, IntPtr methodID, Il2CppStructArray<jvalue> args) => JavaWorld.NewRef(JavaWorld.Call(clazz, methodID, args));

        public static int GetIntField(IntPtr obj, IntPtr fieldID) => As<int>(JavaWorld.GetField(obj, fieldID));
        public static long GetLongField(IntPtr obj, IntPtr fieldID) => As<long>(JavaWorld.GetField(obj, fieldID));
        public static void SetIntField(IntPtr obj, IntPtr fieldID, int val) => JavaWorld.SetField(obj, fieldID, val);
        public static void SetLongField(IntPtr obj, IntPtr fieldID, long val) => JavaWorld.SetField(obj, fieldID, val);
        public static IntPtr GetStaticObjectField(IntPtr clazz, IntPtr fieldID) => JavaWorld.NewRef(JavaWorld.GetField(clazz, fieldID));

        public static IntPtr NewStringUTF(string bytes) => JavaWorld.NewRef(bytes);
        public static string GetStringUTFChars(IntPtr str) => (string)JavaWorld.Deref(str)!;

        public static IntPtr NewGlobalRef(IntPtr obj) => JavaWorld.NewRef(JavaWorld.Deref(obj));
        public static void DeleteGlobalRef(IntPtr obj) => JavaWorld.DeleteRef(obj);
        /// <summary>
        /// DeleteLocalRef does exactly what DeleteGlobalRef does, since both kinds of reference
        /// share one table here; JNI keeps local and global references apart, and a local reference
        /// is valid only on the thread that made it.
        /// </summary>
        public static void DeleteLocalRef(IntPtr obj) => JavaWorld.DeleteRef(obj);

        public static IntPtr ExceptionOccurred() => JavaWorld.TakeOccurred();
        public static void ExceptionClear() => JavaWorld.ClearPending();

        public static IntPtr NewByteArray(int size) => JavaWorld.NewRef(new byte[size]);

        public static IntPtr ToByteArray(Il2CppStructArray<byte> array) => JavaWorld.NewRef(array.AsSpan().ToArray());

        public static Il2CppStructArray<byte> FromByteArray(IntPtr array) =>
            JavaWorld.Deref(array) is byte[] bytes ? new Il2CppStructArray<byte>((byte[])bytes.Clone()) : null!;

        /// <summary>
        /// arrayClass is ignored, so the new array holds the referenced objects with no element
        /// type, whereas JNI builds an array of that element class.
        /// </summary>
        public static IntPtr ToObjectArray(Il2CppStructArray<IntPtr> array, IntPtr arrayClass)
        {
            var values = new object?[array.Length];
            for (int n = 0; n < values.Length; n++) values[n] = JavaWorld.Deref(array[n]);
            return JavaWorld.NewRef(values);
        }

        /// <summary>The native address of a direct java.nio.ByteBuffer; zero for any other object.</summary>
        public static IntPtr GetDirectBufferAddress(IntPtr buffer) => JavaWorld.Deref(buffer) is JByteBuffer bytes ? bytes.Address : IntPtr.Zero;
    }
}
