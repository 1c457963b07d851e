/*
 * The camera is placed TopDownHeight above the feet, over the head, shifted along the flat forward
 * and right axes. It points straight down with the top of the frame following the player's
 * heading. Position and rotation are smoothed across frames from the pose captured on Enter.
 */
using BonelabCinematicCamera.Core;
using UnityEngine;

namespace BonelabCinematicCamera.Camera.Presets
{
    /// <summary>Overhead pose with a calm azimuthal follow and no pitching.</summary>
    public sealed class TopDownPreset : ICameraPreset
    {
        public CameraPreset Kind => CameraPreset.TopDown;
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
            Vector3 forward = context.HeadFlatForward;
            Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;
            // Only x and z of this offset are used below, so the height comes solely from
            // TopDownHeight.
            Vector3 lateral = forward * settings.TopDownForwardOffset + right * settings.TopDownSideOffset;

            Vector3 desired = new Vector3(
                context.HeadPosition.x + lateral.x,
                context.FootPosition.y + settings.TopDownHeight,
                context.HeadPosition.z + lateral.z);

            // Obstacles are resolved from the head position, not a floor-based pivot as in the
            // other presets.
            desired = ObstacleAvoidance.Resolve(context.HeadPosition, desired,
                context.CameraRadius, context.ObstacleMask, settings.CollisionAvoidance);

            _position = SmoothingMath.MoveTowardsSmoothed(_position, desired,
                settings.PositionSmoothing, 0f, deltaTime);

            // Looking along down with forward as the up hint turns the image with heading only.
            // Rotation is capped at 180 degrees per second.
            Quaternion target = Quaternion.LookRotation(Vector3.down, forward);
            _rotation = SmoothingMath.RotateTowardsSmoothed(_rotation, target,
                settings.RotationSmoothing, 180f, deltaTime);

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
