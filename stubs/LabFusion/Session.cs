// Stand-in for the LabFusion multiplayer mod (not the real mod): a session of processes over TCP.
using System;
using System.Buffers.Binary;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Il2CppSLZ.Marrow.Pool;
using LabFusion.Entities;
using LabFusion.RPC;
using LabFusion.Voice.Unity;
using UnityEngine;

namespace LabFusion.Network
{
    /// <summary>
    /// The host's entry: one process hosts, the others join it. Every message goes through the
    /// host, which relays it; messages are length-prefixed binary frames. Sockets are read on
    /// background threads, and everything they bring is acted on in <see cref="Update"/>, which
    /// the host program calls once a frame on its main thread (before CrateSpawner.Update).
    /// </summary>
    public static class FusionSession
    {
        private enum Kind : byte { Hello = 1, Welcome, Players, Rpc, SpawnRequest, Spawned, Despawn, Owner, Pose, Grab }

        private sealed class Peer
        {
            public TcpClient Client;
            public NetworkStream Stream;
            public byte Id;
            public string Name;
            public int Generation;
            public volatile bool Closed;

            public void Send(byte[] body)
            {
                if (Closed) return;
                var frame = new byte[4 + body.Length];
                BinaryPrimitives.WriteInt32LittleEndian(frame, body.Length);
                body.CopyTo(frame, 4);
                try
                {
                    lock (this) Stream.Write(frame);
                }
                catch (Exception) { Close(); }
            }

            public void Close()
            {
                Closed = true;
                try { Client.Close(); } catch (Exception) { }
            }
        }

        private static readonly ConcurrentQueue<(Peer From, byte[] Body)> Inbox = new();
        private static readonly List<Peer> Clients = new();
        /// <summary>Despawned objects go on the next Update, as the game's pool takes them back, never inside the caller.</summary>
        private static readonly List<GameObject> Despawned = new();
        private static TcpListener _listener;
        private static Peer _server;
        private static bool _isHost;
        private static bool _welcomed;
        private static byte _nextPlayerId;
        private static ushort _nextEntityId;
        private static int _generation;

        /// <summary>This player's name (from the host program's command line); Host and Join set it.</summary>
        public static string PlayerName { get; set; }

        internal static byte LocalId { get; private set; }
        internal static bool HasServer => _isHost || (_server != null && _welcomed);
        internal static bool IsHost => _isHost;

        /// <summary>Hosts a session on the port (0 picks a free one) and returns the port.</summary>
        public static int Host(int port, string playerName, string bindAddress)
        {
            Leave();
            PlayerName = playerName;
            _listener = new TcpListener(IPAddress.Parse(bindAddress), port);
            _listener.Start();
            _isHost = true;
            LocalId = 0;
            _nextPlayerId = 1;
            _nextEntityId = 1;
            NetworkPlayer.Players.Add(new NetworkPlayer(0, playerName));
            var listener = _listener;
            int generation = _generation;
            new Thread(() => AcceptLoop(listener, generation)) { IsBackground = true, Name = "Fusion accept" }.Start();
            int bound = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Log("Hosting on " + bindAddress + ":" + bound + " as " + playerName);
            return bound;
        }

        /// <summary>Connects to a host; the session counts as joined once Update has taken the host's welcome.</summary>
        public static void Join(string address, int port, string playerName)
        {
            Leave();
            PlayerName = playerName;
            var client = new TcpClient { NoDelay = true };
            client.Connect(address, port);
            _server = Open(client);
            _server.Send(Write(Kind.Hello, w => w.Write(playerName ?? "")));
            Log("Joining " + address + ":" + port + " as " + playerName);
        }

        /// <summary>Ends the session: closes every link and forgets players and entities (spawned objects stay).</summary>
        public static void Leave()
        {
            _generation++;
            try { _listener?.Stop(); } catch (Exception) { }
            _listener = null;
            _server?.Close();
            _server = null;
            lock (Clients)
            {
                foreach (Peer peer in Clients) peer.Close();
                Clients.Clear();
            }
            while (Inbox.TryDequeue(out _)) { }
            _isHost = false;
            _welcomed = false;
            LocalId = 0;
            NetworkPlayer.Players.Clear();
            foreach (NetworkEntity entity in NetworkEntityManager.IDManager.RegisteredEntities.IDEntityLookup.Values)
            {
                entity.SetRemoteHold(entity.RemoteHolder, false);
            }
            NetworkEntityManager.IDManager.RegisteredEntities.Clear();
            UnityVoiceReceiver.Instance.Stop();
        }

        /// <summary>
        /// Host hook, once a frame on the main thread: relays and acts on what arrived (RPCs are
        /// invoked here, spawns are queued with the game's CrateSpawner), then sends the pose of
        /// every entity this player owns that moved.
        /// </summary>
        public static void Update()
        {
            foreach (GameObject root in Despawned) UnityEngine.Object.Destroy(root);
            Despawned.Clear();
            while (Inbox.TryDequeue(out var item))
            {
                if (item.From.Generation != _generation) continue;
                try
                {
                    if (item.Body == null) Lost(item.From);
                    else if (_isHost) Route(item.Body, item.From);
                    else Apply(item.Body);
                }
                catch (Exception ex)
                {
                    Log("Message failed: " + ex.Message);
                }
            }

            if (!HasServer) return;
            // A prop the local player takes hold of becomes theirs, and the others see their hand on it.
            foreach (NetworkEntity entity in NetworkEntityManager.IDManager.RegisteredEntities.IDEntityLookup.Values)
            {
                bool held = entity.Root != null && entity.IsHeldHere();
                if (held == entity.HeldHere) continue;
                entity.HeldHere = held;
                if (held && !entity.IsOwner) NetworkEntityManager.TakeOwnership(entity);
                Send(Write(Kind.Grab, w => { w.Write(entity.ID); w.Write(LocalId); w.Write(held); }));
            }
            foreach (NetworkEntity entity in NetworkEntityManager.IDManager.RegisteredEntities.IDEntityLookup.Values)
            {
                if (!entity.IsOwner || entity.Root == null) continue;
                Transform t = entity.Root.transform;
                Vector3 p = t.position;
                Quaternion r = t.rotation;
                if (p.x == entity.SentPosition.x && p.y == entity.SentPosition.y && p.z == entity.SentPosition.z &&
                    r.x == entity.SentRotation.x && r.y == entity.SentRotation.y && r.z == entity.SentRotation.z && r.w == entity.SentRotation.w)
                {
                    continue;
                }
                entity.SentPosition = p;
                entity.SentRotation = r;
                Send(Write(Kind.Pose, w => { w.Write(entity.ID); WritePose(w, p, r); }));
            }
        }

        internal static void SendRpc(RPCMethodData data)
        {
            RequireServer();
            object[] parameters = data.Parameters ?? Array.Empty<object>();
            Send(Write(Kind.Rpc, w =>
            {
                w.Write(data.MethodHash);
                w.Write(parameters.Length);
                foreach (object value in parameters) WriteValue(w, value);
            }));
        }

        internal static void RequestSpawn(string barcode, Vector3 position, Quaternion rotation, uint tracker)
        {
            RequireServer();
            Send(Write(Kind.SpawnRequest, w =>
            {
                w.Write(LocalId);
                w.Write(tracker);
                w.Write(barcode);
                WritePose(w, position, rotation);
            }));
        }

        internal static void RequestDespawn(ushort entityId)
        {
            RequireServer();
            Send(Write(Kind.Despawn, w => w.Write(entityId)));
        }

        internal static void SendOwner(ushort entityId, byte owner)
        {
            RequireServer();
            Send(Write(Kind.Owner, w => { w.Write(entityId); w.Write(owner); }));
        }

        private static void RequireServer()
        {
            if (!HasServer) throw new InvalidOperationException("Not in a Fusion session.");
        }

        /// <summary>A joiner sends to the host; the host routes its own message as if it had arrived.</summary>
        private static void Send(byte[] body)
        {
            if (_isHost) Route(body, null);
            else _server?.Send(body);
        }

        private static void SendToClients(byte[] body, Peer except)
        {
            Peer[] clients;
            lock (Clients) clients = Clients.ToArray();
            foreach (Peer peer in clients)
            {
                if (peer != except && peer.Name != null) peer.Send(body);
            }
        }

        /// <summary>Host only: sends a message to every joiner and acts on it here.</summary>
        private static void Relay(byte[] body)
        {
            SendToClients(body, null);
            Apply(body);
        }

        /// <summary>Host only: relays a message from a joiner (or from the host itself when from is null).</summary>
        private static void Route(byte[] body, Peer from)
        {
            var reader = new BinaryReader(new MemoryStream(body, 1, body.Length - 1));
            switch ((Kind)body[0])
            {
                case Kind.Hello:
                    from.Name = reader.ReadString();
                    from.Id = _nextPlayerId++;
                    from.Send(Write(Kind.Welcome, w => w.Write(from.Id)));
                    NetworkPlayer.Players.Add(new NetworkPlayer(from.Id, from.Name));
                    SendToClients(PlayersMessage(), null);
                    foreach (NetworkEntity entity in NetworkEntityManager.IDManager.RegisteredEntities.IDEntityLookup.Values)
                    {
                        if (entity.Root == null) continue;
                        from.Send(SpawnedMessage(entity.ID, entity.OwnerID, entity.TrackerID, entity.Barcode,
                                                 entity.Root.transform.position, entity.Root.transform.rotation));
                    }
                    Log(from.Name + " joined as player " + from.Id);
                    break;
                case Kind.SpawnRequest:
                    byte owner = reader.ReadByte();
                    uint tracker = reader.ReadUInt32();
                    string barcode = reader.ReadString();
                    ReadPose(reader, out Vector3 position, out Quaternion rotation);
                    byte[] spawned = SpawnedMessage(_nextEntityId++, owner, tracker, barcode, position, rotation);
                    if (_nextEntityId == 0) _nextEntityId = 1;
                    Relay(spawned);
                    break;
                case Kind.Despawn:
                    Relay(body);
                    break;
                default:
                    // RPCs, ownership and poses go to everyone but their sender.
                    SendToClients(body, from);
                    if (from != null) Apply(body);
                    break;
            }
        }

        /// <summary>Acts on a message in this process.</summary>
        private static void Apply(byte[] body)
        {
            var reader = new BinaryReader(new MemoryStream(body, 1, body.Length - 1));
            switch ((Kind)body[0])
            {
                case Kind.Welcome:
                    LocalId = reader.ReadByte();
                    _welcomed = true;
                    Log("Joined as player " + LocalId);
                    break;
                case Kind.Players:
                    NetworkPlayer.Players.Clear();
                    int count = reader.ReadInt32();
                    for (int i = 0; i < count; i++) NetworkPlayer.Players.Add(new NetworkPlayer(reader.ReadByte(), reader.ReadString()));
                    break;
                case Kind.Rpc:
                    long hash = reader.ReadInt64();
                    var parameters = new object[reader.ReadInt32()];
                    for (int i = 0; i < parameters.Length; i++) parameters[i] = ReadValue(reader);
                    RpcManager.Invoke(hash, parameters);
                    break;
                case Kind.Spawned:
                    var response = new SpawnResponseData
                    {
                        EntityID = reader.ReadUInt16(),
                        OwnerID = reader.ReadByte(),
                        SpawnData = new SpawnData { TrackerID = reader.ReadUInt32(), Barcode = reader.ReadString() }
                    };
                    ReadPose(reader, out Vector3 position, out Quaternion rotation);
                    int generation = _generation;
                    CrateSpawner.SpawnLater(response.SpawnData.Barcode, position, rotation, Vector3.one, root =>
                    {
                        if (root == null) return;
                        if (generation != _generation) { UnityEngine.Object.Destroy(root); return; }
                        SpawnResponseMessage.OnSpawnFinished(response, root);
                    });
                    break;
                case Kind.Despawn:
                    NetworkEntity gone = NetworkEntityManager.IDManager.RegisteredEntities.Remove(reader.ReadUInt16());
                    if (gone?.Root != null) Despawned.Add(gone.Root);
                    break;
                case Kind.Owner:
                    NetworkEntity owned = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(reader.ReadUInt16());
                    byte newOwner = reader.ReadByte();
                    if (owned != null) owned.OwnerID = newOwner;
                    break;
                case Kind.Grab:
                    NetworkEntity grabbed = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(reader.ReadUInt16());
                    byte holder = reader.ReadByte();
                    grabbed?.SetRemoteHold(holder, reader.ReadBoolean());
                    break;
                case Kind.Pose:
                    NetworkEntity moved = NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(reader.ReadUInt16());
                    ReadPose(reader, out Vector3 p, out Quaternion r);
                    if (moved == null || moved.IsOwner || moved.Root == null) break;
                    moved.Root.transform.position = p;
                    moved.Root.transform.rotation = r;
                    break;
            }
        }

        private static void Lost(Peer peer)
        {
            if (peer == _server)
            {
                Log("The host closed the session.");
                Leave();
                return;
            }
            bool known;
            lock (Clients) known = Clients.Remove(peer);
            if (!known || peer.Name == null) return;
            NetworkPlayer.Players.RemoveAll(p => p.PlayerID == peer.Id);
            // The player's holds end, and what they owned passes to the host (this process).
            foreach (NetworkEntity entity in NetworkEntityManager.IDManager.RegisteredEntities.IDEntityLookup.Values)
            {
                if (entity.RemoteHolder == peer.Id) Relay(Write(Kind.Grab, w => { w.Write(entity.ID); w.Write(peer.Id); w.Write(false); }));
                if (entity.OwnerID == peer.Id) Relay(Write(Kind.Owner, w => { w.Write(entity.ID); w.Write(LocalId); }));
            }
            SendToClients(PlayersMessage(), null);
            Log(peer.Name + " left");
        }

        private static void AcceptLoop(TcpListener listener, int generation)
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); }
                catch (Exception) { return; }
                client.NoDelay = true;
                lock (Clients)
                {
                    if (generation != _generation) { client.Close(); return; }
                    Clients.Add(Open(client));
                }
            }
        }

        private static Peer Open(TcpClient client)
        {
            var peer = new Peer { Client = client, Stream = client.GetStream(), Generation = _generation };
            new Thread(() => ReadLoop(peer)) { IsBackground = true, Name = "Fusion read" }.Start();
            return peer;
        }

        private static void ReadLoop(Peer peer)
        {
            try
            {
                var reader = new BinaryReader(peer.Stream);
                while (true)
                {
                    int length = reader.ReadInt32();
                    if (length < 1 || length > 64 << 20) break;
                    byte[] body = reader.ReadBytes(length);
                    if (body.Length != length) break;
                    Inbox.Enqueue((peer, body));
                }
            }
            catch (Exception) { }
            Inbox.Enqueue((peer, null));
        }

        private static byte[] PlayersMessage() => Write(Kind.Players, w =>
        {
            w.Write(NetworkPlayer.Players.Count);
            foreach (NetworkPlayer player in NetworkPlayer.Players) { w.Write(player.PlayerID); w.Write(player.Username ?? ""); }
        });

        private static byte[] SpawnedMessage(ushort id, byte owner, uint tracker, string barcode, Vector3 position, Quaternion rotation) =>
            Write(Kind.Spawned, w =>
            {
                w.Write(id);
                w.Write(owner);
                w.Write(tracker);
                w.Write(barcode);
                WritePose(w, position, rotation);
            });

        private static byte[] Write(Kind kind, Action<BinaryWriter> fill)
        {
            var stream = new MemoryStream();
            var writer = new BinaryWriter(stream);
            writer.Write((byte)kind);
            fill(writer);
            writer.Flush();
            return stream.ToArray();
        }

        private static void WritePose(BinaryWriter w, Vector3 p, Quaternion r)
        {
            w.Write(p.x); w.Write(p.y); w.Write(p.z);
            w.Write(r.x); w.Write(r.y); w.Write(r.z); w.Write(r.w);
        }

        private static void ReadPose(BinaryReader r, out Vector3 p, out Quaternion q)
        {
            p = new Vector3(r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
            q = new Quaternion(r.ReadSingle(), r.ReadSingle(), r.ReadSingle(), r.ReadSingle());
        }

        // RPC parameters: the mod sends strings.
        private static void WriteValue(BinaryWriter w, object value)
        {
            if (value is not string s) throw new NotSupportedException("An RPC parameter of type " + value?.GetType().Name + " cannot be sent.");
            w.Write(s);
        }

        private static object ReadValue(BinaryReader r) => r.ReadString();

        internal static void Log(string message) => Console.WriteLine("[LabFusion] " + message);
    }
}
