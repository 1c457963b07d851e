/*
 * Places the camera in front of the player and slightly to one side, smoothing position and
 * rotation toward a floor-based pivot, and runs a repeating field-of-view cycle on a clock scaled
 * by ViralPresetSpeed. Each 4.5-unit cycle eases in past a narrow target, settles on it, holds,
 * and eases back to the base field of view. The desired position passes through
 * ObstacleAvoidance.Resolve before smoothing, and the smoothed position then feeds the look-at
 * rotation.
 */
using UnityEngine;

namespace BonelabCinematicCamera.Camera.Presets
{
    /// <summary>Sudden field-of-view crash zooms that punch in on the player and ease back out.</summary>
    public sealed class CrashZoomPreset : ICameraPreset
    {
        public Core.CameraPreset Kind => Core.CameraPreset.CrashZoom;
        public bool RequiresKinematic => true;

        private float _elapsed;
        private Quaternion _rotation = Quaternion.identity;
        private Vector3 _position;
        private bool _initialised;

        public void Enter(in PresetContext context)
        {
            _elapsed = 0f;
            _position = context.CameraPosition;
            _rotation = context.CameraRotation;
            _initialised = true;
        }

        public void Exit() => _initialised = false;

        public PresetMotion Evaluate(in PresetContext context, float deltaTime)
        {
            if (!context.HasPlayer || deltaTime <= 0f) return PresetMotion.None;
            if (!_initialised) Enter(context);

            var settings = context.Settings;
            _elapsed += deltaTime * settings.ViralPresetSpeed;
            Vector3 pivot = ViralPresetMath.FloorPivot(context, 1.35f);
            // HeadFlatForward puts the camera ahead of the player facing back at them, shifted 0.4
            // toward the negative of ViralPresetMath.Right.
            Vector3 desired = pivot + context.HeadFlatForward * settings.ViralPresetDistance - ViralPresetMath.Right(context) * 0.4f;
            desired = ObstacleAvoidance.Resolve(pivot, desired, context.CameraRadius, context.ObstacleMask, settings.CollisionAvoidance);
            _position = SmoothingMath.MoveTowardsSmoothed(_position, desired, settings.PositionSmoothing, 0f, deltaTime);
            Quaternion target = ViralPresetMath.LookAt(_position, pivot, _rotation, 0f);
            _rotation = SmoothingMath.RotateTowardsSmoothed(_rotation, target, settings.RotationSmoothing, 300f, deltaTime);
            const float cycle = 4.5f;
            // Repeat wraps the clock into [0, 4.5), so the segments below (0.22, 0.26, 3.12 and
            // 0.9 long) cover one cycle.
            float phase = Mathf.Repeat(_elapsed, cycle);
            // FOV dips to a narrow "hit" amount during the crash and snaps back to the user's base FOV after.
            float baseFOV = settings.FieldOfView;
            // Lerp clamps its weight, so any intensity of 2 or more yields 25. Example: base 60
            // and intensity 1 give 42.5; the FOV overshoots to 38.5 by phase 0.22, settles to 42.5
            // by 0.48, holds until 3.6 and returns to 60 at 4.5.
            float targetFOV = Mathf.Lerp(baseFOV, 25f, settings.ViralPresetIntensity * 0.5f);
            float fovValue;
            if (phase < 0.22f)
                fovValue = Mathf.Lerp(baseFOV, targetFOV - 4f, ViralPresetMath.Smooth01(phase / 0.22f));
            else if (phase < 0.48f)
                fovValue = Mathf.Lerp(targetFOV - 4f, targetFOV, ViralPresetMath.Smooth01((phase - 0.22f) / 0.26f));
            else if (phase < 3.6f)
                fovValue = targetFOV;
            else
                fovValue = Mathf.Lerp(targetFOV, baseFOV, ViralPresetMath.Smooth01((phase - 3.6f) / 0.9f));
            // The lowest overshoot, 25 minus 4, is 21, which stays inside this clamp.
            float fov = Mathf.Clamp(fovValue, 20f, 120f);
            return new PresetMotion
            {
                DrivesPosition = true,
                DrivesRotation = true,
                Position = _position,
                Rotation = _rotation,
                DrivesFieldOfView = true,
                FieldOfView = fov,
            };
        }
    }
}
