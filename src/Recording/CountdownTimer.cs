using System;

namespace BonelabCinematicCamera.Recording
{
    /// <summary>
    /// The pre-recording countdown.
    ///
    /// Kept free of any display decision so every consumer of the ticks reads the same state.
    /// </summary>
    public sealed class CountdownTimer
    {
        private double _remainingSeconds;
        /// <summary>
        /// -1 matches no real second, so the first tick after Start always fires.
        /// </summary>
        private int _lastAnnouncedWholeSecond = -1;

        public bool IsRunning { get; private set; }
        public bool WasCancelled { get; private set; }

        /// <summary>Fires once per whole-second boundary, never twice for the same second.</summary>
        public event Action<int> Tick;

        public event Action Completed;

        public static double ToSeconds(Core.CountdownLength length)
        {
            switch (length)
            {
                case Core.CountdownLength.ThreeSeconds: return 3.0;
                case Core.CountdownLength.FiveSeconds: return 5.0;
                case Core.CountdownLength.TenSeconds: return 10.0;
                // Unknown lengths give zero, which makes Start decline to run.
                default: return 0.0;
            }
        }

        /// <summary>Whole seconds left for the on-screen numbers; rounds up so it reads 3, 2, 1.</summary>
        public int SecondsRemaining => IsRunning
            ? Math.Max(0, (int)Math.Ceiling(_remainingSeconds))
            : 0;

        /// <summary>
        /// Returns false and raises no event when the length gives no countdown; any earlier
        /// cancellation is cleared either way.
        /// </summary>
        public bool Start(Core.CountdownLength length)
        {
            double seconds = ToSeconds(length);

            WasCancelled = false;
            _lastAnnouncedWholeSecond = -1;

            if (seconds <= 0.0)
            {
                IsRunning = false;
                _remainingSeconds = 0.0;
                return false;
            }

            _remainingSeconds = seconds;
            IsRunning = true;
            // Announces the full count right away, for example 3, before any time passes.
            RaiseTickIfChanged();
            return true;
        }

        /// <summary>Record was pressed again mid-countdown: back out without ever arming the rig.</summary>
        public void Cancel()
        {
            // A cancelled countdown never raises Completed.
            if (!IsRunning) return;
            IsRunning = false;
            WasCancelled = true;
            _remainingSeconds = 0.0;
        }

        public void Advance(double deltaSeconds)
        {
            // Zero or negative deltas leave the countdown where it is.
            if (!IsRunning || deltaSeconds <= 0.0) return;

            _remainingSeconds -= deltaSeconds;

            // Tick never reports 0: when time runs out, Completed fires instead. From 3 seconds,
            // an advance to 2.5 stays at 3, and 1.9 ticks 2.
            if (_remainingSeconds > 0.0)
            {
                RaiseTickIfChanged();
                return;
            }

            _remainingSeconds = 0.0;
            // State is settled before Completed runs, so a handler that calls Start begins a fresh
            // countdown.
            IsRunning = false;
            Completed?.Invoke();
        }

        private void RaiseTickIfChanged()
        {
            int whole = Math.Max(0, (int)Math.Ceiling(_remainingSeconds));
            if (whole == _lastAnnouncedWholeSecond) return;

            _lastAnnouncedWholeSecond = whole;
            Tick?.Invoke(whole);
        }
    }
}
