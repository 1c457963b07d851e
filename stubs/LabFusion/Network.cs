// Stand-in for the LabFusion multiplayer mod (not the real mod): session state, message relay and RPC data.
using System;
using System.Runtime.CompilerServices;
using LabFusion.Entities;
using UnityEngine;

namespace LabFusion.Network
{
    public static class NetworkInfo
    {
        public static bool HasServer => FusionSession.HasServer;
        public static bool IsHost => FusionSession.HasServer && FusionSession.IsHost;
    }

    /// <summary>A remote method call: the key into RpcManager.HashToMethod and its arguments.</summary>
    public class RPCMethodData
    {
        public long MethodHash;
        public object[] Parameters;
    }

    public static class NativeMessageTag
    {
        public static readonly byte RPCMethod = 1;
    }

    public sealed class MessageRoute
    {
    }

    public static class CommonMessageRoutes
    {
        public static readonly MessageRoute ReliableToOtherClients = new MessageRoute();
    }

    public static class MessageRelay
    {
        /// <summary>Sends an RPC to every other player of the session; it runs in their Update.</summary>
        public static void RelayNative<T>(T data, byte tag, MessageRoute route)
        {
            if (tag != NativeMessageTag.RPCMethod || data is not RPCMethodData rpc || route == null)
            {
                throw new NotSupportedException("Only RPC method data can be relayed.");
            }
            FusionSession.SendRpc(rpc);
        }
    }

    public sealed class SpawnData
    {
        public string Barcode;
        public uint TrackerID;
    }

    public sealed class SpawnResponseData
    {
        public byte OwnerID;
        public ushort EntityID;
        public SpawnData SpawnData;
    }

    public static class SpawnResponseMessage
    {
        /// <summary>
        /// Runs in every process once the spawned crate exists: registers its entity. Mods patch
        /// it, so it is never inlined.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public static void OnSpawnFinished(SpawnResponseData response, GameObject spawned)
        {
            NetworkEntityManager.IDManager.RegisteredEntities.Add(new NetworkEntity(response.EntityID, response.OwnerID, response.SpawnData, spawned));
        }
    }
}
