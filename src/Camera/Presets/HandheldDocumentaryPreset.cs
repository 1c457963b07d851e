/*
 * Frames a handheld-style follow shot behind and beside the player's head, with slow Perlin-noise
 * sway so the lens drifts like a hand-held camera. Each frame it builds a target from the head's
 * flat forward axis and the settings offsets, adds noise in side, vertical and forward directions,
 * and pulls that target in front of any obstacle with ObstacleAvoidance.Resolve. Position and
 * rotation are then smoothed from their values in the previous frame. Enter seeds that state from
 * the live camera pose so the shot starts where the camera already is, and Evaluate calls Enter
 * itself when the preset has not been entered.
 */
using BonelabCinematicCamera.Core;
using UnityEngine;

namespace BonelabCinematicCamera.Camera.Presets
{
    public sealed class HandheldDocumentaryPreset : ICameraPreset
    {
        private Vector3 _position;
        private Quaternion _rotation = Quaternion.identity;
        /// <summary>
        /// Running time that drives every noise channel; it only advances on frames that produce
        /// motion, so the sway pauses while there is no player.
        /// </summary>
        private float _elapsed;
        private bool _initialised;

        public CameraPreset Kind => CameraPreset.HandheldDocumentary;
        public bool RequiresKinematic => true;

        public void Enter(in PresetContext context)
        {
            _elapsed = 0f;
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
            _elapsed += deltaTime;

            Vector3 forward = context.HeadFlatForward;
            // Cross(up, forward) gives the right-hand axis in Unity's left-handed frame, for
            // example (0,0,1) yields (1,0,0).
            Vector3 right = Vector3.Cross(Vector3.up, forward).normalized;
            float intensity = settings.HandheldShake;

            // PerlinNoise is roughly 0 to 1, so subtracting 0.5 centres it on zero. With intensity
            // 1 and a sample of 0.75, side sway is 0.25 × 0.16 = 0.04 m. Distinct first
            // coordinates and time rates keep the channels from moving in step.
            float side = (Mathf.PerlinNoise(1.7f, _elapsed * 0.52f) - 0.5f) * 0.16f * intensity;
            float vertical = (Mathf.PerlinNoise(7.1f, _elapsed * 0.34f) - 0.5f) * 0.11f * intensity;
            float nod = (Mathf.PerlinNoise(13.3f, _elapsed * 0.27f) - 0.5f) * 0.08f * intensity;

            Vector3 pivot = context.HeadPosition;
            Vector3 desired = (pivot
                - forward * settings.HandheldDistance
                + right * settings.HandheldSide
                + right * side
                + Vector3.up * (vertical + 0.05f)
                + forward * nod);

            // The cast runs from the head out to the target, so a wall behind the player pulls the
            // camera inward rather than through it.
            desired = ObstacleAvoidance.Resolve(pivot, desired, context.CameraRadius,
                context.ObstacleMask, settings.CollisionAvoidance);
            // Damping is floored at 0.06 so a zero setting still leaves some smoothing.
            _position = SmoothingMath.MoveTowardsSmoothed(_position, desired,
                Mathf.Max(0.06f, settings.PositionDamping), 0f, deltaTime);

            // Point at a spot just ahead of the face so the player stays in frame
            // without the lens snapping around; a slow roll sells the handheld feel.
            Vector3 toTarget = pivot + forward * 0.55f + Vector3.up * (vertical * 0.4f) - _position;
            // LookRotation needs a non-zero direction. When the camera sits on the target, the
            // previous rotation is kept.
            if (toTarget.sqrMagnitude > 1e-6f)
            {
                // Roll spans about ±1.2° at intensity 1; it is applied about the lens's own view
                // axis after aiming.
                float roll = (Mathf.PerlinNoise(21.8f, _elapsed * 0.41f) - 0.5f) * 2.4f * intensity;
                Quaternion wanted = Quaternion.LookRotation(toTarget.normalized, Vector3.up)
                                  * Quaternion.AngleAxis(roll, Vector3.forward);
                _rotation = SmoothingMath.RotateTowardsSmoothed(_rotation, wanted,
                    Mathf.Max(0.05f, settings.RotationDamping), 160f, deltaTime);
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
