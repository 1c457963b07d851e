/*
 * These tests prepare the output folder before or during a run and then drive the host's menus and
 * controls. Clip builds a small container image, and LeaveTake writes a .part file and its JSON
 * journal the way an interrupted take leaves them. The journal's write time tells an earlier
 * launch's leftovers apart from a take this launch is still writing. Elements walks the BoneMenu
 * page tree from Page.Root, so Row and RecoveryRows can read menu text by prefix or by page. Tap
 * presses a right-controller button and waits 60 frames so the once-a-second menu refresh shows
 * the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BoneLib.BoneMenu;
using BonelabCinematicCamera.Example;
using BonelabCinematicCamera.Recording;
using BonelabCinematicCamera.Recording.Recovery;
using Xunit;

namespace BonelabCinematicCamera.Tests
{
    /// <summary>Crash recovery, the video gallery, a level change and shutdown, driven through the host.</summary>
    public class JobsRecoveryGalleryTests
    {
        /// <summary>
        /// Passed as the settings list to each HostRun.
        /// </summary>
        private static readonly string[] Small = { "Resolution = 1", "FrameRate = 2" };

        /// <summary>A clip in the container the muxer stand-in writes; only a finished one has its trailer.</summary>
        private static byte[] Clip(double seconds, bool finished = true)
        {
            // Layout: the "CCMX" tag, then width 640, height 360, 30f and the ints 1 and 0. An
            // unfinished clip stops here at 6 x 4 = 24 bytes, which is the "24 B" shown on
            // recovery rows.
            var bytes = new MemoryStream();
            using var w = new BinaryWriter(bytes);
            w.Write(Encoding.ASCII.GetBytes("CCMX")); w.Write(640); w.Write(360); w.Write(30f); w.Write(1); w.Write(0);
            // The trailer adds 7 + 8 + 4 bytes, with the duration stored in microseconds: Clip(2)
            // stores 2,000,000.
            if (finished) { w.Write(Encoding.ASCII.GetBytes("CCMXEND")); w.Write((long) (seconds * 1e6)); w.Write(0); }
            w.Flush();
            return bytes.ToArray();
        }

        /// <summary>A take's .part and journal as ClipRecordingSession leaves them, written an hour ago by an earlier launch or now by this one.</summary>
        private static void LeaveTake(ExampleHost host, string name, bool finalised, bool earlierLaunch = true)
        {
            // The working file sits under .incomplete with the temp extension, and its journal is
            // the same path plus the manifest extension.
            string part = Path.Combine(host.OutputDirectory, ".incomplete", name + ClipNaming.TempExtension);
            Directory.CreateDirectory(Path.GetDirectoryName(part)!);
            // Only a finalised take gets the trailer, so its bytes equal Clip(2).
            File.WriteAllBytes(part, Clip(2, finalised));
            // State is Saving for a finalised take and Recording otherwise; DurationMilliseconds
            // 2000 is what the row shows as 00:02.
            File.WriteAllText(part + ClipNaming.ManifestExtension, new RecoveryManifest
            {
                DisplayName = name, TempFilePath = part, StartedLocal = DateTime.Now, Width = 640, Height = 360,
                FrameRate = 30, AudioMode = "None", DurationMilliseconds = 2000, MuxerFinalised = finalised,
                State = (finalised ? RecordingState.Saving : RecordingState.Recording).ToString()
            }.ToJson());
            // Both files are dated an hour back for an earlier launch, or now for a take of this
            // launch.
            foreach (string file in new[] { part, part + ClipNaming.ManifestExtension })
                File.SetLastWriteTimeUtc(file, earlierLaunch ? DateTime.UtcNow.AddHours(-1) : DateTime.UtcNow);
        }

        /// <summary>
        /// Depth first: each element is yielded before the page it links to. The seen set stops a
        /// page reached through several links, or through a loop, from being walked twice.
        /// </summary>
        private static IEnumerable<Element> Elements(Page page, HashSet<Page> seen)
        {
            foreach (Element element in page.Elements)
            {
                yield return element;
                if (element is PageLinkElement link && seen.Add(link.LinkedPage))
                    foreach (Element below in Elements(link.LinkedPage, seen)) yield return below;
            }
        }

        /// <summary>The menu row whose text starts so.</summary>
        private static string Row(string start) =>
            Elements(Page.Root, new HashSet<Page>()).First(e => e.ElementName.StartsWith(start, StringComparison.Ordinal)).ElementName;

        /// <summary>
        /// Lists only the direct rows of the page linked from "Recover Interrupted Clips".
        /// </summary>
        private static string[] RecoveryRows() =>
            Elements(Page.Root, new HashSet<Page>()).OfType<PageLinkElement>()
                .First(l => l.ElementName == "Recover Interrupted Clips").LinkedPage.Elements.Select(e => e.ElementName).ToArray();

        /// <summary>A press of a button of the right controller, then a second, so the menu (refreshed each second) shows its result.</summary>
        private static void Tap(HostRun run, string button) =>
            run.Run("button right " + button + " down", "frames 2", "button right " + button + " up", "frames 60");

        /// <summary>Where the gallery's player is in its clip.</summary>
        private static double ClipTime() => UnityEngine.Object.FindObjectsOfType<UnityEngine.Video.VideoPlayer>().Single().time;

        /// <summary>
        /// Returns file names only, sorted by ordinal; a missing folder gives an empty array.
        /// </summary>
        private static string[] Files(string dir) =>
            Directory.Exists(dir) ? Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray()! : new string[0];

        [Fact]
        public void LeftoverTakesAreRecoveredAtStartAndFromTheMenu()
        {
            // Each take gets its own minute, so every display name is distinct.
            string Name(int minute) => ClipNaming.BuildDisplayName(new DateTime(2025, 1, 2, 3, minute, 0));
            // The callback leaves two takes before the host starts, so the startup scan sees them.
            using var run = new HostRun(host => { LeaveTake(host, Name(1), true); LeaveTake(host, Name(2), false); }, Small);
            string output = run.Host.OutputDirectory, incomplete = Path.Combine(output, ".incomplete");

            // The start publishes the finished take; the page shows only what is left.
            Assert.Contains("Auto-saved crashed clip to MP4: " + Path.Combine(output, Name(1) + ".mp4"), run.Log);
            // The published clip is byte for byte the finished .part file.
            Assert.Equal(Clip(2), File.ReadAllBytes(Path.Combine(output, Name(1) + ".mp4")));
            Assert.True(HostRun.Registered(Path.Combine(output, Name(1) + ".mp4"), "video/mp4"));
            // The unfinished take is listed as unusable, with its journal duration and its 24-byte
            // size.
            Assert.Equal(new[] { "Rescan", "Unusable " + Name(2) + " (00:02, 24 B) unfinished", "Discard All" }, RecoveryRows());

            // Takes found by a rescan: one recovered from its row, one whose file the user deleted by hand.
            LeaveTake(run.Host, Name(3), true);
            LeaveTake(run.Host, Name(4), true);
            LeaveTake(run.Host, Name(5), false);
            run.Run("press Recover Interrupted Clips/Rescan");
            // The six rows are Rescan, the older unfinished take, the three new takes and Discard
            // All.
            Assert.Equal(6, RecoveryRows().Length);
            run.Run("press Recover Interrupted Clips/Recover " + Name(3));
            Assert.Contains("Recovered " + Path.Combine(output, Name(3) + ".mp4"), run.Log);
            // Deleting the .part file leaves only the journal, so recovering that take publishes
            // nothing.
            File.Delete(Path.Combine(incomplete, Name(4) + ClipNaming.TempExtension));
            run.Run("press Recover Interrupted Clips/Recover " + Name(4));
            Assert.False(File.Exists(Path.Combine(output, Name(4) + ".mp4")));

            // A take this launch is still writing is neither listed by the rescan each row action ends in, nor discarded.
            LeaveTake(run.Host, Name(6), false, earlierLaunch: false);
            // After the discard, the rows show only Name(5): Name(3) was recovered, Name(4)'s row
            // is gone, and the just-written Name(6) is not listed.
            run.Run("press Recover Interrupted Clips/Unusable " + Name(2));
            Assert.Contains("Discarded " + Name(2) + ".", run.Log);
            Assert.Equal(new[] { "Rescan", "Unusable " + Name(5) + " (00:02, 24 B) unfinished", "Discard All" }, RecoveryRows());
            run.Run("press Recover Interrupted Clips/Discard All");
            // Discard All removes only Name(5); Name(6) belongs to this launch and is kept.
            Assert.Contains("Discarded 1 leftover clip(s).", run.Log);
            Assert.Equal(new[] { "No interrupted clips found" }, RecoveryRows());
            // Both of Name(6)'s files are untouched.
            Assert.Equal(new[] { Name(6) + ClipNaming.TempExtension, Name(6) + ClipNaming.TempExtension + ClipNaming.ManifestExtension }, Files(incomplete));
            // The output folder holds only the two clips recovered as MP4.
            Assert.Equal(new[] { Name(1) + ".mp4", Name(3) + ".mp4" }, Files(output));
        }

        [Fact]
        public void GalleryBrowsesPlaysStarsFreezesPausesForATakeAndIsRemoved()
        {
            using var run = new HostRun(Small);
            string output = run.Host.OutputDirectory;
            Directory.CreateDirectory(output);
            File.WriteAllBytes(Path.Combine(output, "a.mp4"), Clip(30));
            // a.mp4 is five minutes older than b.mp4, so the two modification times do not tie.
            File.SetLastWriteTimeUtc(Path.Combine(output, "a.mp4"), DateTime.UtcNow.AddMinutes(-5));
            File.WriteAllBytes(Path.Combine(output, "b.mp4"), Clip(2));

            // Gallery commands before the gallery is spawned only log a refusal, and a second
            // spawn is refused too.
            run.Run("press Video Gallery/Play Selected Video");
            Assert.Contains("Spawn the video gallery first.", run.Log);
            run.Run("press Spawn Video Gallery", "frames 5", "press Spawn Video Gallery");
            Assert.Contains("The video gallery is already spawned.", run.Log);
            Assert.Equal("Gallery: Browser (2 clips)", Row("Gallery: "));

            // Grabbing the board opens it, and jumping stays off while it is open until the
            // gallery is removed.
            run.Run("grab right CinematicVideoGallery", "frames 30");
            Assert.Contains("Gallery opened (2 videos).", run.Log);
            Assert.False(run.Host.Rig.remapHeptaRig.jumpEnabled);
            Tap(run, "a");
            Assert.Contains("Selected: a", run.Log);
            // Previous Video from a selects b, and Star marks b.
            run.Run("press Video Gallery/Previous Video", "press Favourites/Star");
            Assert.Contains("Starred: b", run.Log);
            // The favourites filter narrows the count to the one starred clip, and turning it off
            // restores both.
            run.Run("set Favourites/Show Favourites Only on");
            Assert.Equal("Gallery: Browser (1 clips)", Row("Gallery: "));
            run.Run("set Favourites/Show Favourites Only off");
            Assert.Equal("Gallery: Browser (2 clips)", Row("Gallery: "));

            // Each trigger tap toggles playback: play, pause, then play again.
            Tap(run, "trigger");
            Assert.Contains("Gallery media ready: 640x360", run.Log);
            Assert.Equal("Gallery: Playing", Row("Gallery: "));
            Tap(run, "trigger");
            Assert.Equal("Gallery: Paused", Row("Gallery: "));
            Tap(run, "trigger");
            run.Run("press Video Gallery/Next Video", "frames 60");
            Assert.Contains("Starting playback: 'a'", run.Log);
            Assert.Equal("Pause Gallery Video", Row("Pause Gallery Video"));

            // A take pauses the clip where it is and refuses to play it; the clip goes on from there once the take is saved.
            run.Run("press Spawn Camera", "frames 30");
            // The playback time just before the take starts.
            double before = ClipTime();
            run.Run("press Cinematic Camera/Start Recording", "frames 70");
            Assert.Equal("Play Selected Video", Row("Play Selected Video"));
            double paused = ClipTime();
            // The clip stopped within 0.1 s of where it was when recording began.
            Assert.InRange(paused, before, before + 0.1);
            Tap(run, "trigger");
            Assert.Contains("Cannot play video while recording.", run.Log);
            run.Run("press Cinematic Camera/Stop and Save");
            // Waits for the save message, because playback resumes only after the take is saved.
            run.Until(() => run.Log.Contains("Saved " + output));
            run.Run("frames 70");
            Assert.Equal("Gallery: Playing", Row("Gallery: "));
            // Seventy frames after the save, the clip must have gone on from the paused point by
            // 0.5 to 2 seconds.
            Assert.InRange(ClipTime(), paused + 0.5, paused + 2);

            // The B button freezes the board in the air.
            Tap(run, "b");
            Assert.Contains("Gallery frozen in air.", run.Log);
            run.Run("press Freeze / Unfreeze Board");
            Assert.Contains("Gallery unfrozen.", run.Log);
            run.Run("set Video Gallery/Private (Hide Videos) on");
            Assert.Contains("Gallery is now private: videos hidden from others in server.", run.Log);

            run.Run("press Remove Video Gallery");
            Assert.Contains("Video gallery removed.", run.Log);
            // Removal resets the menu row and turns jumping back on; a second removal only logs a
            // refusal.
            Assert.Equal("Gallery: Not spawned", Row("Gallery: "));
            Assert.True(run.Host.Rig.remapHeptaRig.jumpEnabled);
            run.Run("press Remove Video Gallery");
            Assert.Contains("The video gallery is not spawned.", run.Log);
            Assert.Contains("nothing to grab", run.Run("grab left CinematicVideoGallery"));
        }

        [Fact]
        public void LevelChangeSavesTheTakeRemovesCamerasAndGalleryAndCancelsACountdown()
        {
            using var run = new HostRun(Small);
            string output = run.Host.OutputDirectory;
            // The level command comes while the take is recording, with a camera and the gallery
            // both spawned.
            run.Run("press Spawn Camera", "press Spawn Video Gallery", "frames 30",
                "press Cinematic Camera/Start Recording", "frames 60", "level Other");
            Assert.Contains("Stopping the recording: The level changed", run.Log);
            // Files lists only the top level, so this is the one published clip.
            string saved = Assert.Single(Files(output));
            Assert.Contains("Saved " + Path.Combine(output, saved), run.Log);
            Assert.Empty(Files(Path.Combine(output, ".incomplete")));
            Assert.StartsWith("Status: Saved " + Path.GetFileNameWithoutExtension(saved) + " (", Row("Status: "));
            // The level change removed every camera.
            Assert.EndsWith("| Cameras: 0/3", Row("Status: "));
            Assert.Equal("Gallery: Not spawned", Row("Gallery: "));
            run.Run("press Remove Video Gallery");
            Assert.Contains("The video gallery is not spawned.", run.Log);

            // Changing level during a countdown throws the prepared take away.
            run.Run("set Record/Countdown Timer ThreeSeconds", "press Spawn Camera", "frames 30",
                "press Cinematic Camera/Start Recording", "frames 30", "level Third");
            Assert.Contains("Recording cancelled.", Row("Status: "));
            // No second clip was written.
            Assert.Equal(new[] { saved }, Files(output));
            Assert.DoesNotContain("did not finish", run.Log);
        }

        [Fact]
        public void QuitDuringATakeSavesItAndReleasesEverything()
        {
            using var run = new HostRun(Small);
            string output = run.Host.OutputDirectory;
            run.Run("press Spawn Camera", "press Spawn Video Gallery", "frames 30");
            // Carriage returns are stripped so the comparison does not depend on platform line
            // endings.
            Assert.Equal("right hand holds CinematicVideoGallery\nleft hand holds CinematicCamera_1\n",
                run.Run("grab right CinematicVideoGallery", "grab left CinematicCamera_1").Replace("\r", ""));
            run.Run("press Cinematic Camera/Start Recording", "frames 60", "quit");
            // The loader also deinitialises after quitting; the mod shuts down once.
            run.Host.Mod.OnDeinitializeMelon();

            // The take running at quit was saved, and no working file was left behind.
            string saved = Assert.Single(Files(output));
            Assert.Contains("Stopping the recording: The mod is shutting down", run.Log);
            Assert.Contains("Saved " + Path.Combine(output, saved), run.Log);
            Assert.Empty(Files(Path.Combine(output, ".incomplete")));
            Assert.Single(run.Log.Split('\n'), line => line.Contains("Cinematic Camera unloaded."));
            Assert.DoesNotContain("[ERROR]", run.Log);
            // Shutdown removed the mod's menu, its camera and its gallery, and turned jumping back
            // on.
            Assert.DoesNotContain("Cinematic Camera", run.Run("menu"));
            Assert.StartsWith("nothing to grab", run.Run("grab left CinematicCamera_1"));
            Assert.StartsWith("nothing to grab", run.Run("grab right CinematicVideoGallery"));
            Assert.True(run.Host.Rig.remapHeptaRig.jumpEnabled);
        }
    }
}
