/*
 * Places the camera behind and to the side of a shoulder point, found by raising the head by
 * OverShoulderHeight. The target is resolved against obstacles from that shoulder and smoothed.
 * The gaze aims ahead of the head, nudged along the horizontal direction of travel, and is
 * smoothed with a 220 °/s cap.
 */
using BonelabCinematicCamera.Core;
using UnityEngine;

namespace BonelabCinematicCamera.Camera.Presets
{
    public sealed class OverShoulderPreset : ICameraPreset
    {
        private Vector3 _position;
        private Quaternion _rotation = Quaternion.identity;
        private bool _initialised;

        public CameraPreset Kind => CameraPreset.OverShoulder;
        public bool RequiresKinematic => true;

        public void Enter(in PresetContext context)
        {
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

            Vector3 forward = context.HeadFlatForward;
            Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;

            Vector3 shoulder = context.HeadPosition + Vector3.up * settings.OverShoulderHeight;
            Vector3 desired = shoulder - forward * settings.OverShoulderDistance + right * settings.OverShoulderSide;
            desired = ObstacleAvoidance.Resolve(shoulder, desired, context.CameraRadius,
                context.ObstacleMask, settings.CollisionAvoidance);

            _position = SmoothingMath.MoveTowardsSmoothed(_position, desired,
                settings.PositionDamping, 0f, deltaTime);

            // The gaze leads the head a little along the travel direction, which is
            // what gives an over-shoulder shot its sense of speed.
            Vector3 velocity = context.PlayerVelocity;
            velocity.y = 0f;
            // The look-ahead distance is floored at 0.8 m.
            Vector3 leadTarget = context.HeadPosition + forward * Mathf.Max(0.8f, settings.LookAheadDistance);
            // 0.04 is 0.2 m/s squared; below it the nudge is skipped, so drift while standing does
            // not swing the aim.
            if (velocity.sqrMagnitude > 0.04f)
            {
                // The nudge is a fixed 0.45 m whatever the speed, because the velocity is
                // normalized.
                leadTarget += velocity.normalized * 0.45f;
            }

            Vector3 toTarget = leadTarget - _position;
            // LookRotation needs a non-zero direction; otherwise the previous rotation is kept.
            if (toTarget.sqrMagnitude > 1e-6f)
            {
                Quaternion wanted = Quaternion.LookRotation(toTarget.normalized, Vector3.up);
                _rotation = SmoothingMath.RotateTowardsSmoothed(_rotation, wanted,
                    settings.RotationDamping, 220f, deltaTime);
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
