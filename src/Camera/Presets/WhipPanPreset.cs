/*
 * The camera stays at the position captured on Enter and whips its aim across the player on a
 * 4-unit loop advanced at ViralPresetSpeed. The aim rests on one side, eases across, rests on the
 * other, then eases back. The sideways offset and a small roll follow the same progress value, and
 * both are scaled by ViralPresetIntensity.
 */
using BonelabCinematicCamera.Core;
using UnityEngine;

namespace BonelabCinematicCamera.Camera.Presets
{
    public sealed class WhipPanPreset : ICameraPreset
    {
        public CameraPreset Kind => CameraPreset.WhipPan;
        public bool RequiresKinematic => true;

        private Vector3 _anchor;
        private Quaternion _rotation = UnityEngine.Quaternion.identity;
        private float _elapsed;
        private bool _initialised;

        public void Enter(in PresetContext context)
        {
            _anchor = context.CameraPosition;
            _rotation = context.CameraRotation;
            _elapsed = 0f;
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
            _elapsed += deltaTime * settings.ViralPresetSpeed;
            float cycle = Mathf.Repeat(_elapsed, 4f);

            // Dwell left and right, with a short acceleration/recovery eased motion.
            float progress;
            // Timeline: 0 to 1.6 holds left, 1.6 to 2 eases right, 2 to 3.6 holds right, and 3.6
            // to 4 eases back. For example, a cycle of 1.8 gives 0.2 / 0.4 = 0.5, which smooths to
            // 0.5, so the side is 0.
            if (cycle < 1.6f) progress = 0f;
            else if (cycle < 2f) progress = ViralPresetMath.Smooth01((cycle - 1.6f) / 0.4f);
            else if (cycle < 3.6f) progress = 1f;
            else progress = 1f - ViralPresetMath.Smooth01((cycle - 3.6f) / 0.4f);

            // Progress 0 aims 1.2 left with -2 degrees of roll, and progress 1 aims 1.2 right with
            // +2, both times intensity.
            float side = Mathf.Lerp(-1.2f, 1.2f, progress) * settings.ViralPresetIntensity;
            Vector3 lookTarget = ViralPresetMath.FloorPivot(context, 1.35f)
                + ViralPresetMath.Right(context) * side;
            Quaternion target = ViralPresetMath.LookAt(_anchor, lookTarget, _rotation,
                Mathf.Lerp(-2f, 2f, progress) * settings.ViralPresetIntensity);
            // Light smoothing with a high 720 degrees per second cap lets each whip complete
            // quickly.
            _rotation = SmoothingMath.RotateTowardsSmoothed(_rotation, target,
                0.08f, 720f * settings.ViralPresetSpeed, deltaTime);

            return new PresetMotion
            {
                DrivesPosition = true,
                DrivesRotation = true,
                Position = _anchor,
                Rotation = _rotation,
            };
        }
    }
}
