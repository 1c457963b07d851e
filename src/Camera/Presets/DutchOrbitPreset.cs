/*
 * Circles the camera around a floor pivot at ViralPresetDistance and 0.35 above it, with a
 * sinusoidal roll scaled by ViralPresetIntensity. Enter derives the start angle from the camera's
 * horizontal bearing around the head, so the orbit begins where the camera already is. Position is
 * smoothed, while the rotation is computed fresh each frame.
 */
using UnityEngine;

namespace BonelabCinematicCamera.Camera.Presets
{
    /// <summary>Slow orbit around the player with a subtle dutch tilt and intentional look drift.</summary>
    public sealed class DutchOrbitPreset : ICameraPreset
    {
        public Core.CameraPreset Kind => Core.CameraPreset.DutchOrbit;
        public bool RequiresKinematic => true;

        private float _angle;
        private float _elapsed;
        private Vector3 _position;
        private bool _initialised;

        public void Enter(in PresetContext context)
        {
            Vector3 delta = context.CameraPosition - context.HeadPosition;
            // Atan2(z, x) matches the cos-on-x, sin-on-z placement below; a camera within about
            // 0.03 of the head starts at angle 0.
            _angle = delta.sqrMagnitude > 0.001f ? Mathf.Atan2(delta.z, delta.x) : 0f;
            _elapsed = 0f;
            _position = context.CameraPosition;
            _initialised = true;
        }

        public void Exit() => _initialised = false;

        public PresetMotion Evaluate(in PresetContext context, float deltaTime)
        {
            if (!context.HasPlayer || deltaTime <= 0f) return PresetMotion.None;
            if (!_initialised) Enter(context);

            var settings = context.Settings;
            _elapsed += deltaTime * settings.ViralPresetSpeed;
            // Radians: at speed 1 the angle grows 0.38 per second, so a full circle takes about
            // 16.5 seconds.
            _angle += deltaTime * settings.ViralPresetSpeed * 0.38f;
            Vector3 pivot = ViralPresetMath.FloorPivot(context, 1.35f);
            float distance = settings.ViralPresetDistance;
            Vector3 desired = pivot + new Vector3(
                Mathf.Cos(_angle) * distance,
                0.35f,
                Mathf.Sin(_angle) * distance);
            desired = ObstacleAvoidance.Resolve(pivot, desired, context.CameraRadius, context.ObstacleMask, settings.CollisionAvoidance);
            _position = SmoothingMath.MoveTowardsSmoothed(_position, desired, 0.2f, 0f, deltaTime);
            // Roll swings ±18 degrees times intensity, with a period of 2π / 0.75, about 8.4 units
            // of elapsed time.
            float roll = Mathf.Sin(_elapsed * 0.75f) * 18f * settings.ViralPresetIntensity;
            // The rotation is not smoothed, so it follows the smoothed position and the roll
            // directly.
            return new PresetMotion { DrivesPosition = true, DrivesRotation = true, Position = _position, Rotation = ViralPresetMath.LookAt(_position, pivot, context.CameraRotation, roll) };
        }
    }
}
