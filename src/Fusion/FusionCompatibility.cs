/*
 * Detects the LabFusion multiplayer assembly at runtime through reflection, so the mod builds and
 * runs without a compile-time reference to it. A lock-guarded probe scans the loaded assemblies,
 * at most once per second while the assembly is absent. An AssemblyLoad handler binds the assembly
 * as soon as it loads late. Binding resolves types and static properties by trying several
 * candidate names and caches whatever it finds. The public properties then read those cached
 * members, falling back to standalone defaults when anything is null or throws. The local name
 * comes from a chain of sources cached for two seconds, and ownership of a prop is traced from its
 * components or the registered entity table to a player name.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using MelonLoader;
using UnityEngine;
using BonelabCinematicCamera.Core;


namespace BonelabCinematicCamera.Fusion
{
    /// <summary>
    /// Compatibility layer with LabFusion.
    /// Dynamically detects the LabFusion assembly via reflection to avoid compile-time dependencies.
    /// </summary>
    public static class FusionCompatibility
    {
        /// <summary>
        /// While the assembly is absent, a non-forced check rescans loaded assemblies at most once
        /// per this interval (10,000,000 ticks, one second).
        /// </summary>
        private const long MissingAssemblyProbeTicks = TimeSpan.TicksPerSecond;
        /// <summary>
        /// A usable resolved name is reused for this long: a name resolved at tick T is returned
        /// unchanged by calls before T + 20,000,000.
        /// </summary>
        private const long UsernameRefreshTicks = TimeSpan.TicksPerSecond * 2;

        /// <summary>
        /// Serializes probing and binding between EnsureInitialized and OnAssemblyLoad, since the
        /// AssemblyLoad event runs on whichever thread loads an assembly.
        /// </summary>
        private static readonly object InitializationLock = new();
        /// <summary>
        /// Set once any probe has run; together with _nextAssemblyProbeUtcTicks it lets non-forced
        /// calls skip scanning until the interval passes.
        /// </summary>
        private static bool _initialized;
        private static bool _isInstalled;
        private static bool _assemblyLoadHooked;
        /// <summary>
        /// Limits the standalone notice to one log line; BindAssembly clears it so a later loss
        /// could report again.
        /// </summary>
        private static bool _reportedMissingAssembly;
        /// <summary>
        /// Earliest UTC tick for the next non-forced scan; BindAssembly sets it to long.MaxValue,
        /// and a failed late bind resets it to 0 so the next check rescans at once.
        /// </summary>
        private static long _nextAssemblyProbeUtcTicks;
        
        /// <summary>
        /// Holds the bound assembly; OnAssemblyLoad sets it back to null when a late bind throws.
        /// </summary>
        private static Assembly? _fusionAssembly;
        
        // NetworkInfo class and static properties
        private static Type? _networkInfoType;
        /// <summary>
        /// Each reflected member below may stay null when no candidate name matches; every reader
        /// checks for null before calling GetValue.
        /// </summary>
        private static Type? _networkLayerManagerType;
        private static PropertyInfo? _hasServerProp;
        private static PropertyInfo? _isServerProp;
        private static PropertyInfo? _serverPlayersProp;

        // PlayerIdManager for local username/Steam ID details
        private static Type? _playerIdManagerType;
        private static Type? _localPlayerType;
        private static PropertyInfo? _localUsernameProp;
        private static PropertyInfo? _localIdProp;
        private static PropertyInfo? _localPlatformIdProp;
        /// <summary>
        /// Last usable, trimmed local name; it is kept after later lookups fail so the name does
        /// not fall back to the "Player" default mid-session.
        /// </summary>
        private static string? _cachedLocalUsername;
        private static long _nextUsernameRefreshUtcTicks;

        /// <summary>
        /// Forces a probe that ignores the one-second throttle; the hook and binding still happen
        /// at most once.
        /// </summary>
        public static void Initialize()
        {
            EnsureInitialized(force: true);
        }

        /// <summary>
        /// Returns true only when the assembly is bound. The already-bound check runs before taking
        /// the lock so frequent property reads skip locking, and both checks repeat inside the lock
        /// because another thread may have bound or probed in between.
        /// </summary>
        private static bool EnsureInitialized(bool force)
        {
            if (_isInstalled && _fusionAssembly != null)
            {
                return true;
            }

            long nowUtcTicks = DateTime.UtcNow.Ticks;
            if (!force && _initialized && nowUtcTicks < _nextAssemblyProbeUtcTicks)
            {
                return false;
            }

            lock (InitializationLock)
            {
                if (_isInstalled && _fusionAssembly != null)
                {
                    return true;
                }

                nowUtcTicks = DateTime.UtcNow.Ticks;
                if (!force && _initialized && nowUtcTicks < _nextAssemblyProbeUtcTicks)
                {
                    return false;
                }

                // The load hook is attached before the scan, so an assembly loading just after the
                // scan still reaches OnAssemblyLoad.
                HookAssemblyLoad();
                _initialized = true;
                // The next probe time is set before scanning, so a scan that throws is also
                // throttled for one second.
                _nextAssemblyProbeUtcTicks = nowUtcTicks + MissingAssemblyProbeTicks;

                try
                {
                    // The name match ignores case and takes the first loaded assembly with that
                    // name.
                    Assembly? fusionAsm = AppDomain.CurrentDomain.GetAssemblies()
                        .FirstOrDefault(a => string.Equals(a.GetName().Name, "LabFusion", StringComparison.OrdinalIgnoreCase));

                    if (fusionAsm == null)
                    {
                        _isInstalled = false;
                        if (!_reportedMissingAssembly)
                        {
                            _reportedMissingAssembly = true;
                            ModLog.Info("LabFusion not present yet: running in standalone mode and waiting for a late load.");
                        }
                        return false;
                    }

                    BindAssembly(fusionAsm);
                    return true;
                }
                catch (Exception ex)
                {
                    // Leaves the mod in standalone mode; because the probe time was already
                    // advanced, the next non-forced attempt waits one second.
                    _isInstalled = false;
                    ModLog.Debug(() => "LabFusion probing notice: " + ModLog.Describe(ex));
                    return false;
                }
            }
        }

        /// <summary>
        /// Only called under InitializationLock, and the flag keeps the handler from being
        /// subscribed twice across repeated probes.
        /// </summary>
        private static void HookAssemblyLoad()
        {
            if (_assemblyLoadHooked)
            {
                return;
            }

            try
            {
                AppDomain.CurrentDomain.AssemblyLoad += OnAssemblyLoad;
                _assemblyLoadHooked = true;
            }
            catch
            {
                // Polling continues to cover the rare domain without this event hook.
            }
        }

        /// <summary>
        /// Ignores every assembly but LabFusion (case-insensitive name match) and binds it under
        /// the same lock the probe uses.
        /// </summary>
        private static void OnAssemblyLoad(object? sender, AssemblyLoadEventArgs args)
        {
            Assembly? loaded = args?.LoadedAssembly;
            if (loaded == null || !string.Equals(loaded.GetName().Name, "LabFusion", StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            lock (InitializationLock)
            {
                try
                {
                    BindAssembly(loaded);
                }
                catch (Exception ex)
                {
                    // Clearing the installed flag and the assembly sends IsInstalled and the other
                    // readers back to standalone results.
                    _isInstalled = false;
                    _fusionAssembly = null;
                    // Zero lets the very next EnsureInitialized call rescan instead of waiting out
                    // the interval.
                    _nextAssemblyProbeUtcTicks = 0;
                    ModLog.Debug(() => "Late LabFusion binding notice: " + ModLog.Describe(ex));
                }
            }
        }

        /// <summary>
        /// Resolves each type and member by trying candidate names in order, with the first
        /// non-null result winning. Members that match no name stay null, and the assembly still
        /// counts as installed, so each public property degrades on its own.
        /// </summary>
        private static void BindAssembly(Assembly fusionAsm)
        {
            // Captured before the flags change, so the detection notice is logged only when going
            // from not installed to installed, not on a rebind.
            bool alreadyInstalled = _isInstalled;
            _fusionAssembly = fusionAsm;
            
            _networkInfoType = fusionAsm.GetType("LabFusion.Network.NetworkInfo")
                ?? fusionAsm.GetType("LabFusion.SDK.NetworkInfo");
            _networkLayerManagerType = fusionAsm.GetType("LabFusion.Network.NetworkLayerManager");

            _hasServerProp = _networkInfoType?.GetProperty("HasServer", BindingFlags.Public | BindingFlags.Static);
            // A static IsHost property is preferred, and IsServer is read only when IsHost is
            // absent.
            _isServerProp = _networkInfoType?.GetProperty("IsHost", BindingFlags.Public | BindingFlags.Static)
                ?? _networkInfoType?.GetProperty("IsServer", BindingFlags.Public | BindingFlags.Static);
            _playerIdManagerType = fusionAsm.GetType("LabFusion.Player.PlayerIDManager")
                ?? fusionAsm.GetType("LabFusion.Network.PlayerIDManager")
                ?? fusionAsm.GetType("LabFusion.Network.PlayerIdManager")
                ?? fusionAsm.GetType("LabFusion.SDK.PlayerIdManager")
                ?? fusionAsm.GetType("LabFusion.Representation.PlayerIdManager");
            _localPlayerType = fusionAsm.GetType("LabFusion.Player.LocalPlayer");
            // LocalPlayer.Username takes priority over the PlayerIdManager LocalUsername property
            // when both exist.
            _localUsernameProp = _localPlayerType?.GetProperty("Username", BindingFlags.Public | BindingFlags.Static)
                ?? _playerIdManagerType?.GetProperty("LocalUsername", BindingFlags.Public | BindingFlags.Static);
            _localIdProp = _playerIdManagerType?.GetProperty("LocalID", BindingFlags.Public | BindingFlags.Static)
                ?? _playerIdManagerType?.GetProperty("LocalId", BindingFlags.Public | BindingFlags.Static);
            _localPlatformIdProp = _playerIdManagerType?.GetProperty("LocalPlatformID", BindingFlags.Public | BindingFlags.Static)
                ?? _playerIdManagerType?.GetProperty("LocalPlatformId", BindingFlags.Public | BindingFlags.Static);

            // The count source is chosen in order: PlayerIdManager.PlayerCount, then
            // NetworkInfo.ServerPlayers, then NetworkInfo.PlayerCount. PlayerCount and
            // HasOtherPlayers accept an int, a collection or any convertible value from it.
            _serverPlayersProp = _playerIdManagerType?.GetProperty("PlayerCount", BindingFlags.Public | BindingFlags.Static)
                ?? _networkInfoType?.GetProperty("ServerPlayers", BindingFlags.Public | BindingFlags.Static)
                ?? _networkInfoType?.GetProperty("PlayerCount", BindingFlags.Public | BindingFlags.Static);

            _isInstalled = true;
            _initialized = true;
            _reportedMissingAssembly = false;
            // long.MaxValue stops all throttled rescans once bound, although the already-bound
            // check returns earlier anyway.
            _nextAssemblyProbeUtcTicks = long.MaxValue;
            // Zero expires the name cache, so the next LocalUsername read rebuilds it from the
            // newly bound members.
            _nextUsernameRefreshUtcTicks = 0;

            if (!alreadyInstalled)
            {
                ModLog.Info("LabFusion detected: multiplayer identity and prop ownership tracking enabled.");
            }
        }

        /// <summary>True if LabFusion is present and loaded.</summary>
        public static bool IsInstalled
        {
            get
            {
                // Each read may trigger a throttled probe, which is how a late-loaded assembly is
                // noticed even without the load event.
                EnsureInitialized(force: false);
                return _isInstalled;
            }
        }

        /// <summary>True if a live connection (Host or Client) is active.</summary>
        public static bool IsConnected
        {
            get
            {
                // A missing HasServer property, a non-bool value or an exception all report not
                // connected.
                if (!IsInstalled || _hasServerProp == null) return false;
                try
                {
                    var val = _hasServerProp.GetValue(null);
                    return val is bool b && b;
                }
                catch { return false; }
            }
        }

        /// <summary>True if we are the host/server of the session.</summary>
        public static bool IsServer
        {
            get
            {
                // Only checked while connected, so a stale host flag outside a session never
                // reports server.
                if (!IsConnected || _isServerProp == null) return false;
                try
                {
                    var val = _isServerProp.GetValue(null);
                    return val is bool b && b;
                }
                catch { return false; }
            }
        }

        /// <summary>Total number of players currently in the session.</summary>
        public static int PlayerCount
        {
            get
            {
                // Standalone or unknown counts report 1. An int or collection count is returned as
                // read, and only other value types pass through Math.Max, so for example a list of
                // 3 players gives 3.
                if (!IsConnected || _serverPlayersProp == null) return 1;
                try
                {
                    var val = _serverPlayersProp.GetValue(null);
                    if (val is int i) return i;
                    if (val is ICollection c) return c.Count;
                    return Math.Max(1, Convert.ToInt32(val));
                }
                catch { return 1; }
            }
        }

        /// <summary>True unless the session reports exactly one player.</summary>
        public static bool HasOtherPlayers
        {
            get
            {
                // When connected but the count cannot be read, this assumes other players are
                // present: a missing property, a null value or an exception all give true, and a
                // count of 0 also gives true.
                if (!IsConnected) return false;
                if (_serverPlayersProp == null) return true;
                try
                {
                    var val = _serverPlayersProp.GetValue(null);
                    if (val is int i) return i != 1;
                    if (val is ICollection c) return c.Count != 1;
                    if (val == null) return true;
                    return Convert.ToInt32(val) != 1;
                }
                catch { return true; }
            }
        }

        /// <summary>Displays "Online" status or "Offline".</summary>
        public static string StatusString
        {
            get
            {
                // Three tiers: not installed, installed but no session, and connected. The player
                // count is appended only when it is above 1.
                if (!IsInstalled) return "Offline (Single Player)";
                if (!IsConnected) return "Fusion Installed (Lobby Offline)";
                
                int players = PlayerCount;
                string role = IsServer ? "Host" : "Client";
                return players > 1 
                    ? $"Fusion Connected ({role}, {players} Players)" 
                    : $"Fusion Connected ({role})";
            }
        }

        /// <summary>
        /// Returns the logged-in Steam/Fusion username, or falls back to BoneLib's Username if not connected.
        /// </summary>
        public static string LocalUsername
        {
            get
            {
                return ResolveLocalUsername();
            }
        }

        /// <summary>
        /// Tries sources in order until one yields a usable name (non-blank and not "Player"). It
        /// caches the trimmed result and otherwise returns the previous cache or "Player".
        /// </summary>
        private static string ResolveLocalUsername()
        {
            EnsureInitialized(force: false);
            long nowUtcTicks = DateTime.UtcNow.Ticks;
            // The cache is used only while inside the refresh window and only if it holds a usable
            // name; an unusable cache reruns the whole chain on every call.
            if (nowUtcTicks < _nextUsernameRefreshUtcTicks && IsUsableUsername(_cachedLocalUsername))
            {
                return _cachedLocalUsername!;
            }

            string? username = null;

            // 1. Try local username from mod binding.
            try
            {
                // A non-string value from the property counts as no name; the empty catch lets the
                // chain continue.
                username = _localUsernameProp?.GetValue(null) as string;
            }
            catch { }

            // 2. Fall back to LocalPlayerId from mod binding, then reflected metadata.
            object? localId = null;
            try
            {
                localId = _localIdProp?.GetValue(null);
            }
            catch { }

            // The local ID is first matched against the NetworkPlayer list, then read for name
            // metadata. GetUsernameFromPlayerId returns null for a null assembly, so that case
            // falls through to metadata.
            if (!IsUsableUsername(username) && localId != null)
            {
                username = GetUsernameFromPlayerId(_fusionAssembly!, localId);
                if (!IsUsableUsername(username)) username = ExtractFromPlayerId(localId);
            }

            // 3. Query current network layer, mirroring Fusion's NetworkInfo fallback.
            if (!IsUsableUsername(username))
            {
                username = ResolveUsernameFromNetworkLayer();
            }

            // 4. Query configured nickname Fusion keeps for status/name display.
            if (!IsUsableUsername(username))
            {
                username = ResolveConfiguredNickname();
            }

            // 5. Query BoneLib player username from live reflection to avoid hard binding failures.
            if (!IsUsableUsername(username))
            {
                username = ResolveBoneLibUsername();
            }

            // 6. Query hardware identity only in standalone mode. With Fusion installed, never switch to a Quest default.
            if (!IsUsableUsername(username) && !_isInstalled)
            {
                username = ResolveAndroidDeviceName();
            }

            // The window restarts on every full resolution, but it only short-circuits later calls
            // when a usable name ends up cached.
            _nextUsernameRefreshUtcTicks = nowUtcTicks + UsernameRefreshTicks;
            if (IsUsableUsername(username))
            {
                // Trimmed before caching, so " Name " is stored and returned as "Name".
                _cachedLocalUsername = username!.Trim();
                return _cachedLocalUsername;
            }

            // "Player" itself fails IsUsableUsername, so this default is returned but never
            // cached.
            return IsUsableUsername(_cachedLocalUsername) ? _cachedLocalUsername! : "Player";
        }

        /// <summary>
        /// Checks name sources on an ID object in a fixed order. First the GetMetadata(string)
        /// keys, then direct DisplayName, Nickname and Username members, then Username and Nickname
        /// on a Metadata member. It returns the first usable value untrimmed, or null.
        /// </summary>
        private static string? ExtractFromPlayerId(object playerId)
        {
            if (playerId == null) return null;
            var type = playerId.GetType();

            try
            {
                // Only a public GetMetadata overload taking one string is used; an exception from
                // any Invoke skips the remaining keys and moves on to the member probes.
                var getMeta = type.GetMethod("GetMetadata", new[] { typeof(string) });
                if (getMeta != null)
                {
                    var nickname = getMeta.Invoke(playerId, new object[] { "Fusion-Nickname" }) as string;
                    if (IsUsableUsername(nickname)) return nickname;
                    var username = getMeta.Invoke(playerId, new object[] { "Fusion-Username" }) as string;
                    if (IsUsableUsername(username)) return username;
                    var plainNickname = getMeta.Invoke(playerId, new object[] { "Nickname" }) as string;
                    if (IsUsableUsername(plainNickname)) return plainNickname;
                    var plainUsername = getMeta.Invoke(playerId, new object[] { "Username" }) as string;
                    if (IsUsableUsername(plainUsername)) return plainUsername;
                }
            }
            catch { }
            foreach (var name in new[] { "DisplayName", "Nickname", "Username" })
            {
                // ExtractStringValue lets these members be plain strings or wrapper objects that
                // expose a string value.
                var direct = ExtractStringValue(GetMemberValue(playerId, name));
                if (IsUsableUsername(direct)) return direct;
            }

            object? metadata = GetMemberValue(playerId, "Metadata");
            if (metadata != null)
            {
                var metadataName = ExtractStringValue(GetMemberValue(metadata, "Username"));
                if (IsUsableUsername(metadataName)) return metadataName;
                var metadataNickname = ExtractStringValue(GetMemberValue(metadata, "Nickname"));
                if (IsUsableUsername(metadataNickname)) return metadataNickname;
            }

            return null;
        }

        /// <summary>
        /// Needs both the static Layer object and a non-blank local platform ID.
        /// GetUsername(string) is looked up on the layer's runtime type, so any layer
        /// implementation exposing it works.
        /// </summary>
        private static string? ResolveUsernameFromNetworkLayer()
        {
            try
            {
                object? layer = _networkLayerManagerType?.GetProperty("Layer", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                string? platformId = _localPlatformIdProp?.GetValue(null) as string;
                if (layer == null || string.IsNullOrWhiteSpace(platformId)) return null;

                MethodInfo? getUsername = layer.GetType().GetMethod("GetUsername", BindingFlags.Public | BindingFlags.Instance, null, new[] { typeof(string) }, null);
                return getUsername?.Invoke(layer, new object?[] { platformId }) as string;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The Nickname setting may be a wrapper rather than a string, so ExtractStringValue
        /// unwraps it.
        /// </summary>
        private static string? ResolveConfiguredNickname()
        {
            try
            {
                Type? type = _fusionAssembly?.GetType("LabFusion.Preferences.Client.ClientSettings");
                object? value = type?.GetProperty("Nickname", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                return ExtractStringValue(value);
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// BoneLib is found by assembly name on every call, so the lookup simply yields null when
        /// BoneLib is not loaded.
        /// </summary>
        private static string? ResolveBoneLibUsername()
        {
            try
            {
                Assembly? boneLibAssembly = AppDomain.CurrentDomain.GetAssemblies()
                    .FirstOrDefault(a => string.Equals(a.GetName().Name, "BoneLib", StringComparison.OrdinalIgnoreCase));
                Type? playerType = boneLibAssembly?.GetType("BoneLib.Player");
                return playerType?.GetProperty("Username", BindingFlags.Public | BindingFlags.Static)?.GetValue(null) as string;
            }
            catch { return null; }
        }

        /// <summary>
        /// Only runs on Android, where it reads the "bluetooth_name" secure setting through the
        /// Java bridge; any failure along the chain returns null.
        /// </summary>
        private static string? ResolveAndroidDeviceName()
        {
            if (Application.platform != RuntimePlatform.Android) return null;

            try
            {
                // Try Android bluetooth adapter name
                var unityPlayer = new AndroidJavaClass("com.unity3d.player.UnityPlayer");
                var activity = unityPlayer.GetStatic<AndroidJavaObject>("currentActivity");
                var contentResolver = activity.Call<AndroidJavaObject>("getContentResolver", new Il2CppSystem.Object[0]);
                var settings = new AndroidJavaClass("android.provider.Settings$Secure");
                var btName = settings.CallStatic<string>("getString", new Il2CppSystem.Object[] { contentResolver, "bluetooth_name" });
                // A null name or the rejected default device name gives null, so the chain falls
                // through to the "Player" handling.
                return btName != null && !btName.Equals("Quest", StringComparison.OrdinalIgnoreCase) ? btName : null;
            }
            catch { return null; }
        }

        /// <summary>
        /// Case-insensitive and trim-aware: " player " is rejected, while "Player2" is accepted.
        /// </summary>
        private static bool IsUsableUsername(string? value)
        {
            return !string.IsNullOrWhiteSpace(value) && !value!.Trim().Equals("Player", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Turns a value into a string by trying, in order: the value itself if it is a string,
        /// then a Value member, then a public parameterless non-generic GetValueOrEmpty or
        /// GetValue. Non-string results are ignored.
        /// </summary>
        private static string? ExtractStringValue(object? value)
        {
            if (value is string text) return text;
            if (value == null) return null;

            try
            {
                if (GetMemberValue(value, "Value") is string wrappedValue) return wrappedValue;
            }
            catch { }

            foreach (string methodName in new[] { "GetValueOrEmpty", "GetValue" })
            {
                try
                {
                    var method = value.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                        .FirstOrDefault(m => m.Name == methodName && !m.ContainsGenericParameters && m.GetParameters().Length == 0);
                    if (method?.Invoke(value, null) is string result) return result;
                }
                catch { }
            }

            return null;
        }

        /// <summary>True if player is logged into a network/Steam layer.</summary>
        public static bool IsLoggedIn
        {
            // A true LoggedIn flag wins; otherwise, including when the property is absent or
            // false, the answer falls back to IsConnected.
            get
            {
                if (!IsInstalled) return false;
                try
                {
                    var prop = _networkLayerManagerType?.GetProperty("LoggedIn", BindingFlags.Public | BindingFlags.Static);
                    if (prop != null)
                    {
                        var val = prop.GetValue(null);
                        if (val is bool b && b) return true;
                    }
                }
                catch { }

                return IsConnected;
            }
        }

        /// <summary>Returns user's chosen name tag color from Fusion settings.</summary>
        public static Color GetNameTagColor()
        {
            // Standalone mode goes straight to the same cyan default used at the end.
            if (!IsInstalled) return new Color(0f, 0.94f, 1.0f, 1.0f);
            
            try
            {
                var settingsType = _fusionAssembly?.GetType("LabFusion.Preferences.Client.ClientSettings");
                if (settingsType != null)
                {
                    // Look for the user's name tag color preference
                    var prop = settingsType.GetProperty("NameTagColor", BindingFlags.Public | BindingFlags.Static);
                    if (prop != null)
                    {
                        var val = prop.GetValue(null);
                        // Colors with alpha at or below 0.05 count as unset, so a default
                        // (0,0,0,0) Color moves on to the next probe.
                        if (val is Color c && c.a > 0.05f) return c;
                    }
                    
                    // Probe other static color properties named like NameTagColor
                    foreach (var p in settingsType.GetProperties(BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic))
                    {
                        if (p.Name.IndexOf("NameTagColor", StringComparison.OrdinalIgnoreCase) >= 0 && p.PropertyType == typeof(Color))
                        {
                            var val = p.GetValue(null);
                            if (val is Color c && c.a > 0.05f) return c;
                        }
                    }
                }
            }
            catch { }

            return new Color(0f, 0.94f, 1.0f, 1.0f); // Cyan fallback
        }

        /// <summary>
        /// Gets the player who owns a specific Unity GameObject. Fails over to local username if no network owner found.
        /// </summary>
        public static string ResolveOwnerUsername(GameObject? targetObject, object? holdingHandObj)
        {
            // Outside a live session every object is attributed to the local player. Inside one,
            // the network entity's owner is checked first, then the rig of the holding hand, then
            // the local name.
            if (!IsInstalled || !IsConnected) return LocalUsername;

            try
            {
                var fusionAsm = _fusionAssembly;
                if (fusionAsm == null) return LocalUsername;

                var ownerEntity = FindNetworkEntityForTarget(fusionAsm, targetObject);

                if (ownerEntity != null)
                {
                    // An entity owned by this client resolves to the local name without any player
                    // lookup.
                    var isOwnerValue = GetMemberValue(ownerEntity, "IsOwner");
                    if (isOwnerValue is bool isOwner && isOwner) return LocalUsername;

                    // Once an owner ID is found, the result is final: an unresolvable owner gives
                    // "Player" and the holding-hand fallback is not tried.
                    var ownerPlayerId = GetMemberValue(ownerEntity, "OwnerID") ?? GetMemberValue(ownerEntity, "OwnerId");
                    if (ownerPlayerId != null)
                    {
                        var lookupName = GetUsernameFromPlayerId(fusionAsm, ownerPlayerId);
                        if (!IsUsableUsername(lookupName)) lookupName = ExtractFromPlayerId(ownerPlayerId);
                        return IsUsableUsername(lookupName) ? lookupName!.Trim() : "Player";
                    }
                }

                // Fallback match against RigManager
                if (holdingHandObj != null)
                {
                    // The hand's manager or RigManager member is matched by equality against each
                    // network player's rig.
                    var manager = GetMemberValue(holdingHandObj, "manager")
                        ?? GetMemberValue(holdingHandObj, "RigManager");
                    if (manager != null)
                    {
                        var netName = GetUsernameFromRigManager(fusionAsm, manager);
                        if (IsUsableUsername(netName)) return netName!.Trim();
                    }
                }
            }
            catch { }

            // Reached on any exception or when no source matched, so callers always get a
            // non-empty name.
            return LocalUsername;
        }

        /// <summary>
        /// Finds the network entity for a held object in two passes. The first searches components
        /// on the object and its children, including inactive ones. The second scans Fusion's
        /// registered entity table for an entity whose MarrowEntity sits in the same hierarchy.
        /// </summary>
        private static object? FindNetworkEntityForTarget(Assembly fusionAsm, GameObject? targetObject)
        {
            if (fusionAsm == null || targetObject == null) return null;

            // Fusion NetworkProps are components, not separate GameObjects. Start at
            // the held object and search its children for the attached network entity.
            try
            {
                var components = targetObject.GetComponentsInChildren<Component>(true);
                if (components != null)
                {
                    foreach (var component in components)
                    {
                        if (component == null) continue;
                        var componentType = component.GetType().FullName ?? string.Empty;
                        // The NetworkProp check comes first, so a type whose name contains both
                        // substrings is treated as a prop. A prop whose NetworkEntity is null is
                        // skipped rather than returned.
                        if (componentType.IndexOf("NetworkProp", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            object? linkedEntity = GetMemberValue(component, "NetworkEntity");
                            if (linkedEntity != null) return linkedEntity;
                        }
                        else if (componentType.IndexOf("NetworkEntity", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            return component;
                        }
                    }
                }
            }
            catch { }

            // Fallback for props created outside Fusion's currently instantiated pool:
            // match the registered NetworkEntity by its MarrowEntity hierarchy.
            try
            {
                // If the registry has no IDEntityLookup member, the registered entities object
                // itself is enumerated. SnapshotCollectionValues copies it to a list before
                // matching.
                var idManager = fusionAsm.GetType("LabFusion.Entities.NetworkEntityManager")
                    ?.GetProperty("IDManager", BindingFlags.Public | BindingFlags.Static)?.GetValue(null);
                object? registeredEntities = GetMemberValue(idManager, "RegisteredEntities");
                object? lookup = GetMemberValue(registeredEntities, "IDEntityLookup") ?? registeredEntities;

                foreach (object? entityObject in SnapshotCollectionValues(lookup))
                {
                    if (entityObject == null) continue;
                    // The Source member is preferred over the extender lookup. The match is made
                    // on that object's MarrowEntity, but the registered entity itself is returned
                    // so the caller can read IsOwner and OwnerID from it.
                    object? entity = GetMemberValue(entityObject, "Source")
                        ?? GetMarrowEntityExtender(fusionAsm, entityObject);
                    if (MarrowEntityBelongsToTarget(GetMemberValue(entity, "MarrowEntity"), targetObject))
                        return entityObject;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Calls the first public non-generic GetExtender taking one Type, passing the extender
        /// interface type; it returns null when the interface type or the method is absent.
        /// </summary>
        private static object? GetMarrowEntityExtender(Assembly fusionAsm, object networkEntity)
        {
            if (fusionAsm == null || networkEntity == null) return null;
            try
            {
                Type? extenderType = fusionAsm.GetType("LabFusion.Entities.IMarrowEntityExtender");
                if (extenderType == null) return null;
                MethodInfo? getExtender = networkEntity.GetType().GetMethods(BindingFlags.Public | BindingFlags.Instance)
                    .FirstOrDefault(m => m.Name == "GetExtender" && !m.IsGenericMethod && m.GetParameters().Length == 1 && m.GetParameters()[0].ParameterType == typeof(Type));
                return getExtender?.Invoke(networkEntity, new object[] { extenderType });
            }
            catch { return null; }
        }

        /// <summary>
        /// Matches when the marker's transform equals the target's or either is an ancestor of the
        /// other. Otherwise it matches when a component whose type name ends in ".MarrowEntity"
        /// equals the marker.
        /// </summary>
        private static bool MarrowEntityBelongsToTarget(object? marrowEntity, GameObject? targetObject)
        {
            if (marrowEntity == null || targetObject == null) return false;
            try
            {
                // The second null test uses Unity's object equality, so a destroyed marker
                // component fails here and falls through to the component scan.
                if (marrowEntity is Component markerComponent && markerComponent != null)
                {
                    Transform markerTransform = markerComponent.transform;
                    Transform targetTransform = targetObject.transform;
                    if (markerTransform == targetTransform || markerTransform.IsChildOf(targetTransform) || targetTransform.IsChildOf(markerTransform))
                        return true;
                }

                // With multiple registered props, matching only on shared assets can
                // associate every locally held prop with the first remote owner.
                var components = targetObject.GetComponentsInChildren<Component>(true);
                if (components != null)
                {
                    foreach (var component in components)
                    {
                        if (component == null) continue;
                        string componentType = component.GetType().FullName ?? string.Empty;
                        // Do not compare every visual/physics Component against the
                        // remote marker. Engine Assets and SerializedType values can
                        // compare equal unrelated to ownership.
                        if (componentType.EndsWith(".MarrowEntity", StringComparison.Ordinal) && ValuesEqual(component, marrowEntity))
                            return true;
                    }
                }
            }
            catch { }

            return false;
        }

        /// <summary>
        /// Scans the static NetworkPlayer.Players collection and returns the Username of the first
        /// player whose RigRefs.RigManager equals the given rig. It returns null when nothing
        /// matches or the Username is not a string.
        /// </summary>
        private static string? GetUsernameFromRigManager(Assembly fusionAsm, object rigManager)
        {
            try
            {
                Type? netPlayerType = fusionAsm?.GetType("LabFusion.Entities.NetworkPlayer");
                if (netPlayerType != null)
                {
                    FieldInfo? playersField = netPlayerType.GetField("Players", BindingFlags.Public | BindingFlags.Static);
                    object? players = playersField?.GetValue(null);
                    foreach (var np in SnapshotCollectionValues(players))
                    {
                        if (np == null) continue;
                        object? rigRefs = GetMemberValue(np, "RigRefs");
                        object? mngr = GetMemberValue(rigRefs, "RigManager");
                        
                        if (mngr != null && ValuesEqual(mngr, rigManager))
                        {
                            return GetMemberValue(np, "Username") as string;
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Same scan as GetUsernameFromRigManager, but it matches on the player ID using the looser
        /// PlayerIdsEqual comparison.
        /// </summary>
        private static string? GetUsernameFromPlayerId(Assembly fusionAsm, object ownerId)
        {
            if (fusionAsm == null || ownerId == null) return null;
            try
            {
                Type? netPlayerType = fusionAsm.GetType("LabFusion.Entities.NetworkPlayer");
                if (netPlayerType != null)
                {
                    FieldInfo? playersField = netPlayerType.GetField("Players", BindingFlags.Public | BindingFlags.Static);
                    object? players = playersField?.GetValue(null);
                    foreach (var np in SnapshotCollectionValues(players))
                    {
                        if (np == null) continue;
                        object? playerId = GetMemberValue(np, "PlayerID") ?? GetMemberValue(np, "PlayerId");
                        if (PlayerIdsEqual(playerId, ownerId))
                        {
                            return GetMemberValue(np, "Username") as string;
                        }
                    }
                }
            }
            catch { }
            return null;
        }

        /// <summary>
        /// Two IDs match if they are equal objects, if they share a non-blank PlatformID (ordinal),
        /// or if their SmallID values convert to the same UInt64. A byte 3 and an int 3 therefore
        /// match, while a negative SmallID throws in the conversion and yields false.
        /// </summary>
        private static bool PlayerIdsEqual(object? left, object? right)
        {
            if (left == null || right == null) return false;
            if (ValuesEqual(left, right)) return true;

            try
            {
                string? leftPlatformId = GetMemberValue(left, "PlatformID") as string ?? GetMemberValue(left, "PlatformId") as string;
                string? rightPlatformId = GetMemberValue(right, "PlatformID") as string ?? GetMemberValue(right, "PlatformId") as string;
                if (!string.IsNullOrWhiteSpace(leftPlatformId) && string.Equals(leftPlatformId, rightPlatformId, StringComparison.Ordinal))
                    return true;

                object? leftSmallId = GetMemberValue(left, "SmallID") ?? GetMemberValue(left, "SmallId");
                object? rightSmallId = GetMemberValue(right, "SmallID") ?? GetMemberValue(right, "SmallId");
                if (leftSmallId != null && rightSmallId != null && Convert.ToUInt64(leftSmallId) == Convert.ToUInt64(rightSmallId))
                    return true;
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Reference equality first; Equals is then tried in both directions because a wrapper type
        /// may only recognize the other type on one side. Any exception means unequal.
        /// </summary>
        private static bool ValuesEqual(object? left, object? right)
        {
            if (left == right) return true;
            if (left == null || right == null) return false;
            try { return left.Equals(right) || right.Equals(left); } catch { return false; }
        }

        /// <summary>
        /// Reads a property, then a field, of any visibility, instance or static, with static
        /// members read without a target. A lookup error such as an ambiguous match falls through
        /// to the field attempt. Null means either absent or null-valued.
        /// </summary>
        private static object? GetMemberValue(object? instance, string memberName)
        {
            if (instance == null || string.IsNullOrEmpty(memberName)) return null;
            Type instanceType = instance.GetType();
            try
            {
                PropertyInfo? property = instanceType.GetProperty(memberName,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                if (property != null)
                {
                    MethodInfo? getter = property.GetGetMethod(true);
                    return property.GetValue(getter != null && getter.IsStatic ? null : instance);
                }
            }
            catch { }

            try
            {
                FieldInfo? field = instanceType.GetField(memberName,
                    BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static);
                if (field != null) return field.GetValue(field.IsStatic ? null : instance);
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Copies values into a new list: dictionaries contribute their non-null values, and other
        /// enumerables contribute each item's Value member (such as a key-value pair's value) or
        /// the item itself. If enumeration throws partway, the items already copied are still
        /// returned.
        /// </summary>
        private static List<object?> SnapshotCollectionValues(object? collection)
        {
            var snapshot = new List<object?>();
            if (collection == null) return snapshot;
            try
            {
                if (collection is IDictionary dictionary)
                {
                    foreach (DictionaryEntry entry in dictionary)
                        if (entry.Value != null) snapshot.Add(entry.Value);
                }
                else if (collection is IEnumerable enumerable)
                {
                    foreach (object? item in enumerable)
                    {
                        if (item == null) continue;
                        object? value = GetMemberValue(item, "Value");
                        snapshot.Add(value ?? item);
                    }
                }
            }
            catch { }
            return snapshot;
        }

        /// <summary>Split screen name tag wording for the camera node.</summary>
        public static string CameraNameTag => LocalUsername + "'s Camera";

        /// <summary>Split screen name tag wording for the monitor node.</summary>
        public static string GalleryNameTag => LocalUsername + "'s Gallery";
    }
}
