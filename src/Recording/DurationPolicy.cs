using System;
using System.Collections.Generic;

namespace BonelabCinematicCamera.Recording
{
    /// <summary>A warning fires at most once, and is plain data so it can be tested and displayed apart.</summary>
    public readonly struct DurationWarning
    {
        public TimeSpan At { get; }
        public string Message { get; }
        public bool IsUrgent { get; }

        public DurationWarning(TimeSpan at, string message, bool isUrgent)
        {
            At = at;
            Message = message;
            IsUrgent = isUrgent;
        }
    }

    public static class DurationPolicy
    {
        public static TimeSpan ToTimeSpan(Core.ClipDurationLimit limit)
        {
            switch (limit)
            {
                case Core.ClipDurationLimit.OneMinute: return TimeSpan.FromMinutes(1);
                case Core.ClipDurationLimit.FiveMinutes: return TimeSpan.FromMinutes(5);
                case Core.ClipDurationLimit.TenMinutes: return TimeSpan.FromMinutes(10);
                case Core.ClipDurationLimit.FifteenMinutes: return TimeSpan.FromMinutes(15);
                case Core.ClipDurationLimit.TwentyMinutes: return TimeSpan.FromMinutes(20);
                // Unknown values fall back to the longest limit.
                default: return TimeSpan.FromMinutes(20);
            }
        }

        /// <summary>
        /// How long before the limit the whole seconds left are shown as a final countdown.
        /// </summary>
        public static readonly TimeSpan FinalCountdown = TimeSpan.FromSeconds(10.0);

        /// <summary>
        /// Lists every warning a clip of this length will ever raise: 5 minutes and 1 minute remaining,
        /// then one shortly before the hard stop. Clips shorter than a warning's lead time simply never
        /// reach it.
        /// </summary>
        public static IReadOnlyList<DurationWarning> BuildSchedule(TimeSpan limit)
        {
            // Built from the same clamped limit ShouldAutoStop uses, so the warnings line up with
            // the actual stop.
            TimeSpan cap = RecordingClock.ClampLimit(limit);
            var schedule = new List<DurationWarning>();

            // With a five-minute cap, "5 MIN LEFT" would land at zero and is dropped, leaving 4:00
            // and 4:50; a one-minute cap keeps only 0:50.
            AddIfPositive(schedule, cap - TimeSpan.FromMinutes(5), "5 MIN LEFT", isUrgent: false);
            AddIfPositive(schedule, cap - TimeSpan.FromMinutes(1), "1 MIN LEFT", isUrgent: false);
            AddIfPositive(schedule, cap - FinalCountdown, "STOPPING SOON", isUrgent: true);

            // Keeps the list ordered by time, whatever order the warnings were added in.
            schedule.Sort(static (a, b) => a.At.CompareTo(b.At));
            return schedule;
        }

        private static void AddIfPositive(List<DurationWarning> list, TimeSpan at, string message, bool isUrgent)
        {
            // More than a second in, so a clip shorter than the lead time never lists it at all.
            if (at > TimeSpan.FromSeconds(1))
                list.Add(new DurationWarning(at, message, isUrgent));
        }

        /// <summary>
        /// True once the clip has reached its clamped limit.
        /// </summary>
        public static bool ShouldAutoStop(TimeSpan elapsed, TimeSpan limit)
        {
            return elapsed >= RecordingClock.ClampLimit(limit);
        }

        /// <summary>
        /// Whole seconds left to show as a final on-screen countdown, or null when not in the final window.
        /// </summary>
        public static int? FinalCountdownSeconds(TimeSpan elapsed, TimeSpan limit)
        {
            TimeSpan remaining = RecordingClock.ClampLimit(limit) - elapsed;
            // The window includes both exactly 10 seconds and zero; once past the limit, this
            // returns null. For example, 9.2 seconds left shows 10.
            if (remaining > FinalCountdown || remaining < TimeSpan.Zero) return null;
            return (int)Math.Ceiling(remaining.TotalSeconds);
        }
    }
}
