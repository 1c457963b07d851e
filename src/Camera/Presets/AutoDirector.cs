/*
 * Decides when to cut between camera presets and which preset to cut to, one Tick call per frame.
 * Begin resets the run state and records the starting preset, Stop halts it, and each Tick adds
 * frame time to the hold and returns true with a new preset when a cut happens. The simple Tick
 * steps through ShotList in order. The context Tick can also cut early on newly raised events,
 * holds cuts back during fast turns, and picks the highest-scoring candidate from novelty, style,
 * motion, event and tie-break scores. Every cut goes through CommitCut, which moves the cursor and
 * cut counter that the scoring reads.
 */
using BonelabCinematicCamera.Core;

namespace BonelabCinematicCamera.Camera.Presets
{
    public sealed class AutoDirector
    {
        /// <summary>
        /// Order matters: the pacing Tick advances through this array and the tie-break prefers the
        /// entry after the cursor. Only these entries can be chosen. GunSideTracking and HeadCam
        /// have a shot family but are not listed, so a current preset of that kind gets index -1.
        /// </summary>
        public static readonly CameraPreset[] ShotList =
        {
            CameraPreset.OrbitCamera,
            CameraPreset.DollyFollow,
            CameraPreset.CraneRise,
            CameraPreset.LowAngleChase,
            CameraPreset.OverShoulder,
            CameraPreset.TopDown,
            CameraPreset.RailPass,
            CameraPreset.HandheldDocumentary,
            CameraPreset.HeroReveal,
            CameraPreset.BodyCam,
            CameraPreset.CameraShake,
            CameraPreset.DollyZoom,
            CameraPreset.CrashZoom,
            CameraPreset.WhipPan,
            CameraPreset.DroneSwoop,
            CameraPreset.DutchOrbit,
            CameraPreset.ImpactCam,
            CameraPreset.SecurityCamera,
            CameraPreset.SpectatorChase
        };

        /// <summary>
        /// A pending event cannot force a cut until the current shot has been held at least this
        /// long, so back-to-back events do not cause flicker cuts.
        /// </summary>
        public const float EventMinimumHoldSeconds = 0.65f;
        /// <summary>
        /// A turn rate at or above this value, in either direction, delays cuts unless a strong
        /// impact is pending.
        /// </summary>
        public const float RapidTurnDegreesPerSecond = 135f;
        /// <summary>
        /// Upper bound on the extra hold added during a fast turn.
        /// </summary>
        public const float MaximumTurnDeferralSeconds = 1.5f;

        /// <summary>
        /// Holds the cut number at which each ShotList entry was last shown, indexed in parallel
        /// with ShotList. ScoreNovelty turns it into an age.
        /// </summary>
        private readonly int[] _lastUsedAt = new int[ShotList.Length];

        /// <summary>
        /// Seconds since the last cut or Begin. A manual preset change does not reset it.
        /// </summary>
        private float _held;
        /// <summary>
        /// Highest clamped intensity among events raised since the last cut, not just the intensity
        /// of the latest one.
        /// </summary>
        private float _pendingEventIntensity;
        /// <summary>
        /// Index of the current shot in ShotList, or -1 after Begin with an unlisted preset. In
        /// that case the pacing Tick computes (-1 + 1) % n = 0 and starts at the first entry.
        /// </summary>
        private int _cursor;
        /// <summary>
        /// Number of cuts since Begin. It serves as the clock for novelty ages, not seconds.
        /// </summary>
        private int _cutNumber;
        private bool _running;
        private DirectorStyle _style;
        /// <summary>
        /// Event bits seen on the previous context Tick, used to detect bits that have just turned
        /// on.
        /// </summary>
        private DirectorEvent _eventsDown;
        /// <summary>
        /// Newly raised event bits accumulate here until a cut consumes them.
        /// </summary>
        private DirectorEvent _pendingEvents;
        /// <summary>
        /// Last preset this director cut to or saw, so a change made elsewhere can be detected.
        /// </summary>
        private CameraPreset _observedCurrent;

        public bool IsRunning => _running;
        public float HeldSeconds => _held;
        public float EffectiveShotSeconds { get; private set; }
        public DirectorCutReason LastCutReason { get; private set; }

        public DirectorStyle Style
        {
            get => _style;
            // Values outside the Neutral..Comedy range are stored as Neutral, so every style
            // switch below sees a known value.
            set => _style = IsKnownStyle(value) ? value : DirectorStyle.Neutral;
        }

        /// <summary>
        /// Reuses the style already set instead of resetting it.
        /// </summary>
        public void Begin(CameraPreset current) => Begin(current, Style);

        /// <summary>
        /// Resets all per-run state. The cursor and usage history are rebuilt from the preset shown
        /// at the start.
        /// </summary>
        public void Begin(CameraPreset current, DirectorStyle style)
        {
            Style = style;
            _running = true;
            _held = 0f;
            _cutNumber = 0;
            _cursor = IndexOf(current);
            _observedCurrent = current;
            _eventsDown = DirectorEvent.None;
            _pendingEvents = DirectorEvent.None;
            _pendingEventIntensity = 0f;
            EffectiveShotSeconds = 0f;
            LastCutReason = DirectorCutReason.None;
            // Seeding with -ShotList.Length gives every unused entry an age of 19 at cut 0, well
            // past the recent-use penalty in ScoreNovelty.
            for (int i = 0; i < _lastUsedAt.Length; i++) _lastUsedAt[i] = -ShotList.Length;
            // Marks the starting shot as used at cut 0, so it takes the recent-use penalty for the
            // next two cuts.
            if (_cursor >= 0) _lastUsedAt[_cursor] = 0;
        }

        /// <summary>
        /// Only time and event state are cleared. The cursor, cut count, usage history and
        /// LastCutReason survive until the next Begin.
        /// </summary>
        public void Stop()
        {
            _running = false;
            _held = 0f;
            _eventsDown = DirectorEvent.None;
            _pendingEvents = DirectorEvent.None;
            _pendingEventIntensity = 0f;
            EffectiveShotSeconds = 0f;
        }

        // Pacing entry point: advance the top-level list when the effective
        // beat elapses, independent of context.
        public bool Tick(float deltaTime, float shotSeconds, CameraPreset current, out CameraPreset next)
        {
            next = current;
            // A zero, negative, NaN or infinite frame time adds nothing and never cuts. The same
            // holds while stopped.
            if (!_running || !IsPositiveFinite(deltaTime)) return false;
            _held += deltaTime;
            // Missing, invalid or sub-second lengths become 1 second. This overload ignores style
            // and motion.
            float effective = NormaliseShotLength(shotSeconds);
            EffectiveShotSeconds = effective;
            if (_held < effective) return false;
            // Resyncing to the shown preset lets a manual change steer the sequence. For an
            // unlisted preset the previous cursor is kept.
            int currentIndex = IndexOf(current);
            if (currentIndex >= 0) _cursor = currentIndex;
            // Wraps around: after the last entry, SpectatorChase, comes OrbitCamera at index 0.
            _cursor = (_cursor + 1) % ShotList.Length;
            next = ShotList[_cursor];
            if (next == current) return false;
            // This path never reads events, so anything pending stays pending until a context Tick
            // or Begin clears it.
            CommitCut(next, DirectorCutReason.Pacing);
            return true;
        }

        // Context-aware tick. It observes edge-triggered DirectorEvent bits, skips
        // visual near-duplicates and repeated presets, and applies the same action rules.
        public bool Tick(
            float deltaTime,
            float shotSeconds,
            CameraPreset current,
            DirectorContext context,
            out CameraPreset next)
        {
            next = current;
            if (!_running || !IsPositiveFinite(deltaTime)) return false;

            // Runs before scoring so a preset switched elsewhere updates the cursor and novelty
            // before a new shot is chosen.
            ObserveManualChange(current);
            // Runs on every tick, including ticks that do not cut, so edge detection compares
            // consecutive frames and does not miss a release.
            CaptureFreshEvents(context);
            _held += deltaTime;

            // Example: 6 s base, Action style (0.78) and speed 6 (0.78) give 6 × 0.78 × 0.78 ≈
            // 3.65 s.
            float effective = CalculateShotLength(shotSeconds, context, Style);
            EffectiveShotSeconds = effective;

            // An event raised at 0.2 s of hold waits until 0.65 s, while one raised after that
            // point cuts on the same tick.
            bool eventReady = _pendingEvents != DirectorEvent.None
                              && _held >= EventMinimumHoldSeconds;
            bool pacingReady = _held >= effective;
            if (!eventReady && !pacingReady) return false;

            float turnRate = MagnitudeOrZero(context.TurnRateDegreesPerSecond);
            // The intensity checked here is the maximum over all pending events. A weak impact
            // raised alongside an intense event therefore still counts as strong.
            bool strongImpact = (_pendingEvents & DirectorEvent.Impact) != 0
                                && _pendingEventIntensity >= 0.85f;
            if (turnRate >= RapidTurnDegreesPerSecond && !strongImpact)
            {
                // If an event is ready, the deferral is added to the short event threshold even
                // when the pacing length has also elapsed.
                float baseThreshold = eventReady
                    ? EventMinimumHoldSeconds
                    : effective;
                // The delay is 35% of the shot length, capped at 1.5 s. Example: effective 4 s
                // gives 1.4 s, so a pacing cut waits until 5.4 s and an event cut until 2.05 s.
                float scaledDeferral = effective * 0.35f;
                float deferral = scaledDeferral < MaximumTurnDeferralSeconds
                    ? scaledDeferral
                    : MaximumTurnDeferralSeconds;
                if (_held < baseThreshold + deferral)
                    return false;
            }

            // Events take precedence as the reported reason. Otherwise, if motion thresholds are
            // met, the reason is Motion, else Pacing.
            DirectorCutReason reason = eventReady
                ? ReasonFor(_pendingEvents)
                : IsMotionDriven(context)
                    ? DirectorCutReason.Motion
                    : DirectorCutReason.Pacing;

            int selected = SelectNextShot(current, context, _pendingEvents);
            // If nothing is selectable, the tick reports no cut. Hold time keeps growing and
            // pending events remain.
            if (selected < 0) return false;

            next = ShotList[selected];
            CommitCut(next, reason);
            return true;
        }

        // Convenience overload for callers that expose DirectorStyle separately from
        // DirectorContext. It does not change camera selection rules.
        public bool Tick(
            float deltaTime,
            float shotSeconds,
            CameraPreset current,
            DirectorContext context,
            DirectorStyle style,
            out CameraPreset next)
        {
            // The style is stored, so it stays in effect for later ticks that use the other
            // overloads.
            Style = style;
            return Tick(deltaTime, shotSeconds, current, context, out next);
        }

        /// <summary>
        /// Example: OrbitCamera and DutchOrbit share LateralMove and count as similar. Two Unknown
        /// presets never count as similar unless they are the same preset.
        /// </summary>
        public static bool AreVisuallySimilar(CameraPreset first, CameraPreset second)
        {
            if (first == second) return true;
            var firstFamily = GetShotFamily(first);
            return firstFamily != DirectorShotFamily.Unknown && firstFamily == GetShotFamily(second);
        }

        /// <summary>
        /// Groups presets by the kind of shot they produce. Single-member families such as Reveal
        /// match only themselves. Anything unlisted falls to Unknown.
        /// </summary>
        public static DirectorShotFamily GetShotFamily(CameraPreset preset)
        {
            switch (preset)
            {
                case CameraPreset.OrbitCamera:
                case CameraPreset.RailPass:
                case CameraPreset.DutchOrbit:
                    return DirectorShotFamily.LateralMove;
                case CameraPreset.DollyFollow:
                case CameraPreset.OverShoulder:
                case CameraPreset.SpectatorChase:
                    return DirectorShotFamily.Follow;
                case CameraPreset.LowAngleChase:
                    return DirectorShotFamily.LowAngle;
                case CameraPreset.CraneRise:
                case CameraPreset.TopDown:
                case CameraPreset.DroneSwoop:
                    return DirectorShotFamily.Elevated;
                case CameraPreset.HandheldDocumentary:
                    return DirectorShotFamily.Operator;
                case CameraPreset.HeroReveal:
                    return DirectorShotFamily.Reveal;
                case CameraPreset.GunSideTracking:
                case CameraPreset.HeadCam:
                case CameraPreset.BodyCam:
                    return DirectorShotFamily.MountedPov;
                case CameraPreset.CameraShake:
                case CameraPreset.ImpactCam:
                    return DirectorShotFamily.Impact;
                case CameraPreset.DollyZoom:
                case CameraPreset.CrashZoom:
                    return DirectorShotFamily.LensEffect;
                case CameraPreset.WhipPan:
                    return DirectorShotFamily.Whip;
                case CameraPreset.SecurityCamera:
                    return DirectorShotFamily.LockedOff;
                default:
                    return DirectorShotFamily.Unknown;
            }
        }

        /// <summary>
        /// Public and static, so callers can preview the length the context Tick will use. The
        /// result is never below 1 s.
        /// </summary>
        public static float CalculateShotLength(
            float shotSeconds,
            DirectorContext context,
            DirectorStyle style)
        {
            float baseLength = NormaliseShotLength(shotSeconds);
            float styleScale;
            // An unknown style value is scored as Neutral, even when called directly rather than
            // through the Style setter.
            switch (IsKnownStyle(style) ? style : DirectorStyle.Neutral)
            {
                case DirectorStyle.Action: styleScale = 0.78f; break;
                case DirectorStyle.Horror: styleScale = 1.22f; break;
                case DirectorStyle.MusicVideo: styleScale = 0.72f; break;
                case DirectorStyle.Tactical: styleScale = 0.92f; break;
                case DirectorStyle.Comedy: styleScale = 0.68f; break;
                default: styleScale = 1f; break;
            }
            float speed = MagnitudeOrZero(context.LinearSpeed);
            // Near-stationary subjects hold shots 35% longer. Speeds from 2.2 up cut 10% sooner,
            // and from 5 up 22% sooner. Example: 5 s, Horror (1.22), speed 0.1 gives 5 × 1.22 ×
            // 1.35 ≈ 8.24 s.
            float motionScale = speed < 0.35f
                ? 1.35f
                : speed >= 5f ? 0.78f : speed >= 2.2f ? 0.9f : 1f;
            if (context.IsAirborne) motionScale *= 0.9f;
            float length = baseLength * styleScale * motionScale;
            // Clamped after scaling, because the base, style and motion factors can combine to
            // drop below 1 s (1 × 0.68 × 0.78 ≈ 0.53).
            return length < 1f ? 1f : length;
        }

        private void ObserveManualChange(CameraPreset current)
        {
            // Equal to the observed preset after every cut, so only a change made outside this
            // director gets past this check.
            if (current == _observedCurrent) return;
            _observedCurrent = current;
            int currentIndex = IndexOf(current);
            // An unlisted preset is remembered as observed, but the cursor and usage history are
            // left untouched.
            if (currentIndex < 0) return;
            _cursor = currentIndex;
            // Stamps the current cut number without counting a cut or resetting hold time, so the
            // manually chosen preset takes the recent-use penalty.
            _lastUsedAt[currentIndex] = _cutNumber;
        }

        private void CaptureFreshEvents(DirectorContext context)
        {
            // Keeps only bits that are on now but were off on the previous tick. Example: Impact
            // on the previous tick and Impact|Jumped now give Jumped alone. A held bit must drop
            // and rise again to re-trigger.
            DirectorEvent fresh = context.Events & ~_eventsDown;
            _eventsDown = context.Events;
            if (fresh == DirectorEvent.None) return;

            _pendingEvents |= fresh;
            // Intensity is read only when a fresh bit arrives, and only raises the stored value.
            float intensity = Clamp01(context.EventIntensity);
            if (intensity > _pendingEventIntensity) _pendingEventIntensity = intensity;
        }

        private int SelectNextShot(
            CameraPreset current,
            DirectorContext context,
            DirectorEvent pendingEvents)
        {
            // The comparison is strict, so an exact tie keeps the earlier index. A result of -1
            // means no candidate passed the filter.
            int best = -1;
            float bestScore = float.MinValue;
            for (int i = 0; i < ShotList.Length; i++)
            {
                CameraPreset candidate = ShotList[i];
                // Skips the current preset and every preset in the same non-Unknown family, so
                // each cut changes the kind of shot.
                if (candidate == current || AreVisuallySimilar(current, candidate))
                    continue;

                // Event weights, roughly 11–175 after scaling, outweigh the other scores combined.
                // Novelty reaches at most 31.05, style at most 7 and motion at most about 19.
                // Without events, novelty, style and motion decide.
                float score = ScoreNovelty(i)
                            + ScoreStyle(candidate, Style)
                            + ScoreMotion(candidate, context)
                            + ScoreEvents(candidate, pendingEvents, _pendingEventIntensity)
                            + ScoreSequenceTieBreak(i);
                if (score > bestScore)
                {
                    bestScore = score;
                    best = i;
                }
            }

            return best;
        }

        private float ScoreNovelty(int index)
        {
            // Age counts cuts since last use. Example: last used at cut 3 and now cut 8 gives age
            // 5 and a score of 6.75.
            int age = _cutNumber - _lastUsedAt[index];
            if (age < 0) age = 0;
            // Clamped to 23, so the score tops out at 31.05 and long-unused shots stop gaining
            // over one another.
            if (age > ShotList.Length + 4) age = ShotList.Length + 4;
            float score = age * 1.35f;
            // Shown within the last two cuts: age 2 gives 2.7 − 9 = −6.3, pushing recent repeats
            // below most other candidates.
            if (age <= 2) score -= 9f;
            return score;
        }

        // Deterministically prefers the next preset in the declared list when other scores
        // tie, while never allowing the tie-break to exceed one novelty rank.
        private float ScoreSequenceTieBreak(int index)
        {
            // Distance forward from the cursor, wrapping around. With the cursor at 18, index 0 is
            // distance 1. With a cursor of -1, index 0 is distance 1.
            int distance = (index - _cursor + ShotList.Length) % ShotList.Length;
            if (distance == 0) distance = ShotList.Length;
            // The next entry scores (19 − 1) × 0.001 = 0.018 and the cursor itself scores 0. Every
            // value stays below one novelty step of 1.35.
            return (ShotList.Length - distance) * 0.001f;
        }

        /// <summary>
        /// Fixed bonuses of up to 7 for presets that suit each style. Neutral, and any preset not
        /// named under a style, scores 0.
        /// </summary>
        private static float ScoreStyle(CameraPreset preset, DirectorStyle style)
        {
            switch (style)
            {
                case DirectorStyle.Action:
                    return preset == CameraPreset.SpectatorChase ? 7f :
                           preset == CameraPreset.CrashZoom ? 6.5f :
                           preset == CameraPreset.LowAngleChase ? 6f :
                           preset == CameraPreset.WhipPan || preset == CameraPreset.ImpactCam ? 5.5f :
                           preset == CameraPreset.OverShoulder ? 5f :
                           preset == CameraPreset.DollyFollow ? 4.5f :
                           preset == CameraPreset.BodyCam || preset == CameraPreset.DroneSwoop ? 4f :
                           preset == CameraPreset.RailPass ? 3f :
                           preset == CameraPreset.DollyZoom || preset == CameraPreset.DutchOrbit ? 2.5f :
                           preset == CameraPreset.HeroReveal || preset == CameraPreset.CameraShake ? 2f : 0f;
                case DirectorStyle.Horror:
                    return preset == CameraPreset.DutchOrbit ? 7f :
                           preset == CameraPreset.HandheldDocumentary ? 6f :
                           preset == CameraPreset.BodyCam || preset == CameraPreset.SecurityCamera ? 5f :
                           preset == CameraPreset.TopDown || preset == CameraPreset.CameraShake ||
                           preset == CameraPreset.DollyZoom || preset == CameraPreset.ImpactCam ? 4f :
                           preset == CameraPreset.CrashZoom ? 3f :
                           preset == CameraPreset.LowAngleChase ? 2f : 0f;
                case DirectorStyle.MusicVideo:
                    return preset == CameraPreset.DollyZoom || preset == CameraPreset.WhipPan ? 7f :
                           preset == CameraPreset.OrbitCamera || preset == CameraPreset.RailPass ||
                           preset == CameraPreset.DroneSwoop || preset == CameraPreset.DutchOrbit ? 6f :
                           preset == CameraPreset.HeroReveal ? 5f :
                           preset == CameraPreset.CrashZoom ? 4.5f :
                           preset == CameraPreset.CraneRise ? 4f :
                           preset == CameraPreset.TopDown ? 2f : 0f;
                case DirectorStyle.Tactical:
                    return preset == CameraPreset.SpectatorChase ? 7f :
                           preset == CameraPreset.OverShoulder ? 6f :
                           preset == CameraPreset.TopDown || preset == CameraPreset.SecurityCamera ? 5f :
                           preset == CameraPreset.DroneSwoop ? 4.5f :
                           preset == CameraPreset.BodyCam ? 4f :
                           preset == CameraPreset.DollyFollow || preset == CameraPreset.ImpactCam ? 3f :
                           preset == CameraPreset.LowAngleChase ? 2f : 0f;
                case DirectorStyle.Comedy:
                    return preset == CameraPreset.CrashZoom ? 7f :
                           preset == CameraPreset.WhipPan || preset == CameraPreset.ImpactCam ? 6f :
                           preset == CameraPreset.TopDown ? 6f :
                           preset == CameraPreset.BodyCam || preset == CameraPreset.CameraShake ? 5f :
                           preset == CameraPreset.HandheldDocumentary ||
                           preset == CameraPreset.SecurityCamera ? 4f :
                           preset == CameraPreset.DollyZoom ? 3.5f :
                           preset == CameraPreset.HeroReveal ? 3f : 0f;
                default:
                    return 0f;
            }
        }

        /// <summary>
        /// Adds bonuses from one speed band, plus independent airborne, acceleration and turn
        /// bonuses. Speeds from 0.35 up to 1.25 add nothing from the band.
        /// </summary>
        private static float ScoreMotion(CameraPreset preset, DirectorContext context)
        {
            float score = 0f;
            float speed = MagnitudeOrZero(context.LinearSpeed);
            float acceleration = MagnitudeOrZero(context.LinearAcceleration);
            float turn = MagnitudeOrZero(context.TurnRateDegreesPerSecond);

            // Near-stationary subjects favour orbiting, static and rising shots, and slightly
            // penalise follow shots.
            if (speed < 0.35f)
            {
                switch (preset)
                {
                    case CameraPreset.OrbitCamera:
                    case CameraPreset.DollyZoom:
                    case CameraPreset.SecurityCamera:
                        score += 4f;
                        break;
                    case CameraPreset.CraneRise:
                    case CameraPreset.HeroReveal:
                    case CameraPreset.DroneSwoop:
                    case CameraPreset.DutchOrbit:
                        score += 3f;
                        break;
                    case CameraPreset.RailPass:
                    case CameraPreset.CrashZoom:
                        score += 2f;
                        break;
                    case CameraPreset.TopDown:
                        score += 1f;
                        break;
                    case CameraPreset.DollyFollow:
                    case CameraPreset.LowAngleChase:
                    case CameraPreset.OverShoulder:
                    case CameraPreset.BodyCam:
                    case CameraPreset.SpectatorChase:
                        score -= 1f;
                        break;
                }
            }
            else if (speed >= 4f)
            {
                switch (preset)
                {
                    case CameraPreset.SpectatorChase:
                        score += 7f;
                        break;
                    case CameraPreset.LowAngleChase:
                        score += 6f;
                        break;
                    case CameraPreset.DollyFollow:
                    case CameraPreset.OverShoulder:
                        score += 5f;
                        break;
                    case CameraPreset.BodyCam:
                    case CameraPreset.DroneSwoop:
                        score += 4f;
                        break;
                    case CameraPreset.RailPass:
                    case CameraPreset.HandheldDocumentary:
                    case CameraPreset.WhipPan:
                    case CameraPreset.ImpactCam:
                        score += 3f;
                        break;
                    case CameraPreset.CrashZoom:
                        score += 2f;
                        break;
                }
            }
            else if (speed >= 1.25f)
            {
                switch (preset)
                {
                    case CameraPreset.SpectatorChase:
                    case CameraPreset.LowAngleChase:
                    case CameraPreset.DollyFollow:
                    case CameraPreset.OverShoulder:
                        score += 2.5f;
                        break;
                    case CameraPreset.BodyCam:
                        score += 1.5f;
                        break;
                }
            }

            // Example: speed 5 and airborne give LowAngleChase 6 + 5 = 11. The GunSideTracking and
            // OverShoulder case adds nothing.
            if (context.IsAirborne)
            {
                switch (preset)
                {
                    case CameraPreset.DroneSwoop:
                        score += 7f;
                        break;
                    case CameraPreset.LowAngleChase:
                        score += 5f;
                        break;
                    case CameraPreset.CraneRise:
                        score += 4f;
                        break;
                    case CameraPreset.TopDown:
                    case CameraPreset.SpectatorChase:
                        score += 3f;
                        break;
                    case CameraPreset.GunSideTracking:
                    case CameraPreset.OverShoulder:
                        break;
                    case CameraPreset.RailPass:
                        score += 1f;
                        break;
                }
            }

            // Sudden speed changes of 4 or more favour impact-style shots.
            if (acceleration >= 4f)
            {
                if (preset == CameraPreset.ImpactCam) score += 5f;
                if (preset == CameraPreset.CameraShake || preset == CameraPreset.CrashZoom) score += 3f;
                if (preset == CameraPreset.HandheldDocumentary) score += 2f;
            }

            // This threshold is lower than RapidTurnDegreesPerSecond, so turns from 90 to 135 °/s
            // shape the choice without delaying the cut.
            if (turn >= 90f)
            {
                if (preset == CameraPreset.WhipPan) score += 6f;
                if (preset == CameraPreset.DutchOrbit) score += 3f;
                if (preset == CameraPreset.HandheldDocumentary) score += 2f;
                if (preset == CameraPreset.TopDown) score += 2f;
            }

            return score;
        }

        private static float ScoreEvents(
            CameraPreset preset,
            DirectorEvent events,
            float intensity)
        {
            if (events == DirectorEvent.None) return 0f;

            float score = 0f;
            // Strength runs from 0.75 at intensity 0 to 1.25 at intensity 1. Example: Impact at
            // full intensity gives ImpactCam 140 × 1.25 = 175.
            float strength = 0.75f + Clamp01(intensity) * 0.5f;

            // Within one event bit only the first matching preset scores. When several bits are
            // pending, their contributions add up.
            if ((events & DirectorEvent.Impact) != 0)
            {
                if (preset == CameraPreset.ImpactCam) score += 140f * strength;
                else if (preset == CameraPreset.CameraShake) score += 120f * strength;
                else if (preset == CameraPreset.CrashZoom) score += 80f * strength;
                else if (preset == CameraPreset.HandheldDocumentary) score += 25f * strength;
                else if (preset == CameraPreset.BodyCam) score += 20f * strength;
            }

            if ((events & DirectorEvent.Landed) != 0)
            {
                if (preset == CameraPreset.HeroReveal) score += 120f * strength;
                else if (preset == CameraPreset.CrashZoom) score += 35f * strength;
                else if (preset == CameraPreset.LowAngleChase) score += 30f * strength;
                else if (preset == CameraPreset.CraneRise || preset == CameraPreset.DroneSwoop) score += 15f * strength;
            }

            if ((events & DirectorEvent.ActionCompleted) != 0)
            {
                if (preset == CameraPreset.HeroReveal) score += 130f * strength;
                else if (preset == CameraPreset.DollyZoom) score += 125f * strength;
                else if (preset == CameraPreset.CrashZoom) score += 90f * strength;
                else if (preset == CameraPreset.CraneRise) score += 25f * strength;
                else if (preset == CameraPreset.OrbitCamera) score += 20f * strength;
            }

            if ((events & DirectorEvent.SubjectAcquired) != 0)
            {
                if (preset == CameraPreset.CrashZoom) score += 110f * strength;
                else if (preset == CameraPreset.DollyFollow) score += 90f * strength;
                else if (preset == CameraPreset.DollyZoom) score += 80f * strength;
                else if (preset == CameraPreset.OverShoulder) score += 75f * strength;
                else if (preset == CameraPreset.OrbitCamera) score += 60f * strength;
            }

            if ((events & DirectorEvent.Jumped) != 0)
            {
                if (preset == CameraPreset.DroneSwoop) score += 130f * strength;
                else if (preset == CameraPreset.LowAngleChase) score += 100f * strength;
                else if (preset == CameraPreset.CraneRise) score += 70f * strength;
                else if (preset == CameraPreset.TopDown) score += 40f * strength;
            }

            if ((events & DirectorEvent.NearMiss) != 0)
            {
                if (preset == CameraPreset.ImpactCam) score += 120f * strength;
                else if (preset == CameraPreset.BodyCam) score += 100f * strength;
                else if (preset == CameraPreset.WhipPan) score += 95f * strength;
                else if (preset == CameraPreset.CameraShake) score += 90f * strength;
                else if (preset == CameraPreset.HandheldDocumentary) score += 70f * strength;
            }

            return score;
        }

        private void CommitCut(CameraPreset next, DirectorCutReason reason)
        {
            _held = 0f;
            // Incremented before stamping, so the new shot's age is 0 on the next selection.
            _cutNumber++;
            // Keeps ObserveManualChange from treating this director's own cut as a manual change
            // on the next tick.
            _observedCurrent = next;
            int nextIndex = IndexOf(next);
            if (nextIndex >= 0)
            {
                _cursor = nextIndex;
                _lastUsedAt[nextIndex] = _cutNumber;
            }
            // Pending events are consumed by any cut, including a pacing cut. _eventsDown is kept,
            // so bits still held are not raised again.
            _pendingEvents = DirectorEvent.None;
            _pendingEventIntensity = 0f;
            LastCutReason = reason;
        }

        /// <summary>
        /// Fixed priority when several events are pending: ActionCompleted, Landed, Impact,
        /// SubjectAcquired, Jumped, then NearMiss. Any other bits report Pacing.
        /// </summary>
        private static DirectorCutReason ReasonFor(DirectorEvent events)
        {
            if ((events & DirectorEvent.ActionCompleted) != 0)
                return DirectorCutReason.ActionCompleted;
            if ((events & DirectorEvent.Landed) != 0) return DirectorCutReason.Landing;
            if ((events & DirectorEvent.Impact) != 0) return DirectorCutReason.Impact;
            if ((events & DirectorEvent.SubjectAcquired) != 0)
                return DirectorCutReason.SubjectAcquired;
            if ((events & DirectorEvent.Jumped) != 0) return DirectorCutReason.Jump;
            if ((events & DirectorEvent.NearMiss) != 0) return DirectorCutReason.NearMiss;
            return DirectorCutReason.Pacing;
        }

        /// <summary>
        /// Shares the 2.2 speed threshold with CalculateShotLength and the 4 acceleration threshold
        /// with ScoreMotion.
        /// </summary>
        private static bool IsMotionDriven(DirectorContext context)
        {
            return MagnitudeOrZero(context.LinearSpeed) >= 2.2f
                   || MagnitudeOrZero(context.LinearAcceleration) >= 4f
                   || context.IsAirborne;
        }

        /// <summary>
        /// A numeric range check, so it depends on Neutral and Comedy bounding the style values in
        /// declaration order.
        /// </summary>
        private static bool IsKnownStyle(DirectorStyle style)
        {
            return style >= DirectorStyle.Neutral && style <= DirectorStyle.Comedy;
        }

        /// <summary>
        /// NaN, infinite, non-positive and sub-second lengths all become 1 second.
        /// </summary>
        private static float NormaliseShotLength(float shotSeconds)
        {
            return IsPositiveFinite(shotSeconds) && shotSeconds >= 1f ? shotSeconds : 1f;
        }

        /// <summary>
        /// Absolute value. NaN or infinite input becomes 0, so corrupt sensor data neither scores
        /// nor delays anything.
        /// </summary>
        private static float MagnitudeOrZero(float value)
        {
            if (float.IsNaN(value) || float.IsInfinity(value)) return 0f;
            return value < 0f ? -value : value;
        }

        private static float Clamp01(float value)
        {
            // Negative infinity becomes 0 here, while positive infinity becomes 1 on the next
            // line.
            if (float.IsNaN(value) || value <= 0f) return 0f;
            if (float.IsInfinity(value) || value >= 1f) return 1f;
            return value;
        }

        private static bool IsPositiveFinite(float value)
        {
            return value > 0f && !float.IsNaN(value) && !float.IsInfinity(value);
        }

        /// <summary>
        /// Linear search over the 19 entries. Returns -1 for any preset absent from ShotList.
        /// </summary>
        private static int IndexOf(CameraPreset preset)
        {
            for (int i = 0; i < ShotList.Length; i++)
                if (ShotList[i] == preset) return i;
            return -1;
        }
    }
}
