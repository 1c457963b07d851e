using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using BonelabCinematicCamera.Fusion;
using Xunit;

namespace BonelabCinematicCamera.Tests
{
    /// <summary>
    /// Two players over the LabFusion stand-in on 127.0.0.1. The mod's Fusion bridge and the session are
    /// static, so a process is one player: the owner "Alice" is an example host in a process of its own,
    /// the viewer "Player" is the test's HostRun, whose replicas are read.
    /// </summary>
    public sealed class FusionTests
    {
        /// <summary>An example host in its own process, driven through standard input.</summary>
        private sealed class Peer : IDisposable
        {
            private readonly Process _process;
            private readonly StringBuilder _output = new StringBuilder();
            private int _marks;
            private bool _quit;

            public Peer(params string[] settings)
            {
                Data = HostRun.NewData(settings);
                string host = Path.Combine(AppContext.BaseDirectory, "CinematicCamera.Example.dll");
                _process = Process.Start(new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet",
                    new[] { host, "--data", Data, "--name", "Alice", "--speed", "fast" }) { RedirectStandardInput = true, RedirectStandardOutput = true })!;
                _process.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
                _process.BeginOutputReadLine();
            }

            public string Data { get; }
            public string Log => File.ReadAllText(Path.Combine(Data, "UserData", "MelonLoader.log"));
            public string[] Clips => Directory.GetFiles(Path.Combine(Data, "sdcard", "Movies", "BonelabCinematicCamera"), "*.mp4");

            /// <summary>Runs frames until a saved clip is there (bounded): the encoder's worker drains in real time.</summary>
            public string[] SavedClips()
            {
                HostRun.Until(() => Clips.Length > 0, () => Run("frames 10"));
                return Clips;
            }

            /// <summary>Runs the commands; an unknown marker command ends the wait.</summary>
            public string Run(params string[] commands)
            {
                string mark = "unknown command 'mark" + ++_marks + "'";
                foreach (string command in commands) _process.StandardInput.WriteLine(command);
                _process.StandardInput.WriteLine("mark" + _marks);
                string Output() { lock (_output) return _output.ToString(); }
                if (!HostRun.Until(() => Output().Contains(mark), () => { if (_process.HasExited) throw new InvalidOperationException("the peer exited: " + Output()); }))
                    throw new TimeoutException("the peer did not answer: " + Output());
                lock (_output)
                {
                    string text = _output.ToString();
                    _output.Clear();
                    return text;
                }
            }

            public void Quit()
            {
                if (_quit) return;
                _quit = true;
                try { _process.StandardInput.WriteLine("quit"); _process.StandardInput.Close(); } catch (IOException) { }
                if (!_process.WaitForExit(10000)) _process.Kill(true);
            }

            public void Dispose()
            {
                Quit();
                _process.Dispose();
                try { Directory.Delete(Data, true); } catch (IOException) { }
            }
        }

        private static void Frames(Peer owner, HostRun viewer, int count)
        {
            for (int i = 0; i < count; i += 10)
            {
                owner.Run("frames 10");
                viewer.Run("frames 10");
            }
        }

        /// <summary>Both run frames until the condition holds (bounded): messages go between the processes in real time.</summary>
        private static void Until(Peer owner, HostRun viewer, Func<bool> condition) =>
            HostRun.Until(condition, () => Frames(owner, viewer, 10));

        /// <summary>
        /// The owner hosts, the viewer joins; both run until each mod has found LabFusion (it looks every 5 s)
        /// and the viewer sees both players.
        /// </summary>
        private static void Connect(Peer owner, HostRun viewer)
        {
            string port = Regex.Match(owner.Run("fusion host 0"), @"hosting on port (\d+)").Groups[1].Value;
            viewer.Run("fusion join 127.0.0.1:" + port);
            const string ready = "Fusion prop transport ready";
            Until(owner, viewer, () => owner.Log.Contains(ready) && FusionPropNetwork.IsConnected && FusionCompatibility.PlayerCount == 2);
        }

        private static FusionReplicaManager Replicas(HostRun run) => (FusionReplicaManager)HostRun.Field(run.Service, "_fusionReplicas");

        private static void Press(Peer owner, HostRun viewer, string button)
        {
            viewer.Run("button right " + button + " down");
            Frames(owner, viewer, 10);
            viewer.Run("button right " + button + " up");
            Frames(owner, viewer, 50);
        }

        /// <summary>Ends the viewer's session; the shared prop stays in the scene, so the test removes it.</summary>
        private static void Leave(HostRun viewer, FusionPropReplica? replica)
        {
            viewer.Run("fusion leave");
            if (replica != null) UnityEngine.Object.Destroy(replica.Root);
        }

        [Fact]
        public void SharedCameraReplicatesAndTakesTheViewersCommandsUntilLocked()
        {
            using var owner = new Peer("Resolution = 1", "FrameRate = 2");
            using var viewer = new HostRun("GalleryDirectStreamEnabled = false");
            FusionPropReplica? camera = null;
            try
            {
                Connect(owner, viewer);
                // A second press while the shared spawn is under way is refused: one camera reaches the viewer.
                owner.Run("press Cinematic Camera/Spawn Camera", "press Cinematic Camera/Spawn Camera");
                Until(owner, viewer, () => viewer.Log.Contains("Fusion replica ready: Camera 1 owned by 'Alice'."));
                Frames(owner, viewer, 60);
                Assert.Contains("A camera is still being spawned.", owner.Log);
                Assert.Contains("Fusion replica ready: Camera 1 owned by 'Alice'.", viewer.Log);

                viewer.Run("grab right nearest"); // asks the owner for the camera's state
                Frames(owner, viewer, 60);
                Until(owner, viewer, () => Replicas(viewer).Replicas.Any(r => r.LastCameraState != null));
                camera = Assert.Single(Replicas(viewer).Replicas);
                Assert.False(camera.LastCameraState.Recording);
                string firstPreset = camera.LastCameraState.PresetName;

                Press(owner, viewer, "trigger");
                Until(owner, viewer, () => camera.LastCameraState.Recording);
                Assert.Contains("Player toggled recording on camera 1.", owner.Log);
                Assert.True(camera.LastCameraState.Recording);
                Press(owner, viewer, "a"); // refused while recording
                Assert.Equal(firstPreset, camera.LastCameraState.PresetName);
                Press(owner, viewer, "trigger");
                Assert.Single(owner.SavedClips());
                Until(owner, viewer, () => !camera.LastCameraState.Recording);
                Assert.False(camera.LastCameraState.Recording);

                Press(owner, viewer, "a");
                Until(owner, viewer, () => camera.LastCameraState.PresetName != firstPreset);
                Assert.NotEqual(firstPreset, camera.LastCameraState.PresetName);
                Press(owner, viewer, "b"); // the viewer's freeze is reported to the owner, whose state says so
                Until(owner, viewer, () => camera.LastCameraState.Frozen);
                Assert.True(camera.LastCameraState.Frozen);

                owner.Run("set Lock Camera to Owner On");
                Press(owner, viewer, "trigger");
                Until(owner, viewer, () => owner.Log.Contains("Ignored remote camera command"));
                Assert.Contains("Ignored remote camera command 'ToggleRecord' from Player: Camera is locked to owner.", owner.Log);
                Assert.False(camera.LastCameraState.Recording);
            }
            finally
            {
                Leave(viewer, camera);
            }
        }

        [Fact]
        public void SharedGalleryShowsTheOwnersBoardTakesCommandsAndStreamsFramesUntilLockedOrPrivate()
        {
            // No media server (it would advertise this machine's address); the viewer asks for the frame stream instead.
            using var owner = new Peer("Resolution = 1", "FrameRate = 2", "ShowDebugInfo = true", "GalleryDirectStreamEnabled = false");
            using var viewer = new HostRun("GalleryDirectStreamEnabled = false");
            FusionPropReplica? board = null;
            try
            {
                owner.Run("press Cinematic Camera/Spawn Camera", "frames 30", "press Cinematic Camera/Start Recording", "frames 90",
                    "press Cinematic Camera/Stop and Save", "frames 30");
                string clip = Path.GetFileNameWithoutExtension(Assert.Single(owner.SavedClips()));
                Connect(owner, viewer);
                owner.Run("press Video Gallery/Spawn Video Gallery");
                Until(owner, viewer, () => Replicas(viewer).Replicas.Any(r => r.LastGalleryState?.PageItems.Count > 0));
                Assert.Contains("Fusion replica ready: Gallery 1 owned by 'Alice'.", viewer.Log);
                board = Assert.Single(Replicas(viewer).Replicas);
                Assert.Equal(GalleryNetworkMode.Browser, board.LastGalleryState.Mode);
                Assert.Equal(clip, Assert.Single(board.LastGalleryState.PageItems).Title);

                viewer.Run("grab right nearest");
                Press(owner, viewer, "trigger"); // squeezed with the grab: the grab's cooldown drops it
                Assert.DoesNotContain("Starting playback", owner.Log);
                Press(owner, viewer, "trigger");
                Until(owner, viewer, () => board.LastGalleryState.Mode == GalleryNetworkMode.Playing);
                Assert.Contains("Starting playback: '" + clip + "'", owner.Log);
                Assert.Equal(GalleryNetworkMode.Playing, board.LastGalleryState.Mode);
                Until(owner, viewer, () => (int)HostRun.Field(board, "_lastVideoFrameId") > 0);
                Assert.True((int)HostRun.Field(board, "_lastVideoFrameId") > 0); // JPEG frames arrived and were decoded

                owner.Run("set Lock Board to Owner On");
                Press(owner, viewer, "trigger");
                Until(owner, viewer, () => owner.Log.Contains("Ignored remote gallery command"));
                Assert.Contains("Ignored remote gallery command 'TogglePlayback': Gallery is locked or private.", owner.Log);
                Assert.Equal(GalleryNetworkMode.Playing, board.LastGalleryState.Mode);
                owner.Run("set Video Gallery/Private On");
                Until(owner, viewer, () => board.LastGalleryState.TotalClips == 0);
                Assert.Equal(0, board.LastGalleryState.TotalClips);
                Assert.False(viewer.Host.Rig.remapHeptaRig.jumpEnabled);
                viewer.Run("release right", "frames 2"); // the viewer owns no board: jump comes back all the same
                Assert.True(viewer.Host.Rig.remapHeptaRig.jumpEnabled);

                owner.Quit(); // the host leaves with the board out: it is despawned and the session ends
                Assert.DoesNotContain("Error during shutdown", owner.Log);
                viewer.Until(() => Replicas(viewer).Count == 0);
                Assert.Equal(0, Replicas(viewer).Count);
            }
            finally
            {
                Leave(viewer, board);
            }
        }
    }
}
