namespace BonelabCinematicCamera.Input;

/// <summary>
/// Turns a polled controller button into at most one event per genuine press,
/// with a cooldown, and can be reset without losing track of the button.
/// </summary>
public sealed class ButtonLatch
{
    private readonly double _cooldownSeconds;

    private bool _wasDown;
    private bool _awaitRelease;
    /// <summary>
    /// Negative infinity lets the very first press pass the cooldown, whatever the clock reads.
    /// </summary>
    private double _lastAcceptedTime = double.NegativeInfinity;

    public ButtonLatch(double cooldownSeconds)
    {
        if (cooldownSeconds < 0)
            throw new System.ArgumentOutOfRangeException(nameof(cooldownSeconds));
        _cooldownSeconds = cooldownSeconds;
    }

    /// <summary>True if the button is currently held.</summary>
    public bool IsHeld => _wasDown;

    /// <summary>Diagnostics: presses swallowed by the cooldown.</summary>
    public int RejectedPressCount { get; private set; }

    /// <summary>Diagnostics: presses that fired an event.</summary>
    public int AcceptedPressCount { get; private set; }

    /// <summary>
    /// Advances the latch with the button's current state. Call once per frame
    /// so a press is consumed only once.
    /// </summary>
    /// <returns>True on exactly the frame a real, un-suppressed press lands.</returns>
    public bool Poll(bool isDown, double now)
    {
        var pressed = isDown && !_wasDown && !_awaitRelease;
        if (!isDown)
            _awaitRelease = false;
        // Updated before the cooldown check, so a rejected press must still be released before it
        // can count again.
        _wasDown = isDown;
        if (!pressed)
            return false;

        // With a cooldown of 0.25 and the last press accepted at 10.0, a press at 10.2 is rejected
        // and one at 10.25 is accepted.
        if (now - _lastAcceptedTime < _cooldownSeconds)
        {
            RejectedPressCount++;
            return false;
        }

        _lastAcceptedTime = now;
        AcceptedPressCount++;
        return true;
    }

    /// <summary>Drops the held state without firing.</summary>
    public void Reset()
    {
        _awaitRelease = _wasDown;
        _wasDown = false;
    }

    /// <summary>
    /// Starts a cooldown without accepting a press. Called the frame a camera
    /// is first taken in hand so the press that grabbed it cannot also act on it.
    /// </summary>
    public void BlockUntilCooldownFrom(double now) => _lastAcceptedTime = now;
}
