using System;
using System.Globalization;

namespace BonelabCinematicCamera.Gallery
{
    /// <summary>
    /// One MP4 of the recording folder as the gallery lists it. The picture size is unknown
    /// until the clip is first played; the board then sets Width, Height and Aspect, and the
    /// labels follow.
    /// </summary>
    public sealed class GalleryClip
    {
        public GalleryClip(string fullPath, long sizeBytes, DateTime modifiedUtc)
        {
            FullPath = fullPath;
            DisplayName = System.IO.Path.GetFileNameWithoutExtension(fullPath);
            SizeBytes = sizeBytes;
            ModifiedUtc = modifiedUtc;
        }

        public string FullPath { get; }
        public string DisplayName { get; }
        public long SizeBytes { get; }
        public DateTime ModifiedUtc { get; }
        public bool IsFavourite { get; set; }
        /// <summary>Display width over height; 0.05 or less means not yet known.</summary>
        public float Aspect { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }

        /// <summary>
        /// The shape as the browser card shows it, e.g. "16:9 WIDE". An unplayed clip reads as
        /// 16:9, the aspect the board assumes for it until the media reports its own.
        /// </summary>
        public string AspectLabel
        {
            get
            {
                float aspect = Aspect > 0.05f ? Aspect : 16f / 9f;
                // The shapes the recorder offers, nearest first within 3%.
                if (Near(aspect, 16f / 9f)) return "16:9 WIDE";
                if (Near(aspect, 4f / 3f)) return "4:3 CLASSIC";
                if (Near(aspect, 1f)) return "1:1 SQUARE";
                if (Near(aspect, 9f / 16f)) return "9:16 TALL";
                if (Near(aspect, 21f / 9f)) return "21:9 ULTRA";
                if (Near(aspect, 2.39f)) return "2.39:1 CINEMA";
                return aspect.ToString("0.00", CultureInfo.InvariantCulture) + ":1";
            }
        }

        /// <summary>"1920x1080", or "RES PENDING" before the clip was first played.</summary>
        public string ResolutionLabel
        {
            get { return Width > 0 && Height > 0 ? Width + "x" + Height : "RES PENDING"; }
        }

        private static bool Near(float aspect, float reference)
        {
            return Math.Abs(aspect - reference) <= reference * 0.03f;
        }
    }
}
