// Stand-in for the LabFusion multiplayer mod (not the real mod): RPC table and networked spawning.
using System;
using System.Collections.Generic;
using System.Reflection;
using LabFusion.Entities;
using LabFusion.Marrow.Pool;
using LabFusion.Network;
using UnityEngine;

namespace LabFusion.Marrow.Pool
{
    /// <summary>What to spawn: a crate barcode.</summary>
    public sealed class Spawnable
    {
        public string Barcode;
    }

    public static class LocalAssetSpawner
    {
        public static Spawnable CreateSpawnable(string barcode) => new Spawnable { Barcode = barcode };
    }
}

namespace LabFusion.RPC
{
    public static class RpcManager
    {
        /// <summary>Static methods that received RPCs run, by hash.</summary>
        public static Dictionary<long, MethodInfo> HashToMethod { get; } = new Dictionary<long, MethodInfo>();

        /// <summary>True while a received RPC runs.</summary>
        public static bool InvokingRpc { get; set; }

        internal static void Invoke(long hash, object[] parameters)
        {
            if (!HashToMethod.TryGetValue(hash, out MethodInfo method)) return;
            InvokingRpc = true;
            try
            {
                method.Invoke(null, parameters);
            }
            catch (Exception ex)
            {
                FusionSession.Log("RPC 0x" + hash.ToString("X") + " failed: " + (ex.InnerException ?? ex).Message);
            }
            finally
            {
                InvokingRpc = false;
            }
        }
    }

    public static class NetworkAssetSpawner
    {
        public class SpawnRequestInfo
        {
            public Spawnable Spawnable;
            public Vector3 Position;
            public Quaternion Rotation;
            // The mod sets none: it learns of the spawn through OnSpawnFinished.
            public Delegate SpawnCallback;
            public bool SpawnEffect;
            public EntitySource SpawnSource;
        }

        public class DespawnRequestInfo
        {
            public ushort EntityID;
            public bool DespawnEffect;
        }

        /// <summary>The tracker the next spawn of this process carries; each spawn moves it on.</summary>
        private static uint _lastTrackedSpawnable;

        /// <summary>Asks the host to spawn the crate in every process, owned by this player.</summary>
        public static void Spawn(SpawnRequestInfo info)
        {
            if (info?.Spawnable == null || string.IsNullOrEmpty(info.Spawnable.Barcode))
            {
                throw new ArgumentException("Nothing to spawn.");
            }
            uint tracker = _lastTrackedSpawnable++;
            FusionSession.RequestSpawn(info.Spawnable.Barcode, info.Position, info.Rotation, tracker);
        }

        /// <summary>Asks the host to remove the entity and its object in every process.</summary>
        public static void Despawn(DespawnRequestInfo info)
        {
            FusionSession.RequestDespawn(info.EntityID);
        }
    }
}
