using BonelabCinematicCamera.Core;

namespace BonelabCinematicCamera.Camera.Presets
{
    /// <summary>
    /// One camera preset. The camera calls Enter when it switches to the preset, Evaluate each
    /// fixed tick while it is active, and Exit when it leaves it.
    /// </summary>
    public interface ICameraPreset
    {
        CameraPreset Kind { get; }

        /// <summary>True when the preset moves the body itself, so physics must not.</summary>
        bool RequiresKinematic { get; }

        void Enter(in PresetContext context);
        void Exit();
        PresetMotion Evaluate(in PresetContext context, float deltaTime);
    }
}
