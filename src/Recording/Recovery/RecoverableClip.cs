using System;

namespace BonelabCinematicCamera.Recording.Recovery
{
    /// <summary>
    /// One leftover of an interrupted take in the working directory: its <c>.part</c>, its
    /// journal, or both.
    /// </summary>
    public sealed class RecoverableClip
    {
        internal RecoverableClip(string displayName, string partPath, string manifestPath, RecoveryManifest manifest)
        {
            DisplayName = displayName;
            PartPath = partPath;
            ManifestPath = manifestPath;
            Manifest = manifest;
        }

        /// <summary>The name the clip is published under (the journal's, else the file's).</summary>
        public string DisplayName { get; }
        /// <summary>The <c>.mp4.part</c> working file; it may not exist.</summary>
        public string PartPath { get; }
        /// <summary>The <c>.mp4.part.json</c> journal; it may not exist.</summary>
        public string ManifestPath { get; }
        /// <summary>The journal read back, or null when it was missing or unreadable.</summary>
        public RecoveryManifest Manifest { get; }
        /// <summary>Set once the clip was published or deleted, so it is never handled twice.</summary>
        internal bool Handled { get; set; }

        /// <summary>
        /// Only a clip whose container was closed is worth publishing: an MP4 cut off before
        /// that has no index and plays nowhere. The file is checked now rather than at scan time,
        /// since a menu row can outlive the file it was built for.
        /// </summary>
        public bool CanRecover
        {
            get { return !Handled && Manifest != null && Manifest.MuxerFinalised && PartBytes > 0; }
        }

        /// <summary>Size of the <c>.part</c>, or -1 when it is gone.</summary>
        private long PartBytes
        {
            get { return Quest.AndroidStorage.FileSize(PartPath); }
        }

        /// <summary>The menu row text after "Recover " or "Unusable ".</summary>
        public string Describe()
        {
            string duration = Manifest == null
                ? "--:--"
                : RecordingClock.FormatShort(TimeSpan.FromMilliseconds(Manifest.DurationMilliseconds));
            string text = DisplayName + " (" + duration + ", " + StoragePolicy.FormatBytes(PartBytes) + ")";
            if (CanRecover || Handled) return text;
            // Says why the clip can only be discarded.
            if (PartBytes < 0) return text + " no video file";
            if (PartBytes == 0) return text + " empty";
            if (Manifest == null) return text + " no journal";
            return text + " unfinished";
        }
    }
}
