// Stand-in for Unity's UnityEngine (not the real engine): cameras that hold their settings; rendering is a plain fill of the target with the background colour.
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum CameraClearFlags
    {
        Skybox = 1,
    }

    public class Camera : Behaviour
    {
        public RenderTexture targetTexture { get; set; }
        public int cullingMask { get; set; } = -1;
        public float fieldOfView { get; set; } = 60f;
        public float nearClipPlane { get; set; } = 0.3f;
        public float farClipPlane { get; set; } = 1000f;
        public CameraClearFlags clearFlags { get; set; } = CameraClearFlags.Skybox;
        public Color backgroundColor { get; } = new Color(0.192f, 0.302f, 0.475f, 0f);
        public float depth { get; }
        public bool allowHDR { get; set; } = true;
        public bool allowMSAA { get; set; } = true;
        public bool useOcclusionCulling { get; set; } = true;

        // The enabled cameras on active objects, as the engine lists them.
        public static Il2CppReferenceArray<Camera> allCameras
        {
            get
            {
                var list = new System.Collections.Generic.List<Camera>();
                foreach (Camera c in FindObjectsOfType<Camera>())
                    if (c.enabled) list.Add(c);
                return list.ToArray();
            }
        }

        // The first enabled camera tagged "MainCamera" (the host tags the player's head camera).
        public static Camera main
        {
            get
            {
                foreach (Camera c in allCameras)
                    if (c.gameObject.tag == "MainCamera") return c;
                return null;
            }
        }

        // The scene is not drawn: the target (when there is one) is filled with the background
        // colour, between the pipeline's begin and end callbacks.
        public void Render()
        {
            var context = new ScriptableRenderContext();
            RenderPipelineManager.beginCameraRendering?.Invoke(context, this);
            try
            {
                targetTexture?.Fill(backgroundColor);
            }
            finally
            {
                RenderPipelineManager.endCameraRendering?.Invoke(context, this);
            }
        }

        // The engine draws every enabled camera at the end of a frame; the host calls this once a
        // frame to do the same for the cameras that draw into a texture.
        public static void RenderEnabledCameras()
        {
            foreach (Camera c in allCameras)
                if (c.targetTexture != null) c.Render();
        }
    }
}
