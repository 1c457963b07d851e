/*
 * These tests run the Android-side classes in the host process and check results through the files
 * written and the live Java reference count in JavaWorld. AndroidClipRecorder is driven from a
 * worker thread through submit, drain, end of input, finalise and dispose, in that order.
 * AndroidStorage is pointed at a temporary root by overwriting a private static field. Each test
 * gets its own temporary folder, which Dispose deletes.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using BonelabCinematicCamera.Core;
using BonelabCinematicCamera.Quest;
using BonelabCinematicCamera.Recording;
using UnityEngine;
using Xunit;

namespace BonelabCinematicCamera.Tests
{
    public sealed class QuestTests : IDisposable
    {
        /// <summary>
        /// xUnit builds a new instance for each test, so every test gets a fresh folder.
        /// </summary>
        private readonly string _root = HostRun.TempFolder("quest");

        public void Dispose()
        {
            // The recursive delete also removes the output and fallback folders the storage test
            // creates.
            Directory.Delete(_root, true);
        }

        /// <summary>
        /// The field is static, so every AndroidStorage created later in the process uses this
        /// root.
        /// </summary>
        private static void SetStorageRoot(string root) =>
            typeof(AndroidStorage).GetField("ExternalStorageRoot", BindingFlags.NonPublic | BindingFlags.Static)!
                .SetValue(null, root);

        [Fact]
        public void RecorderWritesEveryFrameAndAudioBlockIntoAFinishedFileAndReleasesItsReferences()
        {
            var profile = new VideoProfile(128, 96, 30, VideoProfile.RecommendedBitrate(128, 96, 30, QualityPreset.Balanced), 60f);
            string path = Path.Combine(_root, "take.mp4.part");
            // The live reference count is taken first, so any reference the recorder fails to
            // release shows up at the end.
            int referencesBefore = JavaWorld.LiveReferences;
            var recorder = new AndroidClipRecorder();
            Assert.True(recorder.Initialise(profile, true, path, out string? error), error);

            // Sized as ClipRecordingSession sizes its YUV buffers.
            int frameBytes = ColorConverter.RequiredStridedBytes(recorder.Stride, recorder.SliceHeight);
            // A fixed seed keeps the random frame and audio data the same on every run.
            var random = new Random(3);
            byte[][] frames = Enumerable.Range(0, 4).Select(_ => { var f = new byte[frameBytes]; random.NextBytes(f); return f; }).ToArray();
            byte[][] blocks = Enumerable.Range(0, 3).Select(_ => { var b = new byte[4096]; random.NextBytes(b); return b; }).ToArray();

            // Submits and drains run on a worker thread that attaches first, as the session's encoder
            // thread does; with no Java VM here the attach leaves it on Unity's AndroidJNI.
            Type rawJni = typeof(AndroidStorage).Assembly.GetType("BonelabCinematicCamera.Quest.RawJni")!;
            // Wait rethrows failures from the worker, including failed asserts, on the test
            // thread.
            Task.Run(() =>
            {
                rawJni.GetMethod("AttachCurrentThread")!.Invoke(null, null);
                for (int i = 0; i < frames.Length; i++)
                {
                    // Frame times step by 33,333 µs, about 1/30 s, giving 0, 33,333, 66,666 and
                    // 99,999 for the four frames.
                    Assert.True(recorder.SubmitVideoFrame(frames[i], frameBytes, i * 33_333L));
                    // Only the first three iterations also submit an audio block, timed at i x
                    // 21,333 µs.
                    if (i < blocks.Length) Assert.True(recorder.SubmitAudio(blocks[i], blocks[i].Length, i * 21_333L));
                    recorder.DrainOutputs(false);
                }
                recorder.SignalEndOfInput();
                // After end of input, draining with true repeats until the recorder reports that
                // it is drained.
                HostRun.Until(() => recorder.IsDrained, () => recorder.DrainOutputs(true));
                rawJni.GetMethod("DetachCurrentThread")!.Invoke(null, null);
            }).Wait();

            Assert.True(recorder.IsDrained);
            Assert.Equal("safe-bulk-video/java-array-audio", recorder.InputPathDescription);
            // The container is finalised only after everything is drained, and before Dispose.
            Assert.True(recorder.FinaliseContainer(out error), error);
            recorder.Dispose();

            var samples = HostRun.ReadClip(path).Samples;
            // Every video frame and audio block must come back unchanged and in the order
            // submitted.
            Assert.Equal(frames, samples.Where(s => !s.Audio).Select(s => s.Data));
            Assert.Equal(new[] { 0L, 33_333L, 66_666L, 99_999L }, samples.Where(s => !s.Audio).Select(s => s.Pts));
            Assert.Equal(blocks, samples.Where(s => s.Audio).Select(s => s.Data));
            Assert.Equal(referencesBefore, JavaWorld.LiveReferences);
        }

        [Fact]
        public void EncoderThatRefusesTheFormatGivesAnErrorAndOpensNoFile()
        {
            string path = Path.Combine(_root, "refused.mp4.part");
            int referencesBefore = JavaWorld.LiveReferences;
            var recorder = new AndroidClipRecorder();
            // A zero-sized picture is refused by configure() for every colour format offered.
            Assert.False(recorder.Initialise(default(VideoProfile), false, path, out string? error));
            Assert.Contains("No supported H.264 input colour format", error);
            Assert.Contains("CodecException", error);
            Assert.False(recorder.IsRunning);
            // A refused format must not leave a file at the target path.
            Assert.False(File.Exists(path));
            recorder.Dispose();
            Assert.Equal(referencesBefore, JavaWorld.LiveReferences);
        }

        [Fact]
        public void StorageAvoidsNamesInUsePublishesOnlyRealFilesAndFallsBackWhenSharedStorageRefusesWrites()
        {
            SetStorageRoot(_root);
            // persistentDataPath is the base of the fallback folder checked below.
            Application.persistentDataPath = Path.Combine(_root, "persistent");
            var storage = new AndroidStorage();
            Assert.True(storage.Initialise());
            Assert.True(storage.UsingSharedMedia);
            Assert.Equal(Path.Combine(_root, "Movies", "BonelabCinematicCamera"), storage.OutputDirectory);
            Assert.Equal(Path.Combine(storage.OutputDirectory, ".incomplete"), storage.WorkingDirectory);

            // A clip still recording in the same second keeps its name: the next one gets another.
            var when = new DateTime(2025, 3, 4, 5, 6, 7);
            string first = storage.BuildOutputPath(when, out string firstName);
            string working = storage.BuildWorkingPath(firstName);
            // The journal path is the working path plus ".json".
            Assert.Equal(working + ".json", storage.BuildManifestPath(firstName));
            File.WriteAllBytes(working, Array.Empty<byte>());
            // Once a working file exists for the same second, the next output path for that second
            // differs.
            Assert.NotEqual(first, storage.BuildOutputPath(when, out _));

            // An empty working file is refused, with an error message.
            Assert.False(storage.Publish(working, first, out string emptyError));
            Assert.NotNull(emptyError);
            File.WriteAllBytes(working, new byte[] { 1, 2, 3 });
            File.WriteAllText(first, "older");
            // Publishing replaces an existing file at the destination and removes the working
            // file.
            Assert.True(storage.Publish(working, first, out _));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(first));
            Assert.False(File.Exists(working));

            // A root that is a file cannot hold a directory: clips go to the app's own folder.
            string blocked = Path.Combine(_root, "blocked");
            // A file at the root path stops the storage folder from being created, which forces
            // the fallback.
            File.WriteAllText(blocked, "");
            SetStorageRoot(blocked);
            var fallback = new AndroidStorage();
            Assert.True(fallback.Initialise());
            Assert.False(fallback.UsingSharedMedia);
            Assert.Equal(Path.Combine(_root, "persistent", "CinematicCamera", "Recordings"), fallback.OutputDirectory);
        }

        [Fact]
        public void MediaIndexRegistrationReleasesItsJavaReferences()
        {
            var index = new AndroidMediaIndex();
            // Unavailable is used as the failure message if Initialise fails.
            Assert.True(index.Initialise(), index.Unavailable);
            int referencesBefore = JavaWorld.LiveReferences;

            Assert.True(index.Register(Path.Combine(_root, "shot.jpg"), "image/jpeg", out string? error), error);

            Assert.Equal(referencesBefore, JavaWorld.LiveReferences);
            index.Dispose();
        }

        [Fact]
        public void HeadsetIsIdentifiedByProductCodenameWhenDeviceIsBlank()
        {
            // The class is found by name through reflection, and Detect takes no arguments.
            Type identity = typeof(AndroidStorage).Assembly.GetType("BonelabCinematicCamera.Quest.HeadsetIdentity")!;
            try
            {
                // The second value is blank, so Detect must identify the headset from the third
                // value.
                HostRun.Headset("Oculus Headset", "", "hollywood");
                Assert.Equal(HeadsetModel.Quest2, identity.GetMethod("Detect")!.Invoke(null, null));
            }
            finally
            {
                // Restores the headset values used by other tests, even if the assert fails.
                HostRun.Headset("Quest 3", "eureka");
            }
        }
    }
}
