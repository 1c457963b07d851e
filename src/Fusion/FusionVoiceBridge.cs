/*
 * Finds the loaded LabFusion assembly and binds by reflection to its voice and network statics,
 * the voice manager's receiver getter, and the Unity receiver's private clip field and
 * microphone-name method. EnsureResolved caches these handles once all mandatory ones are found,
 * and until then retries at most once per five seconds of real time. Each public member resolves
 * first and then reads through the cached handles. Any exception is caught, passed to the
 * once-only ReportFailure, and turned into false or null.
 */
using System;
using System.Reflection;
using BonelabCinematicCamera.Core;
using UnityEngine;

namespace BonelabCinematicCamera.Fusion
{
    /// <summary>
    /// Reads LabFusion's own microphone capture (its <c>UnityVoiceReceiver._voiceClip</c>) so
    /// a recording made during LabFusion voice chat can use that capture instead of opening the
    /// microphone a second time. The bridge is resolved by name and reports itself unavailable
    /// when LabFusion is absent or changed shape.
    /// </summary>
    public static class FusionVoiceBridge
    {
        /// <summary>
        /// Gap in Time.realtimeSinceStartup between resolve attempts while unresolved. An attempt
        /// at 12.0 s blocks further attempts until 17.0 s, whether it failed for a missing assembly
        /// or an exception.
        /// </summary>
        private const float ResolveRetrySeconds = 5f;

        /// <summary>
        /// Set only after every mandatory handle is bound and never cleared, so later calls skip
        /// resolution entirely.
        /// </summary>
        private static bool _resolved;
        /// <summary>
        /// One flag for all failure paths, so only the first exception of any kind is ever logged.
        /// </summary>
        private static bool _failureLogged;
        private static float _nextResolveAt;

        /// <summary>
        /// The muted, can-talk and microphone-name handles are optional and may stay null after
        /// resolution; a null handle reads as an absent value.
        /// </summary>
        private static PropertyInfo _voiceManagerProperty;
        private static PropertyInfo _isMutedProperty;
        private static PropertyInfo _canTalkProperty;
        private static PropertyInfo _hasServerProperty;
        private static MethodInfo _getReceiverMethod;
        private static Type _unityReceiverType;
        private static FieldInfo _voiceClipField;
        private static MethodInfo _microphoneNameMethod;

        public static bool IsAvailable { get { return EnsureResolved(); } }

        /// <summary>
        /// True whenever LabFusion has a server, is neither muted nor unable to talk, and its
        /// Unity voice receiver is active.
        /// </summary>
        public static bool WantsMicrophone
        {
            get
            {
                if (!EnsureResolved()) return false;
                try
                {
                    object hasServer = ReadStatic(_hasServerProperty);
                    // A missing handle or non-bool value counts as no server, so this gate fails
                    // closed. In the two checks below only an explicit muted true or can-talk
                    // false blocks, so an unreadable value lets them pass.
                    if (!(hasServer is bool && (bool)hasServer)) return false;

                    object muted = ReadStatic(_isMutedProperty);
                    if (muted is bool && (bool)muted) return false;

                    object canTalk = ReadStatic(_canTalkProperty);
                    if (canTalk is bool && !(bool)canTalk) return false;

                    // A receiver of an implementation other than the Unity one also yields false
                    // here.
                    return FindUnityReceiver() != null;
                }
                catch (Exception ex)
                {
                    ReportFailure(ex);
                    return false;
                }
            }
        }

        /// <summary>
        /// Returns LabFusion's chosen microphone name only when Unity's current device list holds
        /// exactly that name, compared ordinally and case-sensitively. Otherwise it returns null,
        /// including when the name method was not found.
        /// </summary>
        public static string PreferredDevice
        {
            get
            {
                if (!EnsureResolved() || _microphoneNameMethod == null) return null;
                try
                {
                    string groupMic = _microphoneNameMethod.Invoke(null, null) as string;
                    if (string.IsNullOrEmpty(groupMic)) return null;
                    string[] devices = UnityEngine.Microphone.devices;
                    if (devices == null) return null;
                    for (int i = 0; i < devices.Length; i++)
                    {
                        if (string.Equals(devices[i], groupMic, StringComparison.Ordinal)) return groupMic;
                    }
                    return null;
                }
                catch (Exception ex)
                {
                    ReportFailure(ex);
                    return null;
                }
            }
        }

        /// <summary>
        /// The clip LabFusion is already capturing for its own voice chat, or false when its
        /// capture is not running on this client.
        /// </summary>
        public static bool TryGetVoiceMicrophone(out AudioClip clip, out string device)
        {
            // Cleared first so every false return leaves both outputs null.
            clip = null;
            device = null;
            if (!EnsureResolved()) return false;
            try
            {
                object receiver = FindUnityReceiver();
                if (receiver == null) return false;

                AudioClip voiceClip = _voiceClipField.GetValue(receiver) as AudioClip;
                // A clip with no samples or a zero frequency is treated as no capture running.
                if (voiceClip == null || voiceClip.samples <= 0 || voiceClip.frequency <= 0) return false;

                string name = _microphoneNameMethod != null ? _microphoneNameMethod.Invoke(null, null) as string : null;
                // When the name method is absent, name stays null and is passed to IsRecording
                // unchanged, and the returned device is null too.
                if (!UnityEngine.Microphone.IsRecording(name)) return false;

                clip = voiceClip;
                device = name;
                return true;
            }
            catch (Exception ex)
            {
                ReportFailure(ex);
                return false;
            }
        }

        /// <summary>
        /// Returns null when there is no voice manager or when its receiver is not the Unity
        /// receiver type, which _voiceClipField belongs to. Exceptions propagate here; every caller
        /// catches them.
        /// </summary>
        private static object FindUnityReceiver()
        {
            object voiceManager = ReadStatic(_voiceManagerProperty);
            if (voiceManager == null) return null;
            object receiver = _getReceiverMethod.Invoke(voiceManager, null);
            if (receiver == null || !_unityReceiverType.IsInstanceOfType(receiver)) return null;
            return receiver;
        }

        private static object ReadStatic(PropertyInfo property)
        {
            return property != null ? property.GetValue(null) : null;
        }

        private static bool EnsureResolved()
        {
            if (_resolved) return true;
            float now = Time.realtimeSinceStartup;
            if (now < _nextResolveAt) return false;
            // The next attempt is scheduled before trying, so a missing assembly and a thrown
            // exception both wait the full interval.
            _nextResolveAt = now + ResolveRetrySeconds;

            try
            {
                Assembly assembly = FindFusionAssembly();
                // When LabFusion is not loaded yet, this fails quietly without logging and retries
                // later.
                if (assembly == null) return false;

                Type voiceInfo = assembly.GetType("LabFusion.Voice.VoiceInfo", false);
                Type voiceManager = assembly.GetType("LabFusion.Voice.IVoiceManager", false);
                Type networkInfo = assembly.GetType("LabFusion.Network.NetworkInfo", false);
                Type unityReceiver = assembly.GetType("LabFusion.Voice.Unity.UnityVoiceReceiver", false);
                if (voiceInfo == null || voiceManager == null || networkInfo == null || unityReceiver == null)
                {
                    // Thrown so the catch below reports it through the once-only ReportFailure.
                    throw new MissingMemberException("LabFusion voice types were not found.");
                }

                BindingFlags staticFlags = BindingFlags.Public | BindingFlags.Static;
                _voiceManagerProperty = voiceInfo.GetProperty("VoiceManager", staticFlags);
                _isMutedProperty = voiceInfo.GetProperty("IsMuted", staticFlags);
                _canTalkProperty = voiceInfo.GetProperty("CanTalk", staticFlags);
                _hasServerProperty = networkInfo.GetProperty("HasServer", staticFlags);
                _getReceiverMethod = voiceManager.GetMethod("GetReceiver", Type.EmptyTypes);
                _voiceClipField = unityReceiver.GetField("_voiceClip", BindingFlags.Instance | BindingFlags.NonPublic);
                _microphoneNameMethod = unityReceiver.GetMethod(
                    "GetValidMicrophoneName",
                    BindingFlags.Public | BindingFlags.Static,
                    null,
                    Type.EmptyTypes,
                    null);
                _unityReceiverType = unityReceiver;

                // Only these four handles are mandatory; the others may be null and are handled
                // where they are read.
                if (_voiceManagerProperty == null || _hasServerProperty == null
                    || _getReceiverMethod == null || _voiceClipField == null)
                {
                    throw new MissingMemberException("LabFusion's voice receiver has changed shape.");
                }

                _resolved = true;
                ModLog.Info("Fusion voice chat found: recordings will share its microphone rather than take it.");
                return true;
            }
            catch (Exception ex)
            {
                ReportFailure(ex);
                return false;
            }
        }

        /// <summary>
        /// Returns the first loaded assembly whose simple name matches case-insensitively, or null
        /// if none is loaded yet.
        /// </summary>
        private static Assembly FindFusionAssembly()
        {
            Assembly[] assemblies = AppDomain.CurrentDomain.GetAssemblies();
            for (int i = 0; i < assemblies.Length; i++)
            {
                if (string.Equals(assemblies[i].GetName().Name, "LabFusion", StringComparison.OrdinalIgnoreCase))
                {
                    return assemblies[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Warns at most once; later failures from any member are silent.
        /// </summary>
        private static void ReportFailure(Exception ex)
        {
            if (_failureLogged) return;
            _failureLogged = true;
            ModLog.Warn("Could not read Fusion's voice chat microphone; recordings will open the microphone themselves: " + ModLog.Describe(ex));
        }
    }
}
