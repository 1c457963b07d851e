using System;
using System.Runtime.InteropServices;
using BonelabCinematicCamera.Core;
using UnityEngine;

namespace BonelabCinematicCamera.Quest;

internal static partial class RawJni
{
    /// <summary>RTLD_NOW: resolve every symbol at load, so a broken library fails here and not mid-call.</summary>
    private const int RtldNow = 2;

    /// <summary>
    /// Libraries that export JNI_GetCreatedJavaVMs, tried in order: ART itself, then the helper
    /// that re-exports it on newer Android releases.
    /// </summary>
    private static readonly string[] VmLibraries = { "libart.so", "libnativehelper.so" };

    /// <summary>
    /// Set once the search for a Java VM has run, found or not. A process without a VM (a desktop
    /// run) gains nothing from repeating a failed dlopen on every worker thread.
    /// </summary>
    private static bool _vmSearched;

    /// <summary>True when this thread holds a raw JNI environment; Jni uses AndroidJNI otherwise.</summary>
    public static bool IsBound => _environment != nint.Zero;

    /// <summary>
    /// Gives the calling thread its own JNI environment: the one it already has (GetEnv), or a new
    /// attachment that DetachCurrentThread undoes. Where no Java VM can be found the thread stays
    /// unbound and every Jni call goes through Unity's AndroidJNI instead. A VM that exists but
    /// refuses the thread throws, because half-bound JNI state is worse than no recorder.
    /// </summary>
    public static void AttachCurrentThread()
    {
        if (_environment != nint.Zero)
            return;

        lock (VmGate)
        {
            if (!_vmSearched)
            {
                _vmSearched = true;
                _javaVm = FindJavaVm();
            }
            if (_javaVm == nint.Zero)
                return;

            // Slot 6 of the JavaVM invoke interface is GetEnv: a thread the VM already knows (Unity's
            // own threads) gets its environment without being attached a second time.
            _getEnvironment ??= Function<GetEnvironment>(_javaVm, 6);
            if (_getEnvironment(_javaVm, out nint environment, JniVersion16) == 0 && environment != nint.Zero)
            {
                _environment = environment;
                _attached = false;
            }
            else
            {
                // Slot 4 is AttachCurrentThread. A null args pointer attaches with default name and group.
                _attach ??= Function<AttachThread>(_javaVm, 4);
                int result = _attach(_javaVm, out environment, nint.Zero);
                if (result != 0 || environment == nint.Zero)
                    throw new JniException($"ART refused to attach the encoder worker (JNI error {result}).");
                _environment = environment;
                _attached = true;
            }

            ResolveEnvironmentFunctions();
        }
    }

    /// <summary>
    /// The process's Java VM, or zero. Every failure (no libdl, no ART, no exported symbol, no VM
    /// yet) is an answer of zero, never a crash, since this also runs where there is no Android.
    /// </summary>
    private static nint FindJavaVm()
    {
        try
        {
            foreach (string library in VmLibraries)
            {
                nint name = Marshal.StringToHGlobalAnsi(library);
                nint handle;
                try { handle = dlopen(name, RtldNow); }
                finally { Marshal.FreeHGlobal(name); }
                if (handle == nint.Zero)
                    continue;

                nint symbol = dlsym(handle, "JNI_GetCreatedJavaVMs");
                if (symbol == nint.Zero)
                    continue;

                var getCreatedVms = Marshal.GetDelegateForFunctionPointer<GetCreatedJavaVms>(symbol);
                if (getCreatedVms(out nint vm, 1, out int count) == 0 && count > 0 && vm != nint.Zero)
                    return vm;
            }
            ModLog.Debug("No Java VM is exported in this process; JNI calls go through Unity's AndroidJNI.");
        }
        catch (Exception ex)
        {
            // DllNotFoundException (no libdl.so) and EntryPointNotFoundException land here.
            ModLog.Debug(() => "No Java VM could be found (" + ex.GetType().Name + "); JNI calls go through Unity's AndroidJNI.");
        }
        return nint.Zero;
    }

    /// <summary>
    /// Runs a JNI call with the arguments pinned, handing it the address of the first jvalue (zero
    /// for no arguments). The array cannot move while native code reads it.
    /// </summary>
    private static unsafe T Invoke<T>(jvalue[] args, Func<nint, T> call)
    {
        fixed (jvalue* pointer = args)
            return call((nint)pointer);
    }

    private static unsafe void Invoke(jvalue[] args, Action<nint> call)
    {
        fixed (jvalue* pointer = args)
            call((nint)pointer);
    }

    /// <summary>
    /// A new Java byte[] of <paramref name="count"/> bytes holding the start of the source
    /// (NewByteArray, then SetByteArrayRegion from the pinned managed array). Only bytes the
    /// source really has are copied; the rest of a longer array stays zero.
    /// </summary>
    public static unsafe nint NewByteArray(byte[] source, int count)
    {
        nint array = _newByteArray!(_environment, count);
        int copied = Math.Min(count, source?.Length ?? 0);
        if (array == nint.Zero || copied <= 0)
            return array;

        fixed (byte* bytes = source)
            _setByteArrayRegion!(_environment, array, 0, copied, (nint)bytes);
        return array;
    }

    /// <summary>
    /// Up to <paramref name="count"/> bytes from the start of a Java byte[]; fewer when the array is
    /// shorter, so the region copy never reads past its end.
    /// </summary>
    public static unsafe byte[] ReadByteArray(nint array, int count)
    {
        if (array == nint.Zero || count <= 0)
            return Array.Empty<byte>();

        int length = Math.Min(count, _getArrayLength!(_environment, array));
        if (length <= 0)
            return Array.Empty<byte>();

        var data = new byte[length];
        fixed (byte* bytes = data)
            _getByteArrayRegion!(_environment, array, 0, length, (nint)bytes);
        return data;
    }
}
