/*
 * Pins the recording rules: the state machine must refuse an illegal jump without changing state,
 * and DurationPolicy must map clip limits, decide auto-stop and show a countdown only near the
 * limit.
 */
using System;
using BonelabCinematicCamera.Core;
using BonelabCinematicCamera.Recording;
using Xunit;

namespace BonelabCinematicCamera.Tests
{
    public class RecordingRulesTests
    {
        [Fact]
        public void StateMachineRefusesAnIllegalTransitionAndKeepsItsState()
        {
            var machine = new RecordingStateMachine();
            // A new machine starts Idle, so jumping straight to Encoding must fail, leave a
            // rejection reason, and still allow Preparing.
            Assert.False(machine.TryTransition(RecordingState.Encoding));
            Assert.Equal(RecordingState.Idle, machine.State);
            Assert.False(string.IsNullOrEmpty(machine.LastRejection));
            Assert.True(machine.TryTransition(RecordingState.Preparing));
        }

        [Fact]
        public void ClipLimitsMapToMinutesAndUnknownOnesToTheLongest()
        {
            Assert.Equal(TimeSpan.FromMinutes(15), DurationPolicy.ToTimeSpan(ClipDurationLimit.FifteenMinutes));
            // The out-of-range value 99 must fall back to twenty minutes rather than throw.
            Assert.Equal(TimeSpan.FromMinutes(20), DurationPolicy.ToTimeSpan((ClipDurationLimit)99));
        }

        [Fact]
        public void AutoStopWaitsForTheLimitAndNoLimitMeansTheTwentyMinuteCeiling()
        {
            TimeSpan limit = TimeSpan.FromMinutes(1);
            Assert.False(DurationPolicy.ShouldAutoStop(TimeSpan.FromSeconds(59.9), limit));
            // A zero limit means no limit, so 19 minutes keeps recording. Twenty minutes stops
            // even under an hour limit.
            Assert.False(DurationPolicy.ShouldAutoStop(TimeSpan.FromMinutes(19), TimeSpan.Zero));
            Assert.True(DurationPolicy.ShouldAutoStop(TimeSpan.FromMinutes(20), TimeSpan.FromHours(1)));
        }

        [Fact]
        public void FinalCountdownShowsWholeSecondsOnlyInTheLastTen()
        {
            TimeSpan limit = TimeSpan.FromMinutes(1);
            Assert.Null(DurationPolicy.FinalCountdownSeconds(TimeSpan.FromSeconds(49), limit));
            // 50.8 seconds leaves 9.2, which must round up to 10.
            Assert.Equal(10, DurationPolicy.FinalCountdownSeconds(TimeSpan.FromSeconds(50.8), limit));
            Assert.Null(DurationPolicy.FinalCountdownSeconds(TimeSpan.FromSeconds(61), limit));
        }
    }
}
