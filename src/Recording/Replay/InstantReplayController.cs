/*
 * Wraps the encoded buffer in a state machine of Disabled, Buffering, Ready, Saving and Failed,
 * with one active save ticket. Format changes and sample adds re-derive Buffering or Ready from
 * the buffer's IsReady, except while Saving. During Saving the state holds until CompleteSave,
 * called with the active ticket id, moves it to Ready, Buffering or Failed. The controller's _gate
 * is taken before any buffer call, and StateChanged is raised only after that gate is released.
 */
using System;

namespace BonelabCinematicCamera.Recording.Replay;

public sealed class ReplaySaveTicket
{
    internal ReplaySaveTicket(long id, ReplaySnapshot snapshot)
    {
        Id = id;
        Snapshot = snapshot;
    }

    public long Id { get; }
    public ReplaySnapshot Snapshot { get; }
}

/// <summary>
/// Thread-safe lifecycle owner for the shared replay store. A save ticket can be completed only while it
/// is the active one.
/// </summary>
public sealed class InstantReplayController : IEncodedReplaySink
{
    private readonly object _gate = new object();
    private readonly EncodedReplayBuffer _buffer;
    private InstantReplayState _state;
    private long _nextTicketId;
    /// <summary>
    /// Id of the save in progress, or 0 when none. Issued ids are always positive, so 0 never
    /// matches a real ticket.
    /// </summary>
    private long _activeTicketId;
    private string _lastError;

    public InstantReplayController(ReplayBufferOptions options)
    {
        _buffer = new EncodedReplayBuffer(options);
    }

    public event Action<InstantReplayState, InstantReplayState> StateChanged;

    public ReplayBufferOptions Options
    {
        get { return _buffer.Options; }
    }

    public long EncodedBytes
    {
        get { return _buffer.EncodedBytes; }
    }

    public TimeSpan PlayableDuration
    {
        get { return _buffer.PlayableDuration; }
    }

    internal EncodedReplayBuffer Buffer
    {
        get { return _buffer; }
    }

    public InstantReplayState State
    {
        get { lock (_gate) return _state; }
    }

    public string LastError
    {
        get { lock (_gate) return _lastError; }
    }

    public bool IsAcceptingSamples
    {
        get
        {
            lock (_gate)
                return _state == InstantReplayState.Buffering ||
                       _state == InstantReplayState.Ready ||
                       _state == InstantReplayState.Saving;
        }
    }

    public void Enable()
    {
        InstantReplayState previous;
        lock (_gate)
        {
            // Only Disabled or Failed can be enabled. Enabling wipes samples and formats, so
            // encoders must send their formats again.
            if (_state != InstantReplayState.Disabled && _state != InstantReplayState.Failed) return;
            _buffer.Reset();
            _lastError = null;
            _activeTicketId = 0;
            previous = SetStateLocked(InstantReplayState.Buffering);
        }
        Notify(previous, InstantReplayState.Buffering);
    }

    public void Disable()
    {
        InstantReplayState previous;
        lock (_gate)
        {
            // Disabling works from any state, including Saving. Clearing the ticket makes a later
            // CompleteSave for that save return false.
            _activeTicketId = 0;
            _lastError = null;
            _buffer.Reset();
            previous = SetStateLocked(InstantReplayState.Disabled);
        }
        Notify(previous, InstantReplayState.Disabled);
    }

    public bool SetTrackFormat(ReplayTrackFormat format)
    {
        InstantReplayState previous = InstantReplayState.Disabled;
        InstantReplayState current = InstantReplayState.Disabled;
        bool changed = false;
        bool result;
        lock (_gate)
        {
            if (_state == InstantReplayState.Disabled || _state == InstantReplayState.Failed) return false;
            result = _buffer.SetTrackFormat(format);
            // While Saving the state is left alone; only CompleteSave ends it.
            if (result && _state != InstantReplayState.Saving)
            {
                current = ReadyStateLocked();
                previous = SetStateLocked(current);
                changed = previous != current;
            }
        }
        if (changed) Notify(previous, current);
        return result;
    }

    public bool TryAddSample(ReplayTrackKind track, byte[] source, int offset, int count,
        long presentationTimeMicros, ReplaySampleFlags flags)
    {
        InstantReplayState previous = InstantReplayState.Disabled;
        InstantReplayState current = InstantReplayState.Disabled;
        bool changed = false;
        bool result;
        lock (_gate)
        {
            // Samples are refused in Disabled and Failed but still accepted while Saving, since
            // the snapshot holds its own sample list.
            if (_state == InstantReplayState.Disabled || _state == InstantReplayState.Failed) return false;
            result = _buffer.TryAddSample(track, source, offset, count, presentationTimeMicros, flags);
            // The state is re-derived even when the add was rejected, because a rejected add may
            // still have trimmed the buffer.
            if (_state != InstantReplayState.Saving)
            {
                current = ReadyStateLocked();
                previous = SetStateLocked(current);
                changed = previous != current;
            }
        }
        if (changed) Notify(previous, current);
        return result;
    }

    public bool TryBeginSave(TimeSpan duration, out ReplaySaveTicket ticket, out string error)
    {
        ticket = null;
        error = null;
        InstantReplayState previous = InstantReplayState.Disabled;
        bool changed = false;
        lock (_gate)
        {
            if (_state == InstantReplayState.Disabled)
            {
                error = "Instant replay is disabled.";
                return false;
            }
            if (_state == InstantReplayState.Failed)
            {
                error = _lastError ?? "Instant replay needs to be restarted.";
                return false;
            }
            if (_state == InstantReplayState.Saving)
            {
                error = "A replay is already being saved.";
                return false;
            }
            ReplaySnapshot snapshot;
            // Saving is allowed from Buffering too. The buffer decides whether a keyframe-aligned
            // clip exists and supplies the error message.
            if (!_buffer.TryCreateSnapshot(duration, out snapshot, out error)) return false;
            long id = ++_nextTicketId;
            // If the counter wraps to a negative value, the sequence restarts at 1, so ids stay
            // positive.
            if (id <= 0) { _nextTicketId = id = 1; }
            _activeTicketId = id;
            ticket = new ReplaySaveTicket(id, snapshot);
            previous = SetStateLocked(InstantReplayState.Saving);
            changed = previous != InstantReplayState.Saving;
        }
        if (changed) Notify(previous, InstantReplayState.Saving);
        return true;
    }

    public bool CompleteSave(long ticketId, bool succeeded, string error = null)
    {
        InstantReplayState previous, current;
        lock (_gate)
        {
            // Stale, zero or mismatched tickets are ignored, which includes tickets issued before
            // a Disable or Enable.
            if (_state != InstantReplayState.Saving || ticketId <= 0 || ticketId != _activeTicketId)
                return false;
            _activeTicketId = 0;
            if (succeeded)
            {
                _lastError = null;
                current = ReadyStateLocked();
            }
            else
            {
                // A blank error becomes a generic message, so LastError is never empty in Failed
                // and TryBeginSave always has a message to report.
                _lastError = string.IsNullOrWhiteSpace(error)
                    ? "The instant replay could not be saved."
                    : error;
                current = InstantReplayState.Failed;
            }
            previous = SetStateLocked(current);
        }
        Notify(previous, current);
        return true;
    }

    public bool Recover()
    {
        InstantReplayState previous, current;
        lock (_gate)
        {
            // Leaving Failed does not reset the buffer. Samples refused while Failed are simply
            // missing, and the state is re-derived from what is held.
            if (_state != InstantReplayState.Failed) return false;
            _lastError = null;
            current = ReadyStateLocked();
            previous = SetStateLocked(current);
        }
        Notify(previous, current);
        return true;
    }

    private InstantReplayState ReadyStateLocked()
    {
        return _buffer.IsReady(Options.MinimumReadyDuration)
            ? InstantReplayState.Ready
            : InstantReplayState.Buffering;
    }

    private InstantReplayState SetStateLocked(InstantReplayState next)
    {
        InstantReplayState previous = _state;
        _state = next;
        return previous;
    }

    private void Notify(InstantReplayState previous, InstantReplayState next)
    {
        // Same-state transitions raise nothing. Handlers run on the calling thread after _gate has
        // been released.
        if (previous != next) StateChanged?.Invoke(previous, next);
    }
}
