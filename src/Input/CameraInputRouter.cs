using BonelabCinematicCamera.Camera;
using BonelabCinematicCamera.Camera.Presets;
using BonelabCinematicCamera.Core;
using BonelabCinematicCamera.Fusion;
using BonelabCinematicCamera.Recording;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using UnityEngine;

namespace BonelabCinematicCamera.Input;

/// <summary>
/// Reads the controller of the hand holding a camera once per frame and turns
/// its presses into camera actions: the trigger records, one face button
/// freezes the camera and the other cycles its preset. Global bindings for
/// quick record, camera swap and quick photo are polled regardless of whether
/// a camera is held. Presses the camera consumes are cleared from the player
/// rig so they do not also act on the world.
/// </summary>
public sealed class CameraInputRouter
{
    private readonly ModSettings _settings;
    private readonly CameraRegistry _registry;
    private readonly RecordingCoordinator _recorder;
    /// <summary>
    /// Stick clicks stay hidden from the game for 0.4 s after the last frame a chord was seen.
    /// </summary>
    private readonly StickClickSuppressor _stickClicks = new(0.4);
    private ButtonLatch _triggerLatch;
    private ButtonLatch _freezeLatch;
    private ButtonLatch _presetLatch;
    private ButtonLatch _quickRecordLatch;
    private ButtonLatch _swapLatch;
    private ButtonLatch _photoLatch;
    private ButtonLatch _mountLatch;

    // Set whenever a thumbstick chord is held this frame, so the stick click
    // can be suppressed before the game's own menu acts on it.
    private bool _stickChordHeld;

    // Re-seed the latches the frame a camera is taken in hand so the press that
    // grabbed it is never also read as a trigger pull.
    private CinematicCameraInstance _lastHeldCamera;

    // Set through SetReplicaManager; borrowed cameras are looked up through it.
    private FusionReplicaManager _replicas;
    private FusionPropReplica _lastBorrowedCamera;

    /// <summary>
    /// Starts at -1 so the first RebuildLatches call always builds the latches.
    /// </summary>
    private float _configuredCooldown = -1f;

    public CameraInputRouter(ModSettings settings, CameraRegistry registry, RecordingCoordinator recorder)
    {
        _settings = settings;
        _registry = registry;
        _recorder = recorder;
        RebuildLatches();
    }

    public void SetReplicaManager(FusionReplicaManager replicas) => _replicas = replicas;

    /// <summary>Invoked when the swap binding fires; returns a status line for the log.</summary>
    public System.Func<string> SwapRequested { get; set; }

    /// <summary>Invoked when the photo binding fires; returns a status line for the log.</summary>
    public System.Func<string> PhotoRequested { get; set; }

    /// <summary>
    /// Human-readable map of the active bindings. Kept next to the code that
    /// honours it so the two cannot drift apart.
    /// </summary>
    public string BindingSummary
    {
        get
        {
            var face = _settings.FreezeButton == FreezeButton.A
                ? "Trigger: record | A or X: freeze | B or Y: preset"
                : "Trigger: record | B or Y: freeze | A or X: preset";
            return face
                + $" | {QuickRecordSummary(_settings.QuickRecord)}: record anywhere"
                + $" | {SwapSummary(_settings.CameraSwapBinding)}: swap camera"
                + $" | {PhotoSummary(_settings.QuickPhoto)}: photo"
                + (_settings.SurfaceMountChord
                    ? " | Stick in + Trigger (holding hand): mount on surface"
                    : "");
        }
    }

    private static string QuickRecordSummary(QuickRecordBinding binding) => binding switch
    {
        QuickRecordBinding.BothThumbsticks => "Both sticks",
        QuickRecordBinding.LeftThumbstick => "Left stick",
        QuickRecordBinding.RightThumbstick => "Right stick",
        _ => "off",
    };

    private static string SwapSummary(CameraSwapBinding binding) => binding switch
    {
        CameraSwapBinding.BothThumbsticks => "Both sticks",
        CameraSwapBinding.LeftThumbstick => "Left stick",
        CameraSwapBinding.RightThumbstick => "Right stick",
        CameraSwapBinding.BAndTrigger => "B + Trigger (right hand)",
        _ => "off",
    };

    private static string PhotoSummary(QuickPhotoBinding binding) => binding switch
    {
        QuickPhotoBinding.BothThumbsticks => "Both sticks",
        QuickPhotoBinding.LeftThumbstick => "Left stick",
        QuickPhotoBinding.RightThumbstick => "Right stick",
        QuickPhotoBinding.BAndTrigger => "Y + Trigger (left hand)",
        QuickPhotoBinding.AAndTrigger => "X + Trigger (left hand)",
        _ => "off",
    };

    private void RebuildLatches()
    {
        var cooldown = _settings.InputCooldown;
        // Rebuilding discards every latch's held state and cooldown timer, so it happens only when
        // the setting really changes.
        if (Mathf.Approximately(cooldown, _configuredCooldown))
            return;
        _configuredCooldown = cooldown;
        _triggerLatch = new ButtonLatch(cooldown);
        // Only the trigger and quick-record latches follow the setting. The others keep fixed
        // cooldowns.
        _freezeLatch = new ButtonLatch(0.25);
        _presetLatch = new ButtonLatch(0.25);
        _quickRecordLatch = new ButtonLatch(cooldown);
        _swapLatch = new ButtonLatch(0.5);
        _photoLatch = new ButtonLatch(0.5);
        _mountLatch = new ButtonLatch(0.4f);
    }

    /// <summary>Polled once per frame from the mod's OnUpdate.</summary>
    public void Tick()
    {
        // The cooldown setting can change at runtime, so the latches have to
        // follow it rather than be fixed at construction.
        RebuildLatches();

        // Reset per frame; the combo checks rewrite it below. Declared before
        // any early return so every path sees the same meaning.
        _stickChordHeld = false;

        // The global bindings run before the held-camera lookup, so they work with no camera in
        // hand. They must also set _stickChordHeld before the suppressor reads it below.
        PollQuickRecord();
        var swapRequested = PollCameraSwap();
        var photoRequested = PollQuickPhoto();

        var camera = FindHeldCamera(out var controller);

        // Computed once; the mount chord only counts with the setting on.
        var mountChord = camera != null && controller != null && _settings.SurfaceMountChord && StickHeld(controller);
        if (mountChord)
            _stickChordHeld = true;

        // A stick click would also reach the game's own menu; keep it
        // suppressed for the chord's tail.
        _stickClicks.NoteChord(_stickChordHeld, Time.unscaledTimeAsDouble);
        // Unscaled time keeps the cooldowns and the suppression tail independent of the game's
        // time scale.
        if (_stickClicks.ShouldSuppress(Time.unscaledTimeAsDouble))
            SuppressThumbstickClicks();

        // This runs once on release: the latches are reset and jumping is re-enabled, and then a
        // borrowed camera is checked instead.
        if (camera == null || controller == null)
        {
            if (_lastHeldCamera != null)
            {
                // The quick-record, swap and photo latches are left alone because those bindings
                // are global.
                _triggerLatch.Reset();
                _freezeLatch.Reset();
                _presetLatch.Reset();
                _mountLatch.Reset();
                _lastHeldCamera = null;
                SuppressPlayerButtons(held: false);
            }
            TickBorrowedCamera(swapRequested || photoRequested);
            return;
        }

        // Holding one of this player's own cameras takes precedence over a borrowed one.
        if (_lastBorrowedCamera != null)
            ForgetBorrowedCamera();

        // After Reset, a trigger already held reads as a new press. Blocking the trigger and mount
        // latches stops the grabbing press from firing. With a zero cooldown the block has no
        // effect.
        if (!ReferenceEquals(camera, _lastHeldCamera))
        {
            _lastHeldCamera = camera;
            _triggerLatch.Reset();
            _freezeLatch.Reset();
            _presetLatch.Reset();
            _mountLatch.Reset();
            _triggerLatch.BlockUntilCooldownFrom(Time.unscaledTimeAsDouble);
            _mountLatch.BlockUntilCooldownFrom(Time.unscaledTimeAsDouble);
        }

        var now = Time.unscaledTimeAsDouble;

        // Read every frame so a press is consumed rather than leaking through
        // later.
        var aDown = SafeRead(() => controller.GetAButtonDown());
        var bDown = SafeRead(() => controller.GetBButtonDown());
        // The trigger is a held-state read, unlike the one-frame A/B down reads, so the latch
        // supplies the edge.
        var trigger = SafeRead(() => controller.GetPrimaryInteractionButton());

        // Freeze and preset always take opposite face buttons.
        var freezeDown = _settings.FreezeButton == FreezeButton.A ? aDown : bDown;
        var presetDown = _settings.FreezeButton == FreezeButton.A ? bDown : aDown;

        if (swapRequested || photoRequested)
        {
            // A high-impact action also consumes the rest of the chord. Clear
            // normal action latches so partially held buttons cannot fire
            // afterwards.
            ConsumeChord(trigger, now);
            return;
        }

        // This fires on the trigger edge only while the chord is held, and it advances every frame
        // so the latch sees the release.
        if (_mountLatch.Poll(mountChord && trigger, now))
            ModLog.Info(camera.ToggleSurfaceMount());

        // While the chord is held, the trigger belongs to it: mount, not
        // record. The trigger latch still advances every frame so a combo
        // cannot come back as a second press.
        if (mountChord)
            _triggerLatch.Poll(trigger, now);
        else if (_triggerLatch.Poll(trigger, now))
            HandleTrigger(camera);

        // The freeze and preset latches are polled every frame the camera is held, even after a
        // trigger action.
        if (_freezeLatch.Poll(freezeDown, now))
            HandleFreeze(camera);
        if (_presetLatch.Poll(presetDown, now))
            HandlePreset(camera);

        // Actions the camera is consuming must not also act on whatever it
        // happens to be pointed at or looking through.
        SuppressPlayerButtons(held: true);
    }

    /// <summary>
    /// While a camera is held, clears the player rig's A-button reads and
    /// disables jumping so presses meant for the camera do not also act on the
    /// player. Releasing re-enables jumping.
    /// </summary>
    private static void SuppressPlayerButtons(bool held)
    {
        try
        {
            var rig = BoneLib.Player.RigManager;
            if (rig == null)
                return;

            var remapRig = rig.remapHeptaRig;
            var controllerRig = rig.controllerRig;

            // Releasing only restores jumping. The cleared button flags are not restored.
            if (!held)
            {
                if (remapRig != null)
                    remapRig.jumpEnabled = true;
                return;
            }

            if (remapRig != null)
            {
                remapRig.jumpEnabled = false;
                remapRig._jumping = false;
            }

            if (controllerRig != null)
            {
                // Both the primary and secondary A flags are cleared, along with their down and up
                // edges.
                controllerRig._primaryAButton = false;
                controllerRig._primaryAButtonDown = false;
                controllerRig._primaryAButtonUp = false;
                controllerRig._secondaryAButton = false;
                controllerRig._secondaryAButtonDown = false;
                controllerRig._secondaryAButtonUp = false;
            }
        }
        catch
        {
            // The suppression is an optimisation; losing it must never throw
            // inside the per-frame tick.
        }
    }

    private void PollQuickRecord()
    {
        var binding = _settings.QuickRecord;
        if (binding == QuickRecordBinding.Off)
            return;

        // Single-stick bindings use the click edge. The both-sticks binding uses the held state on
        // each side, so the two clicks need not land on the same frame, and the latch then
        // supplies one edge.
        var pressed = binding switch
        {
            QuickRecordBinding.LeftThumbstick => StickDown(Player.LeftController),
            QuickRecordBinding.RightThumbstick => StickDown(Player.RightController),
            _ => StickHeld(Player.LeftController) && StickHeld(Player.RightController),
        };
        // This marks the chord so the suppressor keeps the click from reaching the game's menu.
        if (pressed)
            _stickChordHeld = true;
        // Polled even when not pressed, so the latch sees the release.
        if (!_quickRecordLatch.Poll(pressed, Time.unscaledTimeAsDouble))
            return;

        // Stop the camera that is actually on air, not whichever happens to be
        // resolved just now; without this a second camera would restart the
        // recording there and strand the first one mid-capture.
        var camera = _recorder.IsBusy ? _recorder.BoundCamera : _registry.ResolveActive();
        // A bound camera that has since died is treated the same as having no camera.
        if (camera == null || !camera.IsAlive)
        {
            ModLog.Debug("Quick record pressed with no camera to record from.");
            return;
        }

        _recorder.ToggleRecording(camera);
    }

    private static bool StickDown(BaseController controller)
        => controller != null && SafeRead(() => controller.GetThumbStickDown());

    private static bool StickHeld(BaseController controller)
        => controller != null && SafeRead(() => controller.GetThumbStick());

    // --- Camera swap ---

    private bool PollCameraSwap()
    {
        var binding = _settings.CameraSwapBinding;
        if (binding == CameraSwapBinding.Off)
            return false;

        var pressed = binding switch
        {
            CameraSwapBinding.LeftThumbstick => StickDown(Player.LeftController),
            CameraSwapBinding.RightThumbstick => StickDown(Player.RightController),
            CameraSwapBinding.BAndTrigger => BAndTriggerHeld(Player.RightController),
            _ => StickHeld(Player.LeftController) && StickHeld(Player.RightController),
        };
        // B + Trigger is a face-button chord, so it does not feed the stick-click suppressor.
        if (pressed && binding != CameraSwapBinding.BAndTrigger)
            _stickChordHeld = true;
        if (!_swapLatch.Poll(pressed, Time.unscaledTimeAsDouble))
            return false;

        // A missing handler still returns true, so the tick treats the chord as consumed.
        var status = SwapRequested?.Invoke() ?? "Camera swap is unavailable.";
        ModLog.Info("Camera swap: " + status);
        return true;
    }

    private static bool BAndTriggerHeld(BaseController controller)
        => controller != null
            && SafeRead(() => controller.GetBButton())
            && SafeRead(() => controller.GetPrimaryInteractionButton());

    private static bool AAndTriggerHeld(BaseController controller)
        => controller != null
            && SafeRead(() => controller.GetAButton())
            && SafeRead(() => controller.GetPrimaryInteractionButton());

    private bool PollQuickPhoto()
    {
        var binding = _settings.QuickPhoto;
        if (binding == QuickPhotoBinding.Off)
            return false;

        // The BAndTrigger arm reads B + Trigger on the left controller. Its B-button read is what
        // the summary labels Y.
        var pressed = binding switch
        {
            QuickPhotoBinding.LeftThumbstick => StickDown(Player.LeftController),
            QuickPhotoBinding.RightThumbstick => StickDown(Player.RightController),
            QuickPhotoBinding.BAndTrigger => BAndTriggerHeld(Player.LeftController),
            QuickPhotoBinding.AAndTrigger => AAndTriggerHeld(Player.LeftController),
            _ => StickHeld(Player.LeftController) && StickHeld(Player.RightController),
        };
        // Combo photo bindings are face-button chords, not thumbstick clicks,
        // so they must not feed the stick-click suppressor.
        var stickBinding = binding != QuickPhotoBinding.BAndTrigger
            && binding != QuickPhotoBinding.AAndTrigger;
        if (pressed && stickBinding)
            _stickChordHeld = true;
        if (!_photoLatch.Poll(pressed, Time.unscaledTimeAsDouble))
            return false;

        var status = PhotoRequested?.Invoke() ?? "Photo capture is unavailable.";
        ModLog.Info("Quick photo: " + status);
        return true;
    }

    /// <summary>
    /// Drives a camera owned by another player. Trigger and preset are sent to
    /// the owner as commands; freeze toggles the local freeze on the replica.
    /// </summary>
    private void TickBorrowedCamera(bool chordConsumed)
    {
        // With no live replica held, any borrowed state is dropped and nothing is suppressed.
        var replica = _replicas?.FindHeldCamera();
        if (replica == null || !replica.IsAlive)
        {
            ForgetBorrowedCamera();
            return;
        }

        // A resolved controller is required before anything is forwarded.
        var controller = ResolveController(replica.GetHoldingHand());
        // Without a controller, this frame neither advances the latches nor suppresses player
        // buttons.
        if (controller == null)
            return;

        // Only the trigger is blocked on a new grab. Freeze and preset read one-frame down events,
        // so a reset is enough for them.
        if (!ReferenceEquals(replica, _lastBorrowedCamera))
        {
            // Ask the owner for the camera's current state when a new camera
            // is taken in hand.
            _lastBorrowedCamera = replica;
            _triggerLatch.Reset();
            _freezeLatch.Reset();
            _presetLatch.Reset();
            _triggerLatch.BlockUntilCooldownFrom(Time.unscaledTimeAsDouble);
            // Sent once per newly held replica, not every frame.
            FusionPropNetwork.SendCameraCommand(replica.EntityId, CameraCommand.RequestState);
        }

        var now = Time.unscaledTimeAsDouble;
        var aDown = SafeRead(() => controller.GetAButtonDown());
        var bDown = SafeRead(() => controller.GetBButtonDown());
        var trigger = SafeRead(() => controller.GetPrimaryInteractionButton());

        var freezeDown = _settings.FreezeButton == FreezeButton.A ? aDown : bDown;
        var presetDown = _settings.FreezeButton == FreezeButton.A ? bDown : aDown;

        // As with an own camera, the swap or photo chord consumes the buttons it used.
        if (chordConsumed)
        {
            ConsumeChord(trigger, now);
            return;
        }

        if (_triggerLatch.Poll(trigger, now))
        {
            FusionPropNetwork.SendCameraCommand(replica.EntityId, CameraCommand.ToggleRecord);
            ModLog.Debug(() => $"Asked {replica.CreatorName}'s camera to toggle recording.");
        }

        if (_freezeLatch.Poll(freezeDown, now))
        {
            // Freeze stays local to the replica. No command is sent to the owner.
            var frozen = replica.ToggleLocalFreeze();
            ModLog.Debug(() => $"{replica.CreatorName}'s camera frozen = {frozen}");
        }

        if (_presetLatch.Poll(presetDown, now))
            FusionPropNetwork.SendCameraCommand(replica.EntityId, CameraCommand.CyclePreset);

        // Presses used to steer the camera must not also act on the player.
        SuppressPlayerButtons(held: true);
    }

    /// <summary>
    /// Clears the camera's action latches after a swap or photo chord. The trigger latch sees the
    /// chord's trigger at once, so a trigger still held next frame is not a new press.
    /// </summary>
    private void ConsumeChord(bool trigger, double now)
    {
        _triggerLatch.Reset();
        _triggerLatch.Poll(trigger, now);
        _freezeLatch.Reset();
        _presetLatch.Reset();
        SuppressPlayerButtons(held: true);
    }

    private void ForgetBorrowedCamera()
    {
        // Returns early when nothing was borrowed, so jumping is re-enabled only once per release.
        if (_lastBorrowedCamera == null)
            return;
        _triggerLatch.Reset();
        _freezeLatch.Reset();
        _presetLatch.Reset();
        _lastBorrowedCamera = null;
        SuppressPlayerButtons(held: false);
    }

    private void HandleTrigger(CinematicCameraInstance camera)
    {
        _recorder.ToggleRecording(camera);
    }

    private void HandleFreeze(CinematicCameraInstance camera)
    {
        camera.ToggleFrozen();
        ModLog.Debug(() => $"Camera {camera.Id} frozen = {camera.IsFrozen}");
    }

    private void HandlePreset(CinematicCameraInstance camera)
    {
        // The refusal reason is shown on the camera for 3 seconds, and the preset stays unchanged.
        if (!PresetCycle.CanChange(_recorder.IsRecording, _settings.AllowPresetChangeWhileRecording, out var reason))
        {
            camera.ShowMessage(reason, 3f);
            return;
        }

        var selected = camera.CyclePreset();
        // The setting is saved on every cycle, not batched.
        _settings.CurrentPreset = selected;
        _settings.Save();
    }

    /// <summary>
    /// Clears the thumbstick click flags on both controllers so a click that
    /// belongs to a chord does not also reach the game's own menu. Failures are
    /// swallowed because this runs inside the per-frame tick.
    /// </summary>
    private static void SuppressThumbstickClicks()
    {
        ZeroThumbstickClick(Player.LeftController);
        ZeroThumbstickClick(Player.RightController);
    }

    private static void ZeroThumbstickClick(BaseController controller)
    {
        if (controller == null)
            return;
        try
        {
            // Both the down and up edges are cleared so neither half of the click reaches the
            // game.
            controller._thumbstickDown = false;
            controller._thumbstickUp = false;
        }
        catch
        {
            // The flags are an optimisation; losing them must never throw
            // inside the per-frame tick.
        }
    }

    private CinematicCameraInstance FindHeldCamera(out BaseController controller)
    {
        controller = null;
        // The first live, held camera whose hand resolves to a controller wins. With two held,
        // registry order decides.
        foreach (var camera in _registry.Cameras)
        {
            if (camera == null || !camera.IsAlive || !camera.IsHeld)
                continue;

            var hand = camera.HoldingHand;
            if (hand == null)
                continue;

            controller = ResolveController(hand);
            if (controller != null)
                return camera;
        }
        return null;
    }

    /// <summary>
    /// Maps the holding hand to its physical controller: the left controller
    /// for a left hand, the right controller otherwise.
    /// </summary>
    private static BaseController ResolveController(Hand hand)
    {
        try
        {
            // Any handedness other than LEFT maps to the right controller.
            return hand.handedness == Handedness.LEFT ? Player.LeftController : Player.RightController;
        }
        catch (System.Exception ex)
        {
            ModLog.Debug(() => "Could not resolve a controller for the holding hand: " + ModLog.Describe(ex));
            return null;
        }
    }

    /// <summary>
    /// Any exception reads as not pressed, so a failing read never fires an action.
    /// </summary>
    private static bool SafeRead(System.Func<bool> read)
    {
        try
        {
            return read();
        }
        catch
        {
            return false;
        }
    }
}
