using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Threading;
using BonelabCinematicCamera.Example;

namespace BonelabCinematicCamera.Tests
{
    /// <summary>
    /// The mod started by the example host in a folder of its own, driven by the host's typed commands.
    /// </summary>
    public sealed class HostRun : IDisposable
    {
        public ExampleHost Host { get; private set; }
        public string Data { get; }

        /// <param name="settings">Lines written to CinematicCamera.cfg before the start, e.g. "MaxCameras = 1".</param>
        public HostRun(params string[] settings) : this(null, settings) { }

        /// <param name="beforeStart">Runs before the mod starts, e.g. to leave the files a crashed launch left.</param>
        public HostRun(Action<ExampleHost>? beforeStart, params string[] settings)
        {
            Data = NewData(settings);
            Launch(beforeStart);
        }

        /// <summary>A new data folder under the temp folder, with the lines written to its CinematicCamera.cfg (none: no file).</summary>
        public static string NewData(params string[] settings)
        {
            string data = TempFolder("host");
            if (settings.Length > 0)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SettingsFileOf(data))!);
                File.WriteAllText(SettingsFileOf(data), "[CinematicCamera]\n" + string.Join("\n", settings) + "\n");
            }
            return data;
        }

        /// <summary>A new empty folder under the temp folder; the test deletes it.</summary>
        public static string TempFolder(string kind) =>
            Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "cc-" + kind + "-" + Guid.NewGuid().ToString("N"))).FullName;

        private void Launch(Action<ExampleHost>? beforeStart)
        {
            // Each start is a new game process for the mod: its log's repeat limiter starts empty.
            ((System.Collections.IDictionary)typeof(Core.ModLog).GetField("Repeats",
                BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)!).Clear();
            Host = new ExampleHost(new HostOptions { DataDirectory = Data });
            beforeStart?.Invoke(Host);
            Host.Start();
        }

        /// <summary>Quits the game and starts it again on the same folders; <see cref="Host"/> is then the new start.</summary>
        public void Restart()
        {
            Close();
            Launch(null);
        }

        /// <summary>Runs the commands in order and returns everything they printed.</summary>
        public string Run(params string[] commands)
        {
            var output = new StringBuilder();
            foreach (string command in commands) output.AppendLine(Host.Execute(command));
            return output.ToString();
        }

        /// <summary>
        /// Runs frames until the condition holds or a minute has passed, and returns it. The host's frames
        /// take no wall time, while the encoder's worker drains in real time.
        /// </summary>
        public bool Until(Func<bool> condition) => Until(condition, () => Run("frames 5"));

        /// <summary>Repeats the step, with a moment for other threads after each, until the condition holds or a minute has passed.</summary>
        public static bool Until(Func<bool> condition, Action step)
        {
            for (var clock = Stopwatch.StartNew(); !condition() && clock.Elapsed.TotalSeconds < 60;)
            {
                step();
                Thread.Sleep(5);
            }
            return condition();
        }

        /// <summary>The mod's own settings file.</summary>
        public string SettingsFile => SettingsFileOf(Data);

        private static string SettingsFileOf(string data) => Path.Combine(data, "UserData", "CinematicCamera", "CinematicCamera.cfg");

        /// <summary>The mod's log so far.</summary>
        public string Log => File.Exists(Host.LogPath) ? File.ReadAllText(Host.LogPath) : "";

        /// <summary>The mod's CameraModService.</summary>
        public object Service => Field(Host.Mod, "_service");

        /// <summary>Whether the project registered the file with the headset's media index as that type.</summary>
        public static bool Registered(string path, string mime) =>
            UnityEngine.JavaWorld.MediaScans.Contains(new UnityEngine.JavaWorld.MediaScan(path, mime));

        /// <summary>A private instance field of the project's code.</summary>
        public static object Field(object owner, string name) =>
            owner.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(owner)!;

        /// <summary>The headset's android.os.Build fields, with the mod's detection (once a process) cleared.</summary>
        public static void Headset(string model, string device, string product = "eureka")
        {
            typeof(Core.ModLog).Assembly.GetType("BonelabCinematicCamera.Quest.HeadsetIdentity", true)!
                .GetField("_resolved", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, false);
            UnityEngine.JavaWorld.SetBuildField("MODEL", model);
            UnityEngine.JavaWorld.SetBuildField("DEVICE", device);
            UnityEngine.JavaWorld.SetBuildField("PRODUCT", product);
        }

        /// <summary>
        /// A clip as the muxer stand-in writes it: "CCMX", width, height, frame rate, the tracks' kinds, the samples
        /// (inflated, as the encoder stand-in deflates them), then "CCMXEND".
        /// </summary>
        public static (int Width, int Height, float FrameRate, List<(bool Audio, long Pts, byte[] Data)> Samples) ReadClip(string path)
        {
            using var reader = new BinaryReader(File.OpenRead(path));
            if (Encoding.ASCII.GetString(reader.ReadBytes(4)) != "CCMX") throw new InvalidDataException(path + " is not a clip");
            int width = reader.ReadInt32(), height = reader.ReadInt32();
            float frameRate = reader.ReadSingle();
            var audio = new bool[reader.ReadInt32()];
            for (int t = 0; t < audio.Length; t++) audio[t] = reader.ReadInt32() == 1;
            var samples = new List<(bool, long, byte[])>();
            while (Encoding.ASCII.GetString(reader.ReadBytes(7)) != "CCMXEND")
            {
                reader.BaseStream.Position -= 7;
                int track = reader.ReadInt32();
                long pts = reader.ReadInt64();
                reader.ReadInt32(); // flags
                using var inflated = new MemoryStream();
                new ZLibStream(new MemoryStream(reader.ReadBytes(reader.ReadInt32())), CompressionMode.Decompress).CopyTo(inflated);
                samples.Add((audio[track], pts, inflated.ToArray()));
            }
            return (width, height, frameRate, samples);
        }

        /// <summary>Quits the game; the level goes with it, so the next start's level is the only one in the scene.</summary>
        private void Close()
        {
            Host.Quit();
            UnityEngine.Object.Destroy(Host.Floor);
            UnityEngine.Object.Destroy(Host.Rig.gameObject);
        }

        public void Dispose()
        {
            Close();
            // Later log lines (other tests, late threads) then go to the console, not into a new copy of the folder.
            MelonLoader.Utils.MelonEnvironment.UserDataDirectory = "";
            try { Directory.Delete(Data, true); } catch (IOException) { }
        }
    }
}
