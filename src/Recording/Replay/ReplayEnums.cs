using System;

namespace BonelabCinematicCamera.Recording.Replay;

public enum ReplayTrackKind
{
    Video,
    Audio
}

/// <summary>
/// Per-sample flags; the values match MediaCodec's BUFFER_FLAG_KEY_FRAME, CODEC_CONFIG and
/// END_OF_STREAM.
/// </summary>
[Flags]
public enum ReplaySampleFlags
{
    None = 0,
    SyncFrame = 1,
    CodecConfiguration = 2,
    EndOfStream = 4
}

/// <summary>Lifecycle of the instant replay store; Disabled is the starting state.</summary>
public enum InstantReplayState
{
    Disabled = 0,
    Buffering,
    Ready,
    Saving,
    Failed
}
