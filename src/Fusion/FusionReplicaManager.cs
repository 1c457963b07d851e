/*
 * Keeps one local replica per remote networked prop, keyed by its entity id, and routes network
 * traffic to it. The constructor subscribes to five FusionPropNetwork events. A ready descriptor
 * builds a Gallery or Camera replica unless the root already carries a presentation. Later gallery
 * state, video frame and camera state payloads are looked up by entity id and applied to the
 * matching replica. Tick must be called each frame to advance live replicas and drop dead ones. A
 * session reset or Dispose disposes every replica and clears the RemoteGalleryPlayback cache, and
 * Dispose also unsubscribes.
 */
using System;
using System.Collections.Generic;
using BonelabCinematicCamera.Camera;
using BonelabCinematicCamera.Core;
using BonelabCinematicCamera.Gallery;
using UnityEngine;

namespace BonelabCinematicCamera.Fusion;

/// <summary>
/// The manager owns the replicas it stores: every path that removes one from the dictionary
/// disposes it first.
/// </summary>
public sealed class FusionReplicaManager : IDisposable
{
    private readonly ModSettings _settings;
    private readonly CameraAssets _cameraAssets;
    private readonly GalleryAssets _galleryAssets;
    private readonly HandleAssets _handleAssets;
    /// <summary>
    /// Maps a network entity id to its replica, so each id has at most one replica at a time.
    /// </summary>
    private readonly Dictionary<ushort, FusionPropReplica> _replicas = new();
    /// <summary>
    /// Set once by Dispose; Tick, FindHeld and every event handler check it, so events arriving
    /// after teardown do nothing.
    /// </summary>
    private bool _disposed;

    public FusionReplicaManager(
        ModSettings? settings,
        CameraAssets cameraAssets,
        GalleryAssets galleryAssets,
        HandleAssets handleAssets)
    {
        _handleAssets = handleAssets;
        _settings = settings ?? throw new ArgumentNullException(nameof(settings));
        _cameraAssets = cameraAssets ?? throw new ArgumentNullException(nameof(cameraAssets));
        _galleryAssets = galleryAssets ?? throw new ArgumentNullException(nameof(galleryAssets));

        // These are static events, so they keep this instance reachable until Dispose removes the
        // handlers.
        FusionPropNetwork.RemotePropReady += OnRemotePropReady;
        FusionPropNetwork.GalleryStateReceived += OnGalleryStateReceived;
        FusionPropNetwork.GalleryFrameReceived += OnGalleryFrameReceived;
        FusionPropNetwork.CameraStateReceived += OnCameraStateReceived;
        FusionPropNetwork.SessionReset += OnSessionReset;
    }

    public int Count => _replicas.Count;
    public IReadOnlyCollection<FusionPropReplica> Replicas => _replicas.Values;

    /// <summary>The remote Gallery replica currently held by the local avatar, if
    /// any.</summary>
    public FusionPropReplica? FindHeldGallery()
        => FindHeld(FusionPropKind.Gallery);

    /// <summary>The remote camera replica currently held by the local avatar, if
    /// any.</summary>
    public FusionPropReplica? FindHeldCamera()
        => FindHeld(FusionPropKind.Camera);

    /// <summary>
    /// Returns the first live replica of the requested kind whose IsHeldByLocalPlayer reports true;
    /// when several match, dictionary enumeration order decides which one is returned.
    /// </summary>
    private FusionPropReplica? FindHeld(FusionPropKind kind)
    {
        if (_disposed || _replicas.Count == 0)
        {
            return null;
        }

        foreach (FusionPropReplica replica in _replicas.Values)
        {
            if (replica is not null
                && replica.IsAlive
                && replica.Kind == kind
                && replica.IsHeldByLocalPlayer())
            {
                return replica;
            }
        }

        return null;
    }

    public void Tick()
    {
        if (_disposed || _replicas.Count == 0)
        {
            return;
        }

        float deltaTime = Time.deltaTime;
        // Created lazily, so a frame with no dead replicas allocates nothing; keys are removed
        // after the loop because a Dictionary cannot be modified while it is being enumerated.
        List<ushort>? deadEntityIds = null;

        foreach (KeyValuePair<ushort, FusionPropReplica> pair in _replicas)
        {
            FusionPropReplica replica = pair.Value;
            if (replica is null || !replica.IsAlive)
            {
                // A dead replica is still disposed before its entry is dropped.
                replica?.Dispose();
                (deadEntityIds ??= new()).Add(pair.Key);
                continue;
            }

            replica.Tick(deltaTime);
        }

        if (deadEntityIds is not null)
        {
            for (int i = 0; i < deadEntityIds.Count; i++)
            {
                _replicas.Remove(deadEntityIds[i]);
            }
        }
    }

    private void OnRemotePropReady(FusionPropDescriptor descriptor)
    {
        if (_disposed || descriptor.Root == null)
        {
            return;
        }

        // The root already has the mod's own camera mount or gallery body, or a replica child
        // built earlier, so no second presentation is attached.
        if (HasPresentation(descriptor.Root, descriptor.Kind))
        {
            return;
        }

        // An existing entry is kept only when it is alive and points at the same root; otherwise
        // it is disposed and replaced, for example when the same id arrives with a new root
        // object.
        if (_replicas.TryGetValue(descriptor.EntityId, out FusionPropReplica? existing))
        {
            if (existing is not null && existing.IsAlive && existing.Root == descriptor.Root)
            {
                return;
            }

            existing?.Dispose();
            _replicas.Remove(descriptor.EntityId);
        }

        try
        {
            // Any kind other than Gallery is built as a camera replica.
            FusionPropReplica? replica = descriptor.Kind == FusionPropKind.Gallery
                ? FusionPropReplica.CreateGallery(
                    descriptor.EntityId,
                    descriptor.Root,
                    descriptor.CreatorName,
                    _settings,
                    _galleryAssets,
                    _handleAssets)
                : FusionPropReplica.CreateCamera(
                    descriptor.EntityId,
                    descriptor.Root,
                    descriptor.CreatorName,
                    _settings,
                    _cameraAssets,
                    _handleAssets);

            // A null result means the build did not complete; leftover replica children are
            // destroyed and the network layer forgets the id, the same as the catch path below.
            if (replica is null)
            {
                CleanupPartialPresentation(descriptor.Root, descriptor.Kind);
                FusionPropNetwork.ForgetRemote(descriptor.EntityId);
                return;
            }

            _replicas[descriptor.EntityId] = replica;
            ModLog.Info($"Fusion replica ready: {descriptor.Kind} {descriptor.EntityId} " +
                        $"owned by '{descriptor.CreatorName}'.");
        }
        catch (Exception ex)
        {
            CleanupPartialPresentation(descriptor.Root, descriptor.Kind);
            FusionPropNetwork.ForgetRemote(descriptor.EntityId);
            ModLog.Error($"Could not build remote {descriptor.Kind} {descriptor.EntityId}.", ex);
        }
    }

    private void OnGalleryStateReceived(GalleryStatePayload state)
    {
        if (_disposed || state is null)
        {
            return;
        }

        // Payloads for ids with no replica are dropped silently, so state arriving before the prop
        // is ready is not queued.
        if (_replicas.TryGetValue(state.EntityId, out FusionPropReplica? replica))
        {
            replica?.ApplyGalleryState(state);
        }
    }

    private void OnGalleryFrameReceived(GalleryFramePayload frame)
    {
        if (_disposed || frame is null)
        {
            return;
        }

        if (_replicas.TryGetValue(frame.EntityId, out FusionPropReplica? replica))
        {
            replica?.ApplyVideoFrame(frame);
        }
    }

    private void OnCameraStateReceived(CameraStatePayload state)
    {
        if (_disposed || state is null)
        {
            return;
        }

        if (_replicas.TryGetValue(state.EntityId, out FusionPropReplica? replica))
        {
            replica?.ApplyCameraState(state);
        }
    }

    private void OnSessionReset(string reason)
    {
        if (_disposed)
        {
            return;
        }

        ClearReplicas();
        ModLog.Debug(() => "Fusion replica session cleared: " + reason);
    }

    /// <summary>
    /// Disposes each replica before clearing the map, then empties the static RemoteGalleryPlayback
    /// cache as well.
    /// </summary>
    private void ClearReplicas()
    {
        foreach (FusionPropReplica replica in _replicas.Values)
        {
            replica?.Dispose();
        }

        _replicas.Clear();
        RemoteGalleryPlayback.ClearCache();
    }

    /// <summary>
    /// Destroys every descendant, inactive ones included, whose name exactly matches the replica
    /// root name for the given kind; Unity destroys them at the end of the frame, and errors are
    /// only logged at debug level so this never throws into the build path.
    /// </summary>
    private static void CleanupPartialPresentation(GameObject? root, FusionPropKind kind)
    {
        if (root == null)
        {
            return;
        }

        string targetName = kind == FusionPropKind.Camera
            ? "FusionCameraReplica"
            : "FusionGalleryReplica";

        try
        {
            var transforms = root.GetComponentsInChildren<Transform>(true);
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform? transform = transforms[i];
                if (transform == null || transform.gameObject == null)
                {
                    continue;
                }

                if (string.Equals(transform.gameObject.name, targetName, StringComparison.Ordinal))
                {
                    UnityEngine.Object.Destroy(transform.gameObject);
                }
            }
        }
        catch (Exception ex)
        {
            ModLog.Debug(() => "Partial Fusion replica cleanup failed: " + ModLog.Describe(ex));
        }
    }

    /// <summary>True when the root already carries the mod's presentation
    /// children or a replica root, so no second replica is built for it.</summary>
    private static bool HasPresentation(GameObject root, FusionPropKind kind)
    {
        try
        {
            var transforms = root.GetComponentsInChildren<Transform>(true);
            // Names are compared exactly and case-sensitively against every GameObject under the
            // root, including the root itself and inactive children; finding either name is
            // enough.
            string expected = kind == FusionPropKind.Camera
                ? "CinematicCameraMount"
                : "GalleryBodyMesh";
            string ownProxyRoot = kind == FusionPropKind.Camera
                ? "FusionCameraReplica"
                : "FusionGalleryReplica";
            for (int i = 0; i < transforms.Length; i++)
            {
                Transform? transform = transforms[i];
                if (transform == null || transform.gameObject == null)
                {
                    continue;
                }

                string name = transform.gameObject.name;
                if (string.Equals(name, expected, StringComparison.Ordinal)
                    || string.Equals(name, ownProxyRoot, StringComparison.Ordinal))
                {
                    return true;
                }
            }
        }
        catch
        {
            // Falling back to building a replica is safer when the object
            // cannot be enumerated.
        }

        return false;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }

        // Setting the flag first makes a repeated Dispose call return immediately.
        _disposed = true;
        FusionPropNetwork.RemotePropReady -= OnRemotePropReady;
        FusionPropNetwork.GalleryStateReceived -= OnGalleryStateReceived;
        FusionPropNetwork.GalleryFrameReceived -= OnGalleryFrameReceived;
        FusionPropNetwork.CameraStateReceived -= OnCameraStateReceived;
        FusionPropNetwork.SessionReset -= OnSessionReset;
        // Replicas are cleared after unsubscribing, so no further ready event can add a new one
        // once they are gone.
        ClearReplicas();
    }
}
