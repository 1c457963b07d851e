using System;
using System.Collections.Generic;
using System.Diagnostics;
using BonelabCinematicCamera.Core;
using BonelabCinematicCamera.Recording;
using BonelabCinematicCamera.Recording.Replay;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace BonelabCinematicCamera.Quest;

/// <summary>
/// Encodes the draining pipeline with Android's MediaCodec and writes an MP4 through MediaMuxer.
/// </summary>
public sealed partial class AndroidClipRecorder : IDisposable
{
    private readonly JavaMediaClasses _java = new();

    private nint _videoCodec;
    private nint _audioCodec;
    private nint _muxer;
    private nint _videoBufferInfo;
    private nint _audioBufferInfo;

    private bool _muxerStarted;
    private bool _videoFormatReady;
    private bool _audioFormatReady;
    private bool _audioEnabled;
    /// <summary>
    /// -1 means no sample yet on that stream. Initialise resets these.
    /// </summary>
    private long _lastVideoPts = -1;
    private long _lastAudioPts = -1;
    /// <summary>
    /// -1 until the muxer's addTrack returns an index for that stream.
    /// </summary>
    private int _videoTrack = -1;
    private int _audioTrack = -1;

    private bool _videoInputClosed;
    private bool _audioInputClosed;
    /// <summary>
    /// Written by drain and end-of-stream handling and read through IsDrained. volatile keeps those
    /// reads from using a cached value.
    /// </summary>
    private volatile bool _videoEnded;
    private volatile bool _audioEnded;
    private bool _disposed;
    /// <summary>
    /// Index of a dequeued but still-empty input buffer left by the geometry probe. -1 means none
    /// is held.
    /// </summary>
    private int _reservedInputIndex = -1;
    /// <summary>
    /// Buffer capacity from the probe or the first submit. -1 until one of them reads it.
    /// </summary>
    private int _knownInputCapacity = -1;
    private int _knownAudioInputCapacity = -1;

    /// <summary>Samples produced before the format was known (muxer not yet started).</summary>
    private readonly List<PendingSample> _pending = new();
    /// <summary>
    /// Beyond this count, BufferSample drops new samples instead of holding them.
    /// </summary>
    private const int MaxPendingSamples = 256;

    /// <summary>
    /// Shorter than the old 10 ms so a full input can skip its frame instead of stalling the game.
    /// </summary>
    private const long DequeueTimeoutMicros = 1_000;
    /// <summary>Drains get a little longer because output availability is the useful signal there.</summary>
    private const long FlushDequeueTimeoutMicros = 10_000;

    /// <summary>Optional RAM-only copy. Must never block encoder submission or disk recording.</summary>
    private IEncodedReplaySink? _replaySink;

    public VideoProfile Profile { get; private set; }
    public YuvLayout Layout { get; private set; }
    /// <summary>Row stride reported by the encoder (may exceed the frame width).</summary>
    public int Stride { get; private set; }
    /// <summary>Slice height reported by the encoder (may exceed the frame height).</summary>
    public int SliceHeight { get; private set; }
    public string OutputPath { get; private set; }
    public bool Finalised { get; private set; }
    public long LastMuxedTimestampMicros { get; private set; }
    public long VideoSamplesWritten { get; private set; }
    public long AudioSamplesWritten { get; private set; }
    public long RejectedFrames { get; private set; }

    public bool Initialise(
        VideoProfile profile, bool withAudio, string outputPath, out string? error,
        IEncodedReplaySink? replaySink = null)
    {
        error = null;
        Profile = profile;
        OutputPath = outputPath;
        _audioEnabled = withAudio;
        _replaySink = replaySink;
        Breadcrumbs.Mark($"encoder: resolving Java classes for {profile}");

        if (!_java.Resolve(out error)) return false;

        // Must run before PrepareSafeBulkStaging below, which depends on this access being
        // resolved.
        _direct.Resolve(_java.ByteBufferClass);

        try
        {
            Breadcrumbs.Mark("encoder: creating video codec");
            if (!CreateVideoCodec(profile, out error)) return false;

            Breadcrumbs.Mark("encoder: video codec started; creating audio codec");
            if (withAudio && !CreateAudioCodec(out error))
            {
                // Degrade gracefully: a silent clip is better than no clip.
                ModLog.Warn("Audio encoder unavailable, continuing without an audio track: " + error);
                _audioEnabled = false;
                error = null;
            }

            Breadcrumbs.Mark("encoder: creating muxer");
            // The muxer is created after the codecs, so a video codec failure returns before a
            // MediaMuxer is opened on the output path.
            CreateMuxer(outputPath);

            Breadcrumbs.Mark("encoder: preparing staging buffers");
            // One BufferInfo per stream, reused by every dequeueOutputBuffer call on that stream
            // and by the flush of held samples.
            _videoBufferInfo = Jni.Globalise(Jni.NewObject(_java.BufferInfoClass, _java.BufferInfoCtor));
            _audioBufferInfo = Jni.Globalise(Jni.NewObject(_java.BufferInfoClass, _java.BufferInfoCtor));

            _lastVideoPts = -1;
            _lastAudioPts = -1;
            // Stride and SliceHeight are read here, so codec creation has to set them first.
            int declaredFrameBytes = ColorConverter.RequiredStridedBytes(Stride, SliceHeight);
            // The submit size is the smaller of the declared frame and any capacity already
            // measured. Example: a 3,133,440-byte declared frame with 3,110,400 bytes known gives
            // 3,110,400.
            _videoSubmitBytes = _knownInputCapacity > 0
                ? Math.Min(declaredFrameBytes, _knownInputCapacity)
                : declaredFrameBytes;
            _videoSafeBulkReady = PrepareSafeBulkStaging(false, _videoSubmitBytes);
            // When audio is off this is true, so InputPathDescription reports "safe-bulk" and no
            // audio staging array is allocated.
            _audioSafeBulkReady = !_audioEnabled; // audio samples are tiny and MUST stay on the Java array path
            // Java-array staging is allocated only for a stream that has no bulk staging.
            if (!_videoSafeBulkReady) _videoStaging = new Il2CppStructArray<byte>(_videoSubmitBytes);
            if (_audioEnabled && !_audioSafeBulkReady) _audioStaging = new Il2CppStructArray<byte>(AudioAccessUnitBytes);

            ModLog.Info($"Encoder ready: {profile} layout={Layout} stride={Stride} slice={SliceHeight} " +
                        $"frameBytes={declaredFrameBytes} submit={_videoSubmitBytes} audio={_audioEnabled}");
            if (!_videoSafeBulkReady)
                ModLog.Info("Video input falls back to Java array copies, which are far slower: " + _direct.Status);
            else if (_audioEnabled)
                ModLog.Info("Video input uses persistent crash-safe bulk staging; audio uses isolated 4 KB Java transfers.");
            else
                ModLog.Info("Video input uses persistent crash-safe bulk staging.");
            MeasureJniCrossingCost();
            Breadcrumbs.Mark("encoder: ready");
            return true;
        }
        catch (Exception ex)
        {
            error = ModLog.Describe(ex);
            ModLog.Error("Encoder initialisation failed.", ex);
            // Dispose releases whatever was created before the throw and sets _disposed, so this
            // instance cannot be reinitialised.
            Dispose();
            return false;
        }
    }

    private static bool _jniCostMeasured;

    /// <summary>
    /// Measures how expensive the runtime's native -> managed bridge is on this build. Called
    /// once so every later slow-call number can be read against a concrete reference point;
    /// there is no public figure for it and it differs between runtimes.
    /// </summary>
    private static void MeasureJniCrossingCost()
    {
        // The flag is static and set before probing, so the measurement runs once per process and
        // a failed probe is not retried.
        if (_jniCostMeasured) return;
        _jniCostMeasured = true;
        try
        {
            // Simplest JNI entry point that exists; the pending-exception query never touches Java state.
            AndroidJNI.ExceptionOccurred();
            long t0 = Stopwatch.GetTimestamp();
            DateTime wall0 = DateTime.UtcNow;
            const int iterations = 5000;
            for (int i = 0; i < iterations; i++) AndroidJNI.ExceptionOccurred();
            // Example: 5000 calls taking 10 ms total log as 0.0020 ms per call.
            double ms = (Stopwatch.GetTimestamp() - t0) * 1000.0 / Stopwatch.Frequency;
            double wallMs = (DateTime.UtcNow - wall0).TotalMilliseconds;
            ModLog.Info($"JNI crossing cost: {ms / iterations:0.0000} ms by stopwatch, {wallMs / iterations:0.0000} ms by wall clock ({iterations} calls).");
        }
        catch (Exception ex)
        {
            ModLog.Debug(() => "JNI crossing probe failed: " + ModLog.Describe(ex));
        }
    }

    private bool CreateVideoCodec(VideoProfile profile, out string? error)
    {
        error = null;
        // Preference order: semi-planar, planar, then flexible YUV420.
        int[] colourFormats =
        {
            MediaCodecCapabilities.COLOR_FormatYuv420SemiPlanar,
            MediaCodecCapabilities.COLOR_FormatYuv420Planar,
            MediaCodecCapabilities.COLOR_FormatYuv420Flexible,
        };

        // Returns on the first colour format the encoder accepts. If none is accepted, error holds
        // the last attempt's message.
        for (int i = 0; i < colourFormats.Length; i++)
        {
            int colourFormat = colourFormats[i];
            if (TryCreateVideoCodec(profile, colourFormat, out string? attemptError))
            {
                error = null;
                return true;
            }
            error = attemptError;
            ModLog.Debug(() => $"Colour format {colourFormat} rejected: {attemptError}");
        }
        error = "No supported H.264 input colour format. Last error: " + error;
        return false;
    }

    /// <summary>
    /// Some encoders silently ignore <c>csd-0/width/height</c>, so the geometry they expose
    /// via <c>getOutputFormat()</c> may disagree with ours AND with their actual input buffer
    /// size. Fed an oversized frame they copy exactly their buffer capacity and read the rest
    /// at their own layout: top becomes right, right becomes bottom, centre becomes top-left.
    /// That is the "stretched corner shifted right" failure, and it always happens at the
    /// instant the first real frame is queued, so without this probe the clip looks right for
    /// the opening frame and wrong from then on. We read the genuine buffer capacity and shape
    /// every later frame to fit it.
    /// </summary>
    private void ReconcileGeometryWithBufferCapacity(VideoProfile profile)
    {
        nint inputBuffer = nint.Zero;
        try
        {
            // Waits up to 20 ms, longer than the per-frame timeout, because this runs once at
            // setup.
            int index = Jni.CallInt(_videoCodec, _java.DequeueInputBuffer,
                Jni.Long(20_000));
            if (index < 0)
            {
                ModLog.Debug("No input buffer available to probe; using the advertised geometry.");
                return;
            }
            inputBuffer = Jni.CallObject(_videoCodec, _java.GetInputBuffer,
                Jni.Int(index));
            if (inputBuffer == nint.Zero) return;

            int capacity = ReadCapacity(inputBuffer);
            if (capacity <= 0) return;

            // Nothing was written: keep the buffer reserved for the first real frame.
            _reservedInputIndex = index;
            // Recorded even when the geometry matches, so Initialise can cap the submit size to
            // it.
            _knownInputCapacity = capacity;

            int packedFrameBytes = ColorConverter.RequiredYuvBytes(profile.Width, profile.Height);
            int advertisedFrameBytes = ColorConverter.RequiredStridedBytes(Stride, SliceHeight);
            int writtenFrameBytes = ColorConverter.WrittenStridedBytes(
                profile.Width, profile.Height, Stride, SliceHeight, Layout);

            // Four tiers, tried in order. If the capacity holds the advertised strided frame,
            // nothing changes. If it holds the bytes a padded frame actually writes, the stride is
            // kept and later trims are marked as padding only. If it holds a packed frame, Stride
            // and SliceHeight switch to the frame size. Otherwise an error is logged and the
            // geometry is left alone.
            if (capacity >= advertisedFrameBytes) return; // matches what we declared

            if (capacity >= writtenFrameBytes)
            {
                // The padded layout is internally consistent and the buffer holds it; only the
                // tail of the last alignment group is unused. Keeping the real stride means the
                // clip still shows the full frame, just with that much less usable height/width.
                _capacityTrimIsPaddingOnly = true;
                ModLog.Info(
                    $"The encoder advertised stride={Stride} slice={SliceHeight} " +
                    $"({advertisedFrameBytes} bytes) and sizes its input buffers at {capacity}. " +
                    $"A frame writes {writtenFrameBytes} bytes, so the padded layout is kept and " +
                    "only the alignment tail is trimmed.");
                return;
            }

            if (capacity >= packedFrameBytes)
            {
                // Last resort: genuinely fall back to a packed layout no stride hint can misread.
                ModLog.Warn(
                    $"The encoder advertised stride={Stride} slice={SliceHeight} but its " +
                    $"input buffer holds {capacity} bytes, short of the {writtenFrameBytes} a padded " +
                    "frame writes. Falling back to a packed frame layout; the clip may come out " +
                    "sheared if the encoder still reads at its advertised stride.");
                Stride = profile.Width;
                SliceHeight = profile.Height;
                return;
            }

            // The reservation made above is kept, so frames are still submitted and each is
            // trimmed to this capacity in SubmitVideoFrame.
            ModLog.Error(
                $"The encoder's input buffer holds {capacity} bytes, which is less than a " +
                $"packed {profile.Width}x{profile.Height} frame ({packedFrameBytes}). " +
                "Video will be incomplete.");
        }
        catch (Exception ex)
        {
            ModLog.Debug(() => "Buffer capacity probe failed: " + ModLog.Describe(ex));
        }
        finally
        {
            Jni.ReleaseLocal(ref inputBuffer);
        }
    }

    private void CreateMuxer(string outputPath)
    {
        nint pathString = nint.Zero, muxer = nint.Zero;
        try
        {
            pathString = Jni.NewString(outputPath);
            // The output container is fixed to MPEG-4.
            muxer = Jni.NewObject(_java.MediaMuxerClass, _java.MuxerCtor,
                Jni.Object(pathString), Jni.Int(MediaMuxerConstants.MUXER_OUTPUT_MPEG_4));
            _muxer = Jni.Globalise(muxer);
            // Zeroed once globalised, so the finally releases only the path string. If
            // construction throws, the local muxer reference is released there instead.
            muxer = nint.Zero;
        }
        finally
        {
            Jni.ReleaseLocal(ref pathString);
            Jni.ReleaseLocal(ref muxer);
        }
    }

    /// <summary>Queues one YUV420 frame. Returns false (and counts a rejection) if no input buffer was free.</summary>
    public bool SubmitVideoFrame(byte[] yuv, int length, long presentationTimeMicros)
    {
        // These early exits do not count toward RejectedFrames. Only a missing or null input
        // buffer does.
        if (!IsRunning || _videoInputClosed || yuv == null) return false;
        nint inputBuffer = nint.Zero;
        bool acquired = false;
        long tStart = Stopwatch.GetTimestamp();
        long tAcquired = 0;
        long tCopied = 0;
        try
        {
            int index;
            // The reserved index is used at most once and is cleared before use, so the next frame
            // dequeues normally.
            if (_reservedInputIndex >= 0)
            {
                // The geometry-probe buffer: empty, not in flight, so taking it costs nothing.
                index = _reservedInputIndex;
                _reservedInputIndex = -1;
            }
            else
            {
                // 1 ms wait. If no buffer is free, the frame is skipped so the caller is not held
                // up.
                index = Jni.CallInt(_videoCodec, _java.DequeueInputBuffer, Jni.Long(DequeueTimeoutMicros));
            }
            if (index < 0)
            {
                double waited = MsSince(tStart);
                if (waited > SlowCallThresholdMs)
                    ModLog.Warn($"dequeueInputBuffer(video) took {waited:0.0} ms and returned -1.");
                RejectedFrames++;
                return false;
            }

            inputBuffer = Jni.CallObject(_videoCodec, _java.GetInputBuffer, Jni.Int(index));
            acquired = true;
            if (inputBuffer == nint.Zero) { RejectedFrames++; return false; }

            int capacity = CapacityForIndex(_videoInputCapacity, index, inputBuffer);
            // The first capacity seen becomes the reference size, even if it was read here rather
            // than by the probe.
            if (_knownInputCapacity < 0) _knownInputCapacity = capacity;

            // Never hand the codec more bytes than it advertised for this index. A stale
            // oversized buffer would otherwise write/read past its allocation and flip
            // H.264 rows or produce a half-complete clip.
            if (capacity > 0 && length > capacity)
            {
                if (!_loggedCapacityMismatch)
                {
                    _loggedCapacityMismatch = true;
                    if (_capacityTrimIsPaddingOnly)
                    {
                        ModLog.Debug(
                            $"Trimming each frame from {length} to {capacity} bytes; " +
                            "the difference is alignment padding the conversion never writes.");
                    }
                    else
                    {
                        ModLog.Warn(
                            $"The encoder's input buffer holds {capacity} bytes but the frame " +
                            $"is {length}; writing {capacity} and reporting the geometry as " +
                            $"stride={Stride} slice={SliceHeight}.");
                    }
                }
                length = capacity;
            }

            tAcquired = Stopwatch.GetTimestamp();
            int written = 0;
            try
            {
                // A copy failure leaves written at 0. The buffer is still queued below, so the
                // dequeued index goes back to the codec instead of being held.
                written = WriteIntoCodecBuffer(yuv, length, inputBuffer,
                    isAudio: false, staging: ref _videoStaging);
            }
            catch (Exception copyEx)
            {
                ModLog.Error("WriteIntoCodecBuffer failed for video.", copyEx);
                Jni.ClearException();
            }
            tCopied = Stopwatch.GetTimestamp();

            try
            {
                // offset 0, not `written`: the buffer already holds its data at the position
                // ByteBuffer.put() left it in. Passing a second offset reads past the limit.
                Jni.CallVoid(_videoCodec, _java.QueueInputBuffer,
                    Jni.Int(index), Jni.Int(0), Jni.Int(written), Jni.Long(presentationTimeMicros), Jni.Int(0));
            }
            catch (Exception qEx)
            {
                ModLog.Error("QueueInputBuffer failed for video.", qEx);
                Jni.ClearException();
            }
            LogIfSlowSubmit("video", index, tStart, tAcquired, tCopied);

            // True means an input buffer was taken. It is returned even if the copy or the queue
            // call failed above.
            return true;
        }
        catch (Exception ex)
        {
            ModLog.Error("Failed to submit a video frame.", ex);
            Jni.ClearException();
            return false;
        }
        finally
        {
            // Released on every path once acquired, including the early rejects above.
            if (acquired) Jni.ReleaseLocal(ref inputBuffer);
        }
    }

    public bool SubmitAudio(byte[] pcm, int length, long presentationTimeMicros)
    {
        // Audio keeps no rejection counter, and an empty chunk is refused before any buffer is
        // taken.
        if (!IsRunning || !_audioEnabled || _audioCodec == nint.Zero || _audioInputClosed) return false;
        if (pcm == null || length <= 0) return false;

        nint inputBuffer = nint.Zero;
        bool acquired = false;
        long tStart = Stopwatch.GetTimestamp();
        long tAcquired = 0;
        long tCopied = 0;
        try
        {
            int index = Jni.CallInt(_audioCodec, _java.DequeueInputBuffer,
                Jni.Long(DequeueTimeoutMicros));
            if (index < 0)
            {
                double waited = MsSince(tStart);
                if (waited > SlowCallThresholdMs)
                    ModLog.Warn($"dequeueInputBuffer(audio) took {waited:0.0} ms and returned -1.");
                return false;
            }

            inputBuffer = Jni.CallObject(_audioCodec, _java.GetInputBuffer, Jni.Int(index));
            acquired = true;
            if (inputBuffer == nint.Zero) return false;

            int capacity = CapacityForIndex(_audioInputCapacity, index, inputBuffer);
            if (_knownAudioInputCapacity < 0) _knownAudioInputCapacity = capacity;
            // Audio longer than the buffer is cut silently. The excess bytes are lost.
            if (capacity > 0 && length > capacity) length = capacity;

            tAcquired = Stopwatch.GetTimestamp();
            int written = 0;
            try
            {
                written = WriteIntoCodecBuffer(pcm, length, inputBuffer,
                    isAudio: true, staging: ref _audioStaging);
            }
            catch (Exception copyEx)
            {
                ModLog.Error("WriteIntoCodecBuffer failed for audio.", copyEx);
                Jni.ClearException();
            }
            tCopied = Stopwatch.GetTimestamp();

            try
            {
                // offset 0, not `written`: the buffer already holds its data at the position
                // ByteBuffer.put() left it in. Passing a second offset reads past the limit.
                Jni.CallVoid(_audioCodec, _java.QueueInputBuffer,
                    Jni.Int(index), Jni.Int(0), Jni.Int(written), Jni.Long(presentationTimeMicros), Jni.Int(0));
            }
            catch (Exception qEx)
            {
                ModLog.Error("QueueInputBuffer failed for audio.", qEx);
                Jni.ClearException();
            }
            LogIfSlowSubmit("audio", index, tStart, tAcquired, tCopied);
            return true;
        }
        catch (Exception ex)
        {
            ModLog.Error("Failed to submit audio.", ex);
            Jni.ClearException();
            return false;
        }
        finally
        {
            // Released on every path once acquired, including the early rejects above.
            if (acquired) Jni.ReleaseLocal(ref inputBuffer);
        }
    }

    /// <summary>
    /// Copies <paramref name="source"/> into a MediaCodec input's direct ByteBuffer.
    /// Fast path: the bulk staging write. Fallback: a temporary Java byte array copied in with
    /// 4-arg <c>ByteBuffer.put(byte[], offset, length)</c>.
    /// </summary>
    private int WriteIntoCodecBuffer(byte[] source, int length, nint byteBuffer, bool isAudio,
        ref Il2CppStructArray<byte>? staging)
    {
        // Clamp first to the caller's buffer — it may have sized away from this buffer's
        // capacity — and then to the capacity itself. A stale oversized frame copied past
        // the buffer would otherwise corrupt a neighbouring allocation.
        int writable = Math.Min(length, source.Length);
        try
        {
            int capacity = Jni.CallInt(byteBuffer, _java.BufferCapacity);
            // A non-positive capacity writes nothing. The caller then queues the buffer with size
            // 0.
            if (capacity <= 0) { ModLog.Warn($"Codec buffer returned invalid capacity ({capacity}); skipping frame."); Jni.ClearException(); return 0; }
            if (writable > capacity) writable = capacity;
        }
        catch (Exception ex)
        {
            ModLog.Warn("Failed to read codec buffer capacity (stale buffer?): " + ModLog.Describe(ex));
            Jni.ClearException();
            return 0;
        }

        // Always reset the target's position BEFORE writing — regardless of the path.
        nint clearResult = nint.Zero;
        // clear() sets position 0 and limit to capacity, so this write starts at the front
        // regardless of earlier use. The returned reference is released straight away.
        try { clearResult = Jni.CallObject(byteBuffer, _java.BufferClear); }
        catch (Exception ex) { ModLog.Warn("Buffer.clear() failed (stale buffer?): " + ModLog.Describe(ex)); Jni.ClearException(); return 0; }
        finally { Jni.ReleaseLocal(ref clearResult); }

        // The bulk path, when it succeeds, bypasses the Java byte array entirely.
        if (TrySafeBulkWrite(source, writable, byteBuffer, isAudio)) return writable;

        // Fallback: single copy using 4-arg ByteBuffer.put(byte[], offset, length).
        // MediaCodec signals final EOS via queueInputBuffer flags, NOT a zero-size write.
        nint tempArray = Jni.NewByteArray(source, writable);
        if (tempArray == nint.Zero)
        {
            ModLog.Error("Failed to allocate Java byte array for encoder buffer (Java heap OOM?).");
            Jni.ClearException();
            return 0;
        }

        try
        {
            Jni.CheckException("ToByteArray");
            nint putResult = nint.Zero;
            try
            {
                putResult = Jni.CallObject(byteBuffer, _java.ByteBufferPut,
                    Jni.Object(tempArray), Jni.Int(0), Jni.Int(writable));
            }
            finally { Jni.ReleaseLocal(ref putResult); }
        }
        finally
        {
            Jni.ReleaseLocal(ref tempArray);
        }

        return writable;
    }

    private void DrainCodec(nint codec, bool isAudio, long timeoutMicros)
    {
        nint info = isAudio ? _audioBufferInfo : _videoBufferInfo;
        // Drains that wait on each pull get more iterations. Ordinary pulls (0 µs) only
        // consume what is already rendered and stay short.
        int maxIterations = timeoutMicros > 0 ? 32 : 4;

        for (int iterations = 0; iterations < maxIterations; iterations++)
        {
            int index;
            try
            {
                index = Jni.CallInt(codec, _java.DequeueOutputBuffer, Jni.Object(info), Jni.Long(timeoutMicros));
            }
            catch (Exception ex)
            {
                ModLog.Error($"dequeueOutputBuffer failed on the {(isAudio ? "audio" : "video")} encoder.", ex);
                // Marking the stream ended lets IsDrained stop waiting on a codec whose output can
                // no longer be read.
                if (isAudio) _audioEnded = true; else _videoEnded = true;
                break;
            }

            switch (index)
            {
                case MediaCodecBufferIndex.TRY_AGAIN_LATER:
                    return;

                case MediaCodecBufferIndex.OUTPUT_FORMAT_CHANGED:
                    HandleFormatChanged(codec, isAudio);
                    continue;

                default:
                    if (index >= 0)
                    {
                        HandleEncodedBuffer(codec, isAudio, index, info);
                        // HandleEncodedBuffer can mark the stream ended. Once that happens, the
                        // remaining iterations are skipped.
                        if (isAudio ? _audioEnded : _videoEnded) return;
                    }
                    // This break leaves only the switch. Other negative codes just use up one
                    // iteration of the loop.
                    break;
            }
        }
    }

    private void HandleFormatChanged(nint codec, bool isAudio)
    {
        nint format = nint.Zero;
        try
        {
            format = Jni.CallObject(codec, _java.GetOutputFormat);
            if (format == nint.Zero) return;

            int track;
            // addTrack must come before the muxer starts, which is why TryStartMuxer runs only
            // after it.
            track = Jni.CallInt(_muxer, _java.MuxerAddTrack, Jni.Object(format));

            if (isAudio) { _audioTrack = track; _audioFormatReady = true; }
            else { _videoTrack = track; _videoFormatReady = true; }
            PublishReplayFormat(format, isAudio);
            ModLog.Debug(() => $"{(isAudio ? "Audio" : "Video")} track added at index {track}.");

            TryStartMuxer();
        }
        catch (Exception ex)
        {
            ModLog.Error($"Adding the {(isAudio ? "audio" : "video")} track failed.", ex);
        }
        finally
        {
            Jni.ReleaseLocal(ref format);
        }
    }

    private void PublishReplayFormat(nint format, bool isAudio)
    {
        if (_replaySink == null || !_replaySink.IsAcceptingSamples || format == nint.Zero) return;
        try
        {
            byte[]? first = ReadFormatBuffer(format, "csd-0");
            byte[]? second = ReadFormatBuffer(format, "csd-1");
            ReplayTrackFormat? track;
            if (isAudio)
            {
                if (first == null || first.Length == 0)
                {
                    ModLog.Warn("Instant replay is waiting for AAC codec data.");
                    return;
                }
                // The sample rate and channel count are fixed at 48000 Hz and 2 channels here, not
                // read from the format. The encoder's audio setup has to match them.
                track = ReplayTrackFormat.CreateAac(AudioSampleRate, AudioChannelCount, first);
            }
            else
            {
                if (first == null || first.Length == 0)
                {
                    ModLog.Warn("Instant replay is waiting for H.264 codec data.");
                    return;
                }
                // H.264 needs SPS; PPS is added when the encoder provides it.
                track = second == null || second.Length == 0
                    ? ReplayTrackFormat.CreateAvc(Profile.Width, Profile.Height, first)
                    : ReplayTrackFormat.CreateAvc(Profile.Width, Profile.Height, first, second);
            }
            _replaySink.SetTrackFormat(track);
        }
        catch (Exception ex)
        {
            ModLog.Warn("Could not capture codec setup for instant replay: " + ModLog.Describe(ex));
            Jni.ClearException();
        }
    }

    private byte[]? ReadFormatBuffer(nint format, string keyName)
    {
        nint key = nint.Zero, buffer = nint.Zero, result = nint.Zero;
        try
        {
            key = Jni.NewString(keyName);
            if (!Jni.CallBool(format, _java.FormatContainsKey, Jni.Object(key))) return null;
            buffer = Jni.CallObject(format, _java.FormatGetByteBuffer, Jni.Object(key));
            if (buffer == nint.Zero) return null;
            // Rewinding first makes remaining() cover the whole codec-specific block. Blocks that
            // are empty or larger than 1,048,576 bytes yield null.
            nint positionResult = Jni.CallObject(buffer, _java.BufferPosition, Jni.Int(0));
            Jni.ReleaseLocal(ref positionResult);
            int remaining = Jni.CallInt(buffer, _java.BufferRemaining);
            if (remaining <= 0 || remaining > 1024 * 1024) return null;
            // The managed array only sizes the Java array that get() then fills.
            result = Jni.NewByteArray(new byte[remaining], remaining);
            if (result == nint.Zero) return null;
            nint getResult = Jni.CallObject(buffer, _java.ByteBufferGet, Jni.Object(result),
                Jni.Int(0), Jni.Int(remaining));
            Jni.ReleaseLocal(ref getResult);
            byte[] bytes = Jni.ReadByteArray(result, remaining);
            // MediaCodec retains ownership of this buffer; leave its cursor where its owner expects.
            positionResult = Jni.CallObject(buffer, _java.BufferPosition, Jni.Int(0));
            Jni.ReleaseLocal(ref positionResult);
            return bytes;
        }
        finally
        {
            Jni.ReleaseLocal(ref result); Jni.ReleaseLocal(ref buffer); Jni.ReleaseLocal(ref key);
        }
    }

    /// <summary>
    /// Called after every track is added. The muxer starts once video is ready, plus audio when
    /// audio is enabled. If start() throws, _muxerStarted stays false and the next format change
    /// retries.
    /// </summary>
    private void TryStartMuxer()
    {
        if (_muxerStarted || _muxer == nint.Zero) return;
        if (!_videoFormatReady) return;
        if (_audioEnabled && !_audioFormatReady) return;

        try
        {
            Jni.CallVoid(_muxer, _java.MuxerStart);
            _muxerStarted = true;
            ModLog.Debug("Muxer started.");
            // Held samples go in straight after start, before anything drained later, so they keep
            // their place ahead of newer samples.
            FlushPendingSamples();
        }
        catch (Exception ex)
        {
            ModLog.Error("Muxer failed to start.", ex);
        }
    }

    /// <summary>Holds a sample produced before the muxer is running by copying it into managed memory.</summary>
    private void BufferSample(bool isAudio, nint buffer, int offset, int size, long pts, int flags, ref nint javaArray)
    {
        // Bounded so a muxer that never starts cannot grow this list without limit.
        if (_pending.Count >= MaxPendingSamples)
        {
            ModLog.Warn("Dropping an encoded sample: the muxer has not started yet.");
            return;
        }
        javaArray = Jni.NewByteArray(new byte[size], size);
        if (javaArray == nint.Zero) return;
        nint moved = nint.Zero, read = nint.Zero;
        try
        {
            // Moving the position to the sample's offset makes the following get() copy from where
            // the encoded data starts in the codec buffer.
            moved = Jni.CallObject(buffer, _java.BufferPosition, Jni.Int(offset));
            read = Jni.CallObject(buffer, _java.ByteBufferGet,
                Jni.Object(javaArray), Jni.Int(0), Jni.Int(size));
        }
        finally { Jni.ReleaseLocal(ref moved); Jni.ReleaseLocal(ref read); }
        byte[] managed = Jni.ReadByteArray(javaArray, size);

        _pending.Add(new PendingSample
        {
            IsAudio = isAudio,
            Data = managed,
            Size = size,
            PresentationTimeMicros = pts,
            Flags = flags,
        });
    }

    private void FlushPendingSamples()
    {
        if (_pending.Count == 0) return;
        ModLog.Debug(() => $"Flushing {_pending.Count} buffered sample(s) into the muxer.");

        nint cls = _java.ByteBufferClass;
        nint allocMethod = _java.ByteBufferAllocateDirect;

        foreach (PendingSample sample in _pending)
        {
            nint tempBuffer = nint.Zero;
            try
            {
                tempBuffer = Jni.CallStaticObject(cls, allocMethod, Jni.Int(sample.Size));
                if (tempBuffer == nint.Zero) continue;

                WriteIntoCodecBuffer(sample.Data, sample.Size, tempBuffer, isAudio: true, staging: ref _audioStaging);

                // put() leaves the position after the data. Rewinding to 0 and setting the limit
                // to the sample size exposes exactly the held bytes to writeSampleData.
                nint positioned = Jni.CallObject(tempBuffer, _java.BufferPosition, Jni.Int(0));
                Jni.ReleaseLocal(ref positioned);
                nint limited = Jni.CallObject(tempBuffer, _java.BufferLimit, Jni.Int(sample.Size));
                Jni.ReleaseLocal(ref limited);

                nint info = sample.IsAudio ? _audioBufferInfo : _videoBufferInfo;
                Jni.SetIntField(info, _java.BufferInfoOffset, 0);
                Jni.SetIntField(info, _java.BufferInfoSize, sample.Size);
                Jni.SetIntField(info, _java.BufferInfoFlags, sample.Flags);

                WriteSample(sample.IsAudio, tempBuffer, info, sample.PresentationTimeMicros);
                // tempBuffer (direct) released in finally via Jni.ReleaseLocal
            }
            catch (Exception ex)
            {
                ModLog.Warn("A buffered sample could not be written: " + ModLog.Describe(ex));
            }
            finally
            {
                // Every path — including continue — releases the direct temp buffer.
                Jni.ReleaseLocal(ref tempBuffer);
            }
        }

        // Cleared after every attempt, including failed or skipped ones, so those samples are
        // dropped rather than retried.
        _pending.Clear();
    }

    private void QueueEndOfStream(nint codec, string label)
    {
        try
        {
            // Waits up to 200 ms for a buffer. The end-of-stream marker is an empty buffer
            // carrying the END_OF_STREAM flag.
            int index = Jni.CallInt(codec, _java.DequeueInputBuffer, Jni.Long(200_000));
            if (index < 0)
            {
                ModLog.Warn($"No input buffer available to close the {label} stream; " +
                            "finalising on the drain timeout instead.");
                // Without an input buffer no end marker reaches the codec, so the stream is marked
                // ended directly.
                if (label == "audio") _audioEnded = true; else _videoEnded = true;
                return;
            }
            Jni.CallVoid(codec, _java.QueueInputBuffer,
                Jni.Int(index), Jni.Int(0), Jni.Int(0), Jni.Long(0),
                Jni.Int(MediaCodecBufferFlag.END_OF_STREAM));
        }
        catch (Exception ex)
        {
            ModLog.Error($"Failed to close the {label} stream.", ex);
            if (label == "audio") _audioEnded = true; else _videoEnded = true;
        }
    }

    public bool FinaliseContainer(out string? error)
    {
        error = null;
        if (_muxer == nint.Zero) { error = "No muxer to finalise"; return false; }

        // MediaMuxer.stop() fails on a muxer that was never started, so that case is reported here
        // instead.
        if (!_muxerStarted)
        {
            error = "The muxer never started, so no playable file was produced";
            return false;
        }

        try
        {
            Jni.CallVoid(_muxer, _java.MuxerStop);
            // Set only after stop() succeeds. The muxer itself is released later, by Dispose.
            Finalised = true;
            ModLog.Info($"Clip finalised: {VideoSamplesWritten} video and {AudioSamplesWritten} audio samples.");
            return true;
        }
        catch (Exception ex)
        {
            error = ModLog.Describe(ex);
            ModLog.Error("Muxer stop failed; the clip may be unplayable.", ex);
            return false;
        }
    }

    private void SetFormatInt(nint format, string key, int value)
    {
        nint keyString = nint.Zero;
        try
        {
            keyString = Jni.NewString(key);
            Jni.CallVoid(format, _java.FormatSetInteger, Jni.Object(keyString), Jni.Int(value));
        }
        finally
        {
            Jni.ReleaseLocal(ref keyString);
        }
    }

    private bool TryGetFormatInt(nint format, string key, out int value)
    {
        value = 0;
        nint keyString = nint.Zero;
        try
        {
            keyString = Jni.NewString(key);
            if (!Jni.CallBool(format, _java.FormatContainsKey, Jni.Object(keyString))) return false;
            value = Jni.CallInt(format, _java.FormatGetInteger, Jni.Object(keyString));
            return true;
        }
        catch { return false; }
        finally
        {
            Jni.ReleaseLocal(ref keyString);
        }
    }

    /// <summary>
    /// Idempotent. Each codec is stopped before it is released, and the muxer after both codecs.
    /// _java is disposed last because the calls above use its method handles.
    /// </summary>
    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;

        SafeCall(_videoCodec, _java.CodecStop, "video codec stop");
        SafeCall(_videoCodec, _java.CodecRelease, "video codec release");
        SafeCall(_audioCodec, _java.CodecStop, "audio codec stop");
        SafeCall(_audioCodec, _java.CodecRelease, "audio codec release");
        SafeCall(_muxer, _java.MuxerRelease, "muxer release");

        Jni.ReleaseGlobal(ref _videoCodec);
        Jni.ReleaseGlobal(ref _audioCodec);
        Jni.ReleaseGlobal(ref _muxer);
        Jni.ReleaseGlobal(ref _videoBufferInfo);
        Jni.ReleaseGlobal(ref _audioBufferInfo);
        Jni.ReleaseGlobal(ref _videoBulkStagingBuffer);
        Jni.ReleaseGlobal(ref _audioBulkStagingBuffer);
        _videoBulkStagingCapacity = 0;
        _audioBulkStagingCapacity = 0;

        _pending.Clear();
        _videoStaging = null;
        _audioStaging = null;
        _java.Dispose();
    }

    /// <summary>
    /// The pending Java exception is cleared after each call, so one failed stop or release cannot
    /// disturb the next JNI call in teardown.
    /// </summary>
    private static void SafeCall(nint target, nint method, string what)
    {
        if (target == nint.Zero || method == nint.Zero) return;
        try
        {
            AndroidJNI.CallVoidMethod(target, method,
                Jni.Args());
            AndroidJNI.ExceptionClear();
        }
        catch (Exception ex)
        {
            ModLog.Debug(() => $"{what} failed during teardown: {ModLog.Describe(ex)}");
        }
    }

    #region Persistent input staging

    /// <summary>
    /// Reported by AudioInputCapacity until a real audio buffer capacity has been read.
    /// </summary>
    private const int AudioInputBufferBytes = 32 * 1024;
    /// <summary>
    /// Size of the Java audio staging array, which is only used when audio has no bulk staging.
    /// </summary>
    private const int AudioAccessUnitBytes = 4096;
    /// <summary>
    /// Indexes at or above 64 are not cached and have their capacity read on every use.
    /// </summary>
    private const int MaxTrackedInputBuffers = 64;
    /// <summary>
    /// Threshold for both the slow dequeue warnings and the per-phase submit log.
    /// </summary>
    private const double SlowCallThresholdMs = 3.0;

    // Persistent Java-array staging buffers used when bulk staging is unavailable.
    private Il2CppStructArray<byte>? _videoStaging;
    private Il2CppStructArray<byte>? _audioStaging;

    // Long-lived bulk staging buffers, one per stream.
    private nint _videoBulkStagingBuffer;
    private int _videoBulkStagingCapacity;
    private nint _audioBulkStagingBuffer;
    private int _audioBulkStagingCapacity;

    /// <summary>
    /// Input-buffer capacities are per <b>index</b>, not per process: after a flush the
    /// codec exposes a different buffer set whose sizes may differ from the ones measured at
    /// startup. -1 means not yet read.
    /// </summary>
    private readonly int[] _videoInputCapacity = NewCapacityTable();
    private readonly int[] _audioInputCapacity = NewCapacityTable();

    private static int[] NewCapacityTable()
    {
        var table = new int[MaxTrackedInputBuffers];
        for (int i = 0; i < table.Length; i++) table[i] = -1;
        return table;
    }

    /// <summary>
    /// Only positive capacities are cached, so a failed read (-1) or a zero is read again next
    /// time.
    /// </summary>
    private int CapacityForIndex(int[] table, int index, nint byteBuffer)
    {
        if (index < 0 || index >= table.Length) return ReadCapacity(byteBuffer);
        if (table[index] > 0) return table[index];
        int capacity = ReadCapacity(byteBuffer);
        if (capacity > 0) table[index] = capacity;
        return capacity;
    }

    private int _videoSubmitBytes;
    private bool _capacityTrimIsPaddingOnly;

    // Whether bulk staging was prepared for each stream.
    private bool _videoSafeBulkReady;
    private bool _audioSafeBulkReady;

    private readonly DirectByteBufferAccess _direct = new DirectByteBufferAccess();
    private bool _loggedCapacityMismatch;
    #endregion

    #region Diagnostics

    /// <summary>
    /// Records how a slow submit spent its time, split into acquire, copy and queue phases,
    /// so the call that dominates is visible rather than only the combined total.
    /// </summary>
    private static void LogIfSlowSubmit(string kind, int index, long tStart, long tAcquired, long tCopied)
    {
        long tEnd = Stopwatch.GetTimestamp();
        double acquireMs = MsBetween(tStart, tAcquired);
        double copyMs = MsBetween(tAcquired, tCopied);
        double queueMs = MsBetween(tCopied, tEnd);
        // Each phase is compared on its own. Example: 2 + 2 + 2 ms gives 6 ms in total, but no
        // single phase reaches 3 ms, so nothing is logged.
        if (acquireMs < SlowCallThresholdMs && copyMs < SlowCallThresholdMs && queueMs < SlowCallThresholdMs)
            return;

        ModLog.Warn($"Slow {kind} submit (buffer {index}): acquire {acquireMs:0.0} ms, " +
                    $"copy+put {copyMs:0.0} ms, queueInputBuffer {queueMs:0.0} ms");
    }

    private static double MsBetween(long fromTicks, long toTicks) =>
        (toTicks - fromTicks) * 1000.0 / Stopwatch.Frequency;

    private static double MsSince(long fromTicks) => MsBetween(fromTicks, Stopwatch.GetTimestamp());

    private int ReadCapacity(nint byteBuffer)
    {
        // -1 stands for an unreadable capacity. Callers treat any value of 0 or less as unknown.
        try { return Jni.CallInt(byteBuffer, _java.BufferCapacity); }
        catch { return -1; }
    }

    /// <summary>String naming the input path actually in use.</summary>
    public string InputPathDescription
    {
        get
        {
            if (!_videoSafeBulkReady) return "java-array";
            if (_audioEnabled && !_audioSafeBulkReady) return "safe-bulk-video/java-array-audio";
            return "safe-bulk";
        }
    }

    public int AudioInputCapacity =>
        _knownAudioInputCapacity > 0 ? _knownAudioInputCapacity : AudioInputBufferBytes;
    #endregion

    /// <summary>True once both sides have delivered EOS and output has been drained.</summary>
    public bool IsDrained => _videoEnded && (!_audioEnabled || _audioEnded);

    private struct PendingSample
    {
        public bool IsAudio;
        public byte[] Data;
        public int Size;
        public long PresentationTimeMicros;
        public int Flags;
    }
}
