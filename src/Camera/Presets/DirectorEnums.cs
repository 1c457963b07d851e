using System;

namespace BonelabCinematicCamera.Camera.Presets
{
    /// <summary>Motion events the auto director reacts to; several can arrive in one tick.</summary>
    [Flags]
    public enum DirectorEvent
    {
        None = 0,
        Impact = 1 << 0,
        Landed = 1 << 1,
        ActionCompleted = 1 << 2,
        SubjectAcquired = 1 << 3,
        Jumped = 1 << 4,
        NearMiss = 1 << 5
    }

    /// <summary>Why the auto director made its last cut.</summary>
    public enum DirectorCutReason
    {
        None,
        Pacing,
        Motion,
        ActionCompleted,
        Landing,
        Impact,
        SubjectAcquired,
        Jump,
        NearMiss
    }

    /// <summary>Kinds of shot; the director avoids cutting between two of the same family.</summary>
    public enum DirectorShotFamily
    {
        Unknown,
        LateralMove,
        Follow,
        LowAngle,
        Elevated,
        Operator,
        Reveal,
        MountedPov,
        Impact,
        LensEffect,
        Whip,
        LockedOff
    }
}
