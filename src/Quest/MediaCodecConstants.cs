namespace BonelabCinematicCamera.Quest;

/// <summary>The MediaCodecInfo.CodecCapabilities colour formats the encoder is offered.</summary>
internal static class MediaCodecCapabilities
{
    public const int COLOR_FormatYuv420Planar = 19;
    public const int COLOR_FormatYuv420SemiPlanar = 21;
    /// <summary>The encoder picks the YUV 4:2:0 layout itself and reports it in its input format.</summary>
    public const int COLOR_FormatYuv420Flexible = 0x7F420888;
}

/// <summary>MediaMuxer.OutputFormat values.</summary>
internal static class MediaMuxerConstants
{
    public const int MUXER_OUTPUT_MPEG_4 = 0;
}

/// <summary>The negative answers of MediaCodec.dequeueOutputBuffer; zero and above are buffer indexes.</summary>
internal static class MediaCodecBufferIndex
{
    public const int TRY_AGAIN_LATER = -1;
    public const int OUTPUT_FORMAT_CHANGED = -2;
}

/// <summary>MediaCodec.BUFFER_FLAG_* bits carried in BufferInfo.flags and queueInputBuffer.</summary>
internal static class MediaCodecBufferFlag
{
    public const int KEY_FRAME = 1;
    public const int CODEC_CONFIG = 2;
    public const int END_OF_STREAM = 4;
}
