/*
 * Builds a grabbable two-sided board in the world that lists recorded MP4 files and plays the
 * selected one on both faces. When a Fusion session is connected, it also mirrors its state to
 * other players. The constructor sets up physics, screens, overlays and the nameplate, then scans
 * the recording folder. The host calls Tick every frame; it reconciles physics and freeze pinning,
 * checks hand touches, runs a prepare-then-play state machine for the VideoPlayer with native
 * audio kept in step, streams preview frames and rebroadcasts state. Local input and remote
 * commands all go through PlaySelected, StopPlayback and the Draw methods, which share the
 * _showingVideo and _preparing flags. Dispose frees textures, the media server and the event
 * subscription.
 */
using System.Collections.Generic;
using System.IO;
using BonelabCinematicCamera.Camera;
using BonelabCinematicCamera.Core;
using BonelabCinematicCamera.Fusion;
using BonelabCinematicCamera.Rendering;
using BonelabCinematicCamera.UI;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Video;

namespace BonelabCinematicCamera.Gallery
{
    /// <summary>
    /// Owns every Unity object it creates below the root, plus the root itself when built by the
    /// local constructor, and releases them in Dispose.
    /// </summary>
    public sealed class VideoGalleryBoard : System.IDisposable
    {
        /// <summary>
        /// Browser canvas resolution; 512 by 288 is a 16:9 pixel grid, so the browser fills the
        /// unscaled screen quad without stretching.
        /// </summary>
        private const int CanvasWidth = 512;
        private const int CanvasHeight = 288;
        /// <summary>
        /// Minimum gap between overlay redraws during playback, so the HUD text and progress bar
        /// refresh about eight times a second rather than every frame.
        /// </summary>
        private const float OverlayRefreshSeconds = 0.12f;
        /// <summary>
        /// Seconds Tick waits after issuing Prepare before giving up with a timeout error.
        /// </summary>
        private const float PrepareTimeoutSeconds = 10f;

        private static readonly Color32 Background = new Color32(8, 12, 16, 255);
        private static readonly Color32 OverlayBg = new Color32(6, 10, 15, 235);
        private static readonly Color32 HeaderBg = new Color32(10, 16, 24, 240);
        private static readonly Color32 CardBg = new Color32(18, 28, 40, 240);
        private static readonly Color32 SelectedCardBg = new Color32(28, 48, 70, 245);
        private static readonly Color32 BorderCyan = new Color32(0, 215, 255, 255);
        private static readonly Color32 BorderMuted = new Color32(40, 60, 80, 255);
        private static readonly Color32 AccentAmber = new Color32(255, 185, 25, 255);
        private static readonly Color32 AccentGreen = new Color32(45, 230, 125, 255);
        private static readonly Color32 AccentRed = new Color32(245, 60, 60, 255);
        private static readonly Color32 TextWhite = new Color32(245, 250, 255, 255);
        private static readonly Color32 TextSilver = new Color32(195, 210, 220, 255);
        private static readonly Color32 TextMuted = new Color32(120, 140, 155, 255);
        private static readonly Color32 ProgressBarBg = new Color32(20, 32, 45, 255);

        private readonly ModSettings _settings;
        private readonly string _recordingDirectory;
        private readonly GameObject _root;
        private readonly GameObject _body;
        private readonly GrabComponents _grab;
        /// <summary>
        /// True only for the local constructor; it decides whether Dispose destroys the whole root
        /// or only the body mesh added under a networked root.
        /// </summary>
        private readonly bool _ownsRoot;
        private readonly string _creatorUsername;
        /// <summary>
        /// Zero means the board is not tied to a networked entity, and every network method returns
        /// early in that case.
        /// </summary>
        private readonly ushort _fusionEntityId;
        private readonly HudCanvas _browserCanvas;
        private readonly HudCanvas _overlayCanvas;
        /// <summary>
        /// Index 0 is the front face at negative local z and index 1 is the back face turned 180
        /// degrees; FitVideoSurface and ResetScreenSize rely on this order.
        /// </summary>
        private readonly DisplaySurface[] _screens = new DisplaySurface[2];
        /// <summary>
        /// Same front/back order as _screens; index 0 sits at -_overlayFace and index 1 at
        /// +_overlayFace.
        /// </summary>
        private readonly DisplaySurface[] _overlays = new DisplaySurface[2];
        private readonly GalleryBrowserState _browser = new GalleryBrowserState();
        /// <summary>
        /// Largest size a screen quad may take; aspect fitting only shrinks one axis inside this
        /// box and never grows past it.
        /// </summary>
        private readonly Vector2 _maximumScreenSize;
        /// <summary>
        /// Local z distance of the overlay planes, set slightly further out than the screens so the
        /// HUD draws in front of the video.
        /// </summary>
        private readonly float _overlayFace;
        private readonly SideHandles.HandleSet _handles;

        /// <summary>
        /// Starts as an empty array rather than null so ClipCount and indexing work before the
        /// first scan.
        /// </summary>
        private IReadOnlyList<GalleryClip> _clips = System.Array.Empty<GalleryClip>();
        private readonly GalleryFavourites _favourites = new GalleryFavourites();
        private readonly NativeGalleryAudio _nativeAudio = new NativeGalleryAudio();
        private readonly GalleryMediaServer _mediaServer = new GalleryMediaServer();
        private GameObject _playbackHost;
        private VideoPlayer _video;
        private RenderTexture _renderTarget;
        private DisplaySurface _nameplate;
        private DisplaySurface _nameplateBack;
        private HudCanvas _nameplateCanvas;
        private string _lastNameplateText;

        /// <summary>
        /// The clip currently playing or loading; null whenever StopPlayback has run.
        /// </summary>
        private GalleryClip _loadedClip;
        /// <summary>
        /// True from PlaySelected until CompletePreparation or a failure; while it is set, Tick
        /// only advances the prepare sequence and TogglePlayback refuses to act.
        /// </summary>
        private bool _preparing;
        private bool _showingVideo;
        /// <summary>
        /// Set once playback has been seen running; the loop-restart branch in Tick only fires
        /// after this, so a clip that never started is not restarted.
        /// </summary>
        private bool _observedPlaying;
        private bool _pausedByUser;
        /// <summary>
        /// Ensures Prepare is called on the VideoPlayer only once per load; Tick then only polls
        /// isPrepared.
        /// </summary>
        private bool _prepareIssued;
        private bool _resumePlaybackAfterFreeze;
        private bool _hideHud;
        private bool _frozen;
        /// <summary>
        /// Pose the board is pinned to while frozen; Tick captures it again when the freeze policy
        /// says so, and OnReleased updates it.
        /// </summary>
        private Vector3 _frozenPosition;
        private Quaternion _frozenRotation;
        private bool _heldByAnyone;
        private bool _disposed;
        private float _overlayTimer;
        private float _prepareTimer;
        /// <summary>
        /// Counts down after LoopFromStart so the end-of-clip check and audio sync do not fire
        /// again while the seek settles.
        /// </summary>
        private float _restartCooldown;
        private float _animTime;
        /// <summary>
        /// Number of Tick calls to skip before issuing Prepare; PlaySelected sets it to 1.
        /// </summary>
        private int _startupDelayFrames;
        /// <summary>
        /// Last video time seen while playing; the overlay draws progress from it, and Tick
        /// compares against it to detect a loop wrap.
        /// </summary>
        private double _lastPlaybackTime;
        private string _lastError;

        private float _networkBroadcastTimer;
        private float _touchCooldown;

        private RenderTexture _streamTarget;
        private Texture2D _streamReadback;
        private float _streamTimer;
        /// <summary>
        /// Negative infinity means no peer has ever asked for frames, so the elapsed time handed to
        /// the stream policy is infinite.
        /// </summary>
        private float _framePreviewRequestedAt = float.NegativeInfinity;
        /// <summary>
        /// Reused buffer holding the last JPEG frame, reallocated only when the encoded size
        /// changes.
        /// </summary>
        private byte[] _streamScratch;
        /// <summary>
        /// Key under which the media server offers the playing file; cleared by StopPlayback and
        /// PublishToNetwork so stale keys are never broadcast.
        /// </summary>
        private string _mediaKey;
        /// <summary>
        /// Cache of the last highlighted clip path and its published key, so re-broadcasting the
        /// same selection does not publish the file again.
        /// </summary>
        private string _highlightedPath;
        private string _highlightedKey;

        /// <summary>
        /// Local constructor: creates and owns a new root at the given pose, with no network entity
        /// (id 0).
        /// </summary>
        public VideoGalleryBoard(ModSettings settings, GalleryAssets assets, HandleAssets handleAssets,
            string recordingDirectory, Vector3 position, Quaternion rotation)
            : this(settings, assets, handleAssets, recordingDirectory, position, rotation, null, null, true, null, 0)
        {
        }

        /// <summary>
        /// Networked constructor: adopts an existing root and grab components that it does not own,
        /// taking the start pose from that root.
        /// </summary>
        public VideoGalleryBoard(ModSettings settings, GalleryAssets assets, HandleAssets handleAssets,
            string recordingDirectory, GameObject networkRoot, GrabComponents networkGrab,
            string creatorUsername, ushort fusionEntityId)
            : this(settings, assets, handleAssets, recordingDirectory,
                networkRoot?.transform.position ?? Vector3.zero,
                networkRoot?.transform.rotation ?? Quaternion.identity,
                networkRoot, networkGrab, false, creatorUsername, fusionEntityId)
        {
        }

        private VideoGalleryBoard(ModSettings settings, GalleryAssets assets, HandleAssets handleAssets,
            string recordingDirectory, Vector3 position, Quaternion rotation,
            GameObject existingRoot, GrabComponents existingGrab, bool ownsRoot, string creatorUsername, ushort fusionEntityId)
        {
            // Settings must be non-null; the constructor reads masses, heights and flags from it
            // directly.
            _settings = settings;
            _recordingDirectory = recordingDirectory;
            _ownsRoot = ownsRoot;
            // A blank creator name is stored as null so later code falls back to the local or
            // resolved owner name.
            _creatorUsername = string.IsNullOrWhiteSpace(creatorUsername) ? null : FusionDisplayNames.CleanUsername(creatorUsername, "Player");
            _fusionEntityId = fusionEntityId;
            CameraLayout layout = new CameraLayout(assets.ModelBounds, GalleryAssets.ModelScale);
            _root = existingRoot ?? new GameObject("CinematicVideoGallery");
            // A new root stays inactive until every child and component exists, then is switched
            // on once near the end of the constructor.
            if (existingRoot == null)
            {
                _root.SetActive(false);
                _root.transform.position = position;
                _root.transform.rotation = rotation;
                _root.layer = GrabSystem.ResolveInteractableLayer();
            }
            else
            {
                // A networked root keeps its own pose and layer; only its name is changed.
                _root.name = "CinematicVideoGallery_Networked";
            }
            // Grab components are only created when none were passed in, so the networked path
            // reuses the entity's existing ones.
            _grab = existingGrab ?? GrabSystem.Attach(_root, layout, settings);
            if (_grab?.Rigidbody != null)
            {
                // Mass is 80% of the camera mass with a floor of 1; a camera mass of 2 gives 1.6,
                // and a camera mass of 1 gives 1.0 instead of 0.8.
                _grab.Rigidbody.mass = Mathf.Max(1f, settings.CameraMass * 0.8f);
                _grab.Rigidbody.angularDrag = Mathf.Max(2.5f, settings.AngularDamping);
                _grab.Rigidbody.maxAngularVelocity = 7f;
                _grab.Rigidbody.centerOfMass = Vector3.zero;
                _grab.Rigidbody.collisionDetectionMode = CollisionDetectionMode.Discrete;
            }
            // The grab volume is 25% larger than the model collider in x and y, and 1.8 times
            // deeper in z with a 6 cm minimum, so a thin board is still easy to grab.
            CrateChassis.EnsureGrabVolume(
                _root,
                _grab,
                layout.Centre,
                new Vector3(layout.ColliderSize.x * 1.25f, layout.ColliderSize.y * 1.25f,
                    Mathf.Max(0.06f, layout.ColliderSize.z * 1.8f)),
                CrateChassis.MinimumGalleryGrabVolume);
            // Null when the assets have no mesh or creation fails; later code checks _body before
            // touching it.
            _body = CreateBody(assets);
            if (handleAssets != null)
            {
                // Handles are optional; without handle assets _handles stays null and Dispose
                // skips it.
                _handles = SideHandles.Attach(_root, _grab, handleAssets, layout.HalfExtents, layout.Centre, out string handleReport);
                ModLog.Info("Gallery handles: " + handleReport);
            }

            // The overlay canvas is a 62-pixel strip of the same width, drawn on the lower band of
            // each screen during playback.
            _browserCanvas = new HudCanvas(CanvasWidth, CanvasHeight, "GalleryBrowserCanvas");
            _overlayCanvas = new HudCanvas(CanvasWidth, 62, "GalleryPlaybackOverlay");
            // Screen area is 83% of the model's width (1.66 times the half extent) and 65% of its
            // height.
            Vector2 maximumScreenSize = new Vector2(layout.HalfExtents.x * 1.66f, layout.HalfExtents.y * 1.3f);
            _maximumScreenSize = maximumScreenSize;
            // The screens sit 3.5 mm outside the model faces so they do not z-fight with the body
            // mesh.
            float screenFaceZ = layout.HalfExtents.z + 0.0035f;
            _overlayFace = screenFaceZ + 0.0008f;

            _screens[0] = new DisplaySurface(_root.transform, "GalleryScreenFront",
                new Vector3(0, 0, -screenFaceZ), Quaternion.identity,
                maximumScreenSize, assets.CreateScreenMaterial("GalleryScreenFrontMaterial"));
            _screens[1] = new DisplaySurface(_root.transform, "GalleryScreenBack",
                new Vector3(0, 0, screenFaceZ), Quaternion.Euler(0, 180f, 0),
                maximumScreenSize, assets.CreateScreenMaterial("GalleryScreenBackMaterial"));

            // Overlays are centred 0.38 screen heights below the middle and are 0.22 heights tall,
            // so they cover the band from 0.27 to 0.49 heights below centre, inside the bottom
            // edge of the screen.
            _overlays[0] = new DisplaySurface(_root.transform, "GalleryOverlayFront",
                new Vector3(0, -maximumScreenSize.y * 0.38f, -_overlayFace), Quaternion.identity,
                new Vector2(maximumScreenSize.x, maximumScreenSize.y * 0.22f),
                assets.CreateOverlayMaterial("GalleryOverlayFrontMaterial"));
            _overlays[1] = new DisplaySurface(_root.transform, "GalleryOverlayBack",
                new Vector3(0, -maximumScreenSize.y * 0.38f, _overlayFace), Quaternion.Euler(0, 180f, 0),
                new Vector2(maximumScreenSize.x, maximumScreenSize.y * 0.22f),
                assets.CreateOverlayMaterial("GalleryOverlayBackMaterial"));

            // Both nameplates sit 5 cm above the model's top edge and are at least 36 cm wide;
            // UpdateNameplate turns them to face the camera.
            _nameplate = new DisplaySurface(_root.transform, "GalleryNameplateFront",
                new Vector3(0, layout.HalfExtents.y + 0.05f, -_overlayFace), Quaternion.identity,
                new Vector2(Mathf.Max(0.36f, layout.HalfExtents.x * 1.65f), 0.065f),
                assets.CreateOverlayMaterial("GalleryNameplateFrontMaterial"));
            _nameplateBack = new DisplaySurface(_root.transform, "GalleryNameplateBack",
                new Vector3(0, layout.HalfExtents.y + 0.05f, _overlayFace), Quaternion.Euler(0, 180f, 0),
                new Vector2(Mathf.Max(0.36f, layout.HalfExtents.x * 1.65f), 0.065f),
                assets.CreateOverlayMaterial("GalleryNameplateBackMaterial"));
            _nameplateCanvas = new HudCanvas(CanvasWidth, 52, "GalleryNameplateCanvas");
            // Nameplates stay hidden until UpdateNameplate finds a connected session.
            _nameplate.Visible = false;
            _nameplateBack.Visible = false;

            _root.SetActive(true);
            if (existingRoot == null)
            {
                // Only a root this board created needs FinishActivation; an adopted networked root
                // is already active and set up.
                GrabSystem.FinishActivation(_grab, _root);
            }

            // The handler filters by entity id, so every board can subscribe to the same static
            // event.
            FusionPropNetwork.GalleryCommandReceived += OnRemoteGalleryCommand;

            // The initial scan picks what the screens first show: the list when clips exist,
            // otherwise the standby card.
            RefreshCatalog();
            if (ClipCount > 0)
            {
                DrawCatalogBrowser();
            }
            else
            {
                ShowStandby();
            }
            ReportRenderState();

            // Sends the first state snapshot; it does nothing when not connected or when the
            // entity id is 0.
            BroadcastNetworkState();
        }

        public GameObject Root => _root;
        public bool IsAlive => !_disposed && _root != null;
        public bool IsHeld => IsAlive && GrabSystem.IsHeld(_grab, _root);
        public Hand HoldingHand => !IsAlive ? null : GrabSystem.GetHoldingHand(_grab, _root);
        /// <summary>
        /// Reading isPlaying on a destroyed player can throw, so any failure counts as not playing.
        /// </summary>
        public bool IsPlaying
        {
            get { try { return _video != null && _video.isPlaying; } catch { return false; } }
        }
        public bool IsFrozen => _frozen;
        public int ClipCount => _clips?.Count ?? 0;
        /// <summary>
        /// Short text for the host UI: browser or ready when no video is shown, Paused or Buffering
        /// while the player is not running, and Playing otherwise.
        /// </summary>
        public string Status
        {
            get
            {
                if (!_showingVideo)
                {
                    return ClipCount > 0 ? $"Browser ({ClipCount} clips)" : "Ready";
                }
                if (_video == null || !_video.isPlaying)
                {
                    return _pausedByUser ? "Paused" : "Buffering";
                }
                return "Playing";
            }
        }

        /// <summary>
        /// Adds the visual mesh as a child at ModelScale with shadows off; any failure is logged
        /// and the board works without a body.
        /// </summary>
        private GameObject CreateBody(GalleryAssets assets)
        {
            if (assets?.Mesh == null) return null;
            try
            {
                GameObject body = new GameObject("GalleryBodyMesh");
                body.transform.SetParent(_root.transform, false);
                body.transform.localPosition = Vector3.zero;
                body.transform.localRotation = Quaternion.identity;
                body.transform.localScale = Vector3.one * GalleryAssets.ModelScale;
                body.layer = _root.layer;
                MeshFilter filter = body.AddComponent<MeshFilter>();
                filter.sharedMesh = assets.Mesh;
                MeshRenderer renderer = body.AddComponent<MeshRenderer>();
                renderer.sharedMaterial = assets.BodyMaterial;
                renderer.shadowCastingMode = ShadowCastingMode.Off;
                renderer.receiveShadows = false;
                return body;
            }
            catch (System.Exception ex)
            {
                ModLog.Warn("Could not create gallery body mesh: " + ModLog.Describe(ex));
                return null;
            }
        }

        private void ReportRenderState()
        {
            try
            {
                ModLog.Info($"Video Gallery ready. Storage: '{_recordingDirectory}' ({ClipCount} videos).");
            }
            catch (System.Exception ex)
            {
                ModLog.Debug(() => "Could not report gallery render state: " + ModLog.Describe(ex));
            }
        }

        /// <summary>
        /// Always leaves playback and rescans the folder; the return text is a status message, and
        /// a scan error takes priority over the empty message.
        /// </summary>
        public string Open()
        {
            StopPlayback();
            RefreshCatalog();
            if (ClipCount > 0)
            {
                DrawCatalogBrowser();
                return $"Gallery opened ({ClipCount} videos).";
            }
            return _lastError ?? "No MP4 videos found.";
        }

        /// <summary>
        /// Rescans the recording folder with no count limit, honouring the favourites-only setting,
        /// and resets the browser to the new count.
        /// </summary>
        public string RefreshCatalog()
        {
            _lastError = null;
            // Clears the highlighted-clip cache so the current selection is published again after
            // a rescan.
            _highlightedPath = null;
            _highlightedKey = null;
            _favourites.SetDirectory(_recordingDirectory);
            // Invalidate makes the scan reread favourites from disk instead of using cached state.
            _favourites.Invalidate();
            _clips = GalleryClipCatalog.Scan(_recordingDirectory, out string scanError, int.MaxValue, _favourites,
                _settings.GalleryFavouritesOnly);
            _browser.SetCount(_clips.Count);
            // A scan error is stored even when clips were found; the return value then reports the
            // error rather than the count.
            if (!string.IsNullOrEmpty(scanError)) _lastError = scanError;
            if (ClipCount == 0)
            {
                // With nothing to show, any running video is stopped and the empty-state card
                // replaces the list.
                StopPlayback();
                DrawEmptyState();
                return _lastError ?? "No MP4 videos found.";
            }
            // During playback the screen keeps showing the video; only the list behind it is
            // refreshed.
            if (!_showingVideo)
            {
                DrawCatalogBrowser();
            }
            BroadcastNetworkState();
            return _lastError ?? $"Gallery updated: {ClipCount} video(s).";
        }

        /// <summary>
        /// Moves the selection by delta through the browser state; while a video is showing it
        /// loads the newly selected clip at once, so next/previous switches videos in place.
        /// </summary>
        public string MoveSelection(int delta, bool recordingBusy)
        {
            // With no clips there is nothing to move through, so a rescan is tried instead.
            if (ClipCount == 0) return RefreshCatalog();
            _browser.Move(delta);
            if (_showingVideo)
            {
                var msg = PlaySelected(recordingBusy);
                BroadcastNetworkState();
                return msg;
            }
            DrawCatalogBrowser();
            BroadcastNetworkState();
            return "Selected: " + (SelectedClip?.DisplayName ?? "None");
        }

        /// <summary>
        /// Pauses or resumes the loaded clip, or starts the selected clip when none is loaded;
        /// recording always wins and forces an automatic pause.
        /// </summary>
        public string TogglePlayback(bool recordingBusy)
        {
            if (recordingBusy)
            {
                PauseForRecording();
                return "Cannot play video while recording.";
            }
            if (_showingVideo && _loadedClip != null && _video != null)
            {
                try
                {
                    // During loading the player has not been prepared yet, so play/pause would act
                    // on an empty player.
                    if (_preparing) return "Video is still loading.";
                    if (_video.isPlaying)
                    {
                        _video.Pause();
                        _nativeAudio.Pause();
                        // Marks the pause as the user's so the loop-restart branch in Tick and
                        // ResumeAfterRecording leave it paused.
                        _pausedByUser = true;
                        DrawOverlay();
                        return "Paused.";
                    }
                    _pausedByUser = false;
                    // Audio is resumed before the picture so both start as close together as
                    // possible.
                    _nativeAudio.Resume();
                    _video.Play();
                    DrawOverlay();
                    BroadcastNetworkState();
                    return "Resumed.";
                }
                catch (System.Exception ex)
                {
                    return FailPlayback("Video error: " + ModLog.Describe(ex));
                }
            }
            // Reached when no clip is loaded or the browser is showing; recording was already
            // ruled out above.
            return PlaySelected(false);
        }

        /// <summary>
        /// Polled per tick: rebind to the live Rigidbody, re-apply mass and damping
        /// when it was rebuilt, then push the pass-through state.
        /// </summary>
        private void ReconcilePlayerPassThrough()
        {
            // Without settings or grab components there is no body to reconcile.
            if (_settings == null || _grab == null) return;
            if (BodyPhysics.Rebind(_grab))
            {
                // The rebuilt Rigidbody no longer holds this board's mass and damping.
                BodyPhysics.SetMass(_grab,
                    Mathf.Max(1f, _settings.CameraMass * 0.8f),
                    _grab.Rigidbody.drag,
                    Mathf.Max(2.5f, _settings.AngularDamping));
                // Angular velocity cap and the freeze pin are also reapplied, since the rebuilt
                // body would otherwise move freely while frozen.
                _grab.Rigidbody.maxAngularVelocity = 7f;
                ApplyFreezePin();
            }
            // Keeps the grab volume attached to whichever Rigidbody is current.
            BodyPhysics.SyncGrabVolume(_grab);
            // After sync the body may still be missing; the pass-through calls below need it.
            if (_grab.Rigidbody == null) return;
            BodyPhysics.EnsureCollisionDetection(_grab);
            PlayerPassThrough.Apply(_grab, _root, _settings.PlayerPassesThroughProps);
        }

        /// <summary>Toggle whether the gallery remains pinned in mid-air.</summary>
        public string ToggleFreeze()
        {
            SetFrozen(!_frozen);
            if (_showingVideo) DrawOverlay();
            else DrawCatalogBrowser();
            BroadcastNetworkState();
            return _frozen ? "Gallery frozen in air." : "Gallery unfrozen.";
        }

        /// <summary>
        /// Only the owner, or a solo player, can change the freeze; when no Rigidbody exists the
        /// call does nothing and _frozen keeps its old value.
        /// </summary>
        public void SetFrozen(bool frozen)
        {
            if (!IsAlive || _frozen == frozen) return;
            if (FusionCompatibility.IsConnected
                && !FusionPropNetwork.IsLocallyOwned(_fusionEntityId)) return;
            Rigidbody rb = _grab?.Rigidbody;
            if (rb == null) return;
            _frozen = frozen;
            if (frozen)
            {
                // Remembers whether video was running so unfreezing can restart it.
                _resumePlaybackAfterFreeze = IsPlaying;
                // The current pose becomes the pin target, and velocities are zeroed so the board
                // does not drift before the pin applies.
                _frozenPosition = _root.transform.position;
                _frozenRotation = _root.transform.rotation;
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                // The held flag feeds the pin policy, which may hold off pinning while someone
                // grips the board.
                _heldByAnyone = BodyPhysics.IsHeldByAnyone(_grab, _root);
                ApplyFreezePin();
                SetHostStatic(false);
            }
            else
            {
                SetHostStatic(false);
                // Unfreezing clears kinematic and all constraints directly rather than through
                // ApplyFreezePin, so the board falls and rotates freely again.
                BodyPhysics.SetKinematic(_grab, false);
                BodyPhysics.SetConstraints(_grab, RigidbodyConstraints.None);
                rb.velocity = Vector3.zero;
                rb.angularVelocity = Vector3.zero;
                rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
                // Playback restarts only if it was running at freeze time, the user has not paused
                // it, and the player is prepared but idle.
                if (_resumePlaybackAfterFreeze
                    && !_pausedByUser
                    && !_preparing
                    && _video != null
                    && _video.isPrepared
                    && !_video.isPlaying)
                {
                    _nativeAudio.Resume();
                    _video.Play();
                }
                ModLog.Info($"Gallery unfrozen; playback={_video != null && _video.isPlaying}.");
                // The flag is one-shot; it is cleared whether or not playback restarted.
                _resumePlaybackAfterFreeze = false;
            }
        }

        /// <summary>
        /// The local freeze state is authoritative only while this prop is the
        /// locally-owned Fusion object. Once ownership moves away, release the
        /// pinned Rigidbody.
        /// </summary>
        private void ReleaseFreezeForOwnershipTransfer()
        {
            // Sets the fields directly because SetFrozen returns early once the board is no longer
            // locally owned, which is exactly the case here.
            if (!_frozen) return;
            _frozen = false;
            _resumePlaybackAfterFreeze = false;
            Rigidbody rb = _grab?.Rigidbody;
            if (rb != null)
            {
                rb.isKinematic = false;
                rb.constraints = RigidbodyConstraints.None;
                rb.collisionDetectionMode = CollisionDetectionMode.Discrete;
            }
            SetHostStatic(false);
            // Redraws whichever view is active so the frozen tag disappears from the overlay or
            // list.
            if (_showingVideo) DrawOverlay();
            else DrawCatalogBrowser();
            BroadcastNetworkState();
        }

        /// <summary>
        /// Called every Tick and after a Rigidbody rebuild; it either holds the board at the stored
        /// pose or, for an owner, clears the pin.
        /// </summary>
        private void ApplyFreezePin()
        {
            if (_grab?.Rigidbody == null || _root == null) return;
            // Outside a session the local player counts as owner.
            bool ownedOrSolo = !FusionCompatibility.IsConnected ||
                               FusionPropNetwork.IsLocallyOwned(_fusionEntityId);
            if (FreezePinPolicy.ShouldPin(_frozen, _heldByAnyone, ownedOrSolo))
            {
                // Only the owner pins; while connected the body stays non-kinematic
                // so it keeps simulating and sending position syncs.
                BodyPhysics.SetKinematic(_grab, !FusionCompatibility.IsConnected);
                // Both position and rotation constraints are set, and the transform is snapped
                // back to the stored pose each call, so drift is undone every tick.
                BodyPhysics.SetConstraints(_grab, RigidbodyConstraints.FreezePosition | RigidbodyConstraints.FreezeRotation);
                _root.transform.SetPositionAndRotation(_frozenPosition, _frozenRotation);
            }
            else if (ownedOrSolo)
            {
                // An owner whose board should not be pinned gets a free body; a non-owner leaves
                // the body as the network set it.
                BodyPhysics.SetKinematic(_grab, false);
                BodyPhysics.SetConstraints(_grab, RigidbodyConstraints.None);
            }
        }

        /// <summary>
        /// Failures from the host component are logged at debug level and ignored.
        /// </summary>
        private void SetHostStatic(bool isStatic)
        {
            if (_grab?.Host == null) return;
            try
            {
                _grab.Host.IsStatic = isStatic;
            }
            catch (System.Exception ex)
            {
                ModLog.Debug(() => "Gallery SetHostStatic error: " + ModLog.Describe(ex));
            }
        }

        /// <summary>
        /// Stops playback and shows the list, or the standby card when there are no clips, then
        /// tells peers.
        /// </summary>
        public string ReturnToMainMenu()
        {
            StopPlayback();
            if (ClipCount > 0)
            {
                DrawCatalogBrowser();
                BroadcastNetworkState();
                return "Returned to gallery menu.";
            }
            ShowStandby();
            BroadcastNetworkState();
            return "Returned to standby.";
        }

        public string ReturnToBrowser() => ReturnToMainMenu();

        /// <summary>
        /// Flips HUD visibility; hiding takes effect at once, and while hidden DrawOverlay keeps
        /// the overlays off even on timed redraws.
        /// </summary>
        public string ToggleHud()
        {
            _hideHud = !_hideHud;
            if (_hideHud)
            {
                SetOverlayVisible(false);
                return "HUD hidden.";
            }
            DrawOverlay();
            return "HUD shown.";
        }

        /// <summary>
        /// Loads the selected clip into the player and returns at once; the actual Prepare and Play
        /// happen over later Tick calls.
        /// </summary>
        private string PlaySelected(bool recordingBusy)
        {
            if (recordingBusy)
            {
                return "Cannot play video while recording.";
            }

            GalleryClip clip = SelectedClip;
            if (clip == null)
            {
                DrawEmptyState();
                return "No video selected.";
            }

            string path = clip.FullPath;

            // Missing files are reported on the screen without touching the current player state.
            if (!File.Exists(path))
            {
                _lastError = "Video file not found: " + clip.DisplayName;
                DrawError(_lastError);
                return _lastError;
            }

            // Use the catalog aspect until the media reports its real resolution.
            float aspect = clip.Aspect > 0.05f ? clip.Aspect : 16f / 9f;
            // Any previous clip is stopped before the engine is resized, so the old stream does
            // not keep writing into a texture that is about to be replaced.
            StopPlayback();

            if (!EnsurePlaybackEngine(aspect, out string setupError))
            {
                return FailPlayback(setupError);
            }

            try
            {
                // Resets every per-clip flag so Tick starts the prepare sequence from scratch.
                _lastError = null;
                _loadedClip = clip;
                _preparing = true;
                _showingVideo = true;
                _observedPlaying = false;
                _pausedByUser = false;
                _prepareIssued = false;
                _prepareTimer = 0f;
                _overlayTimer = 0f;
                _lastPlaybackTime = 0;

                string videoUrl = path;
                // Paths under /sdcard/ are rewritten to /storage/emulated/0/ only when the
                // rewritten file exists; otherwise the original path is kept.
                if (videoUrl.StartsWith("/sdcard/", System.StringComparison.OrdinalIgnoreCase))
                {
                    string actual = "/storage/emulated/0/" + videoUrl.Substring("/sdcard/".Length);
                    if (File.Exists(actual))
                    {
                        videoUrl = actual;
                    }
                }

                _video.source = VideoSource.Url;
                _video.url = videoUrl;
                _video.targetTexture = _renderTarget;
                _video.aspectRatio = UnityEngine.Video.VideoAspectRatio.FitInside;
                // The player is muted; sound comes from the native audio object opened on the same
                // URL.
                _video.audioOutputMode = VideoAudioOutputMode.None;
                _nativeAudio.Open(videoUrl);
                // Offers the file to peers before playback starts, so the next broadcast can
                // include the media key.
                PublishToNetwork(videoUrl);
                // The screen is sized from the catalog aspect now and resized again once the media
                // reports its true size.
                FitVideoSurface(aspect);
                SetScreenTexture(_renderTarget);
                _showingVideo = true;
                // One Tick is skipped before Prepare is issued, which gives the new URL and target
                // a frame to settle.
                _startupDelayFrames = 1;
                DrawOverlay();
                ModLog.Info($"Starting playback: '{clip.DisplayName}' (path='{videoUrl}')");
                return "Loading " + clip.DisplayName;
            }
            catch (System.Exception ex)
            {
                return FailPlayback("Could not start video: " + ModLog.Describe(ex));
            }
        }

        /// <summary>
        /// Stars or unstars the selected clip on disk and mirrors the result on the clip object so
        /// the list can redraw without a rescan.
        /// </summary>
        public string ToggleFavouriteSelected()
        {
            GalleryClip selected = SelectedClip;
            if (selected == null)
            {
                return "No clip selected to star.";
            }

            _favourites.SetDirectory(_recordingDirectory);
            bool nowFavourite = _favourites.Toggle(selected.FullPath);
            selected.IsFavourite = nowFavourite;

            // In favourites-only mode an unstarred clip must leave the list, so the folder is
            // rescanned.
            if (_settings.GalleryFavouritesOnly && !nowFavourite)
            {
                return RefreshCatalog();
            }

            if (!_showingVideo) DrawCatalogBrowser();
            BroadcastNetworkState();
            return (nowFavourite ? "Starred: " : "Unstarred: ") + selected.DisplayName;
        }

        /// <summary>
        /// Null whenever the index is outside the current list, including -1 and an index that was
        /// valid before a shorter rescan.
        /// </summary>
        private GalleryClip SelectedClip =>
            _browser.SelectedIndex >= 0 && _browser.SelectedIndex < ClipCount
                ? _clips[_browser.SelectedIndex]
                : null;

        /// <summary>
        /// Creates the host object and player once and reuses them; the render texture is remade
        /// only when its size must change.
        /// </summary>
        private bool EnsurePlaybackEngine(float aspect, out string error)
        {
            error = null;
            try
            {
                if (_playbackHost == null)
                {
                    _playbackHost = new GameObject("GalleryPlaybackEngine");
                    _playbackHost.transform.SetParent(_root.transform, false);
                    _playbackHost.layer = _root.layer;
                }

                // Render height is clamped to 270..720 and kept even.
                float safeAspect = aspect > 0.05f ? aspect : 16f / 9f;
                // With a setting of 481 and a 16:9 aspect, width is round(481 × 1.778) = 855, made
                // even to 854, and height is made even to 480; a setting of 1080 is clamped to
                // 720, giving 1280 by 720.
                int renderHeight = Mathf.Clamp(_settings.GalleryVideoHeight, 270, 720);
                int renderWidth = Mathf.Max(2, Mathf.RoundToInt(renderHeight * safeAspect) & ~1);
                renderHeight = Mathf.Max(2, renderHeight & ~1);
                // A texture that was lost, for example released elsewhere, is rebuilt as well as
                // one of the wrong size.
                if (_renderTarget == null || !_renderTarget.IsCreated()
                    || _renderTarget.width != renderWidth || _renderTarget.height != renderHeight)
                {
                    if (_renderTarget != null)
                    {
                        // The old texture is released before destruction so its GPU memory is
                        // freed at once; errors during cleanup are ignored.
                        try { _renderTarget.Release(); Object.Destroy(_renderTarget); } catch { }
                    }
                    _renderTarget = CreateRenderTarget(renderWidth, renderHeight);
                }

                if (_video == null)
                {
                    _video = _playbackHost.AddComponent<VideoPlayer>();
                    _video.playOnAwake = false;
                    _video.renderMode = VideoRenderMode.RenderTexture;
                    _video.targetTexture = _renderTarget;
                    _video.aspectRatio = UnityEngine.Video.VideoAspectRatio.FitInside;
                    _video.audioOutputMode = VideoAudioOutputMode.None;   // native mediaplayer owns the sound
                    _video.waitForFirstFrame = false;
                    // Looping is on in the player, and Tick also detects the end of the clip
                    // itself and restarts it.
                    _video.isLooping = true;
                    _video.playbackSpeed = 1.0f;
                    // Not every platform allows skip-on-drop to be set, hence the capability
                    // check.
                    if (_video.canSetSkipOnDrop) _video.skipOnDrop = false;
                }
                else
                {
                    // A reused player is pointed at the possibly new render texture and kept
                    // muted.
                    _video.targetTexture = _renderTarget;
                    _video.audioOutputMode = VideoAudioOutputMode.None;
                }
                return true;
            }
            catch (System.Exception ex)
            {
                error = "Could not initialize video player: " + ModLog.Describe(ex);
                ModLog.Error("Gallery player error.", ex);
                return false;
            }
        }

        /// <summary>
        /// Builds a mipless, clamped, bilinear ARGB32 texture with no depth buffer, hidden from
        /// scene saving, and creates it on the GPU right away.
        /// </summary>
        private static RenderTexture CreateRenderTarget(int width, int height)
        {
            RenderTexture texture = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
            {
                name = "GalleryVideoTarget",
                useMipMap = false,
                autoGenerateMips = false
            };
            texture.filterMode = FilterMode.Bilinear;
            texture.wrapMode = TextureWrapMode.Clamp;
            texture.antiAliasing = 1;
            texture.hideFlags = HideFlags.HideAndDontSave;
            texture.Create();
            return texture;
        }

        /// <summary>
        /// Runs once Tick sees isPrepared: it adopts the media's real size, resizes texture and
        /// screen to match, then starts picture and sound together.
        /// </summary>
        private void CompletePreparation()
        {
            try
            {
                // The board may have been stopped or disposed while preparing, in which case
                // nothing is started.
                if (_disposed || !_showingVideo || _video == null)
                {
                    return;
                }

                _preparing = false;
                _prepareIssued = false;
                _prepareTimer = 0f;

                if (_video.width > 0 && _video.height > 0)
                {
                    // Display aspect includes the pixel aspect ratio, so anamorphic media is shown
                    // at its intended shape rather than its stored pixel shape.
                    float mediaAspect = GalleryClipCatalog.CalculateDisplayAspect(
                        (int)_video.width,
                        (int)_video.height,
                        _video.pixelAspectRatioNumerator,
                        _video.pixelAspectRatioDenominator);

                    // The catalog entry is updated in place so list and overlay labels show the
                    // real resolution from now on.
                    if (_loadedClip != null)
                    {
                        _loadedClip.Width = (int)_video.width;
                        _loadedClip.Height = (int)_video.height;
                        _loadedClip.Aspect = mediaAspect;
                    }

                    // Same size rule as EnsurePlaybackEngine, now using the media's aspect instead
                    // of the catalog's.
                    int renderHeight = Mathf.Clamp(_settings.GalleryVideoHeight, 270, 720);
                    int renderWidth = Mathf.Max(2, Mathf.RoundToInt(renderHeight * mediaAspect) & ~1);
                    renderHeight = Mathf.Max(2, renderHeight & ~1);

                    if (_renderTarget == null || !_renderTarget.IsCreated()
                        || _renderTarget.width != renderWidth || _renderTarget.height != renderHeight)
                    {
                        // When the size changed, the player and both screens must be pointed at
                        // the new texture, or they would keep the destroyed one.
                        if (_renderTarget != null)
                        {
                            try { _renderTarget.Release(); Object.Destroy(_renderTarget); } catch { }
                        }
                        _renderTarget = CreateRenderTarget(renderWidth, renderHeight);
                        _video.targetTexture = _renderTarget;
                        SetScreenTexture(_renderTarget);
                    }

                    FitVideoSurface(mediaAspect);
                }

                ModLog.Info($"Gallery media ready: {_video.width}x{_video.height}, " +
                    $"display aspect={(_loadedClip?.Aspect ?? 16f / 9f):0.000}.");

                _video.isLooping = true;
                _video.aspectRatio = UnityEngine.Video.VideoAspectRatio.FitInside;

                SetScreenTexture(_renderTarget);
                _showingVideo = true;

                _video.Play();
                _nativeAudio.Play();
                _showingVideo = true;
                // If the first Play did not take and the user has not paused, Play is issued once
                // more.
                if (!_video.isPlaying && !_pausedByUser)
                {
                    _video.Play();
                }

                DrawOverlay();
                BroadcastNetworkState();
            }
            catch (System.Exception ex)
            {
                FailPlayback(ModLog.Describe(ex));
            }
        }

        /// <summary>
        /// Every playback failure goes through here: playback is stopped first, the message is
        /// stored and logged, and the error card is drawn unless the board is disposed.
        /// </summary>
        private string FailPlayback(string message)
        {
            StopPlayback();
            // A blank message is replaced by a generic one so the error card is never empty.
            _lastError = string.IsNullOrWhiteSpace(message) ? "Could not play video." : message;
            ModLog.Warn(_lastError);
            if (!_disposed)
            {
                DrawError(_lastError);
            }
            return _lastError;
        }

        /// <summary>
        /// Pauses without marking it as a user pause, and only when a video is actually running.
        /// </summary>
        public void PauseForRecording()
        {
            if (_showingVideo && _video != null && _video.isPlaying)
            {
                // Deliberately NOT _pausedByUser: this is an automatic pause for recording,
                // so ResumeAfterRecording may continue playback afterwards.
                _video.Pause();
                _nativeAudio.Pause();
                _pausedByUser = false;
                // Else Tick takes the pause for a stall and restarts the clip from the start.
                _observedPlaying = false;
                DrawOverlay();
            }
        }

        /// <summary>
        /// Resumes only a prepared, idle video that the user did not pause, so a user pause made
        /// before recording survives it.
        /// </summary>
        public void ResumeAfterRecording()
        {
            if (_showingVideo && !_pausedByUser && _video != null &&
                _video.isPrepared && !_video.isPlaying)
            {
                _video.Play();
                _nativeAudio.Resume();
                DrawOverlay();
            }
        }

        public void OnReleased()
        {
            // A frozen board keeps the pose it was released at.
            if (_frozen)
            {
                // Each release of a frozen board re-captures its pose as the new pin target, so it
                // stays where it was let go.
                if (_root != null)
                {
                    _frozenPosition = _root.transform.position;
                    _frozenRotation = _root.transform.rotation;
                }
                return;
            }
            // An unfrozen board redraws the list on release so it shows the current state.
            if (!_showingVideo && ClipCount > 0)
            {
                DrawCatalogBrowser();
            }
        }

        /// <summary>
        /// Per-frame driver; physics and network work run every call, and the video state machine
        /// below runs only while a video is shown.
        /// </summary>
        public void Tick(float deltaTime)
        {
            // Physics reconciliation runs first so the freeze pin and touch checks below work on
            // the current Rigidbody.
            ReconcilePlayerPassThrough();
            UpdateNameplate();
            CheckPhysicalTouchInteraction(deltaTime);
            // Once another player owns the entity, the local freeze is dropped so it does not
            // fight that owner.
            if (_frozen && FusionCompatibility.IsConnected && _fusionEntityId != 0 &&
                !FusionPropNetwork.IsLocallyOwned(_fusionEntityId))
            {
                ReleaseFreezeForOwnershipTransfer();
            }
            bool heldNow = BodyPhysics.IsHeldByAnyone(_grab, _root);
            // The policy compares the previous held flag with heldNow, so this check must come
            // before _heldByAnyone is overwritten.
            if (FreezePinPolicy.ShouldCapturePose(_frozen, _heldByAnyone, heldNow) && _root != null)
            {
                _frozenPosition = _root.transform.position;
                _frozenRotation = _root.transform.rotation;
            }
            _heldByAnyone = heldNow;
            ApplyFreezePin();

            if (FusionCompatibility.IsConnected && _fusionEntityId != 0)
            {
                // While connected, state goes out at least every 0.75 seconds even when nothing
                // changed, so late joiners catch up.
                _networkBroadcastTimer += deltaTime;
                if (_networkBroadcastTimer >= 0.75f)
                {
                    _networkBroadcastTimer = 0f;
                    BroadcastNetworkState();
                }
            }

            // Preview streaming runs before the early return, but it does its own checks and needs
            // a playing video.
            StreamPlaybackFrame(deltaTime);

            if (!_showingVideo || _video == null)
            {
                return;
            }

            try
            {
                // Negative deltas are treated as zero so the timers below never run backward.
                float safeDelta = Mathf.Max(0f, deltaTime);
                _animTime += safeDelta;

                if (_preparing)
                {
                    // The first Tick after PlaySelected only uses up the startup delay.
                    if (_startupDelayFrames > 0)
                    {
                        _startupDelayFrames--;
                        return;
                    }

                    // The next Tick issues Prepare once and returns; later Ticks poll for
                    // completion.
                    if (!_prepareIssued)
                    {
                        _video.Prepare();
                        _prepareIssued = true;
                        _prepareTimer = 0f;
                        ModLog.Info("Gallery playback engine prepared; waiting for media metadata.");
                        return;
                    }

                    _prepareTimer += safeDelta;
                    // CompletePreparation clears _preparing, so the loop check below already runs
                    // this same tick.
                    if (_video != null && _video.isPrepared)
                    {
                        CompletePreparation();
                    }
                    else if (_prepareTimer >= PrepareTimeoutSeconds)
                    {
                        // With the default of 10 seconds, media that is still not prepared on the
                        // tick when the timer passes 10 seconds is dropped with an error card.
                        FailPlayback("Video loading timed out.");
                        return;
                    }
                }

                // Explicit loop: detect the end of the clip ourselves and seek back
                // to 0 + Play whenever playback has nearly completed or stopped.
                if (_video != null)
                {
                    // The loop check runs in its own try so a player error here never reaches
                    // FailPlayback; failures are ignored for this tick.
                    try
                    {
                        bool videoReady = _video.isPrepared;
                        bool videoPlaying = _video.isPlaying;
                        double videoLength = videoReady ? _video.length : 0;
                        double videoTime = videoReady ? _video.time : 0;

                        // A clip counts as finished within 80 ms of its end, for example at 29.92
                        // seconds of a 30-second clip; lengths of 0.1 second or less never count.
                        bool nativelyStopped = videoLength > 0.1 && videoTime >= videoLength - 0.08;

                        if (_restartCooldown > 0f) _restartCooldown -= safeDelta;

                        // While playing normally, the playing state is recorded and audio kept in
                        // sync; the sync is skipped during the post-restart cooldown.
                        if (videoPlaying && !nativelyStopped)
                        {
                            _observedPlaying = true;
                            if (_restartCooldown <= 0f)
                            {
                                // A jump back of more than half a second means the player looped
                                // by itself, so the native audio is sent back to the start to
                                // match.
                                if (videoTime < _lastPlaybackTime - 0.5)
                                {
                                    // Time regressed — the loop has just restarted.
                                    _nativeAudio.SeekTo(0);
                                    _nativeAudio.Play();
                                }
                                _lastPlaybackTime = videoTime;

                                // Keep the native audio clock in step with the picture,
                                // except during the last second of the clip.
                                if (videoTime < videoLength - 1.0)
                                {
                                    // Syncing stops one second before the end so the audio is not
                                    // pulled around just before the wrap; a clip shorter than a
                                    // second is never synced.
                                    _nativeAudio.SyncTime(videoTime);
                                }
                            }
                        }
                        else if (_observedPlaying && !_pausedByUser && !_preparing && _showingVideo && videoReady)
                        {
                            // A clip that played, was not paused by the user and is now at its end
                            // or idle is restarted, at most once per cooldown.
                            if (nativelyStopped || !videoPlaying)
                            {
                                if (_restartCooldown <= 0f)
                                {
                                    LoopFromStart();
                                }
                            }
                        }
                    }
                    catch
                    {
                    }
                }

                // Overlay redraws are throttled to OverlayRefreshSeconds; any remaining time is
                // discarded when the timer resets.
                _overlayTimer += safeDelta;
                if (_overlayTimer < OverlayRefreshSeconds)
                {
                    return;
                }

                _overlayTimer = 0f;
                DrawOverlay();
            }
            catch (System.Exception ex)
            {
                FailPlayback("Playback error: " + ModLog.Describe(ex));
            }
        }

        /// <summary>
        /// Restarts picture and sound from zero and starts a 0.8-second cooldown so Tick does not
        /// restart again while the seek takes effect.
        /// </summary>
        private void LoopFromStart()
        {
            _restartCooldown = 0.8f;
            // Always re-arm the native player afterwards, even if the Unity seek threw.
            try
            {
                // The player is paused before seeking so the seek to zero is applied to a stopped
                // stream and then played from there.
                if (_video.isPlaying)
                {
                    _video.Pause();
                }
                _video.time = 0;
                _video.Play();
                // Resetting the last time avoids a false wrap detection on the next tick.
                _lastPlaybackTime = 0;
                ModLog.Debug(() => "Gallery clip looped back to the start.");
            }
            catch (System.Exception ex)
            {
                ModLog.Debug(() => "Gallery video loop restart failed: " + ModLog.Describe(ex));
            }
            try
            {
                // Audio is restarted in its own try, so it runs even when the video restart
                // failed.
                _nativeAudio.SeekTo(0);
                _nativeAudio.Play();
            }
            catch { }
        }

        /// <summary>
        /// Clears all playback state, silences audio, detaches the player from its texture, and
        /// puts the browser canvas back on the screens at full size.
        /// </summary>
        public void StopPlayback()
        {
            _showingVideo = false;
            _preparing = false;
            _prepareIssued = false;
            _observedPlaying = false;
            _pausedByUser = false;
            _resumePlaybackAfterFreeze = false;
            _prepareTimer = 0f;
            _restartCooldown = 0f;
            _lastPlaybackTime = 0;
            _loadedClip = null;
            // Clearing the key means the next broadcast no longer offers the file to peers.
            _mediaKey = null;
            _nativeAudio.Stop();

            try
            {
                if (_video != null)
                {
                    _video.Pause();
                    // Detaching the target texture stops the paused player from writing into a
                    // texture the screens no longer show.
                    _video.targetTexture = null;
                }
            }
            catch (System.Exception ex)
            {
                ModLog.Debug(() => "Gallery stop error: " + ModLog.Describe(ex));
            }

            SetOverlayVisible(false);
            ResetScreenSize();
            // Shows whatever was last drawn on the browser canvas; callers usually redraw it right
            // after.
            SetScreenTexture(_browserCanvas.Texture);
            BroadcastNetworkState();
        }

        /// <summary>
        /// Offline the header is a fixed title; in a session it names the creator, or the local
        /// user for a board with no stored creator.
        /// </summary>
        private string GalleryHeaderTitle()
        {
            if (!FusionCompatibility.IsConnected)
            {
                return "VIDEO GALLERY";
            }
            string owner = !string.IsNullOrEmpty(_creatorUsername)
                ? _creatorUsername
                : FusionCompatibility.LocalUsername;
            return FusionDisplayNames.Gallery(owner).ToUpperInvariant();
        }

        /// <summary>
        /// Draws the card shown when there are no clips to list, at full screen size with the
        /// overlay hidden.
        /// </summary>
        private void ShowStandby()
        {
            _browserCanvas.Clear(Background);

            _browserCanvas.FillRect(0, 0, CanvasWidth, 3, BorderCyan);

            var title = GalleryHeaderTitle();
            _browserCanvas.FillRect(0, 3, CanvasWidth, 36, HeaderBg);
            _browserCanvas.FillRect(14, 11, 4, 20, BorderCyan);
            // Titles longer than 36 characters use text scale 1 and a slightly lower baseline;
            // shorter ones use scale 2.
            _browserCanvas.DrawText(26, title.Length > 36 ? 17 : 14, title, TextWhite, title.Length > 36 ? 1 : 2);
            _browserCanvas.DrawTextRight(500, 16, "READY", AccentGreen, 1);

            _browserCanvas.FillRect(36, 75, 440, 130, HeaderBg);
            _browserCanvas.DrawRectOutline(36, 75, 440, 130, 2, BorderMuted);

            _browserCanvas.FillRect(64, 96, 384, 42, CardBg);
            _browserCanvas.DrawRectOutline(64, 96, 384, 42, 2, BorderCyan);
            _browserCanvas.DrawText(148, 107, "GRAB TO OPEN", TextWhite, 2);

            _browserCanvas.DrawText(124, 155, "WATCH YOUR RECORDED VIDEOS", TextSilver, 1);
            _browserCanvas.DrawText(154, 175, "FLICK STICK TO SWITCH", AccentAmber, 1);

            _browserCanvas.FillRect(0, 260, CanvasWidth, 28, HeaderBg);
            _browserCanvas.FillRect(0, 260, CanvasWidth, 1, BorderMuted);
            _browserCanvas.DrawText(16, 269, "PICK UP WITH EITHER HAND", TextMuted, 1);

            _browserCanvas.Apply();
            ResetScreenSize();
            SetScreenTexture(_browserCanvas.Texture);
            SetOverlayVisible(false);
        }

        /// <summary>
        /// Draws the header, one page of up to three clip cards and a control hint, then shows it
        /// on both screens at full size.
        /// </summary>
        private void DrawCatalogBrowser()
        {
            _browserCanvas.Clear(Background);

            var title = GalleryHeaderTitle();
            _browserCanvas.FillRect(0, 0, CanvasWidth, 3, BorderCyan);
            _browserCanvas.FillRect(0, 3, CanvasWidth, 36, HeaderBg);
            _browserCanvas.FillRect(14, 11, 4, 20, BorderCyan);
            _browserCanvas.DrawText(26, title.Length > 36 ? 17 : 14, title, TextWhite, title.Length > 36 ? 1 : 2);

            int total = ClipCount;
            // Shown as a 1-based position; an index of -1 still shows 1, and with 5 clips the
            // header shows [01/05] for index 0.
            int selectedDisplay = Mathf.Clamp(_browser.SelectedIndex + 1, 1, total);
            _browserCanvas.DrawTextRight(500, 14, $"[{selectedDisplay:00}/{total:00}] CLIPS", AccentAmber, 2);

            int pageStart = _browser.PageStart(3);
            // Draws the three clips from pageStart, stopping early at the last clip; for pageStart
            // 6 of 7 clips only index 6 is drawn.
            int pageEnd = System.Math.Min(total - 1, pageStart + 2);

            for (int i = pageStart; i <= pageEnd && i < total; i++)
            {
                GalleryClip clip = _clips[i];
                bool selected = i == _browser.SelectedIndex;
                // Cards are 44 pixels tall on a 50-pixel pitch, starting at rows 46, 96 and 146.
                int y = 46 + (i - pageStart) * 50;
                Color32 cardBg = selected ? SelectedCardBg : CardBg;
                Color32 border = selected ? BorderCyan : BorderMuted;
                int borderThickness = selected ? 2 : 1;
                _browserCanvas.FillRect(12, y, 488, 44, cardBg);
                _browserCanvas.DrawRectOutline(12, y, 488, 44, borderThickness, border);

                if (selected)
                {
                    _browserCanvas.FillRect(14, y + 2, 4, 40, BorderCyan);
                    _browserCanvas.DrawText(24, y + 8, ">", BorderCyan, 2);
                }
                else
                {
                    _browserCanvas.DrawText(24, y + 8, "-", TextMuted, 2);
                }

                // Favourites lose two more characters to make room for the "* " prefix, so both
                // kinds fit the same width.
                string name = Truncate(clip.DisplayName, clip.IsFavourite ? 24 : 26);
                if (clip.IsFavourite)
                {
                    name = "* " + name;
                }
                _browserCanvas.DrawText(40, y + 8, name, clip.IsFavourite ? AccentAmber : (selected ? TextWhite : TextSilver), 2);
                _browserCanvas.DrawTextRight(492, y + 8, "[" + clip.AspectLabel + "]", selected ? BorderCyan : TextMuted, 2);

                // Whole megabytes by integer division: 6,000,000 bytes shows as 5 MB.
                string size = $"{clip.SizeBytes / (1024L * 1024L)} MB";
                string date = clip.ModifiedUtc.ToLocalTime().ToString("MM/dd HH:mm");
                string meta = $"{clip.ResolutionLabel} • {size} • {date}";
                _browserCanvas.DrawText(40, y + 26, meta, TextMuted, 1);
            }

            _browserCanvas.FillRect(0, 258, CanvasWidth, 30, HeaderBg);
            _browserCanvas.FillRect(0, 258, CanvasWidth, 1, BorderMuted);
            _browserCanvas.DrawText(14, 268, "[TRIG] PLAY  •  [A/X] NEXT VIDEO  •  [B/Y] FREEZE", AccentAmber, 1);

            _browserCanvas.Apply();
            ResetScreenSize();
            SetScreenTexture(_browserCanvas.Texture);
            SetOverlayVisible(false);
        }

        /// <summary>
        /// Also forces the board out of video mode, since there is nothing to play.
        /// </summary>
        private void DrawEmptyState()
        {
            _showingVideo = false;
            _browserCanvas.Clear(Background);

            _browserCanvas.FillRect(0, 0, CanvasWidth, 3, BorderCyan);
            var title = GalleryHeaderTitle();
            _browserCanvas.FillRect(0, 3, CanvasWidth, 34, HeaderBg);
            _browserCanvas.FillRect(10, 8, 3, 20, BorderCyan);
            _browserCanvas.DrawText(18, title.Length > 36 ? 14 : 11, title, TextWhite, title.Length > 36 ? 1 : 2);

            _browserCanvas.FillRect(32, 55, 448, 180, HeaderBg);
            _browserCanvas.DrawRectOutline(32, 55, 448, 180, 1, BorderMuted);

            _browserCanvas.DrawText(130, 95, "NO VIDEOS FOUND", TextWhite, 2);
            _browserCanvas.DrawText(88, 135, "RECORD A VIDEO WITH THE CAMERA FIRST", TextSilver, 1);
            _browserCanvas.DrawText(130, 160, "SAVED TO YOUR MOVIES FOLDER", TextMuted, 1);

            _browserCanvas.FillRect(0, 256, CanvasWidth, 32, HeaderBg);
            _browserCanvas.DrawText(16, 268, "READY", TextMuted, 1);

            _browserCanvas.Apply();
            ResetScreenSize();
            SetScreenTexture(_browserCanvas.Texture);
            SetOverlayVisible(false);
        }

        /// <summary>
        /// Draws the error card with the message wrapped at 36 characters per line; callers pass
        /// the same text they return.
        /// </summary>
        private void DrawError(string message)
        {
            _browserCanvas.Clear(Background);

            _browserCanvas.FillRect(0, 0, CanvasWidth, 3, AccentRed);
            _browserCanvas.FillRect(0, 3, CanvasWidth, 34, HeaderBg);
            _browserCanvas.FillRect(12, 9, 3, 22, AccentRed);
            _browserCanvas.DrawText(22, 12, "COULD NOT PLAY VIDEO", AccentRed, 2);

            _browserCanvas.FillRect(24, 52, 464, 175, new Color32(28, 10, 12, 255));
            _browserCanvas.DrawRectOutline(24, 52, 464, 175, 2, AccentRed);
            DrawWrapped(_browserCanvas, 36, 75, message, TextWhite, 36, 2);

            _browserCanvas.FillRect(0, 256, CanvasWidth, 32, HeaderBg);
            _browserCanvas.DrawText(16, 268, "GRAB BOARD AGAIN TO RETRY", AccentAmber, 1);

            _browserCanvas.Apply();
            ResetScreenSize();
            SetScreenTexture(_browserCanvas.Texture);
            SetOverlayVisible(false);
        }

        /// <summary>
        /// Redraws the playback HUD from the live player state and shows it on both overlays; with
        /// the HUD hidden it only keeps them hidden.
        /// </summary>
        private void DrawOverlay(string forcedStatus = null)
        {
            if (_hideHud)
            {
                SetOverlayVisible(false);
                return;
            }
            _overlayCanvas.Clear(OverlayBg);

            bool playing = false;
            bool prepared = false;
            double duration = 0;
            float fps = 60f;

            if (_video != null)
            {
                // Each player property is read in its own try so one failing read does not blank
                // the rest; unread values keep their defaults.
                try { playing = _video.isPlaying; } catch { }
                try { prepared = _video.isPrepared; } catch { }
                try { if (prepared && _video.length > 0.0) duration = _video.length; } catch { }
                try { if (prepared && _video.frameRate > 1f) fps = _video.frameRate; } catch { }
            }

            // Priority is forced text, then LOADING until prepared, then PLAYING, then PAUSED for
            // a user pause, else READY.
            string statusText = forcedStatus ?? (!prepared ? "LOADING" : playing ? "PLAYING" : _pausedByUser ? "PAUSED" : "READY");
            Color32 statusColor = !prepared ? AccentAmber : (playing ? AccentGreen : (_pausedByUser ? AccentAmber : TextSilver));

            double currentTime = _lastPlaybackTime;
            // Progress comes from the last time Tick stored, not a fresh read; 15 seconds of a
            // 60-second clip gives 0.25, and durations of 0.05 seconds or less show an empty bar.
            float progress = duration > 0.05 ? Mathf.Clamp01((float)(currentTime / duration)) : 0f;

            string aspectInfo = _loadedClip != null ? $"{_loadedClip.AspectLabel} ({_loadedClip.ResolutionLabel})" : "16:9 WIDE (RES PENDING)";
            // Same 1-based display as the list, with the upper bound kept at 1 or more so an empty
            // list does not break the clamp.
            int selectedDisplay = Mathf.Clamp(_browser.SelectedIndex + 1, 1, Mathf.Max(1, ClipCount));

            // Row 1
            _overlayCanvas.FillRect(10, 6, 56, 18, CardBg);
            _overlayCanvas.DrawRectOutline(10, 6, 56, 18, 1, statusColor);
            _overlayCanvas.DrawText(14, 9, statusText, statusColor, 1);

            _overlayCanvas.DrawText(72, 9, $"[{selectedDisplay:00}/{ClipCount:00}]", BorderCyan, 1);
            _overlayCanvas.DrawText(124, 9, aspectInfo, TextSilver, 1);

            if (_frozen)
            {
                _overlayCanvas.DrawText(260, 9, "[FROZEN IN AIR]", BorderCyan, 1);
            }

            // Row 2
            _overlayCanvas.DrawText(10, 27, Truncate(_loadedClip?.DisplayName ?? "VIDEO", 32), TextWhite, 1);
            // The visualizer animates from the accumulated tick time and is told whether playback
            // is running.
            _overlayCanvas.DrawAudioVisualizer(360, 27, 24, 10, 4, _animTime, BorderCyan, playing);
            _overlayCanvas.DrawTextRight(502, 27, $"{FormatTime(currentTime)} / {FormatTime(duration)}  [{fps:0} FPS]", AccentAmber, 1);

            // Row 3
            _overlayCanvas.DrawProgressBar(10, 40, 492, 5, progress, ProgressBarBg, BorderCyan, TextWhite);

            // Row 4
            _overlayCanvas.DrawText(10, 49, "[TRIGGER] PLAY/PAUSE  •  [A] MENU  •  [B] FREEZE  •  [CLICK] HUD", TextMuted, 1);

            // The overlay texture is uploaded once and then set on both faces.
            _overlayCanvas.Apply();
            for (int i = 0; i < _overlays.Length; i++)
            {
                _overlays[i]?.SetTexture(_overlayCanvas.Texture);
                if (_overlays[i] != null) _overlays[i].Visible = true;
            }
        }

        private void SetScreenTexture(Texture texture)
        {
            for (int i = 0; i < _screens.Length; i++)
            {
                _screens[i]?.SetTexture(texture);
            }
        }

        /// <summary>
        /// Scales both screens to the media aspect inside the maximum box: narrow media fills the
        /// height, and wide media fills the height unless that would exceed the width.
        /// </summary>
        private void FitVideoSurface(float aspect)
        {
            // Non-positive or near-zero aspects fall back to the full box.
            if (aspect <= 0.01f)
            {
                ResetScreenSize();
                return;
            }

            float targetHeight = _maximumScreenSize.y;
            float availableWidth = _maximumScreenSize.x;
            Vector2 scale;

            // Up to 1.05 counts as square or portrait; 9:16 on a box of height H gives width
            // 0.5625 H.
            if (aspect <= 1.05f)
            {
                scale = new Vector2(targetHeight * aspect, targetHeight);
            }
            else
            {
                float width = targetHeight * aspect;
                if (width <= availableWidth)
                {
                    scale = new Vector2(width, targetHeight);
                }
                else
                {
                    // Width-limited case: a box of 0.8 by 0.5 with 16:9 media needs width 0.889,
                    // so it becomes 0.8 by 0.45.
                    scale = new Vector2(availableWidth, availableWidth / aspect);
                }
            }

            for (int i = 0; i < _screens.Length; i++)
            {
                _screens[i]?.SetLocalScale(scale);
            }

            // Reset overlays to full scale with proper alignment offset
            for (int i = 0; i < _overlays.Length; i++)
            {
                // Overlays keep their fixed size and lower-band position whatever the video shape,
                // so the HUD lines up the same on every clip.
                if (_overlays[i] != null)
                {
                    _overlays[i].SetLocalScale(new Vector2(_maximumScreenSize.x, _maximumScreenSize.y * 0.22f));
                    float zOffset = (i == 0) ? -_overlayFace : _overlayFace;
                    _overlays[i].Transform.localPosition = new Vector3(0, -_maximumScreenSize.y * 0.38f, zOffset);
                }
            }

            if (_body != null)
            {
                _body.transform.localScale = Vector3.one * GalleryAssets.ModelScale;
            }
        }

        /// <summary>
        /// Restores both screens to the full box, and overlays and body to their standard size and
        /// place.
        /// </summary>
        private void ResetScreenSize()
        {
            for (int i = 0; i < _screens.Length; i++)
            {
                _screens[i]?.SetLocalScale(_maximumScreenSize);
            }

            for (int i = 0; i < _overlays.Length; i++)
            {
                if (_overlays[i] != null)
                {
                    _overlays[i].SetLocalScale(new Vector2(_maximumScreenSize.x, _maximumScreenSize.y * 0.22f));
                    float zOffset = (i == 0) ? -_overlayFace : _overlayFace;
                    _overlays[i].Transform.localPosition = new Vector3(0, -_maximumScreenSize.y * 0.38f, zOffset);
                }
            }

            if (_body != null)
            {
                _body.transform.localScale = Vector3.one * GalleryAssets.ModelScale;
            }
        }

        private void SetOverlayVisible(bool visible)
        {
            for (int i = 0; i < _overlays.Length; i++)
            {
                if (_overlays[i] != null) _overlays[i].Visible = visible;
            }
        }

        private static void DrawWrapped(HudCanvas canvas, int x, int y, string text, Color32 colour,
            int charsPerLine, int scale = 1)
        {
            if (string.IsNullOrEmpty(text))
            {
                return;
            }

            // Splits on single spaces only, so a run of spaces produces empty words, and each adds
            // one space when joined.
            string[] words = text.Split(' ');
            string line = "";
            int currentY = y;
            int stride = 7 * scale + 3;

            for (int i = 0; i < words.Length; i++)
            {
                string candidate = string.IsNullOrEmpty(line) ? words[i] : line + " " + words[i];
                if (candidate.Length > charsPerLine)
                {
                    canvas.DrawText(x, currentY, line, colour, scale);
                    line = words[i];
                    currentY += stride;
                }
                else
                {
                    line = candidate;
                }
            }

            // The last partial line is drawn after the loop, since the loop only draws when it
            // overflows.
            if (!string.IsNullOrEmpty(line))
            {
                canvas.DrawText(x, currentY, line, colour, scale);
            }
        }

        /// <summary>
        /// Whole seconds as MM:SS with the fraction dropped; 125.7 gives 02:05, and negative or NaN
        /// input shows 00:00.
        /// </summary>
        private static string FormatTime(double totalSeconds)
        {
            if (totalSeconds < 0 || double.IsNaN(totalSeconds))
            {
                totalSeconds = 0;
            }

            int seconds = (int)totalSeconds;
            int minutes = seconds / 60;
            seconds = seconds % 60;
            return $"{minutes:00}:{seconds:00}";
        }

        /// <summary>
        /// Results are at most max characters including the ellipsis; a 30-character name with max
        /// 26 becomes its first 25 characters plus the ellipsis.
        /// </summary>
        private static string Truncate(string s, int max)
        {
            if (string.IsNullOrEmpty(s))
            {
                return string.Empty;
            }
            return s.Length > max ? s.Substring(0, max - 1) + "…" : s;
        }

        public void ForceRelease()
        {
            GrabSystem.ForceRelease(_grab);
        }

        /// <summary>
        /// Idempotent; it stops playback first, while the canvases and screens it redraws still
        /// exist, then frees native audio, textures, server, player and surfaces.
        /// </summary>
        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            StopPlayback();
            // Native audio is disposed after StopPlayback has already stopped it.
            _nativeAudio.Dispose();

            if (_renderTarget != null)
            {
                try { _renderTarget.Release(); Object.Destroy(_renderTarget); } catch { }
                _renderTarget = null;
            }

            // The media server is shut down before the stream textures, so nothing is offered
            // after playback ends.
            _mediaServer.Dispose();
            ReleaseStreamTargets();
            if (_streamReadback != null)
            {
                try { Object.Destroy(_streamReadback); } catch { }
                _streamReadback = null;
            }
            _streamScratch = null;

            if (_video != null)
            {
                try { Object.Destroy(_video); } catch { }
                _video = null;
            }

            if (_playbackHost != null)
            {
                try { Object.Destroy(_playbackHost); } catch { }
                _playbackHost = null;
            }

            for (int i = 0; i < _screens.Length; i++)
            {
                _screens[i]?.Dispose();
                _screens[i] = null;
            }

            for (int i = 0; i < _overlays.Length; i++)
            {
                _overlays[i]?.Dispose();
                _overlays[i] = null;
            }

            _nameplate?.Dispose();
            _nameplateBack?.Dispose();
            _nameplateCanvas?.Dispose();

            _handles?.Dispose();
            _browserCanvas?.Dispose();
            _overlayCanvas?.Dispose();

            // Unsubscribing stops the static event from keeping this disposed board alive or
            // calling into it.
            FusionPropNetwork.GalleryCommandReceived -= OnRemoteGalleryCommand;

            // A networked root belongs to someone else, so only the body mesh this board added is
            // removed from it.
            if (!_ownsRoot && _body != null)
            {
                try { Object.Destroy(_body); } catch { }
            }

            if (_ownsRoot && _root != null)
            {
                // Destroying an owned root also removes every child created under it.
                Object.Destroy(_root);
            }
        }

        /// <summary>
        /// Shows a billboarded owner nameplate above the board while in a session and hides it
        /// otherwise; the text is redrawn only when the name changes.
        /// </summary>
        private void UpdateNameplate()
        {
            if (_nameplateCanvas == null || _nameplate == null || _nameplateBack == null) return;
            if (!FusionCompatibility.IsConnected)
            {
                _nameplate.Visible = false;
                _nameplateBack.Visible = false;
                return;
            }

            // The stored creator name wins; otherwise the owner is resolved from the root each
            // tick.
            string username = FusionDisplayNames.Gallery(
                !string.IsNullOrEmpty(_creatorUsername)
                    ? _creatorUsername
                    : FusionCompatibility.ResolveOwnerUsername(_root, null));

            Color32 color = (Color32)FusionCompatibility.GetNameTagColor();

            // Redrawing only on change avoids rebuilding and uploading the nameplate texture every
            // frame.
            if (!string.Equals(username, _lastNameplateText, System.StringComparison.Ordinal))
            {
                _lastNameplateText = username;

                _nameplateCanvas.Clear(new Color32(0, 0, 0, 0));

                // Centring assumes about 12 pixels per character at scale 2: a 5-letter name is
                // estimated at 60 pixels, so x = (512 − 60) / 2 = 226, and y = (52 − 16) / 2 = 18.
                int estWidth = username.Length * 12;
                int x = System.Math.Max(2, (_nameplateCanvas.Width - estWidth) / 2);
                int y = System.Math.Max(2, (_nameplateCanvas.Height - 16) / 2);

                // A dark copy offset by one pixel is drawn first as a drop shadow under the
                // coloured name.
                _nameplateCanvas.DrawText(x + 1, y + 1, username, new Color32(0, 0, 0, 200), 2);
                _nameplateCanvas.DrawText(x, y, username, color, 2);

                _nameplateCanvas.Apply();
                _nameplate.SetTexture(_nameplateCanvas.Texture);
                _nameplateBack.SetTexture(_nameplateCanvas.Texture);
            }

            _nameplate.Visible = true;
            _nameplateBack.Visible = true;

            Transform cam = UnityEngine.Camera.main != null ? UnityEngine.Camera.main.transform : null;
            if (cam != null)
            {
                if (_nameplate.GameObject != null)
                {
                    // Each plate is turned toward the camera; the front's forward runs from camera
                    // to plate and the back's from plate to camera, matching their opposite
                    // built-in facings.
                    Vector3 dir = _nameplate.GameObject.transform.position - cam.position;
                    // The distance check skips a zero-length direction, which LookRotation cannot
                    // use.
                    if (dir.sqrMagnitude > 0.001f)
                    {
                        _nameplate.GameObject.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
                    }
                }
                if (_nameplateBack.GameObject != null)
                {
                    Vector3 dir = cam.position - _nameplateBack.GameObject.transform.position;
                    if (dir.sqrMagnitude > 0.001f)
                    {
                        _nameplateBack.GameObject.transform.rotation = Quaternion.LookRotation(dir, Vector3.up);
                    }
                }
            }
        }

        /// <summary>
        /// Offers the playing file through the local media server so peers can load it; the key
        /// stays null when not networked, when direct streaming is off, or when the server cannot
        /// start.
        /// </summary>
        private void PublishToNetwork(string videoPath)
        {
            _mediaKey = null;
            if (_fusionEntityId == 0 || !FusionCompatibility.IsConnected) return;

            if (!_settings.GalleryDirectStreamEnabled) return;

            // The probe address is passed on before starting, so the server uses the current
            // setting.
            _mediaServer.RouteProbeAddress = _settings.GalleryRouteProbeAddress;
            // The server is started lazily on the first publish and reused afterwards.
            if (!_mediaServer.IsRunning
                && !_mediaServer.TryStart(_settings.GalleryStreamPort, out string httpError))
            {
                ModLog.Warn("Sharing this gallery over the network is unavailable: " + httpError);
                return;
            }
            _mediaKey = _mediaServer.Publish(videoPath);
            // A file the server could not offer is not advertised.
            if (_mediaKey == null)
            {
                ModLog.Warn($"Could not offer '{videoPath}' to the other headsets.");
            }
        }

        /// <summary>
        /// Sends low-resolution JPEG frames of the playing video to peers at the configured rate,
        /// but only when the policy allows it, which depends on a peer having asked recently.
        /// </summary>
        private void StreamPlaybackFrame(float deltaTime)
        {
            if (_disposed || _fusionEntityId == 0) return;

            // Only stream preview frames while the video is actually decoding and a
            // peer has recently asked for them.
            if (_video == null || _renderTarget == null || !_renderTarget.IsCreated()) return;
            // A throwing isPlaying read skips this tick instead of sending a frame.
            bool decoding;
            try { decoding = _video.isPlaying; } catch { return; }
            int fps = _settings.GalleryStreamFrameRate;
            if (!GalleryTransferPolicy.ShouldStreamPreview(
                    FusionCompatibility.IsConnected,
                    FusionCompatibility.HasOtherPlayers,
                    _showingVideo,
                    decoding,
                    Time.unscaledTime - _framePreviewRequestedAt,
                    fps))
            {
                return;
            }

            // The interval comes from the configured rate; the timer resets to zero on each send,
            // so any extra time is dropped.
            _streamTimer += deltaTime;
            float interval = GalleryTransferPolicy.StreamIntervalSeconds(fps);
            if (_streamTimer < interval) return;
            _streamTimer = 0f;

            RenderTexture previousActive = null;
            try
            {
                // Output height is made even, and width follows the render aspect, clamped to
                // 16..512 and made even; a height of 181 with 16:9 gives 180 by 320.
                int outH = Mathf.Max(2, _settings.GalleryStreamHeight & ~1);
                float renderAspect = (_renderTarget.height > 0)
                    ? (float)_renderTarget.width / _renderTarget.height
                    : 16f / 9f;
                int outW = Mathf.Max(2, Mathf.Clamp(Mathf.RoundToInt(outH * renderAspect), 16, CanvasWidth) & ~1);

                // Stream textures are reused across frames and rebuilt only when the output size
                // changes.
                if (_streamTarget == null || !_streamTarget.IsCreated()
                    || _streamTarget.width != outW || _streamTarget.height != outH)
                {
                    ReleaseStreamTargets();
                    _streamTarget = new RenderTexture(outW, outH, 0, RenderTextureFormat.ARGB32)
                    {
                        name = "GalleryStreamTarget",
                        filterMode = FilterMode.Bilinear,
                        useMipMap = false,
                        autoGenerateMips = false,
                        hideFlags = HideFlags.HideAndDontSave
                    };
                    _streamTarget.Create();
                }

                if (_streamReadback == null
                    || _streamReadback.width != outW || _streamReadback.height != outH)
                {
                    if (_streamReadback != null) { try { Object.Destroy(_streamReadback); } catch { } }
                    _streamReadback = new Texture2D(outW, outH, TextureFormat.RGB24, false)
                    {
                        name = "GalleryStreamReadback",
                        hideFlags = HideFlags.HideAndDontSave
                    };
                }

                previousActive = RenderTexture.active;
                // Blit scales the video down into the small target, which is then made active so
                // ReadPixels copies it into the CPU-side texture.
                Graphics.Blit(_renderTarget, _streamTarget);
                RenderTexture.active = _streamTarget;
                _streamReadback.ReadPixels(new Rect(0, 0, outW, outH), 0, 0, false);
                _streamReadback.Apply(false);
                // The previous active texture is restored at once, and the local is cleared so the
                // finally block only restores it again when an exception skipped this line.
                RenderTexture.active = previousActive;
                previousActive = null;

                var jpgBytes = ImageConversion.EncodeToJPG(_streamReadback, _settings.GalleryStreamQuality);
                // An empty encode sends nothing this tick.
                if (jpgBytes == null || jpgBytes.Length == 0) return;

                int size = jpgBytes.Length;
                if (_streamScratch == null || _streamScratch.Length != size)
                {
                    _streamScratch = new byte[size];
                }
                jpgBytes.AsSpan().CopyTo(new System.Span<byte>(_streamScratch, 0, size));

                // Shape code for peers: below 0.75 is 2 (portrait, for example 9:16), below 1.25
                // is 1 (near square) and otherwise 0 (wide, for example 16:9); no loaded clip
                // sends 0.
                int aspectFlag = _loadedClip == null
                    ? 0
                    : (_loadedClip.Aspect < 0.75f ? 2 : (_loadedClip.Aspect < 1.25f ? 1 : 0));

                FusionPropNetwork.SendGalleryFrame(_fusionEntityId, _streamScratch, aspectFlag);
            }
            catch (System.Exception ex)
            {
                ModLog.Debug(() => "Gallery frame streaming failed: " + ModLog.Describe(ex));
            }
            finally
            {
                if (previousActive != null)
                {
                    try { RenderTexture.active = previousActive; } catch { }
                }
            }
        }

        /// <summary>
        /// Releases and destroys the stream render texture; the readback texture is destroyed
        /// separately, by its own size check or by Dispose.
        /// </summary>
        private void ReleaseStreamTargets()
        {
            if (_streamTarget != null)
            {
                try { _streamTarget.Release(); Object.Destroy(_streamTarget); } catch { }
                _streamTarget = null;
            }
        }

        /// <summary>
        /// Builds a snapshot of the board's mode, selection and page or playing clip and sends it
        /// to the session; it does nothing offline or without an entity id.
        /// </summary>
        public void BroadcastNetworkState()
        {
            if (_fusionEntityId == 0 || !FusionCompatibility.IsConnected) return;

            try
            {
                // In privacy mode counts and selection are zeroed and the mode is Standby, so
                // peers learn nothing about the files.
                bool priv = _settings != null && _settings.GalleryPrivacy;
                _mediaServer.IsPrivate = priv;
                int fileCount = priv ? 0 : ClipCount;
                int pageStartIdx = priv ? 0 : _browser.PageStart(3);
                int currentPage = fileCount > 0 ? (pageStartIdx / 3) + 1 : 1;
                // Pages hold three clips: with 7 clips there are (7 + 2) / 3 = 3 pages, and a page
                // start of 6 is page 3; with no clips both values are 1.
                int totalPages = System.Math.Max(1, (fileCount + 2) / 3);

                var payload = new GalleryStatePayload
                {
                    EntityId = _fusionEntityId,
                    CreatorName = _creatorUsername ?? FusionCompatibility.LocalUsername,
                    TotalClips = fileCount,
                    SelectedIndex = priv ? 0 : _browser.SelectedIndex,
                    CurrentPage = currentPage,
                    TotalPages = totalPages,
                    PageItems = new List<GalleryItemSummary>()
                };

                if (priv)
                {
                    payload.Mode = GalleryNetworkMode.Standby;
                    payload.ClipTitle = "GALLERY IS PRIVATE";
                }
                else if (_showingVideo && _loadedClip != null)
                {
                    // Playing wins over Paused; a loaded clip that is neither playing nor
                    // user-paused, such as one still loading, is sent as Ready.
                    payload.Mode = (_video != null && _video.isPlaying) ? GalleryNetworkMode.Playing :
                                  (_pausedByUser ? GalleryNetworkMode.Paused : GalleryNetworkMode.Ready);
                    payload.ClipTitle = _loadedClip.DisplayName;
                    payload.Duration = (_video != null && _video.length > 0.01) ? (float)_video.length : 0f;
                    // Time is read live from the player here, unlike the overlay, which uses the
                    // stored last time.
                    payload.PlaybackTime = (_video != null) ? (float)_video.time : 0f;
                    // Same shape code as the streamed frames: 2 below 0.75, 1 below 1.25, 0
                    // otherwise.
                    payload.AspectRatio = _loadedClip.Aspect < 0.75f ? 2 : (_loadedClip.Aspect < 1.25f ? 1 : 0);
                    // Media sources are attached only when a key exists and the server is running,
                    // so peers never get a key they cannot fetch.
                    if (_mediaKey != null && _mediaServer.IsRunning)
                    {
                        payload.MediaKey = _mediaKey;
                        payload.MediaSources = _mediaServer.BuildSourceList();
                    }
                }
                else if (fileCount > 0 && _clips != null)
                {
                    payload.Mode = GalleryNetworkMode.Browser;
                    // Summaries cover the same three-card page the local list draws; the
                    // DurationText field carries the size text.
                    int pageEnd = System.Math.Min(fileCount - 1, pageStartIdx + 2);
                    for (int i = pageStartIdx; i <= pageEnd && i < _clips.Count; i++)
                    {
                        GalleryClip clip = _clips[i];
                        if (clip == null) continue;
                        string sizeText = $"{clip.SizeBytes / (1024L * 1024L)} MB";
                        string dateText = clip.ModifiedUtc.ToLocalTime().ToString("MM/dd HH:mm");
                        payload.PageItems.Add(new GalleryItemSummary
                        {
                            Index = i,
                            Title = clip.DisplayName,
                            DurationText = sizeText,
                            DateText = dateText,
                            ResolutionText = clip.ResolutionLabel
                        });
                    }

                    // The highlighted clip is offered while browsing too, so a peer can load it
                    // before anyone presses play.
                    PublishHighlightedClip(payload);
                }
                else
                {
                    payload.Mode = GalleryNetworkMode.Standby;
                }

                FusionPropNetwork.SendGalleryState(payload);
            }
            catch (System.Exception ex)
            {
                ModLog.Debug(() => "Failed to broadcast gallery state: " + ModLog.Describe(ex));
            }
        }

        /// <summary>Offer the highlighted clip so a peer can speed through the row.</summary>
        private void PublishHighlightedClip(GalleryStatePayload payload)
        {
            try
            {
                // Nothing is offered unless the server is already running; browsing never starts
                // it.
                if (_mediaServer == null || !_mediaServer.IsRunning || _clips == null) return;
                int selected = _browser.SelectedIndex;
                if (selected < 0 || selected >= _clips.Count) return;
                GalleryClip clip = _clips[selected];
                if (clip == null || string.IsNullOrEmpty(clip.FullPath)) return;

                string key;
                // The same path reuses the cached key, including a null key from a failed publish,
                // so the file is not offered again on every broadcast.
                if (string.Equals(_highlightedPath, clip.FullPath, System.StringComparison.Ordinal))
                {
                    key = _highlightedKey;
                }
                else
                {
                    key = _mediaServer.Publish(clip.FullPath);
                    _highlightedPath = clip.FullPath;
                    _highlightedKey = key;
                }
                if (key == null) return;

                payload.MediaKey = key;
                payload.MediaSources = _mediaServer.BuildSourceList();
            }
            catch (System.Exception ex)
            {
                ModLog.Debug(() => "Could not offer the highlighted clip: " + ModLog.Describe(ex));
            }
        }

        /// <summary>
        /// Runs commands sent by peers for this board's entity through the same methods as local
        /// input, then rebroadcasts state.
        /// </summary>
        private void OnRemoteGalleryCommand(GalleryCommandPayload cmd)
        {
            if (_disposed || cmd == null || _fusionEntityId == 0 || cmd.EntityId != _fusionEntityId) return;

            // A private gallery ignores all commands; a locked one still allows stream frame requests.
            if (_settings != null)
            {
                // Privacy rejects every command, and the owner lock rejects every command except
                // frame-stream requests.
                bool isStreamRequest = cmd.Command == GalleryCommand.RequestFrameStream;
                if ((_settings.GalleryPrivacy || (_settings.LockGalleryToOwner && !isStreamRequest)))
                {
                    ModLog.Debug(() => $"Ignored remote gallery command '{cmd.Command}': Gallery is locked or private.");
                    return;
                }
            }

            try
            {
                switch (cmd.Command)
                {
                    case GalleryCommand.TogglePlayback:
                        TogglePlayback(false);
                        break;
                    case GalleryCommand.PlayClipIndex:
                        if (ClipCount > 0 && cmd.ClipIndex >= 0 && cmd.ClipIndex < ClipCount)
                        {
                            // The browser moves by a delta, so the target index is turned into the
                            // distance from the current selection.
                            _browser.Move(cmd.ClipIndex - _browser.SelectedIndex);
                            PlaySelected(false);
                        }
                        break;
                    case GalleryCommand.SelectClipIndex:
                        if (ClipCount > 0 && cmd.ClipIndex >= 0 && cmd.ClipIndex < ClipCount)
                        {
                            _browser.Move(cmd.ClipIndex - _browser.SelectedIndex);
                            DrawCatalogBrowser();
                        }
                        break;
                    case GalleryCommand.NextClip:
                        MoveSelection(1, false);
                        break;
                    case GalleryCommand.PreviousClip:
                        MoveSelection(-1, false);
                        break;
                    case GalleryCommand.ReturnToMenu:
                        // Same result as ReturnToMainMenu; the broadcast after the switch covers
                        // the reply.
                        StopPlayback();
                        if (ClipCount > 0) DrawCatalogBrowser(); else ShowStandby();
                        break;
                    case GalleryCommand.ToggleFreeze:
                        ToggleFreeze();
                        break;
                    case GalleryCommand.Refresh:
                        RefreshCatalog();
                        break;
                    case GalleryCommand.RequestFrameStream:
                        // Only the request time is stored; StreamPlaybackFrame measures time since
                        // this to decide whether to keep sending.
                        _framePreviewRequestedAt = Time.unscaledTime;
                        return; // No state broadcast reply on stream frame request
                }
                BroadcastNetworkState();
            }
            catch (System.Exception ex)
            {
                ModLog.Warn($"Error handling remote gallery command '{cmd.Command}': " + ModLog.Describe(ex));
            }
        }

        /// <summary>
        /// Checks whether a hand not holding the board has entered a thin box around either face,
        /// and turns its position into normalized screen coordinates.
        /// </summary>
        private void CheckPhysicalTouchInteraction(float deltaTime)
        {
            // After a hit, touches are ignored for 0.4 seconds so one press does not trigger
            // several actions.
            if (_touchCooldown > 0f)
            {
                _touchCooldown -= deltaTime;
                return;
            }

            if (BoneLib.Player.RigManager == null) return;

            Hand[] hands = { BoneLib.Player.LeftHand, BoneLib.Player.RightHand };
            foreach (Hand hand in hands)
            {
                if (hand == null || hand.gameObject == null) continue;

                // Skip the hand that is holding the board
                if (IsHeld && HoldingHand == hand) continue;

                // The hand is moved into board space, so both faces share one test through |z| and
                // the board's rotation does not matter.
                Vector3 handPos = hand.transform.position;
                Vector3 local = _root.transform.InverseTransformPoint(handPos);

                // Touch bounds in the board's local space
                float halfX = 0.26f;
                // The touch area is 52 cm by 32 cm and reaches 9 cm in front of and behind the
                // centre plane.
                float halfY = 0.16f;
                float touchThickness = 0.09f;

                if (Mathf.Abs(local.z) < touchThickness && 
                    Mathf.Abs(local.x) <= halfX && 
                    Mathf.Abs(local.y) <= halfY)
                {
                    // Hand is touching a screen surface
                    float normX = Mathf.Clamp01((local.x + halfX) / (2f * halfX));
                    // normY grows downward from 0 at the top edge to 1 at the bottom, matching
                    // canvas rows; a hand at the vertical centre gives 0.5.
                    float normY = Mathf.Clamp01(1f - (local.y + halfY) / (2f * halfY));

                    HandlePhysicalScreenHit(normX, normY, hand);
                    _touchCooldown = 0.40f;
                    // Only the first touching hand is handled per check.
                    break;
                }
            }
        }

        /// <summary>
        /// Maps a touch to an action: during playback the bottom strip goes back to the menu and
        /// anywhere else toggles play; in the list the three bands play a card and the bottom strip
        /// moves to the next clip.
        /// </summary>
        private void HandlePhysicalScreenHit(float normX, float normY, Hand hand)
        {
            TriggerHandHaptics(hand);

            if (_showingVideo)
            {
                // Touch area lower 18% returns to the digital menu
                if (normY > 0.82f)
                {
                    // Touch area lower 18% returns to the digital menu
                    ReturnToMainMenu();
                }
                else
                {
                    TogglePlayback(false);
                }
                BroadcastNetworkState();
                return;
            }

            if (ClipCount == 0)
            {
                // With an empty list, any touch rescans the folder in case clips have appeared.
                RefreshCatalog();
                BroadcastNetworkState();
                return;
            }

            int pageStart = _browser.PageStart(3);
            // normY 0.16 to 0.38 plays the first card on the page, so a touch at 0.3 plays
            // pageStart; bands beyond the last clip do nothing.
            if (normY >= 0.16f && normY <= 0.38f)
            {
                int idx = pageStart + 0;
                if (idx < ClipCount)
                {
                    _browser.Move(idx - _browser.SelectedIndex);
                    PlaySelected(false);
                    BroadcastNetworkState();
                }
            }
            else if (normY > 0.38f && normY <= 0.60f)
            {
                int idx = pageStart + 1;
                if (idx < ClipCount)
                {
                    _browser.Move(idx - _browser.SelectedIndex);
                    PlaySelected(false);
                    BroadcastNetworkState();
                }
            }
            else if (normY > 0.60f && normY <= 0.82f)
            {
                int idx = pageStart + 2;
                if (idx < ClipCount)
                {
                    _browser.Move(idx - _browser.SelectedIndex);
                    PlaySelected(false);
                    BroadcastNetworkState();
                }
            }
            else if (normY > 0.82f)
            {
                // Bottom strip tap selects the next clip
                MoveSelection(1, false);
                // Touches above 0.16, over the header, fall through every branch and only give
                // haptic feedback.
                BroadcastNetworkState();
            }
        }

        /// <summary>
        /// Plays a half-strength pulse on the controller matching the hand's side; missing
        /// controllers and failures are ignored.
        /// </summary>
        private static void TriggerHandHaptics(Hand hand)
        {
            if (hand == null) return;
            try
            {
                BaseController controller = hand.handedness == Handedness.LEFT ? BoneLib.Player.LeftController : BoneLib.Player.RightController;
                if (controller != null)
                {
                    controller.Haptic(0.5f);
                }
            }
            catch { }
        }
    }
}
