/*
 * Builds and runs the local copy of a camera or gallery prop that another player spawned in a
 * networked session. CreateCamera and CreateGallery adapt the synced root object's physics and
 * grab volume, hang a presentation object with a mesh body, screens and name labels under it, and
 * return an instance that owns all of them. Network payloads arrive through ApplyCameraState,
 * ApplyGalleryState and ApplyVideoFrame, which keep the newest state and repaint the screen
 * canvas. Tick, called with the elapsed time, turns the labels toward the viewer, reconciles
 * physics, refreshes the camera preview and decides what the gallery screens show. A gallery
 * picture comes from this headset's own direct playback first, then from JPEG frames relayed by
 * the owner, then from a locally drawn menu. Dispose releases every surface, canvas, texture and
 * the presentation object once.
 */
using System;
using BonelabCinematicCamera.Camera;
using BonelabCinematicCamera.Core;
using BonelabCinematicCamera.Gallery;
using BonelabCinematicCamera.Rendering;
using BonelabCinematicCamera.UI;
using UnityEngine;

namespace BonelabCinematicCamera.Fusion
{
    /// <summary>
    /// One instance exists per replicated entity and owns every Unity object it creates under the
    /// root. The root object itself is not destroyed by Dispose.
    /// </summary>
    public sealed class FusionPropReplica : IDisposable
    {
        /// <summary>
        /// A camera state older than this no longer counts as the owner driving the camera, so
        /// MirrorOwnerDrive falls back to ordinary prop physics if state packets stop.
        /// </summary>
        private const float OwnerStateLifetimeSeconds = 3f;
        /// <summary>
        /// After direct playback fails, UpdateDirectPlayback waits until this much unscaled time
        /// has passed since the last attempt before it resets the failure and calls Play again.
        /// </summary>
        private const float DirectRetrySeconds = 15f;

        private readonly FusionPropKind _kind;
        private readonly ushort _entityId;
        private readonly string _creatorName;
        private readonly GrabComponents _grab;
        private readonly CameraLayout _layout;
        private readonly GameObject _root;
        private readonly GameObject _presentation;
        private readonly DisplaySurface _nameplateFront;
        private readonly DisplaySurface _nameplateBack;
        private readonly DisplaySurface _screenFront;
        private readonly DisplaySurface _screenBack;
        private readonly DisplaySurface _screenOverlay;
        private readonly HudCanvas _nameCanvas;
        private readonly HudCanvas _screenCanvas;
        /// <summary>
        /// The screen size given at creation. UpdateScreenAspect derives the square and portrait
        /// sizes from it, and the touch hit box always uses it, whatever the current aspect is.
        /// </summary>
        private readonly Vector2 _baseScreenSize;
        private readonly LensRig _lens;
        private readonly ModSettings _settings;

        /// <summary>
        /// Created lazily in UpdateDirectPlayback, and only when direct streaming is enabled and a
        /// state offers media sources. While it is null, TickDirectPlayback asks the owner for
        /// relayed frames instead.
        /// </summary>
        private RemoteGalleryPlayback _playback;
        /// <summary>
        /// Starts at negative infinity so the elapsed time since the last attempt is infinite and
        /// the retry gate cannot hold back the first failure check.
        /// </summary>
        private float _lastDirectAttempt = float.NegativeInfinity;
        /// <summary>
        /// A countdown that starts at zero, so the first RequestFrameStream call sends a request at
        /// once; after each send it is reset to two seconds.
        /// </summary>
        private float _framePreviewRequestTimer;
        private GalleryStatePayload _lastGalleryState;
        private CameraStatePayload _lastCameraState;
        private Texture2D _videoTexture;
        /// <summary>
        /// -1 means no relayed frame has been accepted in the current run, so ApplyVideoFrame skips
        /// its reorder check for the next frame.
        /// </summary>
        private int _lastVideoFrameId = -1;
        /// <summary>
        /// True while the direct playback texture is on the front and back screens. In that state
        /// ApplyVideoFrame ignores relayed frames and ApplyGalleryState only resizes the screens.
        /// </summary>
        private bool _showingDirectVideo;
        /// <summary>
        /// Seconds since the last relayed frame was accepted. Tick returns the screens to the menu
        /// once it reaches 2.5.
        /// </summary>
        private float _videoStaleTimer;
        /// <summary>
        /// Unscaled time of the last camera state. The negative-infinity start gives an unbounded
        /// age before any state arrives.
        /// </summary>
        private float _lastCameraStateAt = float.NegativeInfinity;
        private bool _showingVideoFrames;
        /// <summary>
        /// Set by the local player's freeze toggle. Tick clears it again whenever this machine does
        /// not own the entity.
        /// </summary>
        private bool _frozenLocally;
        /// <summary>
        /// The mirroring decision last applied. MirrorOwnerDrive only changes pass-through and
        /// gravity when the new decision differs. ReconcileBody resets the field to false after a
        /// body rebind, which forces the next decision to be applied again.
        /// </summary>
        private bool _mirroringOwnerDrive;
        /// <summary>
        /// A refresh timer shared by several paths: a 0.25 s camera HUD redraw, a 0.15 s gallery
        /// redraw while playing, and a 0.25 s connecting screen. ApplyGalleryState sets it back to
        /// zero because it has just redrawn.
        /// </summary>
        private float _lastUiRefreshTimer;

        /// <summary>
        /// Accumulates time between camera preview renders. Tick renders once it reaches 0.05 s,
        /// which is about twenty renders a second.
        /// </summary>
        private float _previewTimer;
        /// <summary>
        /// Advances only in Tick and drives the phase of the animated bars on the gallery playback
        /// screen.
        /// </summary>
        private float _animTime;
        /// <summary>
        /// Counts down after a screen touch. No new touch is checked until it reaches zero.
        /// </summary>
        private float _touchCooldown;
        private bool _disposed;

        /// <summary>
        /// The shared palette used by the static drawing routines below.
        /// </summary>
        private static readonly Color32 Background = new Color32(8, 12, 16, 255);
        private static readonly Color32 HeaderBg = new Color32(10, 16, 24, 240);
        private static readonly Color32 CardBg = new Color32(18, 28, 40, 240);
        private static readonly Color32 SelectedCardBg = new Color32(28, 48, 70, 245);
        private static readonly Color32 BorderCyan = new Color32(0, 215, 255, 255);
        private static readonly Color32 BorderMuted = new Color32(40, 60, 80, 255);
        private static readonly Color32 AccentAmber = new Color32(255, 185, 25, 255);
        private static readonly Color32 AccentGreen = new Color32(45, 230, 125, 255);
        private static readonly Color32 TextWhite = new Color32(245, 250, 255, 255);
        private static readonly Color32 TextSilver = new Color32(195, 210, 220, 255);
        private static readonly Color32 TextMuted = new Color32(120, 140, 155, 255);
        private static readonly Color32 ProgressBarBg = new Color32(20, 32, 45, 255);

        /// <summary>
        /// Only stores the objects that the two factories have built. Galleries pass no lens and no
        /// overlay.
        /// </summary>
        private FusionPropReplica(
            FusionPropKind kind,
            ushort entityId,
            string creatorName,
            ModSettings settings,
            GrabComponents grab,
            CameraLayout layout,
            GameObject root,
            GameObject presentation,
            DisplaySurface nameplateFront,
            DisplaySurface nameplateBack,
            DisplaySurface screenFront,
            DisplaySurface screenBack,
            DisplaySurface screenOverlay,
            HudCanvas nameCanvas,
            HudCanvas screenCanvas,
            Vector2 baseScreenSize,
            LensRig lens = null)
        {
            _kind = kind;
            _entityId = entityId;
            _creatorName = creatorName;
            _settings = settings;
            _grab = grab;
            _layout = layout;
            _root = root;
            _presentation = presentation;
            _nameplateFront = nameplateFront;
            _nameplateBack = nameplateBack;
            _screenFront = screenFront;
            _screenBack = screenBack;
            _screenOverlay = screenOverlay;
            _nameCanvas = nameCanvas;
            _screenCanvas = screenCanvas;
            _baseScreenSize = baseScreenSize;
            _lens = lens;
        }

        public FusionPropKind Kind => _kind;
        public ushort EntityId => _entityId;
        public string CreatorName => _creatorName;
        public GameObject Root => _root;
        public GrabComponents Grab => _grab;
        /// <summary>
        /// Unity's overloaded null check also treats destroyed objects as null, so the replica
        /// counts as dead once its root or presentation is destroyed, even before Dispose runs.
        /// </summary>
        public bool IsAlive => !_disposed && _root != null && _presentation != null;
        public GalleryStatePayload LastGalleryState => _lastGalleryState;
        public CameraStatePayload LastCameraState => _lastCameraState;
        public bool IsFrozenLocally => _frozenLocally;

        /// <summary>
        /// Asks the grab system whether the local player's hand holds this root. This returns false
        /// when the replica is dead or has no grab components.
        /// </summary>
        public bool IsHeldByLocalPlayer() => IsAlive && _grab != null && GrabSystem.IsHeld(_grab, _root);
        /// <summary>
        /// Returns the local hand holding the prop, or null when the replica is dead or has no grab
        /// components.
        /// </summary>
        public Il2CppSLZ.Marrow.Hand GetHoldingHand() => IsAlive && _grab != null ? GrabSystem.GetHoldingHand(_grab, _root) : null;

        /// <summary>
        /// Returns null when the root is missing or the camera assets fail to load. Otherwise it
        /// configures the root's physics first, so the grab volume and pass-through work on the
        /// adapted components, and then builds the visual hierarchy under a presentation object
        /// centred on the model.
        /// </summary>
        public static FusionPropReplica CreateCamera(
            ushort entityId,
            GameObject root,
            string creatorName,
            ModSettings settings,
            CameraAssets assets,
            HandleAssets handleAssets)
        {
            if (root == null || !assets.EnsureLoaded())
            {
                return null;
            }

            // Adapt hands back the grab components and a text report, which is logged at debug
            // level once the build is done.
            var grab = CrateChassis.Adapt(root, settings, out string report);
            var layout = new CameraLayout(assets.ModelBounds, settings.ModelScale);
            // The grab volume is 1.25 times the model collider, subject to the camera minimum. For
            // example, a 0.2 m collider edge becomes 0.25 m.
            CrateChassis.EnsureGrabVolume(root, grab, layout.Centre, layout.ColliderSize * 1.25f,
                CrateChassis.MinimumCameraGrabVolume);
            if (grab?.Rigidbody != null)
            {
                ApplyPlayerPassThrough(grab.Rigidbody, grab, root, settings);
            }

            // worldPositionStays is false so every local position below is relative to the root.
            // The child also takes the root's layer.
            var presentation = new GameObject("FusionCameraReplica");
            presentation.transform.SetParent(root.transform, false);
            presentation.transform.localPosition = layout.Centre;
            presentation.transform.localRotation = Quaternion.identity;
            presentation.layer = root.layer;
            AttachReplicaHandles(presentation, grab, handleAssets, layout);

            var body = new GameObject("FusionCameraBody");
            body.transform.SetParent(presentation.transform, false);
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            // The mesh is scaled by settings.ModelScale, the same scale the layout was built with,
            // so the mesh, screens and collider line up.
            body.transform.localScale = Vector3.one * settings.ModelScale;
            body.layer = root.layer;
            body.AddComponent<MeshFilter>().sharedMesh = assets.Mesh;
            var renderer = body.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = assets.BodyMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            renderer.receiveShadows = true;

            // The lens rig's name carries the entity id, so each replica's render objects get
            // distinct names.
            var lens = new LensRig(presentation.transform, layout.LensLocalPosition,
                $"FusionRemoteCameraLens_{entityId}", 0);
            lens.FieldOfView = settings.FieldOfView;

            // This 512×288 canvas is the camera HUD. It is shown through the overlay on top of the
            // rear screen, while Tick puts the lens preview on the rear and front screens.
            var rearDisplay = new HudCanvas(512, 288, $"FusionRemoteCameraScreen_{entityId}");
            var rear = new DisplaySurface(presentation.transform, "FusionCameraRemoteRear",
                layout.RearScreenLocalPosition, Quaternion.identity, layout.RearScreenSize,
                assets.CreateScreenMaterial($"FusionRemoteCameraRear_{entityId}"));
            var overlay = new DisplaySurface(presentation.transform, "FusionCameraRemoteOverlay",
                layout.RearOverlayLocalPosition, Quaternion.identity, layout.RearScreenSize,
                assets.CreateOverlayMaterial($"FusionRemoteCameraOverlay_{entityId}"));
            // Only the overlay receives the HUD texture here. The screens behind it get the lens
            // render on the first successful preview tick.
            overlay.SetTexture(rearDisplay.Texture, false);
            // The side screen follows the model's half extents but has a floor. For example, half
            // extents of x 0.1 and y 0.05 give 0.115 and 0.0425, which are raised to 0.13 and
            // 0.065.
            var front = new DisplaySurface(presentation.transform, "FusionCameraRemoteFront",
                layout.SideScreenLocalPosition(true), layout.SideScreenLocalRotation(true),
                new Vector2(Mathf.Max(0.13f, layout.HalfExtents.x * 1.15f),
                    Mathf.Max(0.065f, layout.HalfExtents.y * 0.85f)),
                assets.CreateScreenMaterial($"FusionRemoteCameraFront_{entityId}"));

            BuildNameplates(presentation.transform, entityId, FusionDisplayNames.Camera(creatorName),
                new Vector3(0f, layout.HalfExtents.y + 0.05f, 0f), new Vector2(0.34f, 0.052f),
                assets.CreateOverlayMaterial, out var nameFront, out var nameBack, out var nameCanvas);
            ModLog.Debug(() => "Remote camera chassis: " + report);
            // The presentation is registered here, and Dispose unregisters it before destroying
            // it.
            FootageCloak.Register(presentation);
            // The side screen is passed as screenFront and the rear screen as screenBack. The rear
            // display becomes the screen canvas, and the rear screen size becomes the base size.
            return new FusionPropReplica(FusionPropKind.Camera, entityId, creatorName, settings, grab, layout,
                root, presentation, nameFront, nameBack, front, rear, overlay, nameCanvas, rearDisplay,
                layout.RearScreenSize, lens);
        }

        /// <summary>
        /// Returns null under the same conditions as CreateCamera. The gallery differs from the
        /// camera in three ways: its handles attach to the root, its presentation sits at the root
        /// origin, and two screens face opposite sides while sharing one canvas texture.
        /// </summary>
        public static FusionPropReplica CreateGallery(
            ushort entityId,
            GameObject root,
            string creatorName,
            ModSettings settings,
            GalleryAssets assets,
            HandleAssets handleAssets)
        {
            if (root == null || !assets.EnsureLoaded())
            {
                return null;
            }

            var grab = CrateChassis.Adapt(root, settings, out string report);
            // The gallery uses the fixed GalleryAssets.ModelScale, not settings.ModelScale. The body scale below
            // must stay equal to it so the screens, collider and mesh line up.
            var layout = new CameraLayout(assets.ModelBounds, GalleryAssets.ModelScale);
            // Mass, damping, grab volume and pass-through are set before handles are attached, so
            // SideHandles sees the final grab components.
            ConfigureGalleryPhysics(root, grab, settings, layout);
            AttachReplicaHandles(root, grab, handleAssets, layout);
            var presentation = new GameObject("FusionGalleryReplica");
            presentation.transform.SetParent(root.transform, false);
            // Unlike the camera, the presentation is not moved to layout.Centre, so screen offsets
            // are measured from the root's origin.
            presentation.transform.localPosition = Vector3.zero;
            presentation.transform.localRotation = Quaternion.identity;
            presentation.layer = root.layer;

            var body = new GameObject("FusionGalleryBody");
            body.transform.SetParent(presentation.transform, false);
            body.transform.localPosition = Vector3.zero;
            body.transform.localRotation = Quaternion.identity;
            body.transform.localScale = Vector3.one * GalleryAssets.ModelScale;
            body.layer = root.layer;
            body.AddComponent<MeshFilter>().sharedMesh = assets.Mesh;
            var renderer = body.AddComponent<MeshRenderer>();
            renderer.sharedMaterial = assets.BodyMaterial;
            renderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.On;
            renderer.receiveShadows = true;

            // The screens sit 3.5 mm beyond half the model's depth, just outside the front and
            // back faces.
            float offset = layout.HalfExtents.z + 0.0035f;
            // For example, half extents of x 0.3 and y 0.2 give a 0.498 × 0.26 screen.
            var screenSize = new Vector2(layout.HalfExtents.x * 1.66f, layout.HalfExtents.y * 1.3f);

            var display = new HudCanvas(512, 288, $"FusionRemoteGalleryScreen_{entityId}");
            // The standby page is drawn now so both screens show a connecting message before any
            // gallery state arrives.
            DrawRemoteGalleryStandby(display, creatorName);

            var front = new DisplaySurface(presentation.transform, "FusionGalleryRemoteFront",
                new Vector3(0f, 0f, -offset), Quaternion.identity, screenSize, assets.CreateScreenMaterial($"FusionRemoteGalleryFront_{entityId}"));
            // Turning the back screen 180° about Y makes it face the opposite side. It shares the
            // same canvas texture.
            var back = new DisplaySurface(presentation.transform, "FusionGalleryRemoteBack",
                new Vector3(0f, 0f, offset), Quaternion.Euler(0f, 180f, 0f), screenSize, assets.CreateScreenMaterial($"FusionRemoteGalleryBack_{entityId}"));
            
            front.SetTexture(display.Texture, false);
            back.SetTexture(display.Texture, false);

            BuildNameplates(presentation.transform, entityId, FusionDisplayNames.Gallery(creatorName),
                new Vector3(0f, layout.HalfExtents.y + 0.05f, 0f),
                new Vector2(Mathf.Max(0.36f, layout.HalfExtents.x * 1.65f), 0.065f),
                assets.CreateOverlayMaterial, out var nameFront, out var nameBack, out var nameCanvas);
            ModLog.Debug(() => "Remote gallery chassis: " + report);

            // There is no overlay and no lens. The computed screen size becomes the base for
            // aspect changes and touch hit testing.
            return new FusionPropReplica(FusionPropKind.Gallery, entityId, creatorName, settings, grab, layout,
                root, presentation, nameFront, nameBack, front, back, null, nameCanvas, display, screenSize);
        }

        /// <summary>
        /// Stores the state, starts or stops the video sources to match its mode, and then either
        /// resizes the video screens or redraws the canvas menu. Calls are ignored after Dispose,
        /// for a null state, or when there is no screen canvas.
        /// </summary>
        public void ApplyGalleryState(GalleryStatePayload state)
        {
            if (_disposed || state == null || _screenCanvas == null)
            {
                return;
            }

            _lastGalleryState = state;
            _lastUiRefreshTimer = 0f;
            // Buffering counts as watching, so a stall does not tear down the stream that is
            // already running.
            bool watchingVideo = state.Mode == GalleryNetworkMode.Playing ||
                                 state.Mode == GalleryNetworkMode.Paused ||
                                 state.Mode == GalleryNetworkMode.Buffering;
            if (!watchingVideo)
            {
                // Leaving the watching modes stops both video sources. Each stop puts the canvas
                // texture back on the screens before RedrawGalleryUi paints the new page.
                StopShowingVideoFrames();
                StopDirectPlayback();
            }
            // While browsing, UpdateDirectPlayback prefetches the highlighted clip.
            if (watchingVideo || state.Mode == GalleryNetworkMode.Browser)
            {
                UpdateDirectPlayback(state);
            }

            // While the headset's own playback or a frame stream is showing, do not paint over it.
            if (_showingDirectVideo || _showingVideoFrames)
            {
                // Only the screen size follows the new aspect tag. The canvas is not repainted
                // because it is hidden behind the video texture.
                UpdateScreenAspect(state.AspectRatio);
            }
            else
            {
                RedrawGalleryUi();
            }
        }

        /// <summary>
        /// Decodes one relayed JPEG onto a texture that persists across frames and puts it on both
        /// screens. Frames are dropped for cameras, while direct playback owns the screens, when
        /// the payload is empty, or when the frame is older than the last one shown.
        /// </summary>
        public void ApplyVideoFrame(GalleryFramePayload frame)
        {
            if (_disposed || _kind != FusionPropKind.Gallery || _showingDirectVideo)
            {
                return;
            }
            if (frame?.Jpeg == null || frame.Jpeg.Length == 0)
            {
                return;
            }
            if (_screenFront == null && _screenBack == null)
            {
                return;
            }
            // UDP may reorder frames; FrameId keeps the newest image from sliding back.
            // Ids wrap modulo ushort.MaxValue, so an older small id can follow a much
            // larger one around the wrap. Treat tiny jumps as stale, not as restarts.
            if (_lastVideoFrameId >= 0 &&
                frame.FrameId < _lastVideoFrameId &&
                _lastVideoFrameId - frame.FrameId < 1000)
            {
                // For example, if the last id is 500 and the new one is 480, they differ by 20 and
                // 480 is dropped. If the last id is 60000 and the new one is 10, they differ by
                // 59990, so frame 10 is shown.
                return;
            }

            try
            {
                if (_videoTexture == null)
                {
                    // The 2×2 texture is only a placeholder. LoadImage replaces its size and
                    // pixels with those of the decoded JPEG, and Dispose destroys the texture.
                    _videoTexture = new Texture2D(2, 2, TextureFormat.RGB24, false)
                    {
                        name = $"FusionGalleryVideo_{_entityId}",
                        wrapMode = TextureWrapMode.Clamp,
                        filterMode = FilterMode.Bilinear,
                        hideFlags = HideFlags.HideAndDontSave
                    };
                }
                // On a decode failure the frame id is not recorded and the stale timer keeps
                // running. A run of bad frames therefore ends the frame display after 2.5 s.
                if (!ImageConversion.LoadImage(_videoTexture, frame.Jpeg, false))
                {
                    return;
                }

                _lastVideoFrameId = frame.FrameId;
                _videoStaleTimer = 0f;
                // The aspect is applied only on the first frame of a run. Later frames reuse the
                // size until the run stops.
                if (!_showingVideoFrames)
                {
                    _showingVideoFrames = true;
                    UpdateScreenAspect(frame.AspectRatio);
                }
                _screenFront?.SetTexture(_videoTexture, false);
                _screenBack?.SetTexture(_videoTexture, false);
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Could not show a streamed gallery frame: " + ModLog.Describe(ex));
            }
        }

        /// <summary>
        /// Needs the direct stream setting and a state with media sources and a media key. In
        /// Browser mode it only prefetches. In the watching modes it calls Play, unless the last
        /// attempt failed less than DirectRetrySeconds ago.
        /// </summary>
        private void UpdateDirectPlayback(GalleryStatePayload state)
        {
            if (_settings == null || !_settings.GalleryDirectStreamEnabled)
            {
                return;
            }
            if (state.MediaSources == null || state.MediaSources.Count == 0 ||
                string.IsNullOrEmpty(state.MediaKey))
            {
                return;
            }

            // Created once, under the presentation and on the root's layer. It then lives until
            // Dispose.
            _playback ??= new RemoteGalleryPlayback(
                _settings,
                _presentation != null ? _presentation.transform : null,
                _root != null ? _root.layer : 0,
                $"FusionGalleryPlayback_{_entityId}");

            if (state.Mode == GalleryNetworkMode.Browser)
            {
                // Well before the trigger, spend idle headset time moving the next
                // clip's bytes into Android's disk cache.
                _playback.Prefetch(state.MediaSources, state.MediaKey);
                return;
            }
            if (_playback.Failed)
            {
                // Failed attempts are retried at most once per DirectRetrySeconds. Gallery state
                // packets that arrive inside that window leave the failed session alone.
                if (UnityEngine.Time.unscaledTime - _lastDirectAttempt < DirectRetrySeconds)
                {
                    return;
                }
                // If the network was down or the server path changed mid-stream, let a
                // long-running playback session try again without requiring a reconnect.
                _playback.ResetFailure();
            }

            // The time is recorded before Play, so the retry window counts from this attempt.
            _lastDirectAttempt = UnityEngine.Time.unscaledTime;
            // Play runs for every watching state packet that gets past the gates above. The aspect
            // tag is turned into a width-to-height ratio first.
            _playback.Play(state.MediaSources, state.MediaKey, AspectFromTag(state.AspectRatio));
        }

        /// <summary>
        /// The caller runs this on every tick in which a frame stream is wanted. The countdown
        /// limits the request command to one every two seconds.
        /// </summary>
        private void RequestFrameStream(float deltaTime)
        {
            _framePreviewRequestTimer -= deltaTime;
            if (_framePreviewRequestTimer <= 0f)
            {
                _framePreviewRequestTimer = 2.0f;
                FusionPropNetwork.SendGalleryCommand(_entityId, GalleryCommand.RequestFrameStream, 0);
            }
        }

        /// <summary>
        /// Always stops the playback object. The canvas texture goes back on the screens only when
        /// the direct video was the one showing.
        /// </summary>
        private void StopDirectPlayback()
        {
            if (_playback == null)
            {
                return;
            }
            _playback.Stop();
            if (!_showingDirectVideo)
            {
                return;
            }
            _showingDirectVideo = false;
            if (_screenCanvas != null)
            {
                _screenFront?.SetTexture(_screenCanvas.Texture, false);
                _screenBack?.SetTexture(_screenCanvas.Texture, false);
            }
        }

        /// <summary>
        /// Tag 2 gives 0.5625 (portrait), tag 1 gives 1 (square), and any other tag gives about
        /// 1.778 (widescreen). These are the same tags UpdateScreenAspect uses.
        /// </summary>
        private static float AspectFromTag(int tag)
        {
            return tag switch
            {
                2 => 9f / 16f,
                1 => 1f,
                _ => 16f / 9f
            };
        }

        /// <summary>
        /// Resetting the frame id lets the next run of relayed frames start at any id. The canvas
        /// texture is put back on both screens.
        /// </summary>
        private void StopShowingVideoFrames()
        {
            if (!_showingVideoFrames)
            {
                return;
            }
            _showingVideoFrames = false;
            _lastVideoFrameId = -1;
            _videoStaleTimer = 0f;
            if (_screenCanvas != null)
            {
                _screenFront?.SetTexture(_screenCanvas.Texture, false);
                _screenBack?.SetTexture(_screenCanvas.Texture, false);
            }
        }

        /// <summary>
        /// Only cameras accept this. The receive time is kept so MirrorOwnerDrive can tell whether
        /// the owner's driving state has gone stale.
        /// </summary>
        public void ApplyCameraState(CameraStatePayload state)
        {
            if (_disposed || state == null || _kind != FusionPropKind.Camera)
            {
                return;
            }
            _lastCameraState = state;
            _lastCameraStateAt = UnityEngine.Time.unscaledTime;
            RedrawCameraScreen();
        }

        /// <summary>
        /// Draws the HUD on a transparent canvas so the lens preview underneath the overlay stays
        /// visible. The HUD shows framing corners, a crosshair, the prop label, a recording or
        /// status marker, and a bottom line about the lock or preset.
        /// </summary>
        private void RedrawCameraScreen()
        {
            if (_screenCanvas == null)
            {
                return;
            }

            _screenCanvas.Clear(new Color32(0, 0, 0, 0));
            int w = _screenCanvas.Width;
            int h = _screenCanvas.Height;
            int margin = 12;

            _screenCanvas.DrawFramingCorners(margin, margin, w - margin * 2, h - margin * 2, 24, 2, BorderCyan);
            _screenCanvas.DrawCrosshair(w / 2, h / 2, 8, new Color32(0, 215, 255, 120));
            
            string labelText = FusionDisplayNames.Camera(_creatorName).ToUpperInvariant();
            _screenCanvas.DrawText(margin + 4, margin + 4, labelText, TextWhite, 2);

            if (_lastCameraState != null && _lastCameraState.Recording)
            {
                // On the 512-pixel canvas the dot sits at x = 512 − 12 − 120 = 380, and the REC
                // text starts 14 pixels to its right.
                int dotX = w - margin - 120;
                int dotY = margin + 9;
                int radius = 4;
                _screenCanvas.DrawCircleOutline(dotX, dotY, radius + 2, 1, new Color32(255, 120, 120, 255));
                _screenCanvas.FillCircle(dotX, dotY, radius, new Color32(255, 50, 50, 255));

                // The elapsed time comes from the last received state and is not advanced locally.
                string recText = $"REC {FormatTime(_lastCameraState.ElapsedSeconds)}";
                _screenCanvas.DrawText(dotX + 14, margin + 4, recText, new Color32(255, 60, 60, 255), 2);
            }
            else
            {
                // FROZEN shows when either this player's own freeze or the owner's reported freeze
                // is set.
                string status = (_frozenLocally || (_lastCameraState != null && _lastCameraState.Frozen)) ? "FROZEN" : "STANDBY";
                _screenCanvas.DrawTextRight(w - margin - 4, margin + 4, status, AccentGreen, 2);
            }

            // On the 288-pixel canvas this is 288 − 12 − 18 = 258.
            int bottomY = h - margin - 18;
            // The lock line reads this machine's own settings, not the owner's state, and it takes
            // priority over the preset name.
            if (_settings != null && _settings.LockCameraToOwner)
            {
                _screenCanvas.DrawText(margin + 4, bottomY, "LOCKED (OWNER ONLY)", AccentAmber, 2);
            }
            else if (_lastCameraState != null && !string.IsNullOrEmpty(_lastCameraState.PresetName))
            {
                _screenCanvas.DrawText(margin + 4, bottomY, _lastCameraState.PresetName.ToUpperInvariant(), BorderCyan, 2);
            }
            else
            {
                _screenCanvas.DrawText(margin + 4, bottomY, "FREE CAMERA", TextMuted, 2);
            }

            _screenCanvas.Apply();
        }

        /// <summary>
        /// When BodyPhysics.Rebind reports true, mass and damping are set again. The gallery gets
        /// the same values ConfigureGalleryPhysics used and keeps the body's current drag. The
        /// mirror flag is then cleared so the next MirrorOwnerDrive reapplies pass-through and
        /// gravity to the new binding.
        /// </summary>
        private void ReconcileBody()
        {
            if (_grab == null)
            {
                return;
            }
            if (BodyPhysics.Rebind(_grab))
            {
                if (_settings != null)
                {
                    if (_kind == FusionPropKind.Gallery)
                    {
                        BodyPhysics.SetMass(_grab,
                            Mathf.Max(1f, _settings.CameraMass * 0.8f),
                            _grab.Rigidbody.drag,
                            Mathf.Max(2.5f, _settings.AngularDamping));
                    }
                    else
                    {
                        BodyPhysics.SetMass(_grab, _settings.CameraMass,
                            _settings.LinearDamping, _settings.AngularDamping);
                    }
                    _mirroringOwnerDrive = false;
                }
            }
            // The grab volume and player pass-through are refreshed on every tick, whether or not
            // the body was rebound.
            BodyPhysics.SyncGrabVolume(_grab);
            if (_settings != null)
            {
                // Walking through a prop is not the same as grabbing it. Do not wait for
                // a control snapshot: otherwise a newly joined watcher can be unable to
                // walk through a drifting camera until the owner next presses a button.
                PlayerPassThrough.Apply(_grab, _root, _settings.PlayerPassesThroughProps);
            }
            if (_kind == FusionPropKind.Camera)
            {
                MirrorOwnerDrive();
            }
        }

        /// <summary>
        /// Mirrors the owner only when the owner reported a driven camera less than three seconds
        /// ago, the player has not frozen it locally, this machine does not own it, and the local
        /// player is not holding it. While mirroring, the body passes through the player and has no
        /// gravity. Nothing changes unless the decision flips.
        /// </summary>
        private void MirrorOwnerDrive()
        {
            bool driven = _lastCameraState != null && _lastCameraState.Driven &&
                          UnityEngine.Time.unscaledTime - _lastCameraStateAt < OwnerStateLifetimeSeconds;
            bool mirror = driven && !_frozenLocally &&
                          !FusionPropNetwork.IsLocallyOwned(_entityId) && !IsHeldByLocalPlayer();
            if (mirror == _mirroringOwnerDrive)
            {
                return;
            }
            _mirroringOwnerDrive = mirror;
            GrabSystem.SetPassThrough(_grab, _root, mirror);
            BodyPhysics.SetGravity(_grab, !mirror);
            ModLog.Debug(() => $"Remote camera {_entityId}: " +
                (mirror ? "matching the owner's driven preset." : "ordinary prop."));
        }

        /// <summary>
        /// Flips the local freeze, zeroes both velocities, pins the body if this machine owns it,
        /// reports the new state to the network, and redraws the HUD. A dead replica or a missing
        /// rigidbody leaves the flag as it was and returns it unchanged.
        /// </summary>
        public bool ToggleLocalFreeze()
        {
            if (!IsAlive || _grab?.Rigidbody == null)
            {
                return _frozenLocally;
            }

            var body = _grab.Rigidbody;
            _frozenLocally = !_frozenLocally;
            try
            {
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;

                ApplyLocalFreezePin();
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Remote camera freeze failed: " + ModLog.Describe(ex));
            }
            // The report is still sent when the physics step throws, because the flag has already
            // changed.
            FusionPropNetwork.SendCameraCommand(_entityId, CameraCommand.ReportFreeze, _frozenLocally ? 1 : 0);
            RedrawCameraScreen();
            return _frozenLocally;
        }

        /// <summary>
        /// Constraints are only changed on the owning machine. FreezePinPolicy then decides from
        /// the freeze flag and from whether anyone holds the body.
        /// </summary>
        private void ApplyLocalFreezePin()
        {
            if (_grab?.Rigidbody == null)
            {
                return;
            }
            bool owned = FusionPropNetwork.IsLocallyOwned(_entityId);
            if (!owned)
            {
                return;
            }
            bool pin = FreezePinPolicy.ShouldPin(
                _frozenLocally, BodyPhysics.IsHeldByAnyone(_grab, _root), owned);
            // Unpinning sets no constraints at all, which also clears any other constraints the
            // body had.
            BodyPhysics.SetConstraints(_grab, pin ? RigidbodyConstraints.FreezeAll : RigidbodyConstraints.None);
        }

        /// <summary>
        /// Tick calls this once ownership is no longer local. Any error from clearing constraints
        /// is ignored, so the report and redraw still happen.
        /// </summary>
        public void ReleaseLocalFreeze()
        {
            if (!_frozenLocally)
            {
                return;
            }
            _frozenLocally = false;
            try { BodyPhysics.SetConstraints(_grab, RigidbodyConstraints.None); } catch { }
            FusionPropNetwork.SendCameraCommand(_entityId, CameraCommand.ReportFreeze, 0);
            RedrawCameraScreen();
        }

        /// <summary>
        /// Draws the page that matches the last state's mode. Browser and standby pages always use
        /// the base widescreen size, while playback uses the state's aspect tag.
        /// </summary>
        public void RedrawGalleryUi()
        {
            if (_lastGalleryState == null || _screenCanvas == null)
            {
                return;
            }

            var state = _lastGalleryState;
            if (state.Mode == GalleryNetworkMode.Browser)
            {
                UpdateScreenAspect(0);
                DrawRemoteGalleryBrowser(_screenCanvas, state);
            }
            else if (state.Mode == GalleryNetworkMode.Playing ||
                     state.Mode == GalleryNetworkMode.Paused ||
                     state.Mode == GalleryNetworkMode.Buffering)
            {
                UpdateScreenAspect(state.AspectRatio);
                DrawRemoteGalleryPlayback(_screenCanvas, state, _animTime);
            }
            else
            {
                UpdateScreenAspect(0);
                // The state's creator name is preferred, with the name given at creation as the
                // fallback.
                DrawRemoteGalleryStandby(_screenCanvas, state.CreatorName ?? _creatorName);
            }
        }

        /// <summary>
        /// Works only when both screens exist. For example, with a 0.5 × 0.26 base, tag 1 gives
        /// 0.26 × 0.26 and tag 2 gives 0.14625 × 0.26; any other tag restores the base size.
        /// </summary>
        private void UpdateScreenAspect(int aspectVal)
        {
            if (_screenFront == null || _screenBack == null)
            {
                return;
            }
            Vector2 newSize = _baseScreenSize;

            if (aspectVal == 1) // 1:1 square
            {
                float shortSide = Mathf.Min(_baseScreenSize.x, _baseScreenSize.y);
                newSize = new Vector2(shortSide, shortSide);
            }
            else if (aspectVal == 2) // 9:16 portrait
            {
                newSize = new Vector2(_baseScreenSize.y * (9f / 16f), _baseScreenSize.y);
            }

            _screenFront.SetLocalScale(newSize);
            _screenBack.SetLocalScale(newSize);
        }

        /// <summary>
        /// Draws the header, the page counter, up to four clip cards and a footer with controls.
        /// Text widths are estimated at six pixels per character per scale step, the same rule
        /// DrawCentred uses.
        /// </summary>
        private static void DrawRemoteGalleryBrowser(HudCanvas canvas, GalleryStatePayload state)
        {
            canvas.Clear(Background);

            canvas.FillRect(0, 0, canvas.Width, 34, HeaderBg);
            canvas.DrawRectOutline(0, 0, canvas.Width, 34, 1, BorderMuted);
            canvas.FillRect(0, 32, canvas.Width, 2, BorderCyan);

            string owner = FusionDisplayNames.CleanUsername(state.CreatorName ?? "PLAYER", "Player").ToUpperInvariant() + "'S GALLERY";
            canvas.DrawText(12, 10, owner, TextWhite, 2);

            // A page total below one is shown as 1. The counter is right-aligned using its scale-1
            // width.
            string pageText = $"PAGE {state.CurrentPage}/{Math.Max(1, state.TotalPages)}  ({state.TotalClips} CLIPS)";
            int pageWidth = pageText.Length * 6;
            canvas.DrawText(canvas.Width - pageWidth - 12, 13, pageText, AccentAmber, 1);

            int topPadding = 40;
            int itemHeight = 50;
            int itemSpacing = 6;

            int count = (state.PageItems != null) ? state.PageItems.Count : 0;
            if (count == 0)
            {
                DrawCentred(canvas, canvas.Height / 2 - 10, "NO RECORDINGS FOUND", TextMuted, 2);
            }
            else
            {
                // Card tops follow 40 + i × 56, which gives 40, 96, 152 and 208. Each card is 50
                // pixels tall, so the last ends at 258, above the footer at 264. A null item
                // leaves its slot empty.
                for (int i = 0; i < count && i < 4; i++)
                {
                    var item = state.PageItems[i];
                    if (item == null) continue;

                    int y = topPadding + i * (itemHeight + itemSpacing);
                    // Selection compares the clip's Index with SelectedIndex, not the card's
                    // position on the page.
                    bool isSelected = (item.Index == state.SelectedIndex);

                    var bgColor = isSelected ? SelectedCardBg : CardBg;
                    var borderColor = isSelected ? BorderCyan : BorderMuted;
                    int borderThickness = isSelected ? 2 : 1;

                    canvas.FillRect(8, y, canvas.Width - 16, itemHeight, bgColor);
                    canvas.DrawRectOutline(8, y, canvas.Width - 16, itemHeight, borderThickness, borderColor);

                    if (isSelected)
                    {
                        canvas.FillRect(8, y, 5, itemHeight, BorderCyan);
                        canvas.DrawText(18, y + 16, ">", AccentAmber, 2);
                    }

                    int textX = isSelected ? 36 : 16;
                    // Selected titles use scale 2 and are cut to 32 characters, while others use
                    // scale 1 and 36 characters. A missing title becomes a one-based clip number.
                    string title = Truncate(item.Title ?? $"Clip {item.Index + 1}", isSelected ? 32 : 36);
                    canvas.DrawText(textX, y + 8, title, isSelected ? TextWhite : TextSilver, isSelected ? 2 : 1);

                    string meta = $"{item.DurationText}   |   {item.DateText}   |   {item.ResolutionText}";
                    canvas.DrawText(textX, y + 30, meta, isSelected ? AccentAmber : TextMuted, 1);
                }
            }

            canvas.FillRect(0, canvas.Height - 24, canvas.Width, 24, HeaderBg);
            canvas.DrawRectOutline(0, canvas.Height - 24, canvas.Width, 24, 1, BorderMuted);
            DrawCentred(canvas, canvas.Height - 17, "TRIGGER: PLAY   |   A/X: NEXT   |   B/Y: FREEZE", TextSilver, 1);

            canvas.Apply();
        }

        /// <summary>
        /// Draws the playback page from state alone: a header with the mode, the title, animated
        /// bars, the aspect label, a progress bar with times, and a footer with controls.
        /// </summary>
        private static void DrawRemoteGalleryPlayback(HudCanvas canvas, GalleryStatePayload state, float animTime)
        {
            canvas.Clear(Background);

            canvas.FillRect(0, 0, canvas.Width, 34, HeaderBg);
            canvas.DrawRectOutline(0, 0, canvas.Width, 34, 1, BorderMuted);
            canvas.FillRect(0, 32, canvas.Width, 2, BorderCyan);

            string owner = FusionDisplayNames.CleanUsername(state.CreatorName ?? "PLAYER", "Player").ToUpperInvariant() + "'S VIDEO";
            canvas.DrawText(12, 10, owner, TextWhite, 2);

            string statusText = state.Mode == GalleryNetworkMode.Playing ? "PLAYING" :
                                state.Mode == GalleryNetworkMode.Paused ? "PAUSED" : "BUFFERING";
            var statusColor = state.Mode == GalleryNetworkMode.Playing ? AccentGreen :
                              state.Mode == GalleryNetworkMode.Paused ? AccentAmber : BorderCyan;

            int statusWidth = statusText.Length * 6;
            canvas.DrawText(canvas.Width - statusWidth - 12, 13, statusText, statusColor, 1);

            string title = Truncate(state.ClipTitle ?? "Video Playback", 30);
            DrawCentred(canvas, 60, title, TextWhite, 2);

            // Animated equalizer-style bars
            int barCount = 24;
            int barWidth = 10;
            int barSpacing = 6;
            // 24 bars of 10 pixels with 6-pixel gaps span 378 pixels. On a 512-pixel canvas they
            // start at (512 − 378) / 2 = 67.
            int totalBarsWidth = barCount * (barWidth + barSpacing) - barSpacing;
            int barStartX = Math.Max(12, (canvas.Width - totalBarsWidth) / 2);
            int barY = 135;

            for (int i = 0; i < barCount; i++)
            {
                float phase = i * 0.45f + (state.Mode == GalleryNetworkMode.Playing ? animTime * 3.5f : 0.0f);
                // While playing, the amplitude swings between 0.25 and 1, giving heights of 11 to
                // 46 pixels. When paused or buffering every bar is fixed at 0.3, or 13 pixels.
                float amp = state.Mode == GalleryNetworkMode.Playing ? (0.25f + 0.75f * Mathf.Abs(Mathf.Sin(phase))) : 0.30f;
                int barHeight = Mathf.Clamp((int)(amp * 46f), 4, 46);

                int x = barStartX + i * (barWidth + barSpacing);
                // Bars are centred vertically on y = 135.
                int top = barY - barHeight / 2;
                
                var barColor = (i % 2 == 0) ? BorderCyan : AccentGreen;
                canvas.FillRect(x, top, barWidth, barHeight, barColor);
            }

            string ratio = state.AspectRatio == 1 ? "1:1 SQUARE" :
                          state.AspectRatio == 2 ? "9:16 PORTRAIT" : "16:9 WIDESCREEN";
            DrawCentred(canvas, 175, ratio, TextMuted, 1);

            // A duration of 0.01 s or less shows an empty bar instead of dividing by a near-zero
            // value.
            float percent = state.Duration > 0.01f ? Mathf.Clamp01(state.PlaybackTime / state.Duration) : 0f;
            // On the 512×288 canvas the bar sits at y = 234 and is 480 pixels wide.
            int progressY = canvas.Height - 54;
            int progressWidth = canvas.Width - 32;

            canvas.FillRect(16, progressY, progressWidth, 8, ProgressBarBg);
            canvas.DrawRectOutline(16, progressY, progressWidth, 8, 1, BorderMuted);
            int fillWidth = (int)(progressWidth * percent);
            if (fillWidth > 0)
            {
                canvas.FillRect(16, progressY, fillWidth, 8, BorderCyan);
            }

            string timeText = FormatTime(state.PlaybackTime) + " / " + FormatTime(state.Duration);
            DrawCentred(canvas, progressY + 12, timeText, TextWhite, 1);

            canvas.FillRect(0, canvas.Height - 24, canvas.Width, 24, HeaderBg);
            canvas.DrawRectOutline(0, canvas.Height - 24, canvas.Width, 24, 1, BorderMuted);
            DrawCentred(canvas, canvas.Height - 17, "TRIGGER: PAUSE   |   A/X: MENU   |   B/Y: FREEZE", TextSilver, 1);

            canvas.Apply();
        }

        /// <summary>
        /// The page shown while this headset's own stream is connecting or buffering. Its status
        /// line is the playback's status text, or CONNECTING when that is null.
        /// </summary>
        private static void DrawRemoteGalleryProgress(
            HudCanvas canvas,
            string creatorName,
            string clipTitle,
            string status)
        {
            if (canvas == null)
            {
                return;
            }

            canvas.Clear(Background);
            canvas.FillRect(0, 0, canvas.Width, 34, HeaderBg);
            canvas.DrawRectOutline(0, 0, canvas.Width, 34, 1, BorderMuted);
            canvas.FillRect(0, 32, canvas.Width, 2, BorderCyan);

            string owner = FusionDisplayNames.CleanUsername(creatorName ?? "PLAYER", "Player")
                .ToUpperInvariant() + "'S VIDEO";
            canvas.DrawText(12, 10, owner, TextWhite, 2);
            DrawCentred(canvas, 70, Truncate(clipTitle ?? "Shared recording", 30), TextSilver, 2);
            DrawCentred(canvas, 120, status ?? "CONNECTING", AccentAmber, 2);
            DrawCentred(canvas, 152, "PLAYS AT FULL QUALITY ON THIS HEADSET", TextMuted, 1);

            canvas.FillRect(0, canvas.Height - 24, canvas.Width, 24, HeaderBg);
            canvas.DrawRectOutline(0, canvas.Height - 24, canvas.Width, 24, 1, BorderMuted);
            DrawCentred(canvas, canvas.Height - 17, "A/X: MENU   |   B/Y: FREEZE", TextSilver, 1);

            canvas.Apply();
        }

        /// <summary>
        /// The page drawn at creation and whenever the mode is neither Browser nor one of the
        /// watching modes.
        /// </summary>
        private static void DrawRemoteGalleryStandby(HudCanvas canvas, string creatorName)
        {
            canvas.Clear(Background);

            // Header
            canvas.FillRect(0, 0, canvas.Width, 34, HeaderBg);
            canvas.DrawRectOutline(0, 0, canvas.Width, 34, 1, BorderMuted);
            canvas.FillRect(0, 32, canvas.Width, 2, BorderCyan);

            string owner = FusionDisplayNames.CleanUsername(creatorName ?? "PLAYER", "Player").ToUpperInvariant() + "'S GALLERY";
            canvas.DrawText(12, 10, owner, TextWhite, 2);

            // Standby prompt
            DrawCentred(canvas, canvas.Height / 2 - 16, "CONNECTING TO GALLERY...", AccentAmber, 2);
            DrawCentred(canvas, canvas.Height / 2 + 16, "GRAB BOARD TO BROWSE OR PLAY", TextSilver, 1);

            // Footer controls
            canvas.FillRect(0, canvas.Height - 24, canvas.Width, 24, HeaderBg);
            canvas.DrawRectOutline(0, canvas.Height - 24, canvas.Width, 24, 1, BorderMuted);
            DrawCentred(canvas, canvas.Height - 17, "TRIGGER: PLAY   |   A/X: NEXT   |   B/Y: FREEZE", TextMuted, 1);

            canvas.Apply();
        }

        /// <summary>
        /// Negative times show as 00:00, and fractions are cut off. Minutes are not capped: 125.9
        /// gives 02:05 and 3700 gives 61:40.
        /// </summary>
        private static string FormatTime(float seconds)
        {
            if (seconds < 0f) seconds = 0f;
            int totalSeconds = (int)seconds;
            int m = totalSeconds / 60;
            int s = totalSeconds % 60;
            return $"{m:00}:{s:00}";
        }

        /// <summary>
        /// A null string becomes empty. A longer string keeps maxLen − 2 characters plus "..", so a
        /// 40-character title at a limit of 30 becomes 28 characters and "..".
        /// </summary>
        private static string Truncate(string s, int maxLen)
        {
            if (string.IsNullOrEmpty(s) || s.Length <= maxLen) return s ?? string.Empty;
            return s.Substring(0, maxLen - 2) + "..";
        }

        /// <summary>
        /// Runs in this order: labels, touch, physics and freeze, then either the camera preview
        /// and HUD or the choice of gallery picture source. A dead replica does nothing.
        /// </summary>
        public void Tick(float deltaTime)
        {
            if (!IsAlive)
            {
                return;
            }
            var mainCamera = UnityEngine.Camera.main;
            var cam = mainCamera != null ? mainCamera.transform : null;
            if (cam != null)
            {
                // The front plate's forward axis points away from the viewer and the back plate's
                // points toward them, so the two face opposite ways.
                FaceViewer(_nameplateFront, cam, false);
                FaceViewer(_nameplateBack, cam, true);
            }

            CheckPhysicalTouchInteraction(deltaTime);

            ReconcileBody();
            // A freeze only lasts while this machine owns the entity. Otherwise it is released and
            // reported as cleared.
            if (_frozenLocally && !FusionPropNetwork.IsLocallyOwned(_entityId))
            {
                ReleaseLocalFreeze();
            }
            else if (_frozenLocally)
            {
                ApplyLocalFreezePin();
            }
            if (_kind == FusionPropKind.Camera)
            {
                _animTime += deltaTime;
                _previewTimer += deltaTime;
                // Every 0.05 s the lens renders into a 256×144 target, which is put on both camera
                // screens whenever EnsureTarget succeeds. EndFrame runs on every preview tick,
                // even when there is no target.
                if (_previewTimer >= 0.05f)
                {
                    _previewTimer = 0f;
                    if (_lens != null)
                    {
                        if (_lens.EnsureTarget(256, 144, $"RemotePreview_{_entityId}"))
                        {
                            // The field of view is read from settings on each render, with 75 used
                            // when there are no settings.
                            _lens.FieldOfView = _settings != null ? _settings.FieldOfView : 75f;
                            _lens.RenderOnce();
                            _screenBack?.SetTexture(_lens.Target, false);
                            _screenFront?.SetTexture(_lens.Target, false);
                        }
                    }
                    _lens?.EndFrame();
                }

                _lastUiRefreshTimer += deltaTime;
                // The periodic redraw shows local changes, such as the lock setting or a freeze,
                // without waiting for a new state packet.
                if (_lastUiRefreshTimer >= 0.25f)
                {
                    _lastUiRefreshTimer = 0f;
                    RedrawCameraScreen();
                }
            }
            else if (_kind == FusionPropKind.Gallery && _lastGalleryState != null)
            {
                _animTime += deltaTime;

                // When the direct stream owns the screens, the relayed-frame and menu steps below
                // are skipped.
                if (TickDirectPlayback(deltaTime))
                {
                    return;
                }
                if (_showingVideoFrames)
                {
                    // If no relayed frame arrives for 2.5 s, the frames are dropped and the menu
                    // is drawn again.
                    _videoStaleTimer += deltaTime;
                    if (_videoStaleTimer >= 2.5f)
                    {
                        StopShowingVideoFrames();
                        RedrawGalleryUi();
                    }
                    return;
                }

                // With no direct stream or frames, the progress bar runs locally and wraps to 0
                // past Duration; a direct stream's TickDirectPlayback has already advanced it.
                if (_lastGalleryState.Mode == GalleryNetworkMode.Playing)
                {
                    if (_playback == null) _lastGalleryState.PlaybackTime += deltaTime;
                    if (_lastGalleryState.PlaybackTime > _lastGalleryState.Duration && _lastGalleryState.Duration > 0f)
                    {
                        // For example, with a duration of 30, a time of 30.02 wraps to 0. A
                        // duration of zero never wraps.
                        _lastGalleryState.PlaybackTime = 0; // Reset if loop reached
                    }

                    _lastUiRefreshTimer += deltaTime;
                    // The playing page is redrawn every 0.15 s so the bars move and the progress
                    // bar advances.
                    if (_lastUiRefreshTimer >= 0.15f)
                    {
                        _lastUiRefreshTimer = 0f;
                        RedrawGalleryUi();
                    }
                }
            }
        }

        // Advances the viewer's own stream and decides what the screen should show.
        // True while that stream owns the front and back surfaces.
        private bool TickDirectPlayback(float deltaTime)
        {
            if (_playback == null)
            {
                // No direct stream (off, or nothing offered): the owner's frame stream is the
                // only picture, so it is asked for as after a failed direct fetch.
                if (GalleryTransferPolicy.ShouldRequestPreview(_lastGalleryState?.Mode == GalleryNetworkMode.Playing, true, false))
                {
                    RequestFrameStream(deltaTime);
                }
                return false;
            }

            var state = _lastGalleryState;
            bool wantPlaying = state != null && state.Mode == GalleryNetworkMode.Playing;
            // Keep the enlarged viewer in the owner's own time base across advisory packets.
            if (wantPlaying)
            {
                // The time base advances here and wraps to zero past the duration, the same way
                // Tick does when there is no stream.
                state.PlaybackTime += deltaTime;
                if (state.Duration > 0f && state.PlaybackTime > state.Duration)
                {
                    state.PlaybackTime = 0f;
                }
            }

            // The playback receives both the wanted play state and the target time, and works out
            // any correction itself.
            _playback.Tick(deltaTime, wantPlaying, state?.PlaybackTime ?? 0d);

            // When the policy wants the owner's preview, a direct picture that is showing is taken
            // down, relayed frames are requested, and false lets the frame or menu path run.
            if (GalleryTransferPolicy.ShouldRequestPreview(
                wantPlaying,
                _playback.Failed,
                _playback.IsShowingPicture))
            {
                if (_showingDirectVideo)
                {
                    StopDirectPlayback();
                }
                RequestFrameStream(deltaTime);
                return false;
            }
            // A failure that the policy does not turn into a preview request still puts the canvas
            // back. The menu path then draws.
            if (_playback.Failed)
            {
                if (_showingDirectVideo)
                {
                    StopDirectPlayback();
                }
                return false;
            }

            if (!_playback.IsShowingPicture)
            {
                // While the stream is active but has no picture yet, and no relayed frames are
                // showing, this returns true so the connecting page stays up instead of the menu.
                if (_playback.IsActive && !_showingVideoFrames)
                {
                    // Keep the canvas's connecting / buffering screen up while the
                    // first seconds arrive, but not at mirror-frame rate.
                    _lastUiRefreshTimer += deltaTime;
                    if (_lastUiRefreshTimer >= 0.25f)
                    {
                        _lastUiRefreshTimer = 0f;
                        DrawRemoteGalleryProgress(
                            _screenCanvas,
                            state?.CreatorName ?? _creatorName,
                            state?.ClipTitle,
                            _playback.StatusText);
                    }
                    return true;
                }
                // A one-frame picture source error does not flash the old connecting
                // screen or switch to host preview. The player's own retry logic owns
                // recovery, while the already displayed native texture remains live.
                return _showingDirectVideo;
            }

            // On the first picture, relayed frames are dropped and the screens switch to the
            // playback texture at the state's aspect. After that the texture is left in place.
            if (!_showingDirectVideo)
            {
                _showingDirectVideo = true;
                StopShowingVideoFrames();
                UpdateScreenAspect(state?.AspectRatio ?? 0);
                _screenFront?.SetTexture(_playback.Texture, false);
                _screenBack?.SetTexture(_playback.Texture, false);
                ModLog.Info("Watching " + _creatorName + "'s recording at full quality.");
            }
            return true;
        }

        /// <summary>
        /// The rotation is skipped when the surface and the viewer are within about 3 cm (0.001
        /// squared), because a near-zero direction gives no usable rotation.
        /// </summary>
        private static void FaceViewer(DisplaySurface surface, Transform viewer, bool reverse)
        {
            if (surface?.GameObject == null)
            {
                return;
            }
            Vector3 toViewer = reverse
                ? (viewer.position - surface.GameObject.transform.position)
                : (surface.GameObject.transform.position - viewer.position);
            if (toViewer.sqrMagnitude > 0.001f)
            {
                surface.GameObject.transform.rotation = Quaternion.LookRotation(toViewer, Vector3.up);
            }
        }

        /// <summary>
        /// Gallery only. Each of the local player's hands, except the one holding the board, is
        /// tested against a box around the screen in presentation space. The box is the base screen
        /// size plus 5 cm on each side and reaches 9 cm either side of the local Z = 0 plane.
        /// </summary>
        private void CheckPhysicalTouchInteraction(float deltaTime)
        {
            if (_kind != FusionPropKind.Gallery)
            {
                return;
            }
            if (_touchCooldown > 0f)
            {
                _touchCooldown -= deltaTime;
                return;
            }

            if (BoneLib.Player.RigManager == null || _presentation == null) return;

            
            var hands = new Il2CppSLZ.Marrow.Hand[] { BoneLib.Player.LeftHand, BoneLib.Player.RightHand };
            foreach (var hand in hands)
            {
                if (hand == null || hand.gameObject == null) continue;
                
                if (IsHeldByLocalPlayer() && GetHoldingHand() == hand)
                {
                    continue;
                }
                
                var handPos = hand.transform.position;
                var localPos = _presentation.transform.InverseTransformPoint(handPos);

                float hitHalfWidth = _baseScreenSize.x * 0.5f + 0.05f;
                float hitHalfHeight = _baseScreenSize.y * 0.5f + 0.05f;

                if (Mathf.Abs(localPos.z) < 0.09f &&
                    Mathf.Abs(localPos.x) <= hitHalfWidth &&
                    Mathf.Abs(localPos.y) <= hitHalfHeight)
                {
                    // normX runs from 0 at the left edge to 1 at the right, and normY from 0 at
                    // the top to 1 at the bottom. For example, a hand at the box's top edge gives
                    // normY 0.
                    float normX = Mathf.Clamp01((localPos.x + hitHalfWidth) / (hitHalfWidth * 2f));
                    float normY = Mathf.Clamp01(1.0f - (localPos.y + hitHalfHeight) / (hitHalfHeight * 2f));

                    HandlePhysicalScreenHit(normX, normY, hand);
                    _touchCooldown = 0.4f;
                    // Only the first hand that hits is handled, and the 0.4 s cooldown then blocks
                    // repeated touches from a hand resting on the screen.
                    break;
                }
            }
        }

        /// <summary>
        /// Buzzes the touching hand and sends one command based on the vertical position. With no
        /// state, or an empty page, it asks for a refresh.
        /// </summary>
        private void HandlePhysicalScreenHit(float normX, float normY, Il2CppSLZ.Marrow.Hand hand)
        {
            TriggerHandHaptics(hand);

            if (_lastGalleryState == null)
            {
                FusionPropNetwork.SendGalleryCommand(_entityId, GalleryCommand.Refresh, 0);
                return;
            }

            if (_lastGalleryState.Mode == GalleryNetworkMode.Playing ||
                _lastGalleryState.Mode == GalleryNetworkMode.Paused ||
                _lastGalleryState.Mode == GalleryNetworkMode.Buffering)
            {
                // In the watching modes the bottom 18% of the screen returns to the menu, and
                // anywhere else toggles playback.
                if (normY > 0.82f)
                {
                    FusionPropNetwork.SendGalleryCommand(_entityId, GalleryCommand.ReturnToMenu, 0);
                }
                else
                {
                    FusionPropNetwork.SendGalleryCommand(_entityId, GalleryCommand.TogglePlayback, 0);
                }
            }
            else
            {
                int count = (_lastGalleryState.PageItems != null) ? _lastGalleryState.PageItems.Count : 0;
                if (count == 0)
                {
                    FusionPropNetwork.SendGalleryCommand(_entityId, GalleryCommand.Refresh, 0);
                    return;
                }

                // In the menu, bands of screen height from the top choose cards 0 to 3: 0.12–0.32,
                // 0.32–0.50, 0.50–0.68 and 0.68–0.86. The clip's own Index is sent, and a band
                // with no card does nothing.
                if (normY >= 0.12f && normY <= 0.32f && count > 0)
                {
                    int idx = _lastGalleryState.PageItems[0].Index;
                    FusionPropNetwork.SendGalleryCommand(_entityId, GalleryCommand.PlayClipIndex, idx);
                }
                else if (normY > 0.32f && normY <= 0.50f && count > 1)
                {
                    int idx = _lastGalleryState.PageItems[1].Index;
                    FusionPropNetwork.SendGalleryCommand(_entityId, GalleryCommand.PlayClipIndex, idx);
                }
                else if (normY > 0.50f && normY <= 0.68f && count > 2)
                {
                    int idx = _lastGalleryState.PageItems[2].Index;
                    FusionPropNetwork.SendGalleryCommand(_entityId, GalleryCommand.PlayClipIndex, idx);
                }
                else if (normY > 0.68f && normY <= 0.86f && count > 3)
                {
                    int idx = _lastGalleryState.PageItems[3].Index;
                    FusionPropNetwork.SendGalleryCommand(_entityId, GalleryCommand.PlayClipIndex, idx);
                }
                else if (normY > 0.86f)
                {
                    // Below 0.86 means next clip. A touch in the top 12% sends nothing.
                    FusionPropNetwork.SendGalleryCommand(_entityId, GalleryCommand.NextClip, 0);
                }
            }
        }

        /// <summary>
        /// Gives a half-strength pulse to the controller on the same side as the hand. Any error is
        /// ignored.
        /// </summary>
        private static void TriggerHandHaptics(Il2CppSLZ.Marrow.Hand hand)
        {
            if (hand == null) return;
            try
            {
                var cont = hand.handedness == Il2CppSLZ.Marrow.Interaction.Handedness.LEFT 
                    ? BoneLib.Player.LeftController 
                    : BoneLib.Player.RightController;
                if (cont != null)
                {
                    cont.Haptic(0.5f);
                }
            }
            catch { }
        }

        /// <summary>
        /// Skipped when there are no handle assets. The result is only logged, and the report notes
        /// when no handles were attached.
        /// </summary>
        private static void AttachReplicaHandles(
            GameObject mount,
            GrabComponents grab,
            HandleAssets handleAssets,
            CameraLayout layout)
        {
            if (handleAssets == null)
            {
                return;
            }

            var handles = SideHandles.Attach(
                mount,
                grab,
                handleAssets,
                layout.HalfExtents,
                Vector3.zero,
                out string report);
            ModLog.Debug(() => "Remote prop handles: " + report + (handles == null ? " (none)" : string.Empty));
        }

        /// <summary>
        /// Sets the gallery's mass to 0.8 × CameraMass with a minimum of 1, so a CameraMass of 2
        /// gives 1.6 and a CameraMass of 1 gives 1. Angular drag is at least 2.5, spin is capped at
        /// 7 rad/s and the centre of mass is reset. The grab volume is deeper than the camera's, at
        /// least 0.06 or 1.8 × the collider depth.
        /// </summary>
        private static void ConfigureGalleryPhysics(
            GameObject root,
            GrabComponents grab,
            ModSettings settings,
            CameraLayout layout)
        {
            if (grab?.Rigidbody != null)
            {
                grab.Rigidbody.mass = Mathf.Max(1f, settings.CameraMass * 0.8f);
                grab.Rigidbody.angularDrag = Mathf.Max(2.5f, settings.AngularDamping);
                grab.Rigidbody.maxAngularVelocity = 7f;
                grab.Rigidbody.centerOfMass = Vector3.zero;
                // The collision mode is only set on a body that is not kinematic.
                if (!grab.Rigidbody.isKinematic)
                {
                    grab.Rigidbody.collisionDetectionMode = CollisionDetectionMode.Discrete;
                }
            }

            CrateChassis.EnsureGrabVolume(
                root,
                grab,
                layout.Centre,
                new Vector3(
                    layout.ColliderSize.x * 1.25f,
                    layout.ColliderSize.y * 1.25f,
                    Mathf.Max(0.06f, layout.ColliderSize.z * 1.8f)),
                CrateChassis.MinimumGalleryGrabVolume);
            if (grab?.Rigidbody != null)
            {
                ApplyPlayerPassThrough(grab.Rigidbody, grab, root, settings);
            }
        }

        /// <summary>
        /// Turns collision detection back on before applying the pass-through setting, so the body
        /// still collides with the world. Nothing happens without a body or settings.
        /// </summary>
        internal static void ApplyPlayerPassThrough(
            Rigidbody body,
            GrabComponents grab,
            GameObject root,
            ModSettings settings)
        {
            if (body == null || settings == null)
            {
                return;
            }
            if (!body.detectCollisions)
            {
                body.detectCollisions = true;
            }
            PlayerPassThrough.Apply(grab, root, settings.PlayerPassesThroughProps);
        }

        /// <summary>
        /// Draws the label once onto a transparent canvas that both plates share. Labels over 40
        /// characters drop to scale 1. For example, 20 characters at scale 2 are 240 pixels wide,
        /// so they start at x = 136 and y = 19.
        /// </summary>
        private static void BuildNameplates(
            Transform parent,
            ushort entityId,
            string label,
            Vector3 localPosition,
            Vector2 size,
            Func<string, Material> materialFactory,
            out DisplaySurface front,
            out DisplaySurface back,
            out HudCanvas canvas)
        {
            // Keep the backing rectangle transparent. A name must remain legible
            // without adding a billboard-looking panel to an authentic camera body.
            canvas = new HudCanvas(512, 52, $"FusionPropName_{entityId}");
            canvas.Clear(new Color32(0, 0, 0, 0));
            int scale = label.Length > 40 ? 1 : 2;
            int textWidth = label.Length * 6 * scale;
            int x = Math.Max(2, (canvas.Width - textWidth) / 2);
            int y = Math.Max(2, (canvas.Height - 7 * scale) / 2);
            // A dark copy one pixel down and to the right acts as a drop shadow behind the cyan
            // text.
            canvas.DrawText(x + 1, y + 1, label, new Color32(0, 0, 0, 220), scale);
            canvas.DrawText(x, y, label, BorderCyan, scale);
            canvas.Apply();

            front = new DisplaySurface(parent, "FusionPropNameFront", localPosition, Quaternion.identity,
                size, materialFactory($"FusionPropNameFront_{entityId}"));
            // The back plate starts turned 180°, and Tick then points both plates relative to the
            // viewer.
            back = new DisplaySurface(parent, "FusionPropNameBack", localPosition, Quaternion.Euler(0f, 180f, 0f),
                size, materialFactory($"FusionPropNameBack_{entityId}"));
            front.SetTexture(canvas.Texture, false);
            back.SetTexture(canvas.Texture, false);
        }

        /// <summary>
        /// Draws a bordered page with a title bar, a central status line in green and a smaller
        /// detail line.
        /// </summary>
        private static void DrawRemoteScreen(HudCanvas canvas, string title, string status, string detail)
        {
            canvas.Clear(new Color32(7, 13, 20, 255));
            canvas.FillRect(0, 0, canvas.Width, 42, new Color32(8, 34, 48, 255));
            canvas.DrawRectOutline(4, 4, canvas.Width - 8, canvas.Height - 8, 2,
                BorderCyan);
            DrawCentred(canvas, 13, title, TextWhite, 2);
            DrawCentred(canvas, canvas.Height / 2 - 14, status, AccentGreen, 2);
            DrawCentred(canvas, canvas.Height / 2 + 22, detail, new Color32(175, 198, 212, 255), 1);
            canvas.Apply();
        }

        /// <summary>
        /// Centres the text using six pixels per character per scale step, with the left edge kept
        /// at x ≥ 3. Null text is treated as zero width.
        /// </summary>
        private static void DrawCentred(HudCanvas canvas, int y, string text, Color32 colour, int scale)
        {
            int width = (text?.Length ?? 0) * 6 * scale;
            canvas.DrawText(Math.Max(3, (canvas.Width - width) / 2), y, text, colour, scale);
        }

        /// <summary>
        /// A second call does nothing. The lens, surfaces, canvases, playback and video texture are
        /// released before the presentation, and the root object is left to its owner.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            _lens?.Dispose();
            _nameplateFront?.Dispose();
            _nameplateBack?.Dispose();
            _screenFront?.Dispose();
            _screenBack?.Dispose();
            _screenOverlay?.Dispose();
            _nameCanvas?.Dispose();
            _screenCanvas?.Dispose();
            _playback?.Dispose();
            _playback = null;
            if (_videoTexture != null)
            {
                try { UnityEngine.Object.Destroy(_videoTexture); } catch { }
                _videoTexture = null;
            }
            if (_presentation != null)
            {
                // The presentation is unregistered before it is destroyed, and a failed destroy is
                // only logged.
                FootageCloak.Unregister(_presentation);
                try
                {
                    UnityEngine.Object.Destroy(_presentation);
                }
                catch (Exception ex)
                {
                    ModLog.Debug(() => "Fusion replica cleanup failed: " + ModLog.Describe(ex));
                }
            }
        }
    }
}
