using BonelabCinematicCamera.Camera;
using BonelabCinematicCamera.Core;

namespace BonelabCinematicCamera.UI
{
    /// <summary>The badge's two visibility decisions.</summary>
    /// <remarks>
    /// Nothing is shown while neither recording nor standby is active, or when the indicator is off.
    /// A hidden camera always shows the badge; otherwise the settings mode decides. Kept pure so
    /// every caller reaches the same answer.
    /// </remarks>
    public static class RecordingIndicatorPolicy
    {
        public static bool ShouldShow(RecordingIndicatorMode mode, bool recording, bool standby, bool cameraHidden)
        {
            // The order matters. With no activity nothing shows, and Off then beats a hidden
            // camera.
            if (!recording && !standby)
            {
                return false;
            }
            if (mode == RecordingIndicatorMode.Off)
            {
                return false;
            }
            // A hidden camera shows the badge in every mode except Off.
            if (cameraHidden)
            {
                return true;
            }
            return mode switch
            {
                RecordingIndicatorMode.HiddenCamerasOnly => false,
                // WhileRecording: standby alone does not show the badge.
                RecordingIndicatorMode.WhileRecording => recording,
                // Any other mode shows whenever recording or standby is active.
                _ => true,
            };
        }

        /// <summary>Is the operator's camera hidden (no camera, model suppressed, or body-mounted and not held)?</summary>
        public static bool IsCameraHidden(bool hasCamera, CameraPreset preset, bool isHeld, bool modelSuppressed)
        {
            // Having no camera counts as hidden. Holding the camera overrides both model
            // suppression and body mounting.
            if (!hasCamera)
            {
                return true;
            }
            if (isHeld)
            {
                return false;
            }
            return modelSuppressed || CameraVisibilityPolicy.IsBodyMounted(preset);
        }
    }
}
