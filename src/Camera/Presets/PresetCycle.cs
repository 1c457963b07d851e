/*
 * Next and Previous step through the fixed Order array with modular wraparound. They find the
 * current preset with a linear IndexOf that falls back to index 0 when a preset is not listed.
 * CanChange gates switching on recording state and reports a refusal through its out parameter.
 * CausesRepositioning uses IsStationary to decide whether a switch must move the camera.
 * DisplayName maps presets to upper-case labels, and any enum value without a case gets its own
 * name in upper case.
 */
using System;
using BonelabCinematicCamera.Core;

namespace BonelabCinematicCamera.Camera.Presets
{
    public static class PresetCycle
    {
        /// <summary>Ordered cycle of presets.</summary>
        public static readonly CameraPreset[] Order =
        {
            CameraPreset.FreeCamera,
            CameraPreset.HeadTracking,
            CameraPreset.OrbitCamera,
            CameraPreset.DollyFollow,
            CameraPreset.CraneRise,
            CameraPreset.LowAngleChase,
            CameraPreset.GunSideTracking,
            CameraPreset.OverShoulder,
            CameraPreset.TopDown,
            CameraPreset.RailPass,
            CameraPreset.HandheldDocumentary,
            CameraPreset.HeroReveal,
            CameraPreset.HeadCam,
            CameraPreset.BodyCam,
            CameraPreset.CameraShake,
            CameraPreset.DollyZoom,
            CameraPreset.CrashZoom,
            CameraPreset.WhipPan,
            CameraPreset.DroneSwoop,
            CameraPreset.DutchOrbit,
            CameraPreset.ImpactCam,
            CameraPreset.SecurityCamera,
            CameraPreset.SpectatorChase,
        };

        /// <summary>Next preset in the cycle, wrapping around.</summary>
        public static CameraPreset Next(CameraPreset current)
        {
            int i = IndexOf(current);
            // Example: SpectatorChase sits at index 22 of 23, so (22 + 1) % 23 = 0 wraps to
            // FreeCamera. A preset missing from Order counts as index 0, so Next returns
            // HeadTracking for it.
            return Order[(i + 1) % Order.Length];
        }

        public static CameraPreset Previous(CameraPreset current)
        {
            int i = IndexOf(current);
            // Adding Order.Length keeps the operand non-negative, because C# % keeps the sign of a
            // negative dividend. From FreeCamera at 0, (0 - 1 + 23) % 23 = 22 gives
            // SpectatorChase.
            return Order[(i - 1 + Order.Length) % Order.Length];
        }

        public static int IndexOf(CameraPreset preset)
        {
            for (int i = 0; i < Order.Length; ++i)
                if (Order[i] == preset)
                    return i;
            // Unlisted presets map to 0 rather than -1, so Next and Previous never index out of
            // range.
            return 0;
        }

        /// <summary>
        /// Presets may change while recording when allowed; otherwise changes are blocked
        /// during recording.
        /// </summary>
        public static bool CanChange(bool isRecording, bool allowChangeWhileRecording, out string reason)
        {
            if (!isRecording || allowChangeWhileRecording)
            {
                // A null reason exactly when true is returned lets callers show the reason only on
                // refusal.
                reason = null;
                return true;
            }

            reason = "Preset locked while recording";
            return false;
        }

        /// <summary>Changing between two stationary presets can reuse the current pose.</summary>
        public static bool CausesRepositioning(CameraPreset from, CameraPreset to)
        {
            if (from == to)
                return false;

            // This is true if either side is non-stationary. For example, FreeCamera to ImpactCam
            // returns false because both are stationary, while FreeCamera to OrbitCamera returns
            // true.
            return !IsStationary(from) || !IsStationary(to);
        }

        public static bool IsStationary(CameraPreset preset)
        {
            return preset == CameraPreset.FreeCamera
                || preset == CameraPreset.HeadTracking
                || preset == CameraPreset.CameraShake
                || preset == CameraPreset.WhipPan
                || preset == CameraPreset.ImpactCam
                || preset == CameraPreset.SecurityCamera;
        }

        public static string DisplayName(CameraPreset preset)
        {
            switch (preset)
            {
                case CameraPreset.FreeCamera:           return "FREE CAMERA";
                case CameraPreset.HeadTracking:         return "HEAD TRACKING";
                case CameraPreset.OrbitCamera:          return "ORBIT CAMERA";
                case CameraPreset.DollyFollow:          return "DOLLY FOLLOW";
                case CameraPreset.CraneRise:            return "CRANE RISE";
                case CameraPreset.LowAngleChase:        return "LOW ANGLE";
                case CameraPreset.GunSideTracking:      return "GUN SIDE";
                case CameraPreset.OverShoulder:         return "OVER SHOULDER";
                case CameraPreset.TopDown:              return "TOP DOWN";
                case CameraPreset.RailPass:             return "RAIL PASS";
                case CameraPreset.HandheldDocumentary:  return "HANDHELD";
                case CameraPreset.HeroReveal:           return "HERO REVEAL";
                case CameraPreset.HeadCam:              return "HEAD CAM";
                case CameraPreset.BodyCam:              return "BODY CAM";
                case CameraPreset.CameraShake:           return "CAMERA SHAKE";
                case CameraPreset.DollyZoom:             return "DOLLY ZOOM";
                case CameraPreset.CrashZoom:             return "CRASH ZOOM";
                case CameraPreset.WhipPan:               return "WHIP PAN";
                case CameraPreset.DroneSwoop:            return "DRONE SWOOP";
                case CameraPreset.DutchOrbit:            return "DUTCH ORBIT";
                case CameraPreset.ImpactCam:             return "IMPACT CAM";
                case CameraPreset.SecurityCamera:        return "SECURITY CAM";
                case CameraPreset.SpectatorChase:        return "SPECTATOR";
                // This fallback returns the enum identifier upper-cased; it catches values that
                // have no explicit label above.
                default:                                 return preset.ToString().ToUpperInvariant();
            }
        }
    }
}
