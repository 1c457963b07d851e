using System;
using System.IO;
using BonelabCinematicCamera.Core;
using UnityEngine;

namespace BonelabCinematicCamera.Quest
{
    /// <summary>
    /// Reads memory figures: the managed heap everywhere, and the Java and
    /// native heaps through JNI on the headset, with a managed-only fallback
    /// that never fails. Everything here is diagnostic — none of it gates a report.
    /// </summary>
    internal static partial class AndroidMemory
    {
        /// <summary>Cached method handles, so the helpers are not resolved repeatedly.</summary>
        private static IntPtr _debugClass, _nativeHeapAllocated;
        private static IntPtr _runtime;
        private static IntPtr _totalMemory, _freeMemory, _maxMemory;
        private static bool _resolved;
        private static bool _available;

        public static string Describe()
        {
            Resolve();

            // With false, no collection is forced, so the figure can include garbage that has not
            // been collected yet.
            long managed = GC.GetTotalMemory(false);
            if (!_available)
            {
                return "mem managed " + Mb(managed);
            }

            // A JNI failure here must degrade to the managed figure, not break a
            // record entry — this runs on the actual headset.
            try
            {
                // Java use is total minus free, shown against the heap ceiling. For example, total
                // 256MB, free 64MB and max 512MB give "java 192MB/512MB".
                long javaTotal = Jni.CallLong(_runtime, _totalMemory);
                long javaFree = Jni.CallLong(_runtime, _freeMemory);
                long javaMax = Jni.CallLong(_runtime, _maxMemory);
                long native = AndroidJNI.CallStaticLongMethod(_debugClass, _nativeHeapAllocated,
                    Jni.Args());
                // This clears any Java exception left by the native-heap call so it does not
                // surface on a later JNI call.
                AndroidJNI.ExceptionClear();

                return $"mem managed {Mb(managed)} java {Mb(javaTotal - javaFree)}/{Mb(javaMax)} " +
                       $"native {Mb(native)}";
            }
            catch (Exception ex)
            {
                // After one failure _available stays false, so later calls report only the managed
                // figure and never retry JNI.
                _available = false;
                ModLog.Debug(() => "Memory reporting failed and is now disabled: " +
                    ModLog.Describe(ex));
                return "mem managed " + Mb(managed);
            }
        }

        /// <summary>
        /// Bytes the operating system considers reclaimable-for-apps, from
        /// <c>/proc/meminfo</c>. Returns -1 when it cannot be read.
        /// </summary>
        public static long SystemAvailableBytes()
        {
            try
            {
                foreach (string line in File.ReadLines("/proc/meminfo"))
                {
                    if (line.StartsWith("MemAvailable:", StringComparison.Ordinal))
                    {
                        // Null separators split on whitespace. "MemAvailable:  123456 kB" becomes
                        // ["MemAvailable:", "123456", "kB"].
                        string[] parts = line.Split((char[])null, StringSplitOptions.RemoveEmptyEntries);
                        if (parts.Length >= 2 && long.TryParse(parts[1], out long kb))
                        {
                            // The figure is in kB, so 123456 kB becomes 126418944 bytes.
                            return kb * 1024L;
                        }
                        // A malformed MemAvailable line returns -1 at once instead of scanning
                        // further.
                        return -1;
                    }
                }
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Reading /proc/meminfo failed: " + ModLog.Describe(ex));
            }

            // Also reached when the file has no MemAvailable line.
            return -1;
        }

        /// <summary>
        /// This converts to whole mebibytes. 200000000 bytes is 190.7, which shows as "191MB".
        /// </summary>
        private static string Mb(long bytes) => (bytes / 1048576.0).ToString("0") + "MB";
    }
}
