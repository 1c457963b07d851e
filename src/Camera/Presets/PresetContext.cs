using BonelabCinematicCamera.Core;
using UnityEngine;

namespace BonelabCinematicCamera.Camera.Presets
{
    /// <summary>
    /// What a preset is given each tick about the player and the camera, built by
    /// PlayerReference.BuildContext. The player fields keep their last values while HasPlayer is
    /// false.
    /// </summary>
    public struct PresetContext
    {
        public bool HasPlayer;
        public Vector3 HeadPosition;
        public Vector3 HeadForward;
        /// <summary>The head's forward with pitch removed.</summary>
        public Vector3 HeadFlatForward;
        public Quaternion HeadRotation;
        public Vector3 FootPosition;
        public Vector3 PlayerVelocity;

        public Vector3 CameraPosition;
        public Quaternion CameraRotation;

        public ModSettings Settings;

        /// <summary>Layers the camera body avoids, and the body's radius for the sphere casts.</summary>
        public int ObstacleMask;
        public float CameraRadius;
    }
}
