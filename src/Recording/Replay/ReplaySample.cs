using System;

namespace BonelabCinematicCamera.Recording.Replay;

/// <summary>
/// A compressed media sample owned by the shared buffer. Mutable byte storage is deliberately private so
/// consumers read an immutable view and the one encoder worker that creates it cannot mutate published data.
/// </summary>
public sealed class EncodedReplaySample
{
    private readonly byte[] _data;

    /// <summary>
    /// The array is stored without copying; the buffer always hands over a fresh copy.
    /// </summary>
    internal EncodedReplaySample(ReplayTrackKind track, byte[] ownedData, long timestampMicros,
        ReplaySampleFlags flags)
    {
        Track = track;
        _data = ownedData ?? throw new ArgumentNullException(nameof(ownedData));
        TimestampMicros = timestampMicros;
        Flags = flags;
    }

    public ReplayTrackKind Track { get; }
    public long TimestampMicros { get; }
    public ReplaySampleFlags Flags { get; }
    public int Size { get { return _data.Length; } }
    public ReadOnlyMemory<byte> Data { get { return _data; } }
    /// <summary>
    /// Audio is never a sync frame, even if the flag is set.
    /// </summary>
    public bool IsSyncFrame { get { return Track == ReplayTrackKind.Video && (Flags & ReplaySampleFlags.SyncFrame) != 0; } }

    /// <summary>
    /// This exposes the mutable array only inside the assembly.
    /// </summary>
    internal byte[] OwnedData { get { return _data; } }
}

/// <summary>
/// One track-local MP4 input. Video originals start at zero; audio is explicitly mapped onto the retained
/// video timeline so MediaMuxer's own audio/video trim cannot make A/V start differently.
/// </summary>
public sealed class ReplayMuxSample
{
    internal ReplayMuxSample(EncodedReplaySample source, long presentationTimeMicros)
    {
        Source = source;
        // The presentation time is relative to the clip start; SourceTimestampMicros keeps the
        // buffer timeline.
        PresentationTimeMicros = presentationTimeMicros;
    }

    public EncodedReplaySample Source { get; }
    public ReplayTrackKind Track { get { return Source.Track; } }
    public ReplaySampleFlags Flags { get { return Source.Flags; } }
    public ReadOnlyMemory<byte> Data { get { return Source.Data; } }
    public int Size { get { return Source.Size; } }
    public long SourceTimestampMicros { get { return Source.TimestampMicros; } }
    public long PresentationTimeMicros { get; }
}
