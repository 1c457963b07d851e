namespace BonelabCinematicCamera.Camera
{
    /// <summary>Where a new camera appears: in front of the head, or in one of the hands.</summary>
    public enum SpawnPlacement
    {
        InFront,
        RightHand,
        LeftHand
    }
}
