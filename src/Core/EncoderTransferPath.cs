namespace BonelabCinematicCamera.Core
{
    /// <summary>How frame bytes reach the encoder's input buffers (EncoderTransferPolicy chooses).</summary>
    public enum EncoderTransferPath
    {
        /// <summary>Copied by address into a verified staging buffer, then moved inside Java with put(ByteBuffer).</summary>
        SafeBulk,
        /// <summary>Copied into a temporary Java byte array, then put into the input buffer.</summary>
        JavaArray,
    }
}
