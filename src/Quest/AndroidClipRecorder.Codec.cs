using System;
using BonelabCinematicCamera.Core;
using BonelabCinematicCamera.Recording;

namespace BonelabCinematicCamera.Quest;

public sealed partial class AndroidClipRecorder
{
    private const string VideoMime = "video/avc";
    private const string AudioMime = "audio/mp4a-latm";
    /// <summary>MediaCodec.CONFIGURE_FLAG_ENCODE.</summary>
    private const int ConfigureFlagEncode = 1;
    /// <summary>
    /// One key frame a second: a clip cut short by a crash, or trimmed later, loses at most a
    /// second before the next picture that decodes on its own.
    /// </summary>
    private const int KeyFrameIntervalSeconds = 1;
    /// <summary>
    /// 48 kHz stereo, the figures PublishReplayFormat and the audio capture assume.
    /// </summary>
    private const int AudioSampleRate = 48000;
    private const int AudioChannelCount = 2;
    private const int AudioBitrate = 128_000;
    /// <summary>MediaCodecInfo.CodecProfileLevel.AACObjectLC.</summary>
    private const int AacProfileLow = 2;

    /// <summary>
    /// True from a successful Initialise until the container is finalised or the recorder is
    /// disposed: the window in which frames and audio may be submitted.
    /// </summary>
    public bool IsRunning => !_disposed && !Finalised && _videoCodec != nint.Zero && _muxer != nint.Zero;

    /// <summary>
    /// One attempt at an H.264 encoder fed in <paramref name="colourFormat"/>. On success the codec
    /// is running and Layout, Stride and SliceHeight describe the input it reads; on failure
    /// nothing is left allocated, so the next colour format starts clean.
    /// </summary>
    private bool TryCreateVideoCodec(VideoProfile profile, int colourFormat, out string? error)
    {
        if (!TryStartEncoder(VideoMime, _java.CreateVideoFormat, profile.Width, profile.Height,
                new[]
                {
                    ("color-format", colourFormat),
                    ("bitrate", profile.BitrateBitsPerSecond),
                    ("frame-rate", profile.FrameRate),
                    ("i-frame-interval", KeyFrameIntervalSeconds),
                },
                out _videoCodec, out error))
            return false;

        ReadInputGeometry(profile, colourFormat);
        // The probe may trim Stride and SliceHeight to what the input buffers really hold.
        ReconcileGeometryWithBufferCapacity(profile);
        return true;
    }

    /// <summary>
    /// An AAC-LC encoder for 48 kHz stereo PCM. Its input buffers are asked to hold at least
    /// AudioInputBufferBytes, well above one capture block.
    /// </summary>
    private bool CreateAudioCodec(out string? error)
    {
        return TryStartEncoder(AudioMime, _java.CreateAudioFormat, AudioSampleRate, AudioChannelCount,
            new[]
            {
                ("aac-profile", AacProfileLow),
                ("bitrate", AudioBitrate),
                ("max-input-size", AudioInputBufferBytes),
            },
            out _audioCodec, out error);
    }

    /// <summary>
    /// Builds the format with MediaFormat's static <paramref name="createFormat"/>(mime, first,
    /// second) and the given integer keys, then creates, configures and starts an encoder for it.
    /// The codec comes back as a global reference the caller owns. An encoder that refuses the
    /// format is released before the error is returned, so a refused attempt holds no codec
    /// instance; devices have few.
    /// </summary>
    private bool TryStartEncoder(string mimeType, nint createFormat, int first, int second,
        (string Key, int Value)[] keys, out nint codec, out string? error)
    {
        codec = nint.Zero;
        error = null;
        nint mime = nint.Zero, format = nint.Zero, created = nint.Zero;
        try
        {
            mime = Jni.NewString(mimeType);
            format = Jni.CallStaticObject(_java.MediaFormatClass, createFormat,
                Jni.Object(mime), Jni.Int(first), Jni.Int(second));
            foreach ((string key, int value) in keys) SetFormatInt(format, key, value);

            created = Jni.CallStaticObject(_java.MediaCodecClass, _java.CreateEncoderByType, Jni.Object(mime));
            if (created == nint.Zero) throw new JniException("createEncoderByType returned no encoder");
            // No surface and no crypto: frames arrive as bytes in the codec's input buffers.
            Jni.CallVoid(created, _java.CodecConfigure, Jni.Object(format), Jni.Object(nint.Zero),
                Jni.Object(nint.Zero), Jni.Int(ConfigureFlagEncode));
            Jni.CallVoid(created, _java.CodecStart);
            codec = Jni.Globalise(created);
            // Globalise has deleted the local reference, so finally must not release it again.
            created = nint.Zero;
            return true;
        }
        catch (Exception ex)
        {
            SafeCall(created, _java.CodecRelease, "refused codec release");
            error = ModLog.Describe(ex);
            return false;
        }
        finally
        {
            Jni.ReleaseLocal(ref created);
            Jni.ReleaseLocal(ref format);
            Jni.ReleaseLocal(ref mime);
        }
    }

    /// <summary>
    /// Reads the layout and the padded geometry the encoder reads its input at. The input format
    /// is asked first, the output format second, for encoders that fill in only one of them. A
    /// flexible colour format takes the concrete layout the encoder reports; a stride or slice
    /// height smaller than the frame (or absent, or 0) means the frame's own size.
    /// </summary>
    private void ReadInputGeometry(VideoProfile profile, int colourFormat)
    {
        int stride = 0, sliceHeight = 0;
        nint[] getters = { _java.GetInputFormat, _java.GetOutputFormat };
        foreach (nint getter in getters)
        {
            nint format = nint.Zero;
            try
            {
                format = Jni.CallObject(_videoCodec, getter);
                if (format == nint.Zero) continue;
                if (colourFormat == MediaCodecCapabilities.COLOR_FormatYuv420Flexible
                    && TryGetFormatInt(format, "color-format", out int reported))
                    colourFormat = reported;
                if (stride <= 0 && TryGetFormatInt(format, "stride", out int formatStride)) stride = formatStride;
                if (sliceHeight <= 0 && TryGetFormatInt(format, "slice-height", out int formatSlice)) sliceHeight = formatSlice;
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Reading the encoder's format failed: " + ModLog.Describe(ex));
                Jni.ClearException();
            }
            finally
            {
                Jni.ReleaseLocal(ref format);
            }
        }

        // Semi-planar is NV12 on these encoders, and a flexible format that never named a concrete
        // one is read as NV12 too, the layout Quest encoders use.
        Layout = colourFormat == MediaCodecCapabilities.COLOR_FormatYuv420Planar ? YuvLayout.I420 : YuvLayout.Nv12;
        Stride = Math.Max(stride, profile.Width);
        SliceHeight = Math.Max(sliceHeight, profile.Height);
    }
}
