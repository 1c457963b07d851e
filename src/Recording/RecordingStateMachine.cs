using System;
using System.Collections.Generic;

namespace BonelabCinematicCamera.Recording
{
    /// <summary>
    /// Encapsulates the legal transitions so that every caller - trigger,
    /// watchdog, UI, emergency stop - goes through one place and an illegal
    /// request is refused rather than half-applied.
    /// </summary>
    public sealed class RecordingStateMachine
    {
        /// <summary>
        /// Any pair not listed here is refused. Completed and Failed lead only to Idle. A new state
        /// needs an entry here, or TryTransition can never leave it.
        /// </summary>
        private static readonly Dictionary<RecordingState, RecordingState[]> Allowed =
            new Dictionary<RecordingState, RecordingState[]>
            {
                [RecordingState.Idle] = new[]
                {
                    RecordingState.Preparing,
                    RecordingState.Recovering,
                    RecordingState.Failed
                },
                [RecordingState.Preparing] = new[]
                {
                    RecordingState.Countdown,
                    RecordingState.Recording,
                    RecordingState.Stopping,
                    RecordingState.Failed
                },
                [RecordingState.Countdown] = new[]
                {
                    RecordingState.Recording,
                    RecordingState.Stopping,
                    RecordingState.Failed
                },
                [RecordingState.Recording] = new[]
                {
                    RecordingState.Stopping,
                    RecordingState.Failed
                },
                [RecordingState.Stopping] = new[]
                {
                    RecordingState.Encoding,
                    RecordingState.Failed
                },
                [RecordingState.Encoding] = new[]
                {
                    RecordingState.Saving,
                    RecordingState.Failed
                },
                [RecordingState.Saving] = new[]
                {
                    RecordingState.Completed,
                    RecordingState.Failed
                },
                [RecordingState.Completed] = new[]
                {
                    RecordingState.Idle
                },
                [RecordingState.Failed] = new[]
                {
                    RecordingState.Idle
                },
                [RecordingState.Recovering] = new[]
                {
                    RecordingState.Saving,
                    RecordingState.Completed,
                    RecordingState.Failed,
                    RecordingState.Idle
                }
            };

        /// <summary>
        /// _state is read and written only under this lock.
        /// </summary>
        private readonly object _gate = new object();
        private RecordingState _state = RecordingState.Idle;

        /// <summary>Fires after every successful transition with (from, to).</summary>
        public event Action<RecordingState, RecordingState> StateChanged;

        /// <summary>The state now. Read from the frame tick, write from input.</summary>
        public RecordingState State
        {
            get { lock (_gate) return _state; }
        }

        /// <summary>
        /// Why the most recent refused transition was refused. Empty after a
        /// successful one. Handy for the diagnostics panel.
        /// </summary>
        public string LastRejection { get; private set; }

        /// <summary>True once something is holding encoder memory (and a render target).</summary>
        public bool HoldsEncoderResources =>
            State == RecordingState.Preparing ||
            State == RecordingState.Countdown ||
            State == RecordingState.Recording ||
            State == RecordingState.Stopping ||
            State == RecordingState.Encoding ||
            State == RecordingState.Saving;

        /// <summary>True when a new clip may begin.</summary>
        public bool CanStart => State == RecordingState.Idle;

        /// <summary>True when the current clip is being captured and could be stopped.</summary>
        public bool CanStop =>
            State == RecordingState.Countdown || State == RecordingState.Recording;

        /// <summary>True only while frames are actually being fed to the encoder.</summary>
        public bool IsCapturingFrames => State == RecordingState.Recording;

        /// <summary>True while any finalisation work is in flight.</summary>
        public bool IsBusy
        {
            get
            {
                // The state is read once so all three comparisons see the same value. Recovering
                // counts as busy.
                RecordingState s = State;
                return s != RecordingState.Idle &&
                       s != RecordingState.Completed &&
                       s != RecordingState.Failed;
            }
        }

        /// <summary>Validates a candidate transition without performing it.</summary>
        public static bool IsTransitionAllowed(RecordingState from, RecordingState to)
        {
            // A transition to the current state is refused, so a repeated request fails instead of
            // raising StateChanged again.
            if (from == to)
            {
                return false;
            }
            // A state missing from the table has no legal exits.
            if (!Allowed.TryGetValue(from, out RecordingState[] targets))
            {
                return false;
            }
            foreach (RecordingState candidate in targets)
            {
                if (candidate == to)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Performs a transition if it is legal; otherwise records the reason
        /// in <see cref="LastRejection"/> and leaves the state untouched.
        /// </summary>
        public bool TryTransition(RecordingState to, string reason = null)
        {
            RecordingState previous;
            lock (_gate)
            {
                previous = _state;
                if (!IsTransitionAllowed(previous, to))
                {
                    // The reason is added only when one is given, e.g. "Saving -> Preparing is not
                    // a valid transition (trigger pressed)".
                    LastRejection = $"{previous} -> {to} is not a valid transition" +
                                    (string.IsNullOrEmpty(reason) ? "" : $" ({reason})");
                    return false;
                }
                _state = to;
                LastRejection = null;
            }
            // Raised after the lock is released, so handlers do not run while holding it.
            StateChanged?.Invoke(previous, to);
            return true;
        }

        /// <summary>
        /// Moves to <c>Failed</c> from anywhere. Used by the watchdog and the
        /// emergency path, where finding the transition allowed would be
        /// meaningless - an error can interrupt every state.
        /// </summary>
        public void ForceFail(string reason)
        {
            RecordingState previous;
            lock (_gate)
            {
                previous = _state;
                // If the state is already Failed, no second event is raised and the first
                // failure's reason is kept.
                if (previous == RecordingState.Failed)
                {
                    return;
                }
                _state = RecordingState.Failed;
                // Here LastRejection carries the failure reason, not a refused transition.
                LastRejection = reason;
            }
            StateChanged?.Invoke(previous, RecordingState.Failed);
        }

        /// <summary>
        /// Returns to <c>Idle</c> from a state where nothing is using encoder
        /// resources. Refuses from anywhere else so a stray call can never
        /// tear down a clip that is still being saved.
        /// </summary>
        public bool Reset()
        {
            RecordingState previous;
            lock (_gate)
            {
                previous = _state;
                // Idle is refused as well, so Reset returns false when there is nothing to reset.
                if (previous != RecordingState.Completed &&
                    previous != RecordingState.Failed &&
                    previous != RecordingState.Recovering)
                {
                    LastRejection = $"Reset refused from {previous}; a clip is still in flight";
                    return false;
                }
                _state = RecordingState.Idle;
                LastRejection = null;
            }
            StateChanged?.Invoke(previous, RecordingState.Idle);
            return true;
        }

        /// <summary>A short label for on-headset status text.</summary>
        public static string ShortLabel(RecordingState state)
        {
            switch (state)
            {
                case RecordingState.Idle: return "STANDBY";
                case RecordingState.Preparing: return "PREPARING";
                case RecordingState.Countdown: return "COUNTDOWN";
                case RecordingState.Recording: return "REC";
                case RecordingState.Stopping: return "STOPPING";
                case RecordingState.Encoding: return "ENCODING";
                case RecordingState.Saving: return "SAVING";
                case RecordingState.Completed: return "SAVED";
                case RecordingState.Failed: return "ERROR";
                case RecordingState.Recovering: return "RECOVER";
                // Any state not listed falls back to its own name in upper case.
                default: return state.ToString().ToUpperInvariant();
            }
        }
    }
}
