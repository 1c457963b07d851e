/*
 * Runs one clip from preparation to a published file. Prepare builds the encoder, pools and queues
 * and starts the converter and encoder threads. Each game frame, ShouldCaptureThisFrame,
 * CaptureFrame and Pump feed video readbacks and audio blocks into the queues. Stopping goes
 * through BeginStop, then polling PumpUntilDrained, then Finalise. Abandon and Dispose release
 * everything through Cleanup. Each video buffer passes from the RGBA pool through the capture
 * queue to the converter, then as YUV through the encode queue to the encoder thread, and each
 * stage returns the buffer it used to its pool. The volatile flags, the worker failure string and
 * the queues carry state between the threads.
 */
using System;
using System.IO;
using System.Text;
using System.Threading;
using BonelabCinematicCamera.Audio;
using BonelabCinematicCamera.Core;
using BonelabCinematicCamera.Quest;
using BonelabCinematicCamera.Recording.Recovery;
using UnityEngine;

namespace BonelabCinematicCamera.Recording
{
    /// <summary>One clip from 'Start Recording' to 'Saved': the record pipeline.
    ///
    /// Bounded queues between the threads:
    ///   - the game thread reads the camera target back into a pooled RGBA buffer and queues it,
    ///     dropping (never blocking) when the converter is behind;
    ///   - the CONVERTER thread converts RGBA to YUV and applies the baked look;
    ///   - the ENCODER thread (JNI attached once) feeds the encoder and drains the muxer;
    ///   - a low-priority thread writes the recovery manifest.
    /// Video buffers come from the reserve and only go back to it once their threads have
    /// stopped. Audio is fed in 1024-sample blocks at 48 kHz, timestamped by the running
    /// sample count. Every few seconds a recovery manifest persists the progress so an
    /// interrupted clip can be recovered on the next launch.</summary>
    public sealed class ClipRecordingSession : IDisposable
    {
        /// <summary>
        /// A full video queue makes TryEnqueue fail and the frame is dropped. The audio queue's 48
        /// blocks of 1024 samples hold 49,152 samples, about 1.02 s at 48 kHz.
        /// </summary>
        private const int CaptureQueueDepth = 2;
        private const int EncodeQueueDepth = 2;
        private const int AudioQueueDepth = 48;
        /// <summary>
        /// Caps the audio blocks queued per Pump call outside a flush. At 60 calls a second, two
        /// blocks a call can move 122,880 samples a second, well above the 48,000 produced.
        /// </summary>
        private const int MaxAudioBlocksPerTick = 2;
        /// <summary>
        /// Passed as the band count to both the parallel colour conversion and the baked look.
        /// </summary>
        private const int ConversionBands = 3;
        /// <summary>
        /// Number of buffers each reserve-backed pool takes in Prepare.
        /// </summary>
        public const int RgbaBuffersPerTake = 3;
        public const int YuvBuffersPerTake = 3;

        private readonly ModSettings _settings;
        private readonly AndroidStorage _storage;
        private readonly AudioCaptureService _audio;
        private readonly RecordingClock _clock = new RecordingClock();
        private readonly StageProfiler _profiler = new StageProfiler("Recording cost per game frame");
        // The worker's own clock: its stages and iterations are measured on the encoder thread.
        private readonly StageProfiler _workerProfiler = new StageProfiler("Encoder worker cost per iteration");
        /// <summary>
        /// The RGBA and YUV pools come from the reserve. The PCM pool is a separate pool of
        /// AudioQueueDepth + 1 blocks.
        /// </summary>
        private FrameBufferPool _rgbaPool;
        private FrameBufferPool _yuvPool;
        private FrameBufferPool _pcmPool;
        private BoundedFrameQueue _captureQueue;
        private BoundedFrameQueue _encodeQueue;
        private BoundedFrameQueue _audioQueue;
        private FrameCapturePump _pump;
        private AndroidClipRecorder _recorder;
        private Thread _converterThread;
        /// <summary>
        /// Volatile so a loop on another thread sees the flag cleared on the game thread without a
        /// lock.
        /// </summary>
        private volatile bool _converterRunning;
        private Thread _encoderThread;
        private volatile bool _encoderRunning;
        /// <summary>
        /// Set by the encoder thread and read on the main thread by PumpUntilDrained. The memory
        /// watchdog can also set the failure string.
        /// </summary>
        private volatile bool _workerFinished;
        private volatile string _workerFailure;
        /// <summary>
        /// -1 means no frame captured yet. CaptureFrame uses this to notify audio of the clip start
        /// and to keep timestamps strictly rising.
        /// </summary>
        private long _lastFrameTimestampMicros = -1;
        private bool _loggedAudioQueueFull;
        // A block the encoder could not accept on its last offer. Held for the next offer rather
        // than returned to the pool (which would merely requeue it at the back of the audio
        // queue and cost the block its place) - the same pattern as _heldVideo.
        private PendingFrame? _heldAudio;
        // Lightweight worker counters, reported with its StageProfiler
        private long _workerIterations;
        private long _workerAccepted;
        private long _workerRejected;
        /// <summary>
        /// A YUV frame the encoder refused. It is retried before anything new leaves the encode
        /// queue, so frames reach the encoder in timestamp order.
        /// </summary>
        private PendingFrame? _heldVideo;
        private RecoveryManifest _manifest;
        private string _manifestPath;
        /// <summary>
        /// Game seconds since the last periodic manifest write, and game time not yet spent on a
        /// capture slot.
        /// </summary>
        private float _manifestTimer;
        private float _frameAccumulator;
        private bool _disposed;

        private float _memoryWatchdogTimer;
        /// <summary>
        /// Seconds between watchdog log lines and encoder-stall checks.
        /// </summary>
        private const float MemoryWatchdogInterval = 3f;
        private const long JavaHeapDangerBytes = 180L * 1024 * 1024;  // 180 MiB
        private const long NativeHeapDangerBytes = 250L * 1024 * 1024; // 250 MiB

        // Dead encoder detection: if the encoder keeps rejecting frames, it is stalled and
        // recording must be aborted.
        private int _consecutiveEncoderRejects;
        /// <summary>
        /// Size of one YUV frame in the encoder's stride and slice-height layout. Set in Prepare
        /// and passed with every video submission.
        /// </summary>
        private int _frameBytes;
        /// <summary>
        /// The streak is counted per refused submission, retries of a held frame included. It is
        /// checked against this limit only at three-second watchdog ticks.
        /// </summary>
        private const int MaxConsecutiveRejects = 120; // ~4s at 30fps

        // The manifest is advisory - the clip on disk is the truth - so its periodic write must
        // never stall the thread it runs on.
        private Thread _manifestWriterThread;
        private volatile bool _manifestWriterRunning;
        /// <summary>
        /// Pending path and JSON pairs for the writer thread. The queue is also the lock and
        /// monitor for _manifestWriteInFlight and for every wake-up between writer and drainer.
        /// </summary>
        private readonly System.Collections.Generic.Queue<System.Collections.Generic.KeyValuePair<string, string>>
            _manifestQueue = new System.Collections.Generic.Queue<System.Collections.Generic.KeyValuePair<string, string>>();
        /// <summary>
        /// True while the writer is writing an item outside the lock. DrainManifestQueue waits on
        /// this as well as on the queue count.
        /// </summary>
        private bool _manifestWriteInFlight;

        /// <summary>
        /// Only stores dependencies; nothing is allocated until Prepare.
        /// </summary>
        public ClipRecordingSession(ModSettings settings, AndroidStorage storage, AudioCaptureService audio)
        {
            _settings = settings;
            _storage = storage;
            _audio = audio;
        }

        public VideoProfile Profile { get; private set; }
        public RecordingClock Clock { get { return _clock; } }
        public string NameTag { get; set; }
        public string DisplayName { get; private set; }
        public string WorkingPath { get; private set; }
        public string FinalPath { get; private set; }
        public bool AudioEnabled { get; private set; }
        public string FailureReason { get; private set; }
        /// <summary>Where the last access unit came from, as the encoder describes it; "none"
        /// without an encoder.</summary>
        public string InputPathDescription { get { return _recorder?.InputPathDescription ?? "none"; } }
        /// <summary>A failure raised on the encoder thread, surfaced to the main thread.</summary>
        public string WorkerFailure { get { return _workerFailure; } }

        public float Pressure
        {
            get
            {
                // Highest fill pressure of the three queues, counting 0 for any queue not yet
                // created.
                return Mathf.Max(_captureQueue == null ? 0f : _captureQueue.Pressure,
                    Mathf.Max(_encodeQueue == null ? 0f : _encodeQueue.Pressure,
                        _audioQueue == null ? 0f : _audioQueue.Pressure));
            }
        }
        /// <summary>Game frames that left no new video frame, across every pipeline stage.</summary>
        public long DroppedFrames
        {
            get
            {
                // Each stage keeps its own count, so the total sums the pump's drops, both video
                // queues' drops and the recorder's rejected frames. Audio queue drops are not
                // included.
                long dropped = _pump == null ? 0 : _pump.DroppedFrames;
                return dropped + (_captureQueue == null ? 0 : _captureQueue.DroppedCount)
                    + (_encodeQueue == null ? 0 : _encodeQueue.DroppedCount)
                    + (_recorder == null ? 0 : _recorder.RejectedFrames);
            }
        }
        public long EncodedFrames { get { return _recorder == null ? 0 : _recorder.VideoSamplesWritten; } }

        /// <summary>
        /// The frame rate is clamped to at least 1 so a zero rate cannot divide by zero. 30 fps
        /// gives about 0.0333 s.
        /// </summary>
        private float FrameInterval { get { return 1f / Mathf.Max(1, Profile.FrameRate); } }

        /// <summary>Builds every resource the clip needs and starts the worker. Returns false,
        /// with an error, if anything could not be created.</summary>
        public bool Prepare(VideoProfile profile, out string error)
        {
            // The profile is stored first because paths, manifest and conversion all read it.
            error = null; Profile = profile;
            try
            {
                DateTime now = _clock.CreatedLocal;
                string displayName;
                // The output path is built from the clock's creation time and NameTag. It also
                // yields the display name that names the working file and the manifest.
                FinalPath = _storage.BuildOutputPath(now, NameTag, out displayName);
                DisplayName = displayName;
                WorkingPath = _storage.BuildWorkingPath(displayName);
                _manifestPath = _storage.BuildManifestPath(displayName);
                // This one flag decides whether the encoder gets an audio track and whether the
                // audio queue and PCM pool exist.
                AudioEnabled = _settings.HasAnyAudio && _audio.HasAnySource;

                Breadcrumbs.Mark("session " + DisplayName + ": initialising encoder");
                _recorder = new AndroidClipRecorder();
                // On failure, Initialise has already set error, and Cleanup releases what was
                // built so far.
                if (!_recorder.Initialise(profile, AudioEnabled, WorkingPath, out error))
                    { Cleanup(); return false; }
                Breadcrumbs.Mark("session " + DisplayName + ": encoder up, allocating frame buffers");

                // Stride and slice height are known only once the encoder is initialised, so the
                // YUV buffers can only be sized after it.
                _frameBytes = ColorConverter.RequiredStridedBytes(_recorder.Stride, _recorder.SliceHeight);
                // Records this take's real YUV size with the reserve.
                FrameBufferReserve.RememberYuvBytes(profile.Width, profile.Height, _frameBytes);
                int rgbaBytes = ColorConverter.RequiredRgbaBytes(profile.Width, profile.Height);
                _rgbaPool = FrameBufferPool.FromReserve(rgbaBytes,
                    RgbaBuffersPerTake);
                _yuvPool = FrameBufferPool.FromReserve(_frameBytes,
                    YuvBuffersPerTake);
                _captureQueue = new BoundedFrameQueue(CaptureQueueDepth);
                _encodeQueue = new BoundedFrameQueue(EncodeQueueDepth);
                if (AudioEnabled)
                {
                    _audioQueue = new BoundedFrameQueue(AudioQueueDepth);
                    // One block more than the queue depth, leaving a spare buffer to rent when the
                    // queue is full.
                    _pcmPool = new FrameBufferPool(AudioCaptureService.AccessUnitBytes,
                        AudioQueueDepth + 1);
                }
                _pump = new FrameCapturePump(_rgbaPool, _captureQueue);
                Breadcrumbs.Mark("session " + DisplayName + ": buffers ready, writing manifest");
                // Preparing is not the Recording state, so this manifest is written synchronously
                // before any thread starts.
                WriteManifest(RecordingState.Preparing);
                Breadcrumbs.Mark("session " + DisplayName + ": starting converter thread");
                StartConverterThread();
                Breadcrumbs.Mark("session " + DisplayName + ": starting encoder thread");
                StartEncoderThread();
                Breadcrumbs.Mark("session " + DisplayName + ": prepared");
                ModLog.Info("Clip prepared: " + DisplayName + " (" + profile + "), "
                    + "buffers " + StoragePolicy.FormatBytes(_rgbaPool.TotalBytes + _yuvPool.TotalBytes));
                return true;
            }
            catch (Exception exception)
            {
                // Any setup exception becomes the error text. Cleanup's null-conditional calls
                // cope with pools or queues never created.
                error = ModLog.Describe(exception);
                ModLog.Error("Clip preparation failed.", exception);
                Cleanup();
                return false;
            }
        }

        private void StartConverterThread()
        {
            int minWorker, minIo;
            ThreadPool.GetMinThreads(out minWorker, out minIo);
            // Raises the pool's minimum worker count to at least four, keeping any higher existing
            // minimum and the I/O minimum.
            ThreadPool.SetMinThreads(Math.Max(minWorker, 4), minIo);
            _converterRunning = true;
            _converterThread = new Thread(ConverterLoop)
            {
                Name = "CinematicCameraConverter", IsBackground = true,
                Priority = ThreadPriority.BelowNormal
            };
            _converterThread.Start();
        }

        private void ConverterLoop()
        {
            try
            {
                // A 50 ms dequeue timeout ends the loop only when the capture queue reports
                // drained. Otherwise the loop rechecks the running flag and waits again.
                while (_converterRunning)
                {
                    PendingFrame frame;
                    if (!_captureQueue.TryDequeue(out frame, 50))
                    {
                        if (_captureQueue.IsDrained) break;
                        continue;
                    }
                    byte[] yuv = _yuvPool.TryRent();
                    // With no free YUV buffer the frame is dropped at once: its RGBA buffer goes
                    // back and the loop continues rather than waiting.
                    if (yuv == null)
                    {
                        _rgbaPool.Return(frame.Pixels);
                        continue;
                    }
                    try
                    {
                        // Restores BelowNormal if the thread's priority was changed while it ran.
                        if (Thread.CurrentThread.Priority != ThreadPriority.BelowNormal)
                            Thread.CurrentThread.Priority = ThreadPriority.BelowNormal;
                        ColorConverter.ConvertRgbaToYuv420Parallel(frame.Pixels, yuv, Profile.Width,
                            Profile.Height, _recorder.Layout, true, ConversionBands, _recorder.Stride,
                            _recorder.SliceHeight);
                        // The baked look grades the YUV, between conversion and the encoder.
                        BakedLookProcessor.Apply(yuv, Profile.Width, Profile.Height,
                            _recorder.Stride, _recorder.SliceHeight, _recorder.Layout,
                            _settings.BakedVisualLook, _settings.BakedLookIntensity,
                            frame.TimestampMicros, ConversionBands);
                        PendingFrame converted = new PendingFrame
                        {
                            Pixels = yuv, TimestampMicros = frame.TimestampMicros,
                            Width = Profile.Width, Height = Profile.Height
                        };
                        // A full encode queue drops the converted frame and returns its YUV
                        // buffer. The RGBA buffer goes back in the finally in every case,
                        // conversion errors included.
                        if (!_encodeQueue.TryEnqueue(converted)) _yuvPool.Return(yuv);
                    }
                    catch (Exception exception)
                    {
                        ModLog.Error("Colour conversion failed.", exception);
                        _yuvPool.Return(yuv);
                    }
                    finally { _rgbaPool.Return(frame.Pixels); }
                }
            }
            catch (Exception exception) { ModLog.Error("The converter thread stopped unexpectedly.", exception); }
        }

        private void StartEncoderThread()
        {
            // Flags are reset before the thread starts, so PumpUntilDrained cannot see a previous
            // run's completion or failure.
            _workerFinished = false;
            _workerFailure = null;
            _encoderRunning = true;
            _encoderThread = new Thread(EncoderLoop)
            {
                Name = "CinematicCameraEncoder", IsBackground = true,
                Priority = ThreadPriority.Normal
            };
            _encoderThread.Start();
        }

        /// <summary>One loop for the whole clip - so MediaCodec, MediaMuxer and the sample
        /// queue are only ever touched from this one JNI-attached thread.</summary>
        private void EncoderLoop()
        {
            try
            {
                Breadcrumbs.Mark("session " + DisplayName + ": encoder worker attaching to Java");
                // A failed attach ends the worker before the loop. The failure and finished flags
                // are set, and no detach is attempted because nothing was attached.
                RawJni.AttachCurrentThread();
                Breadcrumbs.Mark("session " + DisplayName + ": encoder worker attached");
                ModLog.Info("Encoder worker attached through ART's raw JNI interface.");
            }
            catch (Exception exception)
            {
                _workerFailure = "The recorder could not attach safely to Android: "
                    + ModLog.Describe(exception);
                _workerFinished = true;
                ModLog.Error(_workerFailure, exception);
                return;
            }
            long iteration = 0;
            try
            {
                // Each pass submits at most one video frame (waiting up to 20 ms for one), offers
                // all queued audio, then drains encoder output without blocking.
                while (_encoderRunning)
                {
                    bool submitted;
                    using (_workerProfiler.Measure(StageProfiler.Stage.SubmitFrames))
                        submitted = SubmitNextVideoFrame();
                    using (_workerProfiler.Measure(StageProfiler.Stage.SubmitAudio))
                        PumpAudioBlocks(false);
                    using (_workerProfiler.Measure(StageProfiler.Stage.DrainEncoder))
                        _recorder.DrainOutputs(false);
                    bool audioDone = _audioQueue == null || _audioQueue.IsDrained;
                    // The loop ends by itself only when nothing was submitted and both queues
                    // report drained, which happens after BeginStop completes them. A frame still
                    // held at that point is retried in FlushEncoderInput.
                    if (!submitted && _encodeQueue.IsDrained && audioDone) break;
                    _workerIterations++;
                    // A pending Java exception is cleared every 512 iterations.
                    iteration++;
                    // iteration & 511 is zero on passes 512, 1024 and so on.
                    if ((iteration & 511) == 0) Jni.ClearException();
                    // Tick returns a report only at the end of its window. The counters are reset
                    // after each report, so every report covers one window.
                    string workerReport = _workerProfiler.Tick((int) EncodedFrames, DroppedFrames, Pressure);
                    if (workerReport != null)
                    {
                        ModLog.Info(workerReport + " | iters " + _workerIterations
                            + ", accepted " + _workerAccepted + ", rejected " + _workerRejected
                            + ", held " + _heldVideo.HasValue);
                        _workerIterations = 0; _workerAccepted = 0; _workerRejected = 0;
                    }
                }
                // End of input is sent only when the loop ended by draining. If Cleanup cleared
                // the running flag, the codec gets no end-of-stream.
                if (_encoderRunning) FlushEncoderInput();
            }
            catch (Exception exception)
            {
                _workerFailure = ModLog.Describe(exception);
                ModLog.Error("The encoder thread failed; the clip cannot be completed.", exception);
            }
            finally
            {
                // Set even after an exception, so PumpUntilDrained stops waiting. Detach failures
                // are only logged at debug level.
                _workerFinished = true;
                try { RawJni.DetachCurrentThread(); }
                catch (Exception exception) { ModLog.Debug(() => "Detaching the raw JNI encoder thread failed: " + ModLog.Describe(exception)); }
            }
        }

        private bool SubmitNextVideoFrame()
        {
            // While a held frame is refused nothing new is dequeued, so timestamps stay in order.
            // Returns true only when a frame was accepted.
            if (_heldVideo.HasValue)
            {
                PendingFrame held = _heldVideo.Value;
                if (!_recorder.SubmitVideoFrame(held.Pixels, _frameBytes, held.TimestampMicros))
                {
                    _workerRejected++; ReportEncoderRejected();
                    return false;
                }
                _yuvPool.Return(held.Pixels); _heldVideo = null;
                _workerAccepted++; ReportEncoderAccepted();
                return true;
            }
            PendingFrame frame;
            if (!_encodeQueue.TryDequeue(out frame, 20)) return false;
            if (!_recorder.SubmitVideoFrame(frame.Pixels, _frameBytes, frame.TimestampMicros))
            {
                // The refused frame keeps its YUV buffer out of the pool until it is accepted,
                // flushed or abandoned.
                _workerRejected++; _heldVideo = frame; ReportEncoderRejected();
                return false;
            }
            _yuvPool.Return(frame.Pixels);
            _workerAccepted++; ReportEncoderAccepted();
            return true;
        }

        /// <summary>Moves queued audio blocks into MediaCodec in order.</summary>
        private void PumpAudioBlocks(bool flush)
        {
            if (!AudioEnabled || _audioQueue == null) return;
            do
            {
                // A previously refused block is offered first. If it is refused again, the pass
                // ends and queue order is kept.
                if (_heldAudio.HasValue)
                {
                    if (!SubmitAudioUnit(_heldAudio.Value)) return;
                    _heldAudio = null;
                }
                PendingFrame unit;
                // A zero timeout means an empty queue ends the pass without waiting.
                if (!_audioQueue.TryDequeue(out unit, 0)) return;
                if (!SubmitAudioUnit(unit)) { _heldAudio = unit; return; }
            } while (true);
        }

        private bool SubmitAudioUnit(PendingFrame unit)
        {
            // For audio units, Width carries the filled byte count, clamped to the buffer length.
            // A zero or negative Width falls back to the whole buffer. Width 3000 in a 4096-byte
            // buffer submits 3000 bytes.
            int payloadBytes = unit.Width > 0 ? Math.Min(unit.Width, unit.Pixels.Length)
                : unit.Pixels.Length;
            if (!_recorder.SubmitAudio(unit.Pixels, payloadBytes, unit.TimestampMicros))
                return false;
            // The buffer returns to the pool only after the codec accepted it; on refusal the
            // caller keeps it.
            _pcmPool.Return(unit.Pixels);
            return true;
        }

        private void FlushEncoderInput()
        {
            // The held frame gets up to one second of retries, 1 ms apart. If still refused, it is
            // dropped and counted on the clock.
            if (_heldVideo.HasValue)
            {
                DateTime deadline = DateTime.UtcNow.AddSeconds(1);
                while (_heldVideo.HasValue && DateTime.UtcNow < deadline)
                {
                    PendingFrame held = _heldVideo.Value;
                    if (_recorder.SubmitVideoFrame(held.Pixels, _frameBytes, held.TimestampMicros))
                    {
                        _yuvPool.Return(held.Pixels); _heldVideo = null;
                        break;
                    }
                    Thread.Sleep(1);
                }
                if (_heldVideo.HasValue)
                {
                    _yuvPool.Return(_heldVideo.Value.Pixels);
                    _heldVideo = null;
                    _clock.ReportDroppedFrame();
                }
            }
            // Audio gets its own one-second window to empty the held block and the queue. This
            // happens before end of input is signalled, so no input follows end-of-stream.
            DateTime audioDeadline = DateTime.UtcNow.AddSeconds(1);
            PumpAudioBlocks(true);
            while ((_heldAudio.HasValue || !(_audioQueue == null || _audioQueue.IsDrained))
                && DateTime.UtcNow < audioDeadline)
            {
                Thread.Sleep(1);
                PumpAudioBlocks(true);
            }
            if (_heldAudio.HasValue)
            {
                _pcmPool.Return(_heldAudio.Value.Pixels); _heldAudio = null;
                ModLog.Warn("The last audio block could not be submitted before the stream closed.");
            }
            _recorder.SignalEndOfInput();
            // Output is drained for up to four seconds, sleeping 5 ms between tries. A codec that
            // is still not drained is only logged, and finishing continues.
            DateTime deadlineDrain = DateTime.UtcNow.AddSeconds(4);
            while (!_recorder.IsDrained && DateTime.UtcNow < deadlineDrain)
            {
                _recorder.DrainOutputs(true);
                if (!_recorder.IsDrained) Thread.Sleep(5);
            }
            if (!_recorder.IsDrained)
            {
                ModLog.Warn("The encoder did not drain in time; the clip ends with what was written.");
            }
        }

        /// <summary>Frame cadence: only frames that fall on the encode clock are requested, so
        /// the game is never paying for a capture we will discard.</summary>
        public bool ShouldCaptureThisFrame(float deltaTime)
        {
            // Spends one frame interval per capture. At 30 fps with 0.012 s deltas, the third call
            // reaches 0.036 s, captures, and keeps 0.0027 s. After a 0.5 s hitch the remainder is
            // 0.4667 s, above two intervals, so it is reset and the hitch yields one capture, not
            // a burst.
            _frameAccumulator += deltaTime;
            if (_frameAccumulator < FrameInterval) return false;
            _frameAccumulator -= FrameInterval;
            if (_frameAccumulator > FrameInterval * 2f) _frameAccumulator = 0f;
            return true;
        }

        /// <summary>Reads the camera's target back and queues it at the frame's time.
        /// Returns false when the frame was dropped.</summary>
        public bool CaptureFrame(RenderTexture source)
        {
            if (_pump == null || source == null) return false;
            if (_lastFrameTimestampMicros < 0)
            {
                // The first capture of the clip tells the audio service the clip has started.
                _audio.NotifyClipStart();
            }
            long timestamp = _clock.NextVideoTimestampMicros(Profile.FrameRate);
            // A clock value not above the last is bumped one microsecond past it: last 33333 and
            // next 33333 gives 33334.
            if (timestamp <= _lastFrameTimestampMicros) timestamp = _lastFrameTimestampMicros + 1;
            _lastFrameTimestampMicros = timestamp;
            bool accepted;
            using (_profiler.Measure(StageProfiler.Stage.CaptureRequest))
                accepted = _pump.Capture(source, timestamp);
            // Drops refused by the pump are counted on the clock.
            if (!accepted) _clock.ReportDroppedFrame();
            return accepted;
        }

        public void Pump(float deltaTime, bool flushing)
        {
            // Game-thread tick. It does nothing after dispose or before an encoder exists, and
            // while flushing it skips manifest, watchdog and profiler after queuing audio.
            if (_disposed || _recorder == null) return;
            using (_profiler.Measure(StageProfiler.Stage.CollectReadback)) _pump.Poll();
            using (_profiler.Measure(StageProfiler.Stage.Microphone))
            {
                if (AudioEnabled)
                {
                    _audio.PumpMicrophone();
                    _audio.PumpGameAudio();
                }
            }
            using (_profiler.Measure(StageProfiler.Stage.SubmitAudio)) EnqueueAudioBlocks(flushing);
            if (flushing) return;
            UpdateManifest(deltaTime);
            RunMemoryWatchdog(deltaTime);
            _profiler.TickAndLog((int) EncodedFrames, DroppedFrames, Pressure);
        }

        private void RunMemoryWatchdog(float deltaTime)
        {
            _memoryWatchdogTimer += deltaTime;
            if (_memoryWatchdogTimer < MemoryWatchdogInterval) return;
            _memoryWatchdogTimer = 0f;

            GC.GetTotalMemory(false);
            string info = AndroidMemory.Describe();
            ModLog.Info("[WATCHDOG] " + info + " | encoded " + EncodedFrames + " dropped " + DroppedFrames
                + " pressure " + (Pressure * 100f).ToString("0") + "%");

            // Dead encoder check: frames keep being rejected, so the encoder has most likely
            // stalled; continuing would reject every future frame and the final drain would
            // never happen.
            if (_consecutiveEncoderRejects > MaxConsecutiveRejects)
            {
                ModLog.Error("[WATCHDOG] Encoder rejected " + _consecutiveEncoderRejects + " consecutive frames; "
                    + "stopping recording to prevent crash.");
                // PumpUntilDrained then reports true. The encoder thread itself keeps running
                // until Cleanup clears its flag.
                _workerFailure = "Encoder stalled after " + _consecutiveEncoderRejects + " rejections "
                    + "(possible OOM or codec failure)";
                return;
            }
        }

        /// <summary>
        /// Called from the encoder thread after each submission and read by the watchdog on the
        /// game thread. Any accepted frame ends the streak.
        /// </summary>
        internal void ReportEncoderAccepted() { _consecutiveEncoderRejects = 0; }
        internal void ReportEncoderRejected() { _consecutiveEncoderRejects++; }

        private void EnqueueAudioBlocks(bool flush)
        {
            if (!AudioEnabled || _audioQueue == null) return;
            int limit = flush ? int.MaxValue : MaxAudioBlocksPerTick;
            // Blocks are released only as real time allows. At 0.5 s (24000 samples) with 23040
            // written, 23040 + 1024 = 24064 exceeds 24000, so nothing is queued yet.
            long elapsedSamples = (long) (_clock.Elapsed.TotalSeconds * 48000.0);
            for (int block = 0; block < limit; block++)
            {
                if (_audio.SamplesWrittenPerChannel + 1024 > elapsedSamples) return;
                byte[] pcm = _pcmPool.TryRent();
                // No free PCM buffer, or no samples filled, ends this call. An unfilled buffer
                // goes back to the pool.
                if (pcm == null) return;
                int filled = _audio.FillPcmBlock(pcm, 1024);
                if (filled <= 0) { _pcmPool.Return(pcm); return; }
                // The block's PTS follows the running sample count: SamplesWrittenPerChannel
                // already includes this block, so its starting sample is that less 1024, and
                // consecutive blocks are exactly 1024 samples apart.
                long ptsMicros = RecordingClock.AudioTimestampMicros(
                    _audio.SamplesWrittenPerChannel - 1024, 48000);
                // Width carries the byte count FillPcmBlock returned, which SubmitAudioUnit uses
                // as the payload length. For example, a block starting at sample 1024 is stamped
                // about 21.3 ms.
                PendingFrame unit = new PendingFrame
                {
                    Pixels = pcm, TimestampMicros = ptsMicros, Width = filled, Height = 0
                };
                if (!_audioQueue.TryEnqueue(unit))
                {
                    _pcmPool.Return(pcm);
                    // The warning is logged once per session; later drops are silent.
                    if (!_loggedAudioQueueFull)
                    { _loggedAudioQueueFull = true; ModLog.Warn("Audio blocks are being dropped: the encoder is too far behind."); }
                    return;
                }
            }
        }

        /// <summary>Stops capture and lets the encoder drain what is queued.
        /// Returns immediately; poll PumpUntilDrained.</summary>
        public void BeginStop()
        {
            // Order matters. Capture stops, pending readbacks are flushed into the queue, then
            // completing the capture queue lets the converter drain and exit.
            _clock.Stop();
            _pump?.FlushPending();
            _captureQueue?.CompleteAdding();
            if (_converterThread != null && _converterThread.IsAlive)
            {
                if (!_converterThread.Join(TimeSpan.FromSeconds(2)))
                    ModLog.Warn("The converter thread did not finish in time; remaining frames were dropped.");
            }
            // The converter is the encode queue's only producer, so that queue is completed only
            // after waiting up to 2 s for it.
            _converterRunning = false;
            // Remaining audio is pumped and queued with no per-call limit before the audio queue
            // is completed. Completing both queues lets the encoder loop reach its drained exit.
            if (AudioEnabled) { _audio.PumpMicrophone(); EnqueueAudioBlocks(true); }
            _encodeQueue?.CompleteAdding();
            if (_audioQueue != null) _audioQueue.CompleteAdding();
            // A state change, so this waits for queued periodic writes and then writes
            // synchronously.
            WriteManifest(RecordingState.Stopping);
        }

        /// <summary>True once the encoder has nothing left to drain. Safe to call every tick.</summary>
        public bool PumpUntilDrained()
        {
            // Without an encoder there is nothing to drain.
            if (_recorder == null) return true;
            // A failed encoder worker can never drain: report the failure as soon as the
            // worker records it.
            if (_workerFailure != null) return true;
            return _workerFinished;
        }

        /// <summary>Finalises the container and publishes it. Call once PumpUntilDrained is true.</summary>
        public bool Finalise(AndroidMediaIndex mediaIndex, out string error)
        {
            error = null;
            // The encoder thread gets up to 2 more seconds. If it is still alive, the clip is
            // failed rather than closing the container under a running thread.
            if (_encoderThread != null && _encoderThread.IsAlive &&
                !_encoderThread.Join(TimeSpan.FromSeconds(2)))
            {
                error = "The encoder thread did not finish in time";
                FailureReason = error; WriteManifest(RecordingState.Failed); return false;
            }
            if (_recorder == null) { error = "No encoder to finalise"; return false; }
            if (!_recorder.FinaliseContainer(out error))
            { FailureReason = error; WriteManifest(RecordingState.Failed); return false; }
            // The manifest records the muxer's last written timestamp once the container is closed.
            _manifest.MuxerFinalised = true;
            // Read before the recorder is disposed on the next lines.
            _manifest.LastSampleTimestampMicros = _recorder.LastMuxedTimestampMicros;
            WriteManifest(RecordingState.Saving);
            _recorder.Dispose(); _recorder = null;
            // On a publish failure the manifest stays, so the working file can still be recovered.
            // It is deleted only after publishing succeeds.
            if (!_storage.Publish(WorkingPath, FinalPath, out error))
            { FailureReason = error; return false; }
            DeleteManifest();
            string indexError;
            // A media database failure only warns, because the file is already saved.
            if (mediaIndex != null && !mediaIndex.Register(FinalPath, out indexError))
                ModLog.Warn("The clip was saved but could not be registered with the media database: " + indexError);
            ModLog.Info("Saved " + FinalPath + " (" + StoragePolicy.FormatBytes(AndroidStorage.FileSize(FinalPath))
                + ", " + RecordingClock.FormatShort(_clock.Elapsed) + ")");
            return true;
        }

        private void UpdateManifest(float deltaTime)
        {
            _manifestTimer += deltaTime;
            // Writes a Recording snapshot every 5 s of game time.
            if (_manifestTimer < 5f) return;
            _manifestTimer = 0f;
            WriteManifest(RecordingState.Recording);
        }

        private void WriteManifest(RecordingState state)
        {
            try
            {
                // Built on first write with the clip's fixed details. Later writes only update
                // state, duration and last timestamp.
                if (_manifest == null)
                    _manifest = new RecoveryManifest
                    {
                        DisplayName = DisplayName, TempFilePath = WorkingPath,
                        StartedLocal = _clock.CreatedLocal, Width = Profile.Width,
                        Height = Profile.Height, FrameRate = Profile.FrameRate,
                        BitrateBitsPerSecond = Profile.BitrateBitsPerSecond,
                        AudioMode = _settings.AudioMode.ToString()
                    };
                _manifest.State = state.ToString();
                _manifest.DurationMilliseconds = (long) _clock.Elapsed.TotalMilliseconds;
                if (_recorder != null)
                    _manifest.LastSampleTimestampMicros = _recorder.LastMuxedTimestampMicros;
                string json = _manifest.ToJson();
                // Only periodic Recording writes go to the background thread. Other states first
                // wait for queued writes, so an older snapshot is written before the newer state
                // rather than over it.
                if (state == RecordingState.Recording)
                {
                    QueueManifestWrite(json);
                }
                else
                {
                    DrainManifestQueue();
                    File.WriteAllText(_manifestPath, json);
                }
            }
            catch (Exception exception) { ModLog.Debug(() => "Manifest write failed: " + ModLog.Describe(exception)); }
        }

        private void QueueManifestWrite(string json)
        {
            lock (_manifestQueue)
            {
                // At most two writes wait. Each snapshot replaces the previous file, so a third
                // write queued while two wait drops the oldest.
                if (_manifestQueue.Count >= 2) _manifestQueue.Dequeue();
                _manifestQueue.Enqueue(
                    new System.Collections.Generic.KeyValuePair<string, string>(_manifestPath, json));
                Monitor.Pulse(_manifestQueue);
            }
            // The writer thread is started on the first queued write.
            StartManifestWriter();
        }

        private void StartManifestWriter()
        {
            // The flag is set before the thread starts, so later calls return early. After
            // StopManifestWriter clears it, the next queued write starts a new thread.
            if (_manifestWriterRunning) return;
            _manifestWriterRunning = true;
            _manifestWriterThread = new Thread(ManifestWriterLoop)
            {
                Name = "CinematicCameraManifest", IsBackground = true,
                Priority = ThreadPriority.Lowest
            };
            _manifestWriterThread.Start();
        }

        private void ManifestWriterLoop()
        {
            try
            {
                while (_manifestWriterRunning)
                {
                    System.Collections.Generic.KeyValuePair<string, string> item;
                    lock (_manifestQueue)
                    {
                        // Waits in 250 ms slices so a cleared flag is noticed even without a
                        // pulse. Items still queued at that point are not written.
                        while (_manifestQueue.Count == 0)
                        {
                            if (!_manifestWriterRunning) return;
                            Monitor.Wait(_manifestQueue, 250);
                        }
                        item = _manifestQueue.Dequeue();
                        // Set under the same lock as the dequeue, so a drainer never sees an empty
                        // queue with no write in flight while one is pending.
                        _manifestWriteInFlight = true;
                    }
                    try { File.WriteAllText(item.Key, item.Value); }
                    catch (Exception exception) { ModLog.Debug(() => "Manifest write failed: " + ModLog.Describe(exception)); }
                    finally
                    {
                        lock (_manifestQueue)
                        {
                            _manifestWriteInFlight = false;
                            // Wakes DrainManifestQueue, which waits on the same monitor.
                            Monitor.PulseAll(_manifestQueue);
                        }
                    }
                }
            }
            catch (Exception exception) { ModLog.Debug(() => "The manifest writer stopped unexpectedly: " + ModLog.Describe(exception)); }
        }

        private void DrainManifestQueue()
        {
            // Called for state changes on the main thread, never from the encoder worker, so
            // waiting here cannot stall the encode. Bounded: a saved clip must not
            // wait on a confused filesystem.
            lock (_manifestQueue)
            {
                // Waits at most 1 s in 10 ms slices. Each wait releases the lock so the writer can
                // dequeue and finish.
                DateTime deadline = DateTime.UtcNow.AddSeconds(1);
                while ((_manifestQueue.Count > 0 || _manifestWriteInFlight) && DateTime.UtcNow < deadline)
                    Monitor.Wait(_manifestQueue, 10);
            }
        }

        private void StopManifestWriter()
        {
            // The flag is cleared before the pulse, so a waiting writer wakes, sees it and
            // returns. The join is bounded to one second.
            _manifestWriterRunning = false;
            lock (_manifestQueue) Monitor.PulseAll(_manifestQueue);
            if (_manifestWriterThread != null && _manifestWriterThread.IsAlive)
                _manifestWriterThread.Join(TimeSpan.FromSeconds(1));
            _manifestWriterThread = null;
        }

        private void DeleteManifest()
        {
            // A missing path or file is skipped, and a delete failure is only logged.
            try { if (!string.IsNullOrEmpty(_manifestPath) && File.Exists(_manifestPath)) File.Delete(_manifestPath); }
            catch (Exception exception) { ModLog.Debug(() => "Manifest delete failed: " + ModLog.Describe(exception)); }
        }

        private void Cleanup()
        {
            // The manifest writer stops first, then both running flags are cleared. Each live
            // thread's input queue is completed to wake it before a bounded join.
            StopManifestWriter();
            _converterRunning = false;
            _encoderRunning = false;
            // A pooled buffer only goes back to the reserve once the threads using it have
            // stopped: a thread that did not finish its join may still write into it.
            bool threadsStopped = true;
            if (_converterThread != null && _converterThread.IsAlive)
            {
                _captureQueue?.CompleteAdding();
                if (!_converterThread.Join(TimeSpan.FromSeconds(1))) threadsStopped = false;
            }
            _converterThread = null;
            if (_encoderThread != null && _encoderThread.IsAlive)
            {
                _encodeQueue?.CompleteAdding();
                _audioQueue?.CompleteAdding();
                if (!_encoderThread.Join(TimeSpan.FromSeconds(2))) threadsStopped = false;
            }
            _encoderThread = null;
            // Held buffers go back before the queues are drained, so every buffer reaches its pool
            // before the pools are released.
            if (_heldVideo.HasValue) { _yuvPool?.Return(_heldVideo.Value.Pixels); _heldVideo = null; }
            if (_heldAudio.HasValue) { _pcmPool?.Return(_heldAudio.Value.Pixels); _heldAudio = null; }
            // Buffers still queued are handed back to the pools they were rented from.
            _captureQueue?.DrainAbandoned(_rgbaPool);
            _encodeQueue?.DrainAbandoned(_yuvPool);
            _audioQueue?.DrainAbandoned(_pcmPool);
            _pump?.Dispose(); _pump = null;
            _captureQueue?.Dispose(); _captureQueue = null;
            _encodeQueue?.Dispose(); _encodeQueue = null;
            _audioQueue?.Dispose(); _audioQueue = null;
            // Only a clip whose threads stopped may restore its pools to the reserve, where
            // the next take's pool would hand out that memory. Otherwise the pools are leaked.
            if (threadsStopped)
            {
                _rgbaPool?.ReturnToReserve();
                _yuvPool?.ReturnToReserve();
            }
            _rgbaPool?.Dispose(); _rgbaPool = null;
            _yuvPool?.Dispose(); _yuvPool = null;
            _pcmPool?.Dispose(); _pcmPool = null;
            // The recorder is disposed last, after its threads were given the chance to stop.
            if (_recorder != null) { _recorder.Dispose(); _recorder = null; }
        }

        /// <summary>Gives up on the clip: whatever is on disk is the truth, and the manifest
        /// keeps or loses it.</summary>
        public void Abandon(string reason)
        {
            // The Failed manifest is written before Cleanup, while the working path and timing are
            // still known.
            FailureReason = reason; ModLog.Warn("Recording abandoned: " + reason);
            WriteManifest(RecordingState.Failed);
            Cleanup();
        }

        public void Dispose()
        {
            // Repeat calls do nothing. The _disposed flag also makes Pump return at once.
            if (_disposed) return;
            _disposed = true;
            Cleanup();
        }
    }
}
