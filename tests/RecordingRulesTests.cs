using System;
using System.Collections.Generic;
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
            Assert.False(machine.TryTransition(RecordingState.Encoding));
            Assert.Equal(RecordingState.Idle, machine.State);
            Assert.False(string.IsNullOrEmpty(machine.LastRejection));
            Assert.True(machine.TryTransition(RecordingState.Preparing));
        }

        [Fact]
        public void ClipLimitsMapToMinutesAndUnknownOnesToTheLongest()
        {
            Assert.Equal(TimeSpan.FromMinutes(1), DurationPolicy.ToTimeSpan(ClipDurationLimit.OneMinute));
            Assert.Equal(TimeSpan.FromMinutes(15), DurationPolicy.ToTimeSpan(ClipDurationLimit.FifteenMinutes));
            Assert.Equal(TimeSpan.FromMinutes(20), DurationPolicy.ToTimeSpan((ClipDurationLimit)99));
        }

        [Fact]
        public void AutoStopComesAtTheLimitAndNoLimitMeansTheTwentyMinuteCeiling()
        {
            TimeSpan limit = TimeSpan.FromMinutes(1);
            Assert.False(DurationPolicy.ShouldAutoStop(TimeSpan.FromSeconds(59.9), limit));
            Assert.True(DurationPolicy.ShouldAutoStop(limit, limit));
            Assert.False(DurationPolicy.ShouldAutoStop(TimeSpan.FromMinutes(19), TimeSpan.Zero));
            Assert.True(DurationPolicy.ShouldAutoStop(TimeSpan.FromMinutes(20), TimeSpan.FromHours(1)));
        }

        [Fact]
        public void FinalCountdownShowsWholeSecondsOnlyInTheLastTen()
        {
            TimeSpan limit = TimeSpan.FromMinutes(1);
            Assert.Null(DurationPolicy.FinalCountdownSeconds(TimeSpan.FromSeconds(49), limit));
            Assert.Equal(10, DurationPolicy.FinalCountdownSeconds(TimeSpan.FromSeconds(50.8), limit));
            Assert.Equal(1, DurationPolicy.FinalCountdownSeconds(TimeSpan.FromSeconds(59.5), limit));
            Assert.Null(DurationPolicy.FinalCountdownSeconds(TimeSpan.FromSeconds(61), limit));
        }

        [Fact]
        public void CountdownOffDoesNotRun()
        {
            var timer = new CountdownTimer();
            int ticks = 0;
            timer.Tick += _ => ticks++;
            Assert.False(timer.Start(CountdownLength.Off));
            Assert.False(timer.IsRunning);
            Assert.Equal(0, ticks);
        }

        [Fact]
        public void CountdownTicksEachWholeSecondThenCompletes()
        {
            var timer = new CountdownTimer();
            var ticks = new List<int>();
            int completed = 0;
            timer.Tick += ticks.Add;
            timer.Completed += () => completed++;

            Assert.True(timer.Start(CountdownLength.ThreeSeconds));
            foreach (double step in new[] { 0.5, 0.6, 1.0, 0.5 }) timer.Advance(step);
            Assert.Equal(new[] { 3, 2, 1 }, ticks);
            Assert.Equal(0, completed);

            timer.Advance(0.5);
            Assert.Equal(1, completed);
            Assert.False(timer.IsRunning);
            Assert.Equal(new[] { 3, 2, 1 }, ticks);
        }

        [Fact]
        public void CancelledCountdownNeverCompletes()
        {
            var timer = new CountdownTimer();
            int completed = 0;
            timer.Completed += () => completed++;
            timer.Start(CountdownLength.FiveSeconds);

            timer.Cancel();
            timer.Advance(10);

            Assert.True(timer.WasCancelled);
            Assert.False(timer.IsRunning);
            Assert.Equal(0, completed);
        }
    }
}
