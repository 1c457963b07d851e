/*
 * Holds the camera at the spot captured by Enter and shakes it when the player's velocity changes
 * sharply. Acceleration is estimated from the velocity change between frames, turned into a 0..1
 * impulse that decays quickly, and scaled by ViralPresetIntensity. That energy drives noise
 * offsets in position and rotation and narrows the field of view. Unlike the other presets shown,
 * it keeps returning motion when no player is present.
 */
using BonelabCinematicCamera.Core;
using UnityEngine;

namespace BonelabCinematicCamera.Camera.Presets
{
    public sealed class ImpactCamPreset : ICameraPreset
    {
        private Vector3 _anchor;
        private Quaternion _rotation = Quaternion.identity;
        private Vector3 _lastVelocity;
        private float _impulse;
        private float _noiseTime;
        private bool _hasVelocity;
        private bool _initialised;

        public CameraPreset Kind => CameraPreset.ImpactCam;
        public bool RequiresKinematic => true;

        public void Enter(in PresetContext context)
        {
            _anchor = context.CameraPosition;
            _rotation = context.CameraRotation;
            _lastVelocity = context.PlayerVelocity;
            _impulse = 0f;
            _noiseTime = 0f;
            _hasVelocity = false;
            _initialised = true;
        }

        public void Exit() { _initialised = false; }

        public PresetMotion Evaluate(in PresetContext context, float deltaTime)
        {
            if (deltaTime <= 0f) return PresetMotion.None;
            if (!_initialised) Enter(in context);

            ModSettings settings = context.Settings;

            // _hasVelocity requires the previous sample to come from a frame with a player, so the
            // first frame after entry or after the player reappears does not register a false
            // spike.
            if (context.HasPlayer && _hasVelocity)
            {
                // The divisor is floored at 0.01 s to bound the estimate on tiny frames.
                float acceleration = (context.PlayerVelocity - _lastVelocity).magnitude
                                   / Mathf.Max(0.01f, deltaTime);
                if (acceleration > 9f)
                {
                    // Above 9 m/s², acceleration 20 gives (20 − 9) / 22 = 0.5, and anything from
                    // 31 up clamps to 1. Max keeps a stronger impulse that is still decaying.
                    _impulse = Mathf.Max(_impulse, Mathf.Clamp01((acceleration - 9f) / 22f));
                }
            }
            _lastVelocity = context.PlayerVelocity;
            _hasVelocity = context.HasPlayer;

            // The shake decays quickly back to the fixed point.
            _impulse = Mathf.MoveTowards(_impulse, 0f, deltaTime * 2.8f);
            _noiseTime += deltaTime * 15f;

            float energy = _impulse * settings.ViralPresetIntensity;
            // The offset only moves in world x and y, up to 0.055 m times energy per noise unit.
            Vector3 position = _anchor + new Vector3(
                ShakeMath.Fbm(_noiseTime, 131),
                ShakeMath.Fbm(_noiseTime, 151),
                0f) * (0.055f * energy);

            // _rotation keeps its entry value, so without a player the aim stays at the entry
            // rotation.
            Quaternion rotation = _rotation;
            if (context.HasPlayer)
            {
                rotation = ViralPresetMath.LookAt(position, ViralPresetMath.FloorPivot(in context, 1.3f), rotation, 0f);
            }
            Quaternion shake = Quaternion.Euler(
                ShakeMath.Fbm(_noiseTime, 173) * energy * 4f,
                ShakeMath.Fbm(_noiseTime, 191) * energy * 4f,
                ShakeMath.Fbm(_noiseTime, 211) * energy * 7f);

            return new PresetMotion
            {
                DrivesPosition = true,
                DrivesRotation = true,
                Position = position,
                Rotation = rotation * shake,
                DrivesFieldOfView = true,
                FieldOfView = Mathf.Clamp(settings.FieldOfView - energy * 9f, 20f, 120f)
            };
        }
    }
}
