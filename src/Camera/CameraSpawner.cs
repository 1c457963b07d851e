/*
 * Spawns a camera after a fixed run of checks: assets rebuilt if needed, no spawn already in
 * flight, cooldown elapsed, camera limit, player rig present and a resolvable pose. A connected
 * Fusion session takes priority over the grab mode. The Fusion and crate paths finish in
 * callbacks: they return Pending, set `_spawnPending` until the callback clears it, and report the
 * final outcome through SpawnCompleted. The native path builds the rig immediately and returns the
 * final result. Both callbacks converge on `BuildFromCrate`, which adapts the spawned object,
 * registers it with the registry and optionally puts it in a hand.
 */
using System;
using BoneLib;
using BonelabCinematicCamera.Core;
using BonelabCinematicCamera.Fusion;
using BonelabCinematicCamera.Util;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using UnityEngine;

namespace BonelabCinematicCamera.Camera;

/// <summary>
/// Pending counts as success but carries no camera. The caller must wait for SpawnCompleted to get
/// the real outcome of an asynchronous spawn.
/// </summary>
public readonly struct SpawnResult
{
    public bool Success { get; }
    public CinematicCameraInstance? Camera { get; }
    public string Message { get; }

    private SpawnResult(bool success, CinematicCameraInstance? camera, string message)
    {
        Success = success;
        Camera = camera;
        Message = message;
    }

    public static SpawnResult Ok(CinematicCameraInstance camera, string message) => new(true, camera, message);
    public static SpawnResult Pending(string message) => new(true, null, message);
    public static SpawnResult Fail(string message) => new(false, null, message);
}

/// <summary>
/// Spawns new cameras: through a shared Fusion prop when connected, otherwise from the configured
/// chassis crate or as a native rig, depending on the grab mode.
/// </summary>
public sealed class CameraSpawner
{
    /// <summary>
    /// Measured in unscaled time, so slow motion or pause does not stretch or freeze the cooldown.
    /// </summary>
    private const float SpawnCooldownSeconds = 0.4f;

    private readonly ModSettings _settings;
    private readonly CameraAssets _assets;
    private readonly HandleAssets _handleAssets;
    private readonly CameraRegistry _registry;
    private readonly PlayerReference _player;
    /// <summary>
    /// True from the start of an asynchronous spawn until its callback or its immediate failure
    /// clears it. While it is set, every further `Spawn` call is refused.
    /// </summary>
    private bool _spawnPending;
    /// <summary>
    /// Negative infinity makes the first comparison `now - (-inf) = +inf`, so the very first spawn
    /// never trips the cooldown.
    /// </summary>
    private float _lastSpawnTime = float.NegativeInfinity;

    public CameraSpawner(ModSettings settings, CameraAssets assets, HandleAssets handleAssets, CameraRegistry registry, PlayerReference player)
    {
        _settings = settings;
        _assets = assets;
        _handleAssets = handleAssets;
        _registry = registry;
        _player = player;
    }

    /// <summary>
    /// Raised only by the Fusion and crate callbacks. A native spawn returns its final result
    /// directly and does not raise this.
    /// </summary>
    public event Action<SpawnResult>? SpawnCompleted;

    public SpawnResult Spawn(SpawnPlacement placement)
    {
        // A level load can sweep hidden objects, which would leave the mesh and materials dead while
        // still reporting as loaded. Verify them here, at the point of use, and rebuild on demand.
        if (!_assets.EnsureLoaded())
        {
            return SpawnResult.Fail("Camera model is unavailable: " + (_assets.LoadError ?? "the shared assets could not be rebuilt"));
        }

        var now = Time.unscaledTime;

        // Clicking the create action in rapid succession would register several crates at the same
        // spot and undo the limit check below, so spawning is serialised and rate-limited.
        if (_spawnPending)
        {
            return SpawnResult.Fail("A camera is still being spawned.");
        }

        if (now - _lastSpawnTime < SpawnCooldownSeconds)
        {
            return SpawnResult.Fail("Spawning too quickly; try again in a moment.");
        }

        // Destroyed rigs are pruned first so they do not count towards the limit. For example,
        // three cameras with one destroyed and a limit of 3 still allows a spawn.
        _registry.PruneDestroyed();
        if (_registry.Count >= _settings.MaxCameras)
        {
            return SpawnResult.Fail($"Camera limit reached ({_settings.MaxCameras}). Remove one first.");
        }

        if (!_player.IsValid)
        {
            return SpawnResult.Fail("Player rig not found yet. Wait for the level to finish loading.");
        }

        if (!TryResolvePose(placement, out var position, out var rotation, out var poseFailure))
        {
            return SpawnResult.Fail(poseFailure);
        }

        // Stamped only after every check has passed, so a refused attempt does not restart the
        // cooldown.
        _lastSpawnTime = now;

        if (FusionCompatibility.IsConnected)
        {
            return SpawnFromFusion(placement, position, rotation);
        }

        // Any grab mode other than Native takes the crate path.
        return _settings.GrabMode switch
        {
            GrabMode.Native => SpawnNative(placement, position, rotation),
            _ => SpawnFromCrate(placement, position, rotation),
        };
    }

    private SpawnResult SpawnFromFusion(SpawnPlacement placement, Vector3 position, Quaternion rotation)
    {
        var barcode = _settings.ChassisBarcode;
        var creator = FusionCompatibility.LocalUsername;
        // Set before the request; it is cleared either below on an immediate failure or in
        // `OnFusionSpawned`.
        _spawnPending = true;

        if (FusionPropNetwork.TrySpawn(
            barcode,
            position,
            rotation,
            FusionPropKind.Camera,
            creator,
            (root, entityId, error) => OnFusionSpawned(root, entityId, error, placement, barcode, creator),
            out var immediateFailure))
        {
            return SpawnResult.Pending("Spawning shared Fusion camera...");
        }

        _spawnPending = false;
        return SpawnResult.Fail("Could not spawn a shared Fusion camera: " + immediateFailure);
    }

    private void OnFusionSpawned(GameObject? spawned, ushort entityId, string? error, SpawnPlacement placement, string barcode, string? creatorUsername)
    {
        _spawnPending = false;
        SpawnResult result;

        try
        {
            // An entity id of 0 is treated as no network entity, matching the default of 0 that
            // `BuildFromCrate` uses for non-networked cameras.
            if (!string.IsNullOrEmpty(error) || spawned == null || entityId == 0)
            {
                result = SpawnResult.Fail("Fusion camera spawn failed: " + (error ?? $"the chassis '{barcode}' did not produce a network entity"));
            }
            else
            {
                result = BuildFromCrate(spawned, placement, entityId, creatorUsername);
            }
        }
        catch (Exception ex)
        {
            ModLog.Error("Adapting the Fusion camera donor failed.", ex);
            // If adapting throws after the entity exists, the entity is despawned so no unadapted
            // networked prop is left behind.
            if (entityId != 0)
            {
                FusionPropNetwork.TryDespawn(entityId, out _);
            }
            result = SpawnResult.Fail("Fusion camera spawn failed: " + ModLog.Describe(ex));
        }

        ModLog.Info(result.Message);
        SpawnCompleted?.Invoke(result);
    }

    private SpawnResult SpawnFromCrate(SpawnPlacement placement, Vector3 position, Quaternion rotation)
    {
        var barcode = _settings.ChassisBarcode;
        _spawnPending = true;

        try
        {
            HelperMethods.SpawnCrate(
                barcode,
                position,
                rotation,
                Vector3.one,
                false,
                spawned => OnCrateSpawned(spawned, placement, barcode));

            // The crate is delivered later through the callback, so only Pending can be reported
            // here.
            return SpawnResult.Pending("Spawning camera...");
        }
        catch (Exception ex)
        {
            _spawnPending = false;
            ModLog.Error($"Spawning the chassis crate '{barcode}' failed.", ex);
            return SpawnResult.Fail("Could not spawn the camera chassis: " + ModLog.Describe(ex));
        }
    }

    private void OnCrateSpawned(GameObject spawned, SpawnPlacement placement, string barcode)
    {
        _spawnPending = false;
        SpawnResult result;

        try
        {
            if (spawned == null)
            {
                // A null object in the callback means the barcode produced nothing, so the message
                // points the user to the chassis barcode and grab mode settings.
                result = SpawnResult.Fail($"The chassis barcode '{barcode}' did not spawn. Set a different one under Camera > Chassis Barcode, or switch Grab Mode to Native.");
            }
            else
            {
                result = BuildFromCrate(spawned, placement);
            }
        }
        catch (Exception ex)
        {
            ModLog.Error("Adapting the spawned chassis failed.", ex);
            result = SpawnResult.Fail("Camera spawn failed: " + ModLog.Describe(ex));
        }

        ModLog.Info(result.Message);
        SpawnCompleted?.Invoke(result);
    }

    private SpawnResult BuildFromCrate(GameObject spawned, SpawnPlacement placement, ushort fusionEntityId = 0, string? creatorUsername = null)
    {
        // The name uses the count before registration: with two cameras the new one is `_3`. Names
        // can repeat after removals, whereas the `Id` from `NextId` does not.
        spawned.name = $"CinematicCamera_{_registry.Count + 1}";

        var grab = CrateChassis.Adapt(spawned, _settings, out _);

        var layout = new CameraLayout(_assets.ModelBounds, _settings.ModelScale);
        // Crate chassis get a grab volume 1.25 times the collider size, while native rigs below
        // use exactly the collider size.
        CrateChassis.EnsureGrabVolume(spawned, grab, layout.Centre, layout.ColliderSize * 1.25f, CrateChassis.MinimumCameraGrabVolume);

        // ownsRoot is false here and true for native roots.
        var camera = new CinematicCameraInstance(_registry.NextId(), _settings, _assets, _player, spawned, grab, layout, ownsRoot: false, _handleAssets, creatorUsername, fusionEntityId);
        _registry.Add(camera);

        // An InFront spawn stays at the resolved pose. Either hand placement tries to attach the
        // camera to that hand.
        if (placement != SpawnPlacement.InFront)
        {
            TryPlaceInHand(camera, placement == SpawnPlacement.RightHand);
        }

        return SpawnResult.Ok(camera, $"Camera spawned ({_registry.Count}/{_settings.MaxCameras}). Chassis: {_settings.ChassisBarcode}");
    }

    private SpawnResult SpawnNative(SpawnPlacement placement, Vector3 position, Quaternion rotation)
    {
        try
        {
            var layout = new CameraLayout(_assets.ModelBounds, _settings.ModelScale);

            var root = new GameObject($"CinematicCamera_{_registry.Count + 1}");
            root.SetActive(false);
            root.transform.position = position;
            root.transform.rotation = rotation;
            // The same interactable layer is passed to the obstacle mask in `TryResolvePose`, so
            // the spawn sweep and the rig's own layer agree.
            root.layer = GrabSystem.ResolveInteractableLayer();

            var components = GrabSystem.Attach(root, layout, _settings);
            CrateChassis.EnsureGrabVolume(root, components, layout.Centre, layout.ColliderSize, CrateChassis.MinimumCameraGrabVolume);

            var camera = new CinematicCameraInstance(_registry.NextId(), _settings, _assets, _player, root, components, layout, ownsRoot: true, _handleAssets, null, 0);
            _registry.Add(camera);

            if (placement != SpawnPlacement.InFront)
            {
                TryPlaceInHand(camera, placement == SpawnPlacement.RightHand);
            }

            // A native rig that ended up without a grip still counts as spawned, but the message
            // explains why it cannot be picked up.
            var message = components != null && components.IsGrabbable
                ? "Camera spawned."
                : "Camera spawned, but it is not grabbable: " + (components?.Warning ?? "no grip attached");

            ModLog.Info($"{message} (id {camera.Id}, {_registry.Count}/{_settings.MaxCameras})");
            return SpawnResult.Ok(camera, message);
        }
        catch (Exception ex)
        {
            ModLog.Error("Camera spawn failed.", ex);
            return SpawnResult.Fail("Spawn failed: " + ModLog.Describe(ex));
        }
    }

    /// <summary>
    /// Resolves the pose a new camera will spawn at. Failures are returned as a message rather than
    /// thrown, because they are ordinary outcomes rather than exceptional.
    /// </summary>
    private bool TryResolvePose(SpawnPlacement placement, out Vector3 position, out Quaternion rotation, out string? reason)
    {
        // Every out value is assigned up front, so each return path leaves them defined.
        position = default;
        rotation = Quaternion.identity;
        reason = null;

        switch (placement)
        {
            case SpawnPlacement.InFront:
            {
                var origin = _player.HeadPosition;
                var forward = _player.HeadFlatForward;
                var distance = _settings.SpawnDistance;

                // With a spawn distance of 1.0 and a height offset of 0.2, the target is 1 unit
                // along the flat head forward and 0.2 above head height.
                var target = origin + forward * distance + new Vector3(0f, _settings.SpawnHeightOffset, 0f);

                // Pull the requested point back in front of any wall between the player and it, rather
                // than spawning inside geometry.
                var mask = BonelabCinematicCamera.Camera.Presets.ObstacleAvoidance.BuildObstacleMask(GrabSystem.ResolveInteractableLayer());
                // A mask of 0 skips the sweep. For a hit at 0.5 the safe distance is 0.5 - 0.18 =
                // 0.32. A hit at 0.3 gives 0.12, which is clamped up to 0.2 even though that may
                // still be close to the wall.
                if (mask != 0 && TrySphereCast(origin, 0.12f, forward, out var hit, distance, mask))
                {
                    var safeDistance = Mathf.Max(0.2f, hit.distance - 0.18f);
                    target = origin + forward * safeDistance + new Vector3(0f, _settings.SpawnHeightOffset, 0f);
                }

                position = target;
                // Uses the flat forward, so the camera spawns level and facing the way the player
                // looks.
                rotation = Quaternion.LookRotation(forward, Vector3.up);
                return true;
            }

            case SpawnPlacement.RightHand:
            case SpawnPlacement.LeftHand:
            // Placement values other than InFront fall through here, and anything but RightHand
            // resolves to the left hand.
            default:
            {
                var hand = placement == SpawnPlacement.RightHand ? Player.RightHand : Player.LeftHand;
                if (hand == null)
                {
                    reason = "That hand is not available right now.";
                    return false;
                }

                // Starts 5 cm ahead of the hand. Rotation follows the head rather than the hand,
                // so the camera faces where the player looks.
                position = hand.transform.position + hand.transform.forward * 0.05f;
                rotation = Quaternion.LookRotation(_player.HeadFlatForward, Vector3.up);
                return true;
            }
        }
    }

    /// <summary>
    /// Sweeps with the non-allocating overload into a shared buffer and returns the nearest solid hit
    /// that is not part of a cinematic rig.
    /// </summary>
    public static bool TrySphereCast(Vector3 origin, float radius, Vector3 direction, out RaycastHit hit, float maxDistance, int mask)
    {
        hit = default;
        try
        {
            // The buffer holds 16 results, so any further hits are dropped. Results are not
            // sorted, which is why the loop tracks the nearest itself.
            var hitCount = Physics.SphereCastNonAlloc(origin, radius, direction, PlacementHits, maxDistance, mask, QueryTriggerInteraction.Ignore);
            var nearest = float.PositiveInfinity;
            for (var i = 0; i < hitCount; i++)
            {
                var h = PlacementHits[i];
                // Keeps only enabled, non-trigger colliders that are closer than the best hit
                // found so far.
                if (h.collider == null || !h.collider.enabled || h.collider.isTrigger || h.distance >= nearest)
                {
                    continue;
                }

                // Skip any cinematic presentation that slipped through the mask - most importantly the
                // new camera's own colliders, which would otherwise report a blocking hit on itself.
                if (h.transform != null && CrateChassis.IsCinematicPresentation(h.transform))
                {
                    continue;
                }

                nearest = h.distance;
                hit = h;
            }

            // True only if at least one hit survived the filters. Otherwise the out hit stays
            // default.
            return nearest != float.PositiveInfinity;
        }
        catch (Exception ex)
        {
            ModLog.Debug(() => $"Spawn placement sweep failed: {ModLog.Describe(ex)}");
            return false;
        }
    }

    /// <summary>
    /// Shared by every call and never resized. Only the 16 entries are reused between sweeps.
    /// </summary>
    private static readonly Il2CppStructArray<RaycastHit> PlacementHits = new(16);

    private static void TryPlaceInHand(CinematicCameraInstance camera, bool rightHand)
    {
        var hand = rightHand ? Player.RightHand : Player.LeftHand;
        // A rig without a grab component or grip cannot be attached, so the method returns quietly
        // and the camera stays at its spawn pose.
        var grip = camera.Grab?.Grip;
        if (hand == null || grip == null)
        {
            return;
        }

        try
        {
            // Hand.AttachObject takes the object that carries the Grip component.
            hand.AttachObject(grip.gameObject);

            // `AttachObject` is followed by `HasAttachedObject` to confirm that the attach
            // actually took.
            if (hand.HasAttachedObject())
            {
                ModLog.Debug(() => $"Camera {camera.Id} attached to the {(rightHand ? "right" : "left")} hand.");
                return;
            }
        }
        catch (Exception ex)
        {
            ModLog.Debug(() => $"Hand attach failed: {ModLog.Describe(ex)}");
        }

        // Reached both when the attach did not take and when it threw. The camera remains at its
        // spawn pose near the hand.
        ModLog.Info("The camera could not be placed directly into the hand; it was spawned within reach instead.");
    }
}
