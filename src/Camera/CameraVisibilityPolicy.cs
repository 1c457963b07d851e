using BonelabCinematicCamera.Camera.Presets;
using BonelabCinematicCamera.Core;

namespace BonelabCinematicCamera.Camera;

/// <summary>User-visibility policy for cinematic rig presentation.</summary>
public static class CameraVisibilityPolicy
{
    /// <summary>
    /// Example: a rig hides at 0.55 m or closer and reappears only beyond 0.75 m. Between the two
    /// it keeps its current state.
    /// </summary>
    public const float NearbyHideDistance = 0.55f;
    public const float NearbyRevealDistance = 0.75f;

    /// <summary>Whether the preset mounts the camera on the player's body.</summary>
    public static bool IsBodyMounted(CameraPreset preset)
        => preset is CameraPreset.BodyCam or CameraPreset.HeadCam or CameraPreset.GunSideTracking;

    /// <summary>
    /// Hides body-mounted rigs and any automated rig close to the player's head. Held cameras always
    /// stay visible.
    /// </summary>
    public static bool ShouldHide(CameraPreset preset, bool isHeld, bool hasPlayer, bool isAutomated, float distanceToHead, bool isCurrentlyHidden)
    {
        if (isHeld)
        {
            return false;
        }

        // Body-mounted rigs hide even without a player and at any distance.
        if (IsBodyMounted(preset))
        {
            return true;
        }

        // Rigs that are not automated are never hidden because of distance.
        if (!hasPlayer || !isAutomated)
        {
            return false;
        }

        // Hysteresis prevents a static distance from flickering every frame.
        var threshold = isCurrentlyHidden ? NearbyRevealDistance : NearbyHideDistance;
        return distanceToHead <= threshold;
    }
}
