using System;

namespace BonelabCinematicCamera.Input;

/// <summary>
/// Decides when the stick-click block should stay up and when it may lift.
/// A held chord keeps a short hold running, so a click landing a frame or two
/// after the chord still cannot reach the game's own menu.
/// </summary>
public sealed class StickClickSuppressor
{
    private readonly double _tailSeconds;
    /// <summary>
    /// Negative infinity means nothing is suppressed before the first chord.
    /// </summary>
    private double _suppressUntil = double.NegativeInfinity;

    public StickClickSuppressor(double tailSeconds)
    {
        if (tailSeconds < 0)
            throw new ArgumentOutOfRangeException(nameof(tailSeconds));
        _tailSeconds = tailSeconds;
    }

    /// <summary>True while a chord's click-suppression hold is still running.</summary>
    public bool ShouldSuppress(double now) => now <= _suppressUntil;

    /// <summary>
    /// Extends the hold while a chord is seen. Frames without a chord leave a
    /// running hold to expire on its own.
    /// </summary>
    public void NoteChord(bool stickClicked, double now)
    {
        // Math.Max never shortens a running hold. With a tail of 0.4, chords at 5.0 and 5.1 hold
        // until 5.5, and 5.5 itself is still suppressed.
        if (stickClicked)
            _suppressUntil = Math.Max(_suppressUntil, now + _tailSeconds);
    }
}
