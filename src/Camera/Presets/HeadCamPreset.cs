/*
 * Mounts the camera on the player's head, offset along the head's own forward, up and right axes,
 * so it follows pitch and roll as well as yaw. A step phase advances with horizontal speed and
 * drives noise-based vertical, side and roll bob, whose positional size also grows with speed. The
 * stabilisation setting becomes a single damping value used for both position and rotation
 * smoothing.
 */
using BonelabCinematicCamera.Core;
using UnityEngine;

namespace BonelabCinematicCamera.Camera.Presets
{
    public sealed class HeadCamPreset : ICameraPreset
    {
        private Vector3 _position;
        private Quaternion _rotation = Quaternion.identity;
        private float _stepPhase;
        private bool _initialised;

        public CameraPreset Kind => CameraPreset.HeadCam;
        public bool RequiresKinematic => true;

        public void Enter(in PresetContext context)
        {
            _position = context.CameraPosition;
            _rotation = context.CameraRotation;
            _stepPhase = 0f;
            _initialised = true;
        }

        public void Exit() { _initialised = false; }

        public PresetMotion Evaluate(in PresetContext context, float deltaTime)
        {
            if (!context.HasPlayer || deltaTime <= 0f) return PresetMotion.None;
            if (!_initialised) Enter(in context);

            ModSettings settings = context.Settings;

            // Rigid attachment to the head, offset along the head's own axes.
            Quaternion basis = context.HeadRotation;
            Vector3 forward = basis * Vector3.forward;
            Vector3 up = basis * Vector3.up;
            Vector3 right = basis * Vector3.right;

            // Step frequency comes from ground speed.
            Vector3 flatVelocity = new Vector3(context.PlayerVelocity.x, 0f, context.PlayerVelocity.z);
            float groundSpeed = flatVelocity.magnitude;
            _stepPhase = ShakeMath.AdvanceStepPhase(_stepPhase, groundSpeed, deltaTime);

            // Amplitude also rises a little with speed: walking sways less than sprinting.
            float speedScale = 0.004f + 0.026f * ShakeMath.SpeedResponse(groundSpeed, 2.2f);
            float amplitude = settings.HeadCamBob * speedScale;
            float stepVertical = ShakeMath.Fbm(_stepPhase * 2.1f, 41) * amplitude;
            // Side sway is 0.6 of the vertical amplitude; different seeds and phase rates keep it
            // out of step with the vertical bob.
            float stepSide = ShakeMath.Fbm(_stepPhase * 1.3f, 57) * amplitude * 0.6f;

            Vector3 target = context.HeadPosition
                + forward * settings.HeadCamForward
                + up * (settings.HeadCamHeight + stepVertical)
                + right * (settings.HeadCamSide + stepSide);

            // Stabilisation is clamped to 0..1 and mapped to 0..0.9 damping: 0 follows the head
            // rigidly, 0.5 gives 0.45, and values above 1 act as 1.
            float positionDamping = Mathf.Lerp(0f, 0.9f, Mathf.Clamp01(settings.HeadCamStabilisation));
            _position = SmoothingMath.MoveTowardsSmoothed(_position, target, positionDamping, 0f, deltaTime);

            // A faint roll bob rides the step too.
            float rollBob = ShakeMath.Fbm(_stepPhase * 1.7f, 83) * settings.HeadCamBob * 1.4f;
            Quaternion wanted = basis * Quaternion.AngleAxis(rollBob, Vector3.forward);
            _rotation = SmoothingMath.RotateTowardsSmoothed(_rotation, wanted, positionDamping, 0f, deltaTime);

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
