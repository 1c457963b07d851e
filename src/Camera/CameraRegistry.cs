/*
 * Keeps the live cameras in one list in spawn order and hands out their ids. Every operation that
 * takes a camera out of the list also disposes it, so a camera is released by the registry rather
 * than by whoever removed it. Changed fires after `Add` and after any removal that actually
 * dropped something, and not when nothing changed. The lookups skip null or dead entries, and
 * `ResolveActive` depends on the list staying in insertion order.
 */
using System;
using System.Collections.Generic;
using BonelabCinematicCamera.Core;
using UnityEngine;

namespace BonelabCinematicCamera.Camera;

/// <summary>
/// The authoritative list of live cameras. Everything else asks the registry rather than holding its
/// own lists, so every consumer sees the same single source of truth.
/// </summary>
public sealed class CameraRegistry : IDisposable
{
    private readonly List<CinematicCameraInstance> _cameras = new();
    /// <summary>
    /// Starts at 1 and only increases, so an id is never reused within one registry, even after its
    /// camera is removed.
    /// </summary>
    private int _nextId = 1;

    public event Action? Changed;

    public int Count => _cameras.Count;
    public IReadOnlyList<CinematicCameraInstance> Cameras => _cameras;

    public void Add(CinematicCameraInstance camera)
    {
        if (camera == null)
        {
            return;
        }

        _cameras.Add(camera);
        // Fires on every successful add. Duplicates are not checked, so the same instance can be
        // added twice.
        Changed?.Invoke();
    }

    /// <summary>
    /// Independent of the list: ids are not reused when cameras leave, so with ids 1 to 3 issued
    /// and all removed, the next id is still 4.
    /// </summary>
    public int NextId() => _nextId++;

    /// <summary>Drops cameras whose rigs were destroyed.</summary>
    public int PruneDestroyed()
    {
        var removed = 0;
        // Walks backwards so `RemoveAt` does not shift the indices still to be visited.
        for (var i = _cameras.Count - 1; i >= 0; i--)
        {
            var camera = _cameras[i];
            if (camera == null || !camera.IsAlive)
            {
                // A dead camera is still disposed, so whatever it holds is released even though
                // its rig is already gone.
                camera?.Dispose();
                _cameras.RemoveAt(i);
                removed++;
            }
        }

        if (removed > 0)
        {
            ModLog.Debug(() => $"Pruned {removed} destroyed camera(s).");
            Changed?.Invoke();
        }

        return removed;
    }

    public bool Remove(CinematicCameraInstance? camera)
    {
        if (camera == null)
        {
            return false;
        }

        // `List.Remove` drops only the first match, and the camera is disposed only when it was
        // actually in the list.
        if (!_cameras.Remove(camera))
        {
            return false;
        }

        camera.Dispose();
        Changed?.Invoke();
        return true;
    }

    public int RemoveAll()
    {
        var count = _cameras.Count;
        for (var i = _cameras.Count - 1; i >= 0; i--)
        {
            // Every camera is disposed before the list is cleared.
            _cameras[i]?.Dispose();
        }

        _cameras.Clear();
        if (count > 0)
        {
            // The count is taken before clearing so the event and the return value reflect what
            // was removed.
            Changed?.Invoke();
        }

        return count;
    }

    /// <summary>Removes only the cameras networked through Fusion; the others are left alone.</summary>
    public int RemoveFusionNetworked()
    {
        var removed = 0;
        for (var i = _cameras.Count - 1; i >= 0; i--)
        {
            var camera = _cameras[i];
            if (camera != null && camera.IsFusionNetworked)
            {
                camera.Dispose();
                _cameras.RemoveAt(i);
                removed++;
            }
        }

        if (removed > 0)
        {
            Changed?.Invoke();
        }

        return removed;
    }

    public CinematicCameraInstance? FindNearest(Vector3 point)
    {
        CinematicCameraInstance? best = null;
        var bestDistance = float.MaxValue;
        foreach (var camera in _cameras)
        {
            if (camera == null || !camera.IsAlive)
            {
                continue;
            }

            var distance = (camera.Transform.position - point).sqrMagnitude;
            if (distance < bestDistance)
            {
                bestDistance = distance;
                best = camera;
            }
        }

        return best;
    }

    /// <summary>
    /// The camera the display should currently switch to: the most recent one held in a hand, otherwise
    /// the most recently spawned live camera.
    /// </summary>
    public CinematicCameraInstance? ResolveActive()
    {
        // Searches from newest to oldest. With cameras A, B and C where only A is held, A wins
        // over the newer C.
        for (var i = _cameras.Count - 1; i >= 0; i--)
        {
            var camera = _cameras[i];
            if (camera != null && camera.IsAlive && camera.IsHeld)
            {
                return camera;
            }
        }

        // With nothing held, the newest live camera wins.
        for (var i = _cameras.Count - 1; i >= 0; i--)
        {
            var camera = _cameras[i];
            if (camera != null && camera.IsAlive)
            {
                return camera;
            }
        }

        return null;
    }

    public bool Contains(CinematicCameraInstance? camera) => camera != null && _cameras.Contains(camera);

    public void Dispose() => RemoveAll();
}
