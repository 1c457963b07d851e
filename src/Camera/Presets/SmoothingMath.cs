using UnityEngine;

namespace BonelabCinematicCamera.Camera.Presets
{
    /// <summary>
    /// Frame-rate-independent exponential smoothing.
    ///
    /// The settings express smoothing as a per-frame factor calibrated at a 72 Hz
    /// reference. We convert that into a time-based blend so the camera converges at
    /// the same rate whether the game runs at 30, 72 or 144 fps — important both for
    /// feel and because recording may run at a different rate than playback.
    /// </summary>
    public static class SmoothingMath
    {
        private const float ReferenceFrameRate = 72f;

        /// <summary>
        /// Convert a per-reference-frame smoothing factor into a blend amount for the
        /// supplied delta time. Returns 1 when factoring is disabled so movement is instant.
        /// </summary>
        public static float TimeCorrected(float perFrameSmoothing, float deltaTime)
        {
            // blend = 1 - s^(dt × 72). With s = 0.5, one 72 Hz frame gives 0.5, and dt = 1/36
            // gives 0.75, the same as two reference frames.
            float s = Mathf.Clamp01(perFrameSmoothing);
            if (s <= 0f) return 1f;        // factoring disabled -> snap
            if (s >= 1f) return 0f;        // hold
            // A zero or negative time step produces no movement, even though the smoothing factor
            // would allow some.
            if (deltaTime <= 0f) return 0f;

            float referenceFrameTime = deltaTime * ReferenceFrameRate;
            return 1f - Mathf.Pow(s, referenceFrameTime);
        }

        /// <summary>Exponential-decay position smoothing, optionally velocity-limited.</summary>
        public static Vector3 MoveTowardsSmoothed(Vector3 current, Vector3 target,
            float smoothing, float maxSpeed, float deltaTime)
        {
            float blend = TimeCorrected(smoothing, deltaTime);
            Vector3 result = Vector3.Lerp(current, target, blend);

            // The cap limits the length of this frame's step. A maxSpeed of 0 or less leaves the
            // move uncapped.
            if (maxSpeed > 0f)
            {
                float maxDelta = maxSpeed * deltaTime;
                Vector3 delta = result - current;
                if (delta.sqrMagnitude > maxDelta * maxDelta)
                    return current + delta.normalized * maxDelta;
            }
            return result;
        }

        /// <summary>Exponential-decay rotation smoothing with an optional angular speed cap.</summary>
        public static Quaternion RotateTowardsSmoothed(Quaternion current, Quaternion target,
            float smoothing, float maxDegreesPerSecond, float deltaTime)
        {
            float blend = TimeCorrected(smoothing, deltaTime);
            Quaternion result = Quaternion.Slerp(current, target, blend);

            if (maxDegreesPerSecond > 0f)
            {
                float maxStep = maxDegreesPerSecond * deltaTime;
                // The cap is measured from the current rotation. At 200°/s and a 1/72 s frame, the
                // camera turns at most about 2.8° that frame.
                return Quaternion.RotateTowards(current, result, maxStep);
            }
            return result;
        }

        /// <summary>Flatten a direction onto the horizontal plane (used for stabilisation).</summary>
        public static Vector3 Flatten(Vector3 direction)
        {
            Vector3 flat = new Vector3(direction.x, 0f, direction.z);
            // A near-vertical direction has no usable horizontal part, so world forward is
            // returned instead of a zero vector.
            return flat.sqrMagnitude < 1e-6f ? Vector3.forward : flat.normalized;
        }
    }
}
