/*
 * Each test builds its own HostRun and drives the example host with scripted commands such as
 * presses, frame counts, button events and grabs. It then checks three things: the host log, the
 * menu text, and the files that appear in the host's output directory. WaitForFiles is the sync
 * point between a stop command and the clip written after it. Two tests reach private fields by
 * reflection, one to move the recording clock and one to read the lens field of view, so renaming
 * those fields breaks them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using BonelabCinematicCamera.Camera;
using BonelabCinematicCamera.Recording;
using UnityEngine;
using Xunit;

namespace BonelabCinematicCamera.Tests
{
    /// <summary>Takes, looks, multi-cam, photos and the Auto Director, driven through the example host.</summary>
    public class JobsRecordingTests
    {
        /// <summary>
        /// The pattern is anchored only at the start so each use can append its own suffix and
        /// extension; the optional digits group lets a numbered variant of the name still match.
        /// </summary>
        private const string Name = @"^BONELAB_Camera_\d{4}-\d\d-\d\d_\d\d-\d\d-\d\d(_\d+)?";
        /// <summary>
        /// A menu path command used as the last step of most takes.
        /// </summary>
        private const string Stop = "press Cinematic Camera/Stop and Save";

        /// <summary>Settings for small, cheap takes: 360p at 30 fps.</summary>
        private static string[] Small(params string[] more) => new[] { "Resolution = 1", "FrameRate = 2" }.Concat(more).ToArray();

        /// <summary>
        /// Waits until at least count files exist, then asserts exactly count, so a stray extra
        /// file fails the test. Only the top level is listed, so work files kept under .incomplete
        /// are never counted.
        /// </summary>
        private static string[] WaitForFiles(HostRun run, int count, string pattern = "*.mp4")
        {
            // The ordinal sort keeps the order stable between calls, so callers can index into the
            // result or compare it with Except.
            string[] Files() => Directory.GetFiles(run.Host.OutputDirectory, pattern).OrderBy(f => f, StringComparer.Ordinal).ToArray();
            run.Until(() => Files().Length >= count);
            Assert.Equal(count, Files().Length);
            return Files();
        }

        /// <summary>
        /// Audio samples are dropped so that frame comparisons and emptiness checks see video data
        /// only.
        /// </summary>
        private static List<byte[]> VideoSamples(string path) =>
            HostRun.ReadClip(path).Samples.Where(s => !s.Audio).Select(s => s.Data).ToList();

        /// <summary>
        /// Reaches the service's private _registry; with one camera spawned, index 0 is that
        /// camera.
        /// </summary>
        private static CinematicCameraInstance FirstCamera(HostRun run) => ((CameraRegistry)HostRun.Field(run.Service, "_registry")).Cameras[0];

        [Fact]
        public void MenuTakeCountsDownThenSavesANamedClipRegisteredWithTheMediaIndex()
        {
            // Before any camera exists, Start Recording must only log a refusal and leave no take
            // behind.
            using var run = new HostRun(Small("Countdown = 1"));
            run.Run("press Start Recording");
            Assert.Contains("Spawn a camera first.", run.Log);

            // Sixty frames after the press the take is still counting down; the 150 frames that
            // follow take it past the countdown into recording.
            run.Run("press Spawn Camera", "frames 5", "press Start Recording", "frames 60");
            Assert.Contains("Status: Recording in 3...", run.Run("menu"));
            run.Run("frames 150");
            Assert.Contains("Status: Recording. |", run.Run("menu"));

            run.Run(Stop);
            string clip = WaitForFiles(run, 1)[0];
            Assert.Matches(Name + @"\.mp4$", Path.GetFileName(clip));
            Assert.True(HostRun.Registered(clip, "video/mp4"));
            Assert.NotEmpty(VideoSamples(clip));
            // After a save the .incomplete folder must be empty: the working file and its journal
            // are gone once the clip is published.
            Assert.Empty(Directory.GetFiles(Path.Combine(run.Host.OutputDirectory, ".incomplete")));
        }

        [Fact]
        public void TriggerOnAHeldCameraAndTheThumbstickChordRecordAndEmergencyStopSaves()
        {
            using var run = new HostRun(Small());
            // The first trigger tap on the held camera starts a take and the second tap stops it,
            // which yields one file.
            run.Run("press Spawn Camera", "frames 5", "grab right nearest", "frames 40",
                "button right trigger down", "frames 2", "button right trigger up", "frames 30",
                "button right trigger down", "frames 2", "button right trigger up");
            WaitForFiles(run, 1);

            // Releasing the camera and pressing both sticks together starts a second take; the
            // menu's emergency stop then saves it, so two clips are expected.
            run.Run("release right", "frames 10", "button left stick down", "button right stick down", "frames 2",
                "button left stick up", "button right stick up", "frames 30", "press Record/Emergency Stop and Save");
            Assert.All(WaitForFiles(run, 2), clip => Assert.True(HostRun.Registered(clip, "video/mp4")));
            Assert.Contains("Emergency stop: Emergency stop from the menu", run.Log);
        }

        [Fact]
        public void TakeStopsAndSavesAtTheClipDurationLimit()
        {
            // These settings keep the take simple enough that pushing the clock a minute ahead
            // passes the duration limit.
            using var run = new HostRun(Small("ClipLimit = 0", "AudioMode = 0"));
            run.Run("press Spawn Camera", "frames 5", "press Start Recording", "frames 10");

            // The clip clock reads the wall clock: its origin goes a minute back, as if the take had run that long.
            var clock = ((ClipRecordingSession)HostRun.Field(HostRun.Field(run.Service, "_recorder"), "_session")).Clock;
            // The private field name is hard-coded, so a rename in RecordingClock breaks this
            // lookup.
            FieldInfo origin = typeof(RecordingClock).GetField("_originMicros", BindingFlags.NonPublic | BindingFlags.Instance)!;
            // Subtracting 60,000,000 microseconds (60 s) from the stored origin makes the elapsed
            // time read one minute longer at the next check.
            origin.SetValue(clock, (long)origin.GetValue(clock)! - 60_000_000L);
            // One more frame gives the recorder a tick in which to notice the limit and stop.
            run.Run("frames 1");

            Assert.Contains("Stopping the recording: Reached the maximum clip duration", run.Log);
            Assert.True(HostRun.Registered(WaitForFiles(run, 1)[0], "video/mp4"));
        }

        [Fact]
        public void StoragePreflightRefusesATakeWhenSpaceIsShort()
        {
            // 100L << 20 is 104,857,600 bytes, which the log prints as 100.0 MB. This static value
            // is shared by every host, so the finally block below clears it.
            JavaWorld.UsableSpace = 100L << 20;
            try
            {
                using var run = new HostRun(Small());
                run.Run("press Spawn Camera", "frames 5", "press Start Recording", "frames 5");
                Assert.Contains("Not enough storage. 100.0 MB free is under the minimum for a 30 second clip.", run.Log);
                // The menu shows the start row again, so no take was left running.
                Assert.Contains("Start Recording ()", run.Run("menu"));
                // All subdirectories are searched, so the check also proves the refusal happens
                // before any working file is created.
                Assert.Empty(Directory.GetFiles(run.Host.OutputDirectory, "*", SearchOption.AllDirectories));
            }
            finally
            {
                JavaWorld.UsableSpace = null;
            }
        }

        [Fact]
        public void BakedLookAndFisheyeChangeTheRecordedFrames()
        {
            using var run = new HostRun(Small());
            run.Run("press Spawn Camera", "frames 5");
            var takes = new List<string>();
            // Applies the given settings, records 20 frames and stops. The new clip is then found
            // as the only file not already in takes.
            void Take(params string[] changes)
            {
                run.Run(changes.Concat(new[] { "press Start Recording", "frames 20", Stop }).ToArray());
                // takes.Count + 1 is the total expected once this take lands, and Single fails
                // unless exactly one new file appeared.
                takes.Add(WaitForFiles(run, takes.Count + 1).Except(takes).Single());
            }
            Take();
            Take("set Baked Visual Look Vhs1998");
            // The look is turned off first so that the third take differs from the first only by
            // the fisheye.
            Take("set Baked Visual Look None", "set Camera & Media/Fisheye Strength 1");

            // Only the first video frame of each take is compared.
            byte[] clean = VideoSamples(takes[0])[0];
            Assert.NotEqual(clean, VideoSamples(takes[1])[0]);
            // Fisheye: the lens renders the wider field the warp pulls from (62 degrees at strength 1 -> 106) and the
            // clip takes the warp stage's output; over a plain fill only the stage's black clear shows there, as the
            // stand-in's mesh draw paints nothing.
            Assert.Equal(106f, ((UnityEngine.Camera)HostRun.Field(HostRun.Field(FirstCamera(run), "_lens"), "_camera")).fieldOfView, 3);
            Assert.NotEqual(clean, VideoSamples(takes[2])[0]);
        }

        [Fact]
        public void ViewfinderPreviewsTheLookOnlyWhenAskedTo()
        {
            using var run = new HostRun(Small());
            // Thirty frames give the viewfinder time to set up before its texture is inspected.
            run.Run("press Spawn Camera", "frames 30");
            var camera = FirstCamera(run);
            // The preview setting is on by default, but with no look chosen the viewfinder shows the lens picture.
            Assert.IsType<RenderTexture>(HostRun.Field(camera, "_rearScreenTexture"));

            run.Run("set Baked Visual Look Vhs1998");
            // Waits for the viewfinder to switch from the lens RenderTexture to a Texture2D that
            // carries the look.
            run.Until(() => HostRun.Field(camera, "_rearScreenTexture") is Texture2D);
            // The look (scan lines, date stamp, noise) breaks up the plain picture the lens renders.
            byte[] pixels = Assert.IsType<Texture2D>(HostRun.Field(camera, "_rearScreenTexture")).GetRawTextureData();
            // Reads the raw data as 32-bit words, four bytes per pixel, and needs at least one
            // pixel that differs from the first; a uniform picture fails.
            Assert.Contains(Enumerable.Range(0, pixels.Length / 4), p => BitConverter.ToInt32(pixels, p * 4) != BitConverter.ToInt32(pixels, 0));

            // With the preview turned off, the viewfinder goes back to the lens RenderTexture.
            run.Run("set Show Look On Viewfinder Off", "frames 30");
            Assert.IsType<RenderTexture>(HostRun.Field(camera, "_rearScreenTexture"));
        }

        [Fact]
        public void MultiCamTakeRecordsEveryCameraToItsOwnTaggedClip()
        {
            using var run = new HostRun(Small("MultiCamRecording = true"));
            // A single camera has no other angle to record along: its clip carries no camera tag.
            run.Run("press Spawn Camera", "frames 60", "press Start Recording", "frames 20", Stop);
            string lone = WaitForFiles(run, 1)[0];
            // The check runs on the full path; any _Cam tag would sit in the file name.
            Assert.DoesNotMatch(@"_Cam\d", lone);

            // Start Recording is pressed without waiting; the test then blocks on the log line
            // saying the other camera joined.
            run.Run("press Spawn Camera", "frames 5", "press Start Recording");
            run.Until(() => run.Log.Contains("Multi-cam: camera 1 joined the take."));
            run.Run("frames 30", Stop);
            // Three clips in total; removing the earlier single-camera clip leaves the two angle
            // clips.
            string[] angles = WaitForFiles(run, 3).Except(new[] { lone }).ToArray();
            // The tags are sorted, so the file listing order does not matter and each camera must
            // appear exactly once.
            Assert.Equal(new[] { "_Cam1", "_Cam2" }, angles.Select(a => Regex.Match(a, @"_Cam\d").Value).OrderBy(t => t));
            Assert.All(angles, clip =>
            {
                Assert.Matches(Name + @"_Cam\d\.mp4$", Path.GetFileName(clip));
                Assert.True(HostRun.Registered(clip, "video/mp4"));
                Assert.NotEmpty(VideoSamples(clip));
            });
        }

        [Fact]
        public void PhotosFromTheMenuAndTheChordAreRegisteredJpegsOfThePhotoHeight()
        {
            // The expected 640 x 360 photo is consistent with 360 x 16 / 9 = 640.
            using var run = new HostRun(Small("PhotoHeight = 360"));
            run.Run("press Take Photo");
            Assert.Contains("Spawn a camera first.", run.Log);

            run.Run("press Spawn Camera", "frames 5", "press Take Photo");
            WaitForFiles(run, 1, "*.jpg");
            // Pressing A and the trigger together on the left controller takes the second photo.
            run.Run("frames 40", "button left a down", "button left trigger down", "frames 2", "button left a up", "button left trigger up");
            Assert.All(WaitForFiles(run, 2, "*.jpg"), photo =>
            {
                // The pattern contains one "Camera_", so Replace turns it into the photo prefix.
                Assert.Matches(Name.Replace("Camera_", "Camera_Photo_") + @"\.jpg$", Path.GetFileName(photo));
                using var file = File.OpenRead(photo);
                // ImageInfo reads only the header, which is enough to check the size.
                var info = StbImageSharp.ImageInfo.FromStream(file)!.Value;
                Assert.Equal((640, 360), (info.Width, info.Height));
                Assert.True(HostRun.Registered(photo, "image/jpeg"));
            });

            // With a camera in the chord's hand, the trigger still held after the photo starts no take.
            run.Run("press Spawn in Left Hand", "frames 40", "button left a down", "button left trigger down", "frames 2",
                "button left a up", "frames 10", "button left trigger up", "frames 5", "press Options/Print Diagnostics to Log");
            // The search starts at the last "Diagnostics:" dump, so older dumps in the log cannot
            // satisfy the check.
            Assert.Contains("\nState: Idle\n", run.Log.Substring(run.Log.LastIndexOf("Diagnostics:", StringComparison.Ordinal)));
            // The chord still produced a third photo even though no take started.
            WaitForFiles(run, 3, "*.jpg");
        }

        [Fact]
        public void AutoDirectorCutsOnJumpAndLandingOnlyWhileRecording()
        {
            // ShowDebugInfo is switched on together with the Auto Director.
            using var run = new HostRun(Small("AutoDirector = true", "ShowDebugInfo = true"));
            void Jump()
            {
                // Moves the rig up to 0.2 and back to 0 in eight one-frame steps, then waits 60
                // frames to settle.
                foreach (string y in new[] { "0.05", "0.1", "0.15", "0.2", "0.15", "0.1", "0.05", "0" })
                    run.Run("move 0 " + y + " 0", "frames 1");
                run.Run("frames 60");
            }
            run.Run("press Spawn Camera", "frames 5");
            Jump();
            // A jump before any take must not cut.
            Assert.DoesNotContain("Auto Director cut", run.Log);

            // Without events a shot lasts over 8 s; the jump and the landing each cut within a second.
            run.Run("press Start Recording", "frames 60");
            Jump();
            // Captures the preset name from each cut log line.
            string[] cuts = Regex.Matches(run.Log, @"Auto Director cut camera 1 to (\w+)\.").Select(m => m.Groups[1].Value).ToArray();
            // Exactly two cuts are expected: one for the jump and one for the landing.
            Assert.Equal(2, cuts.Length);
            run.Run("press Options/Print Diagnostics to Log");
            // Diagnostics must report the preset chosen by the last cut.
            Assert.Contains("preset=" + cuts[1], run.Log);

            // Walking off while the camera is in hand and going on after letting it go is no impact.
            run.Run("grab right nearest", "frames 5");
            // Forty steps of 0.05 carry the rig 2.0 units along x; the camera is released at step
            // 20, halfway.
            for (int step = 1; step <= 40; step++)
            {
                run.Run("move " + step * 0.05f + " 0 0", "frames 1");
                if (step == 20) run.Run("release right");
            }
            // The cut count stays at two after the walk.
            Assert.Equal(2, Regex.Matches(run.Log, "Auto Director cut").Count);
        }
    }
}
