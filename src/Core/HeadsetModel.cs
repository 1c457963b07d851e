namespace BonelabCinematicCamera.Core
{
    /// <summary>The headset the mod runs on, as HeadsetIdentity detects it. Unknown gets the portable defaults.</summary>
    public enum HeadsetModel
    {
        Unknown = 0,
        Quest1,
        Quest2,
        Quest3,
        Quest3S,
        QuestPro,
    }
}
