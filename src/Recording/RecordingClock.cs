using System;
using System.Diagnostics;

namespace BonelabCinematicCamera.Recording
{
    /// <summary>
    /// Recording clock. Video timestamps come from a private monotonic clock started at
    /// the first submitted frame, optionally quantized to the frame cadence; audio
    /// timestamps are derived from the sample position. The clock also tracks elapsed
    /// time against the recording limit.
    /// </summary>
    public sealed class RecordingClock
    {
        /// <summary>
        /// Hard ceiling for any recording limit.
        /// </summary>
        public static readonly TimeSpan AbsoluteMaximum = TimeSpan.FromMinutes(20);

        readonly Func<long> _monotonicMicroseconds;
        long _originMicros;
        bool _started;
        TimeSpan _frozenElapsed;
        bool _stopped;
        readonly object _gate = new object();

        // Keeps consecutive video timestamps strictly increasing even if the source
        // clock stalls between two frames.
        long _lastFrameMicros = -1;

        public RecordingClock(Func<long> monotonicMicroseconds = null)
        {
            _monotonicMicroseconds = monotonicMicroseconds ?? DefaultMonotonicMicroseconds;
        }

        public DateTime CreatedLocal { get; } = DateTime.Now;

        public bool Started
        {
            get { lock (_gate) return _started; }
        }

        /// <summary>Frames whose timestamps were handed back for encoding since start.</summary>
        public long FrameCount { get; private set; }

        /// <summary>
        /// Frames the encoders could not complete while the player kept recording.
        /// A nonzero value means the file has gaps where footage was lost.
        /// </summary>
        public long DroppedFrameCount { get; private set; }

        static long DefaultMonotonicMicroseconds()
        {
            // Stopwatch ticks are scaled to microseconds. At a frequency of 10,000,000, one tick
            // is 0.1 µs.
            return (long)(Stopwatch.GetTimestamp() * (1000000.0 / Stopwatch.Frequency));
        }

        /// <summary>
        /// Freeze t=0 at the first frame. Does nothing once the clock has started.
        /// </summary>
        public void StartAtFirstFrame()
        {
            lock (_gate)
            {
                if (_started) return;

                _originMicros = _monotonicMicroseconds();
                _started = true;
                _stopped = false;
                _lastFrameMicros = -1;
                _frozenElapsed = TimeSpan.Zero;
            }
        }

        /// <summary>
        /// Video timestamp for the next frame headed to the encoder, in microseconds
        /// from t=0. Monotonic across calls even when the source clock does not move.
        /// </summary>
        public long NextVideoTimestampMicros()
        {
            lock (_gate)
            {
                // The first timestamp starts the clock implicitly, so that frame is stamped close
                // to 0.
                if (!_started) StartAtFirstFrameUnlocked();

                long elapsed = _monotonicMicroseconds() - _originMicros;
                // Stamps advance by at least 1 µs. For example, if the previous stamp was 33333
                // and the clock still reads 33333, this returns 33334.
                if (elapsed <= _lastFrameMicros) elapsed = _lastFrameMicros + 1;

                _lastFrameMicros = elapsed;
                FrameCount++;
                return elapsed;
            }
        }

        /// <summary>
        /// Convert an audio sample position into microseconds from t=0.
        /// </summary>
        public static long AudioTimestampMicros(long samplesWrittenPerChannel, int sampleRate)
        {
            if (sampleRate <= 0) return 0;
            // The multiplication comes before the division to keep precision. For example, 48000
            // samples at 48000 Hz gives 1,000,000 µs. The long product only overflows past about
            // 9.2e12 samples. A non-positive rate yields 0.
            return (long)((double)(samplesWrittenPerChannel * 1000000L) / sampleRate);
        }

        /// <summary>Record that an encoder could not take a frame the player rendered.</summary>
        public void ReportDroppedFrame()
        {
            lock (_gate) DroppedFrameCount++;
        }

        /// <summary>
        /// Video timestamp quantized to the given frame rate, in microseconds from t=0.
        /// </summary>
        public long NextVideoTimestampMicros(int frameRate)
        {
            // A non-positive rate falls back to the unquantized stamp.
            if (frameRate <= 0) return NextVideoTimestampMicros();

            lock (_gate)
            {
                if (!_started) StartAtFirstFrameUnlocked();

                // Integer division truncates. At 30 fps the step is 33333 µs, so 30 steps cover
                // 999,990 µs. Rates above 1,000,000 would give 0, which is raised to 1.
                long step = 1000000L / frameRate;
                if (step <= 0) step = 1;

                long elapsed = _monotonicMicroseconds() - _originMicros;
                // Guards against a source clock reading below the origin.
                if (elapsed < 0) elapsed = 0;

                // Round to the nearest step; guarantee forward progress at least one
                // frame past the last stamp so the muxer never sees a stalled clock.
                long quantized = ((elapsed + step / 2L) / step) * step;
                // With a step of 33333, an elapsed time of 50000 rounds to 66666 and 40000 rounds
                // to 33333. The first stamp is 0 because the last stamp starts at -1. A stalled
                // clock jumps a whole step, so stamps can run ahead of real time.
                if (quantized <= _lastFrameMicros) quantized = _lastFrameMicros + step;

                _lastFrameMicros = quantized;
                FrameCount++;
                return quantized;
            }
        }

        /// <summary>
        /// The caller must hold _gate. This mirrors StartAtFirstFrame.
        /// </summary>
        void StartAtFirstFrameUnlocked()
        {
            _originMicros = _monotonicMicroseconds();
            _started = true;
            _stopped = false;
            _lastFrameMicros = -1;
            _frozenElapsed = TimeSpan.Zero;
        }

        /// <summary>Elapsed recording time. Frozen once the recording has stopped.</summary>
        public TimeSpan Elapsed
        {
            get
            {
                lock (_gate)
                {
                    if (!_started) return TimeSpan.Zero;
                    if (_stopped) return _frozenElapsed;
                    return TimeSpan.FromMilliseconds((_monotonicMicroseconds() - _originMicros) / 1000.0);
                }
            }
        }

        public void Stop()
        {
            lock (_gate)
            {
                // Stop leaves _started set, so StartAtFirstFrame cannot restart a stopped clock.
                // Elapsed stays frozen from here on, while the timestamp methods keep counting
                // from the original origin.
                if (!_started || _stopped) return;

                _frozenElapsed = TimeSpan.FromMilliseconds((_monotonicMicroseconds() - _originMicros) / 1000.0);
                _stopped = true;
            }
        }

        /// <summary>Time left before the configured hard limit cuts the recording off.</summary>
        public TimeSpan Remaining(TimeSpan limit)
        {
            // Never negative. Once past the limit, this reports zero.
            var remaining = ClampLimit(limit) - Elapsed;
            return remaining < TimeSpan.Zero ? TimeSpan.Zero : remaining;
        }

        public bool HasReachedLimit(TimeSpan limit)
        {
            return Elapsed >= ClampLimit(limit);
        }

        /// <summary>Limits outside (0, 20 minutes] are forced down to the 20 minute ceiling.</summary>
        public static TimeSpan ClampLimit(TimeSpan requested)
        {
            // Zero or a negative value means "no limit requested" and gets the 20 minute ceiling.
            if (requested <= TimeSpan.Zero) return AbsoluteMaximum;
            return requested > AbsoluteMaximum ? AbsoluteMaximum : requested;
        }

        /// <summary>mm:ss, for the in-world timer and the gizmo window.</summary>
        public static string FormatShort(TimeSpan value)
        {
            if (value < TimeSpan.Zero) value = TimeSpan.Zero;
            // Minutes come from TotalMinutes and do not wrap at the hour. For example, 125 s shows
            // "02:05" and 75 minutes shows "75:00".
            return $"{(int)value.TotalMinutes:00}:{value.Seconds:00}";
        }

        /// <summary>mm:ss.mmm, for the log.</summary>
        public static string FormatPrecise(TimeSpan value)
        {
            if (value < TimeSpan.Zero) value = TimeSpan.Zero;
            return $"{(int)value.TotalMinutes:00}:{value.Seconds:00}.{value.Milliseconds:000}";
        }
    }
}
