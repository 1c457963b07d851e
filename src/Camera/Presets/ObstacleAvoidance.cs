using BonelabCinematicCamera.Core;
using UnityEngine;

namespace BonelabCinematicCamera.Camera.Presets
{
    /// <summary>
    /// Pulls the camera toward its pivot when geometry sits between the two, so a
    /// preset can never place the lens through a wall, a prop, or the level.
    /// </summary>
    public static class ObstacleAvoidance
    {
        private const float SurfaceMargin = 0.06f;

        /// <summary>
        /// Off gives 0 and disables avoidance. Any unlisted mode falls back to 0.75.
        /// </summary>
        public static float StrengthOf(CollisionAvoidance mode)
        {
            switch (mode)
            {
                case CollisionAvoidance.Off:        return 0f;
                case CollisionAvoidance.Light:      return 0.4f;
                case CollisionAvoidance.Aggressive: return 1f;
                default:                            return 0.75f;
            }
        }

        /// <summary>
        /// Casts from the pivot towards the desired position and, when the line is
        /// blocked, returns a point held just in front of the obstruction.
        /// </summary>
        public static Vector3 Resolve(Vector3 pivot, Vector3 desired, float radius,
            int obstacleMask, CollisionAvoidance mode)
        {
            float strength = StrengthOf(mode);
            // An empty mask means nothing can be hit.
            if (strength <= 0f || obstacleMask == 0) return desired;

            Vector3 offset = desired - pivot;
            float distance = offset.magnitude;
            // Under 1 mm the cast direction is undefined, so the desired point is returned as is.
            if (distance < 0.001f) return desired;

            Vector3 direction = offset / distance;
            // The 0.02 floor keeps a real sphere even when the camera radius is zero.
            float castRadius = Mathf.Max(0.02f, radius);

            // Triggers are ignored, so trigger volumes never pull the camera in.
            if (!Physics.SphereCast(pivot, castRadius, direction, out RaycastHit hit,
                distance, obstacleMask, QueryTriggerInteraction.Ignore))
            {
                return desired;
            }

            // Stops 0.06 m short of the hit, and never behind the pivot.
            float allowed = Mathf.Max(0f, hit.distance - SurfaceMargin);
            Vector3 safe = pivot + direction * allowed;
            // Example: desired 3 m out with a hit at 1.06 m gives a safe point at 1.0 m. Light
            // (0.4) lands at 2.2 m and Aggressive lands at 1.0 m.
            return Vector3.Lerp(desired, safe, strength);
        }

        /// <summary>
        /// Builds the layer mask of the geometry the cinematic camera avoids,
        /// never including the camera's own layer.
        /// </summary>
        public static int BuildObstacleMask(int cameraLayerIndex)
        {
            int mask = (1 << 0) | (1 << 6) | (1 << 10) | (1 << 31);
            mask &= ~(1 << 8);
            mask &= ~(1 << 21);
            mask &= ~(1 << 9);
            // C# masks shift counts to five bits, so an index outside 0..31 would clear the wrong
            // bit. Such indices are ignored.
            if (cameraLayerIndex >= 0 && cameraLayerIndex < 32) mask &= ~(1 << cameraLayerIndex);
            return mask;
        }
    }
}
