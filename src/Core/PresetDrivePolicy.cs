namespace BonelabCinematicCamera.Core
{
    /// <summary>
    /// Decides how a preset drives a camera's body: whether it is
    /// kinematic, passes through other colliders, and uses gravity.
    /// Pure logic.
    /// </summary>
    public static class PresetDrivePolicy
    {
        public readonly struct Decision
        {
            public bool Kinematic { get; }
            public bool PassThrough { get; }
            public bool Gravity { get; }

            public Decision(bool kinematic, bool passThrough, bool gravity)
            {
                Kinematic = kinematic;
                PassThrough = passThrough;
                Gravity = gravity;
            }
        }

        /// <summary>
        /// Rules: a preset that does not drive gets ordinary physics. Under Fusion the body stays
        /// dynamic and passes through. Otherwise the body is kinematic, and gravity is off whenever
        /// a preset drives.
        /// </summary>
        public static Decision Resolve(bool presetDrives, bool fusionConnected,
            bool bodyMounted, bool passThroughPreferred)
        {
            if (!presetDrives)
            {
                // Free: ordinary physics.
                return new Decision(false, false, true);
            }

            if (fusionConnected)
            {
                // Networked: not kinematic, passing through, no gravity.
                return new Decision(false, true, false);
            }

            // With a local preset, the body passes through only when it is body-mounted or
            // pass-through is preferred.
            return new Decision(true, bodyMounted || passThroughPreferred, false);
        }
    }
}
