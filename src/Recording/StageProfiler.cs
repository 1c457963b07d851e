using System;
using System.Diagnostics;
using BonelabCinematicCamera.Core;

namespace BonelabCinematicCamera.Recording
{
    /// <summary>
    /// Attributes the recording cost to its stages so the logs say where the
    /// frame time actually goes instead of asserting it.
    ///
    /// Each scope here measures time the calling thread spent IN that stage,
    /// nothing else. The report is aggregated over a fixed wall-clock window
    /// rather than printed per frame, so the profiling does not itself add a
    /// line per stage per frame to the log.
    /// </summary>
    public sealed class StageProfiler
    {
        public enum Stage
        {
            /// <summary>Waiting on, and reading back, the finished lens frame.</summary>
            CollectReadback = 0,
            /// <summary>Getting the frames into the encoder (copy or upload).</summary>
            SubmitFrames = 1,
            /// <summary>Ticking the encoders that are still alive.</summary>
            DrainEncoder = 2,
            /// <summary>Pumping the audio taps and queueing the result.</summary>
            SubmitAudio = 3,
            /// <summary>Asking the lens to render.</summary>
            CaptureRequest = 4,
            /// <summary>Announcing and later releasing the microphone.</summary>
            Microphone = 5,
            /// <summary>
            /// Count sizes the arrays below and must stay last. A new stage goes before it and
            /// needs its own entry in the report line.
            /// </summary>
            Count = 6
        }

        /// <summary>
        /// Stopwatch.Frequency is ticks per second. At 10,000,000 Hz, for example, one tick is
        /// 0.0001 ms.
        /// </summary>
        private static readonly double TicksToMilliseconds =
            1000.0 / Stopwatch.Frequency;
        private static readonly double TicksToSeconds =
            1.0 / Stopwatch.Frequency;

        /// <summary>
        /// Summed per stage over the current window, and cleared whenever a report line is
        /// produced.
        /// </summary>
        private readonly double[] _totalMs = new double[(int)Stage.Count];
        /// <summary>
        /// This holds the largest single scope per stage. Two scopes of one stage in a frame count
        /// as two peaks, while the average sums them for that frame.
        /// </summary>
        private readonly double[] _peakMs = new double[(int)Stage.Count];
        private readonly string _label;
        private long _frames;
        /// <summary>
        /// Zero means no window has started yet; the first Tick starts one.
        /// </summary>
        private long _windowStartedAt;

        /// <summary>
        /// How long, in seconds, the profiler aggregates before reporting.
        /// Long enough that the per-stage averages are not one frame's noise;
        /// short enough that the first line of a stalled session still lands
        /// soon after it starts.
        /// </summary>
        private const double ReportInterval = 2.0;

        public StageProfiler(string label = "Recording cost per game frame")
        {
            _label = label;
        }

        /// <summary>
        /// Times one stage of the current frame. Dispose it when the stage ends;
        /// only the time between is attributed to <paramref name="stage"/>.
        /// </summary>
        public Scope Measure(Stage stage) => new Scope(this, stage);

        private void Record(Stage stage, double milliseconds)
        {
            int index = (int)stage;
            _totalMs[index] += milliseconds;
            if (milliseconds > _peakMs[index])
            {
                _peakMs[index] = milliseconds;
            }
        }

        /// <summary>
        /// Counts one recorded frame and returns a report line when the window has
        /// closed, or null while it is still accumulating. The caller decides how
        /// the line is written.
        /// </summary>
        public string Tick(int encodedFrames, long droppedFrames, float queuePressure)
        {
            // Every call counts one frame, including the call that closes the window.
            _frames++;

            long now = Stopwatch.GetTimestamp();
            if (_windowStartedAt == 0)
            {
                _windowStartedAt = now;
            }

            double elapsedSeconds = (now - _windowStartedAt) * TicksToSeconds;
            // The line appears on the first Tick at or after 2 seconds, so a window can run up to
            // one frame longer.
            if (elapsedSeconds < ReportInterval)
            {
                return null;
            }

            // Averages are per counted frame, e.g. 240 ms of collect over 120 frames gives 2.00
            // ms.
            double frames = Math.Max(1, _frames);
            string line =
                $"{_label}: " +
                $"request {_totalMs[(int)Stage.CaptureRequest] / frames:0.00} ms (peak {_peakMs[(int)Stage.CaptureRequest]:0.0}), " +
                $"collect {_totalMs[(int)Stage.CollectReadback] / frames:0.00} ms (peak {_peakMs[(int)Stage.CollectReadback]:0.0}), " +
                $"submit {_totalMs[(int)Stage.SubmitFrames] / frames:0.00} ms (peak {_peakMs[(int)Stage.SubmitFrames]:0.0}), " +
                $"drain {_totalMs[(int)Stage.DrainEncoder] / frames:0.00} ms (peak {_peakMs[(int)Stage.DrainEncoder]:0.0}), " +
                $"audio {_totalMs[(int)Stage.SubmitAudio] / frames:0.00} ms (peak {_peakMs[(int)Stage.SubmitAudio]:0.0}), " +
                $"mic {_totalMs[(int)Stage.Microphone] / frames:0.00} ms (peak {_peakMs[(int)Stage.Microphone]:0.0}) | " +
                $"total {Total / frames:0.00} ms | " +
                $"encoded {encodedFrames}, dropped {droppedFrames}, " +
                $"queue {queuePressure * 100:0}%";

            // The next window starts at this timestamp with totals, peaks and frame count all
            // zeroed.
            Array.Clear(_totalMs, 0, _totalMs.Length);
            Array.Clear(_peakMs, 0, _peakMs.Length);
            _frames = 0;
            _windowStartedAt = now;
            return line;
        }

        /// <summary>Convenience for callers with nothing else to add to the line.</summary>
        public void TickAndLog(int encodedFrames, long droppedFrames, float queuePressure)
        {
            string line = Tick(encodedFrames, droppedFrames, queuePressure);
            if (line != null)
            {
                ModLog.Info(line);
            }
        }

        private double Total
        {
            get
            {
                double sum = 0;
                for (int i = 0; i < _totalMs.Length; i++)
                {
                    sum += _totalMs[i];
                }
                return sum;
            }
        }

        /// <summary>A stage's stopwatch. Disposing it records the elapsed time.</summary>
        public struct Scope : IDisposable
        {
            /// <summary>
            /// Scope is a struct, so measuring a stage inside a using block does not allocate each
            /// frame.
            /// </summary>
            private readonly StageProfiler _owner;
            private readonly Stage _stage;
            private readonly long _start;

            public Scope(StageProfiler owner, Stage stage)
            {
                _owner = owner;
                _stage = stage;
                _start = Stopwatch.GetTimestamp();
            }

            public void Dispose()
            {
                // A default Scope has no owner and records nothing.
                if (_owner == null)
                {
                    return;
                }
                double elapsed = (Stopwatch.GetTimestamp() - _start) * TicksToMilliseconds;
                _owner.Record(_stage, elapsed);
            }
        }
    }
}
