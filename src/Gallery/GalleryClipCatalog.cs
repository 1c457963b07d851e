using System;
using System.Collections.Generic;
using System.IO;
using BonelabCinematicCamera.Core;

namespace BonelabCinematicCamera.Gallery
{
    /// <summary>Lists the recording folder's videos for the gallery.</summary>
    public static class GalleryClipCatalog
    {
        /// <summary>
        /// The MP4s of <paramref name="directory"/>, newest first, with favourites marked. With
        /// <paramref name="favouritesOnly"/> only starred clips are listed; at most
        /// <paramref name="maxCount"/> are returned. A missing or unreadable folder gives an
        /// empty list and the reason in <paramref name="error"/>.
        /// </summary>
        public static IReadOnlyList<GalleryClip> Scan(string directory, out string error, int maxCount,
            GalleryFavourites favourites, bool favouritesOnly)
        {
            error = null;
            var clips = new List<GalleryClip>();
            if (string.IsNullOrEmpty(directory) || !Directory.Exists(directory))
            {
                error = "Recording folder not found: " + (directory ?? "(none)");
                return clips;
            }
            try
            {
                // Takes still recording end in .mp4.part, so only published clips match.
                foreach (string path in Directory.GetFiles(directory))
                {
                    if (!path.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase)) continue;
                    var info = new FileInfo(path);
                    var clip = new GalleryClip(path, info.Length, info.LastWriteTimeUtc)
                    {
                        IsFavourite = favourites != null && favourites.IsFavourite(path)
                    };
                    if (favouritesOnly && !clip.IsFavourite) continue;
                    clips.Add(clip);
                }
            }
            catch (Exception exception)
            {
                error = "Could not read the recording folder: " + ModLog.Describe(exception);
                ModLog.Warn(error);
            }
            clips.Sort((a, b) => b.ModifiedUtc.CompareTo(a.ModifiedUtc));
            if (maxCount >= 0 && clips.Count > maxCount) clips.RemoveRange(maxCount, clips.Count - maxCount);
            return clips;
        }

        /// <summary>
        /// Width over height as the picture is meant to be seen: the stored size stretched by the
        /// pixel aspect ratio, when the file gives one. 0 when the size is unknown.
        /// </summary>
        public static float CalculateDisplayAspect(int width, int height, uint pixelAspectNumerator,
            uint pixelAspectDenominator)
        {
            if (width <= 0 || height <= 0) return 0f;
            float aspect = width / (float) height;
            // A zero in either part means square pixels.
            if (pixelAspectNumerator > 0 && pixelAspectDenominator > 0)
                aspect *= pixelAspectNumerator / (float) pixelAspectDenominator;
            return aspect;
        }
    }
}
