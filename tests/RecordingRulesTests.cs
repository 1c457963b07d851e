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
    }
}
