/*
 * Builds and keeps up the Cinematic Camera category in BoneMenu. Build creates one root page with
 * Record, Video Gallery, Camera & Media, Presets and Options subpages, and almost every settings
 * row writes one ModSettings value and saves it at once. Action rows call into the camera spawner,
 * registry, recording coordinator, recovery service or video gallery, then usually call Refresh,
 * which rewrites the labels and colours of the stored status rows from live state. The recovery
 * page is emptied and refilled from a fresh scan after every recovery action. AuditPoolLimits
 * walks the whole page tree and logs any page holding more than eight controls of one kind.
 * Refresh does nothing until Build has finished, and Dispose removes the category and puts the
 * builder back in the unbuilt state.
 */
#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using BonelabCinematicCamera.Camera;
using BonelabCinematicCamera.Core;
using BonelabCinematicCamera.Gallery;
using BonelabCinematicCamera.Recording;
using BonelabCinematicCamera.Recording.Recovery;
using BoneLib.BoneMenu;
using BoneLib.Notifications;
using UnityEngine;

namespace BonelabCinematicCamera.Menu
{
    /// <summary>
    /// Owns the Cinematic Camera menu category.
    /// </summary>
    public sealed class BoneMenuBuilder : IDisposable
    {
        /// <summary>
        /// The four colours carry meaning across the menu. Accent marks the category and its
        /// top-level pages, and Action marks rows that do something. Danger marks stopping,
        /// removing or resetting rows and the error state. Neutral marks settings and read-only
        /// status rows. Refresh swaps some rows between these to show state; for example, the
        /// record row turns Danger while a take is running.
        /// </summary>
        private static readonly Color Accent = new Color(0.38f, 0.78f, 1f);
        private static readonly Color Action = new Color(0.55f, 0.9f, 0.6f);
        private static readonly Color Danger = new Color(0.95f, 0.45f, 0.4f);
        private static readonly Color Neutral = new Color(0.85f, 0.85f, 0.9f);

        /// <summary>
        /// Collaborators passed to the constructor; every menu callback reads or drives these
        /// objects directly, so the rows act on live state rather than on copies taken at build
        /// time.
        /// </summary>
        private readonly ModSettings _settings;
        private readonly CameraSpawner _spawner;
        private readonly CameraRegistry _registry;
        private readonly RecordingCoordinator _recorder;
        private readonly RecoveryService _recovery;
        private readonly VideoGalleryManager _gallery;
        /// <summary>
        /// Produces the diagnostics text on demand; only the "Print Diagnostics to Log" row calls
        /// it, and its result is written to the log, not shown on screen.
        /// </summary>
        private readonly Func<string> _diagnostics;

        /// <summary>
        /// The category page, set as the first step of Build and cleared by Dispose;
        /// AuditPoolLimits starts its walk from here.
        /// </summary>
        private Page? _root;
        /// <summary>
        /// Held so RebuildRecoveryPage can empty and refill this same page after each scan instead
        /// of adding new pages under Options.
        /// </summary>
        private Page? _recoveryPage;

        /// <summary>
        /// Rows whose label or colour changes at run time. Each is stored when its page is built so
        /// Refresh and RefreshStorage can rewrite it later. Each stays null until its page exists,
        /// which is why every use in Refresh is null-checked.
        /// </summary>
        private FunctionElement? _statusElement;
        private FunctionElement? _recordElement;
        private FunctionElement? _storageElement;
        private FunctionElement? _autoVideoElement;
        private FunctionElement? _bindingElement;
        private FunctionElement? _galleryStatusElement;
        private FunctionElement? _galleryPlayElement;
        private FunctionElement? _multiplayerElement;

        /// <summary>The app's binding summary text, for example "Trigger: record | A/X: freeze".</summary>
        public string BindingSummaryText { get; set; } = "Trigger: record | A/X: freeze | B/Y: preset";
        /// <summary>
        /// Gates Refresh. It becomes true only after every page has been built and audited, and
        /// goes back to false when Build throws or Dispose runs.
        /// </summary>
        public bool IsBuilt { get; private set; }
        /// <summary>
        /// Lets Dispose run its teardown only once, however often it is called.
        /// </summary>
        private bool _disposed;

        /// <summary>
        /// Optional photo callback that returns a message for the user. When it is null, the Take
        /// Photo row reports "Photo capture is unavailable." rather than calling it.
        /// </summary>
        public Func<string>? TakePhoto { get; set; }

        /// <summary>
        /// Only stores the dependencies; nothing appears in BoneMenu until Build is called.
        /// </summary>
        public BoneMenuBuilder(ModSettings settings, CameraSpawner spawner, CameraRegistry registry,
                               RecordingCoordinator recorder, RecoveryService recovery,
                               VideoGalleryManager gallery, Func<string> diagnostics)
        {
            _settings = settings;
            _spawner = spawner;
            _registry = registry;
            _recorder = recorder;
            _recovery = recovery;
            _gallery = gallery;
            _diagnostics = diagnostics;
        }

        /// <summary>
        /// A second call while built returns at once, so Build cannot add a duplicate category. The
        /// pages are created under one root in a fixed order, and the pool audit then runs over the
        /// finished tree. If any step throws, the error is logged and IsBuilt stays false, so later
        /// Refresh calls keep doing nothing.
        /// </summary>
        public void Build()
        {
            if (IsBuilt)
                return;
            try
            {
                // The root must exist before the page builders run, because each one hangs its
                // page off it and the recovery rebuild inside BuildOptionsPage audits from it.
                _root = Page.Root.CreatePage("Cinematic Camera", Accent, 0, true);
                BuildRootActions(_root);
                BuildRecordPage(_root);
                BuildGalleryPage(_root);
                BuildCameraMediaPage(_root);
                BuildPresetsPage(_root);
                BuildOptionsPage(_root);
                AuditPoolLimits();
                // IsBuilt is set before the first Refresh because Refresh returns immediately
                // while it is false; this call produces the first real labels for the status,
                // record, headset and gallery rows.
                IsBuilt = true;
                Refresh();
                ModLog.Info("BoneMenu category created.");
            }
            catch (Exception ex)
            {
                ModLog.Error("Failed to build the BoneMenu category.", ex);
                IsBuilt = false;
            }
        }

        // ---------------- Pages ----------------

        private void BuildRootActions(Page page)
        {
            // The status row has no action beyond Refresh. Tapping it recomputes the status text,
            // the camera count and the row colour from the recorder and registry.
            _statusElement = page.CreateFunction("Status: starting", Neutral, () =>
            {
                Refresh();
            });
            // ToggleRecording needs an active camera. Refresh switches this row between "Start
            // Recording" in Action colour and "Stop and Save (...)" in Danger colour.
            _recordElement = page.CreateFunction("Start Recording", Action, ToggleRecording);
            page.CreateFunction("Spawn Camera", Action, () => Spawn(SpawnPlacement.InFront));
        }

        /// <summary>
        /// Trims a barcode down to its last segment, for display, e.g.
        /// "SLZ.BONELAB.Content.Gun.Pistol_9mm_BERETTA_M9BB" -> "Pistol_9mm_BERETTA_M9BB".
        /// </summary>
        private static string ShortBarcode(string barcode)
        {
            // A null or empty barcode is shown as "default" rather than failing on the string
            // calls below.
            if (string.IsNullOrEmpty(barcode))
                return "default";
            var dot = barcode.LastIndexOf('.');
            // A dot is used only if one exists and is not the last character. "Props." therefore
            // skips this branch and, at six characters, comes back unchanged from the length check
            // below.
            if (dot >= 0 && dot < barcode.Length - 1)
                return barcode.Substring(dot + 1);
            // With no usable dot the name is cut to its first 12 characters, so
            // "CameraBodyPrefabLong" becomes "CameraBodyPr"; names of 12 characters or fewer pass
            // through whole.
            return barcode.Length > 12 ? barcode.Substring(0, 12) : barcode;
        }

        private Page BuildRecordPage(Page parent)
        {
            // Holds the controls for running a take and the settings that shape one: countdown,
            // audio, clip length, the auto director and multi-cam.
            var page = parent.CreatePage("Record", Accent, 0, true);

            // The emergency stop passes only a reason string, not a camera. Refresh then updates
            // the record and status rows to the coordinator's new state.
            page.CreateFunction("Emergency Stop and Save", Danger, () =>
            {
                _recorder.EmergencyStop("Emergency stop from the menu");
                Refresh();
            });
            // This row's text is written from outside through RefreshStorage. Tapping it runs
            // Refresh, which never touches the storage label, so the text changes only when
            // RefreshStorage is called again.
            _storageElement = page.CreateFunction("Storage: checking", Neutral, () => Refresh());
            page.CreateFunction("Take Photo", Action, () =>
            {
                // TakePhoto is null-checked before it is invoked, and whatever message it returns
                // goes to Notify, which ignores an empty one.
                Notify(TakePhoto != null ? TakePhoto() : "Photo capture is unavailable.");
                Refresh();
            });

            // The enum row is seeded with the current setting and hands that enum type back boxed.
            // The cast unboxes it, and every enum row below uses the same pattern.
            page.CreateEnum("Countdown Timer", Neutral, _settings.Countdown, value =>
            {
                // Like every settings row in this class, the callback saves right after assigning,
                // so each change is stored at once rather than batched.
                _settings.Countdown = (CountdownLength)value;
                _settings.Save();
            });

            page.CreateEnum("Audio Mode", Neutral, _settings.AudioMode, value =>
            {
                // While the recorder is busy, the change is refused with a notification and
                // returns before assigning, so the stored audio mode stays as it was for the
                // running take.
                if (_recorder.IsBusy) { Notify("Audio mode cannot change while recording."); return; }
                _settings.AudioMode = (AudioMode)value;
                _settings.Save();
            });

            page.CreateEnum("Maximum Clip Duration", Neutral, _settings.ClipLimit, value =>
            {
                _settings.ClipLimit = (ClipDurationLimit)value;
                _settings.Save();
            });

            // Float rows take a start value, a step, a minimum and a maximum; gain moves in 0.1
            // steps from 0.1 to 4, so 1.0 is ten steps above the floor.
            page.CreateFloat("Microphone Gain", Neutral, _settings.MicrophoneGain, 0.1f, 0.1f, 4f, v =>
            {
                _settings.MicrophoneGain = v;
                _settings.Save();
            });

            // The toggle notifies in both directions, so the user always gets confirmation of the
            // state just chosen.
            page.CreateBool("Auto Director (Cut Angles While Recording)", Neutral, _settings.AutoDirector, value =>
            {
                _settings.AutoDirector = value;
                _settings.Save();
                Notify(value
                    ? "Auto Director on: the camera will cut between angles while recording."
                    : "Auto Director off.");
            });

            // Shot length moves in 0.5 second steps between 2 and 60 seconds.
            page.CreateFloat("Auto Director Shot Length", Neutral, _settings.AutoDirectorShotSeconds, 0.5f, 2f, 60f, v =>
            {
                _settings.AutoDirectorShotSeconds = v;
                _settings.Save();
            });

            page.CreateEnum("Smart Director Style", Neutral, _settings.DirectorStyle, value =>
            {
                _settings.DirectorStyle = (DirectorStyle)value;
                _settings.Save();
                // The message is built from the stored value after the cast, so it names the enum
                // member now in force.
                Notify("Director style: " + _settings.DirectorStyle.ToString());
            });

            page.CreateBool("Allow Preset Change While Recording", Neutral, _settings.AllowPresetChangeWhileRecording, value =>
            {
                _settings.AllowPresetChangeWhileRecording = value;
                _settings.Save();
            });

            page.CreateBool("Multi-Cam: Record Every Camera At Once", Neutral, _settings.MultiCamRecording, value =>
            {
                // Like audio mode, multi-cam settings are refused while the recorder is busy and
                // nothing is saved.
                if (_recorder.IsBusy) { Notify("Multi-cam cannot change while recording."); return; }
                _settings.MultiCamRecording = value;
                _settings.Save();
                Notify(value
                    ? "Multi-cam on: starting a take records every camera, each to its own clip. "
                      + "Extra cameras join a second or so after the take starts."
                    : "Multi-cam off: only the camera you record on records.");
            });

            page.CreateEnum("Multi-Cam Quality", Neutral, _settings.MultiCamQuality, value =>
            {
                if (_recorder.IsBusy) { Notify("Multi-cam cannot change while recording."); return; }
                _settings.MultiCamQuality = (MultiCamQuality)value;
                _settings.Save();
                // The message is picked from the stored value. Safe and Balanced each name their
                // cap, and any other value falls into the default branch, which describes full
                // settings and skipped cameras.
                switch (_settings.MultiCamQuality)
                {
                    case MultiCamQuality.Safe:
                        Notify("Every camera of a multi-cam take records at up to 720p 30 fps.");
                        break;
                    case MultiCamQuality.Balanced:
                        Notify("Every camera of a multi-cam take records at up to 1080p 30 fps.");
                        break;
                    default:
                        Notify("Every camera records at the full video settings. Heavy: expect dropped "
                             + "frames, and extra cameras are skipped if the main one is overloaded.");
                        break;
                }
            });

            // An int row with step 1 between 2 and 4, so the stored limit can only be 2, 3 or 4.
            page.CreateInt("Multi-Cam Camera Limit", Neutral, _settings.MultiCamLimit, 1, 2, 4, value =>
            {
                if (_recorder.IsBusy) { Notify("Multi-cam cannot change while recording."); return; }
                _settings.MultiCamLimit = value;
                _settings.Save();
            });

            // This toggle is not locked while recording, unlike the multi-cam rows above it.
            page.CreateBool("Hide Cameras In Footage", Neutral, _settings.HideCamerasInFootage, value =>
            {
                _settings.HideCamerasInFootage = value;
                _settings.Save();
                Notify(value
                    ? "Cameras stay out of every recording and photo; you still see them."
                    : "Cameras can appear in each other's footage.");
            });

            return page;
        }

        private Page BuildCameraMediaPage(Page parent)
        {
            // Holds video format, the baked look, photo output and viewfinder effects, plus
            // Displays and Advanced subpages.
            var page = parent.CreatePage("Camera & Media", Accent, 0, true);

            // Refresh fills this label from the headset profile and the effective video settings;
            // "Detecting headset" shows only until the first Refresh.
            _autoVideoElement = page.CreateFunction("Detecting headset", Neutral, () => Refresh());

            // Every video-format row refuses changes while recording and calls Refresh after a
            // change, because the headset row's size, frame rate and auto/manual word come from
            // these settings.
            page.CreateEnum("Quality Preset", Neutral, _settings.QualityPreset, value =>
            {
                if (_recorder.IsBusy) { Notify("Video settings are locked while recording."); return; }
                _settings.QualityPreset = (QualityPreset)value;
                _settings.Save();
                Refresh();
            });

            page.CreateEnum("Resolution", Neutral, _settings.Resolution, value =>
            {
                if (_recorder.IsBusy) { Notify("Video settings are locked while recording."); return; }
                _settings.Resolution = (VideoResolution)value;
                _settings.Save();
                Refresh();
            });

            page.CreateEnum("Aspect Ratio", Neutral, _settings.AspectRatio, value =>
            {
                if (_recorder.IsBusy) { Notify("Video settings are locked while recording."); return; }
                _settings.AspectRatio = (VideoAspectRatio)value;
                _settings.Save();
                Refresh();
            });

            page.CreateEnum("Frame Rate", Neutral, _settings.FrameRate, value =>
            {
                if (_recorder.IsBusy) { Notify("Video settings are locked while recording."); return; }
                _settings.FrameRate = (VideoFrameRate)value;
                _settings.Save();
                Refresh();
            });

            // Bitrate moves in 0.5 Mbps steps from 0 to 40, and 0 is labelled as automatic.
            page.CreateFloat("Bitrate Mbps (0 = auto)", Neutral, _settings.BitrateMbps, 0.5f, 0f, 40f, value =>
            {
                if (_recorder.IsBusy) { Notify("Video settings are locked while recording."); return; }
                _settings.BitrateMbps = value;
                _settings.Save();
                Refresh();
            });

            // Field of view is not locked while recording and does not trigger Refresh.
            page.CreateFloat("Field of View", Neutral, _settings.FieldOfView, 1f, 20f, 120f, value =>
            {
                _settings.FieldOfView = value;
                _settings.Save();
            });

            page.CreateEnum("Baked Visual Look", Neutral, _settings.BakedVisualLook, value =>
            {
                // The look and its intensity share their own lock message rather than the
                // video-settings one.
                if (_recorder.IsBusy) { Notify("Visual look is locked while recording."); return; }
                _settings.BakedVisualLook = (BakedVisualLook)value;
                _settings.Save();
                // None gives the clean-export message. Any other look warns that it is baked in
                // and records at 60 fps, which matches the "[look locked 60]" note Refresh adds to
                // the headset row.
                Notify(_settings.BakedVisualLook == BakedVisualLook.None
                    ? "Clean export selected."
                    : "This look is permanently baked into the export and records at 60 fps.");
            });

            page.CreateFloat("Look Intensity", Neutral, _settings.BakedLookIntensity, 0.1f, 0f, 2f, value =>
            {
                if (_recorder.IsBusy) { Notify("Visual look is locked while recording."); return; }
                _settings.BakedLookIntensity = value;
                _settings.Save();
            });

            page.CreateBool("Show Look On Viewfinder", Neutral, _settings.PreviewLookOnViewfinder, value =>
            {
                _settings.PreviewLookOnViewfinder = value;
                _settings.Save();
            });

            page.CreateFloat("Fisheye Strength (0 = Off, 2 = Max)", Neutral, _settings.FisheyeStrength, 0.1f, 0f, 2f, value =>
            {
                _settings.FisheyeStrength = value;
                _settings.Save();
                // Only values above 0.01 count as on for the message, so 0 reports "Fisheye off."
                // and the first step, 0.1, reports on.
                Notify(value > 0.01f
                    ? "Fisheye on. The viewfinder shows exactly what will be recorded."
                    : "Fisheye off.");
            });

            // Photo height moves in 60 px steps from 360 to 1440, which gives 19 possible heights.
            page.CreateInt("Photo Height (px)", Neutral, _settings.PhotoHeight, 60, 360, 1440, value =>
            {
                _settings.PhotoHeight = value;
                _settings.Save();
            });

            // Photo quality moves in steps of 2 from 50 to 100.
            page.CreateInt("Photo Quality", Neutral, _settings.PhotoQuality, 2, 50, 100, value =>
            {
                _settings.PhotoQuality = value;
                _settings.Save();
            });

            page.CreateEnum("Photo Readback Mode", Neutral, _settings.PhotoReadbackMode, value =>
            {
                _settings.PhotoReadbackMode = (PhotoReadbackMode)value;
                _settings.Save();
                // Auto has its own wording; any other mode is named by interpolating the enum
                // value.
                Notify(_settings.PhotoReadbackMode == PhotoReadbackMode.Auto
                    ? "Photos read back like recordings do."
                    : $"Photo readback forced to {_settings.PhotoReadbackMode}.");
            });

            // Both subpages are built under Camera & Media before it returns, so they already
            // exist when Build runs the pool audit.
            BuildDisplaysPage(page.CreatePage("Displays", Accent, 0, true));
            BuildAdvancedPage(page.CreatePage("Advanced", Neutral, 0, true));

            return page;
        }

        /// <summary>
        /// Each preview, monitor and overlay control saves immediately; none of them is locked
        /// while recording or calls Refresh.
        /// </summary>
        private Page BuildDisplaysPage(Page page)
        {
            page.CreateBool("Rear Preview", Neutral, _settings.RearPreviewEnabled, value =>
            {
                _settings.RearPreviewEnabled = value;
                _settings.Save();
            });
            page.CreateBool("Front Monitor", Neutral, _settings.SideDisplayEnabled, value =>
            {
                _settings.SideDisplayEnabled = value;
                _settings.Save();
            });
            page.CreateEnum("Preview Resolution", Neutral, _settings.PreviewResolution, value =>
            {
                _settings.PreviewResolution = (PreviewResolution)value;
                _settings.Save();
            });
            page.CreateEnum("Preview Refresh Rate", Neutral, _settings.PreviewRefreshRate, value =>
            {
                _settings.PreviewRefreshRate = (PreviewRefreshRate)value;
                _settings.Save();
            });
            page.CreateBool("Front Monitor Mirrored", Neutral, _settings.SideMirrored, value =>
            {
                _settings.SideMirrored = value;
                _settings.Save();
            });
            // Front monitor brightness moves in 0.05 steps between 0.2 and 2.
            page.CreateFloat("Front Monitor Brightness", Neutral, _settings.SideBrightness, 0.05f, 0.2f, 2f, value =>
            {
                _settings.SideBrightness = value;
                _settings.Save();
            });
            page.CreateEnum("Viewfinder Overlay", Neutral, _settings.Overlay, value =>
            {
                _settings.Overlay = (ViewfinderOverlay)value;
                _settings.Save();
            });
            page.CreateEnum("Recording Indicator", Neutral, _settings.RecordingIndicator, value =>
            {
                _settings.RecordingIndicator = (RecordingIndicatorMode)value;
                _settings.Save();
            });
            page.CreateBool("Adaptive Performance", Neutral, _settings.AdaptivePerformance, value =>
            {
                _settings.AdaptivePerformance = value;
                _settings.Save();
            });
            return page;
        }

        /// <summary>
        /// Spawning is built first as its own subpage, then the physics, input and ownership
        /// settings on this page.
        /// </summary>
        private Page BuildAdvancedPage(Page page)
        {
            BuildSpawningPage(page.CreatePage("Spawning", Neutral, 0, true));

            // An int from 1 to 6. Refresh is called so the "Cameras: n/max" part of the status row
            // shows the new maximum at once.
            page.CreateInt("Maximum Cameras", Neutral, _settings.MaxCameras, 1, 1, 6, value =>
            {
                _settings.MaxCameras = value;
                _settings.Save();
                Refresh();
            });
            page.CreateFloat("Camera Weight", Neutral, _settings.CameraMass, 0.1f, 0.2f, 6f, value =>
            {
                _settings.CameraMass = value;
                _settings.Save();
            });
            // Both smoothing values stop at 0.95 and start at 0, in steps of 0.05.
            page.CreateFloat("Position Smoothing", Neutral, _settings.PositionSmoothing, 0.05f, 0f, 0.95f, value =>
            {
                _settings.PositionSmoothing = value;
                _settings.Save();
            });
            page.CreateFloat("Rotation Smoothing", Neutral, _settings.RotationSmoothing, 0.05f, 0f, 0.95f, value =>
            {
                _settings.RotationSmoothing = value;
                _settings.Save();
            });
            page.CreateFloat("Throw Strength", Neutral, _settings.ThrowStrength, 0.05f, 0f, 2f, value =>
            {
                _settings.ThrowStrength = value;
                _settings.Save();
            });
            page.CreateFloat("Linear Damping", Neutral, _settings.LinearDamping, 0.05f, 0f, 4f, value =>
            {
                _settings.LinearDamping = value;
                _settings.Save();
            });
            page.CreateFloat("Angular Damping", Neutral, _settings.AngularDamping, 0.1f, 0f, 8f, value =>
            {
                _settings.AngularDamping = value;
                _settings.Save();
            });
            page.CreateBool("Pass Through World When Automated", Neutral, _settings.PassThroughWhileAutomated, value =>
            {
                _settings.PassThroughWhileAutomated = value;
                _settings.Save();
                Notify(value
                    ? "Preset-driven cameras no longer collide with the world."
                    : "Preset-driven cameras collide, and will shove what they hit.");
            });
            page.CreateBool("Walk Through Props", Neutral, _settings.PlayerPassesThroughProps, value =>
            {
                _settings.PlayerPassesThroughProps = value;
                _settings.Save();
                Notify(value
                    ? "You now walk through cameras and the gallery. They still have weight, fall and collide with the world."
                    : "Cameras and the gallery block you again.");
            });
            page.CreateBool("Auto-Hide Camera Body", Neutral, _settings.AutoHideCameraBody, value =>
            {
                _settings.AutoHideCameraBody = value;
                _settings.Save();
                // Existing cameras get the new value at once through ApplySettings, and null
                // entries in the registry are skipped.
                foreach (var camera in _registry.Cameras)
                    camera?.ApplySettings();
                Notify(value
                    ? "Mounted camera bodies hide locally; their tally light and locator tag stay visible."
                    : "Camera bodies remain visible in every preset.");
            });
            page.CreateBool("Continuous Collision", Neutral, _settings.ContinuousCollision, value =>
            {
                _settings.ContinuousCollision = value;
                _settings.Save();
            });
            page.CreateEnum("Collision Avoidance", Neutral, _settings.CollisionAvoidance, value =>
            {
                _settings.CollisionAvoidance = (CollisionAvoidance)value;
                _settings.Save();
            });
            page.CreateEnum("Freeze Button", Neutral, _settings.FreezeButton, value =>
            {
                _settings.FreezeButton = (FreezeButton)value;
                _settings.Save();
                // Refresh rewrites the Controls row from BindingSummaryText; this row does not
                // change that text itself.
                Refresh();
            });
            page.CreateFloat("Input Cooldown", Neutral, _settings.InputCooldown, 0.05f, 0.1f, 2f, value =>
            {
                _settings.InputCooldown = value;
                _settings.Save();
            });
            page.CreateEnum("Grab Mode", Neutral, _settings.GrabMode, value =>
            {
                _settings.GrabMode = (GrabMode)value;
                _settings.Save();
                // Barcode mode gets the prop message, and every other grab mode gets the
                // built-from-scratch message.
                Notify(_settings.GrabMode == GrabMode.Barcode
                    ? "Using a BONELAB prop as the camera body."
                    : "Building the camera body from scratch.");
            });
            page.CreateBool("Lock Camera to Owner", Neutral, _settings.LockCameraToOwner, value =>
            {
                _settings.LockCameraToOwner = value;
                _settings.Save();
                Notify(value
                    ? "Camera locked: remote players cannot grab, touch, or command it."
                    : "Camera unlocked: other players can interact with it.");
                Refresh();
            });

            // The label is computed once, at build time, through ShortBarcode. Tapping shows the
            // full barcode stored now, which may differ from the label if the setting changed
            // after the page was built.
            page.CreateFunction("Chassis: " + ShortBarcode(_settings.ChassisBarcode), Neutral, () =>
            {
                Notify("Chassis barcode: " + _settings.ChassisBarcode);
            });
            return page;
        }

        private Page BuildSpawningPage(Page page)
        {
            // Each spawn row passes its placement to the spawner and shows the message it returns.
            page.CreateFunction("Spawn in Right Hand", Action, () => Spawn(SpawnPlacement.RightHand));
            page.CreateFunction("Spawn in Left Hand", Action, () => Spawn(SpawnPlacement.LeftHand));

            page.CreateFloat("Spawn Distance", Neutral, _settings.SpawnDistance, 0.05f, 0.25f, 1.5f, value =>
            {
                _settings.SpawnDistance = value;
                _settings.Save();
            });

            page.CreateFloat("Spawn Height Offset", Neutral, _settings.SpawnHeightOffset, 0.05f, -0.6f, 0.4f, value =>
            {
                _settings.SpawnHeightOffset = value;
                _settings.Save();
            });

            // Model scale moves in 0.001 steps between 0.008 and 0.045, giving 38 settings.
            page.CreateFloat("Model Scale", Neutral, _settings.ModelScale, 0.001f, 0.008f, 0.045f, value =>
            {
                _settings.ModelScale = value;
                _settings.Save();
            });
            return page;
        }
        private Page BuildGalleryPage(Page parent)
        {
            // Every board action on this page and its Favourites subpage goes through
            // GalleryAction, so they share the same fallback, error handling and Refresh.
            var page = parent.CreatePage("Video Gallery", Accent, 0, true);

            // Refresh sets this row's text from the gallery's Status and colours it Action while a
            // video plays.
            _galleryStatusElement = page.CreateFunction("Gallery: not spawned", Neutral, () => Refresh());

            page.CreateFunction("Spawn Video Gallery", Action, () =>
                GalleryAction(() => _gallery.Spawn()));
            // Refresh retitles this row "Pause Gallery Video" in Danger colour while playing, and
            // "Play Selected Video" otherwise.
            _galleryPlayElement = page.CreateFunction("Play / Pause Video", Action, () =>
                GalleryAction(() => _gallery.TogglePlayback()));
            page.CreateFunction("Freeze / Unfreeze Board", Action, () =>
                GalleryAction(() => _gallery.ToggleFreeze()));
            page.CreateFunction("Previous Video", Neutral, () =>
                GalleryAction(() => _gallery.Previous()));
            page.CreateFunction("Next Video", Neutral, () =>
                GalleryAction(() => _gallery.Next()));
            page.CreateFunction("Remove Video Gallery", Danger, () =>
                GalleryAction(() => _gallery.Remove()));

            page.CreateInt("Playback Size (px tall)", Neutral, _settings.GalleryVideoHeight, 90, 180, 720, value =>
            {
                _settings.GalleryVideoHeight = value;
                _settings.Save();
                // The size change only saves and notifies; the message says it takes effect on the
                // next video opened.
                Notify("Gallery playback size applies to the next video you open.");
            });

            var favourites = page.CreatePage("Favourites", Neutral, 0, true);
            favourites.CreateFunction("Star / Unstar Selected Clip", Action, () =>
                GalleryAction(() => _gallery.ToggleFavourite()));
            favourites.CreateFunction("Refresh Video List", Neutral, () =>
                GalleryAction(() => _gallery.Refresh()));
            // Turning favourites-only on or off saves first and then reloads the gallery list, so
            // the reload uses the new setting.
            favourites.CreateBool("Show Favourites Only", Neutral, _settings.GalleryFavouritesOnly,
                value =>
                {
                    _settings.GalleryFavouritesOnly = value;
                    _settings.Save();
                    GalleryAction(() => _gallery.Refresh());
                });

            page.CreateBool("Private (Hide Videos)", Neutral, _settings.GalleryPrivacy,
                value =>
                {
                    _settings.GalleryPrivacy = value;
                    _settings.Save();
                    // Privacy and board lock both notify the new state and call Refresh so the
                    // gallery rows show it.
                    Notify(value
                        ? "Gallery is now private: videos hidden from others in server."
                        : "Gallery is now public to server.");
                    Refresh();
                });
            page.CreateBool("Lock Board to Owner", Neutral, _settings.LockGalleryToOwner,
                value =>
                {
                    _settings.LockGalleryToOwner = value;
                    _settings.Save();
                    Notify(value
                        ? "Gallery board locked: only you can change videos/pages."
                        : "Gallery board unlocked.");
                    Refresh();
                });

            return page;
        }

        private void GalleryAction(Func<string> action)
        {
            string message;
            // The message falls back to "Gallery action unavailable." when the delegate is null or
            // returns null. A thrown exception is logged and replaced with a generic message, so a
            // failing board call never escapes the menu callback.
            try { message = action?.Invoke() ?? "Gallery action unavailable."; }
            catch (Exception ex) { ModLog.Error("Video gallery action failed.", ex); message = "Gallery action failed; see the log."; }
            // The notification and Refresh run on every path, so the gallery rows always reflect
            // the outcome.
            Notify(message);
            Refresh();
        }

        private Page BuildPresetsPage(Page parent)
        {
            var page = parent.CreatePage("Presets", Accent, 0, true);

            // The chosen preset is stored, then pushed to every registered camera, skipping null
            // entries, so the change reaches cameras that are already out.
            page.CreateEnum("Current Camera Preset", Neutral, _settings.CurrentPreset, value =>
            {
                var preset = (CameraPreset)value;
                _settings.CurrentPreset = preset;
                _settings.Save();
                foreach (var camera in _registry.Cameras)
                    camera?.SetPreset(preset);
            });

            // The Standard and Cinematic subpages are created up front; the per-preset tuning
            // pages hang beneath them.
            var standard = page.CreatePage("Standard Presets", Neutral, 0, true);
            var cinematic = page.CreatePage("Cinematic Presets", Neutral, 0, true);

            var crane = standard.CreatePage("Crane Rise", Neutral, 0, true);
            // Each tuning row uses the same assign-then-save pattern; the values are only stored
            // here and are read elsewhere.
            crane.CreateFloat("Rise Speed", Neutral, _settings.CraneRiseSpeed, 0.05f, 0.05f, 3f, v =>
            { _settings.CraneRiseSpeed = v; _settings.Save(); });
            crane.CreateFloat("Maximum Height", Neutral, _settings.CraneMaxHeight, 0.25f, 1f, 12f, v =>
            { _settings.CraneMaxHeight = v; _settings.Save(); });
            crane.CreateFloat("Horizontal Distance", Neutral, _settings.CraneDistance, 0.1f, 0.5f, 8f, v =>
            { _settings.CraneDistance = v; _settings.Save(); });

            var lowAngle = standard.CreatePage("Low Angle Chase", Neutral, 0, true);
            lowAngle.CreateFloat("Follow Distance", Neutral, _settings.LowAngleDistance, 0.1f, 0.5f, 6f, v =>
            { _settings.LowAngleDistance = v; _settings.Save(); });
            lowAngle.CreateFloat("Camera Height", Neutral, _settings.LowAngleHeight, 0.05f, 0.05f, 2f, v =>
            { _settings.LowAngleHeight = v; _settings.Save(); });
            lowAngle.CreateFloat("Look-At Height", Neutral, _settings.LowAngleLookAtHeight, 0.05f, 0.2f, 2.5f, v =>
            { _settings.LowAngleLookAtHeight = v; _settings.Save(); });

            var gun = standard.CreatePage("Gun Side Tracking", Neutral, 0, true);
            // Gun offsets move in 0.02 steps and may go negative, so the camera can sit on either
            // side of, above or below, and ahead of or behind the default position.
            gun.CreateFloat("Side Offset", Neutral, _settings.GunSideOffset, 0.02f, -1f, 1f, v =>
            { _settings.GunSideOffset = v; _settings.Save(); });
            gun.CreateFloat("Vertical Offset", Neutral, _settings.GunUpOffset, 0.02f, -0.5f, 0.5f, v =>
            { _settings.GunUpOffset = v; _settings.Save(); });
            gun.CreateFloat("Back Offset", Neutral, _settings.GunBackOffset, 0.02f, -1f, 1f, v =>
            { _settings.GunBackOffset = v; _settings.Save(); });

            var head = standard.CreatePage("Head Tracking", Neutral, 0, true);
            head.CreateEnum("Mode", Neutral, _settings.HeadTrackingMode, value =>
            {
                _settings.HeadTrackingMode = (HeadTrackingMode)value;
                _settings.Save();
            });
            head.CreateFloat("Horizontal Offset", Neutral, _settings.HeadOffsetX, 0.1f, -3f, 3f, v =>
            { _settings.HeadOffsetX = v; _settings.Save(); });
            head.CreateFloat("Vertical Offset", Neutral, _settings.HeadOffsetY, 0.1f, -2f, 2f, v =>
            { _settings.HeadOffsetY = v; _settings.Save(); });
            head.CreateFloat("Forward Offset", Neutral, _settings.HeadOffsetZ, 0.1f, -3f, 3f, v =>
            { _settings.HeadOffsetZ = v; _settings.Save(); });
            head.CreateFloat("Max Follow Speed", Neutral, _settings.HeadMaxFollowSpeed, 0.1f, 0.2f, 12f, v =>
            { _settings.HeadMaxFollowSpeed = v; _settings.Save(); });
            // Rotation speed moves in 5 steps from 10 to 360.
            head.CreateFloat("Max Rotation Speed", Neutral, _settings.HeadMaxRotationSpeed, 5f, 10f, 360f, v =>
            { _settings.HeadMaxRotationSpeed = v; _settings.Save(); });

            var orbit = standard.CreatePage("Orbit Camera", Neutral, 0, true);
            orbit.CreateFloat("Orbit Radius", Neutral, _settings.OrbitRadius, 0.1f, 0.8f, 8f, v =>
            { _settings.OrbitRadius = v; _settings.Save(); });
            orbit.CreateFloat("Orbit Height", Neutral, _settings.OrbitHeight, 0.1f, 0.2f, 5f, v =>
            { _settings.OrbitHeight = v; _settings.Save(); });
            orbit.CreateFloat("Orbit Speed", Neutral, _settings.OrbitSpeed, 1f, 1f, 90f, v =>
            { _settings.OrbitSpeed = v; _settings.Save(); });
            orbit.CreateEnum("Orbit Direction", Neutral, _settings.OrbitDirection, value =>
            {
                _settings.OrbitDirection = (OrbitDirection)value;
                _settings.Save();
            });
            orbit.CreateFloat("Look-At Height", Neutral, _settings.OrbitLookAtHeight, 0.05f, 0f, 2.5f, v =>
            { _settings.OrbitLookAtHeight = v; _settings.Save(); });

            var dolly = standard.CreatePage("Dolly Follow", Neutral, 0, true);
            dolly.CreateEnum("Follow Direction", Neutral, _settings.FollowDirection, value =>
            {
                _settings.FollowDirection = (FollowDirection)value;
                _settings.Save();
            });
            dolly.CreateFloat("Follow Distance", Neutral, _settings.FollowDistance, 0.1f, 0.6f, 8f, v =>
            { _settings.FollowDistance = v; _settings.Save(); });
            dolly.CreateFloat("Follow Height", Neutral, _settings.FollowHeight, 0.1f, 0.2f, 5f, v =>
            { _settings.FollowHeight = v; _settings.Save(); });
            dolly.CreateFloat("Look Ahead Distance", Neutral, _settings.LookAheadDistance, 0.05f, 0f, 3f, v =>
            { _settings.LookAheadDistance = v; _settings.Save(); });
            dolly.CreateFloat("Position Damping", Neutral, _settings.PositionDamping, 0.02f, 0.02f, 0.98f, v =>
            { _settings.PositionDamping = v; _settings.Save(); });
            dolly.CreateFloat("Rotation Damping", Neutral, _settings.RotationDamping, 0.02f, 0.02f, 0.98f, v =>
            { _settings.RotationDamping = v; _settings.Save(); });

            // The cinematic pages go under the Cinematic subpage, while the mounted and viral
            // pages are direct subpages of Presets.
            BuildCinematicPresetPages(cinematic);
            BuildMountedPresetPages(page.CreatePage("POV and Shake", Neutral, 0, true));
            BuildViralPresetPage(page.CreatePage("Viral Presets", Neutral, 0, true));
            return page;
        }

        private void BuildViralPresetPage(Page page)
        {
            // These three values are shared by every viral preset rather than being set per shot.
            page.CreateFloat("Effect Intensity", Neutral, _settings.ViralPresetIntensity, 0.1f, 0f, 2f,
                value => { _settings.ViralPresetIntensity = value; _settings.Save(); });
            page.CreateFloat("Movement Speed", Neutral, _settings.ViralPresetSpeed, 0.1f, 0.25f, 3f,
                value => { _settings.ViralPresetSpeed = value; _settings.Save(); });
            page.CreateFloat("Shot Distance", Neutral, _settings.ViralPresetDistance, 0.1f, 0.8f, 8f,
                value => { _settings.ViralPresetDistance = value; _settings.Save(); });

            // These rows explain the individual shots.
            page.CreateFunction("Dolly Zoom / Crash Zoom", Neutral, () => Notify(
                "Dolly Zoom counter-zooms while moving. Crash Zoom punches in and settles."));
            // These rows only show a notification describing shots; they change no setting.
            page.CreateFunction("Whip Pan / Drone Swoop", Neutral, () => Notify(
                "Whip Pan snaps between frames. Drone Swoop flies a high-low-high arc."));
            page.CreateFunction("Dutch / Impact / Security", Neutral, () => Notify(
                "Dutch rolls the horizon; Impact reacts to acceleration; Security pans from a fixed mount."));
            page.CreateFunction("Spectator Chase", Neutral, () => Notify(
                "Predictive fast chase framing for parkour, vehicles and combat."));
        }

        /// <summary>
        /// Three tuning pages: a head-mounted view, a chest-height view and camera shake.
        /// </summary>
        private void BuildMountedPresetPages(Page parent)
        {
            var headCam = parent.CreatePage("Head Cam", Neutral, 0, true);
            headCam.CreateFloat("Forward Offset", Neutral, _settings.HeadCamForward, 0.02f, -0.5f, 1.5f, v =>
            { _settings.HeadCamForward = v; _settings.Save(); });
            headCam.CreateFloat("Height Offset", Neutral, _settings.HeadCamHeight, 0.02f, -0.5f, 1f, v =>
            { _settings.HeadCamHeight = v; _settings.Save(); });
            headCam.CreateFloat("Side Offset", Neutral, _settings.HeadCamSide, 0.02f, -1f, 1f, v =>
            { _settings.HeadCamSide = v; _settings.Save(); });
            headCam.CreateFloat("Stabilisation", Neutral, _settings.HeadCamStabilisation, 0.05f, 0f, 1f, v =>
            { _settings.HeadCamStabilisation = v; _settings.Save(); });
            headCam.CreateFloat("Walk Bob", Neutral, _settings.HeadCamBob, 0.05f, 0f, 3f, v =>
            { _settings.HeadCamBob = v; _settings.Save(); });

            var bodyCam = parent.CreatePage("Body Cam", Neutral, 0, true);
            bodyCam.CreateFloat("Drop Below Head", Neutral, _settings.BodyCamDrop, 0.02f, 0f, 1.2f, v =>
            { _settings.BodyCamDrop = v; _settings.Save(); });
            bodyCam.CreateFloat("Forward Offset", Neutral, _settings.BodyCamForward, 0.02f, -0.5f, 1.5f, v =>
            { _settings.BodyCamForward = v; _settings.Save(); });
            bodyCam.CreateFloat("Side Offset", Neutral, _settings.BodyCamSide, 0.02f, -1f, 1f, v =>
            { _settings.BodyCamSide = v; _settings.Save(); });
            // Upward tilt moves in whole steps from -45 to 45, so negative values tilt down.
            bodyCam.CreateFloat("Upward Tilt", Neutral, _settings.BodyCamPitch, 1f, -45f, 45f, v =>
            { _settings.BodyCamPitch = v; _settings.Save(); });
            bodyCam.CreateFloat("Torso Lag", Neutral, _settings.BodyCamYawLag, 0.05f, 0f, 0.95f, v =>
            { _settings.BodyCamYawLag = v; _settings.Save(); });
            bodyCam.CreateFloat("Walk Bob", Neutral, _settings.BodyCamBob, 0.05f, 0f, 3f, v =>
            { _settings.BodyCamBob = v; _settings.Save(); });

            var shake = parent.CreatePage("Camera Shake", Neutral, 0, true);
            shake.CreateFloat("Shake Amount", Neutral, _settings.ShakeAmount, 0.05f, 0f, 3f, v =>
            { _settings.ShakeAmount = v; _settings.Save(); });
            shake.CreateFloat("Shake Frequency", Neutral, _settings.ShakeFrequency, 0.1f, 0.2f, 8f, v =>
            { _settings.ShakeFrequency = v; _settings.Save(); });
            shake.CreateFloat("Roll Amount", Neutral, _settings.ShakeRoll, 0.05f, 0f, 3f, v =>
            { _settings.ShakeRoll = v; _settings.Save(); });
            shake.CreateFloat("Motion Boost", Neutral, _settings.ShakeMotionBoost, 0.05f, 0f, 3f, v =>
            { _settings.ShakeMotionBoost = v; _settings.Save(); });
            shake.CreateBool("Track The Player", Neutral, _settings.ShakeLookAtPlayer, v =>
            { _settings.ShakeLookAtPlayer = v; _settings.Save(); });
        }

        /// <summary>
        /// Five cinematic tuning pages, each with three float rows that assign and save.
        /// </summary>
        private void BuildCinematicPresetPages(Page parent)
        {
            var overShoulder = parent.CreatePage("Over Shoulder", Neutral, 0, true);
            overShoulder.CreateFloat("Follow Distance", Neutral, _settings.OverShoulderDistance, 0.05f, 0.6f, 4f, v =>
            { _settings.OverShoulderDistance = v; _settings.Save(); });
            overShoulder.CreateFloat("Side Offset", Neutral, _settings.OverShoulderSide, 0.02f, -2f, 2f, v =>
            { _settings.OverShoulderSide = v; _settings.Save(); });
            overShoulder.CreateFloat("Height Offset", Neutral, _settings.OverShoulderHeight, 0.02f, -0.5f, 1.5f, v =>
            { _settings.OverShoulderHeight = v; _settings.Save(); });

            var topDown = parent.CreatePage("Top Down", Neutral, 0, true);
            topDown.CreateFloat("Height", Neutral, _settings.TopDownHeight, 0.1f, 1.5f, 12f, v =>
            { _settings.TopDownHeight = v; _settings.Save(); });
            topDown.CreateFloat("Forward Offset", Neutral, _settings.TopDownForwardOffset, 0.1f, -4f, 4f, v =>
            { _settings.TopDownForwardOffset = v; _settings.Save(); });
            topDown.CreateFloat("Side Offset", Neutral, _settings.TopDownSideOffset, 0.1f, -4f, 4f, v =>
            { _settings.TopDownSideOffset = v; _settings.Save(); });

            var rail = parent.CreatePage("Rail Pass", Neutral, 0, true);
            // The rail length is a half length, from 0.5 to 6, and travel speed moves in 0.05
            // steps.
            rail.CreateFloat("Rail Half Length", Neutral, _settings.RailLength, 0.1f, 0.5f, 6f, v =>
            { _settings.RailLength = v; _settings.Save(); });
            rail.CreateFloat("Travel Speed", Neutral, _settings.RailSpeed, 0.05f, 0.1f, 3f, v =>
            { _settings.RailSpeed = v; _settings.Save(); });
            rail.CreateFloat("Distance From Player", Neutral, _settings.RailDistance, 0.1f, 0.8f, 6f, v =>
            { _settings.RailDistance = v; _settings.Save(); });

            var handheld = parent.CreatePage("Handheld Documentary", Neutral, 0, true);
            handheld.CreateFloat("Follow Distance", Neutral, _settings.HandheldDistance, 0.05f, 0.6f, 4f, v =>
            { _settings.HandheldDistance = v; _settings.Save(); });
            handheld.CreateFloat("Side Offset", Neutral, _settings.HandheldSide, 0.05f, -2f, 2f, v =>
            { _settings.HandheldSide = v; _settings.Save(); });
            handheld.CreateFloat("Shake Amount", Neutral, _settings.HandheldShake, 0.05f, 0f, 3f, v =>
            { _settings.HandheldShake = v; _settings.Save(); });

            var reveal = parent.CreatePage("Hero Reveal", Neutral, 0, true);
            reveal.CreateFloat("Reveal Duration", Neutral, _settings.HeroRevealDuration, 0.25f, 1.5f, 30f, v =>
            { _settings.HeroRevealDuration = v; _settings.Save(); });
            reveal.CreateFloat("Wide Distance", Neutral, _settings.HeroWideDistance, 0.1f, 1.5f, 10f, v =>
            { _settings.HeroWideDistance = v; _settings.Save(); });
            reveal.CreateFloat("Wide Height", Neutral, _settings.HeroWideHeight, 0.1f, 0.5f, 8f, v =>
            { _settings.HeroWideHeight = v; _settings.Save(); });
        }

        private Page BuildOptionsPage(Page parent)
        {
            // Holds debugging options, controller bindings, maintenance actions and the recovery
            // subpage.
            var page = parent.CreatePage("Options", Accent, 0, true);

            page.CreateBool("Show Debug Information", Neutral, _settings.ShowDebugInfo, value =>
            {
                _settings.ShowDebugInfo = value;
                _settings.Save();
            });
            page.CreateBool("Precise Timer", Neutral, _settings.PreciseTimer, value =>
            {
                _settings.PreciseTimer = value;
                _settings.Save();
            });
            page.CreateFloat("Badge Height Offset", Neutral, _settings.HudVerticalOffset, 0.02f, -0.2f, 0.35f, value =>
            {
                _settings.HudVerticalOffset = value;
                _settings.Save();
            });

            page.CreateEnum("Quick Record Binding", Neutral, _settings.QuickRecord, value =>
            {
                _settings.QuickRecord = (QuickRecordBinding)value;
                _settings.Save();
                // Each binding row notifies and then calls Refresh, which rewrites the Controls
                // row from BindingSummaryText.
                Notify(_settings.QuickRecord == QuickRecordBinding.Off
                    ? "Recording now needs the camera in hand or the menu."
                    : "Records without holding the camera; the Options page lists the chord.");
                Refresh();
            });

            page.CreateEnum("Quick Camera Swap Binding", Neutral, _settings.CameraSwapBinding, value =>
            {
                _settings.CameraSwapBinding = (CameraSwapBinding)value;
                _settings.Save();
                Notify(_settings.CameraSwapBinding == CameraSwapBinding.Off
                    ? "Camera swap chord off."
                    : "The swap chord removes the active camera and spawns a fresh one.");
                Refresh();
            });

            page.CreateEnum("Quick Photo Binding", Neutral, _settings.QuickPhoto, value =>
            {
                _settings.QuickPhoto = (QuickPhotoBinding)value;
                _settings.Save();
                Notify(_settings.QuickPhoto == QuickPhotoBinding.Off
                    ? "Photo chord off; photos stay on the menu."
                    : "The photo chord takes a still from the active camera.");
                Refresh();
            });
            page.CreateBool("Surface Mount (Stick In + Trigger)", Neutral, _settings.SurfaceMountChord, value =>
            {
                _settings.SurfaceMountChord = value;
                _settings.Save();
                Notify(value
                    ? "Holding a camera, push the stick in and pull the trigger to mount it on what it touches."
                    : "Surface mount chord off.");
                Refresh();
            });

            // The multiplayer label is built once here and rewritten by every Refresh, so the
            // Fusion status stays current.
            _multiplayerElement = page.CreateFunction(
                "Multiplayer: " + Fusion.FusionCompatibility.StatusString, Neutral,
                () => Refresh());

            _bindingElement = page.CreateFunction("Controls", Neutral, () =>
            {
                // The null-forgiving access holds because the callback can only run after the
                // assignment above has finished. Refresh names the row "Controls: " followed by
                // BindingSummaryText, so tapping repeats that text.
                Notify(_bindingElement!.ElementName);
            });

            page.CreateFunction("Print Diagnostics to Log", Neutral, () =>
            {
                // Falls back to "no diagnostics" if the delegate or its result is null; the full
                // text goes to the log and only a short notice is shown.
                var text = _diagnostics?.Invoke() ?? "no diagnostics";
                ModLog.Info("Diagnostics:\n" + text);
                Notify("Diagnostics written to the MelonLoader log.");
            });
            page.CreateFunction("Clear Error", Neutral, () =>
            {
                // Clears the recorder's failure, then Refresh recolours the status row, which
                // stays Danger only while ErrorMessage is set.
                _recorder.AcknowledgeFailure();
                Refresh();
            });
            page.CreateFunction("Reset Settings", Danger, () =>
            {
                // A confirmation dialog guards this row. Its action calls ResetToDefaults, which
                // covers every setting, unlike Reset Camera Mod, which resets only camera and
                // preset settings.
                BoneLib.BoneMenu.Menu.DisplayDialog("Reset Settings", "Restore every Cinematic Camera setting to its default?",
                    null, () =>
                    {
                        _settings.ResetToDefaults();
                        Notify("Settings restored to defaults.");
                        Refresh();
                    }, null);
            });
            page.CreateFunction("Remove Nearest Camera", Danger, RemoveNearest);
            page.CreateFunction("Reset Camera Mod", Danger, ResetEverything);

            // The page must be assigned before the rebuild because RebuildRecoveryPage returns at
            // once while _recoveryPage is null.
            _recoveryPage = page.CreatePage("Recover Interrupted Clips", Neutral, 0, true);
            RebuildRecoveryPage();
            return page;
        }

        /// <summary>
        /// Rebuilds the recovery page from a fresh scan for interrupted clips.
        /// </summary>
        public void RebuildRecoveryPage()
        {
            if (_recoveryPage == null)
                return;

            try
            {
                // The page is emptied and rescanned on every call, so its rows always match the
                // latest scan. The count Scan returns decides which rows follow.
                _recoveryPage.RemoveAll();
                var count = _recovery.Scan();

                // With nothing found, a single row is shown, and tapping it rescans.
                if (count == 0)
                {
                    _recoveryPage.CreateFunction("No interrupted clips found", Neutral,
                        () => RebuildRecoveryPage());
                    return;
                }

                _recoveryPage.CreateFunction("Rescan", Neutral, () => RebuildRecoveryPage());

                // At most six clip rows are shown. Rescan, six clips and Discard All make eight
                // function rows, which matches the limit of eight in AuditPoolLimits. With 9 clips
                // found, shown is 6 and the sixth label gets " (+3 more)" appended.
                const int rows = 6;
                var shown = Math.Min(count, rows);
                for (var i = 0; i < shown; i++)
                {
                    // Rows are taken in order from the start of Found; clips past the sixth are
                    // not listed, only counted in the suffix.
                    var clip = _recovery.Found[i];
                    var label = (clip.CanRecover ? "Recover " : "Unusable ") + clip.Describe();
                    if (i == shown - 1 && count > shown)
                        label += $" (+{count - shown} more)";

                    // Each row's callback keeps its own clip, so tapping acts on the clip named in
                    // that row.
                    var captured = clip;
                    // Recoverable clips call Recover and unusable ones call Discard. Both show the
                    // returned message and rebuild the page, so the list is rescanned after every
                    // action.
                    _recoveryPage.CreateFunction(label, clip.CanRecover ? Action : Danger, () =>
                    {
                        if (captured.CanRecover)
                        {
                            _recovery.Recover(captured, null, out var message);
                            Notify(message);
                        }
                        else
                        {
                            _recovery.Discard(captured, out var message);
                            Notify(message);
                        }
                        RebuildRecoveryPage();
                    });
                }

                // Discard All reports the count DiscardAll returns, then rebuilds the page.
                _recoveryPage.CreateFunction("Discard All", Danger, () =>
                {
                    var removed = _recovery.DiscardAll();
                    Notify($"Discarded {removed} leftover clip(s).");
                    RebuildRecoveryPage();
                });

                // The audit runs again because this page's contents changed since Build. It walks
                // from the root, so the whole menu is rechecked, not just this page.
                AuditPoolLimits();
            }
            catch (Exception ex)
            {
                // A failure here is logged, and the page keeps whatever rows it had reached.
                ModLog.Error("Rebuilding the recovery page failed.", ex);
            }
        }

        /// <summary>
        /// Warns if any page holds more controls of one kind than the pool supports. Covers every page
        /// reachable from the root.
        /// </summary>
        private void AuditPoolLimits()
        {
            // An iterative depth-first walk from the root. The seen set stops a page from being
            // counted twice, and counts is cleared for each page so every page is judged on its
            // own.
            const int poolLimit = 8;
            var seen = new HashSet<Page>();
            var pending = new Stack<Page>();
            pending.Push(_root!);
            var counts = new Dictionary<string, int>();

            while (pending.Count > 0)
            {
                var current = pending.Pop();
                // After Dispose clears _root, the pushed null is popped and skipped here, so the
                // audit ends without error.
                if (current == null || !seen.Add(current))
                    continue;
                counts.Clear();
                foreach (var element in current.Elements)
                {
                    // Any element that is not an int, float, bool, enum or string row is counted
                    // as "function".
                    var kind =
                        element is IntElement ? "int" :
                        element is FloatElement ? "float" :
                        element is BoolElement ? "bool" :
                        element is EnumElement ? "enum" :
                        element is StringElement ? "string" :
                        "function";
                    // Page links put their target on the stack, so subpages at any depth are
                    // audited.
                    if (element is PageLinkElement link && link.LinkedPage != null)
                        pending.Push(link.LinkedPage);
                    // TryGetValue leaves existing at 0 for a kind not yet seen, so its first
                    // element stores 1.
                    counts.TryGetValue(kind, out var existing);
                    counts[kind] = existing + 1;
                }
                foreach (var kv in counts)
                {
                    // Only counts above eight are reported, so a page with exactly eight of one
                    // kind passes. Nine float rows would log "holds 9 'float' controls".
                    if (kv.Value > poolLimit)
                        ModLog.Error($"BoneMenu page '{current.Name}' holds {kv.Value} " +
                                     $"'{kv.Key}' controls, over the pool limit of {poolLimit}. " +
                                     "The menu can break on device; shrink this page.");
                }
            }
        }

        // ---------------- Refresh ----------------

        /// <summary>Updates live labels.</summary>
        public void Refresh()
        {
            // Does nothing before Build finishes or after Dispose, so callers may call it at any
            // time.
            if (!IsBuilt)
                return;

            try
            {
                if (_statusElement != null)
                {
                    // The error message wins over the status message, and "Ready" is used only
                    // when both are null. With no messages, one camera and a maximum of three, the
                    // row reads "Status: Ready | Cameras: 1/3".
                    var detail = _recorder.ErrorMessage ?? _recorder.StatusMessage ?? "Ready";
                    _statusElement.ElementName =
                        $"Status: {detail} | Cameras: {_registry.Count}/{_settings.MaxCameras}";
                    // The row turns Danger only while the recorder has an error message, and goes
                    // back to Neutral once it is cleared.
                    _statusElement.ElementColor = _recorder.ErrorMessage != null ? Danger : Neutral;
                }

                if (_recordElement != null)
                {
                    // While recording, the label includes the short state label from
                    // RecordingStateMachine and the row turns Danger; otherwise it offers to
                    // start, in Action colour.
                    var recording = _recorder.IsRecording;
                    _recordElement.ElementName = recording
                        ? "Stop and Save (" + RecordingStateMachine.ShortLabel(_recorder.State) + ")"
                        : "Start Recording";
                    _recordElement.ElementColor = recording ? Danger : Action;
                }

                // This is the only place the Controls row takes its text, so changes to
                // BindingSummaryText show up on the next Refresh.
                if (_bindingElement != null)
                    _bindingElement.ElementName = "Controls: " + BindingSummaryText;

                if (_autoVideoElement != null)
                {
                    // Width and height come from the effective resolution and the aspect ratio,
                    // and fps from the effective recording rate. The label says "auto" if either
                    // resolution or frame rate is Auto, so Auto resolution with a fixed frame rate
                    // still reads auto.
                    var (w, h) = VideoProfile.Dimensions(_settings.EffectiveResolution, _settings.AspectRatio);
                    var fps = _settings.EffectiveRecordingFps;
                    var auto = _settings.Resolution == VideoResolution.Auto
                               || _settings.FrameRate == VideoFrameRate.Auto;
                    // A baked look records at 60 fps; the label notes that lock.
                    var lockNote = _settings.BakedVisualLook == BakedVisualLook.None ? string.Empty : " [look locked 60]";
                    _autoVideoElement.ElementName = auto
                        ? $"{HeadsetProfile.Describe(_settings.Headset)}: auto {w}x{h} @ {fps}{lockNote}"
                        : $"{HeadsetProfile.Describe(_settings.Headset)}: manual {w}x{h} @ {fps}{lockNote}";
                }

                if (_galleryStatusElement != null)
                {
                    // Both gallery rows follow IsPlaying: the status row turns Action and the play
                    // row turns Danger while a video plays.
                    _galleryStatusElement.ElementName = "Gallery: " + _gallery.Status;
                    _galleryStatusElement.ElementColor = _gallery.IsPlaying ? Action : Neutral;
                }
                if (_galleryPlayElement != null)
                {
                    _galleryPlayElement.ElementName = _gallery.IsPlaying ? "Pause Gallery Video" : "Play Selected Video";
                    _galleryPlayElement.ElementColor = _gallery.IsPlaying ? Danger : Action;
                }
                if (_multiplayerElement != null)
                {
                    _multiplayerElement.ElementName = "Multiplayer: " + Fusion.FusionCompatibility.StatusString;
                }
            }
            catch (Exception ex)
            {
                // Refresh failures are logged only at debug level, so a failed label update never
                // breaks the menu callback that called it.
                ModLog.Debug(() => "Menu refresh failed: " + ModLog.Describe(ex));
            }
        }

        /// <summary>Shows the storage check result in the Record page. Safe to call at any time.</summary>
        public void RefreshStorage(string text)
        {
            // Unlike Refresh, this does not check IsBuilt. Before the Record page exists the
            // element is null and the text is dropped.
            if (_storageElement != null)
                _storageElement.ElementName = "Storage: " + text;
        }

        // ---------------- Actions ----------------

        private void ToggleRecording()
        {
            // The recorder acts on whichever camera the registry reports as active; with none, the
            // user is told to spawn one and nothing else happens.
            var camera = _registry.ResolveActive();
            if (camera == null)
            {
                Notify("Spawn a camera first.");
                return;
            }
            // The coordinator decides whether this starts or stops a take. Refresh then flips the
            // record row's label and colour.
            _recorder.ToggleRecording(camera);
            Refresh();
        }

        private void Spawn(SpawnPlacement placement)
        {
            // The spawner's result message is always passed on, and Notify drops it if it is
            // empty.
            Notify(_spawner.Spawn(placement).Message);
            Refresh();
        }

        private void RemoveNearest()
        {
            // Picks the camera nearest the player's head, and falls back to the active camera when
            // no head is available.
            var head = BoneLib.Player.Head;
            var camera = head != null ? _registry.FindNearest(head.position) : _registry.ResolveActive();
            if (camera == null)
            {
                Notify("There are no cameras to remove.");
                return;
            }
            // A take on the camera being removed is stopped first, while the camera still exists.
            // The camera is then released before it leaves the registry.
            if (ReferenceEquals(camera, _recorder.BoundCamera))
                _recorder.EmergencyStop("The recording camera was removed");
            camera.ForceRelease();
            _registry.Remove(camera);
            Notify("Camera removed.");
            Refresh();
        }

        /// <summary>
        /// Resets the mod. Stops any recording, removes all cameras and the gallery board, restores the
        /// camera and preset settings to defaults, and spawns one fresh camera.
        /// </summary>
        private void ResetEverything()
        {
            try
            {
                // EmergencyStop runs only when the recorder is busy, while ForceIdle runs every
                // time, so the recorder ends idle either way.
                if (_recorder.IsBusy)
                    _recorder.EmergencyStop("The mod was reset");
                _recorder.ForceIdle("reset from the menu");

                // The removed count feeds the message. Removing 2 cameras gives "Reset. Camera and
                // presets back to defaults, 2 replaced.", and with none removed the suffix is left
                // out.
                var removed = _registry.RemoveAll();
                _gallery.Remove();
                // Only camera and preset settings are reset here, and they are saved before the
                // fresh camera is spawned.
                _settings.ResetCameraAndPresets();
                _settings.Save();

                var result = _spawner.Spawn(SpawnPlacement.InFront);
                // A failed spawn still reports the reset and appends the spawner's own message in
                // place of the count.
                Notify(result.Success
                    ? "Reset. Camera and presets back to defaults" + (removed > 0 ? $", {removed} replaced" : "") + "."
                    : "Reset. Camera and presets back to defaults; " + result.Message);
            }
            catch (Exception ex)
            {
                ModLog.Error("Reset failed.", ex);
                Notify("Reset hit a problem; see the log.");
            }
            finally
            {
                // Refresh sits in finally so the labels catch up even when the reset fails part
                // way.
                Refresh();
            }
        }

        private static void Notify(string message)
        {
            // Empty messages are ignored. The message is logged before the popup is attempted, so
            // it reaches the log even if the popup fails.
            if (string.IsNullOrEmpty(message))
                return;
            ModLog.Info(message);
            try
            {
                // Every popup uses the same title, the information type and a three-second
                // display.
                Notifier.Send(new Notification
                {
                    Title = "Cinematic Camera",
                    Message = message,
                    Type = NotificationType.Information,
                    PopupLength = 3f,
                    ShowTitleOnPopup = true
                });
            }
            catch (Exception ex)
            {
                // A failed popup is logged only at debug level, so Notify never throws to the row
                // that called it.
                ModLog.Debug(() => "Notification failed: " + ModLog.Describe(ex));
            }
        }

        // ---------------- Teardown ----------------

        public void Dispose()
        {
            // Repeated calls return here, so the page is removed only once.
            if (_disposed)
                return;
            _disposed = true;
            try
            {
                // Removes the category from the BoneMenu root. A failure is only debug-logged, and
                // the state below is cleared either way.
                if (_root != null)
                    Page.Root.RemovePage(_root);
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Removing the menu page failed: " + ModLog.Describe(ex));
            }
            _root = null;
            // Clearing IsBuilt makes later Refresh calls do nothing, since the rows they would
            // update belong to the removed page.
            IsBuilt = false;
        }
    }
}
