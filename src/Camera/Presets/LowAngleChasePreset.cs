/*
 * Chases the player from low behind their feet, using a pivot at the head's horizontal position
 * and foot height. The camera sits LowAngleDistance behind the flat forward axis and
 * LowAngleHeight above the pivot. It aims up at a point LowAngleLookAtHeight above the feet.
 * Position and rotation use fixed heavy damping constants instead of the smoothing settings.
 */
using BonelabCinematicCamera.Core;
using UnityEngine;

namespace BonelabCinematicCamera.Camera.Presets
{
    public sealed class LowAngleChasePreset : ICameraPreset
    {
        private const float CameraHeightAboveFeet = 0.25f;
        private const float FollowDistance = 1.8f;
        private const float LookAtHeightOffset = 1.4f;
        /// <summary>
        /// These fixed dampings, not the settings values, control this preset's smoothing.
        /// </summary>
        private const float HeavyPositionDamping = 0.12f;
        private const float HeavyRotationDamping = 0.08f;

        private Vector3 _smoothedPosition;
        private Quaternion _smoothedRotation = Quaternion.identity;
        private bool _initialised;

        public CameraPreset Kind => CameraPreset.LowAngleChase;
        public bool RequiresKinematic => true;

        public void Enter(in PresetContext context)
        {
            _smoothedPosition = context.CameraPosition;
            _smoothedRotation = context.CameraRotation;
            _initialised = true;
        }

        public void Exit() { _initialised = false; }

        public PresetMotion Evaluate(in PresetContext context, float deltaTime)
        {
            if (!context.HasPlayer || deltaTime <= 0f) return PresetMotion.None;
            if (!_initialised) Enter(in context);

            ModSettings settings = context.Settings;

            // Negating the flat forward axis places the camera behind the player.
            Vector3 forwardOffset = -context.HeadFlatForward * settings.LowAngleDistance;
            Vector3 feetPivot = new Vector3(context.HeadPosition.x, context.FootPosition.y, context.HeadPosition.z);
            Vector3 desired = feetPivot + forwardOffset + Vector3.up * settings.LowAngleHeight;

            // The obstacle cast starts at the foot pivot, so walls behind the player pull the
            // camera toward the feet.
            desired = ObstacleAvoidance.Resolve(feetPivot, desired, context.CameraRadius,
                context.ObstacleMask, settings.CollisionAvoidance);
            _smoothedPosition = SmoothingMath.MoveTowardsSmoothed(
                _smoothedPosition, desired,
                HeavyPositionDamping, 0f, deltaTime);

            Vector3 lookTarget = new Vector3(
                context.HeadPosition.x,
                context.FootPosition.y + settings.LowAngleLookAtHeight,
                context.HeadPosition.z);
            Vector3 toTarget = lookTarget - _smoothedPosition;
            // When the camera reaches the look point there is no direction, so only position is
            // reported.
            if (toTarget.sqrMagnitude < 1e-6f)
            {
                return new PresetMotion
                {
                    DrivesPosition = true,
                    DrivesRotation = false,
                    Position = _smoothedPosition,
                    Rotation = _smoothedRotation
                };
            }

            Quaternion wantedRotation = Quaternion.LookRotation(toTarget.normalized, Vector3.up);
            // Turning is capped at 120 °/s.
            _smoothedRotation = SmoothingMath.RotateTowardsSmoothed(
                _smoothedRotation, wantedRotation,
                HeavyRotationDamping, 120f, deltaTime);

            return new PresetMotion
            {
                DrivesPosition = true,
                DrivesRotation = true,
                Position = _smoothedPosition,
                Rotation = _smoothedRotation
            };
        }
    }
}
