// Stand-in for Unity's UnityEngine (not the real engine): Time, Application, SystemInfo, LayerMask and attributes, set by the host.
using System;
using System.IO;

namespace UnityEngine
{
    // The host calls Advance once a frame; until then every figure holds its start value (60 fps).
    public static class Time
    {
        public static float deltaTime { get; set; } = 1f / 60f;
        public static float unscaledDeltaTime { get; set; } = 1f / 60f;
        public static float fixedDeltaTime { get; set; } = 1f / 60f;
        public static float timeScale { get; set; } = 1f;
        public static float time { get; set; }
        public static double timeAsDouble { get; set; }
        public static float unscaledTime { get => (float)unscaledTimeAsDouble; set => unscaledTimeAsDouble = value; }
        public static double unscaledTimeAsDouble { get; set; }
        public static float realtimeSinceStartup { get; set; }
        public static int frameCount { get; set; }

        public static void Advance(float dt)
        {
            unscaledDeltaTime = dt;
            deltaTime = dt * timeScale;
            timeAsDouble += deltaTime;
            time = (float)timeAsDouble;
            unscaledTimeAsDouble += dt;
            realtimeSinceStartup += dt;
            frameCount++;
        }
    }

    public enum RuntimePlatform
    {
        WindowsPlayer = 2,
        WindowsEditor = 7,
        Android = 11,
        LinuxPlayer = 13,
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "unity-persistent");
        public static string temporaryCachePath { get; set; } = Path.Combine(Path.GetTempPath(), "unity-cache");
        // The stand-ins answer as the headset does, so the platform is Android unless the host says otherwise.
        public static RuntimePlatform platform { get; set; } = RuntimePlatform.Android;
        public static string unityVersion { get; set; } = "2022.3.22f1";
    }

    public static class SystemInfo
    {
        public static string deviceModel { get; set; } = "Oculus Quest";
        public static bool supportsAsyncGPUReadback { get; set; } = true;
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; set; } = Rendering.GraphicsDeviceType.Vulkan;
    }

    public struct LayerMask
    {
        // Unity's built-in layer names; the host may name more.
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };
        private static readonly string[] Layers = MakeLayers();

        private int _mask;

        public int value { get => _mask; set => _mask = value; }

        public static implicit operator int(LayerMask mask) => mask._mask;
        public static implicit operator LayerMask(int mask) => new LayerMask { _mask = mask };

        private static string[] MakeLayers()
        {
            var layers = new string[32];
            for (int i = 0; i < layers.Length; i++) layers[i] = i < Names.Length ? Names[i] : "";
            return layers;
        }

        public static void SetLayerName(int layer, string name) => Layers[layer] = name ?? "";
        public static string LayerToName(int layer) => layer >= 0 && layer < 32 ? Layers[layer] : "";
        public static int NameToLayer(string name) => string.IsNullOrEmpty(name) ? -1 : Array.IndexOf(Layers, name);
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        OpenGLES3 = 11,
        Vulkan = 21,
    }
}

namespace UnityEngine.Scripting
{
    [AttributeUsage(AttributeTargets.All, Inherited = false)]
    public sealed class PreserveAttribute : Attribute
    {
    }
}
