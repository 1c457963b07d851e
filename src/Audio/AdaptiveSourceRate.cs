/*
 * Observe latches the first valid frames/seconds report as a baseline and, once at least half a
 * second has passed, sets the rate to the average frames per second since that baseline. Step
 * combines that rate with the current fill into a resampling ratio. Reset clears the baseline, the
 * smoothed error and the Measured flag, so call it whenever the nominal rate or the target fill
 * changes.
 */
using System;

namespace BonelabCinematicCamera.Audio
{
    /// <summary>
    /// Keeps a reliable mostly-invisible backlog of source audio.
    ///
    /// Early buffer reports can describe only the current native fragment, so their ratio may
    /// greatly overstate the real producer rate. The rate is therefore measured against a
    /// whole-stream frames/timestamp baseline, and a small level correction keeps the fill
    /// near its target.
    /// </summary>
    public sealed class AdaptiveSourceRate
    {
        private const double MinObservationSeconds = 0.5;
        private const double LevelGain = 0.35;
        private const double MaxCorrection = 0.012;
        private const double ErrorSmoothing = 0.03;

        private double _rate;
        private double _smoothedError;
        private int _nominalRate;
        private int _targetFillFrames;
        private double _baseSeconds;
        /// <summary>
        /// -1 means no baseline yet; Observe rejects non-positive frame counts, so a real baseline
        /// is never negative.
        /// </summary>
        private long _baseFrames = -1;

        public AdaptiveSourceRate()
        {
            Reset(48000, 1);
        }

        public double Rate => _rate;

        public bool Measured { get; private set; }

        public int TargetFillFrames => _targetFillFrames;

        public void Reset(int nominalRate, int targetFillFrames)
        {
            // Zero or negative nominal rates fall back to 48000, and the target is kept at least 1
            // because Step divides by it.
            _nominalRate = nominalRate > 0 ? nominalRate : 48000;
            _rate = _nominalRate;
            _targetFillFrames = Math.Max(1, targetFillFrames);
            _smoothedError = 0;
            Measured = false;
            _baseFrames = -1;
            _baseSeconds = 0;
        }

        public void Observe(long framesDelivered, double elapsedSeconds)
        {
            if (framesDelivered <= 0 || elapsedSeconds <= 0)
                return;

            if (_baseFrames < 0)
            {
                _baseFrames = framesDelivered;
                _baseSeconds = elapsedSeconds;
                return;
            }

            double seconds = elapsedSeconds - _baseSeconds;
            long frames = framesDelivered - _baseFrames;
            if (seconds < MinObservationSeconds || frames <= 0)
                return;

            double measured = frames / seconds;
            // Readings outside half to double the nominal rate are dropped and the last rate is
            // kept; at 48000 only 24000 to 96000 frames per second is accepted.
            if (measured < _nominalRate * 0.5 || measured > _nominalRate * 2.0)
                return;

            _rate = measured;
            Measured = true;
        }

        public double Step(int fillFrames, int outputRate)
        {
            if (outputRate <= 0)
                return 1;

            // Example: with target 1000 and fill 1500 the error is 0.5. Once smoothing settles,
            // the level is 1.175, which the clamp cuts to 1.012, so the ratio stays within 1.2% of
            // rate/outputRate.
            double normalisedError = (fillFrames - _targetFillFrames) / (double)_targetFillFrames;
            normalisedError = Math.Min(1, Math.Max(-1, normalisedError));
            _smoothedError += (normalisedError - _smoothedError) * ErrorSmoothing;
            double level = 1d + _smoothedError * LevelGain;
            level = Math.Min(1d + MaxCorrection, Math.Max(1d - MaxCorrection, level));

            return (_rate / outputRate) * level;
        }
    }
}
