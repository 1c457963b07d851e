using System;
using System.IO;
using BonelabCinematicCamera.Core;
using MelonLoader.Utils;
using Xunit;

namespace BonelabCinematicCamera.Tests
{
    // Saving and reading back across a restart, and Reset Settings, are tested through the menu in JobsStartTests.
    public class SettingsTests : IDisposable
    {
        readonly string _dir = HostRun.TempFolder("settings");
        readonly string _userData = MelonEnvironment.UserDataDirectory;

        public SettingsTests() { MelonEnvironment.UserDataDirectory = _dir; }

        public void Dispose()
        {
            MelonEnvironment.UserDataDirectory = _userData;
            if (Directory.Exists(_dir)) Directory.Delete(_dir, true);
        }

        [Fact]
        public void HandEditedOutOfRangeValuesReadBackInRange()
        {
            File.WriteAllText(Path.Combine(_dir, "CinematicCamera.cfg"),
                "[CinematicCamera]\nOrbitRadius = 50\nClipLimit = 9\n");

            var settings = new ModSettings(_dir);
            Assert.Equal(8f, settings.OrbitRadius);
            // An unknown enum value falls back to the first value, not the nearest.
            Assert.Equal(ClipDurationLimit.OneMinute, settings.ClipLimit);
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
