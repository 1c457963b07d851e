/*
 * Manages one physical video gallery board that the player can spawn in front of their head,
 * either as a local object or, while a Fusion session is connected, as a networked prop. Spawn
 * either builds the board at once or sends a shared spawn request; in the shared case the board is
 * built later in OnSharedSpawned, and _spawnPending blocks spawning and removal until then. Tick
 * prunes destroyed boards, detects grab and release edges, pauses playback while the recorder is
 * busy, and turns the holding hand's buttons into board actions through per-button latches. When
 * no local board is held, the same latches send commands to a remote player's gallery replica that
 * this player holds. Changed fires whenever visible state shifts.
 */
using System;
using BoneLib;
using BonelabCinematicCamera.Camera;
using BonelabCinematicCamera.Camera.Presets;
using BonelabCinematicCamera.Core;
using BonelabCinematicCamera.Fusion;
using BonelabCinematicCamera.Input;
using BonelabCinematicCamera.Quest;
using BonelabCinematicCamera.Recording;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BonelabCinematicCamera.Gallery;

public sealed class VideoGalleryManager : IDisposable
{
    private readonly ModSettings _settings;
    private readonly GalleryAssets _assets;
    private readonly HandleAssets _handleAssets;
    private readonly AndroidStorage _storage;
    private readonly PlayerReference _player;
    private readonly RecordingCoordinator _recorder;

    /// <summary>
    /// Null when no board exists, but it can also hold a board whose IsAlive is false until
    /// PruneDestroyed or Remove disposes it.
    /// </summary>
    private VideoGalleryBoard _board;
    private FusionReplicaManager _replicaManager;
    /// <summary>
    /// True between the shared spawn request and its callback; Spawn and Remove refuse while it is
    /// set, and Status reports it ahead of the board's own status.
    /// </summary>
    private bool _spawnPending;
    /// <summary>
    /// Network entity id of a shared board; 0 means the board is local or absent, and only a
    /// non-zero id is despawned through Fusion.
    /// </summary>
    private ushort _fusionEntityId;
    /// <summary>
    /// Held state from the previous Tick, compared with the current one to find grab and release
    /// edges.
    /// </summary>
    private bool _wasHeld;
    /// <summary>
    /// Recorder busy state from the previous Tick, so resuming happens only on the first tick after
    /// a take ends.
    /// </summary>
    private bool _recorderWasBusy;
    private bool _disposed;
    /// <summary>
    /// Remote replica driven on the last remote tick; a different replica resets the latches so
    /// presses don't carry over between galleries.
    /// </summary>
    private FusionPropReplica _lastRemoteGallery;

    /// <summary>
    /// Each mapped button has its own latch, and the local board path and the remote replica path
    /// share these same four latches.
    /// </summary>
    private readonly ButtonLatch _trigger = new(0.35f);
    private readonly ButtonLatch _primaryFace = new(0.30f);
    private readonly ButtonLatch _secondaryFace = new(0.35f);
    private readonly ButtonLatch _hud = new(0.25f);

    public VideoGalleryManager(
        ModSettings settings,
        GalleryAssets assets,
        HandleAssets handleAssets,
        AndroidStorage storage,
        PlayerReference player,
        RecordingCoordinator recorder)
    {
        _settings = settings;
        _assets = assets;
        _handleAssets = handleAssets;
        _storage = storage;
        _player = player;
        _recorder = recorder;
    }

    /// <summary>
    /// Until this is set, TickRemoteReplicaInput returns at once, so remote galleries get no input.
    /// </summary>
    public void SetReplicaManager(FusionReplicaManager replicaManager)
    {
        _replicaManager = replicaManager;
    }

    public event Action Changed;

    /// <summary>
    /// A board reference that is no longer alive counts as not spawned, so the properties below
    /// fall back to false or 0.
    /// </summary>
    public bool IsSpawned => _board != null && _board.IsAlive;

    public bool IsPlaying => IsSpawned && _board.IsPlaying;

    public bool IsFrozen => IsSpawned && _board.IsFrozen;

    public int ClipCount => IsSpawned ? _board.ClipCount : 0;

    public string Status => _spawnPending ? "Spawning shared gallery" : (IsSpawned ? _board.Status : "Not spawned");

    /// <summary>
    /// Checks run in order and the first failure is returned as a message. PruneDestroyed runs
    /// first so that a board destroyed elsewhere does not block a respawn.
    /// </summary>
    public string Spawn()
    {
        if (_disposed) return "The video gallery is shutting down.";
        PruneDestroyed();
        if (_spawnPending) return "A shared video gallery is still being spawned.";
        if (IsSpawned) return "The video gallery is already spawned.";
        if (!_player.IsValid) return "Player rig not found yet. Wait for the level to finish loading.";
        if (!_assets.EnsureLoaded()) return "Gallery model is unavailable: " + (_assets.LoadError ?? "asset load failed");
        if (string.IsNullOrEmpty(_storage.OutputDirectory)) return "The recording folder is unavailable.";

        try
        {
            var forward = _player.HeadFlatForward;
            var spawnPosition = ResolveSpawnPosition(forward);
            var rotation = Quaternion.LookRotation(forward, Vector3.up);
            // With a Fusion connection no board is created here; SpawnShared returns at once and
            // the board arrives through OnSharedSpawned.
            if (FusionCompatibility.IsConnected)
            {
                return SpawnShared(spawnPosition, rotation);
            }

            _board = new VideoGalleryBoard(_settings, _assets, _handleAssets, _storage.OutputDirectory, spawnPosition, rotation);
            _wasHeld = false;
            Changed?.Invoke();
            ModLog.Info("Physical video gallery spawned. Grab it to browse recordings.");
            return "Video gallery spawned. Grab the board to open it.";
        }
        catch (Exception ex)
        {
            // Rolls back a half-built local board so IsSpawned stays false after a failure.
            _board?.Dispose();
            _board = null;
            ModLog.Error("Video gallery spawn failed.", ex);
            return "Gallery spawn failed: " + ModLog.Describe(ex);
        }
    }

    /// <summary>
    /// _spawnPending is set before TrySpawn, so if the callback runs during TrySpawn its reset is
    /// not overwritten afterwards. The creator name is read once and captured, so the callback and
    /// the board get the same value.
    /// </summary>
    private string SpawnShared(Vector3 position, Quaternion rotation)
    {
        var creator = FusionCompatibility.LocalUsername;
        _spawnPending = true;
        if (!FusionPropNetwork.TrySpawn(
            _settings.ChassisBarcode,
            position,
            rotation,
            FusionPropKind.Gallery,
            creator,
            (root, entityId, error) => OnSharedSpawned(root, entityId, creator, error),
            out var error))
        {
            // A request that was refused never calls back, so the pending flag must be cleared
            // here.
            _spawnPending = false;
            return "Could not spawn a shared gallery: " + error;
        }

        Changed?.Invoke();
        return "Spawning shared Fusion gallery...";
    }

    private void OnSharedSpawned(GameObject root, ushort entityId, string creator, string error)
    {
        _spawnPending = false;
        // The manager was disposed while the request was in flight, so the new entity is despawned
        // rather than left in the session with no owner.
        if (_disposed)
        {
            if (entityId != 0) FusionPropNetwork.TryDespawn(entityId, out _);
            return;
        }

        try
        {
            // An error text, a null root or entity id 0 each count as failure; no board is created
            // and _fusionEntityId stays 0.
            if (!string.IsNullOrEmpty(error) || root == null || entityId == 0)
            {
                ModLog.Warn("Shared gallery spawn failed: " + (error ?? "Fusion did not return a network entity."));
                Changed?.Invoke();
                return;
            }

            // Adapts the spawned network root into the board's components; the report is only
            // logged.
            var components = CrateChassis.Adapt(root, _settings, out var chassisReport);
            _board = new VideoGalleryBoard(_settings, _assets, _handleAssets, _storage.OutputDirectory, root, components, creator, entityId);
            _fusionEntityId = entityId;
            _wasHeld = false;
            ModLog.Info("Shared Fusion video gallery spawned. Chassis: " + chassisReport);
        }
        catch (Exception ex)
        {
            _board?.Dispose();
            _board = null;
            _fusionEntityId = 0;
            // The entity already exists on the network, so it is despawned when adapting it fails.
            FusionPropNetwork.TryDespawn(entityId, out _);
            ModLog.Error("Adapting the shared gallery donor failed.", ex);
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// Places the board 0.82 units ahead of the head and 0.10 below it. A sphere cast of radius
    /// 0.20 along forward pulls it back to 0.10 short of the first obstacle, never closer than
    /// 0.45. For example, a hit at 0.70 gives 0.60, and a hit at 0.50 gives max(0.45, 0.40) = 0.45.
    /// If the mask is 0, nothing is hit or the check throws, the full 0.82 is used.
    /// </summary>
    private Vector3 ResolveSpawnPosition(Vector3 forward)
    {
        var head = _player.HeadPosition;
        var maxDistance = 0.82f;
        try
        {
            var obstacleMask = ObstacleAvoidance.BuildObstacleMask(GrabSystem.ResolveInteractableLayer());
            if (obstacleMask != 0
                && CameraSpawner.TrySphereCast(head, 0.20f, forward, out var hit, 0.82f, obstacleMask))
            {
                maxDistance = Mathf.Max(0.45f, hit.distance - 0.10f);
            }
        }
        catch (Exception ex)
        {
            ModLog.Debug(() => "Gallery obstacle check failed: " + ModLog.Describe(ex));
        }

        return head + (forward * maxDistance) - new Vector3(0.0f, 0.10f, 0.0f);
    }

    public string Refresh()
    {
        if (!IsSpawned) return "Spawn the video gallery first.";
        return _board.RefreshCatalog();
    }

    /// <summary>
    /// These wrappers all refuse when no live board exists; the playback and selection calls also
    /// pass the recorder's busy state to the board.
    /// </summary>
    public string TogglePlayback()
    {
        if (!IsSpawned) return "Spawn the video gallery first.";
        return _board.TogglePlayback(_recorder.IsBusy);
    }

    public string ToggleFreeze()
    {
        if (!IsSpawned) return "Spawn the video gallery first.";
        return _board.ToggleFreeze();
    }

    public string ReturnToMainMenu()
    {
        if (!IsSpawned) return "Spawn the video gallery first.";
        return _board.ReturnToMainMenu();
    }

    public string Previous()
    {
        if (!IsSpawned) return "Spawn the video gallery first.";
        return _board.MoveSelection(-1, _recorder.IsBusy);
    }

    public string Next()
    {
        if (!IsSpawned) return "Spawn the video gallery first.";
        return _board.MoveSelection(1, _recorder.IsBusy);
    }

    /// <summary>
    /// Same board call as ReturnToMainMenu.
    /// </summary>
    public string Back()
    {
        if (!IsSpawned) return "Spawn the video gallery first.";
        return _board.ReturnToMainMenu();
    }

    public string ToggleFavourite()
    {
        if (!IsSpawned) return "Spawn the video gallery first.";
        return _board.ToggleFavouriteSelected();
    }

    /// <summary>
    /// A dead but non-null board is still disposed here. The board is released before despawning,
    /// and if the despawn fails the board and its entity id are kept so Remove can be retried.
    /// </summary>
    public string Remove()
    {
        if (_spawnPending) return "Wait for the shared gallery to finish spawning first.";
        if (!IsSpawned)
        {
            _board?.Dispose();
            _board = null;
            return "The video gallery is not spawned.";
        }

        _board.ForceRelease();
        if (_fusionEntityId != 0 && !FusionPropNetwork.TryDespawn(_fusionEntityId, out var error))
        {
            return "Could not remove the shared gallery: " + error;
        }

        _board.Dispose();
        _board = null;
        _fusionEntityId = 0;
        _wasHeld = false;
        SuppressPlayerButtons(false);
        Changed?.Invoke();
        return "Video gallery removed.";
    }

    /// <summary>
    /// The board still ticks while not held; only the controller input then goes to the remote
    /// replica path instead.
    /// </summary>
    public void Tick(float deltaTime)
    {
        if (_disposed) return;
        PruneDestroyed();

        if (!IsSpawned)
        {
            TickRemoteReplicaInput();
            return;
        }

        var held = _board.IsHeld;
        if (held && !_wasHeld)
        {
            ResetInput();
            _lastRemoteGallery = null;
            _trigger.BlockUntilCooldownFrom(Time.unscaledTimeAsDouble);
            ModLog.Info(_board.Open());
            Changed?.Invoke();
        }
        else if (!held && _wasHeld)
        {
            // On release, jump is re-enabled because suppression only runs while the board is
            // held.
            _board.OnReleased();
            ResetInput();
            SuppressPlayerButtons(false);
            Changed?.Invoke();
        }

        _wasHeld = held;
        if (_recorder.IsBusy)
        {
            _board.PauseForRecording();
        }
        // The first tick after the take ends resumes a clip that was not paused by the user.
        else if (_recorderWasBusy)
        {
            _board.ResumeAfterRecording();
        }
        _recorderWasBusy = _recorder.IsBusy;
        _board.Tick(deltaTime);

        if (!held)
        {
            TickRemoteReplicaInput();
            return;
        }

        // If the holding hand cannot be resolved, the right controller is tried, then the left;
        // with neither, this tick reads no input.
        var controller = ResolveController(_board.HoldingHand);
        if (controller == null)
        {
            controller = SafeGet(() => Player.RightController) ?? SafeGet(() => Player.LeftController);
        }

        if (controller == null) return;

        var now = Time.unscaledTimeAsDouble;
        // SafeRead turns a throwing read into false. The face buttons count while held as well as
        // on the press frame, and the latches decide when a press fires.
        var trigger = SafeRead(() => controller.GetPrimaryInteractionButton());
        var primaryFace = SafeRead(() => controller.GetAButtonDown() || controller.GetAButton());
        var secondaryFace = SafeRead(() => controller.GetBButtonDown() || controller.GetBButton());
        var stickClick = SafeRead(() => controller.GetThumbStickDown());

        if (_trigger.Poll(trigger, now))
        {
            LogAction(_board.TogglePlayback(_recorder.IsBusy));
        }
        if (_primaryFace.Poll(primaryFace, now))
        {
            // The A button depends on context: while playing or paused, shown by the flag or by
            // the status text prefix, it returns to the menu; otherwise it moves the selection
            // forward by one.
            if (_board.IsPlaying || _board.Status.StartsWith("Playing") || _board.Status.StartsWith("Paused"))
            {
                LogAction(_board.ReturnToMainMenu());
            }
            else
            {
                LogAction(_board.MoveSelection(1, _recorder.IsBusy));
            }
        }
        if (_secondaryFace.Poll(secondaryFace, now))
        {
            LogAction(_board.ToggleFreeze());
        }
        if (_hud.Poll(stickClick, now))
        {
            LogAction(_board.ToggleHud());
        }

        // Runs on every held tick so A and B presses drive the gallery rather than jumping or
        // other rig actions.
        SuppressPlayerButtons(true);
    }

    /// <summary>
    /// With false, only jump is re-enabled; the controller button fields are left as they are. With
    /// true, jump is disabled and the rig's cached A-button state for both controllers is cleared.
    /// Exceptions are only logged at debug level.
    /// </summary>
    private static void SuppressPlayerButtons(bool held)
    {
        try
        {
            var rig = Player.RigManager;
            if (rig == null) return;

            var remapRig = rig.remapHeptaRig;
            var controllerRig = rig.controllerRig;

            if (!held)
            {
                if (remapRig != null) remapRig.jumpEnabled = true;
                return;
            }

            if (remapRig != null)
            {
                remapRig.jumpEnabled = false;
                remapRig._jumping = false;
            }

            if (controllerRig != null)
            {
                controllerRig._primaryAButton = false;
                controllerRig._primaryAButtonDown = false;
                controllerRig._primaryAButtonUp = false;
                controllerRig._secondaryAButton = false;
                controllerRig._secondaryAButtonDown = false;
                controllerRig._secondaryAButtonUp = false;
            }
        }
        catch (Exception ex)
        {
            ModLog.Debug(() => "Input suppression note: " + ModLog.Describe(ex));
        }
    }

    /// <summary>
    /// Handles a board destroyed outside this class: it is disposed and its entity id dropped
    /// without a Fusion despawn, and jump is restored.
    /// </summary>
    private void PruneDestroyed()
    {
        if (_board == null || _board.IsAlive) return;
        _board.Dispose();
        _board = null;
        _fusionEntityId = 0;
        _wasHeld = false;
        SuppressPlayerButtons(false);
        Changed?.Invoke();
    }

    private void ResetInput()
    {
        _trigger.Reset();
        _primaryFace.Reset();
        _secondaryFace.Reset();
        _hud.Reset();
    }

    /// <summary>
    /// A null hand gives null; any handedness other than LEFT maps to the right controller.
    /// </summary>
    private static BaseController ResolveController(Hand hand)
    {
        if (hand == null) return null;
        try
        {
            return hand.handedness == Il2CppSLZ.Marrow.Interaction.Handedness.LEFT
                ? Player.LeftController
                : Player.RightController;
        }
        catch (Exception ex)
        {
            ModLog.Debug(() => "Gallery controller resolve failed: " + ModLog.Describe(ex));
            return null;
        }
    }

    /// <summary>
    /// Any exception from the getter becomes null, so a fallback chain with ?? can continue.
    /// </summary>
    private static BaseController SafeGet(Func<BaseController> getter)
    {
        try { return getter?.Invoke(); }
        catch { return null; }
    }

    /// <summary>
    /// A null reader or a throwing reader both read as not pressed.
    /// </summary>
    private static bool SafeRead(Func<bool> reader)
    {
        try { return reader != null && reader(); }
        catch { return false; }
    }

    /// <summary>
    /// Empty messages are neither logged nor announce a change.
    /// </summary>
    private void LogAction(string message)
    {
        if (string.IsNullOrEmpty(message)) return;
        ModLog.Info(message);
        Changed?.Invoke();
    }

    /// <summary>
    /// Releases the board from the hand without disposing it.
    /// </summary>
    public void ForceRelease()
    {
        _board?.ForceRelease();
    }

    /// <summary>Drops every board reference without touching Fusion.</summary>
    public void ResetFusionSession()
    {
        // Does nothing for a purely local board with no pending spawn; otherwise it drops the
        // board and clears all shared and input state.
        if (_fusionEntityId == 0 && !_spawnPending) return;
        _board?.ForceRelease();
        _board?.Dispose();
        _board = null;
        _fusionEntityId = 0;
        _spawnPending = false;
        _wasHeld = false;
        _lastRemoteGallery = null;
        SuppressPlayerButtons(false);
        ResetInput();
        Changed?.Invoke();
    }

    /// <summary>
    /// Safe to call more than once. A shared entity is despawned before the board is disposed; a
    /// spawn still pending is handled by OnSharedSpawned, which sees _disposed. Changed is not
    /// raised here.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_fusionEntityId != 0)
        {
            FusionPropNetwork.TryDespawn(_fusionEntityId, out _);
        }
        _board?.Dispose();
        _board = null;
        _fusionEntityId = 0;
        _spawnPending = false;
        _wasHeld = false;
        SuppressPlayerButtons(false);
    }

    /// <summary>
    /// Sends commands for a remote gallery replica held by this player. Freeze is toggled only on
    /// the local replica and is not sent, and the thumbstick is not mapped here.
    /// </summary>
    private void TickRemoteReplicaInput()
    {
        if (_replicaManager == null) return;
        var gallery = _replicaManager.FindHeldGallery();
        // Buttons are restored only if a remote gallery was being driven, so a plain tick with no
        // replica does not touch the rig.
        if (gallery == null || !gallery.IsAlive)
        {
            if (_lastRemoteGallery != null) SuppressPlayerButtons(false);
            _lastRemoteGallery = null;
            return;
        }

        if (gallery != _lastRemoteGallery)
        {
            _lastRemoteGallery = gallery;
            ResetInput();
            _trigger.BlockUntilCooldownFrom(Time.unscaledTimeAsDouble);
        }

        var controller = ResolveController(gallery.GetHoldingHand());
        if (controller == null) return;

        var now = Time.unscaledTimeAsDouble;
        var trigger = SafeRead(() => controller.GetPrimaryInteractionButton());
        var primaryFace = SafeRead(() => controller.GetAButtonDown() || controller.GetAButton());
        var secondaryFace = SafeRead(() => controller.GetBButtonDown() || controller.GetBButton());

        if (_trigger.Poll(trigger, now))
        {
            FusionPropNetwork.SendGalleryCommand(gallery.EntityId, GalleryCommand.TogglePlayback);
            ModLog.Info("Sent TogglePlayback to " + gallery.CreatorName + "'s gallery.");
        }
        if (_primaryFace.Poll(primaryFace, now))
        {
            var state = gallery.LastGalleryState;
            // With no received state yet, the A button falls back to NextClip.
            if (state != null && (state.Mode == GalleryNetworkMode.Playing || state.Mode == GalleryNetworkMode.Paused))
            {
                FusionPropNetwork.SendGalleryCommand(gallery.EntityId, GalleryCommand.ReturnToMenu);
                ModLog.Info("Sent ReturnToMenu to " + gallery.CreatorName + "'s gallery.");
            }
            else
            {
                FusionPropNetwork.SendGalleryCommand(gallery.EntityId, GalleryCommand.NextClip);
                ModLog.Info("Sent NextClip to " + gallery.CreatorName + "'s gallery.");
            }
        }
        if (_secondaryFace.Poll(secondaryFace, now))
        {
            var frozen = gallery.ToggleLocalFreeze();
            ModLog.Info($"{gallery.CreatorName}'s gallery frozen = {frozen}.");
        }

        SuppressPlayerButtons(true);
    }
}
