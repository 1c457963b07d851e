using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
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
        private readonly string _root = Path.Combine(Path.GetTempPath(), "cc-quest-" + Guid.NewGuid().ToString("N"));

        public QuestTests()
        {
            Directory.CreateDirectory(_root);
        }

        public void Dispose()
        {
            Directory.Delete(_root, true);
        }

        private static void SetStorageRoot(string root) =>
            typeof(AndroidStorage).GetField("ExternalStorageRoot", BindingFlags.NonPublic | BindingFlags.Static)!
                .SetValue(null, root);

        /// <summary>Samples of the stand-in muxer's file per track (isAudio, bytes inflated as the encoder stand-in deflates them), and its trailer's sample count.</summary>
        private static (List<(bool Audio, long Pts, byte[] Data)> Samples, int TrailerCount) ReadContainer(string path)
        {
            using var reader = new BinaryReader(File.OpenRead(path));
            Assert.Equal("CCMX", Encoding.ASCII.GetString(reader.ReadBytes(4)));
            reader.ReadBytes(12); // width, height, frame rate
            var trackIsAudio = new bool[reader.ReadInt32()];
            for (int t = 0; t < trackIsAudio.Length; t++) trackIsAudio[t] = reader.ReadInt32() == 1;
            var samples = new List<(bool, long, byte[])>();
            while (Encoding.ASCII.GetString(reader.ReadBytes(7)) != "CCMXEND")
            {
                reader.BaseStream.Position -= 7;
                int track = reader.ReadInt32();
                long pts = reader.ReadInt64();
                reader.ReadInt32(); // flags
                using var inflated = new MemoryStream();
                new ZLibStream(new MemoryStream(reader.ReadBytes(reader.ReadInt32())), CompressionMode.Decompress).CopyTo(inflated);
                samples.Add((trackIsAudio[track], pts, inflated.ToArray()));
            }
            reader.ReadInt64(); // duration
            return (samples, reader.ReadInt32());
        }

        [Fact]
        public void RecorderWritesEveryFrameAndAudioBlockIntoAFinishedFileAndReleasesItsReferences()
        {
            var profile = new VideoProfile(128, 96, 30, VideoProfile.RecommendedBitrate(128, 96, 30, QualityPreset.Balanced), 60f);
            string path = Path.Combine(_root, "take.mp4.part");
            int referencesBefore = JavaWorld.LiveReferences;
            var recorder = new AndroidClipRecorder();
            Assert.True(recorder.Initialise(profile, true, path, out string? error), error);

            // Sized as ClipRecordingSession sizes its YUV buffers.
            int frameBytes = ColorConverter.RequiredStridedBytes(recorder.Stride, recorder.SliceHeight);
            var random = new Random(3);
            byte[][] frames = Enumerable.Range(0, 4).Select(_ => { var f = new byte[frameBytes]; random.NextBytes(f); return f; }).ToArray();
            byte[][] blocks = Enumerable.Range(0, 3).Select(_ => { var b = new byte[4096]; random.NextBytes(b); return b; }).ToArray();

            // Submits and drains run on a worker thread that attaches first, as the session's encoder
            // thread does; with no Java VM here the attach leaves it on Unity's AndroidJNI.
            Type rawJni = typeof(AndroidStorage).Assembly.GetType("BonelabCinematicCamera.Quest.RawJni")!;
            Task.Run(() =>
            {
                rawJni.GetMethod("AttachCurrentThread")!.Invoke(null, null);
                for (int i = 0; i < frames.Length; i++)
                {
                    Assert.True(recorder.SubmitVideoFrame(frames[i], frameBytes, i * 33_333L));
                    if (i < blocks.Length) Assert.True(recorder.SubmitAudio(blocks[i], blocks[i].Length, i * 21_333L));
                    recorder.DrainOutputs(false);
                }
                recorder.SignalEndOfInput();
                DateTime deadline = DateTime.UtcNow.AddSeconds(4);
                while (!recorder.IsDrained && DateTime.UtcNow < deadline) recorder.DrainOutputs(true);
                rawJni.GetMethod("DetachCurrentThread")!.Invoke(null, null);
            }).Wait();

            Assert.True(recorder.IsDrained);
            Assert.Equal("safe-bulk-video/java-array-audio", recorder.InputPathDescription);
            Assert.True(recorder.FinaliseContainer(out error), error);
            recorder.Dispose();

            var (samples, trailerCount) = ReadContainer(path);
            Assert.Equal(frames, samples.Where(s => !s.Audio).Select(s => s.Data));
            Assert.Equal(new[] { 0L, 33_333L, 66_666L, 99_999L }, samples.Where(s => !s.Audio).Select(s => s.Pts));
            Assert.Equal(blocks, samples.Where(s => s.Audio).Select(s => s.Data));
            Assert.Equal(samples.Count, trailerCount);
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
            Assert.False(File.Exists(path));
            recorder.Dispose();
            Assert.Equal(referencesBefore, JavaWorld.LiveReferences);
        }

        [Fact]
        public void StorageAvoidsNamesInUsePublishesOnlyRealFilesAndFallsBackWhenSharedStorageRefusesWrites()
        {
            SetStorageRoot(_root);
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
            Assert.Equal(working + ".json", storage.BuildManifestPath(firstName));
            File.WriteAllBytes(working, Array.Empty<byte>());
            Assert.NotEqual(first, storage.BuildOutputPath(when, out _));

            Assert.False(storage.Publish(working, first, out string emptyError));
            Assert.NotNull(emptyError);
            File.WriteAllBytes(working, new byte[] { 1, 2, 3 });
            File.WriteAllText(first, "older");
            Assert.True(storage.Publish(working, first, out _));
            Assert.Equal(new byte[] { 1, 2, 3 }, File.ReadAllBytes(first));
            Assert.False(File.Exists(working));

            // A root that is a file cannot hold a directory: clips go to the app's own folder.
            string blocked = Path.Combine(_root, "blocked");
            File.WriteAllText(blocked, "");
            SetStorageRoot(blocked);
            var fallback = new AndroidStorage();
            Assert.True(fallback.Initialise());
            Assert.False(fallback.UsingSharedMedia);
            Assert.Equal(Path.Combine(_root, "persistent", "CinematicCamera", "Recordings"), fallback.OutputDirectory);
        }

        [Fact]
        public void MediaIndexRegistersPhotosByTheirTypeAndDefaultsToVideoWithoutLeaking()
        {
            var index = new AndroidMediaIndex();
            Assert.True(index.Initialise(), index.Unavailable);
            int referencesBefore = JavaWorld.LiveReferences;
            string photo = Path.Combine(_root, "shot.jpg"), clip = Path.Combine(_root, "clip.mp4");

            Assert.True(index.Register(photo, "image/jpeg", out string? error), error);
            Assert.True(index.Register(clip, "", out error), error);

            Assert.Contains(new JavaWorld.MediaScan(photo, "image/jpeg"), JavaWorld.MediaScans);
            Assert.Contains(new JavaWorld.MediaScan(clip, "video/mp4"), JavaWorld.MediaScans);
            Assert.Equal(referencesBefore, JavaWorld.LiveReferences);
            index.Dispose();
        }

        [Fact]
        public void HeadsetIsIdentifiedByProductCodenameWhenDeviceIsBlank()
        {
            Type identity = typeof(AndroidStorage).Assembly.GetType("BonelabCinematicCamera.Quest.HeadsetIdentity")!;
            FieldInfo resolved = identity.GetField("_resolved", BindingFlags.NonPublic | BindingFlags.Static)!;
            try
            {
                // Detection caches once per process, so the cache is cleared around this case.
                resolved.SetValue(null, false);
                JavaWorld.SetBuildField("MODEL", "Oculus Headset");
                JavaWorld.SetBuildField("DEVICE", "");
                JavaWorld.SetBuildField("PRODUCT", "hollywood");
                Assert.Equal(HeadsetModel.Quest2, identity.GetMethod("Detect")!.Invoke(null, null));
            }
            finally
            {
                JavaWorld.SetBuildField("MODEL", "Quest 3");
                JavaWorld.SetBuildField("DEVICE", "eureka");
                JavaWorld.SetBuildField("PRODUCT", "eureka");
                resolved.SetValue(null, false);
            }
        }
    }
}
