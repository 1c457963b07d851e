/*
 * Manages one spawned camera object. It builds a scaled model, a lens and several display surfaces
 * under a mount child of the body, then drives them from two entry points. FixedTick runs each
 * physics step and moves the rigidbody from the active preset, unless the camera is held, mounted,
 * frozen or owned by another Fusion player, checked in that order. Tick runs each frame and
 * refreshes the rear preview, side screen, readout, tally light and nameplates on their own
 * timers. The recording and photo calls share the lens's targets with the preview, so while the
 * camera is a recording source the preview stops rendering on its own. Dispose tears down every
 * display and the mount, then removes the body through Fusion, its pool or Destroy.
 */
using System;
using System.Collections.Generic;
using BonelabCinematicCamera.Camera.Presets;
using BonelabCinematicCamera.Core;
using BonelabCinematicCamera.Fusion;
using BonelabCinematicCamera.Rendering;
using BonelabCinematicCamera.UI;
using UnityEngine;
using UnityEngine.Rendering;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace BonelabCinematicCamera.Camera
{
    /// <summary>
    /// One spawned cinematic camera: the physical body, the lens rig, its
    /// displays, and the preset currently steering it.
    ///
    /// The class owns the resources it creates (displays, the lens, the
    /// mount). <see cref="Dispose"/> releases all of them and removes the
    /// body.
    /// </summary>
    public sealed class CinematicCameraInstance : IDisposable
    {
        private readonly int _id;
        private readonly ModSettings _settings;
        private readonly CameraAssets _assets;
        private readonly SideHandles.HandleSet _handles;
        private readonly PlayerReference _player;
        /// <summary>
        /// The body object. It is either spawned for this instance or handed in, as _ownsRoot
        /// records, and ReleaseBody picks how to remove it from that flag and the Fusion id.
        /// </summary>
        private readonly GameObject _root;
        /// <summary>
        /// Child of the root that holds the model, lens, screens and handles, so scaling it in
        /// UpdateModelScaleForPreset resizes all of them together; Dispose destroys it before
        /// releasing the body.
        /// </summary>
        private readonly GameObject _mount;
        /// <summary>
        /// The "Body" mesh object made by BuildModel; only ReportRenderState reads it.
        /// </summary>
        private readonly GameObject _modelChild;
        private readonly GrabComponents _grab;
        private readonly CameraLayout _layout;
        /// <summary>
        /// True when this instance created the body: the constructor then finishes grab activation,
        /// and ReleaseBody destroys it instead of returning it to a pool.
        /// </summary>
        private readonly bool _ownsRoot;
        /// <summary>
        /// Zero means the camera is not shared over Fusion; IsFusionNetworked, BuildNetworkState
        /// and ReleaseBody all branch on zero.
        /// </summary>
        private readonly ushort _fusionEntityId;

        private readonly LensRig _lens;
        /// <summary>
        /// Renderers switched off by CaptureAndHideRenderers, each with its enabled flag from
        /// before the first hide; RestoreHiddenRenderers puts those flags back and empties the
        /// list.
        /// </summary>
        private readonly List<RendererVisibilityState> _hiddenRenderers = new List<RendererVisibilityState>();
        private readonly SelfieMonitorAnimator _selfieAnimator = new SelfieMonitorAnimator();
        private LookPreview _lookPreview;
        /// <summary>
        /// Set on every Tick to the recording's elapsed time in microseconds while recording,
        /// otherwise to unscaled game time in microseconds, and handed to the look preview.
        /// </summary>
        private long _lookTimestampMicros;
        /// <summary>
        /// The look the preview was last invalidated for; a different current look makes
        /// TickLookPreview invalidate the preview before the next tick.
        /// </summary>
        private BakedVisualLook _lookPreviewShowing = BakedVisualLook.None;
        /// <summary>
        /// The texture the rear screen is currently showing, so the same
        /// texture is not pushed to the screen again.
        /// </summary>
        private Texture _rearScreenTexture;
        /// <summary>
        /// Rear screen shows the lens or look texture; the overlay below it has the same size and
        /// shows the readout canvas.
        /// </summary>
        private DisplaySurface _rearScreen;
        private DisplaySurface _rearOverlay;
        /// <summary>
        /// Lit tint shows the recording state; it stays out of the hidden-renderer list so it can
        /// act as a locator while the body is hidden.
        /// </summary>
        private DisplaySurface _tallyLight;
        /// <summary>
        /// Null whenever the side display is turned off in settings; BuildSideDisplay replaces it
        /// and DisposeSideDisplay clears it.
        /// </summary>
        private DisplaySurface _sideScreen;
        private DisplaySurface _nameplate;
        private DisplaySurface _nameplateBack;
        /// <summary>
        /// One canvas feeds both nameplate surfaces, so the front and back always show the same
        /// text.
        /// </summary>
        private HudCanvas _nameplateCanvas;
        /// <summary>
        /// Text last drawn on the nameplate canvas. UpdateNameplate and DrawLocatorTag both compare
        /// against it, so the canvas is redrawn only when the label changes, including when
        /// switching between the player label and the locator label.
        /// </summary>
        private string _lastNameplateText;
        /// <summary>
        /// Null when no usable name was given; the nameplate then resolves the owner from the
        /// holding hand, and the network state uses the local username.
        /// </summary>
        private readonly string _creatorUsername;
        private readonly CameraReadout _readout;
        /// <summary>
        /// One preset object per kind, created once in the constructor; FindPreset searches it and
        /// falls back to the first entry.
        /// </summary>
        private readonly ICameraPreset[] _presets;

        private ICameraPreset _activePreset;

        /// <summary>
        /// Seconds since the last preview render; writing float.MaxValue makes the next
        /// UpdatePreview render at once instead of waiting a full interval.
        /// </summary>
        private float _previewAccumulator;
        private float _sideAccumulator;
        /// <summary>
        /// Seconds since the readout was last drawn; it redraws every 0.25 s, and float.MaxValue
        /// forces a redraw on the next Tick.
        /// </summary>
        private float _readoutAccumulator;

        /// <summary>
        /// Local freeze. While it is set, FixedTick pins the root to _frozenPosition and
        /// _frozenRotation, and ApplyKinematicForPreset leaves the body alone.
        /// </summary>
        private bool _frozen;
        /// <summary>
        /// True when another Fusion player froze this camera and told us
        /// (note-freeze). This only drives the HUD and network status.
        /// </summary>
        private bool _frozenByRemoteHolder;
        /// <summary>
        /// Time.frameCount when a recording render was armed, or -1. A value of 0 or more blocks
        /// further scheduling until TakeRenderedFrame or ReleaseRecordingTarget resets it.
        /// </summary>
        private int _renderScheduledFrame = -1;
        /// <summary>
        /// Time.frameCount when a photo was armed, or -1. While it is set, IsPhotoPending is true
        /// and UpdatePreview skips its own renders.
        /// </summary>
        private int _photoScheduledFrame = -1;
        /// <summary>
        /// True when the last drive decision turned gravity off; cleared on freeze and when
        /// authority is lost, and sent to the network as Driven.
        /// </summary>
        private bool _driving;
        /// <summary>
        /// Unscaled time before which TryReclaimAuthority does nothing.
        /// </summary>
        private float _nextReclaimAttempt;
        /// <summary>
        /// Last seen authority value; TrackPhysicsAuthority acts only when the value changes, and
        /// it starts true because offline play always has authority.
        /// </summary>
        private bool _hadAuthority = true;
        private Vector3 _frozenPosition;
        private Quaternion _frozenRotation;
        /// <summary>
        /// Non-null while mounted. The mount supplies the pose that SnapToSurface copies onto the
        /// body each step and frame.
        /// </summary>
        private SurfaceMount _surface;
        /// <summary>
        /// Set while a mounted camera is held, so the mount pose is captured
        /// again where it is let go.
        /// </summary>
        private bool _surfaceNeedsCapture;
        /// <summary>
        /// The lens target captured when the recording render was scheduled, handed out once by
        /// TakeRenderedFrame.
        /// </summary>
        private RenderTexture _pendingRenderTarget;
        /// <summary>
        /// Layer mask built once from the root's layer and passed into every preset context.
        /// </summary>
        private int _obstacleMask;
        private bool _disposed;

        /// <summary>
        /// Copy of the recorder state with this camera's own fields overwritten before each readout
        /// draw.
        /// </summary>
        private ReadoutModel _readoutModel;
        /// <summary>
        /// Short status text shown in place of the recorder's message; _transientMessageExpiry
        /// holds its remaining seconds.
        /// </summary>
        private string _transientMessage;
        private float _transientMessageExpiry;
        private bool _wasHeldLastFrame;
        /// <summary>
        /// Current hide state. UpdateCameraVisibility changes renderers only when the policy's
        /// answer differs from it.
        /// </summary>
        private bool _cameraVisualsHidden;
        /// <summary>
        /// Set by FixedTick when the preset's motion drives field of view. It is cleared when the
        /// camera is held, mounted or frozen, or the preset changes, so EffectiveFieldOfView falls
        /// back to the settings value.
        /// </summary>
        private bool _presetControlsFieldOfView;
        private float _presetFieldOfView;
        // Scale of the mount while a body-mounted preset is active.
        private const float MountedModelScale = 0.35f;
        /// <summary>
        /// Extra reach beyond the body's largest half extent when searching for a mount surface.
        /// With extents (0.1, 0.05, 0.15) the search reach is 0.15 + 0.12 = 0.27.
        /// </summary>
        private const float SurfaceReach = 0.12f;

        public int Id => _id;
        public GameObject Root => _root;
        public Transform Transform => _root == null ? null : _root.transform;
        /// <summary>
        /// False after Dispose, and also once Unity has destroyed the root, since Unity's
        /// overloaded == reports destroyed objects as null.
        /// </summary>
        public bool IsAlive => !_disposed && _root != null;
        public bool IsFusionNetworked => _fusionEntityId != 0;
        public ushort FusionEntityId => _fusionEntityId;
        public LensRig Lens => _lens;
        public GrabComponents Grab => _grab;
        public CameraLayout Layout => _layout;
        public bool IsFrozen => _frozen;
        /// <summary>
        /// True while the camera is mounted on a surface.
        /// </summary>
        public bool IsMounted => _surface != null;
        /// <summary>
        /// True while this camera's render target is lent to a recording.
        /// </summary>
        public bool IsRecordingSource { get; private set; }

        /// <summary>
        /// Asks the grab system each time, so it reflects this moment's grip and is not cached.
        /// </summary>
        public bool IsHeld => GrabSystem.IsHeld(_grab, _root);

        public CameraPreset Preset { get; private set; }

        /// <summary>
        /// A photo counts as pending from BeginPhotoCapture until FinishPhotoCapture or
        /// ReleaseRecordingTarget sets the frame back to -1.
        /// </summary>
        public bool IsPhotoPending => _photoScheduledFrame >= 0;
        public bool AreVisualsHidden => _cameraVisualsHidden;

        /// <summary>
        /// Prefers the grab report, then its warning, and uses fixed text only when there are no
        /// grab components.
        /// </summary>
        public string GrabDiagnostics =>
            _grab?.Report ?? _grab?.Warning ?? "no interaction components";

        /// <summary>
        /// Logs one line about the model's renderer, mesh, shader and world size; the constructor
        /// calls it once after the body is activated.
        /// </summary>
        private void ReportRenderState()
        {
            try
            {
                MeshRenderer renderer = _modelChild != null ? _modelChild.GetComponent<MeshRenderer>() : null;
                MeshFilter filter = _modelChild != null ? _modelChild.GetComponent<MeshFilter>() : null;
                string shader = renderer != null && renderer.sharedMaterial != null && renderer.sharedMaterial.shader != null
                    ? renderer.sharedMaterial.shader.name : "none";
                // Also false when there is no renderer, material or shader, so those cases log the
                // error below with shader "none".
                bool supported = renderer != null && renderer.sharedMaterial != null && renderer.sharedMaterial.shader != null
                    && renderer.sharedMaterial.shader.isSupported;
                // Reads only x because BuildModel applies a uniform scale.
                float scale = _modelChild != null ? _modelChild.transform.localScale.x : 0f;
                ModLog.Info($"Camera visuals: renderer={(renderer != null && renderer.enabled)} " +
                            $"mesh={(filter != null && filter.sharedMesh != null)} " +
                            $"shader='{shader}' supported={supported} " +
                            $"scale={scale:0.0000} " +
                            $"worldBounds={(renderer != null ? renderer.bounds.size.ToString("0.000") : "n/a")}");
                if (!supported)
                {
                    ModLog.Error($"The camera body's shader ('{shader}') is not supported by the "
                        + $"active render pipeline, so the model will be invisible. {ShaderLibrary.Diagnostics}");
                }
            }
            catch (Exception ex)
            {
                // Failures here are logged only at debug level, so a diagnostic problem never
                // stops construction.
                ModLog.Debug(() => "Could not report the render state: " + ModLog.Describe(ex));
            }
        }

        /// <summary>
        /// Hides the camera body's renderers (but not the tally light and
        /// nameplates) when the visibility policy asks for it; the lens and
        /// grabs stay active.
        /// </summary>
        private void UpdateCameraVisibility()
        {
            if (_mount == null)
            {
                return;
            }

            // Stays infinite when there is no valid player, so the policy is given no nearby head.
            float headDistance = float.PositiveInfinity;
            if (_player.IsValid && _root != null)
            {
                headDistance = Vector3.Distance(_root.transform.position, _player.HeadPosition);
            }

            // With AutoHideCameraBody off, the answer is always false, which restores any
            // renderers that were hidden earlier.
            bool shouldHide = _settings.AutoHideCameraBody && CameraVisibilityPolicy.ShouldHide(
                Preset,
                IsHeld,
                _player.IsValid,
                _activePreset != null && _activePreset.RequiresKinematic,
                headDistance,
                _cameraVisualsHidden);
            // Nothing to do when the state already matches, which keeps the renderer walk off the
            // per-frame path.
            if (shouldHide == _cameraVisualsHidden)
            {
                return;
            }

            _cameraVisualsHidden = shouldHide;
            if (shouldHide)
            {
                CaptureAndHideRenderers();
                ModLog.Debug(() => $"Camera {_id} visuals hidden for {Preset}; lens and grabs remain active.");
                return;
            }

            RestoreHiddenRenderers();
            // After the body reappears, the preview and readout redraw on the next Tick instead of
            // waiting out their intervals.
            _previewAccumulator = float.MaxValue;
            _readoutAccumulator = float.MaxValue;
            ModLog.Debug(() => $"Camera {_id} visuals restored for {Preset}.");
        }

        /// <summary>
        /// Switches off every mesh renderer under the mount except the tally light and the two
        /// nameplates, recording each one's prior state first.
        /// </summary>
        private void CaptureAndHideRenderers()
        {
            if (_mount == null)
            {
                return;
            }

            try
            {
                GameObject tallyObject = _tallyLight != null ? _tallyLight.GameObject : null;
                GameObject nameplateObject = _nameplate != null ? _nameplate.GameObject : null;
                GameObject nameplateBackObject = _nameplateBack != null ? _nameplateBack.GameObject : null;
                // The true argument includes inactive children, so renderers on disabled objects
                // are recorded as well.
                Il2CppArrayBase<MeshRenderer> renderers = _mount.GetComponentsInChildren<MeshRenderer>(true);
                for (int i = 0; i < renderers.Length; i++)
                {
                    MeshRenderer renderer = renderers[i];
                    if (renderer == null)
                    {
                        continue;
                    }

                    GameObject rendererObject = renderer.gameObject;
                    // These three stay visible so UpdateTally and DrawLocatorTag can still mark
                    // where a hidden camera is.
                    if ((tallyObject != null && rendererObject == tallyObject)
                        || (nameplateObject != null && rendererObject == nameplateObject)
                        || (nameplateBackObject != null && rendererObject == nameplateBackObject))
                    {
                        continue;
                    }

                    // Renderers already in the list keep their first WasEnabled. A second hide
                    // therefore cannot record false over a renderer that was originally on.
                    int rendererId = renderer.GetInstanceID();
                    bool found = false;
                    for (int j = 0; j < _hiddenRenderers.Count; j++)
                    {
                        if (_hiddenRenderers[j].InstanceId == rendererId)
                        {
                            found = true;
                            break;
                        }
                    }

                    if (!found)
                    {
                        _hiddenRenderers.Add(new RendererVisibilityState
                        {
                            InstanceId = rendererId,
                            Renderer = renderer,
                            WasEnabled = renderer.enabled,
                        });
                    }

                    if (renderer.enabled)
                    {
                        renderer.enabled = false;
                    }
                }
            }
            catch (Exception ex)
            {
                // Any exception stops the walk for this call; renderers already switched off stay
                // in the list and are restored later.
                ModLog.Debug(() => "Could not suppress camera visuals: " + ModLog.Describe(ex));
            }
        }

        /// <summary>
        /// Puts each recorded renderer back to its prior enabled flag, then forgets them all.
        /// </summary>
        private void RestoreHiddenRenderers()
        {
            for (int i = 0; i < _hiddenRenderers.Count; i++)
            {
                RendererVisibilityState state = _hiddenRenderers[i];
                // Each renderer is restored in its own try, so one failure does not stop the rest
                // from being restored.
                try
                {
                    // Renderers destroyed since they were hidden compare equal to null and are
                    // skipped.
                    if (state.Renderer != null)
                    {
                        state.Renderer.enabled = state.WasEnabled;
                    }
                }
                catch (Exception ex)
                {
                    ModLog.Debug(() => "Could not restore a camera renderer: " + ModLog.Describe(ex));
                }
            }

            _hiddenRenderers.Clear();
        }

        /// <summary>
        /// One hidden renderer: its instance id for the duplicate check, the renderer itself, and
        /// whether it was enabled before the first hide.
        /// </summary>
        private sealed class RendererVisibilityState
        {
            public int InstanceId;
            public MeshRenderer Renderer;
            public bool WasEnabled;
        }

        /// <summary>
        /// Builds a camera instance. The caller supplies the spawned (or
        /// inherited) object and its resolved grab components.
        /// </summary>
        public CinematicCameraInstance(
            int id,
            ModSettings settings,
            CameraAssets assets,
            PlayerReference player,
            GameObject root,
            GrabComponents grab,
            CameraLayout layout,
            bool ownsRoot,
            HandleAssets handleAssets = null,
            string creatorUsername = null,
            ushort fusionEntityId = 0)
        {
            // Settings, assets, player, root and layout are required. Grab may be null, and every
            // later use of it goes through a null check or null-conditional.
            _id = id;
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _assets = assets ?? throw new ArgumentNullException(nameof(assets));
            _player = player ?? throw new ArgumentNullException(nameof(player));
            _root = root ?? throw new ArgumentNullException(nameof(root));
            _grab = grab;
            _layout = layout ?? throw new ArgumentNullException(nameof(layout));
            _ownsRoot = ownsRoot;
            _fusionEntityId = fusionEntityId;
            // Blank names become null so later code can fall back; other names are cleaned with
            // "Player" as their fallback.
            _creatorUsername = string.IsNullOrWhiteSpace(creatorUsername)
                ? null
                : FusionDisplayNames.CleanUsername(creatorUsername, "Player");
            _obstacleMask = ObstacleAvoidance.BuildObstacleMask(_root.layer);

            // The mount sits at the layout centre, so the model, lens and screens are positioned
            // relative to the body's centre rather than its pivot.
            _mount = new GameObject("CinematicCameraMount");
            _mount.transform.SetParent(_root.transform, false);
            _mount.transform.localPosition = _layout.Centre;
            _mount.transform.localRotation = Quaternion.identity;
            _mount.layer = _root.layer;

            // The model is scaled so its bounds fit the layout's box.
            float fitScale = _layout.FitScaleFor(assets.ModelBounds.size);
            _modelChild = BuildModel(_mount.transform, assets, fitScale, _root.layer);
            // Registered here and unregistered in Dispose before the lens is released.
            FootageCloak.Register(_mount);

            // Handles exist only when handle assets are given; otherwise _handles stays null and
            // Dispose skips it.
            if (handleAssets != null)
            {
                _handles = SideHandles.Attach(
                    _mount, _grab, handleAssets, _layout.HalfExtents, Vector3.zero, out string detail);
                ModLog.Info("Camera handles: " + detail);
            }

            // Lens index 0 and a warp material factory from the same assets as the screens.
            _lens = new LensRig(_mount.transform, _layout.LensLocalPosition, "CinematicCameraLens", 0)
            {
                WarpMaterialFactory = assets.CreateScreenMaterial,
            };
            _lens.FieldOfView = settings.FieldOfView;
            _lens.FisheyeStrength = settings.FisheyeStrength;
            // The target is created lazily, when the preview first renders.

            _rearScreen = new DisplaySurface(
                _mount.transform,
                "RearScreen",
                _layout.RearScreenLocalPosition,
                Quaternion.identity,
                _layout.RearScreenSize,
                assets.CreateScreenMaterial("RearScreenMat"));

            _rearOverlay = new DisplaySurface(
                _mount.transform,
                "RearOverlay",
                _layout.RearOverlayLocalPosition,
                Quaternion.identity,
                _layout.RearScreenSize,
                assets.CreateOverlayMaterial("RearOverlayMat"));

            _tallyLight = new DisplaySurface(
                _mount.transform,
                "TallyLight",
                _layout.TallyLocalPosition,
                _layout.TallyLocalRotation,
                _layout.TallySize,
                assets.CreateOverlayMaterial("TallyMat"));
            // Starts as the dim idle tint until the first UpdateTally.
            _tallyLight.SetTint(new Color(0.15f, 0.02f, 0.02f, 0.55f));

            // The readout canvas is twice as wide as it is tall. A preview height of 720 is
            // clamped to 384, giving 768×384, and a height of 96 is raised to 128, giving 256×128.
            int hudHeight = Mathf.Clamp(ModSettings.PreviewPixelHeight(settings.PreviewResolution), 128, 384);
            _readout = new CameraReadout(hudHeight * 2, hudHeight);
            _rearOverlay.SetTexture(_readout.Texture);

            // Front and back plates share one spot above the body; the back one is turned 180°.
            // Both stay hidden until UpdateNameplate or DrawLocatorTag shows them.
            _nameplate = new DisplaySurface(
                _mount.transform,
                "CameraNameplateFront",
                new Vector3(0f, _layout.HalfExtents.y + 0.04f, 0f),
                Quaternion.identity,
                new Vector2(0.34f, 0.052f),
                assets.CreateOverlayMaterial("CameraNameplateFrontMat"));
            _nameplateBack = new DisplaySurface(
                _mount.transform,
                "CameraNameplateBack",
                new Vector3(0f, _layout.HalfExtents.y + 0.04f, 0f),
                Quaternion.Euler(0f, 180f, 0f),
                new Vector2(0.34f, 0.052f),
                assets.CreateOverlayMaterial("CameraNameplateBackMat"));
            _nameplateCanvas = new HudCanvas(512, 52, "CameraNameplateCanvas");
            _nameplate.Visible = false;
            _nameplateBack.Visible = false;

            // The first entry is the fallback FindPreset returns for a kind with no match.
            _presets = new ICameraPreset[]
            {
                new FreeCameraPreset(),
                new HeadTrackingPreset(),
                new OrbitCameraPreset(),
                new DollyFollowPreset(),
                new CraneRisePreset(),
                new LowAngleChasePreset(),
                new GunSideTrackingPreset(),
                new OverShoulderPreset(),
                new TopDownPreset(),
                new RailPassPreset(),
                new HandheldDocumentaryPreset(),
                new HeroRevealPreset(),
                new HeadCamPreset(),
                new BodyCamPreset(),
                new CameraShakePreset(),
                new DollyZoomPreset(),
                new CrashZoomPreset(),
                new WhipPanPreset(),
                new DroneSwoopPreset(),
                new DutchOrbitPreset(),
                new ImpactCamPreset(),
                new SecurityCameraPreset(),
                new SpectatorChasePreset(),
            };

            // The active preset's kind comes from settings, but the preset object is looked up by
            // kind, so an unmatched kind runs the first preset while Preset keeps the requested
            // value.
            Preset = settings.CurrentPreset;
            _activePreset = FindPreset(Preset);

            BuildSideDisplay();

            // The root is activated before grab activation and preset entry, so those steps see a
            // live object.
            if (!_root.activeSelf)
            {
                _root.SetActive(true);
            }

            if (_ownsRoot)
            {
                // Only a body this instance created gets its grab activation finished here.
                GrabSystem.FinishActivation(_grab, _root);
            }

            ReportRenderState();

            // The preset is entered first, so ApplyKinematicForPreset reads the new preset's
            // RequiresKinematic, and visibility is judged after the physics state is set.
            _activePreset.Enter(BuildContext());
            ApplyKinematicForPreset();
            UpdateCameraVisibility();
        }

        /// <summary>
        /// Creates a mesh object under the mount with a uniform scale, on the body's layer, with
        /// shadow casting and receiving turned on.
        /// </summary>
        private static GameObject BuildModel(Transform parent, CameraAssets assets, float scale, int layer)
        {
            GameObject body = new GameObject("Body");
            body.transform.SetParent(parent, false);
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            body.transform.localScale = Vector3.one * scale;
            body.layer = layer;

            MeshFilter filter = body.AddComponent<MeshFilter>();
            filter.sharedMesh = assets.Mesh;

            MeshRenderer renderer = body.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = assets.BodyMaterial;
            renderer.shadowCastingMode = ShadowCastingMode.On;
            renderer.receiveShadows = true;
            renderer.reflectionProbeUsage = ReflectionProbeUsage.BlendProbes;

            return body;
        }

        /// <summary>
        /// Disposes any existing side screen first, so calling this again replaces the screen
        /// instead of stacking a second one.
        /// </summary>
        private void BuildSideDisplay()
        {
            DisposeSideDisplay();
            if (!_settings.SideDisplayEnabled)
            {
                return;
            }

            bool right = _settings.SideDisplaySide == SideDisplaySide.Right;
            _sideScreen = new DisplaySurface(
                _mount.transform,
                "SideScreen",
                _layout.SideScreenLocalPosition(right),
                _layout.SideScreenLocalRotation(right),
                _layout.SideScreenSize,
                _assets.CreateScreenMaterial("SideScreenMat"));
            // Starts hidden; UpdateSideDisplay shows it only when the selfie animator reports it
            // as expanded.
            _sideScreen.Visible = false;

            // The animator gets the layout's size as its base and is reset, so a rebuilt screen
            // does not inherit an old expansion state.
            _selfieAnimator.SetBaseSize(_layout.SideScreenSize);
            _selfieAnimator.Reset();
            float bright = _settings.SideBrightness;
            _sideScreen.SetTint(new Color(bright, bright, bright, 1f));
        }

        private void DisposeSideDisplay()
        {
            _sideScreen?.Dispose();
            _sideScreen = null;
        }

        /// <summary>
        /// Linear search by kind; any kind with no match gets _presets[0].
        /// </summary>
        private ICameraPreset FindPreset(CameraPreset kind)
        {
            foreach (ICameraPreset preset in _presets)
            {
                if (preset.Kind == kind)
                {
                    return preset;
                }
            }

            return _presets[0];
        }

        /// <summary>
        /// Snapshot of the player and body pose for the preset. The radius passed is the larger
        /// horizontal half extent (x or z), so height does not count.
        /// </summary>
        private PresetContext BuildContext()
        {
            return _player.BuildContext(
                _settings,
                _root.transform.position,
                _root.transform.rotation,
                _obstacleMask,
                Mathf.Max(_layout.HalfExtents.x, _layout.HalfExtents.z));
        }

        /// <summary>
        /// The preset's clamped value while a preset drives field of view, otherwise the settings
        /// value.
        /// </summary>
        private float EffectiveFieldOfView
        {
            get { return _presetControlsFieldOfView ? _presetFieldOfView : _settings.FieldOfView; }
        }

        /// <summary>
        /// Per-physics-step driving: applies the active preset's motion to
        /// the rigidbody.
        /// </summary>
        public void FixedTick(float fixedDeltaTime)
        {
            if (!IsAlive)
            {
                return;
            }

            // Runs first, so every later step works on the current rigidbody if the game replaced
            // it.
            RebindIfRebuilt();

            // While connected and owned by another player, a local freeze is dropped and nothing
            // is driven, leaving the owner's simulation in charge.
            if (FusionCompatibility.IsConnected && !FusionPropNetwork.IsLocallyOwned(_fusionEntityId))
            {
                ReleaseFreezeForOwnershipTransfer();
                return;
            }

            // A held camera is never driven. A mounted one is flagged so the mount pose is
            // captured again once it is let go.
            if (IsHeld)
            {
                _presetControlsFieldOfView = false;
                if (_surface != null)
                {
                    _surfaceNeedsCapture = true;
                }
                return;
            }

            if (_surface != null)
            {
                // Mounted: hold the captured surface pose.
                _presetControlsFieldOfView = false;
                // Capture happens on the first unheld step after a hold, so the camera stays where
                // it was let go.
                if (_surfaceNeedsCapture)
                {
                    _surfaceNeedsCapture = false;
                    _surface.Capture(_root.transform);
                }
                SnapToSurface(visual: false);
                return;
            }

            // The pose is rewritten every step so nothing can drift a frozen body.
            if (_frozen)
            {
                _presetControlsFieldOfView = false;
                if (_root != null)
                {
                    _root.transform.SetPositionAndRotation(_frozenPosition, _frozenRotation);
                }
                return;
            }

            // Presets that do not need a kinematic body leave motion to physics; the field-of-view
            // flag then keeps its last value.
            if (_activePreset == null || !_activePreset.RequiresKinematic)
            {
                return;
            }

            PresetContext context = BuildContext();
            PresetMotion motion = _activePreset.Evaluate(context, fixedDeltaTime);
            _presetControlsFieldOfView = motion.DrivesFieldOfView;
            if (motion.DrivesFieldOfView)
            {
                // Preset field of view is kept between 20° and 120°; a request of 150 becomes 120.
                _presetFieldOfView = Mathf.Clamp(motion.FieldOfView, 20f, 120f);
            }

            // A motion that only drives field of view stops here after storing it.
            if (!motion.DrivesPosition && !motion.DrivesRotation)
            {
                return;
            }

            Rigidbody body = _grab?.Rigidbody;
            if (body == null)
            {
                return;
            }

            if (motion.DrivesPosition)
            {
                // MovePosition and MoveRotation move the body through the physics step rather than
                // teleporting it.
                body.MovePosition(motion.Position);
            }

            if (motion.DrivesRotation)
            {
                body.MoveRotation(motion.Rotation);
            }

            // A kinematic FixedUpdate would zero velocity on its own; this
            // covers non-kinematic-but-scripted cases.
            if (!body.isKinematic)
            {
                if (body.velocity.sqrMagnitude > 0f)
                {
                    body.velocity = Vector3.zero;
                }
                if (body.angularVelocity.sqrMagnitude > 0f)
                {
                    body.angularVelocity = Vector3.zero;
                }
            }
        }

        /// <summary>
        /// Per-frame work: keeps a surface-mounted camera aligned with its
        /// mount, refreshes the preview and readout on their own schedules,
        /// and updates the tally light and nameplates.
        /// </summary>
        public void Tick(float deltaTime, in ReadoutModel recorderState, in PerformanceHints hints)
        {
            if (!IsAlive)
            {
                return;
            }

            if (_surface != null)
            {
                SnapToSurface(visual: true);
            }

            // While recording, 2.5 s elapsed gives 2,500,000 µs; otherwise unscaled time is used,
            // so 12.3 s gives 12,300,000 µs.
            _lookTimestampMicros = recorderState.State == Recording.RecordingState.Recording
                ? (long)(recorderState.Elapsed.TotalMilliseconds * 1000.0)
                : (long)(Time.unscaledTime * 1000000.0);

            ExpireTransientMessage(deltaTime);
            TrackHeldState();
            UpdateModelScaleForPreset();
            UpdateCameraVisibility();
            _readout.AdvanceBlink(deltaTime);
            UpdatePreview(deltaTime, hints);
            UpdateSideDisplay(deltaTime, hints);
            UpdateReadout(deltaTime, recorderState);
            UpdateTally(recorderState.State);
            UpdateNameplate();
            _lens.EndFrame();
        }

        /// <summary>
        /// Rear screen logic: hidden with the body or when disabled. A recording source only shows
        /// what the recording renders, and otherwise the screen renders at most once per interval.
        /// </summary>
        private void UpdatePreview(float deltaTime, in PerformanceHints hints)
        {
            if (_cameraVisualsHidden)
            {
                _rearScreen.Visible = false;
                return;
            }

            // The performance hint can suppress the preview only when this camera is not the
            // recording source.
            if (!_settings.RearPreviewEnabled || (hints.SuppressRearPreview && !IsRecordingSource))
            {
                _rearScreen.Visible = false;
                return;
            }

            _rearScreen.Visible = true;

            // The multiplier is raised to at least 1, so hints can only slow refreshes: an
            // interval of 0.1 s with a multiplier of 3 becomes 0.3 s.
            float interval = ModSettings.RefreshInterval(_settings.PreviewRefreshRate)
                             * Mathf.Max(1f, hints.PreviewIntervalMultiplier);

            // The recording already fills the lens target, so the preview shows it without
            // rendering and without touching the accumulator.
            if (IsRecordingSource)
            {
                TickLookPreview(interval);
                ShowOnRearScreen(DisplayTexture);
                return;
            }

            // While a photo is armed, the screen is left as it is and the accumulator does not
            // advance.
            if (IsPhotoPending)
            {
                return;
            }

            TickLookPreview(interval);
            // Between renders, the last texture stays on screen; ShowOnRearScreen skips the push
            // if nothing changed.
            _previewAccumulator += deltaTime;
            if (_previewAccumulator < interval)
            {
                ShowOnRearScreen(DisplayTexture);
                return;
            }

            _previewAccumulator = 0f;
            int h = ModSettings.PreviewPixelHeight(_settings.PreviewResolution);
            if (LookPreviewWanted)
            {
                // The look preview needs at least 360 rows, so a smaller preview height is raised
                // to 360.
                h = Mathf.Max(h, 360);
            }
            // Width is 16:9 rounded and then forced even by clearing the low bit: a height of 360
            // gives 640, and a height of 130 gives 231.1, rounded to 231, then 230.
            int w = Mathf.RoundToInt(h * 16f / 9f) & ~1;
            if (!_lens.EnsureTarget(w, h, $"CinematicCameraPreview_{_id}"))
            {
                return; // RT allocation failed - keep the previous frame
            }

            // The field of view is applied just before the render, so a preset's value is used for
            // this frame.
            _lens.FieldOfView = EffectiveFieldOfView;
            _lens.RenderOnce();
            ShowOnRearScreen(DisplayTexture);
        }

        /// <summary>
        /// Puts a texture on the rear screen only when it differs from the
        /// one already shown.
        /// </summary>
        private void ShowOnRearScreen(Texture texture)
        {
            // Reference comparison, so re-pushing the same texture every frame costs nothing.
            if (texture == _rearScreenTexture)
            {
                return;
            }
            _rearScreenTexture = texture;
            _rearScreen.SetTexture(texture);
        }

        /// <summary>
        /// True when the viewfinder should show the baked look rather than
        /// the plain lens image.
        /// </summary>
        private bool LookPreviewWanted =>
            !LookPreviewPaused && _settings.PreviewLookOnViewfinder
            && _settings.BakedVisualLook != BakedVisualLook.None;

        /// <summary>
        /// Suspends the look preview on the viewfinder.
        /// </summary>
        public bool LookPreviewPaused { get; set; }

        /// <summary>
        /// The look preview's texture when it is wanted and available;
        /// otherwise the lens target.
        /// </summary>
        private Texture DisplayTexture
        {
            // Falls back to the plain lens target until a look preview exists and has produced a
            // texture.
            get
            {
                Texture target = _lens.Target;
                if (!LookPreviewWanted || _lookPreview == null)
                {
                    return target;
                }
                return _lookPreview.Texture ?? target;
            }
        }

        /// <summary>
        /// Keeps the look preview in step with the lens target and the chosen look; it is only
        /// called from UpdatePreview.
        /// </summary>
        private void TickLookPreview(float interval)
        {
            BakedVisualLook look = _settings.BakedVisualLook;
            if (!LookPreviewWanted)
            {
                // Reset, so the next look-on invalidates the preview.
                _lookPreviewShowing = BakedVisualLook.None;
                return;
            }

            // Created on first use and released only in Dispose.
            if (_lookPreview == null)
            {
                _lookPreview = new LookPreview($"CinematicCameraLook_{_id}");
            }

            // Changing the look, or turning it back on after None was recorded, invalidates the
            // preview before the next tick.
            if (look != _lookPreviewShowing)
            {
                _lookPreview.Invalidate();
                _lookPreviewShowing = look;
            }

            // Interval clamped between 1/15 s and 1/8 s.
            _lookPreview.Tick(_lens.Target, look,
                _settings.BakedLookIntensity, _lookTimestampMicros,
                Mathf.Max(1f / 15f, Mathf.Min(interval, 0.125f)));
        }

        /// <summary>
        /// Shows the side screen only while the selfie animator, fed the head pose and the lens
        /// pose, reports it as expanded; any hide also resets the animator.
        /// </summary>
        private void UpdateSideDisplay(float deltaTime, in PerformanceHints hints)
        {
            if (_sideScreen == null)
            {
                return;
            }

            if (_cameraVisualsHidden)
            {
                _sideScreen.Visible = false;
                _selfieAnimator.Reset();
                return;
            }

            if (hints.SuppressSideDisplay)
            {
                _sideScreen.Visible = false;
                _selfieAnimator.Reset();
                return;
            }

            Vector3 target = _lens.Transform.position;
            // The normal is taken as the opposite of the lens's forward direction.
            Vector3 screenNormal = -_lens.Transform.forward;
            _selfieAnimator.Tick(
                deltaTime,
                _player.HeadPosition,
                _player.HeadForward,
                target,
                screenNormal);
            if (!_selfieAnimator.IsExpanded)
            {
                _sideScreen.Visible = false;
                return;
            }
            _sideScreen.Visible = true;
            // Scale is taken from the animator every frame, so the screen grows and shrinks with
            // its animation.
            _sideScreen.SetLocalScale(_selfieAnimator.AnimatedSize());

            // Until the lens has a target, the screen is shown at size but keeps whatever texture
            // it had.
            if (_lens.Target == null)
            {
                return;
            }

            _sideScreen.SetTexture(DisplayTexture, mirrored: _settings.SideMirrored);
        }

        /// <summary>
        /// Draws the HUD overlay at most every 0.25 s from the recorder state plus this camera's
        /// own flags.
        /// </summary>
        private void UpdateReadout(float deltaTime, in ReadoutModel recorderState)
        {
            if (_cameraVisualsHidden)
            {
                _rearOverlay.Visible = false;
                return;
            }
            _rearOverlay.Visible = true;

            _readoutAccumulator += deltaTime;
            if (_readoutAccumulator < 0.25f)
            {
                return;
            }

            _readoutAccumulator = 0f;

            _readoutModel = recorderState;
            // A mounted camera is shown as frozen on the HUD, as it is in BuildNetworkState.
            _readoutModel.IsFrozen = _frozen || _surface != null;
            _readoutModel.IsHeld = IsHeld;
            _readoutModel.Preset = Preset;
            _readoutModel.ShowDebug = _settings.ShowDebugInfo;
            _readoutModel.PreciseTimer = _settings.PreciseTimer;

            // A transient message replaces the recorder's status until it expires.
            if (!string.IsNullOrEmpty(_transientMessage))
            {
                _readoutModel.StatusMessage = _transientMessage;
            }

            _readout.Draw(_readoutModel);
        }

        /// <summary>
        /// Three cases. With the body hidden and not body-mounted, the light is a steady on/off
        /// locator. With the body hidden and body-mounted, it appears only while recording or
        /// arming. With the body visible, it is always shown.
        /// </summary>
        private void UpdateTally(Recording.RecordingState state)
        {
            if (_cameraVisualsHidden)
            {
                bool bodyMounted = CameraVisibilityPolicy.IsBodyMounted(Preset);
                if (!bodyMounted)
                {
                    _tallyLight.Visible = true;
                    bool isRecording = state == Recording.RecordingState.Recording;
                    _tallyLight.SetTint(isRecording
                        ? new Color(0.92f, 0.16f, 0.13f, 0.95f)
                        : new Color(0.12f, 0.02f, 0.02f, 0.45f));
                    return;
                }

                bool recording = state == Recording.RecordingState.Recording;
                bool countdown = state == Recording.RecordingState.Countdown
                                 || state == Recording.RecordingState.Preparing;
                if (!recording && !countdown)
                {
                    _tallyLight.Visible = false;
                    return;
                }

                _tallyLight.Visible = true;
                // Pulse brightness runs from 0.3 to 1.0; sin(6t) repeats about every 1.05 s.
                float pulse = 0.65f + 0.35f * Mathf.Sin(Time.time * 6f);
                _tallyLight.SetTint(recording
                    ? new Color(pulse, pulse * 0.12f, pulse * 0.12f, 0.95f)
                    : new Color(
                        1f,
                        0.7f,
                        0.1f,
                        countdown && Mathf.Sin(Time.time * 16f) > 0f ? 1f : 0.5f));
                return;
            }

            _tallyLight.Visible = true;

            bool record = state == Recording.RecordingState.Recording;
            bool arming = state == Recording.RecordingState.Countdown
                          || state == Recording.RecordingState.Preparing;
            if (record)
            {
                float pulse = 0.65f + 0.35f * Mathf.Sin(Time.time * 6f);
                _tallyLight.SetTint(new Color(pulse, pulse * 0.12f, pulse * 0.12f, 0.95f));
            }
            else if (arming)
            {
                // Blink is 1 or 0.3, so the test below picks bright amber or dim amber on the same
                // 0.39 s cycle.
                float blink = Mathf.Sin(Time.time * 16f) > 0f ? 1f : 0.3f;
                _tallyLight.SetTint(blink > 0.5f
                    ? new Color(1f, 0.7f, 0.1f, 1f)
                    : new Color(0.3f, 0.18f, 0.02f, 0.5f));
            }
            else
            {
                _tallyLight.SetTint(new Color(0.12f, 0.02f, 0.02f, 0.45f));
            }
        }

        /// <summary>
        /// With the body hidden, a body-mounted preset hides the plates and any other preset shows
        /// the locator tag. Otherwise the plates are shown only in a Fusion session.
        /// </summary>
        private void UpdateNameplate()
        {
            if (_nameplateCanvas == null || _nameplate == null || _nameplateBack == null)
            {
                return;
            }

            if (_cameraVisualsHidden)
            {
                if (CameraVisibilityPolicy.IsBodyMounted(Preset))
                {
                    _nameplate.Visible = false;
                    _nameplateBack.Visible = false;
                    return;
                }

                DrawLocatorTag();
                return;
            }

            if (!FusionCompatibility.IsConnected)
            {
                _nameplate.Visible = false;
                _nameplateBack.Visible = false;
                return;
            }

            // The label uses the creator's name when known, otherwise the owner resolved from the
            // holding hand.
            string label = FusionDisplayNames.Camera(!string.IsNullOrEmpty(_creatorUsername)
                ? _creatorUsername
                : FusionCompatibility.ResolveOwnerUsername(_root, HoldingHand));
            Color32 color = (Color32)FusionCompatibility.GetNameTagColor();
            // Only a label change redraws; the colour is read every frame but takes effect on the
            // next redraw.
            if (!string.Equals(label, _lastNameplateText, StringComparison.Ordinal))
            {
                _lastNameplateText = label;
                _nameplateCanvas.Clear(new Color32(0, 0, 0, 0));
                int scale = 2;
                // Each character is 6 px wide at scale 1, so 5 characters at scale 2 take 60 px
                // and start at x = (512 − 60) / 2 = 226. y = (52 − 16) / 2 = 18, and labels wider
                // than the canvas start at x = 2.
                int textWidth = label.Length * 6 * scale;
                int x = Math.Max(2, (_nameplateCanvas.Width - textWidth) / 2);
                int y = Math.Max(2, (_nameplateCanvas.Height - 8 * scale) / 2);
                // A dark copy one pixel down and to the right is drawn first as a drop shadow.
                _nameplateCanvas.DrawText(x + 1, y + 1, label, new Color32(0, 0, 0, 200), scale);
                _nameplateCanvas.DrawText(x, y, label, color, scale);
                _nameplateCanvas.Apply();
                _nameplate.SetTexture(_nameplateCanvas.Texture);
                _nameplateBack.SetTexture(_nameplateCanvas.Texture);
            }

            _nameplate.Visible = true;
            _nameplateBack.Visible = true;
            BillboardNameplates();
        }

        /// <summary>
        /// Draws a red dot and a short label naming the preset's role; it is used while the body is
        /// hidden.
        /// </summary>
        private void DrawLocatorTag()
        {
            string label = LocatorLabel();
            if (!string.Equals(label, _lastNameplateText, StringComparison.Ordinal))
            {
                _lastNameplateText = label;
                _nameplateCanvas.Clear(new Color32(0, 0, 0, 0));
                // The dot is centred at (30, 26) with radius 12, and the text starts at x = 54,
                // clear of the dot.
                _nameplateCanvas.FillCircle(30, _nameplateCanvas.Height / 2, 12, new Color32(235, 55, 45, 255));
                int scale = 2;
                int x = 54;
                // On the 52 px canvas, y = (52 − 14) / 2 = 19.
                int y = Math.Max(2, (_nameplateCanvas.Height - 7 * scale) / 2);
                _nameplateCanvas.DrawText(x + 1, y + 1, label, new Color32(0, 0, 0, 200), scale);
                _nameplateCanvas.DrawText(x, y, label, new Color32(240, 240, 240, 255), scale);
                _nameplateCanvas.Apply();
                _nameplate.SetTexture(_nameplateCanvas.Texture);
                _nameplateBack.SetTexture(_nameplateCanvas.Texture);
            }

            _nameplate.Visible = true;
            _nameplateBack.Visible = true;
            BillboardNameplates();
        }

        private string LocatorLabel()
        {
            switch (Preset)
            {
                case CameraPreset.HeadCam: return "HEAD CAM";
                case CameraPreset.BodyCam: return "BODY CAM";
                case CameraPreset.GunSideTracking: return "GUN CAM";
                default: return "CAMERA";
            }
        }

        /// <summary>
        /// Turns the plates each frame relative to the main camera: the front plate's forward
        /// points away from the viewer, the back plate's toward it.
        /// </summary>
        private void BillboardNameplates()
        {
            Transform camera = UnityEngine.Camera.main == null ? null : UnityEngine.Camera.main.transform;
            if (camera == null)
            {
                return;
            }

            if (_nameplate.GameObject != null)
            {
                Vector3 forwardFacing = _nameplate.GameObject.transform.position - camera.position;
                // Skipped when the viewer is almost exactly at the plate, where LookRotation has
                // no usable direction.
                if (forwardFacing.sqrMagnitude > 0.001f)
                {
                    _nameplate.GameObject.transform.rotation = Quaternion.LookRotation(forwardFacing, Vector3.up);
                }
            }

            if (_nameplateBack.GameObject != null)
            {
                Vector3 backFacing = camera.position - _nameplateBack.GameObject.transform.position;
                if (backFacing.sqrMagnitude > 0.001f)
                {
                    _nameplateBack.GameObject.transform.rotation = Quaternion.LookRotation(backFacing, Vector3.up);
                }
            }
        }

        /// <summary>
        /// Acts only on held/released edges: it logs pickups and, on release, records the new
        /// frozen pose and mount pose where the camera was let go.
        /// </summary>
        private void TrackHeldState()
        {
            bool heldNow = IsHeld;
            if (heldNow == _wasHeldLastFrame)
            {
                return;
            }

            _wasHeldLastFrame = heldNow;
            if (heldNow)
            {
                string hand = "unknown";
                // A failure to read handedness only leaves "unknown" in the log line.
                try
                {
                    Hand holdingHand = HoldingHand;
                    if (holdingHand != null)
                    {
                        hand = holdingHand.handedness.ToString();
                    }
                }
                catch
                {
                }

                ModLog.Info($"Camera {_id} picked up ({hand} hand). Controls are now live.");
            }
            else
            {
                // A frozen camera that was moved by hand is frozen again at its new spot, since
                // FixedTick pins to these values.
                if (_frozen && _root != null)
                {
                    _frozenPosition = _root.transform.position;
                    _frozenRotation = _root.transform.rotation;
                }

                // Capture the mount pose again where the camera was let go.
                if (_surface != null && _surfaceNeedsCapture && _root != null)
                {
                    _surfaceNeedsCapture = false;
                    _surface.Capture(_root.transform);
                }

                ModLog.Info($"Camera {_id} released.");
            }
        }

        /// <summary>
        /// Body-mounted presets shrink the whole mount to 0.35; other presets use 1. The scale is
        /// written only when it changes.
        /// </summary>
        private void UpdateModelScaleForPreset()
        {
            if (_mount == null)
            {
                return;
            }

            float targetScale = CameraVisibilityPolicy.IsBodyMounted(Preset)
                ? MountedModelScale
                : 1f;
            if (Mathf.Approximately(_mount.transform.localScale.x, targetScale))
            {
                return;
            }

            _mount.transform.localScale = Vector3.one * targetScale;
        }

        /// <summary>
        /// Counts the message's remaining seconds down by frame time and clears it at zero or
        /// below.
        /// </summary>
        private void ExpireTransientMessage(float deltaTime)
        {
            if (string.IsNullOrEmpty(_transientMessage))
            {
                return;
            }

            _transientMessageExpiry -= deltaTime;
            if (_transientMessageExpiry <= 0f)
            {
                _transientMessage = null;
            }
        }

        /// <summary>
        /// A new message replaces any current one and restarts the countdown.
        /// </summary>
        public void ShowMessage(string message, float seconds = 3f)
        {
            _transientMessage = message;
            _transientMessageExpiry = seconds;
        }

        /// <summary>
        /// This instance's status for the network: freeze state, the driving
        /// flag and the HUD fields. Null for instances that are not networked.
        /// </summary>
        public CameraStatePayload BuildNetworkState(bool recording, float elapsedSeconds)
        {
            if (_fusionEntityId == 0)
            {
                return null;
            }

            // The network sees the camera as frozen when it is frozen here, by a remote holder, or
            // mounted.
            bool frozen = _frozen || _frozenByRemoteHolder || _surface != null;
            // Status precedence is recording, then frozen, then held, then ready; a held, frozen
            // camera reports FROZEN.
            string status = recording ? "RECORDING"
                          : frozen ? "FROZEN"
                          : IsHeld ? "HELD"
                          : "READY";
            return new CameraStatePayload
            {
                EntityId = _fusionEntityId,
                Recording = recording,
                Frozen = frozen,
                Driven = _driving && !frozen && !IsHeld,
                ElapsedSeconds = Mathf.Max(0f, elapsedSeconds),
                StatusText = status,
                PresetName = PresetCycle.DisplayName(Preset),
                CreatorName = _creatorUsername ?? FusionCompatibility.LocalUsername,
            };
        }

        /// <summary>
        /// Lends this camera's render target to a recording, at the given
        /// dimensions. Returns the target, or null when it cannot be
        /// allocated.
        /// </summary>
        public RenderTexture AcquireRecordingTarget(int width, int height)
        {
            if (!IsAlive)
            {
                return null;
            }

            // Target allocation is left to the lens; a failure returns null and leaves
            // IsRecordingSource unchanged.
            if (!_lens.EnsureRecordingTargets(width, height, $"CinematicCameraRecord_{_id}"))
            {
                return null;
            }

            _lens.FieldOfView = EffectiveFieldOfView;
            IsRecordingSource = true;
            return _lens.Target;
        }

        /// <summary>
        /// Arms this camera's lens to render the next recording frame into
        /// its record target.
        /// </summary>
        public void ScheduleRecordingRender()
        {
            if (!IsAlive || _renderScheduledFrame >= 0)
            {
                return;
            }

            // The lens moves to its next recording target before arming, and the target chosen is
            // kept for TakeRenderedFrame.
            _lens.AdvanceRecordingTarget();
            _lens.FieldOfView = EffectiveFieldOfView;
            _lens.ArmPipelineRender();
            _pendingRenderTarget = _lens.Target;
            _renderScheduledFrame = Time.frameCount;
        }

        /// <summary>
        /// Returns the texture the most recent <see cref="ScheduleRecordingRender"/>
        /// rendered, once per scheduled frame. Null means "nothing fresh to
        /// encode this frame" - not yet rendered, or this frame was already
        /// taken.
        /// </summary>
        public RenderTexture TakeRenderedFrame()
        {
            if (!IsAlive || _renderScheduledFrame < 0)
            {
                return null;
            }

            // The render scheduled this frame has not happened yet.
            if (Time.frameCount == _renderScheduledFrame)
            {
                return null;
            }

            _lens.DisarmPipelineRender();
            RenderTexture frame = _pendingRenderTarget;
            _pendingRenderTarget = null;
            _renderScheduledFrame = -1;
            return frame;
        }

        /// <summary>
        /// The lens target of a recording camera, without consuming the frame
        /// <see cref="TakeRenderedFrame"/> hands out. Returns null when this
        /// camera is not recording.
        /// </summary>
        public RenderTexture PeekFrameForPhoto()
        {
            if (!IsAlive || !IsRecordingSource)
            {
                return null;
            }
            return _lens.Target;
        }

        /// <summary>
        /// Renders this camera into its photo target, clearing it first.
        /// </summary>
        public bool BeginPhotoCapture(int width, int height)
        {
            return BeginPhotoCapture(width, height, true);
        }

        /// <summary>
        /// Photo arming with an optional pre-clear of the target.
        /// </summary>
        public bool BeginPhotoCapture(int width, int height, bool preClear)
        {
            if (!IsAlive || IsRecordingSource)
            {
                return !IsAlive;
            }

            // The field of view is set before the lens starts the photo render, so the photo
            // matches the preset's current zoom.
            _lens.FieldOfView = EffectiveFieldOfView;
            if (!_lens.BeginPhotoRender(width, height, preClear))
            {
                return false;
            }

            // Records the arming frame that FinishPhotoCapture counts from and that pauses the
            // preview.
            _photoScheduledFrame = Time.frameCount;
            return true;
        }

        /// <summary>
        /// Tries to start the photo's GPU readback. False while it cannot be
        /// started yet - poll again on a later update.
        /// </summary>
        public bool TryRequestPhotoReadback(out AsyncGPUReadbackRequest request)
        {
            request = default;
            if (!IsAlive || IsRecordingSource)
            {
                return false;
            }

            return _lens.TryRequestPhotoReadback(out request);
        }

        public RenderTexture FinishPhotoCapture()
        {
            // Ready from one frame after arming.
            return FinishPhotoCapture(1);
        }

        /// <summary>
        /// Completes this camera's photo once enough frames have passed since
        /// it was armed, and releases the photo target. Null while not ready.
        /// </summary>
        public RenderTexture FinishPhotoCapture(int minFramesAfterArm)
        {
            if (!IsAlive || _photoScheduledFrame < 0)
            {
                return null;
            }

            if (Time.frameCount - _photoScheduledFrame < minFramesAfterArm)
            {
                return null;
            }

            // If the camera became a recording source, the lens camera stays armed for the
            // recording and no photo is returned, but the pending photo is still cleared.
            bool owned = IsRecordingSource;
            RenderTexture photoFrame = _lens.EndPhotoRender(disarmCamera: !owned);
            _photoScheduledFrame = -1;
            return owned ? null : photoFrame;
        }

        /// <summary>
        /// Releases the recording handout and the lens's recording and photo
        /// targets.
        /// </summary>
        public void ReleaseRecordingTarget()
        {
            IsRecordingSource = false;
            _lens.DisarmPipelineRender();
            _pendingRenderTarget = null;
            _renderScheduledFrame = -1;
            _photoScheduledFrame = -1;
            _lens.ReleasePhotoTarget();

            _lens.ReleaseRecordingTargets();
            _previewAccumulator = float.MaxValue;
        }

        /// <summary>
        /// Freezing pins the body where it is; unfreezing returns it to dynamic physics. Both are
        /// refused while another Fusion player owns the camera.
        /// </summary>
        public void SetFrozen(bool frozen)
        {
            if (!IsAlive || _frozen == frozen)
            {
                return;
            }

            if (FusionCompatibility.IsConnected && !FusionPropNetwork.IsLocallyOwned(_fusionEntityId))
            {
                ShowMessage("CAMERA HELD BY ANOTHER PLAYER");
                return;
            }

            // Without a rigidbody, neither the flag nor the physics changes.
            Rigidbody body = _grab?.Rigidbody;
            if (body == null)
            {
                return;
            }

            _frozen = frozen;
            if (frozen)
            {
                // Freezing drops any surface mount, so the frozen pose governs instead.
                _surface = null;
                _frozenPosition = _root.transform.position;
                _frozenRotation = _root.transform.rotation;

                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;

                // Kinematic only outside a Fusion session.
                BodyPhysics.SetKinematic(_grab, !FusionCompatibility.IsConnected);
                BodyPhysics.SetConstraints(_grab, RigidbodyConstraints.FreezeAll);
                _driving = false;
                _root.transform.SetPositionAndRotation(_frozenPosition, _frozenRotation);
                // The host's static flag is cleared in both branches.
                SetHostStatic(false);
                ShowMessage("FROZEN");
            }
            else
            {
                SetHostStatic(false);
                BodyPhysics.SetKinematic(_grab, false);
                BodyPhysics.SetConstraints(_grab, RigidbodyConstraints.None);
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                // Collision detection mode is restored from settings, since a frozen body may have
                // had it changed.
                body.collisionDetectionMode = _settings.ContinuousCollision
                    ? CollisionDetectionMode.ContinuousDynamic
                    : CollisionDetectionMode.Discrete;
                ShowMessage("UNFROZEN");
            }
        }

        /// <summary>
        /// Sets the interactable host's static flag, logging any failure at debug level only.
        /// </summary>
        private void SetHostStatic(bool isStatic)
        {
            if (_grab?.Host == null)
            {
                return;
            }

            try
            {
                _grab.Host.IsStatic = isStatic;
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Could not set the interactable static flag: " + ModLog.Describe(ex));
            }
        }

        public void ToggleFrozen()
        {
            SetFrozen(!_frozen);
        }

        /// <summary>
        /// Toggles the surface mount: detaches when mounted, otherwise mounts
        /// on a surface within reach. Returns a log line; empty when there was
        /// nothing to do.
        /// </summary>
        public string ToggleSurfaceMount()
        {
            if (!IsAlive)
            {
                return "No camera to mount.";
            }

            if (!HasPhysicsAuthority)
            {
                ShowMessage("CAMERA HELD BY ANOTHER PLAYER");
                return $"Camera {_id} is simulated by another player; not mounted.";
            }

            SurfaceMount found = null;
            if (_surface == null)
            {
                // Searches from the grab collider's bounds when there is one, otherwise from the
                // root position and the layout's half extents.
                Collider trigger = _grab?.Collider;
                Vector3 centre = trigger != null ? trigger.bounds.center : _root.transform.position;
                Vector3 ext = trigger != null ? trigger.bounds.extents : _layout.HalfExtents;
                // Search reach: the largest half extent plus a small margin.
                float reach = Mathf.Max(ext.x, Mathf.Max(ext.y, ext.z)) + SurfaceReach;
                found = SurfaceMount.Find(_root, centre, reach);
            }

            switch (SurfaceMountPolicy.OnChord(_surface != null, found != null))
            {
                case SurfaceMountAction.Detach:
                    DetachSurface("UNMOUNTED");
                    return $"Camera {_id} unmounted.";

                case SurfaceMountAction.NoSurface:
                    ShowMessage("NOTHING TO MOUNT ON - TOUCH A SURFACE");
                    return $"Camera {_id}: nothing within reach to mount on.";

                case SurfaceMountAction.Attach:
                    // Freezing and mounting exclude each other, so a frozen camera is unfrozen
                    // before it is attached.
                    if (_frozen)
                    {
                        SetFrozen(false);
                    }
                    _surface = found;
                    _surface.Capture(_root.transform);
                    _surfaceNeedsCapture = false;
                    // The hand is made to let go so the mount pose governs at once, and the
                    // physics is then set for a surfaced body.
                    GrabSystem.ForceRelease(_grab);
                    ApplyKinematicForPreset();
                    SnapToSurface(visual: true);
                    ShowMessage("MOUNTED ON " + found.Label.ToUpperInvariant());
                    return $"Camera {_id} mounted on {found.Label}.";

                default:
                    return string.Empty;
            }
        }

        /// <summary>
        /// Clears the mount and returns the body to the preset's physics; a dynamic body starts
        /// from rest rather than keeping stale velocity.
        /// </summary>
        private void DetachSurface(string message)
        {
            if (_surface == null)
            {
                return;
            }

            _surface = null;
            _surfaceNeedsCapture = false;
            // Back under the preset's physics settings.
            ApplyKinematicForPreset();

            Rigidbody body = _grab?.Rigidbody;
            if (body != null && !body.isKinematic)
            {
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
            }

            ShowMessage(message);
        }

        /// <summary>
        /// Moves the body to the mount's pose; <paramref name="visual"/>
        /// selects which pose the mount reports.
        /// </summary>
        private void SnapToSurface(bool visual)
        {
            if (_surface == null || !IsAlive)
            {
                return;
            }

            if (!_surface.IsValid)
            {
                DetachSurface("MOUNT LOST");
                ModLog.Info($"Camera {_id}: the surface it was mounted on is gone; it drops.");
                return;
            }

            // The policy can stop following, for example while someone holds the body or another
            // player has authority.
            if (!SurfaceMountPolicy.ShouldFollow(_surface != null, BodyPhysics.IsHeldByAnyone(_grab, _root), HasPhysicsAuthority))
            {
                return;
            }

            // No pose is available this call, so the body stays where it is.
            if (!_surface.TryGetPose(visual, out Vector3 position, out Quaternion rotation))
            {
                return;
            }

            Rigidbody body = _grab?.Rigidbody;
            if (body != null)
            {
                body.position = position;
                body.rotation = rotation;
                // Dynamic bodies lose any velocity gained since the last snap.
                if (!body.isKinematic)
                {
                    if (body.velocity.sqrMagnitude > 0f)
                    {
                        body.velocity = Vector3.zero;
                    }
                    if (body.angularVelocity.sqrMagnitude > 0f)
                    {
                        body.angularVelocity = Vector3.zero;
                    }
                }
            }
            _root.transform.SetPositionAndRotation(position, rotation);
        }

        /// <summary>
        /// A remote peer's freeze note, applied to this replica's local HUD
        /// and network status only; it does not change ownership.
        /// </summary>
        public void NoteRemoteFreeze(bool frozen, string holderName)
        {
            // A camera locked to its owner ignores remote freeze notes.
            if (_settings != null && _settings.LockCameraToOwner)
            {
                return;
            }

            _frozenByRemoteHolder = frozen;
            string who = string.IsNullOrWhiteSpace(holderName)
                ? "ANOTHER PLAYER"
                : holderName.ToUpperInvariant();
            ShowMessage(frozen ? $"FROZEN BY {who}" : $"UNFROZEN BY {who}");
        }

        /// <summary>
        /// Unfreezes the local body when another player owns it, unless the
        /// camera is locked to its owner.
        /// </summary>
        private void ReleaseFreezeForOwnershipTransfer()
        {
            if (_settings != null && _settings.LockCameraToOwner)
            {
                ModLog.Debug(() => "Blocked ownership unfreeze: camera is locked to owner.");
                return;
            }

            if (!_frozen)
            {
                return;
            }

            _frozen = false;
            BodyPhysics.SetKinematic(_grab, false);
            BodyPhysics.SetConstraints(_grab, RigidbodyConstraints.None);
            Rigidbody body = _grab?.Rigidbody;
            if (body != null)
            {
                body.collisionDetectionMode = _settings.ContinuousCollision
                    ? CollisionDetectionMode.ContinuousDynamic
                    : CollisionDetectionMode.Discrete;
            }
            SetHostStatic(false);
            ShowMessage("UNFROZEN BY OWNERSHIP TRANSFER");
        }

        /// <summary>
        /// Exits the old preset, clears any preset field of view, then enters the new one with a
        /// fresh context before the physics and visibility are re-evaluated.
        /// </summary>
        public void SetPreset(CameraPreset preset)
        {
            if (!IsAlive || preset == Preset)
            {
                return;
            }

            _activePreset?.Exit();

            _presetControlsFieldOfView = false;
            Preset = preset;
            _activePreset = FindPreset(preset);
            _activePreset.Enter(BuildContext());
            ApplyKinematicForPreset();
            UpdateCameraVisibility();
            ShowMessage(PresetCycle.DisplayName(preset));
        }

        /// <summary>
        /// Steps to the next preset in the cycle and returns the preset actually in effect.
        /// </summary>
        public CameraPreset CyclePreset()
        {
            SetPreset(PresetCycle.Next(Preset));
            return Preset;
        }

        /// <summary>
        /// Applies the drive policy's pass-through, gravity and kinematic
        /// settings for the active preset and mount state.
        /// </summary>
        private void ApplyKinematicForPreset()
        {
            Rigidbody body = _grab?.Rigidbody;
            if (body == null)
            {
                return;
            }

            if (_frozen)
            {
                return;
            }

            bool connected = FusionCompatibility.IsConnected;
            if (connected && !FusionPropNetwork.IsLocallyOwned(_fusionEntityId))
            {
                return;
            }

            // A held camera is not treated as surfaced, so the hand's physics rules while holding.
            bool surfaced = _surface != null && !IsHeld;
            // The camera counts as driven when a kinematic preset runs unheld or it is mounted; it
            // counts as body-mounted for body presets or when mounted.
            PresetDrivePolicy.Decision decision = PresetDrivePolicy.Resolve(
                (_activePreset != null && _activePreset.RequiresKinematic && !IsHeld) || surfaced,
                connected,
                CameraVisibilityPolicy.IsBodyMounted(Preset) || surfaced,
                _settings.PassThroughWhileAutomated);

            // Constraints lock the body only when it is mounted in a session; every other case
            // clears them.
            BodyPhysics.SetConstraints(
                _grab,
                surfaced && connected
                    ? RigidbodyConstraints.FreezeAll
                    : RigidbodyConstraints.None);
            ApplyPassThrough(decision.PassThrough);
            BodyPhysics.SetGravity(_grab, decision.Gravity);
            BodyPhysics.EnsureCollisionDetection(_grab);
            BodyPhysics.SetKinematic(_grab, decision.Kinematic);

            // Driving is defined as the policy turning gravity off.
            _driving = !decision.Gravity;
        }

        /// <summary>
        /// When the game has replaced the physics body, re-applies the tunables and either the
        /// freeze settings or the preset's physics.
        /// </summary>
        private void RebindIfRebuilt()
        {
            if (!BodyPhysics.Rebind(_grab))
            {
                return;
            }

            GrabSystem.ApplyTunables(_grab, _settings, _layout);
            if (_frozen)
            {
                // Matches SetFrozen's settings: kinematic only outside a session, with all
                // constraints.
                BodyPhysics.SetKinematic(_grab, !FusionCompatibility.IsConnected);
                BodyPhysics.SetConstraints(_grab, RigidbodyConstraints.FreezeAll);
            }
            else
            {
                ApplyKinematicForPreset();
            }

            ModLog.Info($"Camera {_id}: the game rebuilt its physics body; settings re-applied.");
        }

        /// <summary>
        /// Whether this client owns the body's physics. Always true outside
        /// a session.
        /// </summary>
        private bool HasPhysicsAuthority =>
            !FusionCompatibility.IsConnected || FusionPropNetwork.IsLocallyOwned(_fusionEntityId);

        /// <summary>
        /// On losing authority, the body becomes an ordinary prop unless it is frozen and locked to
        /// its owner. While authority stays lost, a reclaim is tried on each call, throttled in
        /// TryReclaimAuthority.
        /// </summary>
        private void TrackPhysicsAuthority()
        {
            bool authority = HasPhysicsAuthority;
            if (authority == _hadAuthority)
            {
                if (!authority)
                {
                    TryReclaimAuthority();
                }
                return;
            }

            _hadAuthority = authority;
            if (authority)
            {
                // Regaining authority re-applies the grab tunables.
                GrabSystem.ApplyTunables(_grab, _settings, _layout);
                ModLog.Info($"Camera {_id} is back under this player's control.");
            }
            else
            {
                _driving = false;
                // A frozen camera locked to its owner keeps its freeze physics even while another
                // player simulates it.
                if (_frozen && _settings.LockCameraToOwner)
                {
                    return;
                }
                ApplyPassThrough(false);
                BodyPhysics.MakeOrdinary(_grab);
                ModLog.Info(
                    $"Camera {_id} is being simulated by another player; restored as an " +
                    "ordinary prop until it comes back.");
            }
        }

        /// <summary>
        /// Takes ownership back, at most once a second, when this client
        /// still wants to drive, hold frozen or keep the camera mounted and
        /// nobody is holding it.
        /// </summary>
        private void TryReclaimAuthority()
        {
            if (!IsFusionNetworked)
            {
                return;
            }

            if (!(_activePreset != null && _activePreset.RequiresKinematic)
                && !(_frozen && _settings.LockCameraToOwner)
                && _surface == null)
            {
                return;
            }

            float now = Time.unscaledTime;
            if (now < _nextReclaimAttempt)
            {
                return;
            }
            // The next attempt is stamped before the held check, so an attempt at 10.0 s blocks
            // all attempts until 11.0 s, even if the body was held.
            _nextReclaimAttempt = now + 1f;

            // Do not take ownership out from under a player who is holding
            // the body.
            if (BodyPhysics.IsHeldByAnyone(_grab, _root))
            {
                return;
            }

            if (FusionPropNetwork.TryTakeOwnership(_fusionEntityId))
            {
                ModLog.Info(
                    $"Camera {_id} was released by another player; taking it back " +
                    $"for {PresetCycle.DisplayName(Preset)}.");
            }
        }

        /// <summary>
        /// Switches the body's pass-through mode.
        /// </summary>
        private void ApplyPassThrough(bool wantTrigger)
        {
            GrabSystem.SetPassThrough(_grab, _root, wantTrigger);
        }

        /// <summary>
        /// Per-frame re-application of the body's physics state: rebind,
        /// grab volume, authority, player pass-through and drive settings.
        /// </summary>
        public void ReconcilePhysicsState()
        {
            if (!IsAlive)
            {
                return;
            }

            RebindIfRebuilt();
            BodyPhysics.SyncGrabVolume(_grab);
            TrackPhysicsAuthority();
            PlayerPassThrough.Apply(_grab, _root, _settings.PlayerPassesThroughProps);

            if (_frozen)
            {
                return;
            }

            ApplyKinematicForPreset();
        }

        /// <summary>
        /// Re-applies the current settings to the grab, lens and displays.
        /// </summary>
        public void ApplySettings()
        {
            if (!IsAlive)
            {
                return;
            }

            GrabSystem.ApplyTunables(_grab, _settings, _layout);
            _lens.FisheyeStrength = _settings.FisheyeStrength;
            _lens.FieldOfView = EffectiveFieldOfView;
            _previewAccumulator = float.MaxValue;

            bool wantSide = _settings.SideDisplayEnabled;
            bool haveSide = _sideScreen != null;
            // A side change is detected by comparing the screen's local x with the x for the
            // selected side.
            bool sideMoved = _sideScreen != null &&
                !Mathf.Approximately(
                    _sideScreen.Transform.localPosition.x,
                    _layout.SideScreenLocalPosition(_settings.SideDisplaySide == SideDisplaySide.Right).x);
            // Rebuilds when the side display was switched on or off, or moved to the other side.
            if (wantSide != haveSide || sideMoved)
            {
                BuildSideDisplay();
            }

            UpdateModelScaleForPreset();
            // Visibility is re-evaluated because AutoHideCameraBody may have changed.
            UpdateCameraVisibility();

            if (_sideScreen != null)
            {
                float b = _settings.SideBrightness;
                _sideScreen.SetTint(new Color(b, b, b, 1f));
            }

            if (!_settings.RearPreviewEnabled)
            {
                // Hides the rear screen at once rather than waiting for the next Tick.
                _rearScreen.Visible = false;
            }
        }

        public void ForceRelease()
        {
            GrabSystem.ForceRelease(_grab);
        }

        public Hand HoldingHand => GrabSystem.GetHoldingHand(_grab, _root);

        /// <summary>
        /// A second call returns at once. Teardown runs from the preset and grabs to the displays
        /// and lens, then the mount, then the body.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;

            _activePreset?.Exit();
            GrabSystem.ForceRelease(_grab);
            // The hidden-renderer list is dropped without restoring, since the mount holding those
            // renderers is destroyed below.
            _hiddenRenderers.Clear();

            _readout?.Dispose();

            _rearOverlay?.Dispose();
            _rearScreen?.Dispose();
            _tallyLight?.Dispose();
            _nameplate?.Dispose();
            _nameplateBack?.Dispose();
            _nameplateCanvas?.Dispose();
            DisposeSideDisplay();

            _lookPreview?.Dispose();
            _lookPreview = null;

            // Unregistered before the lens is disposed, matching registration after the model was
            // built in the constructor.
            FootageCloak.Unregister(_mount);
            _lens?.Dispose();

            _handles?.Dispose();

            if (_mount != null)
            {
                try
                {
                    UnityEngine.Object.Destroy(_mount);
                }
                catch (Exception ex)
                {
                    ModLog.Debug(() => "Mount destroy failed: " + ModLog.Describe(ex));
                }
            }

            ReleaseBody();
        }

        /// <summary>
        /// Despawns or destroys the body object. Networked bodies go through
        /// the Fusion despawn route only.
        /// </summary>
        private void ReleaseBody()
        {
            if (_root == null)
            {
                return;
            }

            try
            {
                if (_fusionEntityId != 0)
                {
                    // Without a connection, a networked body is left in place.
                    if (!FusionPropNetwork.IsConnected)
                    {
                        return;
                    }
                    if (!FusionPropNetwork.TryDespawn(_fusionEntityId, out string networkError))
                    {
                        ModLog.Warn(
                            "Fusion camera despawn was rejected; leaving the shared donor for " +
                            "Fusion to clean up instead of creating a remote ghost: " + networkError);
                    }
                    return;
                }
            }
            catch (Exception ex)
            {
                ModLog.Warn(
                    "Fusion camera despawn failed; the shared donor was left for Fusion: " +
                    ModLog.Describe(ex));
                // After an exception, a networked body is still left alone; only a local body
                // continues to the pool or Destroy path.
                if (_fusionEntityId != 0)
                {
                    return;
                }
            }

            // Returned to its pool when it has a Poolee component; a failed despawn falls through
            // to Destroy.
            if (!_ownsRoot)
            {
                // A body this instance did not create goes back to its pool
                // when it has one.
                try
                {
                    Poolee poolee = _root.GetComponent<Poolee>();
                    if (poolee != null)
                    {
                        poolee.Despawn();
                        return;
                    }
                }
                catch (Exception ex)
                {
                    ModLog.Debug(() => "Despawn failed, falling back to destroy: " + ModLog.Describe(ex));
                }
            }

            try
            {
                UnityEngine.Object.Destroy(_root);
            }
            catch (Exception ex)
            {
                ModLog.Warn("Failed to remove a camera body: " + ModLog.Describe(ex));
            }
        }
    }
}
