using UnityEngine;

namespace BonelabCinematicCamera.Camera.Presets
{
    /// <summary>
    /// The motion a preset wants applied this frame. A preset may drive only the
    /// position, only the rotation, or both, and may also push a field of view.
    /// </summary>
    public struct PresetMotion
    {
        public bool DrivesPosition;
        public bool DrivesRotation;

        public Vector3 Position;
        public Quaternion Rotation;

        /// <summary>
        /// FieldOfView carries a value only when DrivesFieldOfView is set.
        /// </summary>
        public bool DrivesFieldOfView;
        public float FieldOfView;

        /// <summary>
        /// Every Drives flag is false, so no field carries a value.
        /// </summary>
        public static PresetMotion None => new PresetMotion
        {
            DrivesPosition = false,
            DrivesRotation = false
        };
    }
}
