namespace BonelabCinematicCamera.Fusion
{
    // These go over the wire as ints and are checked with Enum.IsDefined on arrival, so the order
    // is part of the message format: add at the end only.

    /// <summary>What a shared prop is.</summary>
    public enum FusionPropKind
    {
        Camera,
        Gallery
    }

    /// <summary>Requests another player sends to the owner of a camera.</summary>
    public enum CameraCommand
    {
        ToggleRecord,
        CyclePreset,
        ReportFreeze,
        RequestState
    }

    /// <summary>Requests another player sends to the owner of a gallery.</summary>
    public enum GalleryCommand
    {
        TogglePlayback,
        PlayClipIndex,
        SelectClipIndex,
        NextClip,
        PreviousClip,
        ReturnToMenu,
        ToggleFreeze,
        Refresh,
        RequestFrameStream
    }

    /// <summary>What the gallery's owner is showing, as sent to viewers.</summary>
    public enum GalleryNetworkMode
    {
        Standby,
        Browser,
        Ready,
        Playing,
        Paused,
        Buffering
    }
}
