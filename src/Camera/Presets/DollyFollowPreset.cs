/*
 * Follows the player from behind, in front or to either side at a set height and distance,
 * smoothing the camera position and a look-ahead target separately before aiming at that target.
 * The desired spot is pushed out of obstacles from a pivot above the feet, and the look target
 * leads the player along their horizontal velocity. Evaluate calls Enter itself on first use, so
 * the smoothing starts from the current camera pose.
 */
using UnityEngine;

namespace BonelabCinematicCamera.Camera.Presets
{
    /// <summary>Tracks a side/front/rear dolly with smooth damping and obstacle avoidance.</summary>
    public sealed class DollyFollowPreset : ICameraPreset
    {
        public Core.CameraPreset Kind => Core.CameraPreset.DollyFollow;
        public bool RequiresKinematic => true;

        private Vector3 _smoothedPosition;
        private Vector3 _smoothedLookTarget;
        private Quaternion _smoothedRotation = Quaternion.identity;
        private bool _initialised;

        public void Enter(in PresetContext context)
        {
            _smoothedPosition = context.CameraPosition;
            _smoothedRotation = context.CameraRotation;
            _smoothedLookTarget = context.HeadPosition;
            _initialised = true;
        }

        public void Exit() => _initialised = false;

        public PresetMotion Evaluate(in PresetContext context, float deltaTime)
        {
            if (!context.HasPlayer || deltaTime <= 0f) return PresetMotion.None;
            if (!_initialised) Enter(context);

            var settings = context.Settings;
            Vector3 headFlatForward = context.HeadFlatForward;
            Vector3 headRight = Vector3.Cross(Vector3.up, headFlatForward).normalized;

            // The discard arm covers Rear and any other FollowDirection value.
            Vector3 followDir = settings.FollowDirection switch
            {
                Core.FollowDirection.Front => headFlatForward,
                Core.FollowDirection.Left => -headRight,
                Core.FollowDirection.Right => headRight,
                _ => -headFlatForward, // Rear (default)
            };

            Vector3 desired = new Vector3(
                context.HeadPosition.x,
                context.FootPosition.y + settings.FollowHeight,
                context.HeadPosition.z) + followDir * settings.FollowDistance;

            // The pivot is the desired point before the direction offset;
            // ObstacleAvoidance.Resolve uses it as the origin the camera is pulled back toward.
            Vector3 pivot = new Vector3(context.HeadPosition.x, context.FootPosition.y + settings.FollowHeight, context.HeadPosition.z);
            desired = ObstacleAvoidance.Resolve(pivot, desired, context.CameraRadius, context.ObstacleMask, settings.CollisionAvoidance);

            _smoothedPosition = SmoothingMath.MoveTowardsSmoothed(_smoothedPosition, desired, settings.PositionDamping, 0f, deltaTime);

            // Look ahead a little along the player's movement for a more cinematic feel.
            Vector3 velocity = context.PlayerVelocity;
            velocity.y = 0f;
            // 0.04 on the squared length means 0.2 units per second; below that there is no
            // look-ahead, which also avoids normalising a near-zero velocity.
            Vector3 lookAhead = velocity.sqrMagnitude > 0.04f ? velocity.normalized * settings.LookAheadDistance : Vector3.zero;
            Vector3 lookTarget = context.HeadPosition + lookAhead;
            // The look target gets its own time-corrected lerp driven by RotationDamping, so the
            // aim point glides before the rotation is smoothed again below.
            _smoothedLookTarget = Vector3.Lerp(_smoothedLookTarget, lookTarget, SmoothingMath.TimeCorrected(settings.RotationDamping, deltaTime));

            Vector3 toLook = _smoothedLookTarget - _smoothedPosition;
            // If the camera coincides with the look target, the previous rotation is kept and
            // reported as not driven.
            if (toLook.sqrMagnitude < 1e-6f)
                return new PresetMotion { DrivesPosition = true, DrivesRotation = false, Position = _smoothedPosition, Rotation = _smoothedRotation };

            Quaternion desiredRotation = Quaternion.LookRotation(toLook.normalized, Vector3.up);
            // Second smoothing stage, with the turn rate argument set to 240.
            _smoothedRotation = SmoothingMath.RotateTowardsSmoothed(_smoothedRotation, desiredRotation, settings.RotationDamping, 240f, deltaTime);

            return new PresetMotion
            {
                DrivesPosition = true,
                DrivesRotation = true,
                Position = _smoothedPosition,
                Rotation = _smoothedRotation,
            };
        }
    }
}
