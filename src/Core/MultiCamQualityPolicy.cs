using System;

namespace BonelabCinematicCamera.Core
{
    /// <summary>
    /// Chooses how much work each simultaneous recording gets when several
    /// cameras are recording at once. Pure logic, no Unity types.
    /// </summary>
    public static class MultiCamQualityPolicy
    {
        /// <summary>
        /// The resolution the recorder will actually use for a clip,
        /// given the user's requested quality tier.
        /// </summary>
        public static VideoResolution CapResolution(
            VideoResolution effective, MultiCamQuality quality)
        {
            if (quality == MultiCamQuality.Full)
            {
                return effective;
            }

            VideoResolution cap = quality == MultiCamQuality.Balanced
                ? VideoResolution.Res720p
                : VideoResolution.Res540p;

            // Capping only ever lowers the resolution. Under Balanced, 540p stays 540p and 1080p
            // becomes 720p. 1440x1440 ranks above 1080p, so it is capped as well.
            return PixelRank(effective) <= PixelRank(cap) ? effective : cap;
        }

        /// <summary>
        /// Every tier below Full caps the frame rate at 30fps.
        /// </summary>
        public static int CapFrameRate(int frameRate, MultiCamQuality quality)
        {
            return quality == MultiCamQuality.Full ? frameRate : Math.Min(frameRate, 30);
        }

        private static int PixelRank(VideoResolution resolution)
        {
            switch (resolution)
            {
                case VideoResolution.Res360p: return 0;
                case VideoResolution.Res540p: return 1;
                case VideoResolution.Res720p: return 2;
                case VideoResolution.Res1080p: return 3;
                case VideoResolution.Res1440x1440: return 4;
                // An unknown resolution ranks as 540p, which matches the 960x540 fallback in
                // VideoProfile.Dimensions.
                default: return 1;
            }
        }
    }
}
