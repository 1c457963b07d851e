namespace BonelabCinematicCamera.Core
{
    /// <summary>
    /// Describes which game sound sources a recording may hear. Capture of the Unity game mix
    /// is always allowed.
    /// </summary>
    public static class AudioCapturePolicy
    {
        /// <summary>
        /// Fixed at true; no setting or state changes it.
        /// </summary>
        public static bool AllowUnityGameMixCapture { get { return true; } }

        /// <summary>
        /// Returns the requested audio mode unchanged.
        /// </summary>
        public static AudioMode Normalize(AudioMode requested)
        {
            return requested;
        }
    }
}
