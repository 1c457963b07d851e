/*
 * Holds the camera at the position and rotation it had when the preset was entered and layers Fbm
 * noise on both, scaled by ShakeAmount and raised further as the player's horizontal speed grows.
 * Evaluate calls Enter itself if the preset has not been entered, then advances a noise clock
 * scaled by ShakeFrequency and samples ShakeMath.Fbm once per axis, each with its own seed. When
 * ShakeLookAtPlayer is on and a player exists, the noise sits on a smoothed aim toward the head
 * instead of the stored anchor rotation.
 */
using UnityEngine;

namespace BonelabCinematicCamera.Camera.Presets
{
    /// <summary>A chaotic, continuous shake around a held anchor position, optionally still facing the player.</summary>
    public sealed class CameraShakePreset : ICameraPreset
    {
        public Core.CameraPreset Kind => Core.CameraPreset.CameraShake;
        public bool RequiresKinematic => true;

        private Vector3 _anchor;
        private Quaternion _anchorRotation = Quaternion.identity;
        private Quaternion _aim = Quaternion.identity;
        /// <summary>
        /// Noise time rather than seconds: it grows by deltaTime times ShakeFrequency, so doubling
        /// the frequency doubles how fast every Fbm sample changes.
        /// </summary>
        private float _elapsed;
        private bool _initialised;

        public void Enter(in PresetContext context)
        {
            _anchor = context.CameraPosition;
            _anchorRotation = context.CameraRotation;
            _aim = context.CameraRotation;
            _elapsed = 0f;
            _initialised = true;
        }

        public void Exit() => _initialised = false;

        public PresetMotion Evaluate(in PresetContext context, float deltaTime)
        {
            // Only a non-positive deltaTime stops the shake; with no player it still runs, using
            // zero speed and the anchor rotation.
            if (deltaTime <= 0f) return PresetMotion.None;
            if (!_initialised) Enter(context);

            var settings = context.Settings;

            // Motion-aware: shake harder and faster as the player picks up pace.
            Vector3 velocity = new Vector3(context.PlayerVelocity.x, 0f, context.PlayerVelocity.z);
            float speed = context.HasPlayer ? velocity.magnitude : 0f;
            // motionBoost multiplies the shake amount, so a ShakeMotionBoost of 0 leaves the
            // amount unaffected by player speed.
            float motionBoost = 1f + settings.ShakeMotionBoost * ShakeMath.SpeedResponse(speed, 3f);

            _elapsed += deltaTime * settings.ShakeFrequency;
            float amount = settings.ShakeAmount * motionBoost;

            // Translational shake — small, chaotic offsets around the anchor.
            Vector3 offset = new Vector3(
                ShakeMath.Fbm(_elapsed, 11),
                ShakeMath.Fbm(_elapsed, 23) * 0.7f,
                ShakeMath.Fbm(_elapsed, 37)) * (0.03f * amount);

            // The anchor is never moved or smoothed, so the camera shakes around one fixed point;
            // the three offset axes are each scaled by 0.03 times amount, the vertical one by a
            // further 0.7 (amount 2 gives 0.06 sideways and 0.042 up).
            Vector3 position = _anchor + offset;

            // Optional aim tracking (still shakes around the look).
            Quaternion baseRotation = _anchorRotation;
            if (settings.ShakeLookAtPlayer && context.HasPlayer)
            {
                Vector3 toHead = context.HeadPosition - position;
                // Skips the aim update when the camera sits on the head, since LookRotation needs
                // a non-zero direction; _aim then keeps its last value.
                if (toHead.sqrMagnitude > 1e-6f)
                {
                    Quaternion aimTarget = Quaternion.LookRotation(toHead.normalized, Vector3.up);
                    // _aim persists across frames and is only updated while look-at is active, so
                    // turning it back on resumes from the previous aim rather than the anchor
                    // rotation.
                    _aim = SmoothingMath.RotateTowardsSmoothed(_aim, aimTarget, settings.RotationDamping, 180f, deltaTime);
                }
                baseRotation = _aim;
            }

            // Rotational shake on top, in degrees.
            float pitch = ShakeMath.Fbm(_elapsed * 1.3f, 53) * amount * 1.6f;
            float yaw   = ShakeMath.Fbm(_elapsed * 1.1f, 71) * amount * 1.6f;
            // Roll also scales with ShakeRoll and a larger factor: with amount 1 and ShakeRoll
            // 0.5, roll uses 1.2 against 1.6 for pitch and yaw.
            float roll  = ShakeMath.Fbm(_elapsed * 0.9f, 97) * amount * settings.ShakeRoll * 2.4f;
            // Multiplying on the right applies the noise angles in the base rotation's local
            // frame.
            Quaternion rotation = baseRotation * Quaternion.Euler(pitch, yaw, roll);

            return new PresetMotion
            {
                DrivesPosition = true, DrivesRotation = true, Position = position, Rotation = rotation,
            };
        }
    }
}
