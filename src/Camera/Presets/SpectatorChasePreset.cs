/*
 * The camera trails behind the player's horizontal direction of travel, or behind head facing when
 * nearly still. It pulls farther back and higher as speed rises, sits slightly to the right, and
 * looks a little ahead along the velocity. Position and rotation persist across frames and are
 * smoothed with caps scaled by ViralPresetSpeed.
 */
using BonelabCinematicCamera.Core;
using UnityEngine;

namespace BonelabCinematicCamera.Camera.Presets
{
    public sealed class SpectatorChasePreset : ICameraPreset
    {
        public CameraPreset Kind => CameraPreset.SpectatorChase;
        public bool RequiresKinematic => true;

        private Vector3 _position;
        private Quaternion _rotation = UnityEngine.Quaternion.identity;
        private bool _initialised;

        public void Enter(in PresetContext context)
        {
            _position = context.CameraPosition;
            _rotation = context.CameraRotation;
            _initialised = true;
        }

        public void Exit() => _initialised = false;

        public PresetMotion Evaluate(in PresetContext context, float deltaTime)
        {
            if (!context.HasPlayer || deltaTime <= 0f)
                return PresetMotion.None;
            if (!_initialised)
                Enter(context);

            ModSettings settings = context.Settings;
            Vector3 velocity = new Vector3(context.PlayerVelocity.x, 0f, context.PlayerVelocity.z);
            // A squared speed of 0.3 is about 0.55 m/s; anything slower uses head facing as the
            // chase direction instead of velocity.
            Vector3 forward = velocity.sqrMagnitude > 0.3f ? velocity.normalized : context.HeadFlatForward;
            float speed = velocity.magnitude;
            // Example: a distance of 3 at 5 m/s gives 3 + 0.9 = 3.9, and above about 11.1 m/s the
            // extra is capped at 2. Height eases from 0.35 at rest to 1.1 at 8 m/s, giving 0.725
            // at 4 m/s.
            float distance = settings.ViralPresetDistance + Mathf.Clamp(speed * 0.18f, 0f, 2f);
            Vector3 pivot = ViralPresetMath.FloorPivot(context, 1.25f);
            Vector3 desired = pivot - forward * distance
                + ViralPresetMath.Right(context) * 0.45f
                + Vector3.up * Mathf.Lerp(0.35f, 1.1f, Mathf.Clamp01(speed / 8f));
            desired = ObstacleAvoidance.Resolve(pivot, desired, context.CameraRadius,
                context.ObstacleMask, settings.CollisionAvoidance);
            _position = SmoothingMath.MoveTowardsSmoothed(_position, desired, 0.12f,
                16f * settings.ViralPresetSpeed, deltaTime);

            // Mathf.Lerp clamps its t, so any intensity of 2 or more gives the full lead of 0.28
            // seconds of velocity.
            Vector3 lookTarget = pivot + velocity * Mathf.Lerp(0.10f, 0.28f, settings.ViralPresetIntensity * 0.5f);
            Quaternion target = ViralPresetMath.LookAt(_position, lookTarget, _rotation);
            _rotation = SmoothingMath.RotateTowardsSmoothed(_rotation, target,
                0.10f, 360f * settings.ViralPresetSpeed, deltaTime);

            return new PresetMotion
            {
                DrivesPosition = true,
                DrivesRotation = true,
                Position = _position,
                Rotation = _rotation,
            };
        }
    }
}
