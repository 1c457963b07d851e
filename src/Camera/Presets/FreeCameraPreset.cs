using BonelabCinematicCamera.Core;

namespace BonelabCinematicCamera.Camera.Presets
{
    /// <summary>
    /// Free camera preset - leaves the scene camera untouched and drives neither its position nor its rotation.
    /// </summary>
    public sealed class FreeCameraPreset : ICameraPreset
    {
        public CameraPreset Kind => CameraPreset.FreeCamera;
        /// <summary>
        /// Not kinematic and PresetMotion.None every frame, so nothing is overridden and no state
        /// needs resetting.
        /// </summary>
        public bool RequiresKinematic => false;

        public void Enter(in PresetContext context) { }
        public void Exit() { }
        public PresetMotion Evaluate(in PresetContext context, float deltaTime) => PresetMotion.None;
    }
}
