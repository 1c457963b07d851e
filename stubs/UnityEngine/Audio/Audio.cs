// Stand-in for Unity's UnityEngine audio (not the real engine): clips hold samples, the game mix and the microphone give silence of the right length.
using System;
using System.Collections.Generic;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public sealed class AudioClip : Object
    {
        private AudioClip(string name, int lengthSamples, int channels, int frequency)
        {
            this.name = name;
            samples = lengthSamples;
            this.channels = channels;
            this.frequency = frequency;
        }

        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
        {
            if (lengthSamples <= 0 || channels <= 0 || frequency <= 0) throw new ArgumentException("Length, channels and frequency must be above zero.");
            return new AudioClip(name, lengthSamples, channels, frequency);
        }

        public int samples { get; }
        public int channels { get; }
        public int frequency { get; }

        // Nothing writes into a clip here, so every stretch of it is silence.
        public bool GetData(Il2CppStructArray<float> data, int offsetSamples)
        {
            if (data == null) return false;
            data.AsSpan().Clear();
            return true;
        }
    }

    public class AudioListener : Behaviour
    {
        // The game makes no sound here: the mix is silence.
        public static void GetOutputData(Il2CppStructArray<float> samples, int channel)
        {
            samples.AsSpan().Clear();
        }
    }

    public static class AudioSettings
    {
        public static int outputSampleRate { get; } = 48000;

        // The audio clock runs with the host's clock.
        public static double dspTime => Time.unscaledTimeAsDouble;
    }

    public static class Microphone
    {
        private static readonly List<string> Devices = new List<string>();
        private static readonly Dictionary<string, (AudioClip Clip, double Start, bool Loop)> Recording = new Dictionary<string, (AudioClip, double, bool)>();

        // No microphone exists unless the host adds one.
        public static void AddDevice(string name)
        {
            lock (Devices) if (!Devices.Contains(name)) Devices.Add(name);
        }

        public static string[] devices { get { lock (Devices) return Devices.ToArray(); } }

        // A null or empty name means the first device.
        private static string Resolve(string deviceName)
        {
            lock (Devices)
            {
                if (string.IsNullOrEmpty(deviceName)) return Devices.Count > 0 ? Devices[0] : null;
                return Devices.Contains(deviceName) ? deviceName : null;
            }
        }

        // A clip of lengthSec seconds of silence (mono) that the device "records" into.
        public static AudioClip Start(string deviceName, bool loop, int lengthSec, int frequency)
        {
            string device = Resolve(deviceName);
            if (device == null) return null;
            AudioClip clip = AudioClip.Create("Microphone", Math.Max(1, lengthSec) * frequency, 1, frequency, false);
            lock (Recording) Recording[device] = (clip, Time.unscaledTimeAsDouble, loop);
            return clip;
        }

        public static void End(string deviceName)
        {
            string device = Resolve(deviceName);
            if (device != null) lock (Recording) Recording.Remove(device);
        }

        public static bool IsRecording(string deviceName)
        {
            string device = Resolve(deviceName);
            if (device == null) return false;
            lock (Recording) return Recording.ContainsKey(device);
        }

        // The sample the device writes next: it advances with the host's clock, wrapping when looping
        // and stopping at the end otherwise.
        public static int GetPosition(string deviceName)
        {
            string device = Resolve(deviceName);
            if (device == null) return 0;
            lock (Recording)
            {
                if (!Recording.TryGetValue(device, out var r)) return 0;
                long written = (long)((Time.unscaledTimeAsDouble - r.Start) * r.Clip.frequency);
                return r.Loop ? (int)(written % r.Clip.samples) : (int)Math.Min(written, r.Clip.samples);
            }
        }
    }
}
