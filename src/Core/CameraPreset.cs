namespace BonelabCinematicCamera.Core
{
    /// <summary>
    /// Every camera preset. Stored as an int without clamping (see CameraPresets.FromStoredValue),
    /// so the values run from FreeCamera = 0 without gaps, in the order of PresetCycle.Order.
    /// </summary>
    public enum CameraPreset
    {
        FreeCamera,
        HeadTracking,
        OrbitCamera,
        DollyFollow,
        CraneRise,
        LowAngleChase,
        GunSideTracking,
        OverShoulder,
        TopDown,
        RailPass,
        HandheldDocumentary,
        HeroReveal,
        HeadCam,
        BodyCam,
        CameraShake,
        DollyZoom,
        CrashZoom,
        WhipPan,
        DroneSwoop,
        DutchOrbit,
        ImpactCam,
        SecurityCamera,
        SpectatorChase
    }
}
