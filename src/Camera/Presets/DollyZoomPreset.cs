/*
 * Moves the camera in and out in front of the player on a ping-pong clock while recomputing the
 * field of view from the distance ratio, so the player's apparent size stays roughly constant as
 * the background stretches. Position is obstacle-resolved and smoothed, rotation aims at a
 * floor-based pivot, and all three are returned with the field of view driven.
 */
using UnityEngine;

namespace BonelabCinematicCamera.Camera.Presets
{
    /// <summary>Dolly zoom: moves in/out while adjusting FOV to keep the player roughly the same size.</summary>
    public sealed class DollyZoomPreset : ICameraPreset
    {
        public Core.CameraPreset Kind => Core.CameraPreset.DollyZoom;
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
            // At 0.22 per unit of elapsed time, one full in-and-out swing takes 2 / 0.22, about
            // 9.1 units.
            float t = ViralPresetMath.Smooth01(Mathf.PingPong(_elapsed * 0.22f, 1f));
            float baseDistance = settings.ViralPresetDistance;
            // The distance spans 0.58 to 1.55 times ViralPresetDistance.
            float currentDistance = Mathf.Lerp(baseDistance * 0.58f, baseDistance * 1.55f, t);
            Vector3 pivot = ViralPresetMath.FloorPivot(context, 1.3f);
            Vector3 desired = pivot + context.HeadFlatForward * currentDistance + ViralPresetMath.Right(context) * 0.25f;
            desired = ObstacleAvoidance.Resolve(pivot, desired, context.CameraRadius, context.ObstacleMask, settings.CollisionAvoidance);
            _position = SmoothingMath.MoveTowardsSmoothed(_position, desired, settings.PositionSmoothing, 0f, deltaTime);
            Quaternion target = ViralPresetMath.LookAt(_position, pivot, _rotation, 0f);
            _rotation = SmoothingMath.RotateTowardsSmoothed(_rotation, target, settings.RotationSmoothing, 240f, deltaTime);
            // FOV compensation mirrors the distance so the player stays the same apparent size (the "dolly zoom").
            float fov0 = settings.FieldOfView;
            // Keeps the pivot's frame width constant: tan(new half-angle) equals tan(base
            // half-angle) times base over current distance, and the 0.1 floor prevents division by
            // zero. With base 60 degrees, distance 0.58×base gives about 90 degrees and 1.55×base
            // about 41 degrees. The ratio uses the unsmoothed distance, not the resolved or
            // smoothed camera position.
            float tanHalf = Mathf.Tan(fov0 * 0.5f * Mathf.Deg2Rad) * (baseDistance / Mathf.Max(0.1f, currentDistance));
            // Clamped to 22–105 degrees.
            float fov = Mathf.Clamp(2f * Mathf.Atan(tanHalf) * Mathf.Rad2Deg, 22f, 105f);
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
