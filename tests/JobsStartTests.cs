using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using BonelabCinematicCamera.Example;
using BonelabCinematicCamera.UI;
using UnityEngine;
using Xunit;

namespace BonelabCinematicCamera.Tests
{
    /// <summary>The start, the settings, the readouts, diagnostics and headset detection, as a user drives the example host.</summary>
    public class JobsStartTests
    {
        static readonly Color32 Red = new Color32(255, 35, 35, 255), White = new Color32(255, 255, 255, 255), Gold = new Color32(255, 215, 55, 255);

        /// <summary>The menu row, as the host prints it, that starts with the text.</summary>
        static string Row(ExampleHost host, string start) =>
            host.Execute("menu").Split('\n').Select(l => l.Trim()).FirstOrDefault(l => l.StartsWith(start, StringComparison.Ordinal));

        /// <summary>
        /// The first candidate whose drawing by the project's own canvas gives exactly the pixels of that colour
        /// the program drew inside the box (canvas pixels, top-left origin); null when none does.
        /// </summary>
        static string Shown(Texture2D shown, Color32 colour, (int L, int T, int R, int B) box, Action<HudCanvas, string> draw, params string[] candidates)
        {
            int[] Pixels(Texture2D texture)
            {
                byte[] p = texture.GetRawTextureData();
                int w = texture.width, h = texture.height;
                return Enumerable.Range(0, w * h).Where(i => i % w >= box.L && i % w < box.R && h - 1 - i / w >= box.T && h - 1 - i / w < box.B // rows stored bottom first
                    && p[i * 4] == colour.r && p[i * 4 + 1] == colour.g && p[i * 4 + 2] == colour.b && p[i * 4 + 3] == colour.a).ToArray();
            }
            int[] drawn = Pixels(shown);
            foreach (string text in candidates)
            {
                using var reference = new HudCanvas(shown.width, shown.height, "reference");
                reference.Clear(new Color32(0, 0, 0, 0));
                draw(reference, text);
                reference.Apply();
                if (drawn.Length > 0 && drawn.SequenceEqual(Pixels(reference.Texture))) return text;
            }
            return null;
        }

        [Fact]
        public void ModStartsWithItsMenuAndLogAndABlockedSettingsFolderFallsBackToTheSharedFile()
        {
            using var run = new HostRun();
            Assert.StartsWith("Status: Ready | Cameras: 0/3", Row(run.Host, "Status:"));
            Assert.Contains("Cinematic Camera v1.15.2 initialised.", run.Log);
            Assert.Contains("Recordings: " + run.Host.OutputDirectory, run.Log);

            // A file where the settings folder should be: the mod starts and keeps its settings in the shared file.
            using var blocked = new HostRun(host =>
            {
                Directory.CreateDirectory(host.UserDataDirectory);
                File.WriteAllText(Path.Combine(host.UserDataDirectory, "CinematicCamera"), "");
            });
            blocked.Run("set Options/Precise Timer on");
            blocked.Restart();
            Assert.Contains("falling back to the shared one", blocked.Log);
            Assert.Contains("Cinematic Camera v1.15.2 initialised.", blocked.Log);
            Assert.Contains("Precise Timer = On", blocked.Run("menu"));
        }

        [Fact]
        public void MenuRowsPersistAcrossARestartAndResetSettingsRestoresDefaultsOnlyWhenConfirmed()
        {
            using var run = new HostRun();
            run.Run("set Record/Countdown Timer ThreeSeconds", "set Camera & Media/Resolution Res360p",
                "set Camera & Media/Field of View 75", "set Options/Precise Timer on", "set Advanced/Maximum Cameras 5");
            Assert.Equal("Quest 3: manual 640x360 @ 60 ()", Row(run.Host, "Quest 3:")); // the headset row follows at once

            run.Restart();
            string[] menus = new[] { "menu", "press Options/Reset Settings", "dialog no", "menu",
                "press Options/Reset Settings", "dialog yes", "menu" }.Select(run.Host.Execute).ToArray();
            foreach (string row in new[] { "Countdown Timer = ThreeSeconds", "Resolution = Res360p", "Field of View = 75", "Precise Timer = On", "Status: Ready | Cameras: 0/5 ()" })
                Assert.Contains(row, menus[0]);
            // Declining keeps the settings; confirming restores the defaults (the status row counts against the limit).
            Assert.Contains("Status: Ready | Cameras: 0/5 ()", menus[3]);
            Assert.Contains("Status: Ready | Cameras: 0/3 ()", menus[6]);

            run.Restart();
            string restored = run.Run("menu");
            foreach (string row in new[] { "Countdown Timer = Off", "Resolution = Res1440x1440", "Field of View = 62", "Precise Timer = Off" })
                Assert.Contains(row, restored);
        }

        [Fact]
        public void MenuBadgeAndRearReadoutShowTheTakesStateAndTime()
        {
            using var run = new HostRun("Resolution = 1", "FrameRate = 2");
            object service = run.Service;
            Texture2D Badge() => ((HudCanvas)HostRun.Field(HostRun.Field(service, "_recordingHud"), "_canvas")).Texture;
            bool BadgeShown() => UnityEngine.Object.FindObjectsOfType<GameObject>().Any(o => o.name == "RecordingHud" && o.GetComponent<MeshRenderer>().enabled);

            // Recording with no camera starts nothing: the status stays ready and no badge shows.
            run.Run("press Cinematic Camera/Start Recording", "frames 5");
            Assert.Equal("Status: Ready | Cameras: 0/3 ()", Row(run.Host, "Status:"));
            Assert.False(BadgeShown());
            Assert.Matches(@"^Storage: [\d.]+ (B|KB|MB|GB) free \(\)$", Row(run.Host, "Storage:"));

            run.Run("press Cinematic Camera/Spawn Camera", "frames 20");
            object camera = ((Camera.CameraRegistry)HostRun.Field(service, "_registry")).Cameras.Single();
            Texture2D Readout() => (Texture2D)((Camera.CameraReadout)HostRun.Field(camera, "_readout")).Texture;
            // The readout's first line: scale height / 64, margin 3 × scale, label after the lamp, clock right-aligned.
            // The badge: label at (40, 25) at 2×, clock right-aligned at 430.
            int h = Readout().height, w = Readout().width, s = h / 64, m = 3 * s;
            var line = (m + 7 * s, 0, w, m + 8 * s);
            var badgeLine = (36, 20, 440, 45);
            Assert.True(BadgeShown());
            Assert.Equal("STAND-BY", Shown(Badge(), Gold, badgeLine, (c, t) => c.DrawText(40, 25, t, Gold, 2), "STAND-BY"));
            Assert.Equal("STANDBY", Shown(Readout(), Gold, line,
                (c, t) => { c.DrawText(m + 8 * s, m, t, Gold, s); c.DrawTextRight(w - m, m, "00:00", Gold, s); }, "STANDBY"));

            // The take's clock is the recorder's own (wall) clock: a second passes while recording.
            var wall = Stopwatch.StartNew();
            run.Run("press Cinematic Camera/Start Recording", "frames 5");
            Thread.Sleep(1100);
            run.Run("frames 20");
            string[] seconds = Enumerable.Range(1, (int)wall.Elapsed.TotalSeconds).Select(n => n.ToString("00")).ToArray();
            Assert.Equal("Status: Recording. | Cameras: 1/3 ()", Row(run.Host, "Status:"));
            Assert.Equal("Stop and Save (REC) ()", Row(run.Host, "Stop and Save"));
            Assert.Equal("REC", Shown(Badge(), Red, badgeLine, (c, t) => c.DrawText(40, 25, t, Red, 2), "REC"));
            Assert.NotNull(Shown(Badge(), White, (0, 0, 440, 64), (c, t) => c.DrawTextRight(430, 25, t, White, 2), seconds.Select(n => "0:" + n).ToArray()));
            Assert.Equal("REC", Shown(Readout(), Red, line, (c, t) => c.DrawText(m + 8 * s, m, t, Red, s), "REC"));
            Assert.NotNull(Shown(Readout(), White, line, (c, t) => c.DrawTextRight(w - m, m, t, White, s), seconds.Select(n => "00:" + n).ToArray()));

            run.Run("press Cinematic Camera/Stop and Save");
            Assert.True(run.Until(() => Row(run.Host, "Status:").StartsWith("Status: Saved", StringComparison.Ordinal)));
            run.Run("frames 20");
            Match saved = Regex.Match(Row(run.Host, "Status:"), @"^Status: Saved (BONELAB_Camera_[\d_-]+) \(00:(\d\d)\) \| Cameras: 1/3 \(\)$");
            Assert.True(saved.Success, Row(run.Host, "Status:"));
            Assert.True(File.Exists(Path.Combine(run.Host.OutputDirectory, saved.Groups[1].Value + ".mp4")));
            Assert.InRange(int.Parse(saved.Groups[2].Value), 1, (int)wall.Elapsed.TotalSeconds);
            Assert.Equal("Start Recording ()", Row(run.Host, "Start Recording"));
            // The readout's bottom line tells the saved length.
            string told = "SAVED 00:" + saved.Groups[2].Value;
            Assert.Equal(told, Shown(Readout(), White, (0, h - m - 7 * s, w, h), (c, t) => c.DrawText(m, h - m - 7 * s, t, White, s), told));
        }

        [Fact]
        public void PrintDiagnosticsAndTheArmedSelfTestReportEvenWhenATakeIsStoppedByHand()
        {
            using var run = new HostRun("DiagnosticSelfTestRuns = 2", "DiagnosticSelfTestSeconds = 3", "Resolution = 1", "FrameRate = 2");
            bool Until(string text) => run.Until(() => run.Log.Contains(text));
            run.Run("press Options/Print Diagnostics to Log");
            Assert.Contains("Diagnostics:\nCinematic Camera 1.15.2\n", run.Log);
            Assert.Contains("\nCameras: 0/3\n", run.Log);
            Assert.Contains("\nState: Idle\nStorage: " + run.Host.OutputDirectory, run.Log);
            Assert.Contains("[SELFTEST] armed: 2 take(s) of 3 s, cameras=3 multi-cam=False", run.Log);

            // The first take is stopped from the menu: the self-test notes it and goes on to the next.
            Assert.True(Until("[SELFTEST] step Recording"));
            run.Run("frames 10", "press Cinematic Camera/Stop and Save");
            Assert.True(Until("[SELFTEST] take 1 saved: " + run.Host.OutputDirectory));
            Assert.Contains("[SELFTEST] take 1 ended early: ", run.Log);

            Assert.True(Until("[SELFTEST] take 2: starting on camera 1 with 2 camera(s)"));
            run.Run("frames 30", "press Options/Print Diagnostics to Log");
            string during = run.Log.Substring(run.Log.LastIndexOf("Diagnostics:", StringComparison.Ordinal));
            foreach (string line in new[] { "\nCameras: 2/3\n", "\nActive camera: id 2 ", "\nState: Recording\n", "\nProfile: 640x360@30 " })
                Assert.Contains(line, during);

            Assert.True(Until("[SELFTEST] complete"));
            Assert.Contains("[SELFTEST] take 2: stopping after 3.0 s", run.Log);
            Assert.Matches(@"\[SELFTEST\] take 2 saved: .*BONELAB_Camera_[\d_-]+\.mp4 status 'Saved ", run.Log);
            Assert.Equal(2, Directory.GetFiles(run.Host.OutputDirectory, "*.mp4").Length);
            // Done: it disarms itself in the settings file, so the next start records nothing.
            Assert.Contains("DiagnosticSelfTestRuns = 0", File.ReadAllText(run.SettingsFile));

            // A take longer than the step timeout runs its full length.
            using var longTake = new HostRun("DiagnosticSelfTestRuns = 1", "DiagnosticSelfTestSeconds = 50", "Resolution = 1", "FrameRate = 2");
            Assert.True(longTake.Until(() => longTake.Log.Contains("[SELFTEST] complete") || longTake.Log.Contains("[SELFTEST] aborted")));
            Assert.Contains("[SELFTEST] take 1: stopping after 50.0 s", longTake.Log);
        }

        [Fact]
        public void AutomaticResolutionAndFrameRateFollowTheDetectedHeadset()
        {
            try
            {
                // Detection runs once a process (one launch of the game), so each start here clears it.
                HostRun.Headset("Quest 3S", "panther");
                using var run = new HostRun("Resolution = 0", "FrameRate = 0");
                Assert.Contains("Headset detected: Quest 3S (model 'Quest 3S', device 'panther'). Automatic settings: Res540p at Fps60.", run.Log);
                Assert.Equal("Quest 3S: auto 960x540 @ 60 ()", Row(run.Host, "Quest 3S:"));

                run.Run("press Cinematic Camera/Spawn Camera", "frames 10", "press Cinematic Camera/Start Recording", "frames 10",
                    "press Cinematic Camera/Stop and Save");
                Assert.True(run.Until(() => Directory.GetFiles(run.Host.OutputDirectory, "*.mp4").Length > 0));
                var clip = HostRun.ReadClip(Directory.GetFiles(run.Host.OutputDirectory, "*.mp4").Single());
                Assert.Equal((960, 540, 60f), (clip.Width, clip.Height, clip.FrameRate));

                // A headset the mod does not know gets the portable defaults; nothing refuses to run.
                HostRun.Headset("Pico 4", "phoenix");
                run.Restart();
                Assert.Contains("unrecognised headset: auto 960x540 @ 30", run.Run("menu"));
            }
            finally
            {
                HostRun.Headset("Quest 3", "eureka");
            }
        }
    }
}
