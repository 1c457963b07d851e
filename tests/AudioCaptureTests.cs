/*
 * This test drives AudioCaptureService through a whole microphone session, using a registered test
 * device and a hand-advanced clock. The service gives nothing before Start and whole access units
 * of pumped samples while running. It gives nothing again after Stop, which also clears
 * MicrophoneShare.IsWanted.
 */
using BonelabCinematicCamera.Audio;
using BonelabCinematicCamera.Core;
using UnityEngine;
using Xunit;

namespace BonelabCinematicCamera.Tests
{
    public class AudioCaptureTests
    {
        [Fact]
        public void MicrophoneFillsWholeAccessUnitsWhileStartedAndNothingOnceStopped()
        {
            var block = new byte[AudioCaptureService.AccessUnitBytes];
            using var audio = new AudioCaptureService();
            Assert.Equal(0, audio.FillPcmBlock(block, 1024));

            Microphone.AddDevice("Test Microphone");
            audio.Start(AudioMode.Microphone, 1f);
            Assert.True(audio.MicrophoneActive);
            Assert.True(MicrophoneShare.IsWanted);
            audio.PumpMicrophone();
            audio.NotifyClipStart();
            for (int frame = 0; frame < 6; frame++)
            {
                // Six frames of 1/60 s move the clock on by 100 ms, which the next pump turns into
                // microphone samples.
                Time.Advance(1f / 60f);
                audio.PumpMicrophone();
            }

            // Four blocks outrun the primed backlog (64 ms), so they need the pumped samples.
            for (int unit = 0; unit < 4; unit++)
                Assert.Equal(AudioCaptureService.AccessUnitBytes, audio.FillPcmBlock(block, 1024));
            // Four units of 1024 samples per channel give 4096, and none of them ran short.
            Assert.Equal(4096, audio.SamplesWrittenPerChannel);
            Assert.Equal(0, audio.ConsumeUnderrunSamples());
            // A smaller buffer takes only the whole stereo samples that fit.
            Assert.Equal(1000, audio.FillPcmBlock(new byte[1002], 1024));

            audio.Stop();
            Assert.False(MicrophoneShare.IsWanted);
            Assert.Equal(0, audio.FillPcmBlock(block, 1024));
        }
    }
}
