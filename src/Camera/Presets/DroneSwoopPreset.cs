/*
 * Carries the camera along a curved path from high behind the player, down past their side and up
 * to a high point in front, then back, on a ping-pong clock. Every control point is built around a
 * floor pivot and scaled by ViralPresetDistance, except the fixed low middle point. Position and
 * rotation use fixed smoothing constants rather than the settings' smoothing values.
 */
using UnityEngine;

namespace BonelabCinematicCamera.Camera.Presets
{
    /// <summary>Drone shot that rises, swoops past the player, and climbs away again.</summary>
    public sealed class DroneSwoopPreset : ICameraPreset
    {
        public Core.CameraPreset Kind => Core.CameraPreset.DroneSwoop;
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
            // One pass from start to end takes 7 units of elapsed time, and the return pass
            // another 7.
            float t = ViralPresetMath.Smooth01(Mathf.PingPong(_elapsed / 7f, 1f));
            Vector3 pivot = ViralPresetMath.FloorPivot(context, 1.2f);
            Vector3 forward = context.HeadFlatForward;
            Vector3 right = ViralPresetMath.Right(context);
            float d = settings.ViralPresetDistance;
            Vector3 start = pivot - forward * d * 1.6f - right * d * 0.7f + Vector3.up * d * 1.8f;
            // The middle point uses fixed offsets, 0.45 sideways and 0.18 up, so the swoop passes
            // close to the pivot at any distance setting.
            Vector3 mid = pivot + right * 0.45f + Vector3.up * 0.18f;
            Vector3 end = pivot + forward * d * 1.35f + right * d * 0.55f + Vector3.up * d * 1.25f;
            // Nested lerps form a quadratic Bezier: at t = 0.5 the point is 0.25·start + 0.5·mid +
            // 0.25·end, so the path bends toward mid without reaching it.
            Vector3 desired = Vector3.Lerp(Vector3.Lerp(start, mid, t), Vector3.Lerp(mid, end, t), t);
            desired = ObstacleAvoidance.Resolve(pivot, desired, context.CameraRadius, context.ObstacleMask, settings.CollisionAvoidance);
            _position = SmoothingMath.MoveTowardsSmoothed(_position, desired, 0.16f, 0f, deltaTime);
            Quaternion target = ViralPresetMath.LookAt(_position, pivot, _rotation, 0f);
            _rotation = SmoothingMath.RotateTowardsSmoothed(_rotation, target, 0.12f, 300f, deltaTime);
            return new PresetMotion { DrivesPosition = true, DrivesRotation = true, Position = _position, Rotation = _rotation };
        }
    }
}
