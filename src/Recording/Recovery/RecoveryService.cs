using System;
using System.Collections.Generic;
using System.IO;
using BonelabCinematicCamera.Core;
using BonelabCinematicCamera.Quest;

namespace BonelabCinematicCamera.Recording.Recovery
{
    /// <summary>
    /// Finds the takes a crash or a failed publish left in the working directory and either
    /// publishes them or deletes them.
    /// <para>
    /// A take's journal says MuxerFinalised once its container was closed; such a <c>.part</c>
    /// is a complete MP4 that only missed the move to the output folder. Anything else is an MP4
    /// without an index, which nothing can play, so it is offered for discarding only.
    /// </para>
    /// </summary>
    public sealed class RecoveryService
    {
        private readonly AndroidStorage _storage;
        private readonly List<RecoverableClip> _found = new List<RecoverableClip>();
        // Files written after this moment belong to this launch's own takes.
        private readonly DateTime _createdUtc = DateTime.UtcNow;

        public RecoveryService(AndroidStorage storage)
        {
            _storage = storage;
        }

        /// <summary>What the last Scan found. Recover and Discard leave it as it is, so it can be
        /// walked while clips are recovered.</summary>
        public IReadOnlyList<RecoverableClip> Found { get { return _found; } }

        /// <summary>Lists the leftovers in the working directory; returns how many.</summary>
        public int Scan()
        {
            _found.Clear();
            string directory = _storage.WorkingDirectory;
            if (!Directory.Exists(directory)) return 0;
            try
            {
                var names = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
                foreach (string path in Directory.GetFiles(directory))
                {
                    string fileName = Path.GetFileName(path);
                    string displayName;
                    // A journal whose .part is gone is listed too, so Discard can clear it away.
                    if (fileName.EndsWith(ClipNaming.TempExtension + ClipNaming.ManifestExtension,
                            StringComparison.OrdinalIgnoreCase))
                        fileName = fileName.Substring(0, fileName.Length - ClipNaming.ManifestExtension.Length);
                    if (ClipNaming.TryParseTempName(fileName, out displayName) && names.Add(displayName))
                        AddClip(directory, displayName);
                }
                // Oldest first, so the menu lists takes in the order they were made.
                _found.Sort((a, b) => string.CompareOrdinal(a.DisplayName, b.DisplayName));
            }
            catch (Exception exception)
            {
                ModLog.Warn("Scanning for interrupted clips failed: " + ModLog.Describe(exception));
            }
            if (_found.Count > 0)
                ModLog.Info("Found " + _found.Count + " interrupted clip(s) in " + directory);
            return _found.Count;
        }

        private void AddClip(string directory, string fileDisplayName)
        {
            string partPath = Path.Combine(directory, fileDisplayName + ClipNaming.TempExtension);
            string manifestPath = partPath + ClipNaming.ManifestExtension;
            RecoveryManifest manifest = null;
            try
            {
                // A journal cut off by the crash reads as none: the clip can then only be discarded.
                if (File.Exists(manifestPath) &&
                    !RecoveryManifest.TryParse(File.ReadAllText(manifestPath), out manifest))
                    ModLog.Warn("The journal of " + fileDisplayName + " could not be read.");
            }
            catch (Exception exception)
            {
                ModLog.Warn("The journal of " + fileDisplayName + " could not be read: " + ModLog.Describe(exception));
            }

            // A take of this launch that is still going (or still saving) writes these very
            // files: listing it would let Discard delete a live recording. Only a take of this
            // launch that has ended (Failed, or Saving left behind by a failed publish) is
            // listed. Leftovers of earlier launches are always older than this service.
            if (LastWriteUtc(partPath) >= _createdUtc || LastWriteUtc(manifestPath) >= _createdUtc)
            {
                string state = manifest == null ? null : manifest.State;
                if (state != RecordingState.Failed.ToString() && state != RecordingState.Saving.ToString())
                    return;
            }

            // The journal's name is the one the take was meant to be published under.
            string displayName = manifest != null && !string.IsNullOrEmpty(manifest.DisplayName)
                ? Path.GetFileName(manifest.DisplayName)
                : fileDisplayName;
            _found.Add(new RecoverableClip(displayName, partPath, manifestPath, manifest));
        }

        private static DateTime LastWriteUtc(string path)
        {
            return File.Exists(path) ? File.GetLastWriteTimeUtc(path) : DateTime.MinValue;
        }

        /// <summary>
        /// Publishes a finished clip as <c>&lt;output&gt;/&lt;DisplayName&gt;.mp4</c>, registers it
        /// with the media index when one is given, and removes its journal. On success the text
        /// is the saved path; otherwise it says why nothing was saved.
        /// </summary>
        public bool Recover(RecoverableClip clip, AndroidMediaIndex mediaIndex, out string result)
        {
            if (!clip.CanRecover)
            {
                result = clip.Handled
                    ? "That clip was already handled."
                    : "That clip was not finished and cannot be recovered.";
                return false;
            }

            string finalPath = Path.Combine(_storage.OutputDirectory, clip.DisplayName + ClipNaming.VideoExtension);
            string error;
            if (!_storage.Publish(clip.PartPath, finalPath, out error))
            {
                result = "Could not recover " + clip.DisplayName + ": " + error;
                ModLog.Warn(result);
                return false;
            }
            clip.Handled = true;
            DeleteQuietly(clip.ManifestPath);

            string indexError;
            // As for a normal take, a media index failure only warns: the file is saved.
            if (mediaIndex != null && !mediaIndex.Register(finalPath, out indexError))
                ModLog.Warn("The recovered clip was saved but could not be registered with the media database: " + indexError);
            ModLog.Info("Recovered " + finalPath + " (" + StoragePolicy.FormatBytes(AndroidStorage.FileSize(finalPath)) + ")");
            result = finalPath;
            return true;
        }

        /// <summary>Deletes a clip's <c>.part</c> and journal.</summary>
        public bool Discard(RecoverableClip clip, out string message)
        {
            if (clip.Handled)
            {
                message = "That clip was already handled.";
                return false;
            }
            try
            {
                if (File.Exists(clip.PartPath)) File.Delete(clip.PartPath);
                if (File.Exists(clip.ManifestPath)) File.Delete(clip.ManifestPath);
            }
            catch (Exception exception)
            {
                message = "Could not discard " + clip.DisplayName + ": " + ModLog.Describe(exception);
                ModLog.Warn(message);
                return false;
            }
            clip.Handled = true;
            message = "Discarded " + clip.DisplayName + ".";
            ModLog.Info(message);
            return true;
        }

        /// <summary>Discards every clip the last Scan found; returns how many went.</summary>
        public int DiscardAll()
        {
            int removed = 0;
            string message;
            foreach (RecoverableClip clip in _found)
                if (Discard(clip, out message)) removed++;
            return removed;
        }

        private static void DeleteQuietly(string path)
        {
            try { if (File.Exists(path)) File.Delete(path); }
            catch (Exception exception) { ModLog.Debug(() => "Journal delete failed: " + ModLog.Describe(exception)); }
        }
    }
}
