namespace BonelabCinematicCamera.Recording
{
    /// <summary>
    /// One buffer on its way to the encoder: a frame's pixels, or a block of audio PCM. For an
    /// audio block Width holds the bytes filled and Height is 0. The pixel array belongs to a
    /// pool and goes back to it once consumed.
    /// </summary>
    public struct PendingFrame
    {
        public byte[] Pixels;
        public long TimestampMicros;
        public int Width;
        public int Height;
    }
}
