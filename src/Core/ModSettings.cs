/*
 * Keeps the mod's configuration as one MelonLoader preference category and exposes each value as a
 * typed property that the rest of the mod reads directly. The constructor creates the category and
 * points it at a dedicated file in the given directory when it can. It then registers every entry
 * with an id, a default and a display name, switches a retired flag off and saves once if that
 * flag had been set. Most getters clamp numbers to a fixed range, and most enum getters send
 * unknown stored numbers to the lowest allowed value. Setters clamp before storing and raise
 * SettingsChanged, but nothing is written to disk until Save is called. Derived members combine
 * the stored values with the runtime Headset to give the effective resolution, frame rate and
 * VideoProfile for a recorder, and two reset methods restore either every entry or only the camera
 * and preset ids.
 */
using UnityEngine;
using MelonLoader;
using System;

namespace BonelabCinematicCamera.Core
{
    /// <summary>
    /// All configurable settings of the mod, stored via Melon Preferences.
    /// Exposes accessors with safe clamping so the values can be used directly.
    /// </summary>
    public sealed class ModSettings
    {
        /// <summary>
        /// The single preference category that owns every entry below; Entry, Save and both reset
        /// methods all go through it, and its file path decides where values are loaded from and
        /// saved to.
        /// </summary>
        readonly MelonPreferences_Category _category;
        readonly MelonPreferences_Entry<int> _maxCameras;
        readonly MelonPreferences_Entry<float> _spawnDistance;
        readonly MelonPreferences_Entry<float> _spawnHeightOffset;
        readonly MelonPreferences_Entry<float> _modelScale;
        /// <summary>
        /// Enum-valued settings such as this one are stored as plain int entries, so a hand-edited
        /// file can hold any number; the typed properties cast them back and range-check them on
        /// every read.
        /// </summary>
        readonly MelonPreferences_Entry<int> _grabMode;
        /// <summary>
        /// Holds a free-form barcode string; the ChassisBarcode property replaces a blank value
        /// with the same default literal the constructor registers.
        /// </summary>
        readonly MelonPreferences_Entry<string> _chassisBarcode;
        readonly MelonPreferences_Entry<float> _cameraMass;
        readonly MelonPreferences_Entry<float> _positionSmoothing;
        readonly MelonPreferences_Entry<float> _rotationSmoothing;
        readonly MelonPreferences_Entry<float> _throwStrength;
        readonly MelonPreferences_Entry<float> _linearDamping;
        readonly MelonPreferences_Entry<float> _angularDamping;
        readonly MelonPreferences_Entry<bool> _continuousCollision;
        readonly MelonPreferences_Entry<bool> _passThroughWhileAutomated;
        readonly MelonPreferences_Entry<bool> _playerPassesThroughProps;
        // Recording.
        readonly MelonPreferences_Entry<int> _countdown;
        /// <summary>
        /// The stored number is range-checked and then passed through AudioCapturePolicy.Normalize,
        /// both when it is read and when it is written.
        /// </summary>
        readonly MelonPreferences_Entry<int> _audioMode;
        readonly MelonPreferences_Entry<int> _clipLimit;
        readonly MelonPreferences_Entry<bool> _allowPresetChangeWhileRecording;
        readonly MelonPreferences_Entry<bool> _includeCountdownInClip;
        readonly MelonPreferences_Entry<float> _micGain;
        // Video quality.
        readonly MelonPreferences_Entry<int> _qualityPreset;
        readonly MelonPreferences_Entry<int> _resolution;
        readonly MelonPreferences_Entry<int> _aspectRatio;
        readonly MelonPreferences_Entry<int> _frameRate;
        /// <summary>
        /// Zero means the bitrate is derived from the resolution, frame rate and preset when a
        /// VideoProfile is built; any value above 0.01 is used as a manual rate in megabits per
        /// second.
        /// </summary>
        readonly MelonPreferences_Entry<float> _bitrateMbps;
        readonly MelonPreferences_Entry<float> _fieldOfView;
        readonly MelonPreferences_Entry<int> _bakedVisualLook;
        readonly MelonPreferences_Entry<float> _bakedLookIntensity;
        readonly MelonPreferences_Entry<float> _fisheyeStrength;
        readonly MelonPreferences_Entry<bool> _previewLookOnViewfinder;
        readonly MelonPreferences_Entry<bool> _hideCamerasInFootage;
        readonly MelonPreferences_Entry<bool> _multiCamRecording;
        readonly MelonPreferences_Entry<int> _multiCamLimit;
        readonly MelonPreferences_Entry<int> _multiCamQuality;
        /// <summary>
        /// Has no property setter; the only writers in this class are DisarmSelfTest and
        /// ResetToDefaults, which both bring it back to zero.
        /// </summary>
        readonly MelonPreferences_Entry<int> _diagnosticSelfTestRuns;
        readonly MelonPreferences_Entry<float> _diagnosticSelfTestSeconds;
        // Viewfinder and side display.
        readonly MelonPreferences_Entry<bool> _rearPreviewEnabled;
        readonly MelonPreferences_Entry<bool> _sideDisplayEnabled;
        readonly MelonPreferences_Entry<int> _previewResolution;
        // Retired setting, kept so older configuration files still load.
        readonly MelonPreferences_Entry<bool> _directBufferWrites;
        readonly MelonPreferences_Entry<int> _quickRecord;
        readonly MelonPreferences_Entry<int> _cameraSwapBinding;
        readonly MelonPreferences_Entry<int> _quickPhoto;
        readonly MelonPreferences_Entry<bool> _surfaceMountChord;
        /// <summary>
        /// Holds a PreviewRefreshRate number, the same enum the side display's refresh rate uses;
        /// RefreshInterval turns either one into seconds.
        /// </summary>
        readonly MelonPreferences_Entry<int> _previewRefreshRate;
        readonly MelonPreferences_Entry<int> _sideDisplaySide;
        readonly MelonPreferences_Entry<bool> _sideMirrored;
        readonly MelonPreferences_Entry<float> _sideFieldOfView;
        readonly MelonPreferences_Entry<float> _sideBrightness;
        readonly MelonPreferences_Entry<int> _sideRefreshRate;
        readonly MelonPreferences_Entry<int> _overlay;
        readonly MelonPreferences_Entry<int> _recordingIndicator;
        /// <summary>
        /// Distance in metres relative to the eye; the property setter clamps new values to the
        /// range -0.30 to 0.40.
        /// </summary>
        readonly MelonPreferences_Entry<float> _hudVerticalOffset;
        readonly MelonPreferences_Entry<bool> _autoHideCameraBody;
        // Camera behaviour.
        readonly MelonPreferences_Entry<int> _currentPreset;
        readonly MelonPreferences_Entry<int> _collisionAvoidance;
        readonly MelonPreferences_Entry<int> _headTrackingMode;
        readonly MelonPreferences_Entry<float> _headOffsetX;
        readonly MelonPreferences_Entry<float> _headOffsetY;
        readonly MelonPreferences_Entry<float> _headOffsetZ;
        readonly MelonPreferences_Entry<float> _headMaxFollowSpeed;
        readonly MelonPreferences_Entry<float> _headMaxRotationSpeed;
        readonly MelonPreferences_Entry<float> _orbitRadius;
        readonly MelonPreferences_Entry<float> _orbitHeight;
        readonly MelonPreferences_Entry<float> _orbitSpeed;
        readonly MelonPreferences_Entry<int> _orbitDirection;
        readonly MelonPreferences_Entry<float> _orbitLookAtHeight;
        readonly MelonPreferences_Entry<int> _followDirection;
        readonly MelonPreferences_Entry<float> _followDistance;
        readonly MelonPreferences_Entry<float> _followHeight;
        readonly MelonPreferences_Entry<float> _lookAheadDistance;
        readonly MelonPreferences_Entry<float> _positionDamping;
        readonly MelonPreferences_Entry<float> _rotationDamping;
        readonly MelonPreferences_Entry<float> _craneRiseSpeed;
        readonly MelonPreferences_Entry<float> _craneMaxHeight;
        readonly MelonPreferences_Entry<float> _craneDistance;
        readonly MelonPreferences_Entry<float> _lowAngleDistance;
        readonly MelonPreferences_Entry<float> _lowAngleHeight;
        readonly MelonPreferences_Entry<float> _lowAngleLookAtHeight;
        readonly MelonPreferences_Entry<float> _gunSideOffset;
        readonly MelonPreferences_Entry<float> _gunUpOffset;
        readonly MelonPreferences_Entry<float> _gunBackOffset;
        readonly MelonPreferences_Entry<int> _galleryVideoHeight;
        readonly MelonPreferences_Entry<bool> _galleryDirectStreamEnabled;
        readonly MelonPreferences_Entry<int> _galleryStreamPort;
        /// <summary>
        /// A text entry returned and stored exactly as given, with no trimming or fallback.
        /// </summary>
        readonly MelonPreferences_Entry<string> _galleryRouteProbeAddress;
        readonly MelonPreferences_Entry<int> _galleryStreamFrameRate;
        readonly MelonPreferences_Entry<int> _galleryStreamHeight;
        readonly MelonPreferences_Entry<int> _galleryStreamQuality;
        readonly MelonPreferences_Entry<float> _overShoulderDistance;
        readonly MelonPreferences_Entry<float> _overShoulderSide;
        readonly MelonPreferences_Entry<float> _overShoulderHeight;
        readonly MelonPreferences_Entry<float> _topDownHeight;
        readonly MelonPreferences_Entry<float> _topDownForwardOffset;
        readonly MelonPreferences_Entry<float> _topDownSideOffset;
        // Rail, handheld, cinematic presets and camera mount offsets.
        readonly MelonPreferences_Entry<float> _railLength;
        readonly MelonPreferences_Entry<float> _railSpeed;
        readonly MelonPreferences_Entry<float> _railDistance;
        readonly MelonPreferences_Entry<float> _handheldDistance;
        readonly MelonPreferences_Entry<float> _handheldSide;
        readonly MelonPreferences_Entry<float> _handheldShake;
        readonly MelonPreferences_Entry<float> _heroRevealDuration;
        readonly MelonPreferences_Entry<float> _heroWideDistance;
        readonly MelonPreferences_Entry<float> _heroWideHeight;
        readonly MelonPreferences_Entry<float> _headCamForward;
        readonly MelonPreferences_Entry<float> _headCamHeight;
        readonly MelonPreferences_Entry<float> _headCamSide;
        readonly MelonPreferences_Entry<float> _headCamStabilisation;
        readonly MelonPreferences_Entry<float> _headCamBob;
        readonly MelonPreferences_Entry<float> _bodyCamDrop;
        readonly MelonPreferences_Entry<float> _bodyCamForward;
        readonly MelonPreferences_Entry<float> _bodyCamSide;
        readonly MelonPreferences_Entry<float> _bodyCamPitch;
        readonly MelonPreferences_Entry<float> _bodyCamYawLag;
        readonly MelonPreferences_Entry<float> _bodyCamBob;
        readonly MelonPreferences_Entry<float> _shakeAmount;
        readonly MelonPreferences_Entry<float> _shakeFrequency;
        readonly MelonPreferences_Entry<float> _shakeRoll;
        readonly MelonPreferences_Entry<float> _shakeMotionBoost;
        readonly MelonPreferences_Entry<bool> _shakeLookAtPlayer;
        // Auto director.
        readonly MelonPreferences_Entry<bool> _autoDirector;
        readonly MelonPreferences_Entry<float> _autoDirectorShotSeconds;
        readonly MelonPreferences_Entry<int> _directorStyle;
        readonly MelonPreferences_Entry<float> _viralPresetIntensity;
        readonly MelonPreferences_Entry<float> _viralPresetSpeed;
        readonly MelonPreferences_Entry<float> _viralPresetDistance;
        // Photo capture.
        readonly MelonPreferences_Entry<int> _photoHeight;
        readonly MelonPreferences_Entry<int> _photoQuality;
        readonly MelonPreferences_Entry<int> _photoReadbackMode;
        readonly MelonPreferences_Entry<bool> _galleryFavouritesOnly;
        readonly MelonPreferences_Entry<int> _freezeButton;
        readonly MelonPreferences_Entry<float> _inputCooldown;
        readonly MelonPreferences_Entry<bool> _showDebugInfo;
        readonly MelonPreferences_Entry<bool> _adaptivePerformance;
        readonly MelonPreferences_Entry<bool> _preciseTimer;
        readonly MelonPreferences_Entry<bool> _galleryPrivacy;
        readonly MelonPreferences_Entry<bool> _lockCameraToOwner;
        readonly MelonPreferences_Entry<bool> _lockGalleryToOwner;

        /// <summary>
        /// Folder that holds the dedicated settings file.
        /// </summary>
        public string UserDataDirectory { get; }

        /// <summary>
        /// The directory may be null or empty, in which case no dedicated file is set up and the
        /// category keeps the default preference storage.
        /// </summary>
        public ModSettings(string preferencesDirectory)
        {
            // Recorded unchanged even when setting up the dedicated file fails below, so it names
            // the intended folder rather than the one in use.
            UserDataDirectory = preferencesDirectory;
            // The category must exist before any entry is created, since Entry registers every
            // setting on _category.
            _category = MelonPreferences.CreateCategory("CinematicCamera", "Cinematic Camera");
            // Skipped for a null or empty path; whitespace-only paths still reach the try block,
            // where a failure is caught and logged.
            if (!string.IsNullOrEmpty(preferencesDirectory))
            {
                try
                {
                    // CreateDirectory does nothing when the folder already exists, so this is
                    // cheap on later runs and only creates the folder on the first one.
                    System.IO.Directory.CreateDirectory(preferencesDirectory);
                    // Points the category at CinematicCamera.cfg inside the folder before any
                    // entry is created; if either this call or the directory creation throws, the
                    // catch logs a warning and construction carries on with the category's default
                    // file.
                    _category.SetFilePath(System.IO.Path.Combine(preferencesDirectory, "CinematicCamera.cfg"), true);
                }
                catch (Exception ex) { ModLog.Warn("Could not set a dedicated settings file, falling back to the shared one. " + ModLog.Describe(ex)); }
            }
            // Each id passed to Entry is the key under which the value lives in the file and the
            // name ResetCameraAndPresets looks up, so renaming one orphans the saved value and
            // silently drops it from that reset list.
            _maxCameras = Entry("MaxCameras", 3, "Maximum Cameras");
            _spawnDistance = Entry("SpawnDistance", 0.55f, "Spawn Distance (m)");
            _spawnHeightOffset = Entry("SpawnHeightOffset", -0.15f, "Spawn Height Offset (m)");
            _modelScale = Entry("ModelScale", 0.018f, "Model Scale");
            // Enum defaults are cast to int here because the entry is typed int; the default
            // stored value is whatever number GrabMode.Native has.
            _grabMode = Entry("GrabMode", (int)GrabMode.Native, "Grab Mode");
            // This literal is repeated in the ChassisBarcode getter and setter as the fallback for
            // blank input, so changing the default means changing all three.
            _chassisBarcode = Entry("ChassisBarcode", "c1534c5a-87ce-436d-b00c-ef9547726176", "Chassis Barcode");
            _cameraMass = Entry("CameraMass", 1.4f, "Camera Weight (kg)");
            _positionSmoothing = Entry("PositionSmoothing", 0.35f, "Position Smoothing");
            _rotationSmoothing = Entry("RotationSmoothing", 0.35f, "Rotation Smoothing");
            _throwStrength = Entry("ThrowStrength", 1.0f, "Throw Strength");
            _linearDamping = Entry("LinearDamping", 0.25f, "Linear Damping");
            _angularDamping = Entry("AngularDamping", 1.5f, "Angular Damping");
            _continuousCollision = Entry("ContinuousCollision", true, "Continuous Collision");
            _passThroughWhileAutomated = Entry("PassThroughWhileAutomated", true, "Pass Through World While Automated");
            _playerPassesThroughProps = Entry("PlayerPassesThroughProps", true, "Walk Through Props");
            _countdown = Entry("Countdown", (int)CountdownLength.Off, "Countdown Timer");
            _audioMode = Entry("AudioMode", (int)Core.AudioMode.GameAudio, "Audio Mode");
            _clipLimit = Entry("ClipLimit", (int)ClipDurationLimit.FiveMinutes, "Maximum Clip Duration");
            _allowPresetChangeWhileRecording = Entry("AllowPresetChangeWhileRecording", false, "Allow Preset Change While Recording");
            _includeCountdownInClip = Entry("IncludeCountdownInClip", false, "Include Countdown In Clip");
            _micGain = Entry("MicrophoneGain", 1.0f, "Microphone Gain");
            _qualityPreset = Entry("QualityPreset", 0, "Quality Preset");
            _resolution = Entry("Resolution", (int)VideoResolution.Res1440x1440, "Resolution");
            _aspectRatio = Entry("AspectRatio", (int)VideoAspectRatio.Widescreen16x9, "Aspect Ratio");
            _frameRate = Entry("FrameRate", (int)VideoFrameRate.Fps60, "Frame Rate");
            // A default of zero keeps the bitrate automatic, so BuildVideoProfile asks
            // VideoProfile.RecommendedBitrate for a rate.
            _bitrateMbps = Entry("BitrateMbps", 0.0f, "Bitrate (Mbps, 0 = automatic)");
            _fieldOfView = Entry("FieldOfView", 62.0f, "Field Of View");
            _bakedVisualLook = Entry("BakedVisualLook", (int)BakedVisualLook.None, "Baked Visual Look");
            _bakedLookIntensity = Entry("BakedLookIntensity", 1.0f, "Baked Look Intensity");
            _fisheyeStrength = Entry("FisheyeStrength", 0.0f, "Fisheye Strength (0 = off)");
            _previewLookOnViewfinder = Entry("PreviewLookOnViewfinder", true, "Show Visual Look On Viewfinder");
            _hideCamerasInFootage = Entry("HideCamerasInFootage", true, "Hide Cameras In Footage");
            _multiCamRecording = Entry("MultiCamRecording", false, "Multi-Cam Recording (Every Camera At Once)");
            _multiCamLimit = Entry("MultiCamLimit", 2, "Multi-Cam Camera Limit");
            _multiCamQuality = Entry("MultiCamQuality", (int)MultiCamQuality.Safe, "Multi-Cam Quality (Safe = 720p30 per camera)");
            // Zero keeps the unattended self-test off; the DiagnosticSelfTestRuns property clamps
            // any stored count to 0..50.
            _diagnosticSelfTestRuns = Entry("DiagnosticSelfTestRuns", 0, "Diagnostics: unattended multi-camera takes to record after the first level loads (0 = off)");
            _diagnosticSelfTestSeconds = Entry("DiagnosticSelfTestSeconds", 12.0f, "Diagnostics: length of each unattended take, in seconds");
            _rearPreviewEnabled = Entry("RearPreviewEnabled", true, "Rear Preview");
            _sideDisplayEnabled = Entry("SideDisplayEnabled", true, "Selfie Monitor (gaze-activated)");
            _previewResolution = Entry("PreviewResolution", (int)PreviewResolution.Standard, "Preview Resolution");
            // Registered before the migration check so that any value already in the file has been
            // loaded into the entry.
            _directBufferWrites = Entry("DirectBufferWrites", false, "Legacy Direct Buffer Writes");
            // Captures whether the retired flag was on before it is cleared, because the save and
            // log message at the end of the constructor depend on the original value.
            bool migrationChangedSettings = _directBufferWrites.Value;
            if (migrationChangedSettings) _directBufferWrites.Value = false; // one-time migration off the retired path
            _previewRefreshRate = Entry("PreviewRefreshRate", 1, "Preview Refresh Rate");
            _sideDisplaySide = Entry("SideDisplaySide", (int)SideDisplaySide.Left, "Side Display Side");
            _sideMirrored = Entry("SideMirrored", true, "Side Display Mirrored");
            _sideFieldOfView = Entry("SideFieldOfView", 70.0f, "Side Display Field Of View");
            _sideBrightness = Entry("SideBrightness", 1.0f, "Side Display Brightness");
            _sideRefreshRate = Entry("SideRefreshRate", 0, "Side Display Refresh Rate");
            _overlay = Entry("ViewfinderOverlay", (int)ViewfinderOverlay.BaseFrame, "Viewfinder Overlay");
            _recordingIndicator = Entry("RecordingIndicator", (int)RecordingIndicatorMode.Rings, "Recording Indicator (Head/Body Cam REC Badge)");
            _hudVerticalOffset = Entry("HudVerticalOffset", 0.14f, "Vertical position of the screen recording badge in metres relative to the eye.");
            _autoHideCameraBody = Entry("AutoHideCameraBody", true, "Hide Camera Body In Mounted/Nearby Shots");
            _currentPreset = Entry("CurrentPreset", (int)CameraPreset.FreeCamera, "Current Camera Preset");
            _collisionAvoidance = Entry("CollisionAvoidance", (int)Core.CollisionAvoidance.RepositionBehindPlayer, "Collision Avoidance");
            _headTrackingMode = Entry("HeadTrackingMode", (int)HeadTrackingMode.FirstPerson, "Head Tracking Mode");
            _headOffsetX = Entry("HeadOffsetX", 0.0f, "Head Track Horizontal Offset");
            _headOffsetY = Entry("HeadOffsetY", 0.0f, "Head Track Vertical Offset");
            _headOffsetZ = Entry("HeadOffsetZ", 0.0f, "Head Track Forward Offset");
            _headMaxFollowSpeed = Entry("HeadMaxFollowSpeed", 2.5f, "Head Track Max Follow Speed");
            _headMaxRotationSpeed = Entry("HeadMaxRotationSpeed", 90.0f, "Head Track Max Rotation Speed");
            _orbitRadius = Entry("OrbitRadius", 2.2f, "Orbit Radius");
            _orbitHeight = Entry("OrbitHeight", 1.5f, "Orbit Height");
            _orbitSpeed = Entry("OrbitSpeed", 18.0f, "Orbit Speed (deg/s)");
            _orbitDirection = Entry("OrbitDirection", (int)Core.OrbitDirection.Left, "Orbit Direction");
            _orbitLookAtHeight = Entry("OrbitLookAtHeight", 1.35f, "Orbit Look-At Height");
            _followDirection = Entry("FollowDirection", (int)Core.FollowDirection.Behind, "Follow Direction");
            _followDistance = Entry("FollowDistance", 2.0f, "Follow Distance");
            _followHeight = Entry("FollowHeight", 1.6f, "Follow Height");
            _lookAheadDistance = Entry("LookAheadDistance", 0.6f, "Look Ahead Distance");
            _positionDamping = Entry("PositionDamping", 0.45f, "Position Damping");
            _rotationDamping = Entry("RotationDamping", 0.35f, "Rotation Damping");
            _craneRiseSpeed = Entry("CraneRiseSpeed", 0.35f, "Crane Rise Speed (m/s)");
            _craneMaxHeight = Entry("CraneMaxHeight", 4.5f, "Crane Maximum Height (m)");
            _craneDistance = Entry("CraneDistance", 2.5f, "Crane Horizontal Distance (m)");
            _lowAngleDistance = Entry("LowAngleDistance", 1.8f, "Low Angle Follow Distance (m)");
            _lowAngleHeight = Entry("LowAngleHeight", 0.25f, "Low Angle Camera Height (m)");
            _lowAngleLookAtHeight = Entry("LowAngleLookAtHeight", 1.4f, "Low Angle Look-At Height (m)");
            _gunSideOffset = Entry("GunSideOffset", 0.18f, "Gun Side Offset (m)");
            _gunUpOffset = Entry("GunUpOffset", 0.06f, "Gun Vertical Offset (m)");
            _gunBackOffset = Entry("GunBackOffset", 0.12f, "Gun Back Offset (m)");
            _galleryVideoHeight = Entry("GalleryVideoHeight", 360, "Gallery Video Height (px)");
            _galleryStreamFrameRate = Entry("GalleryStreamFrameRate", 5, "Shared Gallery Stream FPS");
            _galleryStreamHeight = Entry("GalleryStreamHeight", 144, "Shared Gallery Stream Height (px)");
            _galleryStreamQuality = Entry("GalleryStreamQuality", 45, "Shared Gallery Stream Quality");
            _galleryDirectStreamEnabled = Entry("GalleryDirectStreamEnabled", true, "Share Gallery Clips Over The Network");
            _galleryStreamPort = Entry("GalleryStreamPort", 0, "Shared Gallery Port (0 = automatic)");
            _galleryRouteProbeAddress = Entry("GalleryRouteProbeAddress", "203.0.113.1", "Shared Gallery Route Probe Address");
            _overShoulderDistance = Entry("OverShoulderDistance", 1.4f, "Over Shoulder Distance (m)");
            _overShoulderSide = Entry("OverShoulderSide", 0.58f, "Over Shoulder Side Offset (m)");
            _overShoulderHeight = Entry("OverShoulderHeight", 0.12f, "Over Shoulder Height Offset (m)");
            _topDownHeight = Entry("TopDownHeight", 5.0f, "Top Down Height (m)");
            _topDownForwardOffset = Entry("TopDownForwardOffset", 0.0f, "Top Down Forward Offset (m)");
            _topDownSideOffset = Entry("TopDownSideOffset", 0.0f, "Top Down Side Offset (m)");
            _railLength = Entry("RailLength", 2.5f, "Rail Half Length (m)");
            _railSpeed = Entry("RailSpeed", 0.8f, "Rail Travel Speed (m/s)");
            _railDistance = Entry("RailDistance", 2.2f, "Rail Distance From Player (m)");
            _handheldDistance = Entry("HandheldDistance", 1.6f, "Handheld Distance (m)");
            _handheldSide = Entry("HandheldSide", -0.75f, "Handheld Side Offset (m)");
            _handheldShake = Entry("HandheldShake", 1.0f, "Handheld Shake Amount");
            _heroRevealDuration = Entry("HeroRevealDuration", 6.0f, "Hero Reveal Duration (s)");
            _heroWideDistance = Entry("HeroWideDistance", 5.0f, "Hero Reveal Wide Distance (m)");
            _heroWideHeight = Entry("HeroWideHeight", 3.4f, "Hero Reveal Wide Height (m)");
            _headCamForward = Entry("HeadCamForward", 0.22f, "Head Cam Forward Offset (m)");
            _headCamHeight = Entry("HeadCamHeight", 0.06f, "Head Cam Height Offset (m)");
            _headCamSide = Entry("HeadCamSide", 0.0f, "Head Cam Side Offset (m)");
            _headCamStabilisation = Entry("HeadCamStabilisation", 0.35f, "Head Cam Stabilisation");
            _headCamBob = Entry("HeadCamBob", 1.0f, "Head Cam Bob Amount");
            _bodyCamDrop = Entry("BodyCamDrop", 0.42f, "Body Cam Drop Below Head (m)");
            _bodyCamForward = Entry("BodyCamForward", 0.22f, "Body Cam Forward Offset (m)");
            _bodyCamSide = Entry("BodyCamSide", 0.10f, "Body Cam Side Offset (m)");
            _bodyCamPitch = Entry("BodyCamPitch", 8.0f, "Body Cam Upward Tilt (deg)");
            _bodyCamYawLag = Entry("BodyCamYawLag", 0.45f, "Body Cam Torso Lag");
            _bodyCamBob = Entry("BodyCamBob", 1.0f, "Body Cam Bob Amount");
            _shakeAmount = Entry("ShakeAmount", 1.0f, "Camera Shake Amount");
            _shakeFrequency = Entry("ShakeFrequency", 1.6f, "Camera Shake Frequency");
            _shakeRoll = Entry("ShakeRoll", 1.0f, "Camera Shake Roll Amount");
            _shakeMotionBoost = Entry("ShakeMotionBoost", 1.0f, "Camera Shake Motion Boost");
            _shakeLookAtPlayer = Entry("ShakeLookAtPlayer", true, "Camera Shake Tracks The Player");
            _autoDirector = Entry("AutoDirector", false, "Auto Director");
            _autoDirectorShotSeconds = Entry("AutoDirectorShotSeconds", 8.0f, "Auto Director Shot Length (s)");
            _directorStyle = Entry("DirectorStyle", (int)DirectorStyle.Action, "Smart Director Style");
            _viralPresetIntensity = Entry("ViralPresetIntensity", 1.0f, "Viral Preset Intensity");
            _viralPresetSpeed = Entry("ViralPresetSpeed", 1.0f, "Viral Preset Speed");
            _viralPresetDistance = Entry("ViralPresetDistance", 2.6f, "Viral Preset Distance (m)");
            _photoHeight = Entry("PhotoHeight", 1080, "Photo Height (px)");
            _photoQuality = Entry("PhotoQuality", 92, "Photo JPEG Quality");
            _photoReadbackMode = Entry("PhotoReadbackMode", (int)PhotoReadbackMode.AsyncGpuReadback, "Photo Readback Mode");
            _galleryFavouritesOnly = Entry("GalleryFavouritesOnly", false, "Gallery Shows Favourites Only");
            _freezeButton = Entry("FreezeButton", (int)Core.FreezeButton.Secondary, "Freeze Button");
            _quickRecord = Entry("QuickRecord", (int)QuickRecordBinding.BothThumbsticks, "Quick Record Binding");
            _cameraSwapBinding = Entry("CameraSwapBinding", (int)CameraSwapBinding.BAndTrigger, "Quick Camera Swap Binding");
            _quickPhoto = Entry("QuickPhoto", (int)QuickPhotoBinding.AAndTrigger, "Quick Photo Binding");
            _surfaceMountChord = Entry("SurfaceMountChord", true, "Surface Mount Chord (Stick In + Trigger)");
            _inputCooldown = Entry("InputCooldown", 0.45f, "Input Cooldown (s)");
            _showDebugInfo = Entry("ShowDebugInfo", false, "Show Debug Information");
            _adaptivePerformance = Entry("AdaptivePerformance", true, "Adaptive Performance");
            _preciseTimer = Entry("PreciseTimer", false, "Precise Timer (MM:SS.mmm)");
            _galleryPrivacy = Entry("GalleryPrivacy", false, "Gallery Privacy (Hide Videos from Others)");
            _lockCameraToOwner = Entry("LockCameraToOwner", false, "Lock Camera to Owner (Disable Remote Touch/Commands)");
            _lockGalleryToOwner = Entry("LockGalleryToOwner", false, "Lock Gallery to Owner");
            // Brings the logger's verbose switch in line with the loaded ShowDebugInfo value,
            // since the property setter that normally does this is bypassed while loading.
            ModLog.VerboseEnabled = _showDebugInfo.Value;
            // The save waits until every entry has been registered, so the migration costs one
            // write at the end of construction instead of one per change; when the flag was
            // already off nothing is saved here.
            if (migrationChangedSettings) { Save(); ModLog.Info("Removed the retired direct codec-buffer setting from the saved configuration."); }
        }

        /// <summary>
        /// Thin wrapper that registers one entry on _category, inferring the entry type from the
        /// default value, so the constructor lines stay one call each.
        /// </summary>
        MelonPreferences_Entry<T> Entry<T>(string id, T defaultValue, string displayName)
        {
            return _category.CreateEntry(id, defaultValue, displayName);
        }

        /// <summary>
        /// Writes the whole category to its file; no property setter calls this, so changes made
        /// through setters stay in memory until some caller saves.
        /// </summary>
        public void Save()
        {
            // Any exception from the write is caught and logged as a warning, so callers never see
            // a failed save and in-memory values remain changed.
            try { _category.SaveToFile(false); }
            catch (Exception ex) { ModLog.Warn("Failed to save settings: " + ModLog.Describe(ex)); }
        }

        /// <summary>Resets every setting to its default value.</summary>
        public void ResetToDefaults()
        {
            // Resets every registered entry through the category rather than through the property
            // setters, so setter side effects such as the pass-through invalidation do not run
            // here; this also zeroes the diagnostic run count and clears the retired flag.
            foreach (var entry in _category.Entries) entry.ResetToDefault();
            // Resyncs the logger because the ShowDebugInfo entry has just been reset without going
            // through its setter.
            ModLog.VerboseEnabled = _showDebugInfo.Value;
            // Saves before notifying, so SettingsChanged handlers run after the file write has
            // been attempted.
            Save();
            SettingsChanged?.Invoke();
        }

        /// <summary>
        /// Restores only the settings that change how the camera moves and frames a shot:
        /// handling, spawning, the camera presets and their offsets, smoothing/damping, follow and
        /// look-ahead, collision, rail motion and shake. Recording, quality, audio, preview,
        /// gallery and auto-director settings are left alone, so a player who lost their framing
        /// can recover it without losing their workflow.
        /// </summary>
        public void ResetCameraAndPresets()
        {
            // Counts only entries that were found and reset; ids that are missing or throw are not
            // counted, so the logged total can be lower than the number of ids in the list.
            int restored = 0;
            // CameraAndPresetEntries lists 76 ids, each matching an id registered in the
            // constructor, so when every lookup succeeds the log reports 76 entries.
            foreach (string id in CameraAndPresetEntries)
            {
                try
                {
                    // Lookup is by string id, which is why the list must spell every id exactly as
                    // the constructor registers it.
                    var entry = _category.GetEntry(id);
                    // An id with no registered entry is skipped silently rather than treated as an
                    // error.
                    if (entry == null) continue;
                    entry.ResetToDefault();
                    restored++;
                }
                catch (Exception ex) { ModLog.Debug(() => "Could not reset '" + id + "': " + ModLog.Describe(ex)); }
            }
            // Logged before saving, so the count appears even if the save below fails and logs its
            // own warning.
            ModLog.Info($"Camera and preset settings restored to defaults ({restored} entries).");
            Save();
            // Raised once for the whole batch rather than once per entry, unlike individual
            // property setters.
            SettingsChanged?.Invoke();
        }

        /// <summary>Fires whenever a setting is changed in the settings menu.</summary>
        public event Action SettingsChanged;

        /// <summary>
        /// Shared by every property setter except the Headset auto-property; it fires even when the
        /// new value equals the old one, and raises the event on the caller's thread.
        /// </summary>
        void Changed() { SettingsChanged?.Invoke(); }

        public int MaxCameras
        {
            // Clamps on read so an out-of-range value loaded from a file is never handed out; for
            // example a stored 9 reads as 6 and a stored 0 reads as 1.
            get => Clamp(_maxCameras.Value, 1, 6);
            // Setters clamp with the same bounds as the getter before storing, so values written
            // through the property are saved already in range.
            set { _maxCameras.Value = Clamp(value, 1, 6); Changed(); }
        }

        public float SpawnDistance
        {
            // Metres from the spawn point, kept between 0.25 and 1.5; a stored 3 reads as 1.5.
            get => Clamp(_spawnDistance.Value, 0.25f, 1.5f);
            set { _spawnDistance.Value = Clamp(value, 0.25f, 1.5f); Changed(); }
        }

        public float SpawnHeightOffset
        {
            // Allows a negative offset down to -0.6 and up to 0.4, matching the negative default
            // of -0.15.
            get => Clamp(_spawnHeightOffset.Value, -0.6f, 0.4f);
            set { _spawnHeightOffset.Value = Clamp(value, -0.6f, 0.4f); Changed(); }
        }

        public float ModelScale
        {
            // A narrow range, 0.008 to 0.045, around the 0.018 default.
            get => Clamp(_modelScale.Value, 0.008f, 0.045f);
            set { _modelScale.Value = Clamp(value, 0.008f, 0.045f); Changed(); }
        }

        public GrabMode GrabMode
        {
            // ClampEnum sends any stored number outside 0..1 to 0 rather than to the nearest
            // bound, so a stored 5 reads as the member numbered 0.
            get => (GrabMode)ClampEnum(_grabMode.Value, 0, 1);
            // The setter stores the cast number without a range check; the getter's check is what
            // keeps reads within 0..1.
            set { _grabMode.Value = (int)value; Changed(); }
        }

        public string ChassisBarcode
        {
            // A null, empty or whitespace-only stored value reads as the default literal instead
            // of being returned as-is.
            get => string.IsNullOrWhiteSpace(_chassisBarcode.Value) ? "c1534c5a-87ce-436d-b00c-ef9547726176" : _chassisBarcode.Value;
            // Trims surrounding whitespace before storing, and stores the default literal when the
            // input is blank.
            set { _chassisBarcode.Value = string.IsNullOrWhiteSpace(value) ? "c1534c5a-87ce-436d-b00c-ef9547726176" : value.Trim(); Changed(); }
        }

        public float CameraMass
        {
            // Kilograms between 0.2 and 6; a stored 10 reads as 6.
            get => Clamp(_cameraMass.Value, 0.2f, 6f);
            set { _cameraMass.Value = Clamp(value, 0.2f, 6f); Changed(); }
        }

        public float PositionSmoothing
        {
            // Capped at 0.95 rather than 1.0, so smoothing can never reach 1 however it is stored.
            get => Clamp(_positionSmoothing.Value, 0f, 0.95f);
            set { _positionSmoothing.Value = Clamp(value, 0f, 0.95f); Changed(); }
        }

        public float RotationSmoothing
        {
            // Same 0..0.95 bounds as position smoothing.
            get => Clamp(_rotationSmoothing.Value, 0f, 0.95f);
            set { _rotationSmoothing.Value = Clamp(value, 0f, 0.95f); Changed(); }
        }

        public float ThrowStrength
        {
            // A multiplier kept between 0 and 2; zero is allowed.
            get => Clamp(_throwStrength.Value, 0f, 2f);
            set { _throwStrength.Value = Clamp(value, 0f, 2f); Changed(); }
        }

        public float LinearDamping
        {
            get => Clamp(_linearDamping.Value, 0f, 4f);
            set { _linearDamping.Value = Clamp(value, 0f, 4f); Changed(); }
        }

        public float AngularDamping
        {
            // Allows a wider range, 0 to 8, than linear damping's 0 to 4.
            get => Clamp(_angularDamping.Value, 0f, 8f);
            set { _angularDamping.Value = Clamp(value, 0f, 8f); Changed(); }
        }

        public bool ContinuousCollision
        {
            get => _continuousCollision.Value;
            set { _continuousCollision.Value = value; Changed(); }
        }

        public CountdownLength Countdown
        {
            // Accepts stored numbers 0 to 3; anything else reads as 0, which is the value of the
            // default CountdownLength.Off only if Off is numbered 0.
            get => (CountdownLength)ClampEnum(_countdown.Value, 0, 3);
            set { _countdown.Value = (int)value; Changed(); }
        }

        public AudioMode AudioMode
        {
            // The number is first range-checked to 0..3 (outside values become 0) and then
            // normalized, so every audio check below works on the normalized mode.
            get => AudioCapturePolicy.Normalize((AudioMode)ClampEnum(_audioMode.Value, 0, 3));
            // The normalized value is what gets stored, so the file ends up holding the normalized
            // mode rather than the one passed in.
            set { _audioMode.Value = (int)AudioCapturePolicy.Normalize(value); Changed(); }
        }

        public ClipDurationLimit ClipLimit
        {
            // Five allowed values, 0 to 4; outside numbers read as 0.
            get => (ClipDurationLimit)ClampEnum(_clipLimit.Value, 0, 4);
            set { _clipLimit.Value = (int)value; Changed(); }
        }

        public bool AllowPresetChangeWhileRecording
        {
            get => _allowPresetChangeWhileRecording.Value;
            set { _allowPresetChangeWhileRecording.Value = value; Changed(); }
        }

        public bool IncludeCountdownInClip
        {
            get => _includeCountdownInClip.Value;
            set { _includeCountdownInClip.Value = value; Changed(); }
        }

        /// <summary>Linear gain applied to microphone capture. 1.0 is unity.</summary>
        public float MicrophoneGain
        {
            // Kept between 0.1 and 4; the lower bound means the gain can never be set to 0.
            get => Clamp(_micGain.Value, 0.1f, 4f);
            set { _micGain.Value = Clamp(value, 0.1f, 4f); Changed(); }
        }

        public QualityPreset QualityPreset
        {
            // Four allowed values, 0 to 3; outside numbers read as 0, which is also the registered
            // default.
            get => (QualityPreset)ClampEnum(_qualityPreset.Value, 0, 3);
            set
            {
                // The preset number is stored first and unconditionally, including Custom.
                _qualityPreset.Value = (int)value;
                // Custom keeps the existing resolution, frame rate and bitrate; any other preset
                // overwrites all three.
                if (value != QualityPreset.Custom)
                {
                    // The preset entry itself stays correct because this writes the entry directly
                    // instead of going through the Resolution setter, which would flip the preset
                    // back to Custom. For example, Performance gives Res540p, Quality gives
                    // Res1080p, and any other non-Custom preset gives Res720p.
                    _resolution.Value = value switch
                    {
                        QualityPreset.Performance => (int)VideoResolution.Res540p,
                        QualityPreset.Quality => (int)VideoResolution.Res1080p,
                        _ => (int)VideoResolution.Res720p,
                    };
                    // Every non-Custom preset sets 30 fps, again writing the entry directly so the
                    // preset is not reset to Custom.
                    _frameRate.Value = (int)VideoFrameRate.Fps30;
                    _bitrateMbps.Value = 0f; // Automatic per profile.
                }
                // One notification covers the preset and the dependent entries it rewrote.
                Changed();
            }
        }

        public VideoResolution Resolution
        {
            // Six allowed values, 0 to 5; outside numbers read as 0.
            get => (VideoResolution)ClampEnum(_resolution.Value, 0, 5);
            // Choosing a resolution by hand marks the preset as Custom, so the preset shown no
            // longer claims a profile that has been changed.
            set { _resolution.Value = (int)value; _qualityPreset.Value = (int)QualityPreset.Custom; Changed(); }
        }

        public VideoAspectRatio AspectRatio
        {
            // Seven allowed values, 0 to 6; changing the aspect ratio does not touch the quality
            // preset.
            get => (VideoAspectRatio)ClampEnum(_aspectRatio.Value, 0, 6);
            set { _aspectRatio.Value = (int)value; Changed(); }
        }

        public VideoFrameRate FrameRate
        {
            // Four allowed values, 0 to 3; outside numbers read as 0.
            get => (VideoFrameRate)ClampEnum(_frameRate.Value, 0, 3);
            // Like Resolution, a manual frame rate marks the preset as Custom.
            set { _frameRate.Value = (int)value; _qualityPreset.Value = (int)QualityPreset.Custom; Changed(); }
        }

        public float BitrateMbps
        {
            // Megabits per second from 0 to 40; at the top bound, 40 × 1,000,000 = 40,000,000,
            // which still fits in the int used by BuildVideoProfile.
            get => Clamp(_bitrateMbps.Value, 0f, 40f);
            // Unlike Resolution and FrameRate, setting the bitrate leaves the quality preset as it
            // is.
            set { _bitrateMbps.Value = Clamp(value, 0f, 40f); Changed(); }
        }

        public float FieldOfView
        {
            // Degrees, kept between 20 and 120; the value is also copied into every VideoProfile
            // built here.
            get => Clamp(_fieldOfView.Value, 20f, 120f);
            set { _fieldOfView.Value = Clamp(value, 20f, 120f); Changed(); }
        }

        public BakedVisualLook BakedVisualLook
        {
            // Seven allowed values, 0 to 6; any value other than None also forces 60 fps recording
            // through EffectiveRecordingFps.
            get => (BakedVisualLook)ClampEnum(_bakedVisualLook.Value, 0, 6);
            set { _bakedVisualLook.Value = (int)value; Changed(); }
        }

        public float BakedLookIntensity
        {
            // A multiplier kept between 0 and 2.
            get => Clamp(_bakedLookIntensity.Value, 0f, 2f);
            set { _bakedLookIntensity.Value = Clamp(value, 0f, 2f); Changed(); }
        }

        public float FisheyeStrength
        {
            // Range limits are left to FisheyeMapping.ClampStrength so the setting and the
            // renderer use one definition; the same call is applied on read and on write.
            get => BonelabCinematicCamera.Rendering.FisheyeMapping.ClampStrength(_fisheyeStrength.Value);
            set { _fisheyeStrength.Value = BonelabCinematicCamera.Rendering.FisheyeMapping.ClampStrength(value); Changed(); }
        }

        public bool PreviewLookOnViewfinder
        {
            get => _previewLookOnViewfinder.Value;
            set { _previewLookOnViewfinder.Value = value; Changed(); }
        }

        public bool HideCamerasInFootage
        {
            get => _hideCamerasInFootage.Value;
            set { _hideCamerasInFootage.Value = value; Changed(); }
        }

        public bool MultiCamRecording
        {
            get => _multiCamRecording.Value;
            set { _multiCamRecording.Value = value; Changed(); }
        }

        // ----------------------------------------------------------------------
        // Unattended multi-camera self test (diagnostics).
        // ----------------------------------------------------------------------

        /// <summary>
        /// Number of unattended multi-camera takes to record after the first level is loaded, 0 =
        /// off.
        /// </summary>
        public int DiagnosticSelfTestRuns => System.Math.Max(0, System.Math.Min(50, _diagnosticSelfTestRuns.Value));
        /// <summary>
        /// Seconds per unattended take, kept between 3 and 120; a stored 1 reads as 3.
        /// </summary>
        public float DiagnosticSelfTestSeconds => Clamp(_diagnosticSelfTestSeconds.Value, 3f, 120f);

        /// <summary>
        /// Turns the self-test off and saves, so a left-over saved value cannot start unattended
        /// takes again.
        /// </summary>
        public void DisarmSelfTest()
        {
            // Returns early without saving when the count is already zero, so repeated calls do
            // not rewrite the file.
            if (_diagnosticSelfTestRuns.Value == 0) return;
            // Writes the entry directly; this method does not raise SettingsChanged.
            _diagnosticSelfTestRuns.Value = 0;
            // Saves straight away so the zero is on disk even if the game closes before any other
            // save.
            Save();
        }

        /// <summary>Global resolution/frame-rate cap applied to every camera while multi-cam is on.</summary>
        public MultiCamQuality MultiCamQuality
        {
            // Three allowed values, 0 to 2; outside numbers read as 0.
            get => (MultiCamQuality)ClampEnum(_multiCamQuality.Value, 0, 2);
            set { _multiCamQuality.Value = (int)value; Changed(); }
        }

        /// <summary>
        /// Maximum cameras allowed to record at once (2-4).
        /// </summary>
        public int MultiCamLimit
        {
            // Bounds the count to 2..4 on read, so a stored 1 reads as 2 and a stored 9 reads as
            // 4.
            get => System.Math.Max(2, System.Math.Min(4, _multiCamLimit.Value));
            // Clamped the same way on write, so the saved value also stays within 2..4.
            set { _multiCamLimit.Value = System.Math.Max(2, System.Math.Min(4, value)); Changed(); }
        }

        /// <summary>Headset model. Drives the Auto resolution and frame rate.</summary>
        public HeadsetModel Headset { get; set; }

        /// <summary> Resolution actually used, resolving Auto against the detected headset.</summary>
        public VideoResolution EffectiveResolution => Resolution != VideoResolution.Auto ? Resolution : HeadsetProfile.AutoResolution(Headset);
        /// <summary> Frame rate actually used, resolving Auto against the headset and resolution.</summary>
        public VideoFrameRate EffectiveFrameRate => FrameRate != VideoFrameRate.Auto ? FrameRate : HeadsetProfile.AutoFrameRate(Headset, EffectiveResolution);

        /// <summary> Recording rate; any baked visual look records at 60 fps.</summary>
        public int EffectiveRecordingFps => BakedVisualLook == BakedVisualLook.None ? VideoProfile.Fps(EffectiveFrameRate) : 60;

        /// <summary>
        /// Capture profile for one concurrent recorder. While multi-cam is on, the multi-cam
        /// quality caps resolution and frame rate; the Full setting uses the regular profile.
        /// </summary>
        public VideoProfile BuildVideoProfile(bool multiCam)
        {
            // Single-camera recording, and multi-cam with the Full quality, both use the regular
            // profile unchanged.
            if (!multiCam || MultiCamQuality == MultiCamQuality.Full) return BuildVideoProfile();
            // The effective resolution is first capped by the multi-cam quality and then turned
            // into pixel dimensions for the chosen aspect ratio.
            var (w, h) = VideoProfile.Dimensions(MultiCamQualityPolicy.CapResolution(EffectiveResolution, MultiCamQuality), AspectRatio);
            // Caps the recording rate, which already accounts for a baked look forcing 60 fps.
            int fps = MultiCamQualityPolicy.CapFrameRate(EffectiveRecordingFps, MultiCamQuality);
            // Custom has no bitrate profile of its own, so it is treated as Balanced when asking
            // for a recommended rate.
            var preset = QualityPreset == QualityPreset.Custom ? QualityPreset.Balanced : QualityPreset;
            // Recommended bitrate for the capped dimensions and rate, worked out before any manual
            // bitrate is considered.
            int recommended = VideoProfile.RecommendedBitrate(w, h, fps, preset);
            // A manual rate is limited to twice the recommendation. For example, with BitrateMbps
            // at 40 and a recommendation of 5,000,000, the result is min(40,000,000, 10,000,000) =
            // 10,000,000; at 0, or any value up to 0.01, the recommendation is used as is.
            int bitrate = BitrateMbps > 0.01f ? Math.Min((int)(BitrateMbps * 1_000_000f), recommended * 2) : recommended;
            // Field of view is passed through unchanged whatever the multi-cam cap.
            return new VideoProfile(w, h, fps, bitrate, FieldOfView);
        }

        public VideoProfile BuildVideoProfile()
        {
            // Uses the effective resolution, so Auto is resolved against the current Headset
            // before dimensions are computed.
            var (w, h) = VideoProfile.Dimensions(EffectiveResolution, AspectRatio);
            // Already 60 whenever a baked visual look is active, regardless of the frame-rate
            // setting.
            int fps = EffectiveRecordingFps;
            // Same Custom-to-Balanced substitution as in the multi-cam path.
            var preset = QualityPreset == QualityPreset.Custom ? QualityPreset.Balanced : QualityPreset;
            // Here a manual rate is used without the doubling cap; for example 12.5 becomes
            // 12,500,000 bits per second, and the cast truncates any fraction.
            int bitrate = BitrateMbps > 0.01f
                ? (int)(BitrateMbps * 1_000_000f)
                : VideoProfile.RecommendedBitrate(w, h, fps, preset);
            return new VideoProfile(w, h, fps, bitrate, FieldOfView);
        }

        public bool RearPreviewEnabled
        {
            get => _rearPreviewEnabled.Value;
            set { _rearPreviewEnabled.Value = value; Changed(); }
        }

        public bool SideDisplayEnabled
        {
            get => _sideDisplayEnabled.Value;
            set { _sideDisplayEnabled.Value = value; Changed(); }
        }

        public bool DirectBufferWrites
        {
            // Normally false after construction, because the constructor clears the entry when it
            // loads as true.
            get => _directBufferWrites.Value;
            set { _directBufferWrites.Value = value; Changed(); }
        }

        public QuickRecordBinding QuickRecord
        {
            // Four allowed values, 0 to 3; outside numbers read as 0.
            get => (QuickRecordBinding)ClampEnum(_quickRecord.Value, 0, 3);
            set { _quickRecord.Value = (int)value; Changed(); }
        }

        public CameraSwapBinding CameraSwapBinding
        {
            // Five allowed values, 0 to 4.
            get => (CameraSwapBinding)ClampEnum(_cameraSwapBinding.Value, 0, 4);
            set { _cameraSwapBinding.Value = (int)value; Changed(); }
        }

        public QuickPhotoBinding QuickPhoto
        {
            // Six allowed values, 0 to 5.
            get => (QuickPhotoBinding)ClampEnum(_quickPhoto.Value, 0, 5);
            set { _quickPhoto.Value = (int)value; Changed(); }
        }

        public bool SurfaceMountChord
        {
            get => _surfaceMountChord.Value;
            set { _surfaceMountChord.Value = value; Changed(); }
        }

        public float CraneRiseSpeed
        {
            // Metres per second between 0.05 and 3, so the rise speed can never be zero.
            get => Clamp(_craneRiseSpeed.Value, 0.05f, 3f);
            set { _craneRiseSpeed.Value = Clamp(value, 0.05f, 3f); Changed(); }
        }

        public float CraneMaxHeight
        {
            // Metres between 1 and 12.
            get => Clamp(_craneMaxHeight.Value, 1f, 12f);
            set { _craneMaxHeight.Value = Clamp(value, 1f, 12f); Changed(); }
        }

        public float CraneDistance
        {
            get => Clamp(_craneDistance.Value, 0.5f, 8f);
            set { _craneDistance.Value = Clamp(value, 0.5f, 8f); Changed(); }
        }

        public float LowAngleDistance
        {
            get => Clamp(_lowAngleDistance.Value, 0.5f, 6f);
            set { _lowAngleDistance.Value = Clamp(value, 0.5f, 6f); Changed(); }
        }

        public float LowAngleHeight
        {
            get => Clamp(_lowAngleHeight.Value, 0.05f, 2f);
            set { _lowAngleHeight.Value = Clamp(value, 0.05f, 2f); Changed(); }
        }

        public float LowAngleLookAtHeight
        {
            get => Clamp(_lowAngleLookAtHeight.Value, 0.2f, 2.5f);
            set { _lowAngleLookAtHeight.Value = Clamp(value, 0.2f, 2.5f); Changed(); }
        }

        public float GunSideOffset
        {
            get => Clamp(_gunSideOffset.Value, -1f, 1f);
            set { _gunSideOffset.Value = Clamp(value, -1f, 1f); Changed(); }
        }

        public float GunUpOffset
        {
            get => Clamp(_gunUpOffset.Value, -0.5f, 0.5f);
            set { _gunUpOffset.Value = Clamp(value, -0.5f, 0.5f); Changed(); }
        }

        public float GunBackOffset
        {
            get => Clamp(_gunBackOffset.Value, -1f, 1f);
            set { _gunBackOffset.Value = Clamp(value, -1f, 1f); Changed(); }
        }

        public int GalleryVideoHeight
        {
            // Pixels between 180 and 720.
            get => Clamp(_galleryVideoHeight.Value, 180, 720);
            set { _galleryVideoHeight.Value = Clamp(value, 180, 720); Changed(); }
        }

        public int GalleryStreamFrameRate
        {
            // Frames per second between 0 and 10, with zero allowed.
            get => Clamp(_galleryStreamFrameRate.Value, 0, 10);
            set { _galleryStreamFrameRate.Value = Clamp(value, 0, 10); Changed(); }
        }

        public int GalleryStreamHeight
        {
            // Pixels between 72 and 288.
            get => Clamp(_galleryStreamHeight.Value, 72, 288);
            set { _galleryStreamHeight.Value = Clamp(value, 72, 288); Changed(); }
        }

        public bool GalleryDirectStreamEnabled
        {
            get => _galleryDirectStreamEnabled.Value;
            set { _galleryDirectStreamEnabled.Value = value; Changed(); }
        }

        public int GalleryStreamPort
        {
            // Zero is allowed and, per the entry's display name, means automatic; anything above
            // 65535 reads as 65535.
            get => Clamp(_galleryStreamPort.Value, 0, 65535);
            set { _galleryStreamPort.Value = Clamp(value, 0, 65535); Changed(); }
        }

        public string GalleryRouteProbeAddress
        {
            // Returned exactly as stored; unlike ChassisBarcode there is no blank-value fallback.
            get => _galleryRouteProbeAddress.Value;
            set { _galleryRouteProbeAddress.Value = value; Changed(); }
        }

        public int GalleryStreamQuality
        {
            // Kept between 15 and 85, a narrower range than PhotoQuality's 50 to 100.
            get => Clamp(_galleryStreamQuality.Value, 15, 85);
            set { _galleryStreamQuality.Value = Clamp(value, 15, 85); Changed(); }
        }

        public float OverShoulderDistance
        {
            // Metres between 0.6 and 4.
            get => Clamp(_overShoulderDistance.Value, 0.6f, 4f);
            set { _overShoulderDistance.Value = Clamp(value, 0.6f, 4f); Changed(); }
        }

        public float OverShoulderSide
        {
            // A signed offset from -2 to 2.
            get => Clamp(_overShoulderSide.Value, -2f, 2f);
            set { _overShoulderSide.Value = Clamp(value, -2f, 2f); Changed(); }
        }

        public float OverShoulderHeight
        {
            get => Clamp(_overShoulderHeight.Value, -0.5f, 1.5f);
            set { _overShoulderHeight.Value = Clamp(value, -0.5f, 1.5f); Changed(); }
        }

        public float TopDownHeight
        {
            // Metres between 1.5 and 12.
            get => Clamp(_topDownHeight.Value, 1.5f, 12f);
            set { _topDownHeight.Value = Clamp(value, 1.5f, 12f); Changed(); }
        }

        public float TopDownForwardOffset
        {
            get => Clamp(_topDownForwardOffset.Value, -4f, 4f);
            set { _topDownForwardOffset.Value = Clamp(value, -4f, 4f); Changed(); }
        }

        public float TopDownSideOffset
        {
            get => Clamp(_topDownSideOffset.Value, -4f, 4f);
            set { _topDownSideOffset.Value = Clamp(value, -4f, 4f); Changed(); }
        }

        public float RailLength
        {
            // Per the display name this is a half length, kept between 0.5 and 6 metres.
            get => Clamp(_railLength.Value, 0.5f, 6f);
            set { _railLength.Value = Clamp(value, 0.5f, 6f); Changed(); }
        }

        public float RailSpeed
        {
            // Metres per second between 0.1 and 3.
            get => Clamp(_railSpeed.Value, 0.1f, 3f);
            set { _railSpeed.Value = Clamp(value, 0.1f, 3f); Changed(); }
        }

        public float RailDistance
        {
            get => Clamp(_railDistance.Value, 0.8f, 6f);
            set { _railDistance.Value = Clamp(value, 0.8f, 6f); Changed(); }
        }

        public float HandheldDistance
        {
            get => Clamp(_handheldDistance.Value, 0.6f, 4f);
            set { _handheldDistance.Value = Clamp(value, 0.6f, 4f); Changed(); }
        }

        public float HandheldSide
        {
            get => Clamp(_handheldSide.Value, -2f, 2f);
            set { _handheldSide.Value = Clamp(value, -2f, 2f); Changed(); }
        }

        public float HandheldShake
        {
            get => Clamp(_handheldShake.Value, 0f, 3f);
            set { _handheldShake.Value = Clamp(value, 0f, 3f); Changed(); }
        }

        public float HeroRevealDuration
        {
            // Seconds between 1.5 and 30.
            get => Clamp(_heroRevealDuration.Value, 1.5f, 30f);
            set { _heroRevealDuration.Value = Clamp(value, 1.5f, 30f); Changed(); }
        }

        public float HeroWideDistance
        {
            get => Clamp(_heroWideDistance.Value, 1.5f, 10f);
            set { _heroWideDistance.Value = Clamp(value, 1.5f, 10f); Changed(); }
        }

        public float HeroWideHeight
        {
            get => Clamp(_heroWideHeight.Value, 0.5f, 8f);
            set { _heroWideHeight.Value = Clamp(value, 0.5f, 8f); Changed(); }
        }

        public float HeadCamForward
        {
            get => Clamp(_headCamForward.Value, -0.5f, 1.5f);
            set { _headCamForward.Value = Clamp(value, -0.5f, 1.5f); Changed(); }
        }

        public float HeadCamHeight
        {
            get => Clamp(_headCamHeight.Value, -0.5f, 1f);
            set { _headCamHeight.Value = Clamp(value, -0.5f, 1f); Changed(); }
        }

        public float HeadCamSide
        {
            get => Clamp(_headCamSide.Value, -1f, 1f);
            set { _headCamSide.Value = Clamp(value, -1f, 1f); Changed(); }
        }

        public float HeadCamStabilisation
        {
            // A fraction from 0 to 1.
            get => Clamp(_headCamStabilisation.Value, 0f, 1f);
            set { _headCamStabilisation.Value = Clamp(value, 0f, 1f); Changed(); }
        }

        public float HeadCamBob
        {
            get => Clamp(_headCamBob.Value, 0f, 3f);
            set { _headCamBob.Value = Clamp(value, 0f, 3f); Changed(); }
        }

        public float BodyCamDrop
        {
            get => Clamp(_bodyCamDrop.Value, 0f, 1.2f);
            set { _bodyCamDrop.Value = Clamp(value, 0f, 1.2f); Changed(); }
        }

        public float BodyCamForward
        {
            get => Clamp(_bodyCamForward.Value, -0.5f, 1.5f);
            set { _bodyCamForward.Value = Clamp(value, -0.5f, 1.5f); Changed(); }
        }

        public float BodyCamSide
        {
            get => Clamp(_bodyCamSide.Value, -1f, 1f);
            set { _bodyCamSide.Value = Clamp(value, -1f, 1f); Changed(); }
        }

        public float BodyCamPitch
        {
            // Degrees between -45 and 45, so the tilt can point down as well as up.
            get => Clamp(_bodyCamPitch.Value, -45f, 45f);
            set { _bodyCamPitch.Value = Clamp(value, -45f, 45f); Changed(); }
        }

        public float BodyCamYawLag
        {
            // Capped at 0.95, like the smoothing values.
            get => Clamp(_bodyCamYawLag.Value, 0f, 0.95f);
            set { _bodyCamYawLag.Value = Clamp(value, 0f, 0.95f); Changed(); }
        }

        public float BodyCamBob
        {
            get => Clamp(_bodyCamBob.Value, 0f, 3f);
            set { _bodyCamBob.Value = Clamp(value, 0f, 3f); Changed(); }
        }

        public float ShakeAmount
        {
            get => Clamp(_shakeAmount.Value, 0f, 3f);
            set { _shakeAmount.Value = Clamp(value, 0f, 3f); Changed(); }
        }

        public float ShakeFrequency
        {
            // Kept between 0.2 and 8, so the frequency never reaches zero.
            get => Clamp(_shakeFrequency.Value, 0.2f, 8f);
            set { _shakeFrequency.Value = Clamp(value, 0.2f, 8f); Changed(); }
        }

        public float ShakeRoll
        {
            get => Clamp(_shakeRoll.Value, 0f, 3f);
            set { _shakeRoll.Value = Clamp(value, 0f, 3f); Changed(); }
        }

        public float ShakeMotionBoost
        {
            get => Clamp(_shakeMotionBoost.Value, 0f, 3f);
            set { _shakeMotionBoost.Value = Clamp(value, 0f, 3f); Changed(); }
        }

        public bool ShakeLookAtPlayer
        {
            get => _shakeLookAtPlayer.Value;
            set { _shakeLookAtPlayer.Value = value; Changed(); }
        }

        public bool AutoDirector
        {
            get => _autoDirector.Value;
            set { _autoDirector.Value = value; Changed(); }
        }

        public float AutoDirectorShotSeconds
        {
            // Seconds between 2 and 60.
            get => Clamp(_autoDirectorShotSeconds.Value, 2f, 60f);
            set { _autoDirectorShotSeconds.Value = Clamp(value, 2f, 60f); Changed(); }
        }

        public DirectorStyle DirectorStyle
        {
            // Six allowed values, 0 to 5; outside numbers read as 0.
            get => (DirectorStyle)ClampEnum(_directorStyle.Value, 0, 5);
            set { _directorStyle.Value = (int)value; Changed(); }
        }

        public float ViralPresetIntensity
        {
            get => Clamp(_viralPresetIntensity.Value, 0f, 2f);
            set { _viralPresetIntensity.Value = Clamp(value, 0f, 2f); Changed(); }
        }

        public float ViralPresetSpeed
        {
            // A speed multiplier between 0.25 and 3.
            get => Clamp(_viralPresetSpeed.Value, 0.25f, 3f);
            set { _viralPresetSpeed.Value = Clamp(value, 0.25f, 3f); Changed(); }
        }

        public float ViralPresetDistance
        {
            get => Clamp(_viralPresetDistance.Value, 0.8f, 8f);
            set { _viralPresetDistance.Value = Clamp(value, 0.8f, 8f); Changed(); }
        }

        public int PhotoHeight
        {
            // Pixels between 360 and 1440.
            get => Clamp(_photoHeight.Value, 360, 1440);
            set { _photoHeight.Value = Clamp(value, 360, 1440); Changed(); }
        }

        public int PhotoQuality
        {
            // JPEG quality between 50 and 100.
            get => Clamp(_photoQuality.Value, 50, 100);
            set { _photoQuality.Value = Clamp(value, 50, 100); Changed(); }
        }

        public PhotoReadbackMode PhotoReadbackMode
        {
            // Five allowed values, 0 to 4.
            get => (PhotoReadbackMode)ClampEnum(_photoReadbackMode.Value, 0, 4);
            set { _photoReadbackMode.Value = (int)value; Changed(); }
        }

        public bool GalleryFavouritesOnly
        {
            get => _galleryFavouritesOnly.Value;
            set { _galleryFavouritesOnly.Value = value; Changed(); }
        }

        public bool PassThroughWhileAutomated
        {
            get => _passThroughWhileAutomated.Value;
            set { _passThroughWhileAutomated.Value = value; Changed(); }
        }

        public bool PlayerPassesThroughProps
        {
            get => _playerPassesThroughProps.Value;
            // Calls PlayerPassThrough.Invalidate before raising SettingsChanged, so the
            // invalidation has already happened when handlers run.
            set { _playerPassesThroughProps.Value = value; BonelabCinematicCamera.Camera.PlayerPassThrough.Invalidate(); Changed(); }
        }

        public PreviewResolution PreviewResolution
        {
            // Three allowed values, 0 to 2; PreviewPixelHeight turns the choice into a pixel
            // height.
            get => (PreviewResolution)ClampEnum(_previewResolution.Value, 0, 2);
            set { _previewResolution.Value = (int)value; Changed(); }
        }

        public PreviewRefreshRate PreviewRefreshRate
        {
            get => (PreviewRefreshRate)ClampEnum(_previewRefreshRate.Value, 0, 3);
            set { _previewRefreshRate.Value = (int)value; Changed(); }
        }

        public SideDisplaySide SideDisplaySide
        {
            // Two allowed values, 0 and 1.
            get => (SideDisplaySide)ClampEnum(_sideDisplaySide.Value, 0, 1);
            set { _sideDisplaySide.Value = (int)value; Changed(); }
        }

        public bool SideMirrored
        {
            get => _sideMirrored.Value;
            set { _sideMirrored.Value = value; Changed(); }
        }

        public float SideFieldOfView
        {
            // Degrees between 30 and 110, bounds separate from the recording FieldOfView's 20 to
            // 120.
            get => Clamp(_sideFieldOfView.Value, 30f, 110f);
            set { _sideFieldOfView.Value = Clamp(value, 30f, 110f); Changed(); }
        }

        public float SideBrightness
        {
            // A multiplier between 0.2 and 2.
            get => Clamp(_sideBrightness.Value, 0.2f, 2f);
            set { _sideBrightness.Value = Clamp(value, 0.2f, 2f); Changed(); }
        }

        public PreviewRefreshRate SideRefreshRate
        {
            // Shares the PreviewRefreshRate enum and the 0..3 range with the main preview, but
            // reads its own entry.
            get => (PreviewRefreshRate)ClampEnum(_sideRefreshRate.Value, 0, 3);
            set { _sideRefreshRate.Value = (int)value; Changed(); }
        }

        public ViewfinderOverlay Overlay
        {
            // Five allowed values, 0 to 4.
            get => (ViewfinderOverlay)ClampEnum(_overlay.Value, 0, 4);
            set { _overlay.Value = (int)value; Changed(); }
        }

        public RecordingIndicatorMode RecordingIndicator
        {
            // Four allowed values, 0 to 3.
            get => (RecordingIndicatorMode)ClampEnum(_recordingIndicator.Value, 0, 3);
            set { _recordingIndicator.Value = (int)value; Changed(); }
        }

        public float HudVerticalOffset
        {
            get => _hudVerticalOffset.Value;
            // Uses Unity's Mathf.Clamp to keep new values between -0.30 and 0.40 metres.
            set { _hudVerticalOffset.Value = Mathf.Clamp(value, -0.30f, 0.40f); Changed(); }
        }

        public bool AutoHideCameraBody
        {
            get => _autoHideCameraBody.Value;
            set { _autoHideCameraBody.Value = value; Changed(); }
        }

        /// <summary>
        /// Low gives 128 pixels and High gives 384; Standard, and any other value including an
        /// out-of-range cast, falls to 256.
        /// </summary>
        public static int PreviewPixelHeight(PreviewResolution resolution) => resolution switch
        {
            PreviewResolution.Low => 128,
            PreviewResolution.High => 384,
            _ => 256,
        };

        /// <summary>Minimum time between refreshes of the in-world preview.</summary>
        public static float RefreshInterval(PreviewRefreshRate rate) => rate switch
        {
            PreviewRefreshRate.Hz10 => 0.1f,
            PreviewRefreshRate.Hz30 => 1f / 30f,
            PreviewRefreshRate.Hz60 => 1f / 60f,
            _ => 1f / 15f,
        };

        public CameraPreset CurrentPreset
        {
            // Decoding is delegated to CameraPresets.FromStoredValue, and the setter stores the
            // raw enum number without a check.
            get => CameraPresets.FromStoredValue(_currentPreset.Value);
            set { _currentPreset.Value = (int)value; Changed(); }
        }

        public Core.CollisionAvoidance CollisionAvoidance
        {
            // Four allowed values, 0 to 3.
            get => (Core.CollisionAvoidance)ClampEnum(_collisionAvoidance.Value, 0, 3);
            set { _collisionAvoidance.Value = (int)value; Changed(); }
        }

        public Core.HeadTrackingMode HeadTrackingMode
        {
            // Two allowed values, 0 and 1.
            get => (Core.HeadTrackingMode)ClampEnum(_headTrackingMode.Value, 0, 1);
            set { _headTrackingMode.Value = (int)value; Changed(); }
        }

        public float HeadOffsetX
        {
            // Horizontal and forward offsets allow -3 to 3, while the vertical offset below allows
            // only -2 to 2.
            get => Clamp(_headOffsetX.Value, -3f, 3f);
            set { _headOffsetX.Value = Clamp(value, -3f, 3f); Changed(); }
        }

        public float HeadOffsetY
        {
            get => Clamp(_headOffsetY.Value, -2f, 2f);
            set { _headOffsetY.Value = Clamp(value, -2f, 2f); Changed(); }
        }

        public float HeadOffsetZ
        {
            get => Clamp(_headOffsetZ.Value, -3f, 3f);
            set { _headOffsetZ.Value = Clamp(value, -3f, 3f); Changed(); }
        }

        public float HeadMaxFollowSpeed
        {
            get => Clamp(_headMaxFollowSpeed.Value, 0.2f, 12f);
            set { _headMaxFollowSpeed.Value = Clamp(value, 0.2f, 12f); Changed(); }
        }

        public float HeadMaxRotationSpeed
        {
            // Degrees per second between 10 and 360.
            get => Clamp(_headMaxRotationSpeed.Value, 10f, 360f);
            set { _headMaxRotationSpeed.Value = Clamp(value, 10f, 360f); Changed(); }
        }

        public float OrbitRadius
        {
            get => Clamp(_orbitRadius.Value, 0.8f, 8f);
            set { _orbitRadius.Value = Clamp(value, 0.8f, 8f); Changed(); }
        }

        public float OrbitHeight
        {
            get => Clamp(_orbitHeight.Value, 0.2f, 5f);
            set { _orbitHeight.Value = Clamp(value, 0.2f, 5f); Changed(); }
        }

        public float OrbitSpeed
        {
            // Degrees per second between 1 and 90.
            get => Clamp(_orbitSpeed.Value, 1f, 90f);
            set { _orbitSpeed.Value = Clamp(value, 1f, 90f); Changed(); }
        }

        public Core.OrbitDirection OrbitDirection
        {
            get => (Core.OrbitDirection)ClampEnum(_orbitDirection.Value, 0, 1);
            set { _orbitDirection.Value = (int)value; Changed(); }
        }

        public float OrbitLookAtHeight
        {
            // Zero is allowed here, unlike the low-angle look-at height, whose minimum is 0.2.
            get => Clamp(_orbitLookAtHeight.Value, 0f, 2.5f);
            set { _orbitLookAtHeight.Value = Clamp(value, 0f, 2.5f); Changed(); }
        }

        public Core.FollowDirection FollowDirection
        {
            // Four allowed values, 0 to 3.
            get => (Core.FollowDirection)ClampEnum(_followDirection.Value, 0, 3);
            set { _followDirection.Value = (int)value; Changed(); }
        }

        public float FollowDistance
        {
            get => Clamp(_followDistance.Value, 0.6f, 8f);
            set { _followDistance.Value = Clamp(value, 0.6f, 8f); Changed(); }
        }

        public float FollowHeight
        {
            get => Clamp(_followHeight.Value, 0.2f, 5f);
            set { _followHeight.Value = Clamp(value, 0.2f, 5f); Changed(); }
        }

        public float LookAheadDistance
        {
            get => Clamp(_lookAheadDistance.Value, 0f, 3f);
            set { _lookAheadDistance.Value = Clamp(value, 0f, 3f); Changed(); }
        }

        /// <summary>
        /// Positional damping, kept between 0.02 and 0.98.
        /// </summary>
        public float PositionDamping
        {
            // Kept between 0.02 and 0.98, so damping can never reach 0 or 1.
            get => Clamp(_positionDamping.Value, 0.02f, 0.98f);
            set { _positionDamping.Value = Clamp(value, 0.02f, 0.98f); Changed(); }
        }

        public float RotationDamping
        {
            get => Clamp(_rotationDamping.Value, 0.02f, 0.98f);
            set { _rotationDamping.Value = Clamp(value, 0.02f, 0.98f); Changed(); }
        }

        public FreezeButton FreezeButton
        {
            // Two allowed values, 0 and 1.
            get => (FreezeButton)ClampEnum(_freezeButton.Value, 0, 1);
            set { _freezeButton.Value = (int)value; Changed(); }
        }

        public float InputCooldown
        {
            // Seconds between 0.1 and 2.
            get => Clamp(_inputCooldown.Value, 0.1f, 2f);
            set { _inputCooldown.Value = Clamp(value, 0.1f, 2f); Changed(); }
        }

        public bool ShowDebugInfo
        {
            get => _showDebugInfo.Value;
            // Updates the logger's verbose switch at once, so debug logging follows the toggle
            // without waiting for a reload.
            set { _showDebugInfo.Value = value; ModLog.VerboseEnabled = value; Changed(); }
        }

        public bool AdaptivePerformance
        {
            get => _adaptivePerformance.Value;
            set { _adaptivePerformance.Value = value; Changed(); }
        }

        public bool PreciseTimer
        {
            get => _preciseTimer.Value;
            set { _preciseTimer.Value = value; Changed(); }
        }

        public bool GalleryPrivacy
        {
            get => _galleryPrivacy.Value;
            set { _galleryPrivacy.Value = value; Changed(); }
        }

        public bool LockCameraToOwner
        {
            get => _lockCameraToOwner.Value;
            set { _lockCameraToOwner.Value = value; Changed(); }
        }

        public bool LockGalleryToOwner
        {
            get => _lockGalleryToOwner.Value;
            set { _lockGalleryToOwner.Value = value; Changed(); }
        }

        // ----------------------------------------------------------------------
        // Microphone / Game Audio / Both
        // ----------------------------------------------------------------------

        /// <summary>True when the audio mode captures the microphone.</summary>
        public bool RequiresMicrophone => AudioMode is Core.AudioMode.Microphone or Core.AudioMode.GameAudioAndMicrophone;

        /// <summary>True when the audio mode captures the game's audio mix.</summary>
        public bool RequiresGameAudio => AudioMode is Core.AudioMode.GameAudio or Core.AudioMode.GameAudioAndMicrophone;

        /// <summary>True when any audio is captured at all.</summary>
        public bool HasAnyAudio => AudioMode != Core.AudioMode.None;

        /// <summary>
        /// Saturating clamp: values below min become min and values above max become max, so
        /// Clamp(9, 1, 6) is 6.
        /// </summary>
        static int Clamp(int v, int min, int max)
        {
            return v < min ? min : (v > max ? max : v);
        }

        static float Clamp(float v, float min, float max)
        {
            // The float version has the same order of checks; a NaN value fails both comparisons
            // and is returned unchanged.
            return v < min ? min : (v > max ? max : v);
        }

        /// <summary>
        /// Unlike Clamp, an out-of-range value falls back to min, not to the nearest bound:
        /// ClampEnum(7, 0, 3) is 0, whereas Clamp(7, 0, 3) is 3.
        /// </summary>
        static int ClampEnum(int v, int min, int max)
        {
            return v < min || v > max ? min : v;
        }

        // Entries restored by ResetCameraAndPresets.
        static readonly string[] CameraAndPresetEntries =
        {
            "ModelScale", "GrabMode",
            "CameraMass", "PositionSmoothing", "RotationSmoothing", "PassThroughWhileAutomated",
            "PlayerPassesThroughProps", "AutoHideCameraBody",
            "ThrowStrength", "LinearDamping", "AngularDamping", "ContinuousCollision",
            "SpawnDistance", "SpawnHeightOffset",
            "CurrentPreset", "CollisionAvoidance", "HeadTrackingMode",
            "HeadOffsetX", "HeadOffsetY", "HeadOffsetZ", "HeadMaxFollowSpeed", "HeadMaxRotationSpeed",
            "OrbitRadius", "OrbitHeight", "OrbitSpeed", "OrbitDirection", "OrbitLookAtHeight",
            "CraneRiseSpeed", "CraneMaxHeight", "CraneDistance",
            "LowAngleDistance", "LowAngleHeight", "LowAngleLookAtHeight",
            "GunSideOffset", "GunUpOffset", "GunBackOffset",
            "OverShoulderDistance", "OverShoulderSide", "OverShoulderHeight",
            "TopDownHeight", "TopDownForwardOffset", "TopDownSideOffset",
            "RailLength", "RailSpeed", "RailDistance", "HandheldDistance", "HandheldSide", "HandheldShake",
            "HeroRevealDuration", "HeroWideDistance", "HeroWideHeight",
            "HeadCamForward", "HeadCamHeight", "HeadCamSide", "HeadCamStabilisation", "HeadCamBob",
            "BodyCamDrop", "BodyCamForward", "BodyCamSide", "BodyCamPitch", "BodyCamYawLag", "BodyCamBob",
            "ShakeAmount", "ShakeFrequency", "ShakeRoll", "ShakeMotionBoost", "ShakeLookAtPlayer",
            "ViralPresetIntensity", "ViralPresetSpeed", "ViralPresetDistance",
            "FollowDirection", "FollowDistance", "FollowHeight", "LookAheadDistance",
            "PositionDamping", "RotationDamping",
        };
    }
}
