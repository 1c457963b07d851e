/*
 * Connects this mod to LabFusion multiplayer, reaching every Fusion type and member through
 * reflection and observing spawn completion through a Harmony postfix. Initialize resolves the
 * API, enters six receive handlers into Fusion's RPC hash map and patches spawn completion. Tick,
 * called repeatedly, retries that setup every few seconds while it fails and otherwise drives
 * everything else. A shared prop goes from TrySpawn into PendingSpawns, is matched by tracker ID
 * in OnSpawnFinishedPostfix and becomes a LocalProps entry whose descriptor is rebroadcast;
 * descriptors from other clients wait in PendingRemoteProps until their network entity resolves
 * into RemoteProps. Gallery, camera and frame messages are decoded on receipt, queued under Gate,
 * raised as events from Tick, and cleared by ResetSession on disconnect.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using BonelabCinematicCamera.Core;
using UnityEngine;

namespace BonelabCinematicCamera.Fusion
{
    /// <summary>
    /// All state is static and shared by every caller. The dictionaries, queues, frame assembler
    /// and outgoing frame counter are read and written only while Gate is held, while callbacks,
    /// events and most reflected Fusion calls run after the lock is released.
    /// </summary>
    public static class FusionPropNetwork
    {
        /// <summary>
        /// Matched case-insensitively against the simple names of loaded assemblies by
        /// FindAssembly; when nothing matches, Initialize returns false without logging.
        /// </summary>
        private const string FusionAssemblyName = "LabFusion";
        /// <summary>
        /// Identity of the Harmony instance; the UnpatchAll(string) fallback also receives it, so
        /// that fallback targets patches made under this id.
        /// </summary>
        private const string HarmonyId = "com.bonelabcinematiccamera.fusionprops";
        /// <summary>
        /// In this class it appears only in the log line written when Initialize succeeds.
        /// </summary>
        private const string WireProtocol = "BCCPROP1";
        /// <summary>
        /// Each hash keys one receive handler in Fusion's HashToMethod map and is stamped as
        /// MethodHash on the matching outgoing message, so a sender and a receiver pair up only
        /// when both use the same value for that message type.
        /// </summary>
        private const long DescriptorMethodHash = unchecked((long)4774734042200231985UL);
        private const long GalleryStateMethodHash = 18651304700234801L;
        private const long GalleryCommandMethodHash = 18651304633910321L;
        private const long CameraCommandMethodHash = 18651304633126193L;
        private const long CameraStateMethodHash = 18651304634307633L;
        private const long GalleryFrameMethodHash = 18651304952415281L;
        /// <summary>
        /// Caps both the assembler's tracking of partial frames and the queue of finished frames;
        /// with four finished frames queued, a fifth pushes out the oldest before Tick drains them.
        /// </summary>
        private const int MaximumTrackedIncomingFrames = 4;
        /// <summary>
        /// Every timer below is measured in unscaled seconds from SafeTime.
        /// </summary>
        private const float DescriptorRepeatSeconds = 3f;
        private const float SpawnTimeoutSeconds = 20f;
        private const float ResolveTimeoutSeconds = 30f;
        private const float MissingFusionProbeSeconds = 5f;
        /// <summary>
        /// Bound shared by all five non-frame receive queues, not only descriptors.
        /// </summary>
        private const int MaximumQueuedDescriptors = 128;
        /// <summary>
        /// Together these bound CancelledSpawns by count and by age; an entry older than
        /// CancelledSpawnLifetimeSeconds is pruned by the next Tick.
        /// </summary>
        private const int MaximumCancelledSpawns = 128;
        private const float CancelledSpawnLifetimeSeconds = 30f;

        /// <summary>
        /// Guards every collection and counter below; code holding it calls no callback or event.
        /// </summary>
        private static readonly object Gate = new object();
        /// <summary>
        /// Spawns this client requested and is still waiting on, keyed by the Fusion spawn tracker
        /// value read in TrySpawn.
        /// </summary>
        private static readonly Dictionary<uint, PendingSpawn> PendingSpawns =
            new Dictionary<uint, PendingSpawn>();
        /// <summary>
        /// Trackers of timed-out or reset spawns, remembered so that a completion arriving late can
        /// be recognised and its entity despawned.
        /// </summary>
        private static readonly Dictionary<uint, CancelledSpawn> CancelledSpawns =
            new Dictionary<uint, CancelledSpawn>();
        /// <summary>
        /// Props spawned by this client, keyed by Fusion entity ID; their descriptors are
        /// rebroadcast on the repeat timer.
        /// </summary>
        private static readonly Dictionary<ushort, FusionPropDescriptor> LocalProps =
            new Dictionary<ushort, FusionPropDescriptor>();
        /// <summary>
        /// Props spawned elsewhere whose entity and root have been found locally.
        /// </summary>
        private static readonly Dictionary<ushort, FusionPropDescriptor> RemoteProps =
            new Dictionary<ushort, FusionPropDescriptor>();
        /// <summary>
        /// Descriptors received from others that have not yet matched a live entity with a prop
        /// root.
        /// </summary>
        private static readonly Dictionary<ushort, PendingRemote> PendingRemoteProps =
            new Dictionary<ushort, PendingRemote>();
        /// <summary>
        /// Receive handlers only enqueue into these; Tick drains them, so listener code never runs
        /// inside Fusion's RPC dispatch.
        /// </summary>
        private static readonly Queue<PropDescriptorPayload> ReceivedDescriptors =
            new Queue<PropDescriptorPayload>();
        private static readonly Queue<GalleryStatePayload> ReceivedGalleryStates =
            new Queue<GalleryStatePayload>();
        private static readonly Queue<GalleryCommandPayload> ReceivedGalleryCommands =
            new Queue<GalleryCommandPayload>();
        private static readonly Queue<CameraCommandPayload> ReceivedCameraCommands =
            new Queue<CameraCommandPayload>();
        private static readonly Queue<CameraStatePayload> ReceivedCameraStates =
            new Queue<CameraStatePayload>();
        private static readonly Queue<GalleryFramePayload> ReceivedGalleryFrames =
            new Queue<GalleryFramePayload>();
        /// <summary>
        /// Reassembles chunked video frames; used only while Gate is held.
        /// </summary>
        private static readonly VideoFrameAssembler IncomingFrames =
            new VideoFrameAssembler(MaximumTrackedIncomingFrames);
        /// <summary>
        /// Next outgoing frame ID, advanced under Gate in SendGalleryFrame.
        /// </summary>
        private static int _nextOutgoingFrameId = 1;

        /// <summary>
        /// Reflection handles filled by ResolveApi during Initialize and released by
        /// ClearApiReferences.
        /// </summary>
        private static Assembly _fusionAssembly;
        private static Type _localAssetSpawnerType;
        private static Type _networkAssetSpawnerType;
        private static Type _spawnRequestInfoType;
        private static Type _despawnRequestInfoType;
        private static Type _entitySourceType;
        private static Type _rpcManagerType;
        private static Type _rpcMethodDataType;
        private static Type _networkEntityManagerType;
        private static Type _networkPropType;
        private static Type _networkInfoType;
        private static Type _playerIdManagerType;
        private static MethodInfo _createSpawnableMethod;
        private static MethodInfo _networkSpawnMethod;
        private static MethodInfo _networkDespawnMethod;
        /// <summary>
        /// The open generic RelayNative&lt;T&gt; and its form closed over RPCMethodData; only the
        /// closed one is invoked when sending.
        /// </summary>
        private static MethodInfo _relayNativeMethod;
        private static MethodInfo _closedRelayNativeMethod;
        private static MethodInfo _spawnFinishedMethod;
        private static MethodInfo _takeOwnershipMethod;
        /// <summary>
        /// Fusion's private static spawn tracker, read by TrySpawn just before each request.
        /// </summary>
        private static FieldInfo _lastTrackedSpawnableField;
        private static PropertyInfo _rpcHashToMethodProperty;
        /// <summary>
        /// Fusion's InvokingRpc flag, set back to false at the end of every receive handler.
        /// </summary>
        private static PropertyInfo _rpcInvokingProperty;
        private static PropertyInfo _hasServerProperty;
        private static PropertyInfo _isHostProperty;
        private static PropertyInfo _localSmallIdProperty;
        /// <summary>
        /// The route and tag are read once and passed unchanged with every outgoing RPC.
        /// </summary>
        private static object _reliableToOtherClientsRoute;
        private static byte _rpcMethodTag;
        /// <summary>
        /// Harmony instance and postfix handle; both are null whenever no patch is in place.
        /// </summary>
        private static object _harmony;
        private static MethodInfo _harmonyPostfix;
        /// <summary>
        /// Set only after the API is resolved, the handlers are registered and the patch is
        /// applied; cleared by Shutdown.
        /// </summary>
        private static bool _ready;
        /// <summary>
        /// Whether the previous Tick saw a connection; drives the first-connect broadcast and the
        /// reset on disconnect.
        /// </summary>
        private static bool _wasConnected;
        /// <summary>
        /// Limits the incompatibility warning to one per run of failed Initialize attempts; a
        /// success clears it.
        /// </summary>
        private static bool _apiFailureLogged;
        /// <summary>
        /// Unscaled time before which Tick will not retry Initialize.
        /// </summary>
        private static float _nextProbeAt;
        /// <summary>
        /// Unscaled time of the next descriptor rebroadcast; 0 means the next connected Tick
        /// broadcasts at once.
        /// </summary>
        private static float _nextDescriptorBroadcastAt;

        /// <summary>
        /// RemotePropReady and the five message events fire only from Tick, on its caller;
        /// SessionReset fires from ResetSession, whoever called it. All are invoked after Gate is
        /// released.
        /// </summary>
        public static event Action<FusionPropDescriptor> RemotePropReady;
        public static event Action<GalleryStatePayload> GalleryStateReceived;
        public static event Action<GalleryCommandPayload> GalleryCommandReceived;
        public static event Action<CameraCommandPayload> CameraCommandReceived;
        public static event Action<CameraStatePayload> CameraStateReceived;
        public static event Action<GalleryFramePayload> GalleryFrameReceived;
        public static event Action<string> SessionReset;

        /// <summary>
        /// True once Initialize has fully succeeded; says nothing about whether a server is joined.
        /// </summary>
        public static bool IsAvailable => _ready;

        /// <summary>
        /// Reads NetworkInfo.HasServer; false when not ready, when the value is anything but a
        /// boolean true, or when reading throws.
        /// </summary>
        public static bool IsConnected
        {
            get
            {
                if (!_ready || _hasServerProperty == null)
                {
                    return false;
                }

                try
                {
                    object value = _hasServerProperty.GetValue(null, null);
                    return value is bool connected && connected;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Same pattern over NetworkInfo.IsHost, the one property ResolveApi lets be missing; a
        /// missing property reads as not host.
        /// </summary>
        private static bool IsHost
        {
            get
            {
                if (!_ready || _isHostProperty == null)
                {
                    return false;
                }

                try
                {
                    object value = _isHostProperty.GetValue(null, null);
                    return value is bool host && host;
                }
                catch
                {
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns at once when already ready. Otherwise it resolves the API, registers the RPC
        /// handlers and patches spawn completion, undoing the earlier steps and clearing the cached
        /// API handles if any step throws. Tick calls this every MissingFusionProbeSeconds while
        /// not ready, and several public methods call it on demand.
        /// </summary>
        public static bool Initialize()
        {
            if (_ready)
            {
                return true;
            }

            // Without the Fusion assembly this returns false quietly, so a game without Fusion
            // only pays a periodic assembly scan from Tick.
            Assembly fusion = FindAssembly(FusionAssemblyName);
            if (fusion == null)
            {
                return false;
            }

            try
            {
                // Order matters: registration and patching use the handles ResolveApi fills, and a
                // patch failure must also remove the handlers just registered.
                ResolveApi(fusion);

                string error;
                if (!RegisterRpcHandler(out error))
                {
                    throw new InvalidOperationException(error);
                }

                if (!PatchSpawnCompletion(out error))
                {
                    UnregisterRpcHandler();
                    throw new InvalidOperationException(error);
                }

                // _ready flips only after every step succeeded, so it never marks a half-built
                // transport.
                _fusionAssembly = fusion;
                _ready = true;
                _wasConnected = false;
                _nextDescriptorBroadcastAt = 0f;
                _apiFailureLogged = false;
                ModLog.Info("Fusion prop transport ready (reflection-only, protocol " + WireProtocol + ").");
                return true;
            }
            catch (Exception ex)
            {
                // Cleanup tolerates steps that never ran: each undo step returns when its handles
                // are null.
                UnpatchSpawnCompletion();
                UnregisterRpcHandler();
                ClearApiReferences();

                if (!_apiFailureLogged)
                {
                    _apiFailureLogged = true;
                    ModLog.Warn("Fusion is installed, but its prop transport API is incompatible: " +
                                ModLog.Describe(Unwrap(ex)));
                }

                return false;
            }
        }

        /// <summary>
        /// Starts an asynchronous networked spawn and returns true once Fusion accepted the
        /// request. The outcome arrives later through completed: (root, entityId, null) on success
        /// from OnSpawnFinishedPostfix, or (null, 0, message) on timeout, reset or shutdown. On a
        /// false return, error says why and no entry is left pending.
        /// </summary>
        public static bool TrySpawn(string barcode,
                                    Vector3 position,
                                    Quaternion rotation,
                                    FusionPropKind kind,
                                    string creatorName,
                                    Action<GameObject, ushort, string> completed,
                                    out string error)
        {
            error = null;

            // Enum.IsDefined rejects numbers cast to FusionPropKind that name no member, before
            // anything is sent.
            if (!Enum.IsDefined(typeof(FusionPropKind), kind))
            {
                error = "Unknown Fusion prop kind.";
                return false;
            }

            if (string.IsNullOrWhiteSpace(barcode))
            {
                error = "The Fusion chassis barcode is empty.";
                return false;
            }

            // Initialize returns immediately when already ready, so calling it on every spawn
            // costs little.
            if (!Initialize())
            {
                error = "LabFusion prop transport is unavailable.";
                return false;
            }

            if (!IsConnected)
            {
                error = "Join a Fusion server before spawning a shared prop.";
                return false;
            }

            // The tracker is read before the request is sent and becomes the key
            // OnSpawnFinishedPostfix later compares with the SpawnData TrackerID; a value that
            // cannot become a uint, such as a negative one, lands in the catch.
            uint trackerId;
            try
            {
                trackerId = Convert.ToUInt32(
                    _lastTrackedSpawnableField.GetValue(null),
                    CultureInfo.InvariantCulture);
            }
            catch (Exception ex)
            {
                error = "Fusion's spawn tracker is unavailable: " +
                        ModLog.Describe(Unwrap(ex));
                return false;
            }

            // The creator name is cleaned once here, with Player as the fallback, and travels
            // through the pending spawn into the descriptor.
            string cleanCreator = FusionDisplayNames.CleanUsername(creatorName, "Player");
            var pending = new PendingSpawn
            {
                TrackerId = trackerId,
                Barcode = barcode,
                Kind = kind,
                CreatorName = cleanCreator,
                Completed = completed,
                StartedAt = SafeTime()
            };

            // Checking and adding under one lock means two overlapping calls that read the same
            // tracker cannot both register. A tracker still in CancelledSpawns is refused too,
            // because a late completion for the cancelled spawn could not be told apart from the
            // new one by tracker alone.
            lock (Gate)
            {
                if (PendingSpawns.ContainsKey(trackerId) ||
                    CancelledSpawns.ContainsKey(trackerId))
                {
                    error = "Fusion reused an active spawn tracker; try again in a moment.";
                    return false;
                }

                // Registered before Spawn is invoked so that a completion raised while Spawn is
                // still running already finds its entry.
                PendingSpawns.Add(trackerId, pending);
            }

            try
            {
                // CreateSpawnable turns the barcode into Fusion's spawnable object; a null result
                // is treated as a failure and cleaned up by the catch.
                object spawnable = _createSpawnableMethod.Invoke(
                    null,
                    new object[] { barcode });

                if (spawnable == null)
                {
                    throw new InvalidOperationException("CreateSpawnable returned null.");
                }

                // Members are set by name on a fresh SpawnRequestInfo; SetMember throws when a
                // member is absent, which also lands in the catch.
                object request = Activator.CreateInstance(_spawnRequestInfoType);
                SetMember(request, "Spawnable", spawnable);
                SetMember(request, "Position", position);
                SetMember(request, "Rotation", rotation);
                // No spawn callback is set; completion reaches this class through the Harmony
                // postfix on OnSpawnFinished instead.
                SetMember(request, "SpawnCallback", null);
                SetMember(request, "SpawnEffect", false);
                SetMember(request,
                          "SpawnSource",
                          Enum.Parse(_entitySourceType, "Player"));

                _networkSpawnMethod.Invoke(null, new object[] { request });
                return true;
            }
            catch (Exception ex)
            {
                // Dropping the pending entry keeps TimeoutSpawns from later calling completed with
                // a second, timeout error for a request that already failed.
                lock (Gate)
                {
                    PendingSpawns.Remove(trackerId);
                }

                error = "Fusion spawn request failed: " +
                        ModLog.Describe(Unwrap(ex));
                return false;
            }
        }

        /// <summary>
        /// Records a prop spawned by this client and announces it. Entity 0, a null or destroyed
        /// root, or an undefined kind stores nothing and returns false. Any earlier local, remote
        /// or pending entry for the same ID is replaced, so after this call the ID is only in
        /// LocalProps.
        /// </summary>
        public static bool RegisterLocalProp(ushort entityId,
                                             FusionPropKind kind,
                                             string creatorName,
                                             GameObject root)
        {
            if (entityId == 0 || root == null || !Enum.IsDefined(typeof(FusionPropKind), kind))
            {
                return false;
            }

            var descriptor = new FusionPropDescriptor(entityId, kind, creatorName, root);
            lock (Gate)
            {
                LocalProps[entityId] = descriptor;
                PendingRemoteProps.Remove(entityId);
                RemoteProps.Remove(entityId);
                // Zeroing the timer makes the next connected Tick rebroadcast every local
                // descriptor instead of waiting up to DescriptorRepeatSeconds.
                _nextDescriptorBroadcastAt = 0f;
            }

            // The immediate send announces the prop at once; the repeat in Tick covers peers that
            // miss this first send.
            if (_ready && IsConnected)
            {
                SendDescriptor(descriptor);
            }

            return true;
        }

        /// <summary>
        /// Forgets the ID in every map without despawning anything; TryDespawn calls it once a
        /// despawn request is accepted.
        /// </summary>
        public static void UnregisterLocalProp(ushort entityId)
        {
            lock (Gate)
            {
                LocalProps.Remove(entityId);
                PendingRemoteProps.Remove(entityId);
                RemoteProps.Remove(entityId);
            }
        }

        /// <summary>
        /// Local registrations win over remote ones for the same ID.
        /// </summary>
        public static bool TryGetDescriptor(ushort entityId, out FusionPropDescriptor descriptor)
        {
            lock (Gate)
            {
                if (LocalProps.TryGetValue(entityId, out descriptor))
                {
                    return true;
                }

                return RemoteProps.TryGetValue(entityId, out descriptor);
            }
        }

        /// <summary>
        /// Drops only remote and pending entries, leaving a local registration for the same ID
        /// untouched; ID 0 is ignored.
        /// </summary>
        public static void ForgetRemote(ushort entityId)
        {
            if (entityId == 0)
            {
                return;
            }

            lock (Gate)
            {
                RemoteProps.Remove(entityId);
                PendingRemoteProps.Remove(entityId);
            }
        }

        /// <summary>
        /// Ends the current prop session. Each pending spawn is moved to CancelledSpawns and
        /// reported failed with the trimmed reason, or a default text when the reason is blank, and
        /// all local, remote, pending and queued state is emptied. CancelledSpawns itself survives,
        /// so a spawn finishing after the reset is still recognised and despawned by
        /// OnSpawnFinishedPostfix.
        /// </summary>
        public static void ResetSession(string reason)
        {
            string safeReason = string.IsNullOrWhiteSpace(reason)
                ? "The Fusion prop session was reset."
                : reason.Trim();

            PendingSpawn[] cancelled;
            float now = SafeTime();
            lock (Gate)
            {
                if (PendingSpawns.Count == 0)
                {
                    cancelled = Array.Empty<PendingSpawn>();
                }
                else
                {
                    cancelled = new PendingSpawn[PendingSpawns.Count];
                    PendingSpawns.Values.CopyTo(cancelled, 0);
                }

                for (int i = 0; i < cancelled.Length; i++)
                {
                    RememberCancelledSpawnLocked(cancelled[i], now);
                }
                PendingSpawns.Clear();
                LocalProps.Clear();
                RemoteProps.Clear();
                PendingRemoteProps.Clear();
                ReceivedDescriptors.Clear();
                ReceivedGalleryStates.Clear();
                ReceivedGalleryCommands.Clear();
                ReceivedCameraCommands.Clear();
                ReceivedCameraStates.Clear();
                ReceivedGalleryFrames.Clear();
                IncomingFrames.Clear();
                _nextDescriptorBroadcastAt = 0f;
            }

            // Callbacks and the SessionReset event run after Gate is released, so listeners may
            // call back into this class.
            for (int i = 0; i < cancelled.Length; i++)
            {
                Complete(cancelled[i], null, 0, safeReason);
            }

            RaiseSessionReset(safeReason);
        }

        /// <summary>
        /// Entity 0 counts as owned; an unavailable or disconnected Fusion counts as not owned.
        /// Otherwise the result is the entity's IsOwner member, and a missing entity, a non-bool
        /// value or any reflection error yields false.
        /// </summary>
        public static bool IsLocallyOwned(ushort entityId)
        {
            if (entityId == 0) return true;
            if (!_ready && !Initialize()) return false;
            if (!IsConnected) return false;

            try
            {
                object entity;
                if (!TryGetNetworkEntity(entityId, out entity) || entity == null)
                {
                    return false;
                }

                object ownerValue = GetMember(entity, "IsOwner");
                return ownerValue is bool owner && owner;
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => $"Could not resolve Fusion entity {entityId} ownership: " +
                                       ModLog.Describe(Unwrap(ex)));
                return false;
            }
        }

        /// <summary>
        /// This overload leans the other way: a destroyed root, an unavailable or disconnected
        /// Fusion, an entity that cannot be found, or any error yields true, so objects with no
        /// network entity are treated as owned. The entity is looked up first through a registered
        /// descriptor whose root overlaps this one, then by scanning Fusion's registered entities.
        /// </summary>
        public static bool IsLocallyOwned(GameObject root)
        {
            if (!IsAlive(root)) return true;
            if (!_ready && !Initialize()) return true;
            if (!IsConnected) return true;

            try
            {
                object entity = null;

                ushort entityId;
                if (TryFindRegisteredEntityId(root, out entityId))
                {
                    TryGetNetworkEntity(entityId, out entity);
                }

                // TryGetNetworkEntity's result is not checked; entity stays null when the
                // registered ID no longer resolves, which sends the lookup on to the full scan.
                if (entity == null &&
                    !TryFindNetworkEntityForRoot(root, out entity))
                {
                    return true;
                }

                object ownerValue = GetMember(entity, "IsOwner");
                // A missing or non-bool IsOwner counts as owned here, the reverse of the ushort
                // overload.
                return !(ownerValue is bool owner) || owner;
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Could not resolve Fusion prop ownership: " + ModLog.Describe(Unwrap(ex)));
                return true;
            }
        }

        /// <summary>
        /// Asks NetworkEntityManager.TakeOwnership to claim the entity and returns true once that
        /// call returns without throwing; the resulting owner is not read back. Unlike TryDespawn,
        /// this does not attempt Initialize.
        /// </summary>
        public static bool TryTakeOwnership(ushort entityId)
        {
            if (entityId == 0 || !_ready || !IsConnected)
            {
                return false;
            }

            try
            {
                object entity;
                if (!TryGetNetworkEntity(entityId, out entity) || entity == null)
                {
                    return false;
                }

                // Resolved from the first entity's runtime type and cached; FindStaticMethod needs
                // the single parameter type to equal that runtime type exactly and throws into the
                // catch when no such overload exists.
                if (_takeOwnershipMethod == null)
                {
                    _takeOwnershipMethod = FindStaticMethod(
                        _networkEntityManagerType,
                        "TakeOwnership",
                        entity.GetType());
                }

                _takeOwnershipMethod.Invoke(null, new object[] { entity });
                return true;
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => $"Could not take ownership of Fusion entity {entityId}: " +
                                       ModLog.Describe(Unwrap(ex)));
                return false;
            }
        }

        public static bool TryDespawn(ushort entityId, out string error)
        {
            return TryDespawn(entityId, false, out error);
        }

        /// <summary>
        /// Sends Fusion a despawn request, optionally with the despawn effect, and forgets any
        /// local registration as soon as the request is accepted rather than when the entity
        /// actually disappears.
        /// </summary>
        public static bool TryDespawn(ushort entityId,
                                      bool despawnEffect,
                                      out string error)
        {
            error = null;
            if (entityId == 0)
            {
                error = "The Fusion entity ID is invalid.";
                return false;
            }

            if (!Initialize() || !IsConnected)
            {
                error = "LabFusion is not connected.";
                return false;
            }

            try
            {
                object request = Activator.CreateInstance(_despawnRequestInfoType);
                SetMember(request, "EntityID", entityId);
                SetMember(request, "DespawnEffect", despawnEffect);
                _networkDespawnMethod.Invoke(null, new object[] { request });
                UnregisterLocalProp(entityId);
                return true;
            }
            catch (Exception ex)
            {
                error = "Fusion despawn request failed: " + ModLog.Describe(Unwrap(ex));
                return false;
            }
        }

        /// <summary>
        /// Called repeatedly; the only place received messages turn into events. While not ready it
        /// retries Initialize at most once per MissingFusionProbeSeconds, so a failed probe at 12 s
        /// blocks the next until 17 s. Once connected it drains queues, resolves remote
        /// descriptors, prunes destroyed ones, times out spawns, and every DescriptorRepeatSeconds
        /// rebroadcasts local descriptors, plus remote ones when this client is host.
        /// </summary>
        public static void Tick()
        {
            float now = SafeTime();
            if (!_ready)
            {
                if (now < _nextProbeAt)
                {
                    return;
                }

                _nextProbeAt = now + MissingFusionProbeSeconds;
                if (!Initialize())
                {
                    return;
                }
            }

            bool connected = IsConnected;
            // Cancelled-spawn entries age out whether or not a server is joined.
            PruneCancelledSpawns(now);

            // A disconnect resets the session when a connection was seen since the last Tick or
            // when any spawn or prop state survived; otherwise nothing happens. Queued gallery,
            // camera and frame messages do not count as state.
            if (!connected)
            {
                bool hadState;
                lock (Gate)
                {
                    hadState = PendingSpawns.Count > 0 ||
                               LocalProps.Count > 0 ||
                               RemoteProps.Count > 0 ||
                               PendingRemoteProps.Count > 0 ||
                               ReceivedDescriptors.Count > 0;
                }

                bool disconnected = _wasConnected || hadState;
                _wasConnected = false;

                if (disconnected)
                {
                    ResetSession("Fusion disconnected before the prop session completed.");
                }

                return;
            }

            // On the first connected Tick the broadcast timer is zeroed so existing local props
            // are announced immediately.
            if (!_wasConnected)
            {
                _wasConnected = true;
                _nextDescriptorBroadcastAt = 0f;
            }

            // Descriptors are drained before resolution so one received this Tick can resolve in
            // the same pass; spawns time out only after the rest has run.
            DrainReceivedDescriptors(now);
            DrainReceivedMessages();
            ResolveRemoteDescriptors(now);
            PruneDestroyedDescriptors();
            TimeoutSpawns(now, "Fusion did not finish spawning the prop in time.", false);

            if (now < _nextDescriptorBroadcastAt)
            {
                return;
            }

            // With now at 40 s the next broadcast is due at 43 s; a RegisterLocalProp in between
            // zeroes the timer and pulls it forward.
            _nextDescriptorBroadcastAt = now + DescriptorRepeatSeconds;
            FusionPropDescriptor[] local;
            FusionPropDescriptor[] remote;
            lock (Gate)
            {
                if (LocalProps.Count == 0)
                {
                    local = Array.Empty<FusionPropDescriptor>();
                }
                else
                {
                    local = new FusionPropDescriptor[LocalProps.Count];
                    LocalProps.Values.CopyTo(local, 0);
                }

                // Only the host also relays descriptors learned from other clients.
                if (IsHost && RemoteProps.Count > 0)
                {
                    remote = new FusionPropDescriptor[RemoteProps.Count];
                    RemoteProps.Values.CopyTo(remote, 0);
                }
                else
                {
                    remote = Array.Empty<FusionPropDescriptor>();
                }
            }

            // Sends run outside the lock on the snapshot, skipping descriptors whose root has been
            // destroyed; PruneDestroyedDescriptors has already removed most of those.
            for (int i = 0; i < local.Length; i++)
            {
                FusionPropDescriptor descriptor = local[i];
                if (descriptor != null && IsAlive(descriptor.Root))
                {
                    SendDescriptor(descriptor);
                }
            }

            for (int i = 0; i < remote.Length; i++)
            {
                FusionPropDescriptor descriptor = remote[i];
                if (descriptor != null && IsAlive(descriptor.Root))
                {
                    SendDescriptor(descriptor);
                }
            }
        }

        /// <summary>
        /// Tears the transport down: pending spawns fail with a shutdown message, every map and
        /// queue including CancelledSpawns is emptied, the patch and RPC handlers are removed, and
        /// the probe timer is zeroed so the next Tick tries Initialize straight away. No
        /// SessionReset event is raised.
        /// </summary>
        public static void Shutdown()
        {
            PendingSpawn[] cancelled;
            lock (Gate)
            {
                if (PendingSpawns.Count == 0)
                {
                    cancelled = Array.Empty<PendingSpawn>();
                }
                else
                {
                    cancelled = new PendingSpawn[PendingSpawns.Count];
                    PendingSpawns.Values.CopyTo(cancelled, 0);
                }

                PendingSpawns.Clear();
                // Unlike ResetSession, cancelled entries are discarded too, since the postfix that
                // would consult them is removed below.
                CancelledSpawns.Clear();
                LocalProps.Clear();
                RemoteProps.Clear();
                PendingRemoteProps.Clear();
                ReceivedDescriptors.Clear();
                ReceivedGalleryStates.Clear();
                ReceivedGalleryCommands.Clear();
                ReceivedCameraCommands.Clear();
                ReceivedCameraStates.Clear();
                ReceivedGalleryFrames.Clear();
                IncomingFrames.Clear();
            }

            for (int i = 0; i < cancelled.Length; i++)
            {
                Complete(
                    cancelled[i],
                    null,
                    0,
                    "Fusion prop transport shut down before spawning completed.");
            }

            UnpatchSpawnCompletion();
            UnregisterRpcHandler();
            ClearApiReferences();
            _ready = false;
            _wasConnected = false;
            _nextProbeAt = 0f;
            _nextDescriptorBroadcastAt = 0f;
        }

        /// <summary>
        /// Harmony postfix on Fusion's OnSpawnFinished; __args holds the original call's arguments,
        /// the first read as the spawn info and the second as the spawned object. The spawn is
        /// matched to a PendingSpawn or CancelledSpawn by TrackerID and barcode, then either
        /// registered and completed or, when cancelled, despawned by entity ID. Spawns by other
        /// players or with no matching entry are ignored, and exceptions are logged rather than
        /// thrown back into Fusion.
        /// </summary>
        private static void OnSpawnFinishedPostfix(object[] __args)
        {
            // Fewer than two arguments or a null first one is not the expected call shape, so
            // nothing is matched.
            if (__args == null || __args.Length < 2 || __args[0] == null)
            {
                return;
            }

            try
            {
                object info = __args[0];
                object spawnData = GetMember(info, "SpawnData");
                if (spawnData == null)
                {
                    return;
                }

                uint trackerId;
                if (!TryNumber(GetMember(spawnData, "TrackerID"), out trackerId))
                {
                    return;
                }

                ushort entityId;
                if (!TryNumber(GetMember(info, "EntityID"), out entityId))
                {
                    return;
                }

                byte ownerId;
                byte localId;
                // A spawn owned by another player returns here, for example OwnerID 3 while
                // LocalSmallID is 1. When either ID cannot be read the check is skipped and
                // matching relies on tracker and barcode alone.
                if (TryNumber(GetMember(info, "OwnerID"), out ownerId) &&
                    TryGetLocalSmallId(out localId) &&
                    ownerId != localId)
                {
                    return;
                }

                PendingSpawn pending = null;
                CancelledSpawn cancelled = null;
                lock (Gate)
                {
                    string barcode = GetMember(spawnData, "Barcode") as string;
                    if (PendingSpawns.TryGetValue(trackerId, out pending))
                    {
                        // A barcode that is present and differs from the requested one is treated
                        // as another asset's spawn; the entry stays in place for its own
                        // completion or timeout. An empty barcode is accepted.
                        if (!string.IsNullOrEmpty(barcode) &&
                            !string.Equals(barcode,
                                           pending.Barcode,
                                           StringComparison.Ordinal))
                        {
                            return;
                        }

                        PendingSpawns.Remove(trackerId);
                    }
                    else if (CancelledSpawns.TryGetValue(trackerId, out cancelled))
                    {
                        if (!string.IsNullOrEmpty(barcode) &&
                            !string.Equals(barcode,
                                           cancelled.Barcode,
                                           StringComparison.Ordinal))
                        {
                            return;
                        }

                        CancelledSpawns.Remove(trackerId);
                    }
                    else
                    {
                        return;
                    }
                }

                // Resolved after the lock is released; a GameObject, a Component or any object
                // with a gameObject member is accepted.
                GameObject root = ResolveGameObject(__args[1]);

                if (cancelled != null)
                {
                    // The caller timed out and may already have despawned the
                    // tracked spawnable. Deliberately do not despawn by tracker
                    // here: another Fusion asset may have claimed that single
                    // global tracker after the timeout. If the original spawn
                    // still produced a shared entity, remove that exact entity.
                    string despawnError;
                    if (entityId != 0 && !TryDespawn(entityId, out despawnError))
                    {
                        ModLog.Warn($"Cancelled Fusion spawn {entityId} completed late and could not " +
                                    "be despawned: " + despawnError);
                    }

                    return;
                }

                // The pending entry was already removed, so this failure is final and no timeout
                // will follow.
                if (root == null || entityId == 0)
                {
                    Complete(pending, null, 0, "Fusion completed the spawn without a usable root or entity ID.");
                    return;
                }

                // Registering first means the descriptor is stored and broadcast before the
                // caller's callback runs.
                RegisterLocalProp(entityId, pending.Kind, pending.CreatorName, root);
                Complete(pending, root, entityId, null);
            }
            catch (Exception ex)
            {
                ModLog.Warn("Fusion spawn completion could not be inspected: " +
                            ModLog.Describe(Unwrap(ex)));
            }
        }

        /// <summary>
        /// Runs inside Fusion's RPC dispatch with the single string the sender placed in
        /// Parameters. It only decodes and queues; Tick later merges the queue into
        /// PendingRemoteProps. Payloads that fail to decode are dropped without logging.
        /// </summary>
        private static void ReceiveDescriptorRpc(string payload)
        {
            try
            {
                PropDescriptorPayload descriptor;
                if (!FusionWire.TryDecodeDescriptor(payload, out descriptor))
                {
                    return;
                }

                lock (Gate)
                {
                    // At MaximumQueuedDescriptors entries the oldest is dropped first, so 200
                    // descriptors arriving between Ticks leave only the newest 128.
                    if (ReceivedDescriptors.Count >= MaximumQueuedDescriptors)
                    {
                        ReceivedDescriptors.Dequeue();
                    }

                    ReceivedDescriptors.Enqueue(descriptor);
                }
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Fusion descriptor receive failed: " + ModLog.Describe(Unwrap(ex)));
            }
            finally
            {
                // Runs on every exit path, including early returns and caught exceptions, to set
                // Fusion's InvokingRpc flag back to false after this handler.
                ResetRpcInvocationLatch();
            }
        }

        /// <summary>
        /// Same decode-and-queue pattern as ReceiveDescriptorRpc with its own bounded queue;
        /// DrainReceivedMessages raises GalleryStateReceived for each entry.
        /// </summary>
        private static void ReceiveGalleryStateRpc(string payload)
        {
            try
            {
                GalleryStatePayload state;
                if (!FusionWire.TryDecodeGalleryState(payload, out state))
                {
                    return;
                }
                lock (Gate)
                {
                    if (ReceivedGalleryStates.Count >= MaximumQueuedDescriptors)
                    {
                        ReceivedGalleryStates.Dequeue();
                    }
                    ReceivedGalleryStates.Enqueue(state);
                }
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Fusion gallery state receive failed: " + ModLog.Describe(Unwrap(ex)));
            }
            finally
            {
                ResetRpcInvocationLatch();
            }
        }

        /// <summary>
        /// Gallery commands follow the same pattern and surface as GalleryCommandReceived from
        /// Tick.
        /// </summary>
        private static void ReceiveGalleryCommandRpc(string payload)
        {
            try
            {
                GalleryCommandPayload command;
                if (!FusionWire.TryDecodeGalleryCommand(payload, out command))
                {
                    return;
                }
                lock (Gate)
                {
                    if (ReceivedGalleryCommands.Count >= MaximumQueuedDescriptors)
                    {
                        ReceivedGalleryCommands.Dequeue();
                    }
                    ReceivedGalleryCommands.Enqueue(command);
                }
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Fusion gallery command receive failed: " + ModLog.Describe(Unwrap(ex)));
            }
            finally
            {
                ResetRpcInvocationLatch();
            }
        }

        /// <summary>
        /// Camera commands follow the same pattern and surface as CameraCommandReceived from Tick.
        /// </summary>
        private static void ReceiveCameraCommandRpc(string payload)
        {
            try
            {
                CameraCommandPayload command;
                if (!FusionWire.TryDecodeCameraCommand(payload, out command))
                {
                    return;
                }
                lock (Gate)
                {
                    if (ReceivedCameraCommands.Count >= MaximumQueuedDescriptors)
                    {
                        ReceivedCameraCommands.Dequeue();
                    }
                    ReceivedCameraCommands.Enqueue(command);
                }
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Fusion camera command receive failed: " + ModLog.Describe(Unwrap(ex)));
            }
            finally
            {
                ResetRpcInvocationLatch();
            }
        }

        /// <summary>
        /// Camera states follow the same pattern and surface as CameraStateReceived from Tick.
        /// </summary>
        private static void ReceiveCameraStateRpc(string payload)
        {
            try
            {
                CameraStatePayload state;
                if (!FusionWire.TryDecodeCameraState(payload, out state))
                {
                    return;
                }
                lock (Gate)
                {
                    if (ReceivedCameraStates.Count >= MaximumQueuedDescriptors)
                    {
                        ReceivedCameraStates.Dequeue();
                    }
                    ReceivedCameraStates.Enqueue(state);
                }
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Fusion camera state receive failed: " + ModLog.Describe(Unwrap(ex)));
            }
            finally
            {
                ResetRpcInvocationLatch();
            }
        }

        /// <summary>
        /// Each RPC carries one chunk of a video frame. Accept runs under Gate and returns a frame
        /// only when this chunk completes one; null means nothing is ready yet. Finished frames
        /// queue under the MaximumTrackedIncomingFrames cap, dropping the oldest.
        /// </summary>
        private static void ReceiveGalleryFrameRpc(string payload)
        {
            try
            {
                FusionWire.VideoChunk chunk;
                if (!FusionWire.TryDecodeVideoChunk(payload, out chunk)) return;

                lock (Gate)
                {
                    GalleryFramePayload frame = IncomingFrames.Accept(chunk);
                    if (frame == null) return;
                    if (ReceivedGalleryFrames.Count >= MaximumTrackedIncomingFrames)
                    {
                        ReceivedGalleryFrames.Dequeue();
                    }
                    ReceivedGalleryFrames.Enqueue(frame);
                }
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Fusion gallery frame receive failed: " + ModLog.Describe(Unwrap(ex)));
            }
            finally
            {
                ResetRpcInvocationLatch();
            }
        }

        /// <summary>
        /// Looks up the Fusion types and members Initialize depends on by exact full name, nested
        /// types using the reflection '+' separator, and throws on the first one missing, so
        /// Initialize sees either a complete API or an exception. IsHost is the only looked-up
        /// property allowed to be absent.
        /// </summary>
        private static void ResolveApi(Assembly fusion)
        {
            _localAssetSpawnerType = RequireType(fusion, "LabFusion.Marrow.Pool.LocalAssetSpawner");
            _networkAssetSpawnerType = RequireType(fusion, "LabFusion.RPC.NetworkAssetSpawner");
            _spawnRequestInfoType = RequireType(fusion, "LabFusion.RPC.NetworkAssetSpawner+SpawnRequestInfo");
            _despawnRequestInfoType = RequireType(fusion, "LabFusion.RPC.NetworkAssetSpawner+DespawnRequestInfo");
            _entitySourceType = RequireType(fusion, "LabFusion.Entities.EntitySource");
            _rpcManagerType = RequireType(fusion, "LabFusion.RPC.RpcManager");
            _rpcMethodDataType = RequireType(fusion, "LabFusion.Network.RPCMethodData");
            _networkEntityManagerType = RequireType(fusion, "LabFusion.Entities.NetworkEntityManager");
            _networkPropType = RequireType(fusion, "LabFusion.Entities.NetworkProp");
            _networkInfoType = RequireType(fusion, "LabFusion.Network.NetworkInfo");
            _playerIdManagerType = RequireType(fusion, "LabFusion.Player.PlayerIDManager");

            Type spawnResponseType = RequireType(
                fusion,
                "LabFusion.Network.SpawnResponseMessage");
            Type messageRelayType = RequireType(fusion, "LabFusion.Network.MessageRelay");
            Type nativeTagType = RequireType(fusion, "LabFusion.Network.NativeMessageTag");
            Type commonRoutesType = RequireType(fusion, "LabFusion.Network.CommonMessageRoutes");

            // FindStaticMethod takes the first static method with this name, one parameter and
            // exactly that parameter type; OnSpawnFinished below passes null, so only its name and
            // two-parameter count are checked.
            _createSpawnableMethod = FindStaticMethod(_localAssetSpawnerType,
                                                       "CreateSpawnable",
                                                       typeof(string),
                                                       1);
            _networkSpawnMethod = FindStaticMethod(_networkAssetSpawnerType,
                                                    "Spawn",
                                                    _spawnRequestInfoType,
                                                    1);
            _networkDespawnMethod = FindStaticMethod(_networkAssetSpawnerType,
                                                      "Despawn",
                                                      _despawnRequestInfoType,
                                                      1);
            _spawnFinishedMethod = FindStaticMethod(spawnResponseType,
                                                     "OnSpawnFinished",
                                                     null,
                                                     2);
            // The tracker is a private static field, so it needs NonPublic binding; GetField
            // returns null rather than throwing, hence the explicit check.
            _lastTrackedSpawnableField = _networkAssetSpawnerType.GetField(
                "_lastTrackedSpawnable",
                BindingFlags.Static | BindingFlags.NonPublic);
            if (_lastTrackedSpawnableField == null)
            {
                throw new MissingFieldException(_networkAssetSpawnerType.FullName,
                                                "_lastTrackedSpawnable");
            }

            // RelayNative is found as an open generic with three parameters and closed over
            // RPCMethodData, giving the method every send path invokes with method data, tag and
            // route.
            foreach (MethodInfo candidate in messageRelayType.GetMethods(
                BindingFlags.Static | BindingFlags.Public))
            {
                if (candidate.Name == "RelayNative" &&
                    candidate.IsGenericMethodDefinition &&
                    candidate.GetParameters().Length == 3)
                {
                    _relayNativeMethod = candidate;
                    break;
                }
            }

            if (_relayNativeMethod == null)
            {
                throw new MissingMethodException(messageRelayType.FullName, "RelayNative<T>");
            }

            _closedRelayNativeMethod = _relayNativeMethod.MakeGenericMethod(_rpcMethodDataType);
            _rpcHashToMethodProperty = _rpcManagerType.GetProperty(
                "HashToMethod",
                BindingFlags.Static | BindingFlags.Public);
            _rpcInvokingProperty = _rpcManagerType.GetProperty(
                "InvokingRpc",
                BindingFlags.Static | BindingFlags.Public);
            _hasServerProperty = _networkInfoType.GetProperty(
                "HasServer",
                BindingFlags.Static | BindingFlags.Public);
            _isHostProperty = _networkInfoType.GetProperty(
                "IsHost",
                BindingFlags.Static | BindingFlags.Public);
            _localSmallIdProperty = _playerIdManagerType.GetProperty(
                "LocalSmallID",
                BindingFlags.Static | BindingFlags.Public);

            if (_rpcHashToMethodProperty == null ||
                _rpcInvokingProperty == null ||
                _hasServerProperty == null ||
                _localSmallIdProperty == null)
            {
                throw new MissingMemberException("One or more required Fusion properties are missing.");
            }

            FieldInfo methodTagField = nativeTagType.GetField(
                "RPCMethod",
                BindingFlags.Static | BindingFlags.Public);
            FieldInfo reliableRouteField = commonRoutesType.GetField(
                "ReliableToOtherClients",
                BindingFlags.Static | BindingFlags.Public);
            if (methodTagField == null || reliableRouteField == null)
            {
                throw new MissingFieldException("Fusion's RPC tag or reliable route is missing.");
            }

            // The tag is converted to a byte and both values are read once; a null route would
            // make every later send fail, so it is rejected here.
            _rpcMethodTag = Convert.ToByte(methodTagField.GetValue(null), CultureInfo.InvariantCulture);
            _reliableToOtherClientsRoute = reliableRouteField.GetValue(null);
            if (_reliableToOtherClientsRoute == null)
            {
                throw new InvalidOperationException("Fusion returned a null reliable message route.");
            }
        }

        /// <summary>
        /// Enters one of this class's private static handlers into Fusion's hash-to-method map.
        /// Registering the same method under the same hash again succeeds without change, while a
        /// hash already bound to any other method is refused with an error instead of being
        /// overwritten.
        /// </summary>
        private static bool RegisterMethod(IDictionary map,
                                           long hash,
                                           string methodName,
                                           out string error)
        {
            error = null;
            try
            {
                // Handlers are looked up by name among non-public statics, so renaming a Receive
                // method breaks registration here and in UnregisterMethod.
                MethodInfo method = typeof(FusionPropNetwork).GetMethod(
                    methodName,
                    BindingFlags.Static | BindingFlags.NonPublic);
                if (method == null)
                {
                    throw new MissingMethodException("FusionPropNetwork", methodName);
                }

                if (map.Contains(hash))
                {
                    MethodInfo registered = map[hash] as MethodInfo;
                    if (!ReferenceEquals(registered, method))
                    {
                        throw new InvalidOperationException(
                            "The RPC hash 0x" + hash.ToString("X") +
                            " is already registered to a different method.");
                    }

                    return true;
                }

                map.Add(hash, method);
                return true;
            }
            catch (Exception ex)
            {
                error = "Could not register RPC '" + methodName +
                        "' (0x" + hash.ToString("X") + "): " +
                        ModLog.Describe(Unwrap(ex));
                return false;
            }
        }

        /// <summary>
        /// Registers all six handlers in a fixed order and stops at the first failure, leaving
        /// earlier ones in the map; Initialize removes them through UnregisterRpcHandler when this
        /// returns false.
        /// </summary>
        private static bool RegisterRpcHandler(out string error)
        {
            error = null;
            try
            {
                IDictionary map = _rpcHashToMethodProperty.GetValue(null, null) as IDictionary;
                if (map == null)
                {
                    throw new InvalidOperationException("RpcManager.HashToMethod is not a dictionary.");
                }

                string localError;
                if (!RegisterMethod(map, DescriptorMethodHash, "ReceiveDescriptorRpc", out localError))
                {
                    error = localError;
                    return false;
                }

                if (!RegisterMethod(map, GalleryStateMethodHash, "ReceiveGalleryStateRpc", out localError))
                {
                    error = localError;
                    return false;
                }

                if (!RegisterMethod(map, GalleryCommandMethodHash, "ReceiveGalleryCommandRpc", out localError))
                {
                    error = localError;
                    return false;
                }

                if (!RegisterMethod(map, CameraCommandMethodHash, "ReceiveCameraCommandRpc", out localError))
                {
                    error = localError;
                    return false;
                }

                if (!RegisterMethod(map, CameraStateMethodHash, "ReceiveCameraStateRpc", out localError))
                {
                    error = localError;
                    return false;
                }

                if (!RegisterMethod(map, GalleryFrameMethodHash, "ReceiveGalleryFrameRpc", out localError))
                {
                    error = localError;
                    return false;
                }

                return true;
            }
            catch (Exception ex)
            {
                error = "Could not register the Fusion RPCs: " + ModLog.Describe(Unwrap(ex));
                return false;
            }
        }

        /// <summary>
        /// Does nothing when the API was never resolved or the map cannot be read; errors are
        /// logged only at debug level.
        /// </summary>
        private static void UnregisterRpcHandler()
        {
            try
            {
                IDictionary map = _rpcHashToMethodProperty?.GetValue(null, null) as IDictionary;
                if (map == null)
                {
                    return;
                }

                UnregisterMethod(map, DescriptorMethodHash, "ReceiveDescriptorRpc");
                UnregisterMethod(map, GalleryStateMethodHash, "ReceiveGalleryStateRpc");
                UnregisterMethod(map, GalleryCommandMethodHash, "ReceiveGalleryCommandRpc");
                UnregisterMethod(map, CameraCommandMethodHash, "ReceiveCameraCommandRpc");
                UnregisterMethod(map, CameraStateMethodHash, "ReceiveCameraStateRpc");
                UnregisterMethod(map, GalleryFrameMethodHash, "ReceiveGalleryFrameRpc");
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Fusion RPC cleanup failed: " + ModLog.Describe(Unwrap(ex)));
            }
        }

        /// <summary>
        /// Removes a hash only while it still maps to this class's own handler, so an entry another
        /// component placed under the same hash stays.
        /// </summary>
        private static void UnregisterMethod(IDictionary map, long hash, string methodName)
        {
            if (map == null || !map.Contains(hash))
            {
                return;
            }

            MethodInfo expected = typeof(FusionPropNetwork).GetMethod(
                methodName,
                BindingFlags.Static | BindingFlags.NonPublic);
            MethodInfo registered = map[hash] as MethodInfo;

            if (registered != null && ReferenceEquals(registered, expected))
            {
                map.Remove(hash);
            }
        }

        /// <summary>
        /// Attaches OnSpawnFinishedPostfix to Fusion's OnSpawnFinished through HarmonyLib, itself
        /// reached by reflection. On failure the Harmony instance and postfix handle are cleared,
        /// leaving UnpatchSpawnCompletion nothing to undo.
        /// </summary>
        private static bool PatchSpawnCompletion(out string error)
        {
            error = null;
            try
            {
                // Loaded assemblies are searched first; the assembly-qualified name lets
                // Type.GetType load Harmony's 0Harmony assembly by name as a fallback.
                Type harmonyType = FindLoadedType("HarmonyLib.Harmony") ??
                                   Type.GetType("HarmonyLib.Harmony, 0Harmony", false);
                Type harmonyMethodType = FindLoadedType("HarmonyLib.HarmonyMethod") ??
                                         Type.GetType("HarmonyLib.HarmonyMethod, 0Harmony", false);
                if (harmonyType == null || harmonyMethodType == null)
                {
                    throw new TypeLoadException("HarmonyLib is not loaded.");
                }

                _harmonyPostfix = typeof(FusionPropNetwork).GetMethod(
                    "OnSpawnFinishedPostfix",
                    BindingFlags.Static | BindingFlags.NonPublic);
                if (_harmonyPostfix == null)
                {
                    throw new MissingMethodException("OnSpawnFinishedPostfix");
                }

                _harmony = Activator.CreateInstance(harmonyType, HarmonyId);
                object postfix = CreateHarmonyMethod(harmonyMethodType, _harmonyPostfix);

                MethodInfo patch = null;
                // The first public instance Patch overload with at least three parameters whose
                // first accepts a MethodBase is used.
                foreach (MethodInfo candidate in harmonyType.GetMethods(
                    BindingFlags.Instance | BindingFlags.Public))
                {
                    ParameterInfo[] parameters = candidate.GetParameters();
                    if (candidate.Name == "Patch" &&
                        parameters.Length >= 3 &&
                        typeof(MethodBase).IsAssignableFrom(parameters[0].ParameterType))
                    {
                        patch = candidate;
                        break;
                    }
                }

                if (patch == null)
                {
                    throw new MissingMethodException(harmonyType.FullName, "Patch");
                }

                // Arguments are filled by parameter name, so the call works whatever order the
                // other parameters come in; they get their defaults or null, and a missing postfix
                // parameter is an error because nothing would be attached.
                ParameterInfo[] parameterList = patch.GetParameters();
                object[] arguments = new object[parameterList.Length];
                arguments[0] = _spawnFinishedMethod;

                bool assignedPostfix = false;
                for (int i = 1; i < parameterList.Length; i++)
                {
                    if (string.Equals(parameterList[i].Name, "postfix", StringComparison.OrdinalIgnoreCase))
                    {
                        arguments[i] = postfix;
                        assignedPostfix = true;
                    }
                    else
                    {
                        arguments[i] = parameterList[i].HasDefaultValue
                            ? parameterList[i].DefaultValue
                            : null;
                    }
                }

                if (!assignedPostfix)
                {
                    throw new MissingMemberException("Harmony.Patch has no postfix parameter.");
                }

                patch.Invoke(_harmony, arguments);
                return true;
            }
            catch (Exception ex)
            {
                error = "Could not patch Fusion spawn completion: " +
                        ModLog.Describe(Unwrap(ex));
                _harmony = null;
                _harmonyPostfix = null;
                return false;
            }
        }

        /// <summary>
        /// Builds a HarmonyMethod wrapping the postfix. The first public constructor whose first
        /// parameter accepts a MethodInfo is preferred, with defaults or null for the rest; failing
        /// that, an empty instance is created and its method field set directly, throwing when that
        /// field is absent.
        /// </summary>
        private static object CreateHarmonyMethod(Type harmonyMethodType, MethodInfo method)
        {
            ConstructorInfo[] constructors = harmonyMethodType.GetConstructors(
                BindingFlags.Instance | BindingFlags.Public);

            for (int i = 0; i < constructors.Length; i++)
            {
                ParameterInfo[] parameters = constructors[i].GetParameters();
                if (parameters.Length == 0 ||
                    !typeof(MethodInfo).IsAssignableFrom(parameters[0].ParameterType))
                {
                    continue;
                }

                object[] arguments = new object[parameters.Length];
                arguments[0] = method;
                for (int j = 1; j < parameters.Length; j++)
                {
                    arguments[j] = parameters[j].HasDefaultValue
                        ? parameters[j].DefaultValue
                        : null;
                }

                return constructors[i].Invoke(arguments);
            }

            object result = Activator.CreateInstance(harmonyMethodType);
            FieldInfo field = harmonyMethodType.GetField(
                "method",
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null)
            {
                throw new MissingFieldException(harmonyMethodType.FullName, "method");
            }

            field.SetValue(result, method);
            return result;
        }

        /// <summary>
        /// Snapshots and clears the Harmony fields first, so a second call finds nothing and
        /// returns. Removal prefers Unpatch(MethodBase, MethodInfo) for just this postfix;
        /// otherwise the first UnpatchAll overload taking no arguments or one string is invoked,
        /// the string form receiving HarmonyId. Errors are logged only at debug level.
        /// </summary>
        private static void UnpatchSpawnCompletion()
        {
            object harmony = _harmony;
            MethodInfo postfix = _harmonyPostfix;
            _harmony = null;
            _harmonyPostfix = null;

            if (harmony == null)
            {
                return;
            }

            try
            {
                MethodInfo[] methods = harmony.GetType().GetMethods(
                    BindingFlags.Instance | BindingFlags.Public);

                for (int i = 0; i < methods.Length; i++)
                {
                    ParameterInfo[] parameters = methods[i].GetParameters();
                    if (methods[i].Name == "Unpatch" &&
                        parameters.Length == 2 &&
                        typeof(MethodBase).IsAssignableFrom(parameters[0].ParameterType) &&
                        typeof(MethodInfo).IsAssignableFrom(parameters[1].ParameterType))
                    {
                        methods[i].Invoke(harmony, new object[] { _spawnFinishedMethod, postfix });
                        return;
                    }
                }

                for (int i = 0; i < methods.Length; i++)
                {
                    if (methods[i].Name != "UnpatchAll")
                    {
                        continue;
                    }

                    ParameterInfo[] parameters = methods[i].GetParameters();
                    if (parameters.Length == 0)
                    {
                        methods[i].Invoke(harmony, null);
                        return;
                    }

                    if (parameters.Length == 1 && parameters[0].ParameterType == typeof(string))
                    {
                        methods[i].Invoke(harmony, new object[] { HarmonyId });
                        return;
                    }
                }
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Fusion Harmony cleanup failed: " + ModLog.Describe(Unwrap(ex)));
            }
        }

        /// <summary>
        /// Broadcasts entity ID, kind and creator name but not the root; receivers find the root
        /// themselves from the entity ID. Returns without sending when not ready or not connected,
        /// and logs send errors as warnings.
        /// </summary>
        private static void SendDescriptor(FusionPropDescriptor descriptor)
        {
            if (descriptor == null || !_ready || !IsConnected)
            {
                return;
            }

            var payload = new PropDescriptorPayload
            {
                EntityId = descriptor.EntityId,
                Kind = descriptor.Kind,
                CreatorName = descriptor.CreatorName
            };

            try
            {
                // Every outgoing message has this shape: a fresh RPCMethodData carrying the hash
                // and a one-element Parameters array with the encoded string, relayed with the RPC
                // tag over the ReliableToOtherClients route.
                object methodData = Activator.CreateInstance(_rpcMethodDataType);
                SetMember(methodData, "MethodHash", DescriptorMethodHash);
                SetMember(methodData,
                          "Parameters",
                          new object[] { FusionWire.EncodeDescriptor(payload) });

                _closedRelayNativeMethod.Invoke(
                    null,
                    new object[] { methodData, _rpcMethodTag, _reliableToOtherClientsRoute });
            }
            catch (Exception ex)
            {
                ModLog.Warn("Could not broadcast Fusion prop descriptor: " +
                            ModLog.Describe(Unwrap(ex)));
            }
        }

        /// <summary>
        /// Moves queued descriptors into PendingRemoteProps, taking Gate once per item. IDs already
        /// known locally or remotely are dropped; a repeat for an ID still pending replaces its
        /// payload but keeps FirstSeenAt, so the resolve timeout counts from the first sighting.
        /// now only stamps new entries.
        /// </summary>
        private static void DrainReceivedDescriptors(float now)
        {
            while (true)
            {
                PropDescriptorPayload payload;
                lock (Gate)
                {
                    if (ReceivedDescriptors.Count == 0)
                    {
                        break;
                    }

                    payload = ReceivedDescriptors.Dequeue();
                    // continue inside the lock body still releases Gate before the next iteration.
                    if (LocalProps.ContainsKey(payload.EntityId) ||
                        RemoteProps.ContainsKey(payload.EntityId))
                    {
                        continue;
                    }

                    PendingRemote existing;
                    if (PendingRemoteProps.TryGetValue(payload.EntityId, out existing))
                    {
                        existing.Wire = payload;
                        continue;
                    }

                    PendingRemoteProps.Add(payload.EntityId, new PendingRemote
                    {
                        Wire = payload,
                        FirstSeenAt = now
                    });
                }
            }
        }

        /// <summary>
        /// Broadcasts a gallery state to other clients; a null state, an unready transport or no
        /// connection returns without sending, and encoding or relay errors are logged as warnings.
        /// </summary>
        public static void SendGalleryState(GalleryStatePayload state)
        {
            if (state == null || !_ready || !IsConnected)
            {
                return;
            }

            try
            {
                string payload = FusionWire.EncodeGalleryState(state);
                object methodData = Activator.CreateInstance(_rpcMethodDataType);
                SetMember(methodData, "MethodHash", GalleryStateMethodHash);
                SetMember(methodData, "Parameters", new object[] { payload });

                _closedRelayNativeMethod.Invoke(
                    null,
                    new object[] { methodData, _rpcMethodTag, _reliableToOtherClientsRoute });
            }
            catch (Exception ex)
            {
                ModLog.Warn("Could not broadcast gallery state: " + ModLog.Describe(Unwrap(ex)));
            }
        }

        /// <summary>
        /// A null senderName falls back to the cleaned local Fusion username, defaulting to Player;
        /// entity 0 is never sent.
        /// </summary>
        public static void SendGalleryCommand(ushort entityId,
                                              GalleryCommand command,
                                              int clipIndex = 0,
                                              string senderName = null)
        {
            if (entityId == 0 || !_ready || !IsConnected)
            {
                return;
            }

            try
            {
                var payload = new GalleryCommandPayload
                {
                    EntityId = entityId,
                    Command = command,
                    ClipIndex = clipIndex,
                    SenderName = senderName ?? FusionDisplayNames.CleanUsername(
                        FusionCompatibility.LocalUsername, "Player")
                };

                string encoded = FusionWire.EncodeGalleryCommand(payload);
                object methodData = Activator.CreateInstance(_rpcMethodDataType);
                SetMember(methodData, "MethodHash", GalleryCommandMethodHash);
                SetMember(methodData, "Parameters", new object[] { encoded });

                _closedRelayNativeMethod.Invoke(
                    null,
                    new object[] { methodData, _rpcMethodTag, _reliableToOtherClientsRoute });
            }
            catch (Exception ex)
            {
                ModLog.Warn("Could not broadcast gallery command: " + ModLog.Describe(Unwrap(ex)));
            }
        }

        /// <summary>
        /// Same senderName fallback as gallery commands. Encoding runs outside any try here, so an
        /// exception from EncodeCameraCommand reaches the caller, while relay errors are caught
        /// inside SendRpc.
        /// </summary>
        public static void SendCameraCommand(ushort entityId,
                                             CameraCommand command,
                                             int value = 0,
                                             string senderName = null)
        {
            if (entityId == 0 || !_ready || !IsConnected) return;
            var payload = new CameraCommandPayload
            {
                EntityId = entityId,
                Command = command,
                Value = value,
                SenderName = senderName ?? FusionDisplayNames.CleanUsername(
                    FusionCompatibility.LocalUsername, "Player")
            };
            SendRpc(CameraCommandMethodHash,
                    FusionWire.EncodeCameraCommand(payload),
                    "Could not broadcast camera command: ");
        }

        /// <summary>
        /// Besides a non-null state this requires a non-zero EntityId inside it.
        /// </summary>
        public static void SendCameraState(CameraStatePayload state)
        {
            if (state == null || state.EntityId == 0 || !_ready || !IsConnected)
            {
                return;
            }
            SendRpc(CameraStateMethodHash,
                    FusionWire.EncodeCameraState(state),
                    "Could not broadcast camera state: ");
        }

        /// <summary>
        /// Sends one JPEG as a sequence of chunk RPCs that receivers reassemble in IncomingFrames;
        /// a null or empty image or entity 0 sends nothing. The frame ID is taken under Gate so
        /// concurrent senders never share one.
        /// </summary>
        public static void SendGalleryFrame(ushort entityId, byte[] jpeg, int aspectRatio)
        {
            if (entityId == 0 || jpeg == null || jpeg.Length == 0 ||
                !_ready || !IsConnected)
            {
                return;
            }

            int frameId;
            lock (Gate)
            {
                // IDs run from 1 to 65535 and wrap: after 65535 is handed out the counter reaches
                // 65536, exceeds ushort.MaxValue and resets to 1, so 0 is never used.
                frameId = _nextOutgoingFrameId++;
                if (_nextOutgoingFrameId > ushort.MaxValue)
                {
                    _nextOutgoingFrameId = 1;
                }
            }

            var chunks = FusionWire.SplitVideoFrame(
                entityId, frameId, aspectRatio, jpeg);
            for (int i = 0; i < chunks.Count; i++)
            {
                // Stops at the first chunk SendRpc refuses or fails, so the rest of that frame is
                // not sent.
                if (!SendRpc(GalleryFrameMethodHash,
                             chunks[i],
                             "Could not broadcast a gallery video frame: "))
                {
                    return;
                }
            }
        }

        /// <summary>
        /// Shared relay path that returns whether the message was handed to Fusion: false for an
        /// empty payload, an unready or disconnected transport, or any relay exception, which is
        /// logged with failurePrefix.
        /// </summary>
        private static bool SendRpc(long methodHash,
                                    string payload,
                                    string failurePrefix)
        {
            if (string.IsNullOrEmpty(payload) || !_ready || !IsConnected)
            {
                return false;
            }

            try
            {
                object methodData = Activator.CreateInstance(_rpcMethodDataType);
                SetMember(methodData, "MethodHash", methodHash);
                SetMember(methodData, "Parameters", new object[] { payload });
                _closedRelayNativeMethod.Invoke(
                    null,
                    new object[] { methodData, _rpcMethodTag, _reliableToOtherClientsRoute });
                return true;
            }
            catch (Exception ex)
            {
                ModLog.Warn(failurePrefix + ModLog.Describe(Unwrap(ex)));
                return false;
            }
        }

        /// <summary>
        /// Empties the five message queues in a fixed order, gallery states, gallery commands,
        /// camera commands, camera states, then frames, raising the matching event for each item.
        /// Each item is dequeued under Gate and raised after it is released, and items arriving
        /// during a drain are delivered in the same pass. Listener exceptions are logged at debug
        /// level and draining continues.
        /// </summary>
        private static void DrainReceivedMessages()
        {
            while (true)
            {
                GalleryStatePayload state = null;
                lock (Gate)
                {
                    if (ReceivedGalleryStates.Count > 0)
                    {
                        state = ReceivedGalleryStates.Dequeue();
                    }
                }
                if (state == null)
                {
                    break;
                }
                try
                {
                    GalleryStateReceived?.Invoke(state);
                }
                catch (Exception ex)
                {
                    ModLog.Debug(() => "GalleryStateReceived event error: " + ModLog.Describe(ex));
                }
            }

            while (true)
            {
                GalleryCommandPayload command = null;
                lock (Gate)
                {
                    if (ReceivedGalleryCommands.Count > 0)
                    {
                        command = ReceivedGalleryCommands.Dequeue();
                    }
                }
                if (command == null)
                {
                    break;
                }
                try
                {
                    GalleryCommandReceived?.Invoke(command);
                }
                catch (Exception ex)
                {
                    ModLog.Debug(() => "GalleryCommandReceived event error: " + ModLog.Describe(ex));
                }
            }

            while (true)
            {
                CameraCommandPayload command = null;
                lock (Gate)
                {
                    if (ReceivedCameraCommands.Count > 0)
                    {
                        command = ReceivedCameraCommands.Dequeue();
                    }
                }
                if (command == null)
                {
                    break;
                }
                try
                {
                    CameraCommandReceived?.Invoke(command);
                }
                catch (Exception ex)
                {
                    ModLog.Debug(() => "CameraCommandReceived event error: " +
                                           ModLog.Describe(ex));
                }
            }

            while (true)
            {
                CameraStatePayload state = null;
                lock (Gate)
                {
                    if (ReceivedCameraStates.Count > 0)
                    {
                        state = ReceivedCameraStates.Dequeue();
                    }
                }
                if (state == null)
                {
                    break;
                }
                try
                {
                    CameraStateReceived?.Invoke(state);
                }
                catch (Exception ex)
                {
                    ModLog.Debug(() => "CameraStateReceived event error: " +
                                           ModLog.Describe(ex));
                }
            }

            while (true)
            {
                GalleryFramePayload frame = null;
                lock (Gate)
                {
                    if (ReceivedGalleryFrames.Count > 0)
                    {
                        frame = ReceivedGalleryFrames.Dequeue();
                    }
                }
                if (frame == null)
                {
                    break;
                }
                try
                {
                    GalleryFrameReceived?.Invoke(frame);
                }
                catch (Exception ex)
                {
                    ModLog.Debug(() => "GalleryFrameReceived event error: " +
                                           ModLog.Describe(ex));
                }
            }
        }

        /// <summary>
        /// Promotes pending remote descriptors once their Fusion entity and prop root can be found,
        /// raising RemotePropReady for each new one. Works on a snapshot so no lock is held during
        /// reflection. An entry first seen at 5 s and still unresolved at 35 s is retried, since 30
        /// is not above ResolveTimeoutSeconds; at 35.1 s it is dropped.
        /// </summary>
        private static void ResolveRemoteDescriptors(float now)
        {
            PendingRemote[] pending;
            lock (Gate)
            {
                if (PendingRemoteProps.Count == 0)
                {
                    return;
                }

                pending = new PendingRemote[PendingRemoteProps.Count];
                PendingRemoteProps.Values.CopyTo(pending, 0);
            }

            for (int i = 0; i < pending.Length; i++)
            {
                PendingRemote item = pending[i];
                if (item == null || item.Wire == null)
                {
                    continue;
                }

                if (now - item.FirstSeenAt > ResolveTimeoutSeconds)
                {
                    lock (Gate)
                    {
                        PendingRemoteProps.Remove(item.Wire.EntityId);
                    }

                    ModLog.Debug(() => $"Timed out resolving Fusion prop {item.Wire.EntityId}.");
                    continue;
                }

                GameObject root;
                if (!TryResolveNetworkRoot(item.Wire.EntityId, out root))
                {
                    continue;
                }

                var descriptor = new FusionPropDescriptor(item.Wire.EntityId,
                                                          item.Wire.Kind,
                                                          item.Wire.CreatorName,
                                                          root);
                bool addedNew;
                lock (Gate)
                {
                    // Re-checked under the lock because a local registration may have arrived for
                    // the same ID since the snapshot; then the pending entry is discarded and no
                    // event fires.
                    addedNew = !LocalProps.ContainsKey(descriptor.EntityId) &&
                               !RemoteProps.ContainsKey(descriptor.EntityId);
                    PendingRemoteProps.Remove(descriptor.EntityId);
                    if (addedNew)
                    {
                        RemoteProps.Add(descriptor.EntityId, descriptor);
                    }
                }

                if (addedNew)
                {
                    RaiseRemoteReady(descriptor);
                }
            }
        }

        /// <summary>
        /// Any reflection failure is treated as the entity not being ready yet; it is logged at
        /// debug level and retried next Tick.
        /// </summary>
        private static bool TryResolveNetworkRoot(ushort entityId, out GameObject root)
        {
            root = null;
            try
            {
                object entity;
                return TryGetNetworkEntity(entityId, out entity) &&
                       TryGetNetworkPropRoot(entity, out root);
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => $"Fusion entity {entityId} is not ready: " +
                                       ModLog.Describe(Unwrap(ex)));
                return false;
            }
        }

        /// <summary>
        /// Reaches Fusion's registry through NetworkEntityManager.IDManager.RegisteredEntities and
        /// calls its GetEntity(ushort). A missing registry returns false, while a missing GetEntity
        /// method throws MissingMethodException for the caller's catch.
        /// </summary>
        private static bool TryGetNetworkEntity(ushort entityId, out object entity)
        {
            entity = null;
            object manager = GetStaticMember(_networkEntityManagerType, "IDManager");
            object dictionaries = GetMember(manager, "RegisteredEntities");
            if (dictionaries == null)
            {
                return false;
            }

            MethodInfo getEntity = FindInstanceMethod(dictionaries.GetType(),
                                                      "GetEntity",
                                                      typeof(ushort));
            entity = getEntity.Invoke(dictionaries, new object[] { entityId });
            return entity != null;
        }

        /// <summary>
        /// Finds the entity's NetworkProp extender, first through a public GetExtender(Type) method
        /// and otherwise by scanning an _extenders collection for an instance of that type, then
        /// resolves the extender's entity member to a GameObject. Succeeds only with a live root.
        /// </summary>
        private static bool TryGetNetworkPropRoot(object entity, out GameObject root)
        {
            root = null;
            if (entity == null || _networkPropType == null)
            {
                return false;
            }

            object propExtender = null;
            MethodInfo getExtender = entity.GetType().GetMethod(
                "GetExtender",
                BindingFlags.Instance | BindingFlags.Public,
                null,
                new Type[] { typeof(Type) },
                null);
            if (getExtender != null)
            {
                propExtender = getExtender.Invoke(entity, new object[] { _networkPropType });
            }

            if (propExtender == null)
            {
                IEnumerable extenders = GetMember(entity, "_extenders") as IEnumerable;
                if (extenders != null)
                {
                    foreach (object extender in extenders)
                    {
                        if (extender != null && _networkPropType.IsInstanceOfType(extender))
                        {
                            propExtender = extender;
                            break;
                        }
                    }
                }
            }

            if (propExtender == null)
            {
                return false;
            }

            object marrowEntity = GetMember(propExtender, "MarrowEntity");
            root = ResolveGameObject(marrowEntity);
            return IsAlive(root);
        }

        /// <summary>
        /// Maps a GameObject back to a registered entity ID by overlapping hierarchy, checking
        /// local descriptors before remote ones; the maps are copied under Gate and compared after
        /// it is released.
        /// </summary>
        private static bool TryFindRegisteredEntityId(GameObject root, out ushort entityId)
        {
            entityId = 0;
            FusionPropDescriptor[] local;
            FusionPropDescriptor[] remote;
            lock (Gate)
            {
                if (LocalProps.Count == 0 && RemoteProps.Count == 0)
                {
                    return false;
                }

                if (LocalProps.Count == 0)
                {
                    local = Array.Empty<FusionPropDescriptor>();
                }
                else
                {
                    local = new FusionPropDescriptor[LocalProps.Count];
                    LocalProps.Values.CopyTo(local, 0);
                }

                if (RemoteProps.Count == 0)
                {
                    remote = Array.Empty<FusionPropDescriptor>();
                }
                else
                {
                    remote = new FusionPropDescriptor[RemoteProps.Count];
                    RemoteProps.Values.CopyTo(remote, 0);
                }
            }

            for (int i = 0; i < local.Length; i++)
            {
                FusionPropDescriptor d = local[i];
                if (d != null && RootsOverlap(root, d.Root))
                {
                    entityId = d.EntityId;
                    return true;
                }
            }

            for (int i = 0; i < remote.Length; i++)
            {
                FusionPropDescriptor d = remote[i];
                if (d != null && RootsOverlap(root, d.Root))
                {
                    entityId = d.EntityId;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Fallback linear scan over every registered Fusion entity, using IDEntityLookup when
        /// present and the registry object otherwise. Items may be DictionaryEntry values, pairs
        /// exposing Value, or entities themselves; the first whose prop root overlaps root wins.
        /// </summary>
        private static bool TryFindNetworkEntityForRoot(GameObject root, out object entity)
        {
            entity = null;
            object manager = GetStaticMember(_networkEntityManagerType, "IDManager");
            object dictionaries = GetMember(manager, "RegisteredEntities");

            IEnumerable enumerable = (GetMember(dictionaries, "IDEntityLookup") ?? dictionaries) as IEnumerable;
            if (enumerable == null)
            {
                return false;
            }

            foreach (object item in enumerable)
            {
                object candidate = item;
                if (item is DictionaryEntry entry)
                {
                    candidate = entry.Value;
                }
                else
                {
                    candidate = GetMember(item, "Value") ?? item;
                }

                GameObject candidateRoot;
                if (candidate != null &&
                    TryGetNetworkPropRoot(candidate, out candidateRoot) &&
                    RootsOverlap(root, candidateRoot))
                {
                    entity = candidate;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Two live objects overlap when they share a transform or one sits anywhere below the
        /// other. A handle parented under a prop root overlaps that root in either argument order,
        /// while two siblings under the same parent do not.
        /// </summary>
        private static bool RootsOverlap(GameObject left, GameObject right)
        {
            if (!IsAlive(left) || !IsAlive(right))
            {
                return false;
            }

            try
            {
                Transform a = left.transform;
                Transform b = right.transform;
                return a == b || a.IsChildOf(b) || b.IsChildOf(a);
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Each listener is called separately, so one that throws is logged and the rest still
        /// receive the descriptor.
        /// </summary>
        private static void RaiseRemoteReady(FusionPropDescriptor descriptor)
        {
            Action<FusionPropDescriptor> handlers = RemotePropReady;
            if (handlers == null)
            {
                return;
            }

            Delegate[] invocationList = handlers.GetInvocationList();
            for (int i = 0; i < invocationList.Length; i++)
            {
                try
                {
                    ((Action<FusionPropDescriptor>)invocationList[i])(descriptor);
                }
                catch (Exception ex)
                {
                    ModLog.Error("A Fusion replica listener failed.", Unwrap(ex));
                }
            }
        }

        /// <summary>
        /// Same per-listener isolation as RaiseRemoteReady, for session resets.
        /// </summary>
        private static void RaiseSessionReset(string reason)
        {
            Action<string> handlers = SessionReset;
            if (handlers == null)
            {
                return;
            }

            Delegate[] invocationList = handlers.GetInvocationList();
            for (int i = 0; i < invocationList.Length; i++)
            {
                try
                {
                    ((Action<string>)invocationList[i])(reason);
                }
                catch (Exception ex)
                {
                    ModLog.Error("A Fusion session-reset listener failed.", Unwrap(ex));
                }
            }
        }

        /// <summary>
        /// Drops local and remote descriptors whose root is null or destroyed, without despawning
        /// or notifying anyone. Keys are collected first because a Dictionary cannot be changed
        /// while it is enumerated.
        /// </summary>
        private static void PruneDestroyedDescriptors()
        {
            List<ushort> deadLocal = null;
            List<ushort> deadRemote = null;

            lock (Gate)
            {
                if (LocalProps.Count == 0 && RemoteProps.Count == 0)
                {
                    return;
                }

                foreach (KeyValuePair<ushort, FusionPropDescriptor> pair in LocalProps)
                {
                    if (!IsAlive(pair.Value?.Root))
                    {
                        if (deadLocal == null) deadLocal = new List<ushort>();
                        deadLocal.Add(pair.Key);
                    }
                }

                foreach (KeyValuePair<ushort, FusionPropDescriptor> pair in RemoteProps)
                {
                    if (!IsAlive(pair.Value?.Root))
                    {
                        if (deadRemote == null) deadRemote = new List<ushort>();
                        deadRemote.Add(pair.Key);
                    }
                }

                if (deadLocal != null)
                {
                    for (int i = 0; i < deadLocal.Count; i++)
                    {
                        LocalProps.Remove(deadLocal[i]);
                    }
                }

                if (deadRemote != null)
                {
                    for (int i = 0; i < deadRemote.Count; i++)
                    {
                        RemoteProps.Remove(deadRemote[i]);
                    }
                }
            }
        }

        /// <summary>
        /// Fails pending spawns older than SpawnTimeoutSeconds, or all of them when all is true,
        /// remembering each as cancelled so a late completion gets despawned. A spawn started at 10
        /// s and checked at 30 s gives 20 &gt;= 20 and expires. Callbacks run after Gate is
        /// released.
        /// </summary>
        private static void TimeoutSpawns(float now, string reason, bool all)
        {
            List<PendingSpawn> expired = null;
            lock (Gate)
            {
                if (PendingSpawns.Count == 0)
                {
                    return;
                }

                List<uint> keys = null;
                foreach (KeyValuePair<uint, PendingSpawn> pair in PendingSpawns)
                {
                    if (all || now - pair.Value.StartedAt >= SpawnTimeoutSeconds)
                    {
                        if (keys == null) keys = new List<uint>();
                        if (expired == null) expired = new List<PendingSpawn>();
                        keys.Add(pair.Key);
                        expired.Add(pair.Value);
                        RememberCancelledSpawnLocked(pair.Value, now);
                    }
                }

                if (keys != null)
                {
                    for (int i = 0; i < keys.Count; i++)
                    {
                        PendingSpawns.Remove(keys[i]);
                    }
                }
            }

            if (expired != null)
            {
                for (int i = 0; i < expired.Count; i++)
                {
                    Complete(expired[i], null, 0, reason);
                }
            }
        }

        /// <summary>
        /// Invokes the spawn's callback and logs rather than rethrows its exceptions; a spawn with
        /// no callback is ignored. Every caller removes the spawn from PendingSpawns first, which
        /// keeps each callback to a single invocation.
        /// </summary>
        private static void Complete(PendingSpawn pending,
                                     GameObject root,
                                     ushort entityId,
                                     string error)
        {
            if (pending == null || pending.Completed == null)
            {
                return;
            }

            try
            {
                pending.Completed(root, entityId, error);
            }
            catch (Exception ex)
            {
                ModLog.Error("A Fusion spawn completion callback failed.", Unwrap(ex));
            }
        }

        /// <summary>
        /// Must be called with Gate held. Records tracker and barcode until now plus
        /// CancelledSpawnLifetimeSeconds, so a spawn cancelled at 100 s is remembered until 130 s.
        /// At MaximumCancelledSpawns entries, a new tracker evicts the entry expiring soonest;
        /// re-cancelling a known tracker just refreshes its expiry.
        /// </summary>
        private static void RememberCancelledSpawnLocked(PendingSpawn pending, float now)
        {
            if (pending == null)
            {
                return;
            }

            if (CancelledSpawns.Count >= MaximumCancelledSpawns &&
                !CancelledSpawns.ContainsKey(pending.TrackerId))
            {
                uint oldest = 0;
                float oldestExpiry = float.PositiveInfinity;
                bool found = false;
                foreach (KeyValuePair<uint, CancelledSpawn> item in CancelledSpawns)
                {
                    if (item.Value != null && item.Value.ExpiresAt < oldestExpiry)
                    {
                        oldest = item.Key;
                        oldestExpiry = item.Value.ExpiresAt;
                        found = true;
                    }
                }
                if (found)
                {
                    CancelledSpawns.Remove(oldest);
                }
            }

            CancelledSpawns[pending.TrackerId] = new CancelledSpawn
            {
                Barcode = pending.Barcode,
                ExpiresAt = now + CancelledSpawnLifetimeSeconds
            };
        }

        /// <summary>
        /// Removes entries whose expiry has passed; an entry expiring at 130 s is removed by the
        /// first Tick at or after 130 s, after which a completion for that tracker is ignored by
        /// the postfix.
        /// </summary>
        private static void PruneCancelledSpawns(float now)
        {
            List<uint> expired = null;
            lock (Gate)
            {
                if (CancelledSpawns.Count == 0)
                {
                    return;
                }

                foreach (KeyValuePair<uint, CancelledSpawn> item in CancelledSpawns)
                {
                    if (item.Value == null || now >= item.Value.ExpiresAt)
                    {
                        if (expired == null) expired = new List<uint>();
                        expired.Add(item.Key);
                    }
                }

                if (expired != null)
                {
                    for (int i = 0; i < expired.Count; i++)
                    {
                        CancelledSpawns.Remove(expired[i]);
                    }
                }
            }
        }

        /// <summary>
        /// A missing property makes this a no-op, and errors while setting it are swallowed.
        /// </summary>
        private static void ResetRpcInvocationLatch()
        {
            try
            {
                _rpcInvokingProperty?.SetValue(null, false, null);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Reads PlayerIDManager.LocalSmallID as a byte; false when the value is null, unreadable
        /// or outside byte range.
        /// </summary>
        private static bool TryGetLocalSmallId(out byte id)
        {
            id = 0;
            try
            {
                object value = _localSmallIdProperty?.GetValue(null, null);
                if (value == null)
                {
                    return false;
                }

                id = Convert.ToByte(value, CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Anything that is neither a GameObject, a Component nor an object with a gameObject
        /// member yields null.
        /// </summary>
        private static GameObject ResolveGameObject(object value)
        {
            if (value == null) return null;
            if (value is GameObject gameObject) return gameObject;
            if (value is Component component) return component.gameObject;

            return GetMember(value, "gameObject") as GameObject;
        }

        /// <summary>
        /// Relies on Unity's overloaded equality, under which a destroyed GameObject compares equal
        /// to null, so destroyed roots count as dead.
        /// </summary>
        private static bool IsAlive(GameObject root)
        {
            try
            {
                return root != null;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Unscaled time keeps every timer here moving at real-time pace regardless of
        /// Time.timeScale; if reading it throws, 0 is returned.
        /// </summary>
        private static float SafeTime()
        {
            try
            {
                return Time.unscaledTime;
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>
        /// Case-insensitive match on simple assembly name; assemblies whose names cannot be read
        /// are skipped.
        /// </summary>
        private static Assembly FindAssembly(string simpleName)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                try
                {
                    if (string.Equals(assemblies[i].GetName().Name,
                                      simpleName,
                                      StringComparison.OrdinalIgnoreCase))
                    {
                        return assemblies[i];
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Returns the type from the first loaded assembly that defines the full name, skipping
        /// assemblies that throw.
        /// </summary>
        private static Type FindLoadedType(string fullName)
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                try
                {
                    Type found = assemblies[i].GetType(fullName, false);
                    if (found != null)
                    {
                        return found;
                    }
                }
                catch
                {
                }
            }

            return null;
        }

        /// <summary>
        /// Throws TypeLoadException naming the missing type, which Initialize reports in its single
        /// warning.
        /// </summary>
        private static Type RequireType(Assembly assembly, string fullName)
        {
            Type type = assembly.GetType(fullName, false);
            if (type == null)
            {
                throw new TypeLoadException(fullName);
            }

            return type;
        }

        /// <summary>
        /// First match wins: same name, exactly parameterCount parameters, and a first parameter of
        /// exactly parameterType unless that is null. Public and non-public statics are searched;
        /// no match throws MissingMethodException.
        /// </summary>
        private static MethodInfo FindStaticMethod(Type type,
                                                   string name,
                                                   Type parameterType,
                                                   int parameterCount = 1)
        {
            MethodInfo[] methods = type.GetMethods(
                BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);

            for (int i = 0; i < methods.Length; i++)
            {
                if (methods[i].Name != name)
                {
                    continue;
                }

                ParameterInfo[] parameters = methods[i].GetParameters();
                if (parameters.Length != parameterCount)
                {
                    continue;
                }

                if (parameterType == null || parameters[0].ParameterType == parameterType)
                {
                    return methods[i];
                }
            }

            throw new MissingMethodException(type.FullName, name);
        }

        /// <summary>
        /// Exact single-parameter lookup including non-public members; throws instead of returning
        /// null.
        /// </summary>
        private static MethodInfo FindInstanceMethod(Type type, string name, Type parameterType)
        {
            MethodInfo method = type.GetMethod(name,
                                               BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic,
                                               null,
                                               new[] { parameterType },
                                               null);
            if (method == null)
            {
                throw new MissingMethodException(type.FullName, name);
            }

            return method;
        }

        /// <summary>
        /// Property first, then field, public or not; a null type or no such member yields null.
        /// </summary>
        private static object GetStaticMember(Type type, string name)
        {
            if (type == null)
            {
                return null;
            }

            PropertyInfo property = type.GetProperty(name,
                                                      BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            if (property != null)
            {
                return property.GetValue(null, null);
            }

            FieldInfo field = type.GetField(name,
                                            BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic);
            return field?.GetValue(null);
        }

        /// <summary>
        /// Instance counterpart of GetStaticMember: property first, then field, public or not; a
        /// null target or missing member yields null rather than throwing.
        /// </summary>
        private static object GetMember(object target, string name)
        {
            if (target == null)
            {
                return null;
            }

            Type type = target.GetType();
            PropertyInfo property = type.GetProperty(name,
                                                     BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property != null)
            {
                return property.GetValue(target, null);
            }

            FieldInfo field = type.GetField(name,
                                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            return field?.GetValue(target);
        }

        /// <summary>
        /// Unlike GetMember this throws for a null target or a missing member, so building a
        /// request stops in its caller's catch.
        /// </summary>
        private static void SetMember(object target, string name, object value)
        {
            if (target == null)
            {
                throw new ArgumentNullException(nameof(target));
            }

            Type type = target.GetType();
            PropertyInfo property = type.GetProperty(name,
                                                     BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (property != null)
            {
                property.SetValue(target, value, null);
                return;
            }

            FieldInfo field = type.GetField(name,
                                            BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            if (field == null)
            {
                throw new MissingFieldException(type.FullName, name);
            }

            field.SetValue(target, value);
        }

        /// <summary>
        /// Converts a boxed number of any numeric type through Convert.ChangeType; null,
        /// non-convertible or out-of-range values give false. A boxed ushort 5 becomes uint 5,
        /// while an int 300 cannot become a byte.
        /// </summary>
        private static bool TryNumber<T>(object value, out T result) where T : struct
        {
            result = default(T);
            if (value == null)
            {
                return false;
            }

            try
            {
                result = (T)Convert.ChangeType(value, typeof(T), CultureInfo.InvariantCulture);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Strips the TargetInvocationException layers that MethodInfo.Invoke adds, so logs show
        /// the exception thrown inside the invoked code.
        /// </summary>
        private static Exception Unwrap(Exception exception)
        {
            while (exception is TargetInvocationException target &&
                   target.InnerException != null)
            {
                exception = target.InnerException;
            }

            return exception;
        }

        /// <summary>
        /// Drops cached Fusion types and members so a later Initialize resolves them again; the
        /// Harmony fields are cleared separately by UnpatchSpawnCompletion.
        /// </summary>
        private static void ClearApiReferences()
        {
            _fusionAssembly = null;
            _takeOwnershipMethod = null;
            _localAssetSpawnerType = null;
            _networkAssetSpawnerType = null;
            _spawnRequestInfoType = null;
            _despawnRequestInfoType = null;
            _entitySourceType = null;
            _rpcManagerType = null;
            _rpcMethodDataType = null;
            _networkEntityManagerType = null;
            _networkPropType = null;
            _networkInfoType = null;
            _playerIdManagerType = null;
            _createSpawnableMethod = null;
            _networkSpawnMethod = null;
            _networkDespawnMethod = null;
            _relayNativeMethod = null;
            _spawnFinishedMethod = null;
            _lastTrackedSpawnableField = null;
            _rpcHashToMethodProperty = null;
            _rpcInvokingProperty = null;
            _hasServerProperty = null;
            _isHostProperty = null;
            _localSmallIdProperty = null;
            _reliableToOtherClientsRoute = null;
            _rpcMethodTag = 0;
        }

        /// <summary>
        /// A spawn this client requested and is waiting on, keyed by TrackerId in PendingSpawns;
        /// Completed receives root, entity ID and error.
        /// </summary>
        private sealed class PendingSpawn
        {
            public uint TrackerId;
            public string Barcode;
            public FusionPropKind Kind;
            public string CreatorName;
            public Action<GameObject, ushort, string> Completed;
            public float StartedAt;
        }

        /// <summary>
        /// Remembered part of a timed-out or reset spawn; the barcode lets the postfix reject a
        /// different asset reusing the tracker.
        /// </summary>
        private sealed class CancelledSpawn
        {
            public string Barcode;
            public float ExpiresAt;
        }

        /// <summary>
        /// A received descriptor waiting for its entity to resolve; FirstSeenAt survives payload
        /// updates so the resolve timeout starts at the first sighting.
        /// </summary>
        private sealed class PendingRemote
        {
            public PropDescriptorPayload Wire;
            public float FirstSeenAt;
        }
    }
}
