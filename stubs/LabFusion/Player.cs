// Stand-in for the LabFusion multiplayer mod (not the real mod): the local player, settings and voice chat.
using LabFusion.Entities;
using LabFusion.Network;
using LabFusion.Voice.Unity;
using UnityEngine;

namespace LabFusion.Player
{
    public static class PlayerIDManager
    {
        public static byte LocalSmallID => FusionSession.LocalId;
        public static byte LocalID => FusionSession.LocalId;
        public static int PlayerCount => NetworkPlayer.Players.Count;
    }

    public static class LocalPlayer
    {
        public static string Username => FusionSession.PlayerName;
    }
}

namespace LabFusion.Preferences.Client
{
    public static class ClientSettings
    {
        public static string Nickname => FusionSession.PlayerName;
        public static Color NameTagColor { get; set; } = new Color(1f, 0.6f, 0.1f, 1f);
    }
}

namespace LabFusion.Voice
{
    public interface IVoiceManager
    {
        UnityVoiceReceiver GetReceiver();
    }

    public static class VoiceInfo
    {
        public static IVoiceManager VoiceManager { get; } = new UnityVoiceManager();
        public static bool IsMuted { get; set; }
        public static bool CanTalk => NetworkInfo.HasServer;
    }
}

namespace LabFusion.Voice.Unity
{
    public sealed class UnityVoiceManager : LabFusion.Voice.IVoiceManager
    {
        /// <summary>Voice chat captures the first microphone while in a session; none without one.</summary>
        public UnityVoiceReceiver GetReceiver()
        {
            if (!NetworkInfo.HasServer || !UnityVoiceReceiver.Instance.Start()) return null;
            return UnityVoiceReceiver.Instance;
        }
    }

    public sealed class UnityVoiceReceiver
    {
        internal static readonly UnityVoiceReceiver Instance = new UnityVoiceReceiver();

        private AudioClip _voiceClip;
        private string _device;

        public static string GetValidMicrophoneName()
        {
            string[] devices = Microphone.devices;
            return devices.Length > 0 ? devices[0] : null;
        }

        internal bool Start()
        {
            if (_voiceClip != null) return true;
            _device = GetValidMicrophoneName();
            if (_device == null) return false;
            _voiceClip = Microphone.Start(_device, true, 1, 48000);
            return _voiceClip != null;
        }

        internal void Stop()
        {
            if (_voiceClip == null) return;
            Microphone.End(_device);
            _voiceClip = null;
        }
    }
}
