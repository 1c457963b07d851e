/*
 * Calls Java through JNI by reading native function pointers straight out of the JavaVM and JNIEnv
 * function tables and wrapping them in cached delegates. The environment pointer is per thread,
 * while the VM pointer and the resolved delegates are static and shared by all threads.
 * ResolveEnvironmentFunctions must run on a thread that already has an environment before any
 * wrapper is used. Each wrapper passes the current thread's environment as the first native
 * argument. DetachCurrentThread undoes an attachment this code made, once the thread's Java work
 * is done.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace BonelabCinematicCamera.Quest;

internal static partial class RawJni
{
    /// <summary>
    /// JNI_VERSION_1_6 from the JNI standard, packed as major version 1 in the high 16 bits and
    /// minor version 6 in the low 16 bits.
    /// </summary>
    private const int JniVersion16 = 0x00010006;

    private static readonly object VmGate = new();

    /// <summary>
    /// A JNIEnv pointer is valid only on the thread it was issued to, so each thread keeps its own
    /// copy; zero means this thread has none yet.
    /// </summary>
    [ThreadStatic] private static nint _environment;
    /// <summary>
    /// True only when this code attached the thread itself, so DetachCurrentThread never detaches a
    /// thread that was attached elsewhere.
    /// </summary>
    [ThreadStatic] private static bool _attached;
    /// <summary>
    /// Shared across threads because one JavaVM pointer serves the whole process.
    /// </summary>
    private static nint _javaVm;

    private static AttachThread? _attach;
    private static DetachThread? _detach;
    private static GetEnvironment? _getEnvironment;
    private static ReferenceResult? _newGlobalReference;
    private static ReferenceAction? _deleteGlobalReference;
    private static ReferenceAction? _deleteLocalReference;
    private static NoArgReferenceResult? _exceptionOccurred;
    private static NoArgAction? _exceptionClear;
    private static CallReferenceA? _callObject;
    private static CallBooleanA? _callBoolean;
    private static CallIntA? _callInt;
    private static CallLongA? _callLong;
    private static CallVoidA? _callVoid;
    private static CallReferenceA? _callStaticObject;
    private static CallVoidA? _callStaticVoid;
    private static GetIntFieldDelegate? _getIntField;
    private static GetLongFieldDelegate? _getLongField;
    private static SetIntFieldDelegate? _setIntField;
    private static SetLongFieldDelegate? _setLongField;
    private static NewByteArrayDelegate? _newByteArray;
    private static GetArrayLengthDelegate? _getArrayLength;
    private static ByteArrayRegionDelegate? _getByteArrayRegion;
    private static ByteArrayRegionDelegate? _setByteArrayRegion;
    private static GetDirectBufferAddressDelegate? _getDirectBufferAddress;

    /// <summary>
    /// Does nothing on a thread with no environment, and never detaches a thread it did not attach.
    /// </summary>
    public static void DetachCurrentThread()
    {
        if (_environment == nint.Zero)
            return;

        // Copies the state before clearing it, so this thread's state is reset even if the native
        // detach below fails or throws.
        var javaVm = _javaVm;
        var attached = _attached;
        _environment = nint.Zero;
        _attached = false;

        if (!attached || javaVm == nint.Zero)
            return;

        // Slot 5 of the JavaVM invoke table is DetachCurrentThread in the JNI standard.
        _detach ??= Function<DetachThread>(javaVm, 5);
        var result = _detach(javaVm);
        if (result != 0)
            throw new JniException($"ART refused to detach the encoder worker (JNI error {result}).");
    }

    /// <summary>
    /// These wrappers use the null-forgiving operator. If ResolveEnvironmentFunctions has not run,
    /// the delegate is null and the call throws NullReferenceException rather than a JniException.
    /// </summary>
    public static nint ExceptionOccurred() => _exceptionOccurred!(_environment);
    public static void ExceptionClear() => _exceptionClear!(_environment);
    public static nint NewGlobalRef(nint local) => _newGlobalReference!(_environment, local);
    public static void DeleteGlobalRef(nint value) => _deleteGlobalReference!(_environment, value);
    public static void DeleteLocalRef(nint value) => _deleteLocalReference!(_environment, value);

    /// <summary>
    /// Each Call method hands its jvalue array to Invoke, which supplies the pointer passed as the
    /// native argument-array parameter of the matching A-suffixed JNI function.
    /// </summary>
    public static nint CallObject(nint target, nint method, jvalue[] args) =>
        Invoke(args, pointer => _callObject!(_environment, target, method, pointer));

    /// <summary>
    /// jboolean is an unsigned byte, so any nonzero value maps to true.
    /// </summary>
    public static bool CallBoolean(nint target, nint method, jvalue[] args) =>
        Invoke(args, pointer => _callBoolean!(_environment, target, method, pointer)) != 0;

    public static int CallInt(nint target, nint method, jvalue[] args) =>
        Invoke(args, pointer => _callInt!(_environment, target, method, pointer));

    public static long CallLong(nint target, nint method, jvalue[] args) =>
        Invoke(args, pointer => _callLong!(_environment, target, method, pointer));

    public static void CallVoid(nint target, nint method, jvalue[] args) =>
        Invoke(args, pointer => _callVoid!(_environment, target, method, pointer));

    public static nint CallStaticObject(nint type, nint method, jvalue[] args) =>
        Invoke(args, pointer => _callStaticObject!(_environment, type, method, pointer));

    public static void CallStaticVoid(nint type, nint method, jvalue[] args) =>
        Invoke(args, pointer => _callStaticVoid!(_environment, type, method, pointer));

    public static int GetIntField(nint target, nint field) => _getIntField!(_environment, target, field);
    public static long GetLongField(nint target, nint field) => _getLongField!(_environment, target, field);
    public static void SetIntField(nint target, nint field, int value) => _setIntField!(_environment, target, field, value);
    public static void SetLongField(nint target, nint field, long value) => _setLongField!(_environment, target, field, value);

    /// <summary>
    /// A zero buffer short-circuits to zero without entering native code.
    /// </summary>
    public static nint GetDirectBufferAddress(nint buffer) =>
        buffer == nint.Zero ? nint.Zero : _getDirectBufferAddress!(_environment, buffer);

    /// <summary>
    /// Reads entries from the current thread's environment and fills each slot only once with ??=,
    /// so threads that run later reuse the first delegates resolved. The indices are positions in
    /// the standard JNI function table, where slots 0 to 3 are reserved. For example, 15 is
    /// ExceptionOccurred and 230 is GetDirectBufferAddress.
    /// </summary>
    private static void ResolveEnvironmentFunctions()
    {
        var environment = _environment;
        _exceptionOccurred ??= Function<NoArgReferenceResult>(environment, 15);
        _exceptionClear ??= Function<NoArgAction>(environment, 17);
        _newGlobalReference ??= Function<ReferenceResult>(environment, 21);
        _deleteGlobalReference ??= Function<ReferenceAction>(environment, 22);
        _deleteLocalReference ??= Function<ReferenceAction>(environment, 23);
        _callObject ??= Function<CallReferenceA>(environment, 36);
        _callBoolean ??= Function<CallBooleanA>(environment, 39);
        _callInt ??= Function<CallIntA>(environment, 51);
        _callLong ??= Function<CallLongA>(environment, 54);
        _callVoid ??= Function<CallVoidA>(environment, 63);
        _getIntField ??= Function<GetIntFieldDelegate>(environment, 100);
        _getLongField ??= Function<GetLongFieldDelegate>(environment, 101);
        _setIntField ??= Function<SetIntFieldDelegate>(environment, 109);
        _setLongField ??= Function<SetLongFieldDelegate>(environment, 110);
        _callStaticObject ??= Function<CallReferenceA>(environment, 116);
        _callStaticVoid ??= Function<CallVoidA>(environment, 143);
        _getArrayLength ??= Function<GetArrayLengthDelegate>(environment, 171);
        _newByteArray ??= Function<NewByteArrayDelegate>(environment, 176);
        _getByteArrayRegion ??= Function<ByteArrayRegionDelegate>(environment, 200);
        _setByteArrayRegion ??= Function<ByteArrayRegionDelegate>(environment, 208);
        _getDirectBufferAddress ??= Function<GetDirectBufferAddressDelegate>(environment, 230);
    }

    /// <summary>
    /// The interface pointer points at a struct whose first field is the function table pointer.
    /// The first read fetches that table, and the second fetches entry index. With 8-byte pointers,
    /// index 23 is read at byte offset 184.
    /// </summary>
    private static T Function<T>(nint interfacePointer, int index) where T : Delegate
    {
        var table = Marshal.ReadIntPtr(interfacePointer);
        var function = Marshal.ReadIntPtr(table, index * nint.Size);
        // A null entry is rejected here, so a bad slot fails at resolution instead of crashing
        // when the delegate is later called.
        if (function == nint.Zero)
            throw new JniException($"JNI function table entry {index} is null.");

        return Marshal.GetDelegateForFunctionPointer<T>(function);
    }

    [DllImport("libdl.so", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint dlopen(nint filename, int flags);

    [DllImport("libdl.so", CallingConvention = CallingConvention.Cdecl)]
    private static extern nint dlsym(nint handle, [MarshalAs(UnmanagedType.LPStr)] string symbol);

    /// <summary>
    /// Matches JNI_GetCreatedJavaVMs. Only one pointer-sized slot backs vmBuffer, so bufferLength
    /// must not exceed 1.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetCreatedJavaVms(out nint vmBuffer, int bufferLength, out int vmCount);

    /// <summary>
    /// Matches the JavaVM GetEnv entry, which reports whether the calling thread already has an
    /// environment for the requested version.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetEnvironment(nint vm, out nint environment, int version);

    /// <summary>
    /// The args pointer may be zero to attach with default thread settings.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int AttachThread(nint vm, out nint environment, nint args);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int DetachThread(nint vm);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint NoArgReferenceResult(nint env);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint ReferenceResult(nint env, nint value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ReferenceAction(nint env, nint value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void NoArgAction(nint env);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint CallReferenceA(nint env, nint target, nint method, nint args);

    /// <summary>
    /// Declared as byte because jboolean is 8 bits wide. A wider return type would read bits the
    /// callee never set.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate byte CallBooleanA(nint env, nint target, nint method, nint args);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int CallIntA(nint env, nint target, nint method, nint args);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate long CallLongA(nint env, nint target, nint method, nint args);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void CallVoidA(nint env, nint target, nint method, nint args);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetIntFieldDelegate(nint env, nint target, nint field);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate long GetLongFieldDelegate(nint env, nint target, nint field);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SetIntFieldDelegate(nint env, nint target, nint field, int value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void SetLongFieldDelegate(nint env, nint target, nint field, long value);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint NewByteArrayDelegate(nint env, int length);

    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate int GetArrayLengthDelegate(nint env, nint array);

    /// <summary>
    /// One signature serves both GetByteArrayRegion and SetByteArrayRegion. For the get form, bytes
    /// is the destination, and for the set form it is the source.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate void ByteArrayRegionDelegate(nint env, nint array, int start, int length, nint bytes);

    /// <summary>
    /// Resolved into the last table slot this code reads, index 230.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
    private delegate nint GetDirectBufferAddressDelegate(nint env, nint buffer);
}
