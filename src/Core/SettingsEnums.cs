namespace BonelabCinematicCamera.Core
{
    // The settings store each of these as an int, so the order of the values is the saved
    // number: new values go at the end, and none is ever moved.

    /// <summary>Which sound a clip records.</summary>
    public enum AudioMode
    {
        None,
        GameAudio,
        Microphone,
        GameAudioAndMicrophone
    }

    /// <summary>Countdown before a take starts.</summary>
    public enum CountdownLength
    {
        Off,
        ThreeSeconds,
        FiveSeconds,
        TenSeconds
    }

    /// <summary>Longest clip before the take stops on its own (see DurationPolicy).</summary>
    public enum ClipDurationLimit
    {
        OneMinute,
        FiveMinutes,
        TenMinutes,
        FifteenMinutes,
        TwentyMinutes
    }

    /// <summary>Named quality presets; Custom means resolution or frame rate were picked by hand.</summary>
    public enum QualityPreset
    {
        Performance,
        Balanced,
        Quality,
        Custom
    }

    /// <summary>Recorded resolution; Auto follows the detected headset.</summary>
    public enum VideoResolution
    {
        Auto,
        Res360p,
        Res540p,
        Res720p,
        Res1080p,
        Res1440x1440
    }

    /// <summary>Shape of the recorded frame.</summary>
    public enum VideoAspectRatio
    {
        Native,
        Widescreen16x9,
        Classic4x3,
        Square1x1,
        Portrait9x16,
        Ultrawide21x9,
        Cinematic239x100
    }

    /// <summary>Recorded frame rate; Auto follows the headset and resolution.</summary>
    public enum VideoFrameRate
    {
        Auto,
        Fps24,
        Fps30,
        Fps60
    }

    /// <summary>Colour grade and overlay burnt into the recorded frames.</summary>
    public enum BakedVisualLook
    {
        None,
        Bodycam,
        Vhs1998,
        Cctv,
        Cinema,
        NightOps,
        FoundFootage
    }

    /// <summary>Cap on each camera's resolution and frame rate while multi-cam records.</summary>
    public enum MultiCamQuality
    {
        Safe,
        Balanced,
        Full
    }

    /// <summary>
    /// Native builds the grab rig on the camera itself; any other value spawns the chassis crate
    /// and wraps it.
    /// </summary>
    public enum GrabMode
    {
        Native,
        Barcode
    }

    /// <summary>Pixel height of the in-world previews (see ModSettings.PreviewPixelHeight).</summary>
    public enum PreviewResolution
    {
        Low,
        Standard,
        High
    }

    /// <summary>
    /// How often the in-world previews refresh. Hz15 is the fallback arm of
    /// ModSettings.RefreshInterval.
    /// </summary>
    public enum PreviewRefreshRate
    {
        Hz10,
        Hz15,
        Hz30,
        Hz60
    }

    public enum SideDisplaySide
    {
        Left,
        Right
    }

    public enum ViewfinderOverlay
    {
        BaseFrame
    }

    /// <summary>When the screen REC badge shows; Rings is the policy's catch-all arm.</summary>
    public enum RecordingIndicatorMode
    {
        Off,
        HiddenCamerasOnly,
        WhileRecording,
        Rings
    }

    /// <summary>How hard an automated camera avoids walls (see ObstacleAvoidance).</summary>
    public enum CollisionAvoidance
    {
        Off,
        Light,
        Aggressive,
        RepositionBehindPlayer
    }

    public enum HeadTrackingMode
    {
        FollowAndLookAt,
        FirstPerson
    }

    public enum OrbitDirection
    {
        Clockwise,
        Left
    }

    public enum FollowDirection
    {
        Behind,
        Front,
        Left,
        Right
    }

    /// <summary>The auto director's cutting style. Neutral must stay first and Comedy last.</summary>
    public enum DirectorStyle
    {
        Neutral,
        Action,
        Horror,
        MusicVideo,
        Tactical,
        Comedy
    }

    /// <summary>How a photo's pixels are read back from the lens (see PhotoCapture).</summary>
    public enum PhotoReadbackMode
    {
        Auto,
        AsyncGpuReadback,
        SyncActiveTarget,
        SyncNoPreClear,
        SyncAfterTwoFrames
    }

    /// <summary>Face button that freezes a held camera; anything but A means B/Y.</summary>
    public enum FreezeButton
    {
        A,
        Secondary
    }

    public enum QuickRecordBinding
    {
        Off,
        BothThumbsticks,
        LeftThumbstick,
        RightThumbstick
    }

    public enum CameraSwapBinding
    {
        Off,
        BothThumbsticks,
        LeftThumbstick,
        RightThumbstick,
        BAndTrigger
    }

    public enum QuickPhotoBinding
    {
        Off,
        BothThumbsticks,
        LeftThumbstick,
        RightThumbstick,
        BAndTrigger,
        AAndTrigger
    }
}
