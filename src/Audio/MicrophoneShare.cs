using System;
using BonelabCinematicCamera.Core;
using BonelabCinematicCamera.Fusion;
using UnityEngine;

namespace BonelabCinematicCamera.Audio
{
    /// <summary>
    /// The one microphone, shared by every recorder of this process.
    /// <para>
    /// Unity restarts a device's capture (and invalidates its clip) when Microphone.Start is
    /// called on it again, so the main take and each multi-cam angle must not open it on their
    /// own. While LabFusion voice chat captures the microphone, recorders read its clip rather
    /// than take the device away from the other players; otherwise the first recorder opens it
    /// and the last one to leave closes it.
    /// </para>
    /// </summary>
    public static class MicrophoneShare
    {
        /// <summary>Seconds of looping clip; the readers fall well under a second behind.</summary>
        private const int ClipSeconds = 2;
        private const int RequestedFrequency = 48000;

        private static AudioClip _ownClip;
        private static string _ownDevice;
        private static int _ownUsers;
        private static int _sharedUsers;

        /// <summary>A recorder is reading LabFusion's voice chat clip.</summary>
        public static bool IsSharedWithVoiceChat { get { return _sharedUsers > 0; } }

        /// <summary>A recorder opened the microphone itself and still needs it.</summary>
        public static bool IsWanted { get { return _ownUsers > 0; } }

        /// <summary>
        /// Hands out a clip the microphone is recording into, with the device name to ask
        /// Microphone.GetPosition about. Each success must be paired with one Release.
        /// </summary>
        internal static bool TryAcquire(out AudioClip clip, out string device, out bool shared, out string error)
        {
            clip = null; device = null; shared = false; error = null;
            try
            {
                if (FusionVoiceBridge.TryGetVoiceMicrophone(out clip, out device))
                {
                    shared = true;
                    _sharedUsers++;
                    return true;
                }
                // Voice chat is on but its capture is not readable: opening the device here
                // would cut the player off from the other players.
                if (FusionVoiceBridge.WantsMicrophone)
                {
                    error = "The microphone is in use by voice chat; recording without it.";
                    return false;
                }
                if (_ownClip == null)
                {
                    string[] devices = Microphone.devices;
                    if (devices == null || devices.Length == 0)
                    {
                        error = "No microphone was found.";
                        return false;
                    }
                    string name = FusionVoiceBridge.PreferredDevice ?? devices[0];
                    AudioClip opened = Microphone.Start(name, true, ClipSeconds, RequestedFrequency);
                    if (opened == null)
                    {
                        error = "The microphone could not be opened.";
                        return false;
                    }
                    _ownClip = opened;
                    _ownDevice = name;
                    ModLog.Info("Microphone opened: " + name + " at " + opened.frequency + " Hz.");
                }
                _ownUsers++;
                clip = _ownClip;
                device = _ownDevice;
                return true;
            }
            catch (Exception exception)
            {
                error = "The microphone could not be opened: " + ModLog.Describe(exception);
                ModLog.Warn(error);
                return false;
            }
        }

        /// <summary>Gives back one TryAcquire; the last user of an opened device ends it.</summary>
        internal static void Release(bool shared)
        {
            if (shared)
            {
                if (_sharedUsers > 0) _sharedUsers--;
                return;
            }
            if (_ownUsers <= 0) return;
            _ownUsers--;
            if (_ownUsers > 0) return;
            try { Microphone.End(_ownDevice); }
            catch (Exception exception) { ModLog.Debug(() => "Closing the microphone failed: " + ModLog.Describe(exception)); }
            _ownClip = null;
            _ownDevice = null;
        }
    }
}
