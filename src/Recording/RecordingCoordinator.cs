using System;
using System.Collections.Generic;
using BonelabCinematicCamera.Audio;
using BonelabCinematicCamera.Camera;
using BonelabCinematicCamera.Core;
using BonelabCinematicCamera.Quest;
using BonelabCinematicCamera.UI;
using UnityEngine;

namespace BonelabCinematicCamera.Recording
{
    /// <summary>
    /// Turns trigger presses into finished clips.
    ///
    /// One press starts a clip; a second press stops it. In between the
    /// coordinator owns a render target on the lens camera, feeds each
    /// finished frame to a <see cref="ClipRecordingSession"/>, pumps the audio
    /// capture, enforces the reliability rules (storage, duration) and keeps
    /// the state machine honest.
    ///
    /// The host gives it a <see cref="CinematicCameraInstance"/> to record
    /// from and calls <see cref="Tick"/> once per frame.
    ///
    /// Stop is non-blocking: it flips to <c>Stopping</c> and then walks
    /// <c>Encoding</c> and <c>Saving</c> across later frames, so the headset
    /// keeps rendering while the clip is sealed.
    /// </summary>
    public sealed class RecordingCoordinator : IDisposable
    {
        /// <summary>
        /// Every state change goes through this machine; the coordinator never writes a state of
        /// its own.
        /// </summary>
        private readonly RecordingStateMachine _machine = new RecordingStateMachine();
        private readonly CountdownTimer _countdown = new CountdownTimer();
        private readonly ModSettings _settings;
        private readonly AndroidStorage _storage;
        private readonly AndroidMediaIndex _mediaIndex;
        private readonly AudioCaptureService _audio;
        private readonly CrashTrace _trace;
        private readonly string _tag;
        private ClipRecordingSession _session;
        private CinematicCameraInstance _boundCamera;
        /// <summary>
        /// This is the warning schedule for the current clip, built when it starts.
        /// _nextWarningIndex points at the first warning not yet shown.
        /// </summary>
        private IReadOnlyList<DurationWarning> _warnings = Array.Empty<DurationWarning>();
        private int _nextWarningIndex;
        private float _storageCheckTimer;
        /// <summary>
        /// -1 means either no reading yet or an unreadable volume. In that case the readouts show
        /// no storage figure and no warning.
        /// </summary>
        private long _cachedFreeBytes = -1;
        /// <summary>
        /// Counts critical storage readings in a row. Any normal or unreadable reading sets it back
        /// to zero.
        /// </summary>
        private int _consecutiveCriticalReadings;
        private const int CriticalReadingsBeforeStopping = 2;
        /// <summary>
        /// Shown as save progress from 0 to 1. Encoding raises it toward 0.9, and only a saved clip
        /// sets it to 1.
        /// </summary>
        private float _saveProgress;
        private readonly bool _isExtraAngle;

        /// <param name="tag">
        /// Distinguishes the recordings of a camera group. In a group each
        /// take becomes several clips, and tagging them by who they come
        /// from is the only way to tell them apart afterwards. Left null on
        /// the main camera.
        /// </param>
        public RecordingCoordinator(ModSettings settings, AndroidStorage storage,
                                    AndroidMediaIndex mediaIndex, AudioCaptureService audio,
                                    string tag = null, bool isExtraAngle = false)
        {
            _isExtraAngle = isExtraAngle;
            _settings = settings;
            _storage = storage;
            _mediaIndex = mediaIndex;
            _audio = audio;
            // A blank or whitespace tag counts as no tag, so this recorder then behaves as the
            // main camera.
            _tag = string.IsNullOrWhiteSpace(tag) ? null : tag;
            // Each recorder writes its own trace. A tag of "B" gives "recording-b", and the main
            // camera's trace is "recording".
            _trace = new CrashTrace(_tag == null ? "recording" : "recording-" + _tag.ToLowerInvariant());
            _countdown.Completed += OnCountdownComplete;
            _machine.StateChanged += (from, to) =>
                ModLog.Debug(() => $"Recording state {from} -> {to}");
        }

        // ------------------------------------------------------------
        // Observable state.
        // ------------------------------------------------------------

        /// <summary>
        /// Fires whenever the recorder changes in a way the menus should
        /// show.
        /// </summary>
        public event Action StateChangedForMenu;

        /// <summary>
        /// Labels a clip by the camera that produced it, so a group's takes
        /// show which angle they are. Read at the moment a clip starts.
        /// </summary>
        public Func<CinematicCameraInstance, string> ClipTagFor { get; set; }

        /// <summary>
        /// Asks whether a camera takes part in a multi-camera take.
        /// </summary>
        public Func<CinematicCameraInstance, bool> PartOfMultiCam { get; set; }

        public RecordingState State => _machine.State;

        public bool IsRecording => _machine.IsCapturingFrames;

        public bool IsBusy => _machine.IsBusy;

        public long EncodedFrames => _session?.EncodedFrames ?? 0;

        /// <summary>
        /// How full the encoder queue is. Surfaced so the menus can show
        /// how close a device is to its encoding limit.
        /// </summary>
        public float Pressure => _session?.Pressure ?? 0f;

        /// <summary>
        /// The camera the current clip records from, if any.
        /// </summary>
        public CinematicCameraInstance BoundCamera => _boundCamera;

        // ------------------------------------------------------------
        // User-facing status. Menu code displays these; the coordinator
        // never talks to the screen directly.
        // ------------------------------------------------------------

        /// <summary>A short human sentence about what just happened.</summary>
        public string StatusMessage { get; private set; }

        /// <summary>Set when the last action ended in a <c>Failed</c> state.</summary>
        public string ErrorMessage { get; private set; }

        /// <summary>The path of the last clip that was fully saved, if any.</summary>
        public string LastSavedPath { get; private set; }

        // ------------------------------------------------------------
        // Commands. All of them are safe to call from menu buttons.
        // ------------------------------------------------------------

        /// <summary>
        /// The single entry point the trigger should use: start when idle,
        /// stop when running, ignore while busy.
        /// </summary>
        public void ToggleRecording(CinematicCameraInstance camera)
        {
            // Stop is checked first. CanStop and CanStart never hold at the same time, so at most
            // one branch runs.
            if (_machine.CanStop)
            {
                StopAndSave("Stopped by the player");
                return;
            }

            if (_machine.CanStart)
            {
                StartRecording(camera);
                return;
            }

            // Preparing, Stopping, Encoding, Saving, Completed, Failed and Recovering only report
            // here. Failed needs AcknowledgeFailure or ForceIdle before a new start.
            SetStatus($"Busy: {RecordingStateMachine.ShortLabel(_machine.State)}");
        }

        /// <summary>
        /// Begins a clip from <paramref name="camera"/>. Nothing is allocated
        /// or opened until every pre-flight check has passed, so a refusal
        /// never leaves half a pipeline behind.
        /// </summary>
        /// <returns>True when recording actually started.</returns>
        public bool StartRecording(CinematicCameraInstance camera)
        {
            return StartRecording(camera, true);
        }

        /// <summary>
        /// Begins a clip, optionally without the visible countdown. The
        /// camera group needs this: its cameras must start on the same
        /// frame, and each one running its own countdown would open them by
        /// different amounts. The group counts down once and releases every
        /// angle together.
        /// </summary>
        public bool StartRecording(CinematicCameraInstance camera, bool useCountdown)
        {
            // IsAlive is checked as well as null, so a destroyed camera that is still referenced
            // is refused.
            if (camera == null || !camera.IsAlive)
            {
                SetError("No camera to record from.");
                return false;
            }

            if (!_machine.CanStart)
            {
                SetStatus($"Cannot start from {_machine.State}.");
                return false;
            }

            // The previous error is cleared before the checks, so a refusal below shows only its
            // own message.
            ErrorMessage = null;
            // Extra angles always use the group profile. The main camera asks PartOfMultiCam, and
            // without that callback it counts as recording alone.
            bool partOfGroup = _isExtraAngle || (PartOfMultiCam?.Invoke(camera) ?? false);
            VideoProfile profile = _settings.BuildVideoProfile(partOfGroup);
            // Storage is checked while the machine is still Idle, so a refusal needs no cleanup
            // and a new start can follow at once.
            if (!CheckStorageBeforeStart(profile))
            {
                return false;
            }

            if (!_machine.TryTransition(RecordingState.Preparing, "trigger pressed"))
            {
                SetError(_machine.LastRejection);
                return false;
            }

            _trace.Begin(_settings.UserDataDirectory,
                $"START {profile} headset={HeadsetProfile.Describe(_settings.Headset)} " +
                $"resolution={_settings.Resolution} aspect={_settings.AspectRatio} " +
                $"frameRate={_settings.FrameRate} " +
                $"audio={_settings.AudioMode} limit={_settings.ClipLimit} " +
                $"transfer=automatic-safe");
            Breadcrumbs.Mark($"recorder {_tag ?? "main"}: starting on camera {camera.Id}, {profile}");
            // Audio starts before the session is created, and both failure paths below stop it
            // again.
            _audio.Start(_settings.AudioMode, _settings.MicrophoneGain);
            Breadcrumbs.Mark($"recorder {_tag ?? "main"}: audio started, preparing session");
            // An audio note replaces the status only when there is one. On success the final
            // status below overwrites it.
            if (!string.IsNullOrEmpty(_audio.StatusMessage))
            {
                SetStatus(_audio.StatusMessage);
            }
            // An explicit tag always wins. ClipTagFor is asked only for an untagged recorder, and
            // it may return null.
            _session = new ClipRecordingSession(_settings, _storage, _audio)
            {
                NameTag = _tag ?? ClipTagFor?.Invoke(camera)
            };

            // A failed Prepare leaves the machine in Failed, not Idle, so the error stays visible
            // until it is acknowledged or ForceIdle runs.
            if (!_session.Prepare(profile, out string prepareError))
            {
                _session.Dispose();
                _session = null;
                _audio.Stop();
                _machine.ForceFail(prepareError);
                SetError("Encoder failed: " + prepareError);
                RaiseChanged();
                return false;
            }
            _trace.Write("frame submission: " + _session.InputPathDescription);
            Breadcrumbs.Mark($"recorder {_tag ?? "main"}: session prepared, acquiring render targets");

            // The render target is acquired last. A failure here therefore has to abandon and
            // dispose the prepared session as well.
            RenderTexture target = camera.AcquireRecordingTarget(profile.Width, profile.Height);
            if (target == null)
            {
                _session.Abandon("Could not create the lens render target");
                _session.Dispose();
                _session = null;
                _audio.Stop();
                _machine.ForceFail("Render target creation failed");
                SetError($"Could not create a render target at {profile.Width}x{profile.Height}");
                RaiseChanged();
                return false;
            }

            // The camera is bound only once the session and target both exist; ReleaseCamera acts
            // only on a bound camera.
            _boundCamera = camera;
            // Per-clip counters restart here so nothing carries over from the previous take.
            _warnings = DurationPolicy.BuildSchedule(DurationPolicy.ToTimeSpan(_settings.ClipLimit));
            _nextWarningIndex = 0;
            _saveProgress = 0f;
            _consecutiveCriticalReadings = 0;
            // With useCountdown false the timer is never started. When Start returns false, the
            // clip records at once, just as with no countdown.
            if (useCountdown && _countdown.Start(_settings.Countdown))
            {
                _machine.TryTransition(RecordingState.Countdown, "countdown configured");
                SetStatus($"Recording in {_countdown.SecondsRemaining}...");
            }
            else
            {
                _machine.TryTransition(RecordingState.Recording, "no countdown");
                SetStatus("Recording.");
            }

            // The overlay word follows the state that was just entered.
            camera.ShowMessage(
                _machine.State == RecordingState.Countdown ? "COUNTDOWN" : "RECORDING", 3f);
            Breadcrumbs.Mark($"recorder {_tag ?? "main"}: {_machine.State}");
            RaiseChanged();
            return true;
        }

        /// <summary>
        /// Hands a failed or inconsistent recorder back to its starting
        /// state without saving anything, so it can be started again
        /// without restarting the game.
        /// </summary>
        public void ForceIdle(string reason)
        {
            ModLog.Warn($"Forcing the recorder back to idle: {reason}");
            _trace.End($"forced idle: {reason}");
            // Each teardown step is wrapped on its own, so one throwing step does not stop the
            // rest of the reset.
            try { _session?.Abandon(reason); }
            catch (Exception ex)
            { ModLog.Debug(() => "Abandoning the session during a reset failed: " + ModLog.Describe(ex)); }
            try { _session?.Dispose(); }
            catch (Exception ex)
            { ModLog.Debug(() => "Disposing during a reset failed: " + ModLog.Describe(ex)); }
            _session = null;
            ReleaseCamera();
            _boundCamera = null;
            try { _audio.Stop(); }
            catch (Exception ex)
            { ModLog.Debug(() => "Stopping audio during a reset failed: " + ModLog.Describe(ex)); }
            _countdown.Cancel();
            _warnings = Array.Empty<DurationWarning>();
            _nextWarningIndex = 0;
            _saveProgress = 0f;
            _storageCheckTimer = 0f;
            // Reset is only accepted from Completed, Failed or Recovering, so the machine is
            // failed first. From Idle or mid-clip this pair always ends in Idle.
            _machine.ForceFail(reason);
            _machine.Reset();
            ErrorMessage = null;
            SetStatus("Reset.");
            RaiseChanged();
        }

        /// <summary>
        /// Stops capturing and finishes the clip over later frames. Safe to
        /// call from the trigger, a button, the storage check or the
        /// emergency path - it only reports when there is nothing to stop.
        /// </summary>
        public void StopAndSave(string reason)
        {
            if (!_machine.CanStop)
            {
                SetStatus("Nothing is recording.");
                return;
            }

            // A countdown has not started the clip yet, so stopping it discards the prepared
            // session instead of saving.
            if (_machine.State == RecordingState.Countdown)
            {
                _countdown.Cancel();
                CancelPreparedClip("Countdown cancelled");
                return;
            }

            // Once the state is Stopping, CanStop is false, so a second stop request only reports
            // "Nothing is recording."
            if (!_machine.TryTransition(RecordingState.Stopping, reason))
            {
                SetError(_machine.LastRejection);
                return;
            }

            ModLog.Info($"Stopping the recording: {reason}");
            Breadcrumbs.Mark($"recorder {_tag ?? "main"}: stopping ({reason})");
            SetStatus("Finishing the clip...");
            try
            {
                // BeginStop only closes the input. Draining and saving happen on later ticks
                // through Encoding and Saving.
                _session?.BeginStop();
                _machine.TryTransition(RecordingState.Encoding, "input closed");
            }
            catch (Exception ex)
            {
                // A throw here fails the clip outright and nothing is saved.
                FailCurrentClip("Failed while stopping: " + ModLog.Describe(ex));
            }
            RaiseChanged();
        }

        /// <summary>
        /// Stops immediately with whatever has been captured so far, so a
        /// runaway recording can never exhaust storage or the headset's
        /// memory.
        /// </summary>
        public void EmergencyStop(string reason)
        {
            if (!IsBusy)
            {
                return;
            }

            ModLog.Warn($"Emergency stop: {reason}");
            // Countdown goes through StopAndSave, which cancels it rather than saving.
            if (_machine.CanStop)
            {
                StopAndSave(reason);
                return;
            }

            // Preparing has produced nothing to save, so it is cancelled.
            if (_machine.State == RecordingState.Preparing)
            {
                CancelPreparedClip(reason);
                return;
            }

            // Stopping, Encoding, Saving and Recovering are already finishing the clip, so only
            // the status changes.
            SetStatus($"Finishing the clip: {reason}");
        }

        /// <summary>
        /// Unlike FailCurrentClip, this ends in Idle with no error set.
        /// </summary>
        private void CancelPreparedClip(string reason)
        {
            _trace.End("cancelled: " + reason);
            // The pass through Stopping only shows in the state log. Reset refuses from Stopping,
            // so ForceFail has to come before it.
            _machine.TryTransition(RecordingState.Stopping, reason);
            _session?.Dispose();
            _session = null;
            ReleaseCamera();
            _audio.Stop();
            _machine.ForceFail(reason);
            _machine.Reset();
            SetStatus("Recording cancelled.");
            RaiseChanged();
        }

        /// <summary>
        /// Leaves the machine in Failed, not Idle, so the error stays shown until it is
        /// acknowledged or ForceIdle runs.
        /// </summary>
        private void FailCurrentClip(string reason)
        {
            _trace.End("failed: " + reason);
            SetError(reason);
            _session?.Abandon(reason);
            _session?.Dispose();
            _session = null;
            ReleaseCamera();
            _audio.Stop();
            _machine.ForceFail(reason);
            RaiseChanged();
        }

        // ------------------------------------------------------------
        // Frame pump. Exactly one call per frame.
        // ------------------------------------------------------------

        /// <summary>
        /// Advances the countdown, feeds frames to the encoder, enforces the
        /// duration limit and finalises the clip once the encoders drain.
        /// </summary>
        public void Tick(float deltaTime)
        {
            // Idle, Preparing, Stopping, Completed, Failed and Recovering have no per-frame work.
            switch (_machine.State)
            {
                case RecordingState.Countdown:
                    TickCountdown(deltaTime);
                    break;

                case RecordingState.Recording:
                    TickRecording(deltaTime);
                    break;

                case RecordingState.Encoding:
                    TickEncoding(deltaTime);
                    break;

                case RecordingState.Saving:
                    TickSaving();
                    break;
            }
        }

        private void TickCountdown(float deltaTime)
        {
            _countdown.Advance(deltaTime);
            // The session already runs during the countdown, so an encoder failure here fails the
            // clip before any recorded frame.
            if (_session?.WorkerFailure != null)
            {
                FailCurrentClip("The encoder failed: " + _session.WorkerFailure);
                return;
            }
            // Keep the pipeline moving while we count so frame one is in the
            // file immediately instead of after a burst of queued work.
            _session?.Pump(deltaTime, flushing: false);
            // Once the countdown has finished, the status set on completion is kept.
            if (_countdown.IsRunning)
            {
                SetStatus($"Recording in {_countdown.SecondsRemaining}...");
            }
        }

        private void OnCountdownComplete()
        {
            // Only a clip that is still counting down moves on; a completion arriving in any other
            // state is ignored.
            if (_machine.State != RecordingState.Countdown)
            {
                return;
            }

            _machine.TryTransition(RecordingState.Recording, "countdown finished");
            SetStatus("Recording.");
            _boundCamera?.ShowMessage("RECORDING", 3f);
            RaiseChanged();
        }

        private void TickRecording(float deltaTime)
        {
            // A missing camera stops and keeps what was captured. An encoder failure below
            // discards the clip instead.
            if (_session == null || _boundCamera == null || !_boundCamera.IsAlive)
            {
                StopAndSave("The camera was removed");
                return;
            }

            if (_session.WorkerFailure != null)
            {
                FailCurrentClip($"The encoder failed: {_session.WorkerFailure}");
                return;
            }

            // The frame rendered on an earlier tick is collected before the next render is
            // scheduled. Each frame therefore reaches the encoder at least one tick after it was
            // requested.
            RenderTexture finished = _boundCamera.TakeRenderedFrame();
            if (finished != null)
            {
                _session.CaptureFrame(finished);
            }
            // Renders are requested only on ticks the session selects, not on every game frame.
            if (_session.ShouldCaptureThisFrame(deltaTime))
            {
                _boundCamera.ScheduleRecordingRender();
            }
            _session.Pump(deltaTime, flushing: false);

            CheckDurationLimit();
            CheckStorageDuringRecording(deltaTime);
        }

        private void TickEncoding(float deltaTime)
        {
            if (_session == null)
            {
                _machine.ForceFail("The session vanished while encoding");
                RaiseChanged();
                return;
            }

            if (_session.WorkerFailure != null)
            {
                FailCurrentClip($"The encoder failed: {_session.WorkerFailure}");
                return;
            }

            // This is an estimate, not measured drain. It rises 0.8 per second and caps at 0.9,
            // e.g. 0.8 after one second at any frame rate and 0.9 after about 1.13 seconds.
            _saveProgress = Mathf.Min(0.9f, _saveProgress + deltaTime * 0.8f);
            // False means encoded data is still pending, so the clip stays in Encoding and is
            // polled again next tick.
            if (!_session.PumpUntilDrained())
            {
                return;
            }

            // If the move to Saving is refused, the state is unchanged and this runs again next
            // tick.
            if (!_machine.TryTransition(RecordingState.Saving, "encoders drained"))
            {
                return;
            }

            SetStatus("Saving...");
        }

        private void TickSaving()
        {
            if (_session == null)
            {
                _machine.ForceFail("The session vanished while saving");
                RaiseChanged();
                return;
            }

            // Release the lens target before filing the clip, rather than
            // after, so the camera has its live texture back while the clip
            // is being finalised.
            ReleaseCamera();
            Breadcrumbs.Mark($"recorder {_tag ?? "main"}: finalising");
            // Finalise completes within this single call, so this tick lasts as long as the save.
            bool saved = _session.Finalise(_mediaIndex, out string error);
            Breadcrumbs.Mark($"recorder {_tag ?? "main"}: finalised, saved={saved}");
            // Audio keeps running until the clip is finalised, and it is stopped whether or not
            // the save succeeded.
            _audio.Stop();
            _trace.End(saved
                ? $"saved {_session.FinalPath}"
                : $"save failed: {error}");

            if (saved)
            {
                LastSavedPath = _session.FinalPath;
                _saveProgress = 1f;
                // Elapsed is read here because the session is disposed below.
                string elapsed = RecordingClock.FormatShort(_session.Clock.Elapsed);
                // Completed lasts only until the Reset below, within this tick. The status and
                // LastSavedPath are what remain of it.
                _machine.TryTransition(RecordingState.Completed, "saved");
                SetStatus($"Saved {_session.DisplayName} ({elapsed})");
                _boundCamera?.ShowMessage($"SAVED {elapsed}", 5f);
            }
            else
            {
                // A failed save also returns to Idle through the Reset below; only ErrorMessage
                // records the failure.
                _machine.ForceFail(error);
                SetError($"Save failed: {error}");
            }

            _session.Dispose();
            _session = null;
            // The camera is unbound only after the SAVED message has been shown on it.
            _boundCamera = null;
            _machine.Reset();
            RaiseChanged();
        }

        /// <summary>
        /// Gives the lens its live texture back, if the bound camera is
        /// still alive.
        /// </summary>
        private void ReleaseCamera()
        {
            if (_boundCamera == null || !_boundCamera.IsAlive)
            {
                return;
            }
            _boundCamera.ReleaseRecordingTarget();
        }

        // ------------------------------------------------------------
        // Reliability rules.
        // ------------------------------------------------------------

        private void CheckDurationLimit()
        {
            if (_session == null)
            {
                return;
            }

            // The limit is read from the settings on every tick, while the warnings come from the
            // schedule built at start.
            TimeSpan limit = DurationPolicy.ToTimeSpan(_settings.ClipLimit);
            TimeSpan elapsed = _session.Clock.Elapsed;

            // Overlay warnings, in schedule order.
            while (_nextWarningIndex < _warnings.Count &&
                   elapsed >= _warnings[_nextWarningIndex].At)
            {
                DurationWarning warning = _warnings[_nextWarningIndex++];
                SetStatus(warning.Message);
                _boundCamera?.ShowMessage(warning.Message, warning.IsUrgent ? 4f : 2.5f);
            }

            // The last few seconds get the large number.
            int? final = DurationPolicy.FinalCountdownSeconds(elapsed, limit);
            // Only positive seconds are shown.
            if (final.HasValue && final.Value > 0)
            {
                SetStatus($"STOPPING IN {final.Value}");
            }

            if (DurationPolicy.ShouldAutoStop(elapsed, limit))
            {
                StopAndSave("Reached the maximum clip duration");
            }
        }

        private bool CheckStorageBeforeStart(VideoProfile profile)
        {
            long free = _storage.GetFreeBytes();
            _cachedFreeBytes = free;
            // An unknown amount of free space never blocks a start.
            if (free < 0)
            {
                ModLog.Warn("Free space could not be determined; recording without a pre-flight check.");
                return true;
            }

            // Insufficient refuses the start, and Tight starts anyway with a warning. fits is only
            // used in the Tight message.
            StorageVerdict verdict = StoragePolicy.Evaluate(
                profile, DurationPolicy.ToTimeSpan(_settings.ClipLimit),
                free, _settings.HasAnyAudio, out TimeSpan fits);

            if (verdict == StorageVerdict.Insufficient)
            {
                SetError(
                    $"Not enough storage. {StoragePolicy.FormatBytes(free)} free is under the minimum " +
                    $"for a {(int)StoragePolicy.MinimumUsefulClip.TotalSeconds} second clip.");
                return false;
            }

            if (verdict == StorageVerdict.Tight)
            {
                SetStatus($"Low storage: about {RecordingClock.FormatShort(fits)} will fit.");
            }

            return true;
        }

        private void CheckStorageDuringRecording(float deltaTime)
        {
            // Storage is read at most once per 5 seconds of summed frame time. Any time past 5 is
            // dropped when the timer resets.
            _storageCheckTimer += deltaTime;
            if (_storageCheckTimer < 5f)
            {
                return;
            }
            _storageCheckTimer = 0f;

            long free = _storage.GetFreeBytes();
            _cachedFreeBytes = free;
            if (free < 0)
            {
                // An unreadable volume is not evidence of a full one.
                _consecutiveCriticalReadings = 0;
                return;
            }
            else if (StoragePolicy.MustStopNow(free))
            {
                // One reading below the floor can be a transient, so the clip
                // is only stopped after consecutive critical readings.
                if (++_consecutiveCriticalReadings >= CriticalReadingsBeforeStopping)
                {
                    ModLog.Warn($"Storage critically low on {_consecutiveCriticalReadings} consecutive " +
                                $"readings ({StoragePolicy.FormatBytes(free)}); stopping the clip.");
                    StopAndSave("Storage is critically low");
                    return;
                }
            }
            else
            {
                _consecutiveCriticalReadings = 0;
            }

            // A critical reading that has not yet stopped the clip also reaches this warning
            // check.
            if (StoragePolicy.ShouldWarn(free))
            {
                SetStatus($"LOW STORAGE {StoragePolicy.FormatBytes(free)}");
            }
        }

        // ------------------------------------------------------------
        // Read-outs for the UI.
        // ------------------------------------------------------------

        /// <summary>A snapshot of every number the menus can show.</summary>
        public ReadoutModel BuildReadout()
        {
            // With no session, the figures come from the current settings through the no-argument
            // profile, and Remaining is the full limit.
            VideoProfile profile = _session?.Profile ?? _settings.BuildVideoProfile();
            TimeSpan limit = DurationPolicy.ToTimeSpan(_settings.ClipLimit);
            TimeSpan elapsed = _session?.Clock.Elapsed ?? TimeSpan.Zero;

            // The storage fields use the last cached reading. Before any reading they show no text
            // and no warning.
            return new ReadoutModel
            {
                State = _machine.State,
                Preset = _settings.CurrentPreset,
                AudioMode = _settings.AudioMode,
                MicrophoneLive = _audio.MicrophoneActive,
                Width = profile.Width,
                Height = profile.Height,
                FrameRate = profile.FrameRate,
                Elapsed = elapsed,
                Remaining = _session != null
                    ? _session.Clock.Remaining(limit)
                    : limit,
                CountdownSeconds = _countdown.SecondsRemaining,
                StorageWarning = _cachedFreeBytes >= 0 &&
                                 StoragePolicy.ShouldWarn(_cachedFreeBytes),
                StorageText = _cachedFreeBytes >= 0
                    ? StoragePolicy.FormatBytes(_cachedFreeBytes)
                    : null,
                StatusMessage = StatusMessage,
                ErrorMessage = ErrorMessage,
                EncoderPressure = _session?.Pressure ?? 0f,
                DroppedFrames = _session?.DroppedFrames ?? 0,
                SaveProgress = _saveProgress
            };
        }

        /// <summary>
        /// One line describing the audio, encoder and memory state of the
        /// current session. Also written to the crash trace, so a stalled
        /// session leaves a record of it.
        /// </summary>
        public string BuildPipelineSummary()
        {
            // With no session nothing is written to the trace either.
            if (_session == null)
            {
                return "no session";
            }

            string line = $"audio {_audio.DescribeSources()} " +
                          $"peak {_audio.ConsumePeakLevel():0.000} " +
                          $"starved {_audio.ConsumeUnderrunSamples()} | " +
                          $"encoded {_session.EncodedFrames}, dropped {_session.DroppedFrames}, " +
                          $"queue {_session.Pressure * 100f:0}% | " +
                          $"{AndroidMemory.Describe()}";
            _trace.Write(line);
            return line;
        }

        /// <summary>
        /// A multi-line diagnostic dump for the support panel and for crash
        /// reports.
        /// </summary>
        public string BuildDiagnostics()
        {
            var sb = new System.Text.StringBuilder();
            sb.Append("State: ").Append(_machine.State).Append('\n');
            sb.Append("Storage: ").Append(_storage.LocationDescription).Append('\n');
            sb.Append("Free: ").Append(_cachedFreeBytes >= 0
                ? StoragePolicy.FormatBytes(_cachedFreeBytes) : "unknown").Append('\n');
            sb.Append("Audio: game=").Append(_audio.GameAudioActive)
              .Append(" mic=").Append(_audio.MicrophoneActive).Append('\n');
            if (_session != null)
            {
                sb.Append("Profile: ").Append(_session.Profile).Append('\n');
                sb.Append("Encoded frames: ").Append(_session.EncodedFrames).Append('\n');
                sb.Append("Dropped frames: ").Append(_session.DroppedFrames).Append('\n');
                sb.Append("Queue pressure: ")
                  .Append((_session.Pressure * 100f).ToString("0")).Append("%\n");
            }
            if (!string.IsNullOrEmpty(ErrorMessage))
            {
                sb.Append("Error: ").Append(ErrorMessage).Append('\n');
            }
            return sb.ToString();
        }

        // ------------------------------------------------------------
        // Internal helpers.
        // ------------------------------------------------------------

        private void SetStatus(string message)
        {
            StatusMessage = message;
            ModLog.Debug(() => $"Status: {message}");
        }

        private void SetError(string message)
        {
            // An error also replaces the status, so the menus show it in both places.
            ErrorMessage = message;
            StatusMessage = message;
            ModLog.Error(message);
        }

        private void RaiseChanged()
        {
            StateChangedForMenu?.Invoke();
        }

        /// <summary>
        /// Clears a <c>Failed</c> state so the user can record again without
        /// restarting the game. Leaves any other state alone.
        /// </summary>
        public void AcknowledgeFailure()
        {
            // Only Failed is cleared. Any other state, including a clip in flight, is left alone.
            if (_machine.State != RecordingState.Failed)
            {
                return;
            }

            _machine.Reset();
            ErrorMessage = null;
            SetStatus("Ready.");
            RaiseChanged();
        }

        public void Dispose()
        {
            // Stops or cancels a clip whose state still allows it, before the session is disposed
            // below.
            EmergencyStop("The mod is shutting down");
            _session?.Dispose();
            _session = null;
            // The coordinator disposes the audio service it was given, so that service cannot be
            // reused after this.
            _audio?.Dispose();
            _trace.End("the mod is shutting down");
        }
    }
}
