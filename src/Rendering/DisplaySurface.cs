using BonelabCinematicCamera.Camera;
using BonelabCinematicCamera.Core;
using BonelabCinematicCamera.Util;
using UnityEngine;

namespace BonelabCinematicCamera.Rendering
{
    /// <summary>A textured quad that displays a render texture or HUD canvas.</summary>
    /// <remarks>
    /// The observation monitors and the recording badge build on this, and keeping it separate keeps
    /// the quad code in one place.
    /// </remarks>
    public sealed class DisplaySurface : System.IDisposable
    {
        private readonly GameObject _owner;
        private readonly MeshRenderer _renderer;
        private Material _material;
        private bool _disposed;

        /// <param name="parent">Parent transform for the quad (may be null for a top-level object).</param>
        /// <param name="name">GameObject name.</param>
        /// <param name="localPosition">Local position relative to <paramref name="parent"/> (meters).</param>
        /// <param name="localRotation">Local rotation relative to <paramref name="parent"/> (quaternion).</param>
        /// <param name="size">Quad size in world units (x = width, y = height).</param>
        /// <param name="material">Shader instance (usually <see cref="CameraAssets.CreateOverlayMaterial"/>).</param>
        public DisplaySurface(Transform parent,
                              string name,
                              Vector3 localPosition,
                              Quaternion localRotation,
                              Vector2 size,
                              Material material)
        {
            _owner = new GameObject(name);
            // worldPositionStays false makes the local values relative to parent, or to the world
            // when parent is null.
            _owner.transform.SetParent(parent, worldPositionStays: false);
            _owner.transform.localPosition = localPosition;
            _owner.transform.localRotation = localRotation;
            // size becomes the scale on the shared quad mesh, so resizing never touches the mesh.
            _owner.transform.localScale = new Vector3(size.x, size.y, 1f);
            // The layer comes from the parent, or 0 when there is none. Callers that need another
            // layer set it afterwards.
            _owner.layer = parent != null ? parent.gameObject.layer : 0;

            var filter = _owner.AddComponent<MeshFilter>();
            // The mesh is shared and is not destroyed in Dispose.
            filter.sharedMesh = PrimitiveMeshes.ScreenQuad();

            _renderer = _owner.AddComponent<MeshRenderer>();
            // The surface owns the material from here on and destroys it in Dispose, so each
            // surface needs its own material instance.
            _material = material;
            _renderer.sharedMaterial = _material;
            // The quad draws as a flat image: no shadows, probes or motion vectors, and it is
            // never occlusion-culled.
            _renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _renderer.receiveShadows = false;
            _renderer.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            _renderer.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            _renderer.motionVectorGenerationMode = MotionVectorGenerationMode.ForceNoMotion;
            _renderer.allowOcclusionWhenDynamic = false;
        }

        /// <summary>The quad's GameObject.</summary>
        public GameObject GameObject => _owner;

        /// <summary>The quad's transform (null once destroyed).</summary>
        public Transform Transform => _owner != null ? _owner.transform : null;

        /// <summary>Whether the quad is rendered (toggles the renderer; the object stays alive).</summary>
        public bool Visible
        {
            get => _renderer != null && _renderer.enabled;
            set
            {
                if (_renderer != null)
                {
                    _renderer.enabled = value;
                }
            }
        }

        /// <summary>Bind <paramref name="texture"/> to the quad's shader inputs (mirrored horizontally if asked).</summary>
        /// <param name="texture">Texture to display (render texture or <c>HudCanvas.Texture</c>).</param>
        /// <param name="mirrored">Flip U so the image reads correctly in a mirrored world anchor.</param>
        public void SetTexture(Texture texture, bool mirrored = false)
        {
            if (_material == null)
            {
                return;
            }
            ShaderLibrary.SetMainTexture(_material, texture);

            // Tiling -1 with offset 1 maps u to 1 - u, a horizontal flip. The default is the
            // identity.
            var tiling = new Vector2(mirrored ? -1f : 1f, 1f);
            var offset = new Vector2(mirrored ? 1f : 0f, 0f);
            // Both texture property names are written when present, so either shader convention
            // gets the same tiling.
            if (_material.HasProperty(ShaderLibrary.BaseMapId))
            {
                _material.SetTextureScale(ShaderLibrary.BaseMapId, tiling);
                _material.SetTextureOffset(ShaderLibrary.BaseMapId, offset);
            }
            if (_material.HasProperty(ShaderLibrary.MainTexId))
            {
                _material.SetTextureScale(ShaderLibrary.MainTexId, tiling);
                _material.SetTextureOffset(ShaderLibrary.MainTexId, offset);
            }
        }

        /// <summary>Set the tint multiplied with the image.</summary>
        public void SetTint(Color colour)
        {
            if (_material == null)
            {
                return;
            }
            ShaderLibrary.SetColor(_material, colour);
        }

        /// <summary>Resize the quad's width/height (z scale stays 1).</summary>
        /// <param name="size">New width/height in world units (passed through verbatim; negative flips).</param>
        public void SetLocalScale(Vector2 size)
        {
            if (_owner == null)
            {
                return;
            }
            _owner.transform.localScale = new Vector3(size.x, size.y, 1f);
        }

        /// <summary>Destroy the quad's material and GameObject (safe to call more than once).</summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            // The flag is set first. Each Destroy is guarded on its own, so a failure with the
            // material does not leave the GameObject alive. Transform still relies on Unity's null
            // check afterwards.
            _disposed = true;
            if (_material != null)
            {
                try
                {
                    Object.Destroy(_material);
                }
                catch (System.Exception exception)
                {
                    ModLog.Debug(() => "Material destroy failed: " + ModLog.Describe(exception));
                }
                _material = null;
            }
            if (_owner != null)
            {
                try
                {
                    Object.Destroy(_owner);
                }
                catch (System.Exception exception)
                {
                    ModLog.Debug(() => "Display destroy failed: " + ModLog.Describe(exception));
                }
            }
        }
    }
}
