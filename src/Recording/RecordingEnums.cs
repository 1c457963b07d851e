namespace BonelabCinematicCamera.Recording
{
    /// <summary>Where a take is in its life (see RecordingStateMachine).</summary>
    public enum RecordingState
    {
        Idle,
        Preparing,
        Countdown,
        Recording,
        Stopping,
        Encoding,
        Saving,
        Completed,
        Failed,
        Recovering
    }

    /// <summary>
    /// Plane layout of the encoder's YUV 4:2:0 input: one luma plane, then interleaved UV (Nv12),
    /// interleaved VU (Nv21), or separate U and V planes (I420).
    /// </summary>
    public enum YuvLayout
    {
        Nv12,
        Nv21,
        I420
    }

    /// <summary>Whether the free space allows a take (see StoragePolicy).</summary>
    public enum StorageVerdict
    {
        Ok,
        Tight,
        Insufficient
    }
}
