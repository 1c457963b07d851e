using System;
using BonelabCinematicCamera.Core;
using BonelabCinematicCamera.Recording;

namespace BonelabCinematicCamera.UI
{
    /// <summary>
    /// One snapshot of what the readouts show: the recorder's state and figures, and the camera's
    /// own flags. A plain mutable struct, so a copy can be edited for one camera without touching
    /// the recorder's snapshot.
    /// </summary>
    public struct ReadoutModel
    {
        public RecordingState State;
        public CameraPreset Preset;
        public AudioMode AudioMode;
        public bool MicrophoneLive;

        public int Width;
        public int Height;
        public int FrameRate;

        public TimeSpan Elapsed;
        public TimeSpan Remaining;
        public int CountdownSeconds;

        /// <summary>StorageText is null until the free space has been read once.</summary>
        public bool StorageWarning;
        public string StorageText;

        public string StatusMessage;
        public string ErrorMessage;

        /// <summary>Encode queue fill, 0..1.</summary>
        public float EncoderPressure;
        public long DroppedFrames;
        public float SaveProgress;

        // Set per camera by CinematicCameraInstance.
        public bool IsFrozen;
        public bool IsHeld;
        public bool ShowDebug;
        public bool PreciseTimer;
    }
}
