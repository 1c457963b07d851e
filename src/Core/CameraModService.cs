using System;
using System.Runtime;
using System.Text;
using BonelabCinematicCamera.Audio;
using BonelabCinematicCamera.Camera;
using BonelabCinematicCamera.Camera.Presets;
using BonelabCinematicCamera.Fusion;
using BonelabCinematicCamera.Gallery;
using BonelabCinematicCamera.Input;
using BonelabCinematicCamera.Menu;
using BonelabCinematicCamera.Quest;
using BonelabCinematicCamera.Recording;
using BonelabCinematicCamera.Recording.Recovery;
using BonelabCinematicCamera.Rendering;
using BonelabCinematicCamera.UI;
using BonelabCinematicCamera.Util;
using BoneLib;
using UnityEngine;

namespace BonelabCinematicCamera.Core
{
    /// <summary>
    /// The heart of the mod. Owns every subsystem and runs the frame-by-frame pipeline:
    /// sample player -> recording -> cameras -> HUD and menu.
    /// </summary>
    public sealed class CameraModService : IDisposable
    {
        private const float MenuRefreshInterval = 1.0f;
        private const float StorageRefreshInterval = 15.0f;

        #region Constants

        /// <summary>
        /// How often the state of networked cameras is sent to other players.
        /// </summary>
        private const float CameraStateBroadcastInterval = 0.4f;

        /// <summary>
        /// Lets each angle's codec claim memory before the next one is measured, instead of
        /// admitting several camera views against a pool that would still read full.
        /// </summary>
        private const float ReserveGrowInterval = 0.25f;

        #endregion

        #region Fields

        private ModSettings _settings;

        private CameraAssets _assets;

        private HandleAssets _handleAssets;

        private CameraRegistry _registry;

        private CameraSpawner _spawner;

        private GalleryAssets _galleryAssets;

        private VideoGalleryManager _gallery;

        private FusionReplicaManager _fusionReplicas;

        private PlayerReference _player;

        private AndroidStorage _storage;
        private AndroidMediaIndex _mediaIndex;
        private AudioCaptureService _audio;

        private RecordingCoordinator _recorder;

        private MultiCamRecorder _multiCam;
        private bool _lowLatencyGc = false;
        private GCLatencyMode _savedGcLatency = GCLatencyMode.Interactive;
        private float _reserveTimer;
        private float _noCameraSeconds;

        private SelfTest _selfTest;

        private RecoveryService _recovery;

        private CameraInputRouter _input;

        private BoneMenuBuilder _menu;

        private PerformanceGovernor _performance;

        private PhotoCapture _photos;

        private RecordingHudOverlay _recordingHud;

        private readonly AutoDirector _director = new AutoDirector();

        private Vector3 _directorPreviousVelocity;

        private Vector3 _directorPreviousForward;

        private bool _directorMotionPrimed;

        private bool _directorWasAirborne;

        private float _menuRefreshTimer;

        private float _storageRefreshTimer;

        private int _frameSampleCount;

        private float _frameSampleStarted;

        /// <summary>
        /// Set while a level is being replaced; ticking and remote commands are skipped meanwhile.
        /// </summary>
        private bool _levelIsLoading;

        /// <summary>
        /// Paces how often the local camera state is sent to other players.
        /// </summary>
        private float _cameraStateTimer;

        private bool _disposed;
        #endregion
        #region Construction

        public CameraModService(string userDataDirectory)
        {
            UserDataDirectory = userDataDirectory;
        }

        public string UserDataDirectory { get; }

        /// <summary>Non-fatal startup problems, shown to the user in the menu and the log.</summary>
        public string StartupWarning { get; private set; }
        #endregion
        #region Startup

        /// <summary>
        /// Must run before Tick, FixedTick or Dispose; those use the subsystems without null
        /// checks.
        /// </summary>
        public void Initialise()
        {
            // Settings come first because every later subsystem reads them, and the breadcrumb log
            // lives in their user-data directory.
            _settings = new ModSettings(UserDataDirectory);
            Breadcrumbs.Initialise(_settings.UserDataDirectory);
            ModLog.VerboseEnabled = _settings.ShowDebugInfo;
            _settings.Headset = HeadsetIdentity.Detect();

            _player = new PlayerReference();
            _registry = new CameraRegistry();

            _assets = new CameraAssets();
            if (!_assets.Load())
            {
                StartupWarning = "Camera model failed to load: " + _assets.LoadError;
                ModLog.Error(StartupWarning);
            }

            _handleAssets = new HandleAssets();
            if (!_handleAssets.Load())
            {
                // Startup problems accumulate, separated by " | ", so a later failure does not
                // hide an earlier one.
                StartupWarning = (StartupWarning == null ? "" : StartupWarning + " | ") +
                                 "Handle model failed to load: " + _handleAssets.LoadError;
            }

            _storage = new AndroidStorage();
            if (!_storage.Initialise())
            {
                StartupWarning = (StartupWarning == null ? "" : StartupWarning + " | ") +
                                 "No writable recording location was found.";
            }

            _mediaIndex = new AndroidMediaIndex();
            _mediaIndex.Initialise();

            _audio = new AudioCaptureService();

            // Crash recovery runs before anything else claims the staging directory.
            _recovery = new RecoveryService(_storage);

            // Built before the multi-cam recorder, which takes it as a dependency. The two hooks
            // below read the _multiCam field when called, so they are wired after it exists.
            _recorder = new RecordingCoordinator(_settings, _storage, _mediaIndex, _audio, null, false);

            _spawner = new CameraSpawner(_settings, _assets, _handleAssets, _registry, _player);

            _multiCam = new MultiCamRecorder(_settings, _storage, _mediaIndex, _recorder, _registry);
            // Only clips that another angle records alongside get a tag; a lone take gets null.
            _recorder.ClipTagFor = (camera) =>
                _multiCam.WillRecordAlongside(camera) ? MultiCamPlan.TagFor(camera.Id) : null;
            _recorder.PartOfMultiCam = (camera) => _multiCam.WillRecordAlongside(camera);

            FootageCloak.Enabled = _settings.HideCamerasInFootage;
            _input = new CameraInputRouter(_settings, _registry, _recorder);
            _input.SwapRequested = SwapCameras;
            _input.PhotoRequested = () => TakePhoto();
            _performance = new PerformanceGovernor(_settings);
            _photos = new PhotoCapture(_settings, _storage, _mediaIndex);
            _recordingHud = new RecordingHudOverlay(_player, _assets, _settings);

            _galleryAssets = new GalleryAssets();
            if (!_galleryAssets.Load())
            {
                StartupWarning = (StartupWarning == null ? "" : StartupWarning + " | ") +
                                 "Video gallery model failed to load: " + _galleryAssets.LoadError;
            }
            _gallery = new VideoGalleryManager(_settings, _galleryAssets, _handleAssets,
                                               _storage, _player, _recorder);
            FusionCompatibility.Initialize();
            FusionPropNetwork.Initialize();
            _fusionReplicas = new FusionReplicaManager(_settings, _assets, _galleryAssets, _handleAssets);
            _gallery.SetReplicaManager(_fusionReplicas);
            _input.SetReplicaManager(_fusionReplicas);
            FusionPropNetwork.SessionReset += OnFusionSessionReset;
            FusionPropNetwork.CameraCommandReceived += OnFusionCameraCommand;

            // The busy-angle count is read lazily and reads 0 while _multiCam is null.
            _selfTest = new SelfTest(_settings, _spawner, _registry, _recorder,
                () => _multiCam?.BusyAngles ?? 0, _player);

            _menu = new BoneMenuBuilder(_settings, _spawner, _registry, _recorder,
                                        _recovery, _gallery, BuildDiagnostics)
            {
                BindingSummaryText = _input.BindingSummary,
                TakePhoto = TakePhoto
            };
            _menu.Build();

            _recorder.StateChangedForMenu += OnRecorderStateChanged;
            _settings.SettingsChanged += OnSettingsChanged;
            _spawner.SpawnCompleted += OnSpawnCompleted;
            _gallery.Changed += OnGalleryChanged;

            // Level transitions authoritatively stop recording and invalidate all scene-derived state.
            Hooking.OnLevelLoading += OnLevelLoading;
            Hooking.OnLevelLoaded += OnLevelLoaded;

            // Runs last, after every subsystem and hook exists. A clip that fails to recover is
            // simply not logged as saved.
            int recovered = _recovery.Scan();
            if (recovered > 0)
            {
                ModLog.Info(string.Format("Auto-recovering {0} interrupted clip(s) from previous session...", recovered));
                foreach (var clip in _recovery.Found)
                {
                    string savedPath;
                    if (_recovery.Recover(clip, _mediaIndex, out savedPath))
                        ModLog.Info("Auto-saved crashed clip to MP4: " + savedPath);
                }
                // The menu's recovery page was filled before these clips were handled.
                _menu.RebuildRecoveryPage();
            }

            ModLog.Info("Recordings: " + _storage.LocationDescription);
            ModLog.Info(string.Format(
                "Async GPU readback: {0}, graphics API: {1}",
                SystemInfo.supportsAsyncGPUReadback,
                SystemInfo.graphicsDeviceType));
            ModLog.Info("Controls: " + _input.BindingSummary);
        }
        #endregion
        #region Tick

        /// <summary>Called every render frame.</summary>
        public void Tick()
        {
            // Nothing is ticked after disposal or while a level is being replaced.
            if (_disposed || _levelIsLoading) return;

            float dt = Time.deltaTime;
            _player.Sample(dt);

            // Destroyed bodies are pruned before any subsystem below walks the registry.
            _registry.PruneDestroyed();
            FusionPropNetwork.Tick();
            _fusionReplicas.Tick();
            _input.Tick();
            _gallery.Tick(dt);
            _recorder.Tick(dt);
            _multiCam.Tick(dt);
            // Runs after both recorders have ticked, so the busy state used here is this frame's.
            UpdateRecordingMemory(dt);
            _performance.Tick(dt, _recorder.IsRecording, _registry.Count > 0);
            UpdateAutoDirector(dt);
            if (_selfTest != null) _selfTest.Tick(dt);
            _photos?.Tick();
            // Cameras tick after the Auto Director, so a cut made this frame is applied before the
            // body renders.
            UpdateCameras(dt);
            UpdateRecordingHud(dt);
            UpdateMenu(dt);
            ReportFrameRate();
        }

        private void UpdateRecordingHud(float deltaTime)
        {
            if (_recordingHud == null)
                return;

            var recordingState = _recorder.State;
            bool isRecording = recordingState == RecordingState.Recording;
            bool isCountdown = recordingState == RecordingState.Countdown
                            || recordingState == RecordingState.Preparing;

            // The camera bound to a take wins over the merely active one, so the HUD shows the
            // preset actually being recorded.
            var indicatedCamera = _recorder.BoundCamera ?? _registry.ResolveActive();
            bool hasCamera = indicatedCamera != null && indicatedCamera.IsAlive;
            CameraPreset displayedPreset = hasCamera ? indicatedCamera.Preset : _settings.CurrentPreset;

            bool cameraIsHidden = RecordingIndicatorPolicy.IsCameraHidden(
                hasCamera,
                displayedPreset,
                hasCamera && indicatedCamera.IsHeld,
                hasCamera && indicatedCamera.AreVisualsHidden);

            // With a live camera or an active take the HUD always shows; the indicator setting
            // only decides the case with neither.
            bool shouldShow = hasCamera
                           || isRecording
                           || isCountdown
                           || RecordingIndicatorPolicy.ShouldShow(
                               _settings.RecordingIndicator, isRecording, isCountdown, cameraIsHidden);

            // The readout is only built while recording; every other state shows zero elapsed
            // time.
            TimeSpan elapsed = isRecording ? _recorder.BuildReadout().Elapsed : TimeSpan.Zero;

            _recordingHud.Tick(deltaTime, shouldShow, isRecording, isCountdown, elapsed, displayedPreset);
        }

        private void UpdateAutoDirector(float deltaTime)
        {
            // The Director only acts between the two gates: while actually recording, and only
            // when it was asked to. Everything else stays untouched on purpose -- a framing the
            // user set by hand is never overridden outside a take.
            if (!_settings.AutoDirector || !_recorder.IsRecording)
            {
                if (_director.IsRunning) _director.Stop();
                // Clearing the primed flag makes the next take start with one frame of zero
                // derivatives, instead of comparing against motion sampled before recording began.
                _directorMotionPrimed = false;
                return;
            }

            // Only the camera bound to the take is directed; other bodies keep their own framing.
            var camera = _recorder.BoundCamera;
            if (camera == null || !camera.IsAlive)
            {
                if (_director.IsRunning) _director.Stop();
                return;
            }

            // Never swap the lens out from under a hand that is actively moving it. A carried
            // or frozen camera simply keeps holding its shot.
            if (camera.IsHeld || camera.IsFrozen)
            {
                _directorMotionPrimed = false;
                return;
            }

            // --- Sense the rig ---
            // Event analysis runs every frame, not on a beat boundary. An impact or a landing
            // is exactly the highest-energy second of footage; noticing it late would cut to a
            // "reaction" shot after the moment had already passed.

            Vector3 velocity = _player.Velocity;
            float    speed      = velocity.magnitude;
            float    acceleration = 0f;
            float    turnRate     = 0f;
            var      events       = DirectorEvent.None;
            float    impactPunch  = 0f;
            // "Airborne" is inferred from vertical speed above 0.7 m/s in either direction, not
            // from ground contact. So a fast drop or rise on foot also counts.
            bool     airborne   = Mathf.Abs(velocity.y) > 0.7f;

            // The first primed frame has no previous velocity or facing to compare against, so
            // acceleration, turn rate and events stay zero. Otherwise a stale or zero previous
            // velocity would read as a large false impact. The deltaTime floor keeps the divisions
            // from exploding on near-zero frames.
            if (_directorMotionPrimed && deltaTime > 0.001f)
            {
                acceleration = (velocity - _directorPreviousVelocity).magnitude / deltaTime;
                turnRate = Vector3.Angle(_directorPreviousForward, _player.HeadFlatForward) / deltaTime;

                // Normal locomotion stays under ~11 m/s^2; anything past it counts as an impact.
                if (acceleration > 11f)
                {
                    events |= DirectorEvent.Impact;
                    // Maps the excess over 11 m/s² onto 0..1 across a 24 m/s² band. For example,
                    // 23 m/s² gives (23 - 11) / 24 = 0.5, and anything at or above 35 m/s² gives
                    // 1.
                    impactPunch = Mathf.Clamp01((acceleration - 11.0f) / 24.0f);
                }

                // A jump needs the grounded-to-airborne transition while moving upward. Falling
                // off a ledge raises no Jumped event, though its landing still raises Landed.
                if (!_directorWasAirborne && airborne && velocity.y > 0.7f)
                    events |= DirectorEvent.Jumped;
                if (_directorWasAirborne && !airborne)
                    events |= DirectorEvent.Landed;
            }

            // Stored on every recording frame, even when no cut follows, so the next frame's
            // derivatives span exactly one frame.
            _directorPreviousVelocity = velocity;
            _directorPreviousForward = _player.HeadFlatForward;
            _directorWasAirborne = airborne;
            _directorMotionPrimed = true;

            if (!_director.IsRunning)
            {
                // Measure before designing. Choosing a framing for a camera that is already on
                // the subject would mean "from the top" arrives as "rotate 180 degrees".
                _director.Begin(camera.Preset, _settings.DirectorStyle);
            }

            var context = new DirectorContext(speed, acceleration, turnRate, airborne, events, impactPunch);

            CameraPreset next;
            // False means no cut this frame, and next is not used.
            if (!_director.Tick(
                    deltaTime, _settings.AutoDirectorShotSeconds,
                    camera.Preset, context, out next))
            {
                return;
            }

            camera.SetPreset(next);

            // Announce the cut on the camera so it is clear the change was automatic.
            camera.ShowMessage("AUTO CUT: " + PresetCycle.DisplayName(next), 3f);
            ModLog.Debug(new Func<string>(delegate
            {
                return string.Format("Auto Director cut camera {0} to {1}.", camera.Id, next);
            }));
        }
        #endregion
        #region Actions

        /// <summary>Photo shortcut; returns a short user-facing result.</summary>
        public string TakePhoto()
        {
            if (_disposed || _photos == null) return "The camera mod is not ready.";

            // While a take is running, the photo comes from the camera being recorded rather than
            // whichever one is active.
            CinematicCameraInstance camera = _recorder != null && _recorder.IsBusy
                                               ? _recorder.BoundCamera
                                               : _registry != null ? _registry.ResolveActive() : null;
            if (camera == null || !camera.IsAlive)
                return "Spawn a camera first.";

            return _photos.Capture(camera);
        }

        /// <summary>
        /// Removes the current camera and issues one at the new placement. Refused while
        /// recording -- there is no safe way to retarget an encoder mid-recording, and
        /// losing a running take to a button press would be unforgivable.
        /// </summary>
        private string SwapCameras()
        {
            if (_disposed || _levelIsLoading) return "The camera mod is not ready.";
            if (_recorder.IsBusy) return "Stop the recording before swapping the camera.";

            // Remove whatever is current.
            CinematicCameraInstance current = _registry.ResolveActive();
            if (current != null)
            {
                // The hand is made to let go before the body leaves the registry.
                current.ForceRelease();
                _registry.Remove(current);
            }

            SpawnResult placed = _spawner.Spawn(SpawnPlacement.InFront);   // limit check lives in one place
            if (!placed.Success)
            {
                // If an old camera was already removed, the message says so, because the user is
                // now left with none.
                return current == null
                    ? placed.Message
                    : "Old camera removed, but the new one failed: " + placed.Message;
            }

            _menu.Refresh();
            return "Camera replaced.";
        }

        /// <summary>
        /// Measures how fast the game really renders while recording.
        /// The single most useful number when capture jitters on a Quest:
        /// if this is below the recording rate, the source cannot deliver
        /// even frames to the encoder no matter what we change afterwards.
        /// </summary>
        private void ReportFrameRate()
        {
            // Only inside a take. Measuring the desktop default produced a line every two
            // seconds for the whole session, which buried the logs the self-tests are read from.
            if (!_recorder.IsRecording)
            {
                // Leaving a take resets the window so the next take starts measuring from scratch.
                _frameSampleCount = 0;
                _frameSampleStarted = 0f;
                return;
            }

            float now = Time.realtimeSinceStartup;
            // The first recorded frame only stamps the start time. The count begins at 1 and the
            // window must reach 2 s before a line is logged. For example, 144 frames over 2.0 s
            // reads as 72.0 fps.
            if (_frameSampleCount == 0)
            {
                _frameSampleStarted = now;
                _frameSampleCount = 1;
                return;
            }

            _frameSampleCount++;
            float window = now - _frameSampleStarted;
            if (window < 2.0f)
            {
                return;
            }

            float gameFps = _frameSampleCount / window;
            ModLog.Info(string.Format(
                "Game frame rate while recording: {0:0.0} fps " +
                "({1} frames in {2:0.0} s) | {3}",
                gameFps, _frameSampleCount, window,
                _recorder.BuildPipelineSummary()));

            // The next frame sees a zero count and opens a fresh window with a new start time.
            _frameSampleCount = 0;
        }

        private void UpdateCameras(float deltaTime)
        {
            var readout = _recorder.BuildReadout();
            ReadoutModel idleReadout = IdleReadoutFrom(readout);
            var hints = _performance.BuildHints();
            bool broadcastState = false;
            if (FusionCompatibility.HasOtherPlayers)
            {
                // The timer only advances while other players are present. The broadcast flag is
                // decided once per frame, so every networked camera sends its state in the same
                // frame. Resetting to zero rather than subtracting makes the real spacing at least
                // 0.4 s.
                _cameraStateTimer += deltaTime;
                if (_cameraStateTimer >= CameraStateBroadcastInterval)
                {
                    _cameraStateTimer = 0f;
                    broadcastState = true;
                }
            }
            foreach (CinematicCameraInstance camera in _registry.Cameras)
            {
                // Dead bodies are skipped; they are pruned from the registry at the start of each
                // Tick.
                if (camera == null || !camera.IsAlive) continue;

                // Reconcile before Tick: Tick may grab or move the camera itself,
                // and that must win over the owner's last broadcast.
                camera.ReconcilePhysicsState();

                ReadoutModel readoutForCamera;
                // While nothing is recording, every body gets the main readout, which is then
                // already idle.
                if (!_recorder.IsBusy || _recorder.BoundCamera == camera)
                {
                    readoutForCamera = readout;                       // the main take
                }
                else if (_multiCam.RecorderFor(camera) != null)
                {
                    readoutForCamera = _multiCam.RecorderFor(camera).BuildReadout();   // OUR take
                }
                else
                {
                    readoutForCamera = idleReadout;                   // untracked: stays dark
                }

                // While a take is running, a body other than the bound camera that records its
                // own angle pauses its look preview; every other body keeps it live.
                camera.LookPreviewPaused = _recorder.IsBusy
                    && _recorder.BoundCamera != camera
                    && _multiCam.RecorderFor(camera) != null;

                camera.Tick(deltaTime, readoutForCamera, hints);
                if (broadcastState && camera.IsFusionNetworked)
                    BroadcastCameraState(camera, readoutForCamera);
            }
        }

        /// <summary>
        /// What an untracked camera's lens shows: framed but inert, the same way a lost
        /// camera looks. Recording and countdown with no track behind them is exactly the
        /// error this must never display.
        /// </summary>
        private ReadoutModel IdleReadoutFrom(ReadoutModel readout)
        {
            // When nothing is recording the main readout is already idle and is returned as is.
            if (!_recorder.IsBusy) return readout;
            ReadoutModel idle = readout;
            idle.State = RecordingState.Idle;
            idle.Elapsed = TimeSpan.Zero;
            idle.CountdownSeconds = 0;
            idle.StatusMessage = null;
            idle.ErrorMessage = null;
            idle.EncoderPressure = 0f;
            idle.DroppedFrames = 0;
            idle.SaveProgress = 0f;
            return idle;
        }

        /// <summary>
        /// Pushes one body's pose so other players' meshes and remote recordings
        /// track it.
        /// </summary>
        private void BroadcastCameraState(CinematicCameraInstance camera, ReadoutModel readout)
        {
            bool recording = readout.State == RecordingState.Recording;
            float elapsed = recording ? (float)readout.Elapsed.TotalSeconds : 0f;

            var state = camera.BuildNetworkState(recording, elapsed);
            if (state != null)
                FusionPropNetwork.SendCameraState(state);
        }

        /// <summary>
        /// Carries out a command requested by another player on a camera this client owns,
        /// then reports the camera's new state back.
        /// </summary>
        private void OnFusionCameraCommand(CameraCommandPayload command)
        {
            // Entity id 0 is refused before the lookup.
            if (_disposed || _levelIsLoading || command == null
                || command.EntityId == 0) return;

            CinematicCameraInstance target = null;
            foreach (var camera in _registry.Cameras)
            {
                if (camera != null && camera.IsAlive && camera.FusionEntityId == command.EntityId)
                {
                    target = camera;
                    break;
                }
            }
            if (target == null) return;   // this client no longer holds that body

            string sender = FusionDisplayNames.CleanUsername(command.SenderName, "Player");

            // A camera the owner locked to themselves is refused before touching
            // anything: no command is applied, so nothing the owner has set up
            // can move or restart while they are using it.
            if ((command.Command == CameraCommand.ToggleRecord || command.Command == CameraCommand.CyclePreset)
                && _settings != null && _settings.LockCameraToOwner)
            {
                ModLog.Info(string.Format(
                    "Ignored remote camera command '{0}' from {1}: Camera is locked to owner.",
                    command.Command, sender));
                target.ShowMessage("LOCKED (OWNER ONLY)", 3.0f);
                // The current state is still sent back, so the sender's view returns to what the
                // owner actually has.
                BroadcastCameraState(target, ReadoutFor(target));
                return;
            }

            try
            {
                switch (command.Command)
                {
                    case CameraCommand.ToggleRecord:
                        _recorder.ToggleRecording(target);
                        target.ShowMessage(
                            (_recorder.IsRecording ? "RECORDING FOR " : "STOPPED BY ")
                                + sender.ToUpperInvariant(), 3.0f);
                        ModLog.Info(string.Format("{0} toggled recording on camera {1}.", sender, target.Id));
                        break;

                    case CameraCommand.CyclePreset:
                        string refused;
                        if (!PresetCycle.CanChange(_recorder.IsRecording,
                                _settings.AllowPresetChangeWhileRecording, out refused))
                            target.ShowMessage(refused, 3.0f);
                        else
                            target.CyclePreset();
                        break;

                    case CameraCommand.ReportFreeze:
                        // The sender's report is the authority; it is not guessed from the hand.
                        target.NoteRemoteFreeze(command.Value != 0, sender);
                        break;
                }

                // Report back so every player sees the owner's new state at once.
                BroadcastCameraState(target, ReadoutFor(target));
            }
            catch (Exception ex)
            {
                ModLog.Warn("Could not apply the remote camera command '"
                            + command.Command + "': " + ModLog.Describe(ex));
            }
        }

        /// <summary>
        /// Keeps the collector in low-latency mode while recording, and grows the frame
        /// buffer reserve between takes.
        /// </summary>
        /// <remarks>
        /// Low-latency mode is entered for the life of a recording and left afterwards.
        /// </remarks>
        private void UpdateRecordingMemory(float deltaTime)
        {
            // Extra angles count too; the collector stays in low-latency mode until every
            // multi-cam angle has finished, not just the main take.
            bool recording = _recorder.IsBusy || _multiCam.BusyAngles > 0;

            if (recording != _lowLatencyGc)
            {
                try
                {
                    if (recording)
                    {
                        // Only runs on the transition into recording, so the mode in force before
                        // the take is captured once and restored when the last recorder (main or
                        // extra angle) stops.
                        _savedGcLatency = GCSettings.LatencyMode;
                        GCSettings.LatencyMode = GCLatencyMode.SustainedLowLatency;
                    }
                    else
                    {
                        GCSettings.LatencyMode = _savedGcLatency;
                    }
                }
                catch (Exception ex)
                {
                    ModLog.Debug(new Func<string>(delegate { return "Could not change the collector's latency mode: " + ModLog.Describe(ex); }));
                }
                // Updated even when the mode change throws, so a failing change is tried once per
                // transition rather than every frame.
                _lowLatencyGc = recording;
            }

            // The reserve follows what the resolved capture actually needs, and is only
            // adjusted between takes.
            if (!recording)
            {
                // Grow slowly, one step per interval.
                _reserveTimer += deltaTime;
                if (_reserveTimer >= ReserveGrowInterval)
                {
                    _reserveTimer = 0f;

                    int expected = _multiCam.ExpectedCameraCount();
                    if (expected == 0)
                    {
                        // A camera that just disappeared must not forfeit the reserve at once;
                        // it is released only after a while without cameras.
                        _noCameraSeconds += ReserveGrowInterval;
                        // 30 s of no cameras is 120 intervals of 0.25 s. The counter resets to
                        // zero as soon as any camera is expected again.
                        if (_noCameraSeconds >= 30.0f && FrameBufferReserve.ReservedBytes > 0)
                        {
                            FrameBufferReserve.Clear();
                            ModLog.Debug(delegate { return "No cameras for a while; frame buffer reserve released."; });
                        }
                        return;
                    }
                    _noCameraSeconds = 0f;

                    // The profile is built for the multi-camera case whenever more than one camera
                    // is expected, so the reserved sizes can differ from a single-camera take.
                    var profile = _settings.BuildVideoProfile(expected > 1);
                    // One RGBA frame at 4 bytes per pixel. For example, 1920 x 1080 x 4 =
                    // 8,294,400 bytes.
                    int rgbaBytes = profile.Width * profile.Height * 4;
                    int yuvBytes = FrameBufferReserve.ExpectedYuvBytes(profile.Width, profile.Height);

                    // Drop buffers of other sizes so a changed capture size does not
                    // strand them on the heap.
                    FrameBufferReserve.KeepOnly(rgbaBytes, yuvBytes);

                    // Three buffers per expected camera.
                    if (!FrameBufferReserve.GrowTowards(rgbaBytes, 3 * expected))
                    {
                        // The timer has already been reset, so the YUV pool is not touched until a
                        // later interval finds the RGBA target met.
                        return;   // hold until the RGBA floor is met
                    }
                    // The result is ignored; a YUV shortfall is retried on the next interval like
                    // any other.
                    FrameBufferReserve.GrowTowards(yuvBytes, 3 * expected);   // best effort
                }
            }
        }

        /// <summary>
        /// The readout to show on a given camera's lens. The active body shows the
        /// take being recorded; a body recording on its own shows ITS take; any other
        /// body shows an idle readout.
        /// </summary>
        private ReadoutModel ReadoutFor(CinematicCameraInstance camera)
        {
            var readout = _recorder.BuildReadout();
            // Must pick the readout the same way as the loop in UpdateCameras, or a remote player
            // would see a different state from the one on the lens.
            if (!_recorder.IsBusy || _recorder.BoundCamera == camera) return readout;

            var own = _multiCam.RecorderFor(camera);
            return own != null ? own.BuildReadout() : IdleReadoutFrom(readout);
        }

        private void UpdateMenu(float deltaTime)
        {
            _menuRefreshTimer += deltaTime;
            if (_menuRefreshTimer >= MenuRefreshInterval)
            {
                _menuRefreshTimer = 0f;
                _menu.Refresh();
            }

            _storageRefreshTimer += deltaTime;
            if (_storageRefreshTimer >= StorageRefreshInterval)
            {
                _storageRefreshTimer = 0f;
                // A negative result means the free space could not be read and is shown as
                // unknown.
                long freeBytes = _storage.GetFreeBytes();
                _menu.RefreshStorage(freeBytes >= 0
                    ? StoragePolicy.FormatBytes(freeBytes) + " free"
                    : "unknown");
            }
        }

        /// <summary>
        /// Late-tick entry point. Intentionally empty: readbacks and encoding are driven from
        /// Tick so that async GPU completion and recording timing share one main-thread context.
        /// </summary>
        public void LateTick() { }

        /// <summary>
        /// Physics-aligned entry point for every owned camera body.
        /// World attachments must not be primarily maintained solely from the render-frame
        /// Tick because moving platforms and player root motion advance in FixedUpdate.
        /// </summary>
        public void FixedTick()
        {
            if (_disposed || _levelIsLoading) return;
            float fixedDelta = Time.fixedDeltaTime;
            // Null entries are skipped; dead but non-null bodies still receive the fixed tick.
            foreach (CinematicCameraInstance camera in _registry.Cameras)
                camera?.FixedTick(fixedDelta);
        }

        #endregion

        #region Event handlers

        private void OnLevelLoading(LevelInfo info)
        {
            // Stop everything synchronously -- there is no main thread to finish on later --
            // and only then let the old level be destroyed, so no prop follows the player
            // across the loading screen and no countdown begins inside the new level.
            _levelIsLoading = true;
            Breadcrumbs.Mark("level unloading");
            _selfTest?.NotifyLevelUnloading();
            ModLog.Debug(delegate { return "Level unloading; finalising any recording and removing cameras."; });
            try
            {
                if (_recorder.IsBusy)
                {
                    _recorder.EmergencyStop("The level changed");
                    DriveRecorderToCompletion();
                }

                // Extra angles are finished after the main take and before any body is removed.
                StopExtraAngles("The level changed");
                FusionPropNetwork.ResetSession("The level changed before the shared prop finished.");
                // Bodies are removed only after their recordings have been driven to completion.
                _registry.RemoveAll();
                _gallery.Remove();
                _audio.ReleaseTap();   // its mixer belonged to the level being destroyed
            }
            catch (Exception ex)
            {
                ModLog.Error("Level-unload cleanup failed.", ex);
            }
        }

        private void DriveRecorderToCompletion()
        {
            // Runs at most 600 ticks of 0.01 s, each followed by a 10 ms wait (6 s in all),
            // synchronously inside the event. If the recorder is still busy after that, the clip
            // is left to recovery on the next launch rather than blocking the load.
            for (int i = 0; i < 600 && _recorder.IsBusy; i++)
            {
                _recorder.Tick(0.01f);
                // The encoder thread drains on its own clock, so each tick gives it that 0.01 s.
                if (_recorder.IsBusy) System.Threading.Thread.Sleep(10);
            }
            if (_recorder.IsBusy)
                ModLog.Warn("The recording did not finish before the level changed; it will be offered for recovery on the next launch.");
        }

        /// <summary>
        /// Force-stop and drive every extra angle to completion, mirroring the main
        /// camera's synchronous finish so nothing leaks into the next level.
        /// </summary>
        private void StopExtraAngles(string reason)
        {
            // Does nothing when no extra angle is busy.
            if (_multiCam == null || _multiCam.BusyAngles == 0) return;

            _multiCam.EmergencyStopAll(reason);
            // Same budget as the main recorder: 600 ticks of 0.01 s.
            _multiCam.DriveToCompletion(600, 0.01f);
        }

        private void OnLevelLoaded(LevelInfo info)
        {
            // Cleared first so Tick and remote commands resume in the new level.
            _levelIsLoading = false;
            Breadcrumbs.Mark("level loaded: " + info.title);

            if (_selfTest != null) _selfTest.NotifyLevelLoaded();
            // Cached layers belonged to the previous level.
            GrabSystem.InvalidateLayerCache();
            // Shader lookups are resolved again for the new level.
            ShaderLibrary.Invalidate();
            // The body-phasing set referenced the previous level's view bodies.
            PlayerPassThrough.Reset();
            // Setting both timers to their interval makes the next Tick refresh the menu and the
            // free-space line at once.
            _menuRefreshTimer = MenuRefreshInterval;
            _storageRefreshTimer = StorageRefreshInterval;
            string title = info.title;
            ModLog.Debug(delegate { return "Level loaded: " + (string.IsNullOrEmpty(title) ? "unknown" : title); });
            _menu.Refresh();
        }

        private void OnRecorderStateChanged()
        {
            _menu.Refresh();
        }

        private void OnSpawnCompleted(SpawnResult result)
        {
            Breadcrumbs.Mark("spawn completed: " + result.Message);
            _menu.Refresh();
            if (!result.Success) ModLog.Warn(result.Message);
        }

        private void OnGalleryChanged()
        {
            _menu.Refresh();
        }

        private void OnFusionSessionReset(string reason)
        {
            // Returns while a level is loading; OnLevelLoading already stops recordings and
            // removes every camera.
            if (_disposed || _levelIsLoading) return;

            try
            {
                if (_recorder.IsBusy)
                {
                    _recorder.EmergencyStop("The Fusion session ended");
                    DriveRecorderToCompletion();
                }
                StopExtraAngles("The Fusion session ended");

                // Only networked bodies are removed; local cameras survive the end of the session.
                int removed = _registry.RemoveFusionNetworked();
                _gallery.ResetFusionSession();
                if (removed > 0)
                    ModLog.Info(string.Format("Removed {0} camera(s) from the ended Fusion session.", removed));
                ModLog.Debug(delegate { return "Fusion local prop session cleared: " + reason; });
            }
            catch (Exception ex)
            {
                ModLog.Error("Could not clear local props after the Fusion session ended.", ex);
            }
        }

        private void OnSettingsChanged()
        {
            _menu.BindingSummaryText = _input.BindingSummary;
            // Kept in step with the setting so hidden cameras drop out of footage as soon as it
            // changes.
            FootageCloak.Enabled = _settings.HideCamerasInFootage;
            foreach (var camera in _registry.Cameras)
            {
                if (camera != null) camera.ApplySettings();
            }
        }
        #endregion

        #region Diagnostics

        public string BuildDiagnostics()
        {
            var sb = new StringBuilder();
            sb.Append("Cinematic Camera").Append(' ').Append("1.15.2")
              .Append("\nUnity ").Append(Application.unityVersion)
              .Append(" | ").Append(SystemInfo.graphicsDeviceType)
              .Append('\n');
            sb.Append("Model: ").Append(_assets.ModelSummary).Append('\n');
            sb.Append("Cameras: ").Append(_registry.Count).Append('/')
              .Append(_settings.MaxCameras).Append('\n');
            sb.Append("Video gallery: ").Append(_gallery == null ? "unavailable" : _gallery.Status).Append('\n');
            sb.Append("Photos this session: ")
              .Append(_photos == null ? 0 : _photos.PhotoCount)
              .Append('\n');
            sb.Append("Auto Director: ")
              .Append(_settings.AutoDirector
                  ? string.Format("on, {0}, {1:0.#} s base{2}",
                      _settings.DirectorStyle, _settings.AutoDirectorShotSeconds,
                      _director.IsRunning ? string.Format(" (held {0:0.#} s)", _director.HeldSeconds) : " (idle)")
                  : "off")
              .Append('\n');
            sb.Append("Multi-cam: ")
              .Append(_settings.MultiCamRecording
                  ? string.Format("on, up to {0} cameras, {1} extra angle(s) busy",
                                  _settings.MultiCamLimit, _multiCam == null ? 0 : _multiCam.BusyAngles)
                  : "off")
              .Append('\n');
            sb.Append("Fisheye: ")
              .Append(_settings.FisheyeStrength > 0.01f
                  ? _settings.FisheyeStrength.ToString("0.00")
                  : "off")
              .Append('\n');
            sb.Append("Microphone: ")
              .Append(MicrophoneShare.IsSharedWithVoiceChat ? "shared with Fusion voice chat"
                      : MicrophoneShare.IsWanted ? "opened by the recorder" : "idle")
              .Append('\n');
            sb.Append("Multiplayer: ").Append(FusionCompatibility.StatusString).Append('\n');
            sb.Append("Remote camera/gallery props: ")
              .Append(_fusionReplicas == null ? 0 : _fusionReplicas.Count).Append('\n');
            sb.Append("Async readback: ").Append(SystemInfo.supportsAsyncGPUReadback).Append('\n');
            sb.Append("Grab layer: ").Append(GrabSystem.ResolveInteractableLayer()).Append('\n');

            CinematicCameraInstance active = _registry.ResolveActive();
            if (active != null)
            {
                sb.Append("Active camera: id ").Append(active.Id)
                  .Append(" held=").Append(active.IsHeld)
                  .Append(" frozen=").Append(active.IsFrozen)
                  .Append(" preset=").Append(active.Preset)
                  .Append('\n');
                sb.Append("Grab: ").Append(active.GrabDiagnostics).Append('\n');
            }

            sb.Append(_recorder.BuildDiagnostics());
            sb.Append(_performance.Describe()).Append('\n');
            if (!string.IsNullOrEmpty(StartupWarning)) sb.Append("Startup: ").Append(StartupWarning).Append('\n');
            if (!string.IsNullOrEmpty(_mediaIndex.Unavailable))
            {
                sb.Append("Media index: ").Append(_mediaIndex.Unavailable).Append('\n');
            }
            return sb.ToString();
        }
        #endregion
        #region Shutdown

        public void Shutdown() { Dispose(); }

        public void Dispose()
        {
            // Safe to call more than once. The flag is set before teardown so Tick and the event
            // handlers return immediately.
            if (_disposed) return;
            _disposed = true;

            try
            {
                // Handlers are detached first so no level or network event arrives while
                // subsystems are being torn down.
                Hooking.OnLevelLoading -= OnLevelLoading;
                Hooking.OnLevelLoaded -= OnLevelLoaded;
                FusionPropNetwork.SessionReset -= OnFusionSessionReset;
                FusionPropNetwork.CameraCommandReceived -= OnFusionCameraCommand;
            }
            catch (Exception ex)
            {
                ModLog.Debug(delegate { return "Unhooking failed: " + ModLog.Describe(ex); });
            }

            // Recording must finish before the encoder and recorders go away; an unfinalised clip
            // loses its moov atom and cannot be played back afterwards.
            if (_recorder != null && _recorder.IsBusy)
            {
                _recorder.EmergencyStop("The mod is shutting down");
                DriveRecorderToCompletion();
            }
            StopExtraAngles("The mod is shutting down");
            if (_multiCam != null) _multiCam.Dispose();
            if (_recorder != null) _recorder.Dispose();
            // Released only after every recorder is gone, so no take still holds a buffer from the
            // reserve.
            FrameBufferReserve.Clear();
            if (_photos != null) _photos.Dispose();
            if (_recordingHud != null) _recordingHud.Dispose();
            if (_gallery != null) _gallery.Dispose();
            if (_registry != null) _registry.Dispose();
            if (_fusionReplicas != null) _fusionReplicas.Dispose();
            FootageCloak.Shutdown();
            FusionPropNetwork.Shutdown();
            if (_menu != null) _menu.Dispose();
            if (_assets != null) _assets.Dispose();
            if (_galleryAssets != null) _galleryAssets.Dispose();
            PrimitiveMeshes.Release();
            if (_mediaIndex != null) _mediaIndex.Dispose();
            ModLog.Info("Cinematic Camera unloaded.");
            // Closed last so the unload line and any teardown marks are still written.
            Breadcrumbs.Shutdown();
        }
        #endregion
    }
}
