/*
 * These are shared helpers used by SecurityCamera, SpectatorChase and WhipPan: a pivot under the
 * head at a height above the feet, a horizontal right axis, a look rotation with roll, and a
 * smoothstep ease.
 */
using UnityEngine;

namespace BonelabCinematicCamera.Camera.Presets
{
    internal static class ViralPresetMath
    {
        public static Vector3 FloorPivot(in PresetContext context, float height = 1.3f)
        {
            return new Vector3(context.HeadPosition.x, context.FootPosition.y + height, context.HeadPosition.z);
        }

        public static Vector3 Right(in PresetContext context)
        {
            Vector3 right = Vector3.Cross(Vector3.up, context.HeadFlatForward);
            // If the cross product vanishes, because head forward is vertical or zero, world right
            // is used instead.
            return right.sqrMagnitude > 1e-6f ? right.normalized : Vector3.right;
        }

        public static Quaternion LookAt(Vector3 position, Vector3 target, Quaternion fallback, float roll = 0f)
        {
            Vector3 direction = target - position;
            // A target almost on the position returns the caller's fallback, so the view holds
            // rather than snapping.
            if (direction.sqrMagnitude < 1e-6f)
                return fallback;
            return Quaternion.LookRotation(direction.normalized, Vector3.up)
                 * Quaternion.Euler(0f, 0f, roll);
        }

        public static float Smooth01(float value)
        {
            value = Mathf.Clamp01(value);
            // Smoothstep maps 0.5 to 0.5 and 0.25 to 0.15625.
            return value * value * (3f - 2f * value);
        }
    }
}
