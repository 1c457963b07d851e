/*
 * Holds the encoding settings for one recording and derives them from named resolutions, aspect
 * ratios, frame-rate choices and quality presets. The constructor clamps every field: dimensions
 * to 128–2048 and even, frame rate to 15–60, bitrate to 0.5–40 Mbps, and field of view to 20–120.
 * Static helpers turn the enums into numbers and a preset into a bitrate (pixels per second times
 * bits per pixel), and FromPreset combines them. EstimateBytes predicts file size, and equality
 * treats fields of view within 0.01 as equal.
 */
using System;

namespace BonelabCinematicCamera.Core
{
    /// <summary>
    /// Render resolution, frame rate, bitrate and override FoV for a
    /// recording. Width/height are aligned to 2 so H.264 never rejects odd
    /// dimensions.
    /// </summary>
    public readonly struct VideoProfile : IEquatable<VideoProfile>
    {
        public const int DimensionAlignment = 2;

        public int Width { get; }

        public int Height { get; }

        public int FrameRate { get; }

        public int BitrateBitsPerSecond { get; }

        public float FieldOfView { get; }

        public VideoProfile(
            int width,
            int height,
            int frameRate,
            int bitrateBitsPerSecond,
            float fieldOfView)
        {
            // Clamping here means every profile obeys the ranges, whatever the caller passes in.
            Width = AlignDimension(width);
            Height = AlignDimension(height);
            FrameRate = Clamp(frameRate, 15, 60);
            BitrateBitsPerSecond = Clamp(bitrateBitsPerSecond, 500_000, 40_000_000);
            FieldOfView = ClampF(fieldOfView, 20f, 120f);
        }

        public static int AlignDimension(int value)
        {
            // The value is clamped first, then rounded down to even. Both bounds are even, so the
            // result stays in range: 1079 gives 1078, 100 gives 128 and 3000 gives 2048.
            int clamped = Clamp(value, 128, 2048);
            int remainder = clamped % DimensionAlignment;
            return remainder == 0 ? clamped : clamped - remainder;
        }

        public static (int width, int height) Dimensions(VideoResolution resolution)
        {
            switch (resolution)
            {
                case VideoResolution.Res360p:
                    return (640, 360);
                case VideoResolution.Res540p:
                    return (960, 540);
                case VideoResolution.Res720p:
                    return (1280, 720);
                case VideoResolution.Res1080p:
                    return (1920, 1080);
                case VideoResolution.Res1440x1440:
                    return (1440, 1440);
                // Unknown values fall back to 540p.
                default:
                    return (960, 540);
            }
        }

        /// <summary>
        /// Pixel budget of a named resolution, reshaped to the chosen frame
        /// ratio while KEEPING that pixel count (so "720p 9:16" is a portrait
        /// phone clip of 720p's weight, not 720p stretched), aligned to 2 like
        /// every other dimension. <see cref="VideoAspectRatio.Native"/> keeps
        /// the named resolution as it is.
        /// </summary>
        public static (int width, int height) Dimensions(
            VideoResolution resolution, VideoAspectRatio aspectRatio)
        {
            (int baseWidth, int baseHeight) = Dimensions(resolution);
            if (aspectRatio == VideoAspectRatio.Native)
            {
                return (baseWidth, baseHeight);
            }

            double ratio;
            switch (aspectRatio)
            {
                case VideoAspectRatio.Widescreen16x9: ratio = 16.0 / 9.0; break;
                case VideoAspectRatio.Classic4x3: ratio = 4.0 / 3.0; break;
                case VideoAspectRatio.Square1x1: ratio = 1.0; break;
                case VideoAspectRatio.Portrait9x16: ratio = 9.0 / 16.0; break;
                case VideoAspectRatio.Ultrawide21x9: ratio = 21.0 / 9.0; break;
                case VideoAspectRatio.Cinematic239x100: ratio = 2.39; break;
                default: return (baseWidth, baseHeight);
            }

            // Same pixel count, new shape: area stays width*height so the
            // chosen quality, not the shape, decides how heavy the clip is.
            double area = (double)baseWidth * baseHeight;
            // Width and height solve w·h = area and w/h = ratio. For example, 720p at 9:16 has an
            // area of 921600, giving width √518400 = 720 and height 1280.
            double width = Math.Sqrt(area * ratio);
            double height = width / ratio;

            // Scale down so neither side exceeds the 2048 cap, then align
            // each side down to an even number.
            double scale = Math.Min(1.0, 2048.0 / Math.Max(width, height));
            int alignedWidth = AlignDimension((int)Math.Round(width * scale));
            int alignedHeight = AlignDimension((int)Math.Round(height * scale));
            return (alignedWidth, alignedHeight);
        }

        public static int Fps(VideoFrameRate frameRate)
        {
            switch (frameRate)
            {
                case VideoFrameRate.Fps24:
                    return 24;
                case VideoFrameRate.Fps30:
                    return 30;
                case VideoFrameRate.Fps60:
                    return 60;
                default:
                    // Unknown values fall back to 30.
                    return 30;
            }
        }

        /// <summary>
        /// Bits spent per pixel per frame at each preset.
        /// </summary>
        private static float BitsPerPixel(QualityPreset preset)
        {
            switch (preset)
            {
                case QualityPreset.Performance: return 0.07f;
                case QualityPreset.Balanced: return 0.1f;
                case QualityPreset.Quality: return 0.145f;
                default: return 0.1f;
            }
        }

        public static int RecommendedBitrate(
            int width,
            int height,
            int fps,
            QualityPreset preset)
        {
            // For example, 1920×1080 at 30 fps and 0.1 bits per pixel gives 6,220,800 bps. The
            // lower bound of 1.5 Mbps is stricter than the 0.5 Mbps the constructor allows.
            int bitrate = (int)Math.Round(((double)width) * height * fps
                * BitsPerPixel(preset));
            return Clamp(bitrate, 1_500_000, 40_000_000);
        }

        public static VideoProfile FromPreset(
            QualityPreset preset,
            float fieldOfView)
        {
            // Performance uses 720p, while Quality and Balanced both use 1080p at 30 fps and
            // differ only in bits per pixel (0.145 against 0.1).
            switch (preset)
            {
                case QualityPreset.Performance:
                    {
                        (int performanceWidth, int performanceHeight) =
                            Dimensions(VideoResolution.Res720p);
                        return new VideoProfile(
                            performanceWidth,
                            performanceHeight,
                            30,
                            RecommendedBitrate(
                                performanceWidth,
                                performanceHeight,
                                30,
                                preset),
                            fieldOfView);
                    }
                case QualityPreset.Quality:
                    {
                        (int qualityWidth, int qualityHeight) =
                            Dimensions(VideoResolution.Res1080p);
                        return new VideoProfile(
                            qualityWidth,
                            qualityHeight,
                            30,
                            RecommendedBitrate(
                                qualityWidth,
                                qualityHeight,
                                30,
                                preset),
                            fieldOfView);
                    }
                case QualityPreset.Balanced:
                default:
                    {
                        (int balancedWidth, int balancedHeight) =
                            Dimensions(VideoResolution.Res1080p);
                        return new VideoProfile(
                            balancedWidth,
                            balancedHeight,
                            30,
                            RecommendedBitrate(
                                balancedWidth,
                                balancedHeight,
                                30,
                                QualityPreset.Balanced),
                            fieldOfView);
                    }
            }
        }

        public long EstimateBytes(TimeSpan duration, bool includesAudio)
        {
            if (duration <= TimeSpan.Zero)
            {
                return 0L;
            }

            // Audio is counted at 192,000 bits per second, and 1.5% is added on top for overhead.
            // For example, 60 s at 6,220,800 bps with audio is 384,768,000 bits, about 48,817,440
            // bytes.
            long audio = includesAudio ? (long)(192_000.0 * duration.TotalSeconds) : 0L;
            double totalBits = (long)(BitrateBitsPerSecond * duration.TotalSeconds) + audio;
            return (long)(totalBits * 1.015 / 8.0);
        }

        public override string ToString()
        {
            // Produces text such as "1920x1080@30 6.2Mbps fov60".
            return $"{Width}x{Height}@{FrameRate} {BitrateBitsPerSecond / 1e6f:0.0}Mbps fov{FieldOfView:0}";
        }

        public bool Equals(VideoProfile other)
        {
            // Field of view is compared with a 0.01 tolerance, so tiny float differences do not
            // make two profiles unequal.
            return Width == other.Width
                && Height == other.Height
                && FrameRate == other.FrameRate
                && BitrateBitsPerSecond == other.BitrateBitsPerSecond
                && Math.Abs(FieldOfView - other.FieldOfView) < 0.01f;
        }

        public override bool Equals(object obj)
        {
            return obj is VideoProfile other && Equals(other);
        }

        public override int GetHashCode()
        {
            unchecked
            {
                // Field of view is left out of the hash, so profiles that Equals treats as equal
                // also hash alike.
                int hash = Width * 397;
                hash ^= Height * 31;
                hash ^= FrameRate * 17;
                hash ^= BitrateBitsPerSecond;
                return hash;
            }
        }

        private static int Clamp(int v, int min, int max)
        {
            if (v < min)
            {
                return min;
            }

            return v > max ? max : v;
        }

        private static float ClampF(float v, float min, float max)
        {
            if (v < min)
            {
                return min;
            }

            return v > max ? max : v;
        }
    }
}
