/*
 * Circles the camera around the player on a horizontal ring of OrbitRadius, centred above the feet
 * at OrbitHeight. The angle advances at OrbitSpeed degrees per second in the chosen direction. The
 * ring point is resolved against obstacles from the centre and smoothed, while the rotation is
 * aimed straight at the look point each frame without smoothing. Enter derives the starting angle
 * from where the camera already is, so the orbit begins near it.
 */
using BonelabCinematicCamera.Core;
using UnityEngine;

namespace BonelabCinematicCamera.Camera.Presets
{
    public sealed class OrbitCameraPreset : ICameraPreset
    {
        private float _angleDegrees;
        private Vector3 _smoothedPosition;
        private bool _initialised;

        public CameraPreset Kind => CameraPreset.OrbitCamera;
        public bool RequiresKinematic => true;

        public void Enter(in PresetContext context)
        {
            Vector3 offset = context.CameraPosition - context.HeadPosition;
            offset.y = 0f;
            // Atan2(z, x) matches the cos-on-x, sin-on-z placement below; an offset of (0, 0, 2)
            // gives 90°, which maps back to +z. A horizontal offset under 1 cm falls back to 0°.
            _angleDegrees = offset.sqrMagnitude > 1e-4f
                ? Mathf.Atan2(offset.z, offset.x) * Mathf.Rad2Deg
                : 0f;
            _smoothedPosition = context.CameraPosition;
            _initialised = true;
        }

        public void Exit() { _initialised = false; }

        public PresetMotion Evaluate(in PresetContext context, float deltaTime)
        {
            if (!context.HasPlayer || deltaTime <= 0f) return PresetMotion.None;
            if (!_initialised) Enter(in context);

            ModSettings settings = context.Settings;
            // The angle runs from +x toward +z, which is counter-clockwise seen from above, so
            // Clockwise negates the step.
            float orbitSign = settings.OrbitDirection == OrbitDirection.Clockwise ? -1f : 1f;
            _angleDegrees += settings.OrbitSpeed * orbitSign * deltaTime;
            // Keeps the angle within one turn either side of zero; a single correction per frame
            // suffices for normal step sizes.
            if (_angleDegrees > 360f) _angleDegrees -= 360f;
            if (_angleDegrees < -360f) _angleDegrees += 360f;

            // The radius is measured in the horizontal plane, so the player's
            // height never shortens or lengthens the orbit.
            float radians = _angleDegrees * Mathf.Deg2Rad;
            Vector3 centre = new Vector3(
                context.HeadPosition.x,
                context.FootPosition.y + settings.OrbitHeight,
                context.HeadPosition.z);
            Vector3 desired = centre + new Vector3(
                Mathf.Cos(radians) * settings.OrbitRadius,
                0f,
                Mathf.Sin(radians) * settings.OrbitRadius);

            desired = ObstacleAvoidance.Resolve(centre, desired, context.CameraRadius,
                context.ObstacleMask, settings.CollisionAvoidance);
            _smoothedPosition = SmoothingMath.MoveTowardsSmoothed(
                _smoothedPosition, desired, settings.PositionSmoothing, 0f, deltaTime);

            Vector3 lookTarget = new Vector3(
                context.HeadPosition.x,
                context.FootPosition.y + settings.OrbitLookAtHeight,
                context.HeadPosition.z);
            Vector3 toTarget = lookTarget - _smoothedPosition;
            // When the camera sits on the look point it reports the live camera rotation and
            // leaves rotation undriven.
            if (toTarget.sqrMagnitude < 1e-6f)
            {
                return new PresetMotion
                {
                    DrivesPosition = true,
                    DrivesRotation = false,
                    Position = _smoothedPosition,
                    Rotation = context.CameraRotation
                };
            }

            // Rotation is aimed directly, so it tracks the smoothed position exactly with no lag
            // of its own.
            return new PresetMotion
            {
                DrivesPosition = true,
                DrivesRotation = true,
                Position = _smoothedPosition,
                Rotation = Quaternion.LookRotation(toTarget.normalized, Vector3.up)
            };
        }
    }
}
