using System;
using System.IO;
using BonelabCinematicCamera.Core;
using MelonLoader.Utils;
using Xunit;

namespace BonelabCinematicCamera.Tests
{
    // The MelonLoader stand-in's CreateCategory makes a fresh category each call and fills it from the
    // file, so a second ModSettings on the same folder sees only what was written to CinematicCamera.cfg,
    // as the mod does after a real restart (the real loader would hand back the live category in-process).
    public class SettingsTests : IDisposable
    {
        readonly string _dir = Path.Combine(Path.GetTempPath(), "cc-settings-" + Guid.NewGuid().ToString("N"));
        readonly string _userData = MelonEnvironment.UserDataDirectory;

        public SettingsTests() { MelonEnvironment.UserDataDirectory = _dir; }

        public void Dispose()
        {
            MelonEnvironment.UserDataDirectory = _userData;
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        [Fact]
        public void SavedRowsAreReadBackOnTheNextStart()
        {
            var settings = new ModSettings(_dir)
            {
                ClipLimit = ClipDurationLimit.TenMinutes,
                MicrophoneGain = 2.5f,
                PreciseTimer = true,
            };
            settings.Save();

            var restarted = new ModSettings(_dir);
            Assert.Equal(ClipDurationLimit.TenMinutes, restarted.ClipLimit);
            Assert.Equal(2.5f, restarted.MicrophoneGain);
            Assert.True(restarted.PreciseTimer);
        }

        [Fact]
        public void HandEditedOutOfRangeValuesReadBackInRange()
        {
            Directory.CreateDirectory(_dir);
            File.WriteAllText(Path.Combine(_dir, "CinematicCamera.cfg"),
                "[CinematicCamera]\nOrbitRadius = 50\nClipLimit = 9\n");

            var settings = new ModSettings(_dir);
            Assert.Equal(8f, settings.OrbitRadius);
            // An unknown enum value falls back to the first value, not the nearest.
            Assert.Equal(ClipDurationLimit.OneMinute, settings.ClipLimit);
        }

        [Fact]
        public void ResetToDefaultsRestoresAndSavesTheDefaults()
        {
            var settings = new ModSettings(_dir) { ClipLimit = ClipDurationLimit.OneMinute, OrbitRadius = 5f, PreciseTimer = true };
            settings.Save();
            int changes = 0;
            settings.SettingsChanged += () => changes++;

            settings.ResetToDefaults();

            var restarted = new ModSettings(_dir);
            Assert.Equal(ClipDurationLimit.FiveMinutes, restarted.ClipLimit);
            Assert.Equal(2.2f, restarted.OrbitRadius);
            Assert.False(restarted.PreciseTimer);
            Assert.Equal(1, changes);
        }

        [Fact]
        public void ResetCameraAndPresetsKeepsTheRecordingRows()
        {
            var settings = new ModSettings(_dir) { ClipLimit = ClipDurationLimit.OneMinute, OrbitRadius = 5f };

            settings.ResetCameraAndPresets();

            Assert.Equal(2.2f, settings.OrbitRadius);
            Assert.Equal(ClipDurationLimit.OneMinute, settings.ClipLimit);
        }
    }
}
