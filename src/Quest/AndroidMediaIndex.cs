using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using BonelabCinematicCamera.Core;
using UnityEngine;

namespace BonelabCinematicCamera.Quest
{
    /// <summary>
    /// Adds a finished video to the headset's media database with
    /// <c>android.media.MediaScannerConnection</c>, so that the clips appear when
    /// the Quest Library is opened rather than only after a reboot.
    /// <para>
    /// The static <c>scanFile</c> method takes an array of paths, an array of
    /// MIME types and an <c>OnScanCompletedListener</c>. Passing a null listener
    /// is accepted by the Android framework, so no callback object has to be
    /// implemented and marshalled — the file is simply registered whenever the
    /// scanner gets to it.
    /// </para>
    /// </summary>
    public sealed class AndroidMediaIndex
    {
        private IntPtr _scannerClass;
        private IntPtr _scanFile;
        private IntPtr _stringClass;
        private IntPtr _activity;
        private bool _ready;
        private bool _attempted;

        /// <summary>Why registration is unavailable, if it is.</summary>
        public string Unavailable { get; private set; }

        /// <summary>
        /// Resolves the scanner and a global reference to the activity. The
        /// attempt is made once: a class that did not resolve will not resolve
        /// on the next frame either.
        /// </summary>
        public bool Initialise()
        {
            // Once an attempt has been made, its result is returned as it stands. A failed attempt
            // is never retried, so Unavailable keeps the first reason.
            if (_attempted) return _ready;
            _attempted = true;

            try
            {
                // The activity is resolved first because it is the Context argument of scanFile.
                // Without it there is nothing to pass, so the class lookups are skipped.
                _activity = ResolveCurrentActivity();
                if (_activity == IntPtr.Zero)
                {
                    Unavailable = "Unity activity not available";
                    return false;
                }

                _scannerClass = Jni.FindClass("android/media/MediaScannerConnection");
                // This signature must match scanFile(Context, String[], String[],
                // OnScanCompletedListener) exactly, or the lookup fails and registration stays
                // unavailable.
                _scanFile = Jni.StaticMethod(_scannerClass, "scanFile",
                    "(Landroid/content/Context;" +
                    "[Ljava/lang/String;" +
                    "[Ljava/lang/String;" +
                    "Landroid/media/MediaScannerConnection$OnScanCompletedListener;)V");
                // This is the element type of the one-element String[] arrays that
                // BuildStringArray creates.
                _stringClass = Jni.FindClass("java/lang/String");

                // _ready becomes true only after all three handles have resolved, so Register
                // never calls scanFile with a partial set.
                _ready = true;
                return true;
            }
            catch (Exception ex)
            {
                Unavailable = ModLog.Describe(ex);
                ModLog.Warn("Media registration is unavailable: " + Unavailable);
                return false;
            }
        }

        /// <summary>
        /// The current Unity activity, held as a global reference so that later
        /// frames can reuse it after the creating local reference is released.
        /// </summary>
        private static IntPtr ResolveCurrentActivity()
        {
            IntPtr playerClass = IntPtr.Zero;
            IntPtr activityField = IntPtr.Zero;
            IntPtr activityObject = IntPtr.Zero;
            try
            {
                playerClass = Jni.FindClass("com/unity3d/player/UnityPlayer");
                activityField = AndroidJNI.GetStaticFieldID(playerClass, "currentActivity",
                    "Landroid/app/Activity;");
                Jni.CheckException("GetStaticFieldID currentActivity");
                // A missing field or a null activity returns zero, so Initialise reports the
                // activity as unavailable.
                if (activityField == IntPtr.Zero) return IntPtr.Zero;

                activityObject = AndroidJNI.GetStaticObjectField(playerClass, activityField);
                Jni.CheckException("GetStaticObjectField currentActivity");
                if (activityObject == IntPtr.Zero) return IntPtr.Zero;

                return Jni.Globalise(activityObject);
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Could not resolve the Unity activity: " + ModLog.Describe(ex));
                return IntPtr.Zero;
            }
            finally
            {
                Jni.ReleaseGlobal(ref playerClass);
            }
        }

        /// <summary>
        /// Asks the platform scanner to index the file as an MP4 video.
        /// </summary>
        public bool Register(string absolutePath, out string error)
        {
            return Register(absolutePath, "video/mp4", out error);
        }

        /// <summary>Registers a file with the given MIME type.</summary>
        public bool Register(string absolutePath, string mimeType, out string error)
        {
            error = null;
            // Register can run before Initialise. It triggers the single attempt, and after a
            // failed attempt it returns the stored reason on every call.
            if (!_ready && !Initialise()) { error = Unavailable ?? "media registration unavailable"; return false; }

            IntPtr pathArray = IntPtr.Zero;
            IntPtr mimeArray = IntPtr.Zero;
            IntPtr javaPath = IntPtr.Zero;
            IntPtr javaMime = IntPtr.Zero;

            try
            {
                javaPath = Jni.NewString(absolutePath);
                // A null or empty MIME type falls back to video/mp4, the same type the
                // one-argument overload passes.
                javaMime = Jni.NewString(string.IsNullOrEmpty(mimeType) ? "video/mp4" : mimeType);

                pathArray = BuildStringArray(javaPath);
                mimeArray = BuildStringArray(javaMime);

                // The argument order follows the signature: context, paths, MIME types, listener.
                Jni.CallStaticVoid(_scannerClass, _scanFile, new[]
                {
                    Jni.Object(_activity),
                    Jni.Object(pathArray),
                    Jni.Object(mimeArray),
                    Jni.Object(IntPtr.Zero)   // null OnScanCompletedListener
                });

                ModLog.Debug(() => "Queued a media-database scan for " + absolutePath);
                // True means only that the scan was requested. With no listener there is no signal
                // when the file is actually indexed.
                return true;
            }
            catch (Exception ex)
            {
                error = ModLog.Describe(ex);
                ModLog.Warn("Media registration failed: " + error);
                return false;
            }
            finally
            {
                // All four local references are released whether the call succeeded or threw
                // partway through.
                Jni.ReleaseLocal(ref pathArray);
                Jni.ReleaseLocal(ref mimeArray);
                Jni.ReleaseLocal(ref javaPath);
                Jni.ReleaseLocal(ref javaMime);
            }
        }

        /// <summary>Builds a one-element Java String[] from an existing Java string.</summary>
        private IntPtr BuildStringArray(IntPtr singleValue)
        {
            // One element wraps the existing Java string handle, and the array is typed by
            // _stringClass.
            var managed = new Il2CppStructArray<IntPtr>(1);
            managed[0] = singleValue;

            IntPtr javaArray = AndroidJNI.ToObjectArray(managed, _stringClass);
            Jni.CheckException("ToObjectArray");
            return javaArray;
        }

        /// <summary>
        /// _attempted stays true after Dispose, so Initialise keeps returning false and every later
        /// Register fails.
        /// </summary>
        public void Dispose()
        {
            Jni.ReleaseGlobal(ref _scannerClass);
            Jni.ReleaseGlobal(ref _stringClass);
            Jni.ReleaseGlobal(ref _activity);
            _ready = false;
        }
    }
}
