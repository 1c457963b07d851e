using Il2CppInterop.Runtime;
using UnityEngine;

namespace BonelabCinematicCamera.Camera.Presets
{
    /// <summary>
    /// What a preset gets given about the player each frame: speed,
    /// acceleration, turning, whether they are airborne, and any events with
    /// their intensity.
    /// </summary>
    public readonly struct DirectorContext
    {
        /// <summary>
        /// Only speed is required. The other values default to zero, false or None.
        /// </summary>
        public DirectorContext(float linearSpeed, float linearAcceleration = 0f, float turnRateDegreesPerSecond = 0f, bool isAirborne = false, DirectorEvent events = DirectorEvent.None, float eventIntensity = 0f)
        {
            LinearSpeed = linearSpeed;
            LinearAcceleration = linearAcceleration;
            TurnRateDegreesPerSecond = turnRateDegreesPerSecond;
            IsAirborne = isAirborne;
            Events = events;
            EventIntensity = eventIntensity;
        }

        public float LinearSpeed { get; }
        public float LinearAcceleration { get; }
        public float TurnRateDegreesPerSecond { get; }
        public bool IsAirborne { get; }
        public DirectorEvent Events { get; }
        public float EventIntensity { get; }
        /// <summary>
        /// True if any flag in value is set. Passing None always gives false.
        /// </summary>
        public bool HasEvent(DirectorEvent value) => (Events & value) != 0;
    }
}
