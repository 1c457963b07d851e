using System;
using System.Runtime.InteropServices;
using BonelabCinematicCamera.Core;
using BonelabCinematicCamera.Recording;
using UnityEngine;

namespace BonelabCinematicCamera.Quest
{
    /// <summary>
    /// Resolves where clips are written, on the headset and elsewhere.
    /// <para>
    /// The primary target is external shared storage, because that is the
    /// location the headset's media apps can see. The shared Movies directory is
    /// probed for being genuinely writable rather than merely nameable; when it
    /// is not, clips fall back to the app's private persistent data directory.
    /// </para>
    /// </summary>
    public sealed class AndroidStorage
    {
        /// <summary>
        /// Clips go to /sdcard/Movies/BonelabCinematicCamera when that directory passes the write
        /// probe.
        /// </summary>
        private static string ExternalStorageRoot = "/sdcard";

        // java.io.File members, resolved lazily.
        private IntPtr _fileClass;
        private IntPtr _fileCtor;
        private IntPtr _getUsableSpace;
        private IntPtr _getTotalSpace;
        private bool _jniReady;
        private bool _jniAttempted;

        /// <summary>Directory finalised recordings are moved into.</summary>
        public string OutputDirectory { get; private set; }

        /// <summary>Directory recordings are written into before publishing.</summary>
        public string WorkingDirectory { get; private set; }

        /// <summary>True when the final directory lives on shared external storage.</summary>
        public bool UsingSharedMedia { get; private set; }

        /// <summary>The operator-facing location of clips.</summary>
        public string LocationDescription
        {
            get
            {
                if (!UsingSharedMedia)
                {
                    return OutputDirectory + " (app-private; retrieve over USB)";
                }
                return OutputDirectory + " (visible to the headset's media apps)";
            }
        }

        /// <summary>
        /// Chooses and probes directories. Safe to call more than once; later
        /// calls re-probe in case storage appeared or a permission was granted.
        /// </summary>
        public bool Initialise()
        {
            // Directories are re-probed on every call, but EnsureJni resolves its handles only on
            // the first call.
            ResolveDirectories();
            EnsureJni();
            // Success needs only an output directory. Free-space queries may still be unavailable.
            return OutputDirectory != null;
        }

        private void ResolveDirectories()
        {
            // Forward slashes become the platform separator so that the path is also built
            // correctly off the headset.
            string shared = System.IO.Path.Combine(ExternalStorageRoot,
                "Movies/BonelabCinematicCamera".Replace('/', System.IO.Path.DirectorySeparatorChar));

            // A directory that exists but refuses writes fails the probe here and sends clips to
            // the fallback.
            if (TryPrepareDirectory(shared))
            {
                OutputDirectory = shared;
                UsingSharedMedia = true;
            }
            else
            {
                string fallback = null;
                try
                {
                    // Reading persistentDataPath is guarded. If it throws, fallback stays null and
                    // counts as not writable.
                    fallback = System.IO.Path.Combine(Application.persistentDataPath, "CinematicCamera", "Recordings");
                }
                catch (Exception ex)
                {
                    ModLog.Error("Could not resolve a fallback recording directory.", ex);
                }

                if (fallback != null && TryPrepareDirectory(fallback))
                {
                    OutputDirectory = fallback;
                    UsingSharedMedia = false;
                    ModLog.Warn("Shared media storage was not writable; clips will be saved to " + fallback + ".");
                }
                else
                {
                    ModLog.Error("No writable location for recordings was found.");
                    // Both directory properties keep their earlier values. On a first call they
                    // stay null and Initialise returns false.
                    return;
                }
            }

            // A dot-prefixed subdirectory keeps working files apart from published clips.
            WorkingDirectory = System.IO.Path.Combine(OutputDirectory, ".incomplete");
            if (!TryPrepareDirectory(WorkingDirectory))
            {
                // Incomplete recordings stay in the final directory rather than
                // being lost.
                WorkingDirectory = OutputDirectory;
            }
        }

        /// <summary>Creates a directory and writes and deletes a probe file inside it.</summary>
        private static bool TryPrepareDirectory(string path)
        {
            try
            {
                // CreateDirectory does nothing when the directory already exists, so re-probing on
                // later calls is harmless.
                System.IO.Directory.CreateDirectory(path);

                string probe = System.IO.Path.Combine(path, ".write-probe");
                // Only a real write proves usability, because a directory can be created or listed
                // while writes are refused.
                System.IO.File.WriteAllText(probe, "ok");
                System.IO.File.Delete(probe);
                return true;
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => $"Directory '{path}' is not usable: {ModLog.Describe(ex)}");
                return false;
            }
        }

        /// <summary>
        /// Resolves the java.io.File methods used for free-space queries. This
        /// runs once; individual free-space calls only re-construct a File and
        /// call getUsableSpace, which is cheap.
        /// </summary>
        private void EnsureJni()
        {
            // A failure here leaves _jniReady false, and both byte queries return -1 for the life
            // of this object.
            if (_jniAttempted) return;
            _jniAttempted = true;

            try
            {
                _fileClass = Jni.FindClass("java/io/File");
                _fileCtor = Jni.Method(_fileClass, "<init>", "(Ljava/lang/String;)V");
                _getUsableSpace = Jni.Method(_fileClass, "getUsableSpace", "()J");
                _getTotalSpace = Jni.Method(_fileClass, "getTotalSpace", "()J");
                _jniReady = true;
            }
            catch (Exception ex)
            {
                ModLog.Warn("Free-space queries are unavailable: " + ModLog.Describe(ex));
                _jniReady = false;
            }
        }

        /// <summary>
        /// Free bytes on the recording volume, falling back to the parent of the
        /// recording directory when the directory itself reports zero. A zero
        /// from getUsableSpace is treated as unknown rather than as a reason to
        /// refuse to record.
        /// </summary>
        public long GetFreeBytes()
        {
            // -1 means unknown. It must not be read as "no space".
            if (!_jniReady || OutputDirectory == null) return -1;

            long free = UsableSpaceAt(OutputDirectory);
            // Both zero and -1 fall through to the parent check.
            if (free > 0) return free;

            // Try the parent directory for a real figure.
            string parent = ParentDirectory(OutputDirectory);
            if (parent != null)
            {
                free = UsableSpaceAt(parent);
                if (free > 0) return free;
            }

            ModLog.Debug(() => "Free space reported as zero for " + OutputDirectory + " and its parent; treating it as unknown.");
            return -1;
        }

        private long UsableSpaceAt(string directory)
        {
            IntPtr javaPath = IntPtr.Zero;
            IntPtr file = IntPtr.Zero;
            try
            {
                javaPath = Jni.NewString(directory);
                file = Jni.NewObject(_fileClass, _fileCtor, new[] { Jni.Object(javaPath) });
                // getUsableSpace returns 0 when the path names no partition, which is why a zero
                // is retried on the parent.
                return Jni.CallLong(file, _getUsableSpace);
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => $"Free-space query failed for {directory}: {ModLog.Describe(ex)}");
                return -1;
            }
            finally
            {
                // Both references are released on success and failure alike.
                Jni.ReleaseLocal(ref file);
                Jni.ReleaseLocal(ref javaPath);
            }
        }

        private static string ParentDirectory(string directory)
        {
            try
            {
                string parent = System.IO.Path.GetDirectoryName(directory);
                // A root path yields null or itself, and either case stops the walk.
                // "/sdcard/Movies/BonelabCinematicCamera" gives "/sdcard/Movies".
                return string.IsNullOrEmpty(parent) || parent == directory ? null : parent;
            }
            catch { return null; }
        }

        /// <summary>Total bytes on the recording volume, or -1 when unavailable.</summary>
        public long GetTotalBytes()
        {
            if (!_jniReady || OutputDirectory == null) return -1;

            IntPtr javaPath = IntPtr.Zero;
            IntPtr file = IntPtr.Zero;
            try
            {
                javaPath = Jni.NewString(OutputDirectory);
                file = Jni.NewObject(_fileClass, _fileCtor, new[] { Jni.Object(javaPath) });
                return Jni.CallLong(file, _getTotalSpace);
            }
            catch
            {
                return -1;
            }
            finally
            {
                Jni.ReleaseLocal(ref file);
                Jni.ReleaseLocal(ref javaPath);
            }
        }

        /// <summary>
        /// Builds a final output path that does not collide with an existing file
        /// or with an in-flight <c>.part</c>. Two clips started within the same
        /// second are disambiguated rather than overwriting each other.
        /// </summary>
        public string BuildOutputPath(DateTime localTime, out string displayName)
        {
            return BuildOutputPath(localTime, null, out displayName);
        }

        /// <summary>Builds a collision-free clip path, optionally including a trigger suffix.</summary>
        public string BuildOutputPath(DateTime localTime, string tag, out string displayName)
        {
            // Each attempt number gives ClipNaming a distinct name. Both the final .mp4 and the
            // in-flight .part must be free, so a clip still recording is not overwritten.
            for (int attempt = 0; attempt < 100; attempt++)
            {
                displayName = ClipNaming.BuildDisplayName(localTime, attempt, tag);
                string candidate = System.IO.Path.Combine(OutputDirectory, displayName + ".mp4");

                if (!System.IO.File.Exists(candidate)
                    && !System.IO.File.Exists(BuildWorkingPath(displayName)))
                {
                    return candidate;
                }
            }

            // After 100 collisions, UTC ticks are appended. This last name is not checked for
            // existence.
            displayName = ClipNaming.BuildDisplayName(localTime, 0, tag) + "_" + DateTime.UtcNow.Ticks;
            return System.IO.Path.Combine(OutputDirectory, displayName + ".mp4");
        }

        /// <summary>Builds a collision-free still-photo path, matching the clip convention.</summary>
        public string BuildPhotoPath(DateTime localTime, out string displayName)
        {
            // Photos check only the .jpg because they have no working file.
            for (int attempt = 0; attempt < 100; attempt++)
            {
                displayName = ClipNaming.BuildPhotoDisplayName(localTime, attempt);
                string candidate = System.IO.Path.Combine(OutputDirectory, displayName + ".jpg");
                if (!System.IO.File.Exists(candidate)) return candidate;
            }

            displayName = ClipNaming.BuildPhotoDisplayName(localTime, 0) + "_" + DateTime.UtcNow.Ticks;
            return System.IO.Path.Combine(OutputDirectory, displayName + ".jpg");
        }

        /// <summary>Where a clip is written while it is recording.</summary>
        public string BuildWorkingPath(string displayName)
        {
            // For display name "X" the working file is "X.mp4.part". It lands in the output
            // directory itself when .incomplete could not be created.
            return System.IO.Path.Combine(WorkingDirectory, displayName + ".mp4.part");
        }

        /// <summary>The journal written next to a working file.</summary>
        public string BuildManifestPath(string displayName)
        {
            // The manifest is derived from the same display name, so it can be found from its
            // working file.
            return System.IO.Path.Combine(WorkingDirectory,
                displayName + ".mp4.part.json");
        }

        /// <summary>
        /// Moves a finalised recording from its working path to its published
        /// path. The move is not atomic for a media player that watches the
        /// directory and scans as the file appears, which is why the extension
        /// was <c>.part</c> until this point.
        /// </summary>
        public bool Publish(string workingPath, string finalPath, out string error)
        {
            error = null;
            try
            {
                if (!System.IO.File.Exists(workingPath))
                {
                    error = "The recording file is missing";
                    return false;
                }

                System.IO.FileInfo info = new System.IO.FileInfo(workingPath);
                // Empty files are refused so that a zero-length clip never reaches the media
                // library.
                if (info.Length <= 0)
                {
                    error = "The recording file is empty";
                    return false;
                }

                string directory = System.IO.Path.GetDirectoryName(finalPath);
                // The directory is recreated in case it was removed after probing.
                if (!string.IsNullOrEmpty(directory)) System.IO.Directory.CreateDirectory(directory);

                // File.Move without overwrite throws when the destination exists, so any existing
                // file is deleted first.
                if (System.IO.File.Exists(finalPath)) System.IO.File.Delete(finalPath);
                System.IO.File.Move(workingPath, finalPath);
                return true;
            }
            catch (Exception ex)
            {
                error = ModLog.Describe(ex);
                ModLog.Error($"Could not publish '{workingPath}' to '{finalPath}'.", ex);
                return false;
            }
        }

        /// <summary>Size of a path in bytes, or -1.</summary>
        public static long FileSize(string path)
        {
            try
            {
                System.IO.FileInfo info = new System.IO.FileInfo(path);
                // A missing file gives -1, which keeps it distinct from a file of 0 bytes.
                return info.Exists ? info.Length : -1;
            }
            catch
            {
                return -1;
            }
        }
    }
}
