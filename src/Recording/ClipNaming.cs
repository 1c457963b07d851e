/*
 * Builds the timestamped names for recorded clips, their in-progress files, manifests and photos,
 * and maps an in-progress name back to its final name. The video, temp and manifest names all go
 * through the three-argument BuildDisplayName, so they share one timestamp format and collision
 * suffix, and each only appends its extension. Photo names follow the same pattern with their own
 * prefix, and Sanitise cleans a tag before it is added to a name.
 */
using System;
using System.Globalization;
using System.Text;

namespace BonelabCinematicCamera.Recording
{
    /// <summary>
    /// Filename construction for the recorded MP4s.
    /// Format: BONELAB_Camera_YYYY-MM-DD_HH-mm-ss[_Tag][_n].mp4
    /// </summary>
    public static class ClipNaming
    {
        public const string VideoExtension = ".mp4";
        public const string TempExtension = ".mp4.part";
        public const string ManifestExtension = ".json";
        public const string MimeType = "video/mp4";
        public const string PhotoExtension = ".jpg";
        public const string PhotoMimeType = "image/jpeg";
        public const string PhotoInfix = "_Photo";
        public const string MediaRelativeDirectory = "Movies/BonelabCinematicCamera";

        public static string BuildDisplayName(DateTime localTime)
        {
            return BuildDisplayName(localTime, collisionIndex: 0);
        }

        public static string BuildDisplayName(DateTime localTime, int collisionIndex)
        {
            return BuildDisplayName(localTime, collisionIndex, tag: null);
        }

        /// <summary>
        /// tag (an assigned name's sanitised form) is inserted before any collision
        /// suffix, e.g. BONELAB_Camera_2026-..._Wide_2.mp4.
        /// </summary>
        public static string BuildDisplayName(DateTime localTime, int collisionIndex, string tag)
        {
            // The invariant culture keeps the digits and separators the same whatever the player's
            // locale, so names sort by time as plain text.
            string stamp = localTime.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
            // A null or whitespace-only tag adds nothing, but a tag made only of symbols such as
            // "!!" becomes "_Cam" through Sanitise's fallback.
            string tagPart = string.IsNullOrWhiteSpace(tag)
                ? string.Empty
                : "_" + Sanitise(tag, "Cam");
            // Only a positive index adds a suffix: 0 or a negative value gives none, while 2 gives
            // "_2".
            string suffix = collisionIndex > 0 ? "_" + collisionIndex.ToString(CultureInfo.InvariantCulture) : string.Empty;
            return "BONELAB_Camera_" + stamp + tagPart + suffix;
        }

        public static string BuildFileName(DateTime localTime, int collisionIndex = 0)
        {
            return BuildDisplayName(localTime, collisionIndex) + VideoExtension;
        }

        /// <summary>
        /// Photo names use the same timestamp format as clips:
        /// BONELAB_Camera_Photo_YYYY-MM-DD_HH-mm-ss[_n].jpg
        /// </summary>
        public static string BuildPhotoDisplayName(DateTime localTime, int collisionIndex = 0)
        {
            string stamp = localTime.ToString("yyyy-MM-dd_HH-mm-ss", CultureInfo.InvariantCulture);
            string suffix = collisionIndex > 0 ? "_" + collisionIndex.ToString(CultureInfo.InvariantCulture) : string.Empty;
            return "BONELAB_Camera_Photo_" + stamp + suffix;
        }

        public static string BuildPhotoFileName(DateTime localTime, int collisionIndex = 0)
        {
            return BuildPhotoDisplayName(localTime, collisionIndex) + PhotoExtension;
        }

        /// <summary>
        /// File name of an in-progress recording, ending in ".mp4.part".
        /// </summary>
        public static string BuildTempFileName(DateTime localTime, int collisionIndex = 0)
        {
            return BuildDisplayName(localTime, collisionIndex) + TempExtension;
        }

        public static string BuildManifestFileName(DateTime localTime, int collisionIndex = 0)
        {
            // The manifest keeps the ".mp4.part" form and adds ".json", so "X.mp4.part" has the
            // manifest "X.mp4.part.json".
            return BuildDisplayName(localTime, collisionIndex) + TempExtension + ManifestExtension;
        }

        /// <summary>
        /// Returns the final display name if the file is in the ".mp4.part" form.
        /// </summary>
        public static bool TryParseTempName(string fileName, out string displayName)
        {
            displayName = null;
            if (string.IsNullOrEmpty(fileName)) return false;
            // The match ignores case, so "X.MP4.PART" is also accepted.
            if (!fileName.EndsWith(TempExtension, StringComparison.OrdinalIgnoreCase)) return false;
            // This removes the 9-character ".mp4.part" suffix, so "X.mp4.part" gives "X". The
            // result is a display name without any extension.
            displayName = fileName.Substring(0, fileName.Length - TempExtension.Length);
            // A name that is exactly ".mp4.part" leaves an empty string and is rejected.
            return displayName.Length > 0;
        }

        /// <summary>
        /// Replaces characters other than letters, digits, '-' and '_' with '_',
        /// trims leading and trailing underscores and limits the length to 64.
        /// </summary>
        public static string Sanitise(string candidate, string fallback = "clip")
        {
            if (string.IsNullOrWhiteSpace(candidate)) return fallback;
            var sb = new StringBuilder(candidate.Length);
            foreach (char c in candidate)
            {
                // Only ASCII letters and digits pass this check, so accented or non-Latin letters
                // also become '_'.
                bool keep = (c >= 'a' && c <= 'z') || (c >= 'A' && c <= 'Z') ||
                            (c >= '0' && c <= '9') || c == '-' || c == '_';
                sb.Append(keep ? c : '_');
            }
            // Trimming happens after the replacement, so " Wide!" first becomes "_Wide_" and then
            // "Wide".
            string sanitised = sb.ToString().Trim('_');
            if (sanitised.Length == 0) return fallback;
            // The cut happens after trimming, so a 64-character result may still end in '_'.
            return sanitised.Length > 64 ? sanitised.Substring(0, 64) : sanitised;
        }
    }
}
