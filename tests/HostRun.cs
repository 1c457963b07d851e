using System;
using System.IO;
using System.Text;
using BonelabCinematicCamera.Example;

namespace BonelabCinematicCamera.Tests
{
    /// <summary>
    /// The mod started by the example host in a folder of its own, driven by the host's typed commands.
    /// </summary>
    public sealed class HostRun : IDisposable
    {
        public ExampleHost Host { get; }
        public string Data { get; }

        /// <param name="settings">Lines written to CinematicCamera.cfg before the start, e.g. "MaxCameras = 1".</param>
        public HostRun(params string[] settings) : this(null, settings) { }

        /// <param name="beforeStart">Runs before the mod starts, e.g. to leave the files a crashed launch left.</param>
        public HostRun(Action<ExampleHost>? beforeStart, params string[] settings)
        {
            Data = Path.Combine(Path.GetTempPath(), "cc-host-" + Guid.NewGuid().ToString("N"));
            if (settings.Length > 0)
            {
                string dir = Path.Combine(Data, "UserData", "CinematicCamera");
                Directory.CreateDirectory(dir);
                File.WriteAllText(Path.Combine(dir, "CinematicCamera.cfg"),
                    "[CinematicCamera]\n" + string.Join("\n", settings) + "\n");
            }
            // Each start is a new game process for the mod: its log's repeat limiter starts empty.
            ((System.Collections.IDictionary)typeof(Core.ModLog).GetField("Repeats",
                System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null)).Clear();
            Host = new ExampleHost(new HostOptions { DataDirectory = Data });
            beforeStart?.Invoke(Host);
            Host.Start();
        }

        /// <summary>Runs the commands in order and returns everything they printed.</summary>
        public string Run(params string[] commands)
        {
            var output = new StringBuilder();
            foreach (string command in commands) output.AppendLine(Host.Execute(command));
            return output.ToString();
        }

        /// <summary>The mod's log so far.</summary>
        public string Log => File.Exists(Host.LogPath) ? File.ReadAllText(Host.LogPath) : "";

        public void Dispose()
        {
            Host.Quit();
            // The level goes with the game, so the next test's level is the only one in the scene.
            UnityEngine.Object.Destroy(Host.Floor);
            UnityEngine.Object.Destroy(Host.Rig.gameObject);
            try { Directory.Delete(Data, true); } catch (IOException) { }
        }
    }
}
