// Stand-in for Unity's render pipeline API (not the real engine): the Universal Render Pipeline is reported as active; its camera data holds values.
namespace UnityEngine.Rendering
{
    public struct ScriptableRenderContext
    {
    }

    public static class RenderPipelineManager
    {
        // Raised by Camera.Render around each camera it draws.
        public static Il2CppSystem.Action<ScriptableRenderContext, Camera> beginCameraRendering { get; set; }
        public static Il2CppSystem.Action<ScriptableRenderContext, Camera> endCameraRendering { get; set; }
    }

    public class RenderPipelineAsset : Object
    {
    }

    public static class GraphicsSettings
    {
        // The game runs the Universal Render Pipeline.
        public static RenderPipelineAsset currentRenderPipeline { get; } = new Universal.UniversalRenderPipelineAsset { name = "UniversalRenderPipelineAsset" };
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
    }

    public enum CameraRenderType
    {
        Base = 0,
    }

    public enum AntialiasingMode
    {
        None = 0,
    }

    public enum CameraOverrideOption
    {
        Off = 0,
        UsePipelineSettings = 2,
    }

    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public CameraRenderType renderType { get; set; }
        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; }
        public bool renderShadows { get; set; } = true;
        public CameraOverrideOption requiresColorOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public CameraOverrideOption requiresDepthOption { get; set; } = CameraOverrideOption.UsePipelineSettings;
        public bool allowXRRendering { get; set; } = true;
    }
}
