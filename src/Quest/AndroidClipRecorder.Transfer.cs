using System;
using BonelabCinematicCamera.Core;
using BonelabCinematicCamera.Recording.Replay;
using UnityEngine;

namespace BonelabCinematicCamera.Quest;

public sealed partial class AndroidClipRecorder
{
    /// <summary>
    /// Bytes of recognisable pattern written through Java at each end of a new staging buffer, so
    /// that the address check cannot pass by reading zeros where Java also has zeros.
    /// </summary>
    private const int VerificationPatternBytes = 64;

    // Native addresses of the bulk staging buffers, valid while their global references live.
    private nint _videoBulkStagingAddress;
    private nint _audioBulkStagingAddress;

    /// <summary>
    /// Allocates the stream's long-lived direct staging buffer and proves that its address is its
    /// storage. Frames are then copied by address into this buffer, which the mod owns, and moved
    /// into the codec's buffer inside Java with put(ByteBuffer): the codec's own buffers are never
    /// written through a pointer. False leaves the stream on Java array copies.
    /// </summary>
    private bool PrepareSafeBulkStaging(bool isAudio, int bytes)
    {
        // Audio blocks are 4 KB; a pointer path saves nothing there and is kept off by policy.
        if (isAudio && !EncoderTransferPolicy.AllowAudioPointerWrites) return false;

        nint buffer = nint.Zero;
        try
        {
            int capacity = 0;
            nint address = nint.Zero;
            if (_java.BulkTransferAvailable)
            {
                buffer = Jni.Globalise(Jni.CallStaticObject(_java.ByteBufferClass, _java.ByteBufferAllocateDirect, Jni.Int(bytes)));
                capacity = ReadCapacity(buffer);
                address = RawJni.IsBound ? RawJni.GetDirectBufferAddress(buffer) : AndroidJNI.GetDirectBufferAddress(buffer);
                if (capacity < bytes || address == nint.Zero)
                {
                    _direct.Disable(address == nint.Zero
                        ? "the staging buffer has no native address"
                        : $"the staging buffer holds {capacity} of {bytes} bytes");
                }
                else
                {
                    SeedVerificationPattern(buffer, capacity);
                    // The first buffer decides whether the path works at all; every later one is
                    // still checked, because a second allocation can behave differently.
                    if (!_direct.Available) _direct.Verify(buffer, address, capacity, _java);
                    else if (!_direct.Confirm(buffer, address, capacity, _java, out string failure)) _direct.Disable(failure);
                }
            }
            else
            {
                _direct.Disable("ByteBuffer bulk transfer is unavailable");
            }

            EncoderTransferPath path = EncoderTransferPolicy.Choose(_java.BulkTransferAvailable, _direct.Available);
            ModLog.Debug(() => $"{(isAudio ? "Audio" : "Video")} input transfer: {EncoderTransferPolicy.Describe(path)} ({_direct.Status}).");
            if (path != EncoderTransferPath.SafeBulk)
            {
                Jni.ReleaseGlobal(ref buffer);
                return false;
            }

            if (isAudio)
            {
                _audioBulkStagingBuffer = buffer;
                _audioBulkStagingCapacity = capacity;
                _audioBulkStagingAddress = address;
            }
            else
            {
                _videoBulkStagingBuffer = buffer;
                _videoBulkStagingCapacity = capacity;
                _videoBulkStagingAddress = address;
            }
            return true;
        }
        catch (Exception ex)
        {
            ModLog.Warn("Bulk staging could not be prepared: " + ModLog.Describe(ex));
            Jni.ClearException();
            Jni.ReleaseGlobal(ref buffer);
            return false;
        }
    }

    /// <summary>Writes a non-zero pattern through the Java API into both regions the address check compares.</summary>
    private void SeedVerificationPattern(nint buffer, int capacity)
    {
        int span = Math.Min(VerificationPatternBytes, capacity);
        var pattern = new byte[span];
        for (int i = 0; i < span; i++) pattern[i] = (byte)(0xA5 ^ (i * 29));

        nint javaArray = Jni.NewByteArray(pattern, span);
        try
        {
            foreach (int offset in new[] { 0, capacity - span })
            {
                nint moved = Jni.CallObject(buffer, _java.BufferPosition, Jni.Int(offset));
                Jni.ReleaseLocal(ref moved);
                nint put = Jni.CallObject(buffer, _java.ByteBufferPut, Jni.Object(javaArray), Jni.Int(0), Jni.Int(span));
                Jni.ReleaseLocal(ref put);
            }
        }
        finally
        {
            Jni.ReleaseLocal(ref javaArray);
        }
    }

    /// <summary>
    /// The bulk path for one input: copy by address into the stream's staging buffer, expose
    /// exactly <paramref name="count"/> bytes of it, and let Java move them into the codec buffer
    /// (already cleared by the caller). False, with nothing written, sends the caller to the
    /// Java array path; a failure here also turns the bulk path off for the rest of the take.
    /// </summary>
    private bool TrySafeBulkWrite(byte[] source, int count, nint byteBuffer, bool isAudio)
    {
        bool ready = isAudio ? _audioSafeBulkReady : _videoSafeBulkReady;
        nint staging = isAudio ? _audioBulkStagingBuffer : _videoBulkStagingBuffer;
        int capacity = isAudio ? _audioBulkStagingCapacity : _videoBulkStagingCapacity;
        nint address = isAudio ? _audioBulkStagingAddress : _videoBulkStagingAddress;
        // A stream without its own staging buffer (audio, or a held sample being flushed) uses
        // Java arrays. So does a frame larger than the staging buffer.
        if (!ready || !_direct.Available || staging == nint.Zero || address == nint.Zero) return false;
        if (count <= 0 || count > capacity) return false;

        nint cleared = nint.Zero, limited = nint.Zero, put = nint.Zero;
        try
        {
            DirectByteBufferAccess.Write(address, source, count);
            cleared = Jni.CallObject(staging, _java.BufferClear);
            limited = Jni.CallObject(staging, _java.BufferLimit, Jni.Int(count));
            put = Jni.CallObject(byteBuffer, _java.ByteBufferPutBuffer, Jni.Object(staging));
            return true;
        }
        catch (Exception ex)
        {
            Jni.ClearException();
            _direct.Disable("a bulk write failed: " + ModLog.Describe(ex));
            if (isAudio) _audioSafeBulkReady = false; else _videoSafeBulkReady = false;
            ModLog.Warn("Bulk input transfer failed; falling back to Java array copies: " + ModLog.Describe(ex));
            // The codec buffer may hold part of the frame; the fallback writes from its start.
            nint reset = nint.Zero;
            try { reset = Jni.CallObject(byteBuffer, _java.BufferClear); }
            catch { Jni.ClearException(); }
            finally { Jni.ReleaseLocal(ref reset); }
            return false;
        }
        finally
        {
            Jni.ReleaseLocal(ref cleared);
            Jni.ReleaseLocal(ref limited);
            Jni.ReleaseLocal(ref put);
        }
    }

    /// <summary>
    /// Takes what both encoders have finished. During recording each pull takes only what is
    /// ready; while flushing each waits a little for output, since the end of stream is coming.
    /// </summary>
    public void DrainOutputs(bool flushing)
    {
        if (!IsRunning) return;
        long timeout = flushing ? FlushDequeueTimeoutMicros : 0;
        if (!_videoEnded) DrainCodec(_videoCodec, false, timeout);
        if (_audioEnabled && _audioCodec != nint.Zero && !_audioEnded) DrainCodec(_audioCodec, true, timeout);
    }

    /// <summary>
    /// Closes both inputs with an end-of-stream buffer. Later submits are refused, and draining
    /// continues until each encoder hands the end of stream back (see IsDrained).
    /// </summary>
    public void SignalEndOfInput()
    {
        if (!IsRunning) return;
        if (!_videoInputClosed)
        {
            _videoInputClosed = true;
            QueueEndOfStream(_videoCodec, "video");
        }
        if (_audioEnabled && _audioCodec != nint.Zero && !_audioInputClosed)
        {
            _audioInputClosed = true;
            QueueEndOfStream(_audioCodec, "audio");
        }
    }

    /// <summary>
    /// One finished output buffer: written to the muxer (or held until it starts), copied to the
    /// replay sink when one is given, and always handed back to the codec. Codec configuration
    /// is not written as a sample, because the muxer already has it from the track format.
    /// </summary>
    private void HandleEncodedBuffer(nint codec, bool isAudio, int index, nint info)
    {
        nint buffer = nint.Zero, javaArray = nint.Zero;
        try
        {
            int offset = Jni.GetIntField(info, _java.BufferInfoOffset);
            int size = Jni.GetIntField(info, _java.BufferInfoSize);
            long pts = Jni.GetLongField(info, _java.BufferInfoPts);
            int flags = Jni.GetIntField(info, _java.BufferInfoFlags);

            if ((flags & MediaCodecBufferFlag.CODEC_CONFIG) != 0) size = 0;
            if (size > 0)
            {
                buffer = Jni.CallObject(codec, _java.GetOutputBuffer, Jni.Int(index));
                if (buffer != nint.Zero)
                {
                    if (_muxerStarted) WriteSample(isAudio, buffer, info, pts);
                    else BufferSample(isAudio, buffer, offset, size, pts, flags, ref javaArray);
                    FeedReplaySink(isAudio, buffer, offset, size, pts, flags);
                }
            }

            if ((flags & MediaCodecBufferFlag.END_OF_STREAM) != 0)
            {
                if (isAudio) _audioEnded = true; else _videoEnded = true;
                ModLog.Debug(() => $"The {(isAudio ? "audio" : "video")} encoder reached the end of its stream.");
            }
        }
        catch (Exception ex)
        {
            ModLog.Error($"An encoded {(isAudio ? "audio" : "video")} sample was lost.", ex);
            Jni.ClearException();
        }
        finally
        {
            // Returned on every path: an output buffer never released stalls the encoder for good.
            try { Jni.CallVoid(codec, _java.ReleaseOutputBuffer, Jni.Int(index), Jni.Bool(false)); }
            catch (Exception ex)
            {
                ModLog.Debug(() => "releaseOutputBuffer failed: " + ModLog.Describe(ex));
                Jni.ClearException();
            }
            Jni.ReleaseLocal(ref javaArray);
            Jni.ReleaseLocal(ref buffer);
        }
    }

    /// <summary>
    /// Writes one sample to the running muxer at <paramref name="pts"/>; the offset, size and
    /// flags come from <paramref name="info"/>. Timestamps are kept rising per track, because the
    /// MPEG-4 writer stops the whole file at a step back.
    /// </summary>
    private void WriteSample(bool isAudio, nint buffer, nint info, long pts)
    {
        int track = isAudio ? _audioTrack : _videoTrack;
        if (track < 0) return;

        long last = isAudio ? _lastAudioPts : _lastVideoPts;
        if (last >= 0 && pts <= last) pts = last + 1;
        Jni.SetLongField(info, _java.BufferInfoPts, pts);
        Jni.CallVoid(_muxer, _java.MuxerWriteSampleData, Jni.Int(track), Jni.Object(buffer), Jni.Object(info));

        if (isAudio) { _lastAudioPts = pts; AudioSamplesWritten++; }
        else { _lastVideoPts = pts; VideoSamplesWritten++; }
        if (pts > LastMuxedTimestampMicros) LastMuxedTimestampMicros = pts;
    }

    /// <summary>
    /// Hands the instant-replay sink its RAM copy of a sample. It must never cost the file a
    /// sample, so every failure is only logged.
    /// </summary>
    private void FeedReplaySink(bool isAudio, nint buffer, int offset, int size, long pts, int flags)
    {
        if (_replaySink == null || !_replaySink.IsAcceptingSamples) return;
        nint javaArray = nint.Zero, moved = nint.Zero, read = nint.Zero;
        try
        {
            javaArray = Jni.NewByteArray(new byte[size], size);
            moved = Jni.CallObject(buffer, _java.BufferPosition, Jni.Int(offset));
            read = Jni.CallObject(buffer, _java.ByteBufferGet, Jni.Object(javaArray), Jni.Int(0), Jni.Int(size));
            byte[] data = Jni.ReadByteArray(javaArray, size);
            ReplaySampleFlags sampleFlags = (flags & MediaCodecBufferFlag.KEY_FRAME) != 0
                ? ReplaySampleFlags.SyncFrame : ReplaySampleFlags.None;
            _replaySink.TryAddSample(isAudio ? ReplayTrackKind.Audio : ReplayTrackKind.Video,
                data, 0, data.Length, pts, sampleFlags);
        }
        catch (Exception ex)
        {
            ModLog.Debug(() => "Instant replay missed a sample: " + ModLog.Describe(ex));
            Jni.ClearException();
        }
        finally
        {
            Jni.ReleaseLocal(ref read);
            Jni.ReleaseLocal(ref moved);
            Jni.ReleaseLocal(ref javaArray);
        }
    }
}
