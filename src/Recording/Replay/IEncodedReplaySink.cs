namespace BonelabCinematicCamera.Recording.Replay;

/// <summary>
/// Receives the encoder's compressed output alongside the clip being written. The recorder
/// offers samples only while IsAcceptingSamples is true.
/// </summary>
public interface IEncodedReplaySink
{
    bool IsAcceptingSamples { get; }

    bool SetTrackFormat(ReplayTrackFormat format);

    /// <summary>Copies count bytes from offset; the caller keeps its array.</summary>
    bool TryAddSample(ReplayTrackKind track, byte[] source, int offset, int count,
        long presentationTimeMicros, ReplaySampleFlags flags);
}
