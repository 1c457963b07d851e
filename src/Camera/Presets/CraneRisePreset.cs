using UnityEngine;

namespace BonelabCinematicCamera.Camera.Presets
{
    /// <summary>
    /// Cinematic crane rise that continuously rises until it reaches a maximum height,
    /// then holds at that altitude while keeping the player in frame. Uses time-based
    /// smoothing so the motion remains frame-rate independent.
    /// </summary>
    public sealed class CraneRisePreset : ICameraPreset
    {
        public Core.CameraPreset Kind => Core.CameraPreset.CraneRise;
        public bool RequiresKinematic => true;

        private const float RiseSpeed = 0.35f;
        private const float MaxHeightAboveFeet = 4.5f;
        private const float HorizontalDistance = 2.5f;
        private const float LookAtHeightOffset = 1.2f;

        private float _currentHeight;
        private Vector3 _smoothedPosition;
        private bool _initialised;

        public void Enter(in PresetContext context)
        {
            // Every entry restarts the rise 0.3 above the feet, whatever the camera's height;
            // position still eases in from the current camera.
            _currentHeight = 0.3f;
            _smoothedPosition = context.CameraPosition;
            _initialised = true;
        }

        public void Exit() => _initialised = false;

        public PresetMotion Evaluate(in PresetContext context, float deltaTime)
        {
            if (!context.HasPlayer || deltaTime <= 0f) return PresetMotion.None;
            if (!_initialised) Enter(context);

            // Height climbs at CraneRiseSpeed per second and then holds at CraneMaxHeight; with
            // 0.35 and 4.5 the cap is reached (4.5 − 0.3) / 0.35 = 12 s after entry.
            var settings = context.Settings;

            // Continuously rise until we reach the maximum height
            _currentHeight = Mathf.Min(_currentHeight + settings.CraneRiseSpeed * deltaTime, settings.CraneMaxHeight);

            // Position the camera to the player's side at a fixed horizontal distance
            Vector3 headForward = context.HeadFlatForward;
            // Cross(up, forward) points to the player's right, so the negation places the camera
            // on the left, perpendicular to the head's facing.
            Vector3 left = -Vector3.Cross(Vector3.up, headForward).normalized;
            Vector3 offset = left * settings.CraneDistance;

            // Keep the target anchored to the player so the camera never drifts away — only
            // the height above the feet changes, which is what makes the rise read as constant.
            Vector3 pivot = new Vector3(context.HeadPosition.x, context.FootPosition.y, context.HeadPosition.z);
            Vector3 targetPosition = pivot + offset + Vector3.up * _currentHeight;
            // The obstacle check runs from the foot-level pivot out to the raised target, so a low
            // ceiling or wall pulls the camera back toward the player.
            targetPosition = ObstacleAvoidance.Resolve(pivot, targetPosition, context.CameraRadius,
                context.ObstacleMask, settings.CollisionAvoidance);

            _smoothedPosition = SmoothingMath.MoveTowardsSmoothed(
                _smoothedPosition, targetPosition, settings.PositionSmoothing, 0f, deltaTime);

            // The look point stays LookAtHeightOffset above the feet however the head moves
            // vertically.
            Vector3 lookTarget = new Vector3(context.HeadPosition.x,
                context.FootPosition.y + LookAtHeightOffset, context.HeadPosition.z);
            Vector3 toLook = lookTarget - _smoothedPosition;

            // Camera sits on the look point: keep the position but leave rotation to the camera.
            if (toLook.sqrMagnitude < 1e-6f)
                return new PresetMotion { DrivesPosition = true, DrivesRotation = false,
                    Position = _smoothedPosition, Rotation = context.CameraRotation };

            Quaternion rotation = Quaternion.LookRotation(toLook.normalized, Vector3.up);
            return new PresetMotion
            {
                DrivesPosition = true,
                DrivesRotation = true,
                Position = _smoothedPosition,
                Rotation = rotation,
            };
        }
    }
}
