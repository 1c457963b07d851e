using System;
using BonelabCinematicCamera.Core;
using BonelabCinematicCamera.Util;
using UnityEngine;

namespace BonelabCinematicCamera.Camera;

/// <summary>
/// Owns the shared rendering resources for every camera in the scene: the mesh, the textures, and the
/// three materials. Each live camera draws with its own material *instances*, so these shared originals
/// are never mutated.
/// </summary>
public sealed class CameraAssets : IDisposable
{
    private const string MeshResource = "BonelabCinematicCamera.Assets.camera.obj";
    private const string AlbedoResource = "BonelabCinematicCamera.Assets.camera.png";
    private const string NormalResource = "BonelabCinematicCamera.Assets.camera_normal.png";

    private Mesh _mesh;
    private Texture2D _albedo;
    private Texture2D _normal;
    private Material _bodyMaterial;
    private Material _screenMaterial;
    private Material _overlayMaterial;
    private bool _disposed;

    public string? LoadError { get; private set; }
    /// <summary>
    /// Unity's overloaded == makes a destroyed mesh or material compare equal to null. A sweep
    /// therefore reads as not loaded, and EnsureLoaded relies on that.
    /// </summary>
    public bool IsLoaded => _mesh != null && _bodyMaterial != null;

    /// <summary>
    /// Guarantees the shared resources are alive before anything builds a camera. A level load can
    /// sweep our hidden objects and invalidate what we cached, so this verifies the cached objects and
    /// rebuilds if they have gone stale. Also upgrades the body material when a better Lit shader has
    /// since become available.
    /// </summary>
    public bool EnsureLoaded()
    {
        if (!IsLoaded)
        {
            ModLog.Warn("Shared camera assets went missing, most likely to an asset sweep during a level load. Rebuilding them.");
            return Rebuild();
        }

        // Only a body material scoring under GoodMatchScore is re-checked. Invalidate runs before
        // HasGoodLitShader so that the check can pick up a shader that became available after the
        // last load.
        var score = ShaderLibrary.ScoreOf(_bodyMaterial.shader);
        if (score < ShaderLibrary.GoodMatchScore)
        {
            ShaderLibrary.Invalidate();
            if (ShaderLibrary.HasGoodLitShader())
            {
                ModLog.Info($"A better shader is now available (previous score {score}); rebuilding the camera materials.");
                return Rebuild();
            }
        }

        return true;
    }

    private bool Rebuild()
    {
        // Dispose sets _disposed and then returns early on any later call. Clearing the flag here
        // lets a later Dispose release the rebuilt resources too.
        Dispose();
        _disposed = false;
        return Load();
    }

    public Mesh Mesh => _mesh;
    public Bounds ModelBounds { get; private set; }
    public int TriangleCount { get; private set; }
    public int VertexCount { get; private set; }

    public string ModelSummary => IsLoaded
        ? $"{VertexCount} verts / {TriangleCount} tris, bounds {ModelBounds.size.x:0.00}x{ModelBounds.size.y:0.00}x{ModelBounds.size.z:0.00}"
        : "not loaded";

    public bool Load()
    {
        try
        {
            // Cleared first so that a successful reload does not keep reporting an earlier
            // failure.
            LoadError = null;

            var objText = ObjMeshLoader.ReadEmbeddedText(MeshResource);
            if (string.IsNullOrEmpty(objText))
            {
                LoadError = "Camera model resource is missing from the mod DLL.";
                return false;
            }

            var loaded = ObjMeshLoader.Parse(objText, "CinematicCameraBody", invertX: true);
            _mesh = loaded.Mesh;
            ModelBounds = loaded.LocalBounds;
            TriangleCount = loaded.TriangleCount;
            VertexCount = loaded.VertexCount;

            // Albedo is sampled as sRGB colour. The normal map holds vectors, so it must be linear
            // and skip gamma conversion.
            _albedo = LoadTexture(AlbedoResource, "CinematicCameraAlbedo", linear: false);
            _normal = LoadTexture(NormalResource, "CinematicCameraNormal", linear: true);

            _bodyMaterial = BuildBodyMaterial();

            // Screens must read as light sources, so they use an unlit path. No normal map, because
            // screens are flat.
            _screenMaterial = ShaderLibrary.CreateUnlitMaterial("CinematicCameraScreen");
            _overlayMaterial = ShaderLibrary.CreateUnlitTransparentMaterial("CinematicCameraOverlay");

            // A missing texture only logs a warning and renders untextured. A missing material
            // fails the whole load.
            if (_bodyMaterial == null || _screenMaterial == null || _overlayMaterial == null)
            {
                LoadError = "No usable shader was found in the running game build.";
                return false;
            }

            ModLog.Info($"Camera model loaded: {ModelSummary}");
            return true;
        }
        catch (Exception ex)
        {
            LoadError = ModLog.Describe(ex);
            ModLog.Error("Failed to load the camera model.", ex);
            return false;
        }
    }

    public Material? BodyMaterial => _bodyMaterial;

    /// <summary>Creates a private copy of the screen material for one rig.</summary>
    public Material? CreateScreenMaterial(string name)
    {
        if (_screenMaterial == null)
        {
            return null;
        }

        // Each rig gets its own copy so its changes never reach the shared original. Dispose here
        // destroys only the originals, so whoever calls this owns the copy and must destroy it.
        return new Material(_screenMaterial)
        {
            name = name,
            hideFlags = HideFlags.HideAndDontSave,
        };
    }

    public Material? CreateOverlayMaterial(string name)
    {
        if (_overlayMaterial == null)
        {
            return null;
        }

        return new Material(_overlayMaterial)
        {
            name = name,
            hideFlags = HideFlags.HideAndDontSave,
        };
    }

    private Material? BuildBodyMaterial()
    {
        var material = ShaderLibrary.CreateLitMaterial("CinematicCameraBody");
        if (material == null)
        {
            return null;
        }

        if (_albedo != null)
        {
            ShaderLibrary.SetMainTexture(material, _albedo);
        }

        // The normal map is bound only when the shader exposes the bump property. The _NORMALMAP
        // keyword selects the variant that samples it.
        if (_normal != null && material.HasProperty(ShaderLibrary.BumpMapId))
        {
            material.SetTexture(ShaderLibrary.BumpMapId, _normal);
            material.EnableKeyword("_NORMALMAP");
        }

        // Smoothness and metallic are set only if the shader has them. A fallback shader without
        // them keeps its own defaults.
        if (material.HasProperty(ShaderLibrary.SmoothnessId))
        {
            material.SetFloat(ShaderLibrary.SmoothnessId, 0.32f);
        }

        if (material.HasProperty(ShaderLibrary.MetallicId))
        {
            material.SetFloat(ShaderLibrary.MetallicId, 0.15f);
        }

        return material;
    }

    private static Texture2D? LoadTexture(string resource, string name, bool linear)
    {
        var bytes = ObjMeshLoader.ReadEmbeddedBytes(resource);
        if (bytes == null || bytes.Length == 0)
        {
            ModLog.Warn($"Texture resource '{resource}' is missing; the model will render untextured.");
            return null;
        }

        try
        {
            // The 2x2 size is a placeholder, because LoadImage resizes the texture to the decoded
            // image. markNonReadable drops the CPU copy after upload, so the pixels cannot be read
            // back later.
            var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true, linear: linear)
            {
                name = name,
                wrapMode = TextureWrapMode.Repeat,
                anisoLevel = 4,
                hideFlags = HideFlags.HideAndDontSave,
            };

            if (!ImageConversion.LoadImage(texture, bytes, markNonReadable: true))
            {
                ModLog.Warn($"Texture '{resource}' could not be decoded.");
                // The placeholder is HideAndDontSave, so a scene unload will not free it. It is
                // destroyed here so that a failed decode does not leak it.
                UnityEngine.Object.Destroy(texture);
                return null;
            }

            ModLog.Debug(() => $"Loaded texture '{name}' at {texture.width}x{texture.height}.");
            return texture;
        }
        catch (Exception ex)
        {
            ModLog.Warn($"Texture '{resource}' failed to load: {ModLog.Describe(ex)}");
            return null;
        }
    }

    /// <summary>
    /// Dispose can be called more than once. Nulling the fields makes IsLoaded false, which is what
    /// sends EnsureLoaded into a rebuild.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        _disposed = true;

        DestroySafely(_bodyMaterial);
        _bodyMaterial = null;
        DestroySafely(_screenMaterial);
        _screenMaterial = null;
        DestroySafely(_overlayMaterial);
        _overlayMaterial = null;
        DestroySafely(_albedo);
        _albedo = null;
        DestroySafely(_normal);
        _normal = null;
        DestroySafely(_mesh);
        _mesh = null;
    }

    private static void DestroySafely(UnityEngine.Object? target)
    {
        // Unity's == also skips objects that are already destroyed, not just real nulls.
        if (target == null)
        {
            return;
        }

        try
        {
            UnityEngine.Object.Destroy(target);
        }
        catch (Exception ex)
        {
            ModLog.Debug(() => $"Failed to destroy an asset: {ModLog.Describe(ex)}");
        }
    }
}
