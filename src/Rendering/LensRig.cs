using System;
using System.Collections.Generic;
using BonelabCinematicCamera.Core;
using BonelabCinematicCamera.Util;
using Il2CppInterop.Runtime;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace BonelabCinematicCamera.Rendering;

using Camera = UnityEngine.Camera;

/// <summary>
/// One camera that lives for the whole mod session. The lens is a child
/// object aimed by its owner and renders into its own target, which the
/// screens and the capture pipeline read.
/// </summary>
public sealed class LensRig : IDisposable
{
    /// <summary>Every camera this mod created, so the zoom pipeline can recognise ours.</summary>
    private static readonly List<Camera> LiveCameras = new();

    private const int RecordingTargetCount = 4;
    /// <summary>
    /// Unity's built-in UI layer.
    /// </summary>
    private const int UiLayer = 5;

    private readonly GameObject _owner;
    private Camera _camera;
    private RenderTexture _target;
    private bool _disposed;
    private int _autoRenderFramesRemaining;
    private bool _pipelineArmed;
    private FisheyeStage _fisheye;
    private RenderTexture[] _warpTargets;
    private RenderTexture _warpSingle;
    private RenderTexture _warpPhoto;
    private bool _fisheyeUnavailable;
    private RenderTexture _fisheyePending;
    private int _fisheyePendingFrame = -1;

    public LensRig(Transform parent, Vector3 localPosition, string name, int cullingMaskOverride)
    {
        _owner = new GameObject(name);
        _owner.transform.SetParent(parent, false);
        _owner.transform.localPosition = localPosition;
        _owner.transform.localRotation = Quaternion.identity;
        _camera = _owner.AddComponent<Camera>();
        _camera.enabled = false;
        _camera.clearFlags = CameraClearFlags.Skybox;
        _camera.nearClipPlane = 0.03f;
        _camera.farClipPlane = 250f;
        _camera.allowHDR = false;
        _camera.allowMSAA = false;
        _camera.useOcclusionCulling = true;
        // Zero cannot be used as an override meaning "render nothing"; it always selects the
        // default mask.
        _camera.cullingMask = cullingMaskOverride != 0 ? cullingMaskOverride : DefaultCullingMask();
        LiveCameras.Add(_camera);
        FootageCloak.RegisterLens(_camera);
        ConfigureUniversalPipeline(_camera);
    }

    /// <summary>
    /// Every rendering camera this mod owns, the lens included, so other
    /// code can tell our cameras from the game's.
    /// </summary>
    internal static void RegisterModCamera(Camera camera)
    {
        // The duplicate check matters because List.Remove drops only the first match; a single
        // unregister must take the camera out completely.
        if (camera != null && !LiveCameras.Contains(camera))
        {
            LiveCameras.Add(camera);
        }
    }

    internal static void UnregisterModCamera(Camera camera)
    {
        if (camera != null)
        {
            LiveCameras.Remove(camera);
        }
    }

    public static bool BelongsToMod(Camera camera)
    {
        if (camera == null)
        {
            return false;
        }
        for (int i = 0; i < LiveCameras.Count; i++)
        {
            if (ReferenceEquals(LiveCameras[i], camera))
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Render headlessly as a base camera. Post-processing, anti-aliasing,
    /// shadows, the colour and depth textures and XR rendering are all off.
    /// </summary>
    internal static void ConfigureUniversalPipeline(Camera camera)
    {
        try
        {
            var data = camera.GetComponent<UniversalAdditionalCameraData>();
            if (data == null)
            {
                data = camera.gameObject.AddComponent<UniversalAdditionalCameraData>();
            }
            data.renderType = CameraRenderType.Base;
            data.renderPostProcessing = false;
            data.antialiasing = AntialiasingMode.None;
            data.renderShadows = false;
            data.requiresColorOption = CameraOverrideOption.Off;
            data.requiresDepthOption = CameraOverrideOption.Off;
            data.allowXRRendering = false;
        }
        catch (Exception ex)
        {
            ModLog.Warn($"Could not configure URP camera data: {ModLog.Describe(ex)}");
        }
    }

    public Camera Camera => _camera;
    public RenderTexture Target => OutputFor(_target);
    public Transform Transform => _owner == null ? null : _owner.transform;
    public int Width => _target == null ? 0 : _target.width;
    public int Height => _target == null ? 0 : _target.height;

    private float _requestedFieldOfView = 60f;

    /// <summary>
    /// The vertical field of view the lens records with, clamped to 20..120.
    /// </summary>
    public float FieldOfView
    {
        get => _requestedFieldOfView;
        set
        {
            _requestedFieldOfView = Mathf.Clamp(value, 20f, 120f);
            ApplyFieldOfView();
        }
    }

    /// <summary>
    /// Creates the unlit material the fisheye stage falls back to when no
    /// plain copy shader is available.
    /// </summary>
    public Func<string, Material> WarpMaterialFactory { get; set; }

    /// <summary>Whether the stage participates in this frame.</summary>
    private bool FisheyeActive => _fisheye != null && FisheyeMapping.IsActive(_fisheyeStrength);

    private float _fisheyeStrength;

    /// <summary>
    /// The fisheye's strength. Changing it also recomputes the camera's
    /// rendered field of view.
    /// </summary>
    public float FisheyeStrength
    {
        get => _fisheyeStrength;
        set
        {
            float clamped = FisheyeMapping.ClampStrength(value);
            // Sets that differ by less than 0.0005 after clamping are ignored, so repeating the
            // same value does not re-apply the field of view.
            if (Mathf.Abs(clamped - _fisheyeStrength) < 0.0005f)
            {
                return;
            }
            _fisheyeStrength = clamped;
            // Build the stage on demand, the first time the effect is switched on.
            if (FisheyeMapping.IsActive(clamped))
            {
                // Switching the effect off does not dispose the stage; it is only released in
                // Dispose.
                EnsureFisheyeStage();
            }
            ApplyFieldOfView();
        }
    }

    private void ApplyFieldOfView()
    {
        if (_camera == null)
        {
            return;
        }
        // When the stage is missing or the strength is inactive, the strength passed is zero,
        // whatever the stored value. The rendered angle may exceed the 120 cap on the requested
        // angle, up to 150.
        float strength = FisheyeActive ? _fisheyeStrength : 0f;
        _camera.fieldOfView = Mathf.Clamp(
            FisheyeMapping.RenderedFieldOfView(_requestedFieldOfView, strength),
            20f, FisheyeMapping.MaximumRenderedFieldOfView);
    }

    private void EnsureFisheyeStage()
    {
        // Once building has failed, this rig never tries again.
        if (_fisheye != null || _fisheyeUnavailable || _disposed)
        {
            return;
        }
        try
        {
            string name = (_owner != null ? _owner.name : "Lens") + "_Fisheye";
            // A plain copy material is preferred for the warp draw.
            Material draw = BonelabCinematicCamera.Camera.ShaderLibrary.CreateCopyMaterial(name);
            if (draw == null)
            {
                // Otherwise fall back to the screens' unlit material.
                draw = WarpMaterialFactory != null
                    ? WarpMaterialFactory(name)
                    : BonelabCinematicCamera.Camera.ShaderLibrary.CreateUnlitMaterial(name);
                ModLog.Warn("No plain copy shader was found; the fisheye falls back to the "
                            + "screens' unlit material, which the level's fog can grey out.");
            }
            ModLog.Info("Fisheye draws with '"
                        + (draw != null && draw.shader != null ? draw.shader.name : "nothing") + "'.");
            if (draw == null)
            {
                _fisheyeUnavailable = true;
                ModLog.Warn("No unlit material is available, so the fisheye cannot be drawn.");
                return;
            }
            _fisheye = new FisheyeStage(name, draw);
        }
        catch (Exception ex)
        {
            _fisheyeUnavailable = true;
            ModLog.Warn("The fisheye stage could not be built; the lens stays rectilinear: "
                        + ModLog.Describe(ex));
        }
    }

    /// <summary>
    /// Where a lens target's image actually lives once the stage is in play:
    /// the warped buffer for that target, or the source as-is when no warped
    /// buffer exists.
    /// </summary>
    private RenderTexture OutputFor(RenderTexture source)
    {
        if (source == null || !FisheyeActive)
        {
            return source;
        }
        // Lookup order: recording ring slot, then the photo target, then any other source, which
        // maps to the single warped buffer.
        if (_targets != null && _warpTargets != null)
        {
            for (int i = 0; i < _targets.Length; i++)
            {
                if (ReferenceEquals(_targets[i], source))
                {
                    // A ring slot whose warped buffer has not been created yet returns the
                    // unwarped image.
                    return _warpTargets[i] != null ? _warpTargets[i] : source;
                }
            }
        }
        if (ReferenceEquals(source, _photoTarget))
        {
            return _warpPhoto != null ? _warpPhoto : source;
        }
        return _warpSingle != null ? _warpSingle : source;
    }

    /// <summary>The warped buffer for a target, created the frame it is wanted.</summary>
    private RenderTexture WarpTargetFor(RenderTexture source)
    {
        if (source == null)
        {
            return null;
        }
        if (_targets != null)
        {
            for (int i = 0; i < _targets.Length; i++)
            {
                if (!ReferenceEquals(_targets[i], source))
                {
                    continue;
                }
                // The warp array is rebuilt whenever the ring length changes, so slot i of both
                // arrays always belongs to the same ring buffer.
                if (_warpTargets == null || _warpTargets.Length != _targets.Length)
                {
                    DestroyAll(_warpTargets);
                    _warpTargets = new RenderTexture[_targets.Length];
                }
                return EnsureMatching(ref _warpTargets[i], source, "_Fisheye" + i);
            }
        }
        if (ReferenceEquals(source, _photoTarget))
        {
            return EnsureMatching(ref _warpPhoto, source, "_FisheyePhoto");
        }
        return EnsureMatching(ref _warpSingle, source, "_Fisheye");
    }

    private static RenderTexture EnsureMatching(
        ref RenderTexture output, RenderTexture source, string suffix)
    {
        if (output != null && output.IsCreated()
            && output.width == source.width && output.height == source.height)
        {
            return output;
        }
        DestroyTarget(output);
        // The warped copy gets no depth buffer. Lens targets keep the 24-bit default.
        output = CreateTarget(source.width, source.height, source.name + suffix, 0);
        return output;
    }

    /// <summary>
    /// Arm the stage to warp the source once the frame it was rendered in
    /// has passed.
    /// </summary>
    private void ArmFisheye(RenderTexture source)
    {
        if (!FisheyeActive || _camera == null || source == null)
        {
            return;
        }
        // Create the warped buffer now, not when the draw runs.
        if (WarpTargetFor(source) == null)
        {
            return;
        }
        _fisheyePending = source;
        _fisheyePendingFrame = Time.frameCount;
    }

    private void FlushFisheye()
    {
        RenderTexture source = _fisheyePending;
        if (source == null)
        {
            return;
        }
        // Only drawn once a later frame has started, after the render has run.
        if (Time.frameCount <= _fisheyePendingFrame)
        {
            return;
        }
        // The request is consumed here, before the checks below, so it is dropped rather than
        // retried if the effect was switched off or the source released meanwhile.
        _fisheyePending = null;
        if (!FisheyeActive || _camera == null || !source.IsCreated())
        {
            return;
        }
        RenderTexture destination = WarpTargetFor(source);
        if (destination != null)
        {
            _fisheye.Draw(source, destination, _camera.fieldOfView, _fisheyeStrength);
        }
    }

    /// <summary>The explicit Render() path draws the warp right after its own call.</summary>
    private void RenderFisheyeNow(RenderTexture source)
    {
        if (!FisheyeActive || _camera == null)
        {
            return;
        }
        RenderTexture destination = WarpTargetFor(source);
        if (destination != null)
        {
            _fisheye.Draw(source, destination, _camera.fieldOfView, _fisheyeStrength);
        }
    }

    private static void DestroyAll(RenderTexture[] textures)
    {
        if (textures == null)
        {
            return;
        }
        for (int i = 0; i < textures.Length; i++)
        {
            DestroyTarget(textures[i]);
        }
    }

    public void LookAt(Vector3 worldPoint, Vector3 up)
    {
        if (_owner == null)
        {
            return;
        }
        Vector3 direction = worldPoint - _owner.transform.position;
        // Aiming at the lens's own position would give a zero direction, so the rotation is left
        // unchanged.
        if (direction.sqrMagnitude < 1e-6f)
        {
            return;
        }
        _owner.transform.rotation = Quaternion.LookRotation(direction, up);
    }

    /// <summary>
    /// Four render textures so the encode pipeline can still be reading one
    /// frame while the next is being drawn. Textures alternate by index, no
    /// copying needed.
    /// </summary>
    private RenderTexture[] _targets;
    private int _targetIndex;

    /// <summary>
    /// Builds the recording ring. If any buffer cannot be created, the ring
    /// is released again and false is returned.
    /// </summary>
    public bool EnsureRecordingTargets(int width, int height, string name)
    {
        if (_disposed)
        {
            return false;
        }
        // Only slot 0 is checked; a ring of the right length whose first buffer matches is reused
        // as is.
        if (_targets != null && _targets.Length == RecordingTargetCount
            && _targets[0] != null
            && _targets[0].width == width && _targets[0].height == height
            && _targets[0].IsCreated())
        {
            return true;
        }
        ReleaseTarget();
        _targets = new RenderTexture[RecordingTargetCount];
        for (int i = 0; i < RecordingTargetCount; i++)
        {
            var texture = CreateTarget(width, height, $"{name}_{i}");
            if (texture == null)
            {
                // A partly built ring is destroyed, leaving _targets null and the camera without a
                // target.
                ReleaseTarget();
                return false;
            }
            _targets[i] = texture;
        }
        _targetIndex = 0;
        _target = _targets[0];
        if (_camera != null)
        {
            _camera.targetTexture = _target;
        }
        return true;
    }

    public void AdvanceRecordingTarget()
    {
        if (_targets == null || _targets.Length == 0)
        {
            return;
        }
        // Example with four slots: index 3 advances to 0.
        _targetIndex = (_targetIndex + 1) % _targets.Length;
        _target = _targets[_targetIndex];
        if (_camera != null)
        {
            _camera.targetTexture = _target;
        }
    }

    public void ReleaseRecordingTargets()
    {
        if (_targets == null)
        {
            return;
        }
        // Does nothing in single-target mode, since _targets is then null.
        ReleaseTarget();
    }

    /// <summary>A single dedicated target for photo grabs keeps the recording ring intact.</summary>
    private RenderTexture _photoTarget;

    /// <summary>Begins a photo render, clearing a reused target first.</summary>
    public bool BeginPhotoRender(int width, int height)
        => BeginPhotoRender(width, height, preClear: true);

    public bool BeginPhotoRender(int width, int height, bool preClear)
    {
        if (_disposed || _camera == null)
        {
            return false;
        }
        // A newly created photo target is not cleared. Only a reused one is, and only when
        // preClear is set.
        if (_photoTarget == null || !_photoTarget.IsCreated() ||
            _photoTarget.width != width || _photoTarget.height != height)
        {
            DestroyTarget(_photoTarget);
            _photoTarget = CreateTarget(width, height, "CinematicCameraPhoto");
            if (_photoTarget == null)
            {
                return false;
            }
        }
        else if (preClear)
        {
            ClearTarget(_photoTarget);
        }
        // The camera stays on the photo target until EndPhotoRender points it back at _target.
        _camera.targetTexture = _photoTarget;
        // Caller drives EndPhotoRender, which disarms synchronously so a stuck request can't re-fire.
        _pipelineArmed = true;
        ExcludeOperatorBadge();
        _camera.enabled = true;
        ArmFisheye(_photoTarget);
        return true;
    }

    /// <summary>Kicks off a GPU readback of the photo target and returns its request.</summary>
    public bool TryRequestPhotoReadback(out AsyncGPUReadbackRequest request)
    {
        request = default;
        if (_disposed || _photoTarget == null || !_photoTarget.IsCreated())
        {
            return false;
        }
        try
        {
            // Flushing first draws a warp that was armed in an earlier frame, so the readback
            // below reads a finished warped image.
            FlushFisheye();
            request = AsyncGPUReadback.Request(OutputFor(_photoTarget), 0, null);
            return true;
        }
        catch (Exception ex)
        {
            ModLog.Error("Async photo readback request failed.", ex);
            return false;
        }
    }

    /// <summary>Completes a photo render: restore target, optionally disarm, flush pending fisheye.</summary>
    public RenderTexture EndPhotoRender(bool disarmCamera)
    {
        if (_camera != null)
        {
            // In recording mode this restores the current ring slot, the one the camera pointed at
            // before the photo.
            _camera.targetTexture = _target;
            if (disarmCamera && _camera.enabled)
            {
                _camera.enabled = false;
            }
        }
        // Without disarming, the camera stays enabled and RenderOnce keeps refusing until
        // DisarmPipelineRender runs.
        if (disarmCamera)
        {
            _pipelineArmed = false;
        }
        FlushFisheye();
        return OutputFor(_photoTarget);
    }

    /// <summary>Frees the dedicated photo target.</summary>
    public void ReleasePhotoTarget()
    {
        DestroyTarget(_photoTarget);
        _photoTarget = null;
        // The photo's warped buffer goes with it.
        DestroyTarget(_warpPhoto);
        _warpPhoto = null;
    }

    public bool EnsureTarget(int width, int height, string name)
    {
        if (_disposed)
        {
            return false;
        }
        // Only single-target mode can be reused. An existing ring is released and replaced by one
        // target.
        if (_targets == null && _target != null && _target.width == width && _target.height == height &&
            _target.IsCreated())
        {
            return true;
        }
        ReleaseTarget();
        _target = CreateTarget(width, height, name);
        if (_target == null)
        {
            return false;
        }
        if (_camera != null)
        {
            _camera.targetTexture = _target;
        }
        return true;
    }

    private static RenderTexture CreateTarget(int width, int height, string name, int depthBits = 24)
    {
        try
        {
            // No MSAA and no mipmaps: the target is read back as it is.
            var texture = new RenderTexture(width, height, depthBits, RenderTextureFormat.ARGB32)
            {
                name = name,
                antiAliasing = 1,
                useMipMap = false,
                autoGenerateMips = false,
            };
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            // Because of these flags the textures are freed only by DestroyTarget.
            texture.hideFlags = HideFlags.HideAndDontSave;
            if (!texture.Create())
            {
                ModLog.Error($"Failed to create a {width}x{height} render texture for the lens.");
                UnityEngine.Object.Destroy(texture);
                return null;
            }
            return texture;
        }
        catch (Exception ex)
        {
            ModLog.Error($"Render texture creation threw for {width}x{height}.", ex);
            return null;
        }
    }

    /// <summary>
    /// Everything except the user interface layer and the mod's HUD layer,
    /// so the operator's own screens are not captured.
    /// </summary>
    private static int DefaultCullingMask()
        => ~(1 << UiLayer) & ~ModLayers.HudBit;

    /// <summary>
    /// Draw the lens once, either with an explicit render or, if that is
    /// unavailable, by enabling the camera for a single frame.
    /// </summary>
    public bool RenderOnce()
    {
        if (_disposed || _camera == null || _target == null)
        {
            return false;
        }
        // While a pipeline or photo render holds the camera, this returns false without drawing,
        // because a render here would use whatever target the camera currently points at.
        if (_pipelineArmed) return false;
        ExcludeOperatorBadge();
        if (_useExplicitRender)
        {
            try
            {
                // The finally block reveals again even if Render throws.
                FootageCloak.Conceal();
                try
                {
                    _camera.Render();
                }
                finally
                {
                    FootageCloak.Reveal();
                }
                // Camera.Render has finished by this point, so the warp can be drawn without
                // waiting for a later frame.
                RenderFisheyeNow(_target);
                return true;
            }
            catch (Exception ex)
            {
                // Once Camera.Render has failed, never call it again.
                _useExplicitRender = false;
                ModLog.Warn($"Explicit camera rendering is unavailable on this build; " +
                            $"falling back to single-frame enabling. {ModLog.Describe(ex)}");
            }
        }
        _camera.enabled = true;
        ArmFisheye(_target);
        // Keeps the camera enabled one more frame: the next EndFrame only counts 1 down to 0, and
        // the one after that switches the camera off.
        _autoRenderFramesRemaining = 1;
        return true;
    }

    /// <summary>
    /// Arm the camera so the pipeline renders it; it stays enabled until
    /// DisarmPipelineRender is called.
    /// </summary>
    public void ArmPipelineRender()
    {
        if (_disposed || _camera == null || _target == null)
        {
            return;
        }
        _pipelineArmed = true;
        ExcludeOperatorBadge();
        _camera.enabled = true;
        ArmFisheye(_target);
    }

    /// <summary>
    /// The HUD layer to keep out of every lens. Checked before every render
    /// rather than trusted to construction.
    /// </summary>
    private void ExcludeOperatorBadge()
    {
        if (_camera == null)
        {
            return;
        }
        int bit = ModLayers.HudBit;
        // The mask is changed and a warning logged only when the HUD bit is actually set.
        if ((_camera.cullingMask & bit) == 0)
        {
            return;
        }
        _camera.cullingMask &= ~bit;
        ModLog.Warn($"The operator's badge layer had been added to lens '{_owner?.name}'; removed it before capture.");
    }

    public void DisarmPipelineRender()
    {
        if (_disposed || _camera == null)
        {
            return;
        }
        _pipelineArmed = false;
        if (_camera.enabled)
        {
            _camera.enabled = false;
        }
        // A fisheye buffer armed for the finished frame is drawn now, then
        // any pending request is dropped.
        FlushFisheye();
        // A request armed in the current frame is still pending after the flush above, so it is
        // discarded here without being drawn.
        _fisheyePending = null;
    }

    /// <summary>
    /// Per-frame pacing for the single-frame enabling fallback: draws any
    /// pending fisheye and switches the camera off once its scheduled
    /// renders are done.
    /// </summary>
    public void EndFrame()
    {
        // Does nothing while explicit rendering works; the pacing below applies only after the
        // fallback has taken over.
        if (_disposed || _camera == null || _useExplicitRender)
        {
            return;
        }
        FlushFisheye();
        // Stay enabled for the scheduled catch-up renders.
        if (_autoRenderFramesRemaining > 0)
        {
            _autoRenderFramesRemaining--;
            return;
        }
        if (_camera.enabled)
        {
            _camera.enabled = false;
        }
    }

    /// <summary>Switches the lens object on or off while keeping the camera alive.</summary>
    public void SetActive(bool active)
    {
        if (_owner != null)
        {
            _owner.SetActive(active);
        }
    }

    // Cleared the first time Camera.Render throws; from then on the lens
    // renders by enabling the camera for single frames.
    private bool _useExplicitRender = true;

    private void ReleaseTarget()
    {
        try
        {
            if (_camera != null)
            {
                // The camera is detached before its textures are destroyed, so it never points at
                // a destroyed texture.
                _camera.targetTexture = null;
            }
            _fisheyePending = null;
            DestroyAll(_warpTargets);
            _warpTargets = null;
            DestroyTarget(_warpSingle);
            _warpSingle = null;
            if (_targets != null)
            {
                for (int i = 0; i < _targets.Length; i++)
                {
                    DestroyTarget(_targets[i]);
                }
                _targets = null;
                _targetIndex = 0;
                _target = null;
                // The ring path returns early, but the finally block below still clears _target.
                return;
            }
            DestroyTarget(_target);
        }
        catch (Exception ex)
        {
            ModLog.Debug(() => $"Render texture release failed: {ModLog.Describe(ex)}");
        }
        finally
        {
            _target = null;
        }
    }

    private static void DestroyTarget(RenderTexture texture)
    {
        if (texture == null)
        {
            return;
        }
        // Release before Destroy so the GPU memory is freed immediately.
        texture.Release();
        UnityEngine.Object.Destroy(texture);
    }

    private static void ClearTarget(RenderTexture texture)
    {
        try
        {
            var previous = RenderTexture.active;
            try
            {
                RenderTexture.active = texture;
                // Clears colour only, to opaque black; depth is left as it was.
                GL.Clear(false, true, new Color(0f, 0f, 0f, 1f));
            }
            finally
            {
                RenderTexture.active = previous;
            }
        }
        catch (Exception ex)
        {
            ModLog.Debug(() => $"Could not clear the photo target: {ModLog.Describe(ex)}");
        }
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        // Set first so a second Dispose returns early and the guards in the other methods see it.
        _disposed = true;
        // After this, BelongsToMod no longer reports the camera.
        LiveCameras.Remove(_camera);
        FootageCloak.UnregisterLens(_camera);
        ReleaseTarget();
        ReleasePhotoTarget();
        _fisheye?.Dispose();
        _fisheye = null;
        _camera = null;
        if (_owner != null)
        {
            try
            {
                UnityEngine.Object.Destroy(_owner);
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => $"Lens object destroy failed: {ModLog.Describe(ex)}");
            }
        }
    }
}
