/*
 * Describes one track's codec setup by value: video or audio geometry plus deep-copied
 * codec-specific byte arrays, built only through CreateAvc or CreateAac. Equality covers every
 * field and every codec byte. The buffer's SetTrackFormat relies on it to tell a real format
 * change from a repeat.
 */
using System;

namespace BonelabCinematicCamera.Recording.Replay;

/// <summary>
/// Deeply immutable MediaCodec output geometry plus codec-config buffers. Codec config is represented only
/// by this object and never as an entry in a playable-sample timeline.
/// </summary>
public sealed class ReplayTrackFormat : IEquatable<ReplayTrackFormat>
{
    private readonly byte[][] _codecSpecificData;

    private ReplayTrackFormat(ReplayTrackKind track, string mimeType,
        int width, int height, int sampleRate, int channelCount, byte[][] codecSpecificData)
    {
        // Each track validates only its own geometry; the factories pass 0 for the fields the
        // other track uses.
        if (string.IsNullOrWhiteSpace(mimeType)) throw new ArgumentException("A codec MIME type is required.", nameof(mimeType));
        if (track == ReplayTrackKind.Video && (width <= 0 || height <= 0))
            throw new ArgumentOutOfRangeException(nameof(width), "Video dimensions must be positive.");
        if (track == ReplayTrackKind.Audio && (sampleRate <= 0 || channelCount <= 0))
            throw new ArgumentOutOfRangeException(nameof(sampleRate), "Audio geometry must be positive.");

        Track = track;
        MimeType = mimeType;
        Width = width;
        Height = height;
        SampleRate = sampleRate;
        ChannelCount = channelCount;
        // Deep copy, so later writes to the caller's arrays cannot change this format or its
        // equality.
        _codecSpecificData = CloneCodecData(codecSpecificData);
    }

    public ReplayTrackKind Track { get; }
    public string MimeType { get; }
    public int Width { get; }
    public int Height { get; }
    public int SampleRate { get; }
    public int ChannelCount { get; }
    public int CodecSpecificDataCount { get { return _codecSpecificData.Length; } }

    public static ReplayTrackFormat CreateAvc(int width, int height, params byte[][] codecSpecificData)
    {
        // At least one codec buffer is required here, because the clone step on its own would
        // accept none and return an empty array.
        RequireCodecData(codecSpecificData, "H.264 SPS/PPS data is required for a replay track.");
        return new ReplayTrackFormat(ReplayTrackKind.Video, "video/avc", width, height, 0, 0,
            codecSpecificData);
    }

    public static ReplayTrackFormat CreateAac(int sampleRate, int channelCount,
        params byte[][] codecSpecificData)
    {
        RequireCodecData(codecSpecificData, "AAC AudioSpecificConfig data is required for a replay track.");
        return new ReplayTrackFormat(ReplayTrackKind.Audio, "audio/mp4a-latm", 0, 0,
            sampleRate, channelCount, codecSpecificData);
    }

    public ReadOnlyMemory<byte> GetCodecSpecificData(int index)
    {
        if (index < 0 || index >= _codecSpecificData.Length) throw new ArgumentOutOfRangeException(nameof(index));
        // Returns a read-only view over the internal copy without copying again.
        return _codecSpecificData[index];
    }

    public bool Equals(ReplayTrackFormat other)
    {
        if (ReferenceEquals(this, other)) return true;
        // Cheap field checks run first; codec buffers are then compared in order, byte by byte.
        if (other == null || Track != other.Track || !string.Equals(MimeType, other.MimeType, StringComparison.Ordinal) ||
            Width != other.Width || Height != other.Height || SampleRate != other.SampleRate ||
            ChannelCount != other.ChannelCount || _codecSpecificData.Length != other._codecSpecificData.Length)
            return false;
        for (int i = 0; i < _codecSpecificData.Length; i++)
        {
            byte[] a = _codecSpecificData[i], b = other._codecSpecificData[i];
            if (a.Length != b.Length) return false;
            for (int j = 0; j < a.Length; j++)
                if (a[j] != b[j]) return false;
        }
        return true;
    }

    public override bool Equals(object obj)
    {
        return Equals(obj as ReplayTrackFormat);
    }

    public override int GetHashCode()
    {
        // Mixes the same fields Equals compares, so equal formats hash equally; unchecked lets the
        // multiplications wrap instead of throwing.
        unchecked
        {
            int hash = (int)Track;
            hash = hash * 397 ^ StringComparer.Ordinal.GetHashCode(MimeType);
            hash = hash * 397 ^ Width;
            hash = hash * 397 ^ Height;
            hash = hash * 397 ^ SampleRate;
            hash = hash * 397 ^ ChannelCount;
            for (int i = 0; i < _codecSpecificData.Length; i++)
            {
                byte[] bytes = _codecSpecificData[i];
                for (int j = 0; j < bytes.Length; j++)
                    hash = hash * 31 ^ bytes[j];
            }
            return hash;
        }
    }

    private static byte[][] CloneCodecData(byte[][] source)
    {
        if (source == null || source.Length == 0) return Array.Empty<byte[]>();
        var clone = new byte[source.Length][];
        for (int i = 0; i < source.Length; i++)
        {
            byte[] value = source[i];
            // A null or empty entry throws, whereas a null or empty outer array gives an empty
            // result.
            if (value == null || value.Length == 0)
                throw new ArgumentException("Codec-specific data entries cannot be empty.", nameof(source));
            clone[i] = (byte[])value.Clone();
        }
        return clone;
    }

    private static void RequireCodecData(byte[][] codecSpecificData, string message)
    {
        if (codecSpecificData == null || codecSpecificData.Length == 0)
            throw new ArgumentException(message, nameof(codecSpecificData));
    }
}
