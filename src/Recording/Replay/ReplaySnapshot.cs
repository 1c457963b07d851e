namespace BonelabCinematicCamera.Recording.Replay;

/// <summary>
/// A copied, self-contained stretch of the replay buffer ready to mux: the track formats, the
/// samples in timestamp order rebased to the first keyframe, and the buffer-timeline span.
/// </summary>
public sealed class ReplaySnapshot
{
    public ReplaySnapshot(ReplayTrackFormat video, ReplayTrackFormat audio, ReplayMuxSample[] samples,
        long startMicros, long endMicros, long totalBytes)
    {
        Video = video;
        Audio = audio;
        Samples = samples;
        StartMicros = startMicros;
        EndMicros = endMicros;
        TotalBytes = totalBytes;
    }

    public ReplayTrackFormat Video { get; }
    /// <summary>Null when the clip holds no audio samples.</summary>
    public ReplayTrackFormat Audio { get; }
    public ReplayMuxSample[] Samples { get; }
    public long StartMicros { get; }
    public long EndMicros { get; }
    public long TotalBytes { get; }
}
