// Stand-in for Unity's UnityEngine (not the real engine): Time, Application, SystemInfo, LayerMask and attributes, set by the host.
using System;
using System.IO;

namespace UnityEngine
{
    // The host calls Advance once a frame; until then every figure holds its start value (60 fps).
    public static class Time
    {
        public static float deltaTime { get; set; } = 1f / 60f;
        public static float fixedDeltaTime { get; } = 1f / 60f;
        public static float time { get; set; }
        public static double timeAsDouble { get; set; }
        public static float unscaledTime => (float)unscaledTimeAsDouble;
        public static double unscaledTimeAsDouble { get; set; }
        public static float realtimeSinceStartup { get; set; }
        public static int frameCount { get; set; }

        public static void Advance(float dt)
        {
            deltaTime = dt;
            timeAsDouble += deltaTime;
            time = (float)timeAsDouble;
            unscaledTimeAsDouble += dt;
            realtimeSinceStartup += dt;
            frameCount++;
        }
    }

    public enum RuntimePlatform
    {
        Android = 11,
    }

    public static class Application
    {
        public static string persistentDataPath { get; set; } = Path.Combine(Path.GetTempPath(), "unity-persistent");
        public static string temporaryCachePath { get; set; } = Path.Combine(Path.GetTempPath(), "unity-cache");
        // The stand-ins answer as the headset does, so the platform is Android.
        public static RuntimePlatform platform { get; } = RuntimePlatform.Android;
        public static string unityVersion { get; } = "2022.3.22f1";
    }

    public static class SystemInfo
    {
        public static string deviceModel { get; } = "Oculus Quest";
        public static bool supportsAsyncGPUReadback { get; } = true;
        public static Rendering.GraphicsDeviceType graphicsDeviceType { get; } = Rendering.GraphicsDeviceType.Vulkan;
    }

    public struct LayerMask
    {
        // Unity's built-in layer names; the other layers have none.
        private static readonly string[] Names = { "Default", "TransparentFX", "Ignore Raycast", "", "Water", "UI" };

        public int value { get; }

        public static string LayerToName(int layer) => layer >= 0 && layer < Names.Length ? Names[layer] : "";
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType
    {
        Vulkan = 21,
    }
}

namespace UnityEngine.Scripting
{
    // The mod names this namespace in a using directive; nothing applies the attribute.
    public sealed class PreserveAttribute : Attribute
    {
    }
}
