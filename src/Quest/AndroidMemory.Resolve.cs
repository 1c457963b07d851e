using System;
using BonelabCinematicCamera.Core;

namespace BonelabCinematicCamera.Quest
{
    internal static partial class AndroidMemory
    {
        /// <summary>
        /// Looks up <c>Runtime.getRuntime()</c> with its three heap figures and
        /// <c>Debug.getNativeHeapAllocatedSize()</c>, once. Any failure leaves the JNI figures
        /// off for the life of the process, and Describe reports the managed heap alone.
        /// </summary>
        private static void Resolve()
        {
            // Marked first, so a failed lookup is not repeated on every report.
            if (_resolved) return;
            _resolved = true;

            IntPtr runtimeClass = IntPtr.Zero;
            try
            {
                runtimeClass = Jni.FindClass("java/lang/Runtime");
                IntPtr getRuntime = Jni.StaticMethod(runtimeClass, "getRuntime", "()Ljava/lang/Runtime;");
                _totalMemory = Jni.Method(runtimeClass, "totalMemory", "()J");
                _freeMemory = Jni.Method(runtimeClass, "freeMemory", "()J");
                _maxMemory = Jni.Method(runtimeClass, "maxMemory", "()J");

                // The Debug class stays referenced because its static method is called through it
                // on every report; the Runtime object is kept instead of its class.
                _debugClass = Jni.FindClass("android/os/Debug");
                _nativeHeapAllocated = Jni.StaticMethod(_debugClass, "getNativeHeapAllocatedSize", "()J");

                _runtime = Jni.Globalise(Jni.CallStaticObject(runtimeClass, getRuntime));
                _available = _runtime != IntPtr.Zero;
            }
            catch (Exception ex)
            {
                _available = false;
                Jni.ReleaseGlobal(ref _debugClass);
                ModLog.Debug(() => "Java memory figures are unavailable: " + ModLog.Describe(ex));
            }
            finally
            {
                Jni.ReleaseGlobal(ref runtimeClass);
            }
        }
    }
}
