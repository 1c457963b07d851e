/*
 * The anchor captured on Enter is never moved, so this preset only turns the camera. It aims at a
 * pivot 1.25 above the feet, under the head, and rotates at a fixed speed only while the aim is
 * more than 7 degrees off. The field of view is widened by 18 degrees over the setting.
 */
using BonelabCinematicCamera.Core;
using UnityEngine;

namespace BonelabCinematicCamera.Camera.Presets
{
    /// <summary>
    /// A fixed security-camera feel. The position is latched on enter and held;
    /// the view only turns once the player drifts past a small dead zone.
    /// </summary>
    public sealed class SecurityCameraPreset : ICameraPreset
    {
        public CameraPreset Kind => CameraPreset.SecurityCamera;
        public bool RequiresKinematic => true;

        private Vector3 _anchor;
        private Quaternion _rotation = UnityEngine.Quaternion.identity;
        private bool _initialised;

        public void Enter(in PresetContext context)
        {
            _anchor = context.CameraPosition;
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

            Vector3 pivot = ViralPresetMath.FloorPivot(context, 1.25f);
            Quaternion target = ViralPresetMath.LookAt(_anchor, pivot, _rotation);
            // Turning stops as soon as the error drops to 7 degrees or less, so the view settles
            // up to 7 degrees off-centre. At speed 1 and 72 fps each step is about 0.58 degrees.
            if (Quaternion.Angle(_rotation, target) > 7f)
            {
                _rotation = Quaternion.RotateTowards(_rotation, target,
                    42f * context.Settings.ViralPresetSpeed * deltaTime);
            }

            return new PresetMotion
            {
                DrivesPosition = true,
                DrivesRotation = true,
                Position = _anchor,
                Rotation = _rotation,
                DrivesFieldOfView = true,
                FieldOfView = Mathf.Clamp(context.Settings.FieldOfView + 18f, 20f, 120f),
            };
        }
    }
}
