// Stand-in for the LabFusion multiplayer mod (not the real mod): networked entities and players.
using System;
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using LabFusion.Network;
using LabFusion.Player;
using UnityEngine;

namespace LabFusion.Entities
{
    public enum EntitySource
    {
        Player,
    }

    public interface IMarrowEntityExtender
    {
    }

    /// <summary>The extender that ties an entity to its spawned crate.</summary>
    public sealed class NetworkProp : IMarrowEntityExtender
    {
        public NetworkProp(MarrowEntity marrowEntity) { MarrowEntity = marrowEntity; }

        public MarrowEntity MarrowEntity { get; }
    }

    /// <summary>One spawned crate shared by the session: the same ID in every process.</summary>
    public sealed class NetworkEntity
    {
        private readonly List<object> _extenders = new List<object>();

        internal NetworkEntity(ushort id, byte ownerId, SpawnData spawnData, GameObject root)
        {
            ID = id;
            OwnerID = ownerId;
            Barcode = spawnData.Barcode;
            TrackerID = spawnData.TrackerID;
            Root = root;
            SentPosition = root.transform.position;
            SentRotation = root.transform.rotation;
            _extenders.Add(new NetworkProp(root.GetComponent<MarrowEntity>()));
        }

        public ushort ID { get; }
        public byte OwnerID { get; internal set; }
        public bool IsOwner => OwnerID == PlayerIDManager.LocalSmallID;

        /// <summary>The extender that holds the game's entity.</summary>
        public IMarrowEntityExtender Source => (IMarrowEntityExtender)GetExtender(typeof(IMarrowEntityExtender));

        public object GetExtender(Type type) => _extenders.Find(type.IsInstanceOfType);

        internal string Barcode { get; }
        internal uint TrackerID { get; }
        internal GameObject Root { get; }
        internal Vector3 SentPosition { get; set; }
        internal Quaternion SentRotation { get; set; }
        internal bool HeldHere { get; set; }
        internal byte RemoteHolder { get; private set; } = byte.MaxValue;

        private Hand _remoteHand;

        /// <summary>A hand of this process's player is on the prop (any hand but another player's).</summary>
        internal bool IsHeldHere()
        {
            foreach (var host in Root.GetComponentsInChildren<InteractableHost>())
                if (host._hands.Exists(h => h != null && h != _remoteHand)) return true;
            return false;
        }

        /// <summary>Another player's hand on the prop, as their rig holds it in the real game.</summary>
        internal void SetRemoteHold(byte holder, bool held)
        {
            var host = Root != null ? Root.GetComponentInChildren<InteractableHost>() : null;
            if (held && _remoteHand == null && host != null)
            {
                _remoteHand = new GameObject("Remote player hand").AddComponent<Hand>();
                host._hands.Add(_remoteHand);
                RemoteHolder = holder;
            }
            else if (!held && _remoteHand != null && holder == RemoteHolder)
            {
                host?._hands.Remove(_remoteHand);
                UnityEngine.Object.Destroy(_remoteHand.gameObject);
                _remoteHand = null;
                RemoteHolder = byte.MaxValue;
            }
        }
    }

    public sealed class EntityRegistry
    {
        public Dictionary<ushort, NetworkEntity> IDEntityLookup { get; } = new Dictionary<ushort, NetworkEntity>();

        public NetworkEntity GetEntity(ushort id) => IDEntityLookup.TryGetValue(id, out NetworkEntity entity) ? entity : null;

        internal void Add(NetworkEntity entity) => IDEntityLookup[entity.ID] = entity;

        internal NetworkEntity Remove(ushort id) => IDEntityLookup.Remove(id, out NetworkEntity entity) ? entity : null;

        internal void Clear() => IDEntityLookup.Clear();
    }

    public sealed class EntityIDManager
    {
        public EntityRegistry RegisteredEntities { get; } = new EntityRegistry();
    }

    public static class NetworkEntityManager
    {
        public static EntityIDManager IDManager { get; } = new EntityIDManager();

        /// <summary>Makes this player the owner everywhere: its pose now comes from here.</summary>
        public static void TakeOwnership(NetworkEntity entity)
        {
            entity.OwnerID = PlayerIDManager.LocalSmallID;
            FusionSession.SendOwner(entity.ID, entity.OwnerID);
        }
    }

    public sealed class RigRefs
    {
        private readonly bool _local;

        internal RigRefs(bool local) { _local = local; }

        /// <summary>The local player's rig; other players have no rig in this process.</summary>
        public RigManager RigManager
        {
            get
            {
                if (!_local) return null;
                var rigs = UnityEngine.Object.FindObjectsOfType<RigManager>();
                return rigs.Length > 0 ? rigs[0] : null;
            }
        }
    }

    /// <summary>A player of the session.</summary>
    public sealed class NetworkPlayer
    {
        public static readonly List<NetworkPlayer> Players = new List<NetworkPlayer>();

        internal NetworkPlayer(byte id, string username)
        {
            PlayerID = id;
            Username = username;
            RigRefs = new RigRefs(id == PlayerIDManager.LocalSmallID);
        }

        public byte PlayerID { get; }
        public string Username { get; }
        public RigRefs RigRefs { get; }
    }
}
