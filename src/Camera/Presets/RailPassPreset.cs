/*
 * Each frame the target point sits RailDistance along the player's flat head forward from a pivot
 * above the feet. It is offset sideways by a triangle wave over elapsed time and passed through
 * obstacle resolution. The camera is eased toward it while the view turns to face the pivot.
 * Elapsed time, position and rotation persist between frames; Enter seeds them from the live
 * camera, and Evaluate calls it if it was skipped.
 */
using BonelabCinematicCamera.Core;
using UnityEngine;

namespace BonelabCinematicCamera.Camera.Presets
{
    /// <summary>
    /// Lateral translation across camera-relative space. It keeps facing the
    /// player while sliding back and forth along the rail.
    /// </summary>
    public sealed class RailPassPreset : ICameraPreset
    {
        public CameraPreset Kind => CameraPreset.RailPass;
        public bool RequiresKinematic => true;

        private float _elapsed;
        private Vector3 _position;
        private Quaternion _rotation = UnityEngine.Quaternion.identity;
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
            if (!context.HasPlayer || deltaTime <= 0f)
                return PresetMotion.None;
            if (!_initialised)
                Enter(context);

            ModSettings settings = context.Settings;
            _elapsed += deltaTime;

            Vector3 forward = context.HeadFlatForward;
            Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;

            // Sweep along the rail using a triangle wave so there is no hard snap.
            float railLength = settings.RailLength;
            // PingPong over twice the length, minus the length, sweeps from -L to +L and back.
            // With L = 2 and speed 1 it gives -2 at t = 0, 0 at t = 2, +2 at t = 4 and 0 at t = 6.
            float lateral = Mathf.PingPong(_elapsed * settings.RailSpeed, railLength * 2f) - railLength;

            Vector3 pivot = new Vector3(context.HeadPosition.x,
                context.FootPosition.y + settings.OrbitLookAtHeight, context.HeadPosition.z);

            Vector3 desired = pivot + forward * settings.RailDistance
                            + right * lateral + Vector3.up * 0.2f;
            desired = ObstacleAvoidance.Resolve(pivot, desired, context.CameraRadius,
                context.ObstacleMask, settings.CollisionAvoidance);

            // A max speed of 0 disables the velocity cap, so only the smoothing factor limits
            // movement here.
            _position = SmoothingMath.MoveTowardsSmoothed(_position, desired,
                settings.PositionSmoothing, 0f, deltaTime);

            Vector3 lookRaw = pivot - _position;
            // A camera sitting on the pivot gives no direction to look along, so turning is
            // skipped and the last rotation is held.
            if (lookRaw.sqrMagnitude > 1e-6f)
            {
                Quaternion target = Quaternion.LookRotation(lookRaw.normalized, Vector3.up);
                _rotation = SmoothingMath.RotateTowardsSmoothed(_rotation, target,
                    settings.RotationSmoothing, 200f, deltaTime);
            }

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
