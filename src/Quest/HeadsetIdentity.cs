using System;
using BonelabCinematicCamera.Core;
using UnityEngine;

namespace BonelabCinematicCamera.Quest
{
    /// <summary>
    /// Identifies the headset from <c>android.os.Build</c>, so that sensible
    /// defaults can be chosen. Detection happens once; the result is cached.
    /// <para>
    /// Identification is advisory only. An unrecognised device simply gets the
    /// portable defaults — nothing refuses to run on an unknown model.
    /// </para>
    /// </summary>
    internal static class HeadsetIdentity
    {
        private static bool _resolved;

        /// <summary>The raw model string, for the log.</summary>
        public static string RawModel { get; private set; }

        /// <summary>The raw device string, for the log.</summary>
        public static string RawDevice { get; private set; }

        /// <summary>The detected model.</summary>
        public static HeadsetModel Model { get; private set; }

        /// <summary>
        /// Reads <c>android.os.Build.MODEL</c> and <c>android.os.Build.DEVICE</c>
        /// via JNI, falling back to <c>SystemInfo.deviceModel</c>.
        /// </summary>
        public static HeadsetModel Detect()
        {
            // _resolved is set before any read, so a partial failure is not retried and later
            // calls return the cached Model.
            if (_resolved) return Model;
            _resolved = true;

            RawModel = ReadBuildField("MODEL");
            RawDevice = ReadBuildField("DEVICE");

            if (string.IsNullOrEmpty(RawDevice))
            {
                // PRODUCT then BOARD are tried only when DEVICE is null or empty. ?? skips only
                // null, so an empty PRODUCT still wins over BOARD.
                RawDevice = ReadBuildField("PRODUCT") ?? ReadBuildField("BOARD");
            }

            if (string.IsNullOrEmpty(RawModel))
            {
                // Only the model has this fallback. The device string does not.
                try { RawModel = SystemInfo.deviceModel; }
                catch (Exception ex)
                {
                    ModLog.Debug(() => "SystemInfo.deviceModel unavailable: " + ModLog.Describe(ex));
                }
            }

            // Every identification attempt passes the same RawDevice, and only the first argument
            // changes.
            Model = HeadsetProfile.Identify(RawModel, RawDevice);

            // Some firmware reports the retail name only through PRODUCT.
            if (Model == HeadsetModel.Unknown)
            {
                string product = ReadBuildField("PRODUCT");
                string board = ReadBuildField("BOARD");

                if (!string.IsNullOrEmpty(product))
                {
                    Model = HeadsetProfile.Identify(product, RawDevice);
                }
                // BOARD is tried only when PRODUCT left the model Unknown or was empty.
                if (Model == HeadsetModel.Unknown && !string.IsNullOrEmpty(board))
                {
                    Model = HeadsetProfile.Identify(board, RawDevice);
                }
            }

            ModLog.Info($"Headset detected: {HeadsetProfile.Describe(Model)} " +
                        $"(model '{RawModel ?? "?"}', device '{RawDevice ?? "?"}'). " +
                        $"Automatic settings: {HeadsetProfile.AutoResolution(Model)} at " +
                        $"{HeadsetProfile.AutoFrameRate(Model, HeadsetProfile.AutoResolution(Model))}.");

            return Model;
        }

        /// <summary>
        /// Reads a string field from <c>android.os.Build</c>. Returns null when
        /// the field is absent or null — which is why detection falls back to
        /// <c>PRODUCT</c> and <c>BOARD</c> when <c>DEVICE</c> is empty.
        /// </summary>
        private static string ReadBuildField(string fieldName)
        {
            IntPtr buildClass = IntPtr.Zero;
            IntPtr value = IntPtr.Zero;
            try
            {
                buildClass = Jni.FindClass("android/os/Build");
                IntPtr field = AndroidJNI.GetStaticFieldID(buildClass, fieldName, "Ljava/lang/String;");
                // This clears the pending exception from a missing field, so an absent field
                // returns null instead of breaking later JNI calls.
                AndroidJNI.ExceptionClear();
                if (field == IntPtr.Zero) return null;

                value = AndroidJNI.GetStaticObjectField(buildClass, field);
                AndroidJNI.ExceptionClear();
                if (value == IntPtr.Zero) return null;

                return AndroidJNI.GetStringUTFChars(value);
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => $"android.os.Build.{fieldName} could not be read: {ModLog.Describe(ex)}");
                return null;
            }
            finally
            {
                Jni.ReleaseLocal(ref value);
                // Both references are released on every path, including the early null returns.
                Jni.ReleaseGlobal(ref buildClass);
            }
        }
    }
}
