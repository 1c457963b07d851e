using System;
using BonelabCinematicCamera.Core;
using UnityEngine;

namespace BonelabCinematicCamera.Camera
{
    /// <summary>
    /// Makes grabbable cameras stop bumping into the player who is holding them, through
    /// Physics.IgnoreCollision exemptions against the player's rig colliders. Every change to the
    /// player's collider set raises a generation counter so the exemptions are re-applied.
    /// </summary>
    public static class PlayerPassThrough
    {
        private const float RefreshInterval = 5f;

        /// <summary>
        /// One shared empty array, so "no player colliders" is always Length == 0 and never null.
        /// </summary>
        private static readonly Collider[] NoColliders = new Collider[0];

        private static Collider[] _playerColliders = NoColliders;
        private static int _rigId;
        private static float _nextRefresh = -1f;

        /// <summary>
        /// Starts at 1, so a stored generation of 0 never counts as current.
        /// </summary>
        private static int _generation = 1;

        /// <summary>
        /// Something outside changed the exemptions (grabber released, camera destroyed);
        /// re-apply everywhere on the next tick.
        /// </summary>
        public static void Invalidate() => _generation++;

        /// <summary>
        /// Level-load cleanup. Drops the cached player colliders and forces a re-apply.
        /// </summary>
        public static void Reset()
        {
            _playerColliders = NoColliders;
            _rigId = 0;
            _nextRefresh = -1f;
            _generation++;
        }

        /// <summary>
        /// Applies or removes the exemption for one camera's grabbable colliders. Cheap no-op
        /// when the camera is already in the requested state at the current generation.
        /// </summary>
        public static void Apply(GrabComponents components, GameObject root, bool enabled)
        {
            if (components == null)
                return;

            // Must run before the up-to-date check because a refresh raises the generation.
            RefreshPlayerColliders();

            if (components.PassThroughGeneration == _generation && components.PassThroughApplied == enabled)
                return;

            if (components.SolidColliders == null)
                GrabSystem.CaptureSolidColliders(components, root);

            Collider[] solids = components.SolidColliders;

            if (solids == null)
                return;

            // Enabling with no player colliders returns without stamping, so it is retried on the
            // next call; removal still goes through and stamps.
            if (_playerColliders.Length == 0 && enabled)
                return;

            int pairs = 0;

            for (int i = 0; i < solids.Length; i++)
            {
                Collider solid = solids[i];

                if (solid == null)
                    continue;

                for (int j = 0; j < _playerColliders.Length; j++)
                {
                    Collider player = _playerColliders[j];

                    // A collider can't be exempted from itself. This skip covers a camera collider
                    // that also appears in the rig's collider set.
                    if (player == null || ReferenceEquals(player, solid))
                        continue;

                    try
                    {
                        Physics.IgnoreCollision(solid, player, enabled);
                        pairs++;
                    }
                    catch (Exception ex)
                    {
                        ModLog.Debug(() => "Could not set a player collision exemption: " + ModLog.Describe(ex));
                    }
                }
            }

            // Stamped even if some pairs threw; those pairs wait for the next generation.
            components.PassThroughGeneration = _generation;
            components.PassThroughApplied    = enabled;

            ModLog.Debug(() => $"Player pass-through {(enabled ? "applied" : "removed")} " +
                              $"across {pairs} collider pairs.");
        }

        /// <summary>
        /// Re-collects the player's collider set at most once per <see cref="RefreshInterval"/>,
        /// no matter how many cameras are being applied.
        /// </summary>
        private static void RefreshPlayerColliders()
        {
            // After Reset, _nextRefresh is -1, so the next call always refreshes.
            if (_nextRefresh > 0f && Time.time < _nextRefresh)
                return;

            // Set before the read so a failing read also waits the full interval before retrying.
            _nextRefresh = Time.time + RefreshInterval;

            try
            {
                var rig = BoneLib.Player.RigManager;

                if (rig == null || rig.gameObject == null)
                {
                    if (_playerColliders.Length != 0)
                    {
                        _playerColliders = NoColliders;
                        _rigId = 0;
                    }

                    // Every refresh path raises the generation, even with an unchanged rig, so
                    // every camera re-applies at most once per interval.
                    _generation++;

                    return;
                }

                int rigId = rig.GetInstanceID();

                Collider[] colliders = rig.gameObject.GetComponentsInChildren<Collider>(true);

                // Logs only when the rig instance changes, not on each periodic refresh.
                if (rigId != _rigId)
                {
                    ModLog.Info($"Player rig collision set refreshed: {colliders.Length} colliders.");
                    _rigId = rigId;
                }

                _playerColliders = colliders ?? NoColliders;
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Could not read the player's colliders: " + ModLog.Describe(ex));

                _playerColliders = NoColliders;
                _rigId = 0;
            }

            _generation++;
        }
    }
}
