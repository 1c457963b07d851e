/*
 * Swings the camera back and forth between a low, close shot near the player's feet and a wide,
 * high shot, taking HeroRevealDuration for each leg. The blend between the two poses is eased with
 * a smoothstep. The aim point rises from 1.15 to 1.45 above the feet as the shot widens. The
 * target is resolved against obstacles from the aim point, then smoothed.
 */
using BonelabCinematicCamera.Core;
using UnityEngine;

namespace BonelabCinematicCamera.Camera.Presets
{
    public sealed class HeroRevealPreset : ICameraPreset
    {
        private Vector3 _position;
        private Quaternion _rotation = Quaternion.identity;
        private float _elapsed;
        private bool _initialised;

        public CameraPreset Kind => CameraPreset.HeroReveal;
        public bool RequiresKinematic => true;

        public void Enter(in PresetContext context)
        {
            _elapsed = 0f;
            _position = context.CameraPosition;
            _rotation = context.CameraRotation;
            _initialised = true;
        }

        public void Exit() { _initialised = false; }

        public PresetMotion Evaluate(in PresetContext context, float deltaTime)
        {
            if (!context.HasPlayer || deltaTime <= 0f) return PresetMotion.None;
            if (!_initialised) Enter(in context);

            ModSettings settings = context.Settings;
            _elapsed += deltaTime;
            // PingPong goes 0→1 over one duration and back over the next; with a duration of 4,
            // elapsed 6 gives 1.5, which ping-pongs to 0.5.
            float cycle = Mathf.PingPong(_elapsed / settings.HeroRevealDuration, 1f);
            // Smoothstep 3c² − 2c³ eases both ends of each sweep: c = 0.25 gives 0.15625, and c =
            // 0.5 stays 0.5.
            float blend = cycle * cycle * (3f - 2f * cycle);

            Vector3 forward = context.HeadFlatForward;
            Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;
            // Uses the head's horizontal position at foot height, so head height changes do not
            // move the pivot.
            Vector3 feetPoint = new Vector3(context.HeadPosition.x, context.FootPosition.y, context.HeadPosition.z);

            // The low pose sits 1.25 m in front of the player, 0.55 m to the left and 0.42 m up,
            // so it faces back at them.
            Vector3 low = feetPoint + forward * 1.25f - right * 0.55f + Vector3.up * 0.42f;
            Vector3 wide = feetPoint + forward * settings.HeroWideDistance - right * 1.8f + Vector3.up * settings.HeroWideHeight;
            Vector3 desired = Vector3.Lerp(low, wide, blend);
            Vector3 lookAt = feetPoint + Vector3.up * Mathf.Lerp(1.15f, 1.45f, blend);

            desired = ObstacleAvoidance.Resolve(lookAt, desired, context.CameraRadius,
                context.ObstacleMask, settings.CollisionAvoidance);
            _position = SmoothingMath.MoveTowardsSmoothed(_position, desired, settings.PositionSmoothing, 0f, deltaTime);

            Vector3 toTarget = lookAt - _position;
            if (toTarget.sqrMagnitude > 1e-6f)
            {
                Quaternion wanted = Quaternion.LookRotation(toTarget.normalized, Vector3.up);
                // Turning is capped at 180 °/s.
                _rotation = SmoothingMath.RotateTowardsSmoothed(_rotation, wanted,
                    settings.RotationSmoothing, 180f, deltaTime);
            }

            return new PresetMotion
            {
                DrivesPosition = true,
                DrivesRotation = true,
                Position = _position,
                Rotation = _rotation
            };
        }
    }
}
