using UnityEngine;

namespace BonelabCinematicCamera.Core
{
    /// <summary>
    /// Adaptive answer to a struggling machine, so the optional effects
    /// are the first thing to give way. Levels: 0 everything on, 1 the
    /// side display off, 2 plus the rear preview throttled, 3 also the
    /// rear preview off. It escalates only after sustained slow frames,
    /// waits out a warm-up once cameras exist, resets while no camera
    /// exists, and recovers one level at a time after sustained headroom.
    /// </summary>
    public sealed class PerformanceGovernor
    {
        /// <summary>
        /// A smoothed frame time above about 16.7 ms counts as stress and one below about 13.9 ms
        /// counts as headroom. The gap between the two is the band where nothing changes.
        /// </summary>
        private const float StressedFrameTime = 0.016666668f;
        private const float RecoveredFrameTime = 0.013888889f;
        private const float EscalationDelay = 3.0f;
        private const float RecoveryDelay = 8.0f;
        private readonly ModSettings _settings;
        // Let the spawn transient (baked pipeline, fresh renderers) pass.
        private const float WarmUpSeconds = 4.0f;
        // Frames slower than this are level loads, menus, or alt-tab:
        // neither stress nor headroom evidence.
        private const float HitchFrameTime = 0.25f;

        private float _stressTimer;
        private float _recoveryTimer;
        private float _warmUpTimer;
        /// <summary>
        /// The average starts at the headroom threshold, so the first samples never begin from a
        /// stressed baseline.
        /// </summary>
        private float _smoothedFrameTime = RecoveredFrameTime;

        public PerformanceGovernor(ModSettings settings)
        {
            _settings = settings;
        }

        public int Level { get; private set; }

        /// <summary>
        /// PeakLevel is only ever raised. Neither disabling the governor nor removing every camera
        /// resets it.
        /// </summary>
        public int PeakLevel { get; private set; }

        public bool SuppressSideDisplay => Level >= 1;

        public bool ThrottleRearPreview => Level >= 2;

        public bool SuppressRearPreview => Level >= 3;

        /// <summary>
        /// The fixed rear-preview interval multiplier (level 2 and up).
        /// </summary>
        public float PreviewIntervalMultiplier => ThrottleRearPreview ? 3.0f : 1.0f;

        public void Tick(float deltaTime, bool isRecording,
            bool anyCamerasActive)
        {
            // When adaptive mode is off, the level is forced to 0 but the timers are left as they
            // are.
            if (!_settings.AdaptivePerformance)
            {
                Level = 0;
                return;
            }

            if (!anyCamerasActive)
            {
                Level = 0;
                _warmUpTimer = 0f;
                _stressTimer = 0f;
                _recoveryTimer = 0f;
                _smoothedFrameTime = RecoveredFrameTime;
                return;
            }

            // A zero or negative delta is ignored rather than fed into the average or the timers.
            if (deltaTime <= 0f)
            {
                return;
            }

            // The warm-up counts only while cameras exist, and frames spent in it never touch the
            // average.
            if (_warmUpTimer < WarmUpSeconds)
            {
                _warmUpTimer += deltaTime;
                return;
            }

            // A hitch frame is skipped outright, so it moves neither the average nor any timer.
            if (deltaTime > HitchFrameTime)
            {
                return;
            }

            // This is an exponential average with weight 0.05. Starting from 13.9 ms, a steady 20
            // ms frame raises it by about 0.3 ms per frame.
            _smoothedFrameTime = Mathf.Lerp(
                _smoothedFrameTime, deltaTime, 0.05f);

            if (_smoothedFrameTime > StressedFrameTime)
            {
                _recoveryTimer = 0f;
                _stressTimer += deltaTime;
                // Each further level needs another 3 s of continuous stress, because the timer
                // restarts on every step up.
                if (_stressTimer >= EscalationDelay)
                {
                    _stressTimer = 0f;
                    // While recording, stop short of turning the rear
                    // preview off.
                    int cap = isRecording ? 2 : 3;
                    // The cap only blocks rising. If recording starts while at level 3, the level
                    // stays at 3.
                    if (Level < cap)
                    {
                        Level++;
                        if (Level > PeakLevel)
                        {
                            PeakLevel = Level;
                        }

                        ModLog.Warn(
                            $"Performance is tight; reducing camera work to level {Level}.");
                    }
                }
            }
            else if (_smoothedFrameTime < RecoveredFrameTime && Level > 0)
            {
                // Headroom only accumulates while some level is in force. At level 0 a fast frame
                // falls through to the reset branch.
                _stressTimer = 0f;
                _recoveryTimer += deltaTime;
                if (_recoveryTimer >= RecoveryDelay)
                {
                    // Recovery also goes one level per 8 s of continuous headroom.
                    _recoveryTimer = 0f;
                    Level--;
                    ModLog.Debug(
                        () => $"Performance recovered; camera work restored to level {Level}.");
                }
            }
            else
            {
                // The hysteresis band between the two thresholds holds.
                _stressTimer = 0f;
                _recoveryTimer = 0f;
            }
        }

        /// <summary>
        /// Builds the hint struct the camera instances read each frame.
        /// </summary>
        public PerformanceHints BuildHints()
        {
            return new PerformanceHints
            {
                SuppressSideDisplay = SuppressSideDisplay,
                SuppressRearPreview = SuppressRearPreview,
                PreviewIntervalMultiplier = PreviewIntervalMultiplier
            };
        }

        public string Describe()
        {
            return $"Performance: level {Level} (peak {PeakLevel}), " +
                $"frame {_smoothedFrameTime * 1000f:0.0} ms, " +
                $"adaptive={_settings.AdaptivePerformance}";
        }
    }

    /// <summary>
    /// Per-frame degradation flags governing one camera instance, built by
    /// <see cref="PerformanceGovernor.BuildHints"/>.
    /// </summary>
    public struct PerformanceHints
    {
        public bool SuppressSideDisplay;
        public bool SuppressRearPreview;
        public float PreviewIntervalMultiplier;

        /// <summary>
        /// Everything enabled.
        /// </summary>
        public static PerformanceHints Unrestricted
        {
            get
            {
                return new PerformanceHints
                {
                    SuppressSideDisplay = false,
                    SuppressRearPreview = false,
                    PreviewIntervalMultiplier = 1f
                };
            }
        }
    }
}
