using UnityEngine;

namespace BonelabCinematicCamera.Camera.Presets
{
    /// <summary>
    /// Body-cam: a tiny chest camera that down-samples the player's movement. The camera lives around the
    /// chest, keeps a very slightly-lagged forward, and translates any motion into a low-frequency up/down
    /// bob and a tiny sideways sway — as if the camera were strapped to the torso filming them run.
    /// </summary>
    public sealed class BodyCamPreset : ICameraPreset
    {
        public Core.CameraPreset Kind => Core.CameraPreset.BodyCam;
        public bool RequiresKinematic => true;

        private Vector3 _position;
        private Vector3 _chestForward = Vector3.forward;
        private Quaternion _rotation = Quaternion.identity;
        private float _stepPhase;
        private bool _initialised;

        /// <summary>
        /// Snapshots the current camera pose, so the first frames ease from where the camera
        /// already is rather than jumping to the chest.
        /// </summary>
        public void Enter(in PresetContext context)
        {
            _position    = context.CameraPosition;
            _rotation    = context.CameraRotation;
            _chestForward = context.HeadFlatForward;
            _stepPhase   = 0f;
            _initialised = true;
        }

        public void Exit() => _initialised = false;

        public PresetMotion Evaluate(in PresetContext context, float deltaTime)
        {
            if (!context.HasPlayer || deltaTime <= 0f) return PresetMotion.None;
            // Covers Evaluate arriving without Enter, or again after Exit, which restarts the step
            // phase at zero.
            if (!_initialised) Enter(context);

            var settings = context.Settings;

            // The chest lags the head forward direction by a very small amount (not noticeable as drift).
            float yawLag = SmoothingMath.TimeCorrected(Mathf.Clamp01(settings.BodyCamYawLag), deltaTime);
            _chestForward = SmoothingMath.Flatten(Vector3.Slerp(_chestForward, context.HeadFlatForward, yawLag));
            // Cross(up, forward) gives the chest's right-hand side; BodyCamSide and the sway both
            // offset along it.
            Vector3 chestRight = Vector3.Cross(Vector3.up, _chestForward).normalized;

            Vector3 velocity = new Vector3(context.PlayerVelocity.x, 0f, context.PlayerVelocity.z);
            float speed = velocity.magnitude;

            // Vertical velocity is zeroed above, so jumping or falling never drives the step
            // phase, only horizontal speed.
            _stepPhase = ShakeMath.AdvanceStepPhase(_stepPhase, speed, deltaTime);

            // Down-sample the locomotion: a low-frequency bob and a tiny sideways sway.
            float bobIntensity = settings.BodyCamBob * (0.003f + 0.022f * ShakeMath.SpeedResponse(speed, 2.2f));
            // Different seeds and phase multipliers keep bob, sway and roll from moving in
            // lockstep.
            float bob = ShakeMath.Fbm(_stepPhase * 2.3f, 131) * bobIntensity;
            float sway = ShakeMath.Fbm(_stepPhase * 1.1f, 149) * bobIntensity * 0.8f;

            Vector3 target = context.HeadPosition
                - Vector3.up * settings.BodyCamDrop
                + _chestForward * settings.BodyCamForward
                + chestRight * (settings.BodyCamSide + sway)
                + Vector3.up * bob;

            // Fixed 0.25 damping here and for rotation, independent of the user's smoothing
            // settings.
            _position = SmoothingMath.MoveTowardsSmoothed(_position, target, 0.25f, 0f, deltaTime);

            // Look roughly forward, slowly pitching with the down-sampled bob.
            float pitchWave = ShakeMath.Fbm(_stepPhase * 1.6f, 167) * settings.BodyCamBob * 2f;
            Quaternion desired = Quaternion.LookRotation(_chestForward, Vector3.up)
                * Quaternion.AngleAxis(-settings.BodyCamPitch, Vector3.right)
                * Quaternion.AngleAxis(pitchWave, Vector3.forward); // a touch of camera roll
            _rotation = SmoothingMath.RotateTowardsSmoothed(_rotation, desired, 0.25f, 0f, deltaTime);

            return new PresetMotion
            {
                DrivesPosition = true, DrivesRotation = true, Position = _position, Rotation = _rotation,
            };
        }
    }
}
