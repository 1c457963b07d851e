/*
 * Loads the gallery board's mesh and two textures from embedded resources, builds a lit body
 * material plus unlit screen and transparent overlay templates through ShaderLibrary, and owns all
 * of them until Dispose. EnsureLoaded is the entry point on each open: it loads when anything is
 * missing, and otherwise keeps the current materials unless ShaderLibrary now reports a better
 * shader, in which case it disposes and reloads. Callers get their own copies of the templates
 * from CreateScreenMaterial and CreateOverlayMaterial. A failed load leaves IsLoaded false and
 * puts a message in LoadError.
 */
using System;
using BonelabCinematicCamera.Camera;
using BonelabCinematicCamera.Core;
using BonelabCinematicCamera.Util;
using UnityEngine;

namespace BonelabCinematicCamera.Gallery;

public sealed class GalleryAssets : IDisposable
{
    private const string MeshResource = "BonelabCinematicCamera.Assets.BulletinBoard.obj";
    private const string AlbedoResource = "BonelabCinematicCamera.Assets.BulletinBoard_Diff_Quest.png";
    private const string NormalResource = "BonelabCinematicCamera.Assets.BulletinBoard_Norm_Quest.png";

    /// <summary>
    /// Uniform scale applied to the board model.
    /// </summary>
    public const float ModelScale = 0.0036f;

    private Mesh _mesh;
    private Texture2D _albedo;
    private Texture2D _normal;
    private Material _bodyMaterial;
    private Material _screenTemplate;
    private Material _overlayTemplate;
    private bool _disposed;

    public string LoadError { get; private set; }
    public bool IsLoaded => _mesh != null && _bodyMaterial != null
        && _screenTemplate != null && _overlayTemplate != null;
    public Mesh Mesh => _mesh;
    public Bounds ModelBounds { get; private set; }
    public Material BodyMaterial => _bodyMaterial;

    /// <summary>
    /// Loaded assets stay alive for the whole session, but the materials are built from a
    /// shader probe that may have run before a better shader was available. Revalidate the
    /// chosen shaders on each open and rebuild when a better one has become available.
    /// </summary>
    public bool EnsureLoaded()
    {
        // Any missing piece, including leftovers from a partly failed Load, triggers a full
        // reload. Dispose runs first so those partial assets are destroyed, and _disposed is
        // cleared so the new set can be disposed later.
        if (!IsLoaded)
        {
            Dispose();
            _disposed = false;
            return Load();
        }

        var bodyScore = ShaderLibrary.ScoreOf(_bodyMaterial.shader, wantUnlit: false);
        var screenScore = ShaderLibrary.ScoreOf(_screenTemplate.shader, wantUnlit: true);
        var overlayScore = ShaderLibrary.ScoreOf(_overlayTemplate.shader, wantUnlit: true);
        // When all three materials already score at least 90, no re-probe is done.
        if (bodyScore >= 90
            && screenScore >= 90
            && overlayScore >= 90)
        {
            return true;
        }

        ShaderLibrary.Invalidate();
        var litNow = ShaderLibrary.BestAvailableLitScore();
        var unlitNow = ShaderLibrary.BestAvailableUnlitScore();
        // A rebuild happens only when a best-available score beats a current one. For example,
        // with body 80, screen and overlay 95, best lit 80 and best unlit 95, nothing is rebuilt
        // and true is returned.
        if (litNow <= bodyScore && unlitNow <= screenScore && unlitNow <= overlayScore)
            return true; // nothing better has become available since the materials were built

        ModLog.Info("Rebuilding the gallery materials: better shaders are now available "
            + $"(body {bodyScore} -> {litNow}, screen {screenScore} -> {unlitNow}).");
        Dispose();
        _disposed = false;
        return Load();
    }

    public bool Load()
    {
        try
        {
            LoadError = null;
            var mesh = ObjMeshLoader.ReadEmbeddedText(MeshResource);
            if (string.IsNullOrEmpty(mesh))
            {
                LoadError = "The bulletin-board model is missing from the mod DLL.";
                return false;
            }

            var model = ObjMeshLoader.Parse(mesh, "CinematicGalleryBoard", normalize: true);
            _mesh = model.Mesh;
            ModelBounds = model.LocalBounds;
            // Albedo is read as sRGB and the normal map as linear. Either may come back null, and
            // the body is then simply left without that texture.
            _albedo = LoadTexture(AlbedoResource, "GalleryBoardAlbedo", linear: false);
            _normal = LoadTexture(NormalResource, "GalleryBoardNormal", linear: true);

            _bodyMaterial = ShaderLibrary.CreateLitMaterial("GalleryBoardBody");
            _screenTemplate = ShaderLibrary.CreateUnlitMaterial("GalleryVideoScreen");
            _overlayTemplate = ShaderLibrary.CreateUnlitTransparentMaterial("GalleryVideoOverlay");
            // All three materials are required, so a null from any creator fails the load. The
            // mesh and textures already assigned stay until the next EnsureLoaded disposes them.
            if (_bodyMaterial == null || _screenTemplate == null || _overlayTemplate == null)
            {
                LoadError = "No compatible gallery shader was found in this level.";
                return false;
            }
            if (_albedo != null)
                ShaderLibrary.SetMainTexture(_bodyMaterial, _albedo);
            // Each property is set only when the chosen lit shader exposes it, since ShaderLibrary
            // may have picked a shader without it.
            if (_normal != null && _bodyMaterial.HasProperty(ShaderLibrary.BumpMapId))
            {
                _bodyMaterial.SetTexture(ShaderLibrary.BumpMapId, _normal);
                _bodyMaterial.EnableKeyword("_NORMALMAP");
            }
            if (_bodyMaterial.HasProperty(ShaderLibrary.SmoothnessId))
                _bodyMaterial.SetFloat(ShaderLibrary.SmoothnessId, 0.22f);
            if (_bodyMaterial.HasProperty(ShaderLibrary.MetallicId))
                _bodyMaterial.SetFloat(ShaderLibrary.MetallicId, 0.08f);

            ModLog.Info($"Video gallery model loaded: {model.VertexCount} verts / {model.TriangleCount} tris.");
            return true;
        }
        catch (Exception ex)
        {
            // Any exception ends the load with a described error; assets assigned before the
            // exception stay until the next Dispose.
            LoadError = ModLog.Describe(ex);
            ModLog.Error("Video gallery assets failed to load.", ex);
            return false;
        }
    }

    public Material CreateScreenMaterial(string name)
    {
        // Each call copies the template into a new material with the caller's name, or returns
        // null before a successful load. HideAndDontSave keeps it from being unloaded with the
        // scene, so the receiver has to destroy it.
        return _screenTemplate == null ? null : new Material(_screenTemplate)
        {
            name = name,
            hideFlags = HideFlags.HideAndDontSave,
        };
    }

    public Material CreateOverlayMaterial(string name)
    {
        return _overlayTemplate == null ? null : new Material(_overlayTemplate)
        {
            name = name,
            hideFlags = HideFlags.HideAndDontSave,
        };
    }

    private static Texture2D LoadTexture(string resource, string name, bool linear)
    {
        var bytes = ObjMeshLoader.ReadEmbeddedBytes(resource);
        if (bytes == null || bytes.Length == 0)
        {
            ModLog.Warn("Gallery texture is missing: " + resource);
            return null;
        }
        // The 2x2 size is only a starting size: LoadImage resizes the texture to the decoded
        // image, and its true argument makes the texture non-readable after upload.
        var texture = new Texture2D(2, 2, TextureFormat.RGBA32, mipChain: true, linear) { name = name };
        texture.filterMode = FilterMode.Bilinear;
        texture.wrapMode = TextureWrapMode.Clamp;
        texture.anisoLevel = 2;
        texture.hideFlags = HideFlags.HideAndDontSave;
        if (ImageConversion.LoadImage(texture, bytes, true))
            return texture;
        // A texture that fails to decode is destroyed instead of being returned.
        UnityEngine.Object.Destroy(texture);
        ModLog.Warn("Gallery texture could not be decoded: " + resource);
        return null;
    }

    public void Dispose()
    {
        // Repeated calls do nothing until EnsureLoaded clears the flag for a reload.
        if (_disposed)
            return;
        _disposed = true;

        Destroy(_bodyMaterial); _bodyMaterial = null;
        Destroy(_screenTemplate); _screenTemplate = null;
        Destroy(_overlayTemplate); _overlayTemplate = null;
        Destroy(_albedo); _albedo = null;
        Destroy(_normal); _normal = null;
        Destroy(_mesh); _mesh = null;
    }

    private static void Destroy(UnityEngine.Object value)
    {
        // Unity's overloaded null check also skips objects that are already destroyed. Cleanup
        // errors are logged only at debug level, so one failing release does not stop the rest.
        if (value == null)
            return;
        try { UnityEngine.Object.Destroy(value); }
        catch (Exception ex)
        { ModLog.Debug(() => "Gallery asset cleanup failed: " + ModLog.Describe(ex)); }
    }
}
