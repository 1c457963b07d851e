/*
 * Points the camera at the player's head in one of two ways. In FollowAndLookAt mode it moves to
 * an offset from the head, built on the head's flat forward axis, resolves obstacles from the head
 * and smooths toward it with a capped follow speed. In any other mode it stays at the anchor
 * captured by Enter and only turns. Rotation is smoothed toward the head in both modes.
 */
using BonelabCinematicCamera.Core;
using UnityEngine;

namespace BonelabCinematicCamera.Camera.Presets
{
    public sealed class HeadTrackingPreset : ICameraPreset
    {
        private Vector3 _anchor;
        private Vector3 _smoothedPosition;
        private Quaternion _smoothedRotation = Quaternion.identity;
        private bool _hasAnchor;

        public CameraPreset Kind => CameraPreset.HeadTracking;
        public bool RequiresKinematic => true;

        public void Enter(in PresetContext context)
        {
            // The anchor is the camera position at entry and stays fixed until the next Enter.
            _anchor = context.CameraPosition;
            _smoothedPosition = context.CameraPosition;
            _smoothedRotation = context.CameraRotation;
            _hasAnchor = true;
        }

        public void Exit() { _hasAnchor = false; }

        public PresetMotion Evaluate(in PresetContext context, float deltaTime)
        {
            if (!context.HasPlayer || deltaTime <= 0f) return PresetMotion.None;
            if (!_hasAnchor) Enter(in context);

            ModSettings settings = context.Settings;
            Vector3 headPosition = context.HeadPosition;

            Vector3 desiredPosition = _anchor;
            // Any mode other than FollowAndLookAt reports DrivesPosition false and leaves the
            // camera at the anchor.
            bool drivesPosition = settings.HeadTrackingMode == HeadTrackingMode.FollowAndLookAt;
            if (drivesPosition)
            {
                Vector3 right = Vector3.Cross(Vector3.up, context.HeadFlatForward).normalized;
                desiredPosition = headPosition
                    + right * settings.HeadOffsetX
                    + Vector3.up * settings.HeadOffsetY
                    + context.HeadFlatForward * settings.HeadOffsetZ;
                desiredPosition = ObstacleAvoidance.Resolve(headPosition, desiredPosition,
                    context.CameraRadius, context.ObstacleMask, settings.CollisionAvoidance);
                _smoothedPosition = SmoothingMath.MoveTowardsSmoothed(
                    _smoothedPosition, desiredPosition,
                    settings.PositionSmoothing, settings.HeadMaxFollowSpeed, deltaTime);
            }
            else
            {
                // In look-only mode, the aim is computed from the anchor itself.
                _smoothedPosition = _anchor;
            }

            // The look point is raised by a quarter of HeadOffsetY; an offset of 0.4 aims 0.1
            // above the head.
            Vector3 toHead = (headPosition + new Vector3(0f, settings.HeadOffsetY * 0.25f, 0f))
                - _smoothedPosition;
            // When the camera coincides with the look point, no direction exists, so rotation is
            // reported as not driven.
            if (toHead.sqrMagnitude < 1e-6f)
            {
                return new PresetMotion
                {
                    DrivesPosition = drivesPosition,
                    DrivesRotation = false,
                    Position = _smoothedPosition,
                    Rotation = _smoothedRotation
                };
            }

            Quaternion wanted = Quaternion.LookRotation(toHead.normalized, Vector3.up);
            _smoothedRotation = SmoothingMath.RotateTowardsSmoothed(
                _smoothedRotation, wanted,
                settings.RotationSmoothing, settings.HeadMaxRotationSpeed, deltaTime);

            return new PresetMotion
            {
                DrivesPosition = drivesPosition,
                DrivesRotation = true,
                Position = _smoothedPosition,
                Rotation = _smoothedRotation
            };
        }
    }
}
