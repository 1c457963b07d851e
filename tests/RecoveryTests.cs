using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BonelabCinematicCamera.Quest;
using BonelabCinematicCamera.Recording;
using BonelabCinematicCamera.Recording.Recovery;
using UnityEngine;
using Xunit;

namespace BonelabCinematicCamera.Tests
{
    public sealed class RecoveryTests : IDisposable
    {
        private static readonly string Finished = ClipNaming.BuildDisplayName(new DateTime(2025, 1, 2, 3, 4, 5));
        private static readonly string Unfinished = ClipNaming.BuildDisplayName(new DateTime(2025, 1, 2, 3, 9, 0));
        private readonly string _root = Path.Combine(Path.GetTempPath(), "cc-recovery-" + Guid.NewGuid().ToString("N"));
        private readonly AndroidStorage _storage = new AndroidStorage();

        public RecoveryTests()
        {
            // Shared storage is pointed at a temp folder, so nothing is written to /sdcard.
            typeof(AndroidStorage).GetField("ExternalStorageRoot", BindingFlags.NonPublic | BindingFlags.Static)!
                .SetValue(null, _root);
            Application.persistentDataPath = Path.Combine(_root, "persistent");
            Assert.True(_storage.Initialise());
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        /// <summary>A take's .part and its journal as ClipRecordingSession leaves them.</summary>
        private byte[] WriteTake(string name, bool finalised, bool fromEarlierLaunch = true)
        {
            byte[] video = Enumerable.Range(0, 300).Select(i => (byte) i).ToArray();
            string part = _storage.BuildWorkingPath(name);
            string journal = _storage.BuildManifestPath(name);
            File.WriteAllBytes(part, video);
            File.WriteAllText(journal, new RecoveryManifest
            {
                DisplayName = name, TempFilePath = part, StartedLocal = DateTime.Now, Width = 1280, Height = 720,
                FrameRate = 30, AudioMode = "None", DurationMilliseconds = 4000, MuxerFinalised = finalised,
                State = (finalised ? RecordingState.Saving : RecordingState.Recording).ToString()
            }.ToJson());
            DateTime written = fromEarlierLaunch ? DateTime.UtcNow.AddHours(-1) : DateTime.UtcNow;
            File.SetLastWriteTimeUtc(part, written);
            File.SetLastWriteTimeUtc(journal, written);
            return video;
        }

        [Fact]
        public void FinishedClipIsPublishedAndRegisteredOnceAndUnfinishedOneIsRefused()
        {
            byte[] video = WriteTake(Finished, true);
            WriteTake(Unfinished, false);
            var service = new RecoveryService(_storage);
            Assert.Equal(2, service.Scan());
            RecoverableClip finished = service.Found[0], unfinished = service.Found[1];
            Assert.Equal(Finished, finished.DisplayName);
            Assert.True(finished.CanRecover);
            Assert.False(unfinished.CanRecover);

            Assert.True(service.Recover(finished, new AndroidMediaIndex(), out string saved));
            Assert.Equal(Path.Combine(_storage.OutputDirectory, Finished + ".mp4"), saved);
            Assert.Equal(video, File.ReadAllBytes(saved));
            Assert.False(File.Exists(finished.PartPath));
            Assert.False(File.Exists(finished.ManifestPath));
            Assert.Contains(JavaWorld.MediaScans, scan => scan.Path == saved && scan.MimeType == "video/mp4");

            Assert.Equal(2, service.Found.Count);
            Assert.False(service.Recover(finished, null, out _));
            Assert.False(service.Recover(unfinished, null, out _));
            Assert.False(File.Exists(Path.Combine(_storage.OutputDirectory, Unfinished + ".mp4")));
            Assert.True(File.Exists(unfinished.PartPath));
        }

        [Fact]
        public void DiscardRemovesLeftoversButNeverATakeThisLaunchIsWriting()
        {
            WriteTake(Finished, true);
            WriteTake(Unfinished, false);
            var service = new RecoveryService(_storage);
            string live = ClipNaming.BuildDisplayName(new DateTime(2025, 1, 3, 0, 0, 0));
            WriteTake(live, false, fromEarlierLaunch: false);
            Assert.Equal(2, service.Scan());

            RecoverableClip first = service.Found[0];
            Assert.True(service.Discard(first, out _));
            Assert.False(File.Exists(first.PartPath) || File.Exists(first.ManifestPath));
            Assert.Equal(1, service.DiscardAll());

            Assert.Equal(new[] { live + ".mp4.part", live + ".mp4.part.json" },
                Directory.GetFiles(_storage.WorkingDirectory).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal));
            Assert.Equal(0, service.Scan());
        }
    }
}
