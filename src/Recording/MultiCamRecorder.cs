using System;
using System.Collections.Generic;
using BonelabCinematicCamera.Audio;
using BonelabCinematicCamera.Camera;
using BonelabCinematicCamera.Core;
using BonelabCinematicCamera.Quest;
using UnityEngine;

namespace BonelabCinematicCamera.Recording
{
    /// <summary>
    /// Which cameras belong to a take, and when.
    ///
    /// The rules, written down because they are the whole point of the feature:
    ///
    /// * **The source never moves.** It is the camera the player stood at when
    ///   they hit start. Other cameras join afterwards.
    /// * **No duplicates.** The main camera and any camera that is already
    ///   recording are never picked as an angle.
    /// * **One second apart, then out of the way.** Starting three encoders in the
    ///   same frame is how a quest drops a frame, so angles join one at a time
    ///   with a delay in between. If the main take and the running angles have
    ///   not settled within the settle timeout, the remaining angles are
    ///   skipped — a take with two good cameras is better than one with three
    ///   queued cameras.
    ///
    /// Angles only start while the main recorder is recording and settled, and the
    /// main recorder never waits for an angle. This class only ever *asks*.
    /// </summary>
    public sealed class MultiCamRecorder : IDisposable
    {
        /// <summary>
        /// The unused angle slots are kept here with the camera each one records, until TickAngles
        /// finds the recorder idle and disposes it.
        /// </summary>
        private readonly ModSettings _settings;
        private readonly AndroidStorage _storage;
        private readonly AndroidMediaIndex _mediaIndex;
        private readonly RecordingCoordinator _primary;
        private readonly CameraRegistry _registry;
        private readonly List<Angle> _angles = new List<Angle>();
        private readonly Queue<CinematicCameraInstance> _waiting = new Queue<CinematicCameraInstance>();

        /// <summary>
        /// This holds the main take's state as of the last Tick, so that its start and its end are
        /// each handled once, on the frame they happen.
        /// </summary>
        private bool _primaryWasActive;
        /// <summary>
        /// This uses unscaled time, so pausing the game or changing the time scale does not change
        /// the spacing or the timeout.
        /// </summary>
        private float _nextAngleAt;
        /// <summary>
        /// The settle timeout counts from here. It resets every time an angle is taken off the
        /// queue, so each angle gets its own eight seconds.
        /// </summary>
        private float _waitingSince;
        private bool _disposed;

        const int SettledFrames = 15;
        const float AngleSpacingSeconds = 1.25f; // one second minimum, plus a little headroom
        const float SettleTimeoutSeconds = 8f;   // give a busy angle this long before skipping it
        const float BusyPressure = 0.95f;        // angles never start while the main encoder is this full
        /// <summary>
        /// 700 * 1024 * 1024 = 734,003,200 bytes.
        /// </summary>
        const long MinimumFreeBytes = 700L * 1024 * 1024; // below this an angle might be what runs the take out

        public MultiCamRecorder(ModSettings settings, AndroidStorage storage, AndroidMediaIndex mediaIndex,
                                RecordingCoordinator primary, CameraRegistry registry)
        {
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            _storage = storage;
            _mediaIndex = mediaIndex;
            _primary = primary ?? throw new ArgumentNullException(nameof(primary));
            _registry = registry ?? throw new ArgumentNullException(nameof(registry));
        }

        /// <summary>How many angle takes are still running.</summary>
        public int BusyAngles
        {
            // An angle whose recorder has gone idle is not counted, even before TickAngles removes
            // it.
            get
            {
                var count = 0;
                for (var i = 0; i < _angles.Count; i++)
                {
                    if (_angles[i].Recorder.IsBusy) count++;
                }
                return count;
            }
        }

        /// <summary>
        /// Whether a take from <paramref name="camera"/> will be written as more than one
        /// file.
        /// </summary>
        public bool WillRecordAlongside(CinematicCameraInstance camera)
        {
            // One other live camera is enough to return true. The limit, and whether that camera
            // is already recording, are not checked.
            if (!_settings.MultiCamRecording || camera == null) return false;
            foreach (var candidate in _registry.Cameras)
            {
                if (candidate != null && candidate.IsAlive && !ReferenceEquals(candidate, camera)) return true;
            }
            return false;
        }

        /// <summary>
        /// How many files a take will produce, defined here so the settings line and
        /// the panel header always agree: the main camera, plus companions up to the
        /// configured limit, capped by how many cameras exist. With the toggle off it
        /// is just the main camera.
        /// </summary>
        public int ExpectedCameraCount()
        {
            var alive = 0;
            foreach (var camera in _registry.Cameras)
            {
                if (camera != null && camera.IsAlive) alive++;
            }
            // With four live cameras and a limit of 3, this gives 3. With the toggle off it gives
            // 1. With no live camera it gives 0.
            if (!_settings.MultiCamRecording) return Math.Min(alive, 1);
            return Math.Min(alive, _settings.MultiCamLimit);
        }

        /// <summary>
        /// The angle recorder that owns a camera's current take, if an angle owns one,
        /// for the stage's status panels.
        /// </summary>
        public RecordingCoordinator RecorderFor(CinematicCameraInstance camera)
        {
            // Only a busy recorder counts. Once an angle's take ends, its camera can be picked
            // again even before the angle is removed.
            for (var i = 0; i < _angles.Count; i++)
            {
                if (ReferenceEquals(_angles[i].Camera, camera) && _angles[i].Recorder.IsBusy)
                {
                    return _angles[i].Recorder;
                }
            }
            return null;
        }

        /// <summary>Plan and pace the companion takes. Called once per frame.</summary>
        public void Tick(float deltaTime)
        {
            if (_disposed) return;

            // Starts and ends are detected as edges against the previous frame. This stops a take
            // that is already rolling from being planned again on every Tick.
            var primaryActive = MultiCamPlan.IsArmedOrRolling(_primary.State);
            if (primaryActive && !_primaryWasActive && _settings.MultiCamRecording)
            {
                PlanAngles();
            }
            if (!primaryActive && _primaryWasActive)
            {
                // The main take ended. Angles never outlive it.
                StopAngles("The main take stopped");
            }
            // This must be updated after both edge checks and before the angle start, or the edges
            // would be seen one frame late.
            _primaryWasActive = primaryActive;

            if (primaryActive)
            {
                TryStartNextAngle();
            }

            // This runs even when the main take is idle, so angles that were told to stop can keep
            // going until they have saved.
            TickAngles(deltaTime);
        }

        /// <summary>Stop everything now. Used when the level changes under the take.</summary>
        public void EmergencyStopAll(string reason)
        {
            _waiting.Clear();
            for (var i = 0; i < _angles.Count; i++)
            {
                var recorder = _angles[i].Recorder;
                if (recorder.IsBusy) recorder.EmergencyStop(reason);
            }
            // With the flag cleared, no falling edge follows this stop. If the main take still
            // counts as armed or rolling on the next Tick, it is planned again as a fresh start.
            _primaryWasActive = false;
        }

        /// <summary>
        /// Keep every angle ticking after its origin level has been unloaded, for at most
        /// <paramref name="maxIterations"/> passes of <paramref name="step"/> seconds each.
        /// </summary>
        public void DriveToCompletion(int maxIterations, float step)
        {
            // This stops early once no angle is busy. TickAngles also removes finished angles as
            // it goes.
            for (var pass = 0; pass < maxIterations && BusyAngles > 0; pass++)
            {
                TickAngles(step);
                // As DriveRecorderToCompletion does, each pass gives the encoder threads that step.
                if (BusyAngles > 0) System.Threading.Thread.Sleep((int)(step * 1000f));
            }
            if (BusyAngles > 0)
            {
                ModLog.Warn("An extra multi-cam angle did not finish before the level changed; it will be offered for recovery on the next launch.");
            }
        }

        private void PlanAngles()
        {
            _waiting.Clear();
            var source = _primary.BoundCamera;
            if (source == null) return; // no bound camera; nothing to join

            // ids and available are parallel lists, one entry per camera at the same index, which
            // is the shape PickCompanions expects.
            var ids = new List<int>();
            var available = new List<bool>();
            var byId = new Dictionary<int, CinematicCameraInstance>();
            foreach (var camera in _registry.Cameras)
            {
                if (camera == null) continue;
                ids.Add(camera.Id);
                available.Add(camera.IsAlive && !camera.IsRecordingSource && RecorderFor(camera) == null);
                // If two cameras share an id, the later one wins here, and PickCompanions only
                // returns that id once.
                byId[camera.Id] = camera;
            }

            // With cameras 1, 2, 3, 4 all available, source 2 and a limit of 3, this picks 1 and
            // 3.
            var picked = MultiCamPlan.PickCompanions(ids, available, source.Id, _settings.MultiCamLimit);
            for (var i = 0; i < picked.Count; i++)
            {
                _waiting.Enqueue(byId[picked[i]]);
            }

            // The first angle joins after one spacing interval.
            _nextAngleAt = UnityEngine.Time.unscaledTime + AngleSpacingSeconds;
            _waitingSince = UnityEngine.Time.unscaledTime;

            if (_waiting.Count > 0)
            {
                // The +1 is the main camera, which is not in the queue.
                source.ShowMessage($"MULTI-CAM: {_waiting.Count + 1} CAMERAS", 3f);
                var names = string.Join(", ", picked);
                ModLog.Info($"Multi-cam take on camera {source.Id}; angles to join one at a time: {names}.");
                Breadcrumbs.Mark($"multi-cam: planned angles {names} for camera {source.Id}");
            }
        }

        private void TryStartNextAngle()
        {
            if (_waiting.Count == 0) return;
            var now = UnityEngine.Time.unscaledTime;
            if (now < _nextAngleAt) return;

            // Already-recording angles count against the settle budget along with the
            // main take: an angle only starts while nothing else is warming up, and
            // never while the main encoder is busy.
            if (_primary.State != RecordingState.Recording) return;
            // The 15-frame threshold is measured in encoded frames, not seconds. A main take that
            // stalls never counts as settled.
            var settled = _primary.EncodedFrames >= SettledFrames && _primary.Pressure < BusyPressure;
            for (var i = 0; i < _angles.Count && settled; i++)
            {
                var recorder = _angles[i].Recorder;
                if (!recorder.IsBusy) continue;
                if (recorder.State != RecordingState.Recording || recorder.EncodedFrames < SettledFrames)
                {
                    settled = false;
                }
            }
            if (!settled)
            {
                // For example, plan at t=10, first try at t=11.25, and with no settle by t=18
                // every queued angle is dropped, not just the next one.
                if (now - _waitingSince > SettleTimeoutSeconds)
                {
                    SkipRemaining("the main camera is too busy to share the hardware", "MULTI-CAM: TOO BUSY");
                }
                return;
            }

            // Memory headroom. An angle is what has to be
            // taken out if the device tips over; better to keep the main take healthy.
            var freeBytes = AndroidMemory.SystemAvailableBytes();
            // A negative value means the free memory could not be read, and the angle is then
            // allowed to start.
            if (freeBytes >= 0 && freeBytes < MinimumFreeBytes)
            {
                SkipRemaining($"only {freeBytes / (1024 * 1024)} MB of memory is free", "MULTI-CAM: LOW MEMORY");
                return;
            }

            // The camera is taken off the queue and the clocks reset before it is checked. A
            // camera that became unusable still uses up one spacing interval.
            var camera = _waiting.Dequeue();
            _nextAngleAt = now + AngleSpacingSeconds;
            _waitingSince = now;
            if (camera == null || !camera.IsAlive || camera.IsRecordingSource) return; // it was picked up meanwhile

            StartAngle(camera, freeBytes);
        }

        private void StartAngle(CinematicCameraInstance camera, long freeBytes)
        {
            Breadcrumbs.Mark($"multi-cam: starting angle on camera {camera.Id}, " +
                             (freeBytes >= 0 ? (freeBytes / (1024 * 1024)) + " MB free" : "free memory unknown"));

            // Each angle gets its own coordinator, audio service and filename tag. Nothing is
            // shared with the main recorder except settings and storage.
            var recorder = new RecordingCoordinator(_settings, _storage, _mediaIndex, new AudioCaptureService(),
                                                    MultiCamPlan.TagFor(camera.Id), isExtraAngle: true);
            bool started;
            try
            {
                started = recorder.StartRecording(camera);
            }
            catch (Exception ex)
            {
                ModLog.Error($"Multi-cam: camera {camera.Id} threw while starting.", ex);
                started = false;
            }

            if (started)
            {
                _angles.Add(new Angle { Camera = camera, Recorder = recorder });
                camera.ShowMessage("MULTI-CAM ANGLE", 3f);
                ModLog.Info($"Multi-cam: camera {camera.Id} joined the take.");
                return;
            }

            // A recorder that failed to start is never added to _angles, so it is disposed here
            // and nowhere else.
            var reason = recorder.ErrorMessage ?? recorder.StatusMessage ?? "unknown reason";
            ModLog.Warn($"Multi-cam: camera {camera.Id} could not start recording: {reason}");
            camera.ShowMessage("MULTI-CAM FAILED", 4f);
            try { recorder.Dispose(); } catch (Exception ex) { ModLog.Debug(() => "Disposing a failed angle failed: " + ModLog.Describe(ex)); }
        }

        private void SkipRemaining(string reason, string message)
        {
            // Each skipped camera is told individually, so the player can see which angles did not
            // join.
            while (_waiting.Count > 0)
            {
                var skipped = _waiting.Dequeue();
                if (skipped != null && skipped.IsAlive) skipped.ShowMessage(message, 4f);
            }
            var source = _primary.BoundCamera;
            source?.ShowMessage(message, 4f);
            ModLog.Warn($"Multi-cam: remaining angles skipped because {reason}.");
            Breadcrumbs.Mark($"multi-cam: skipped remaining angles, {reason}");
        }

        /// <summary>
        /// Angles are only asked to stop here. They stay in _angles until TickAngles sees them go
        /// idle.
        /// </summary>
        private void StopAngles(string reason)
        {
            _waiting.Clear();
            for (var i = 0; i < _angles.Count; i++)
            {
                var recorder = _angles[i].Recorder;
                if (!recorder.IsBusy) continue;
                // A recorder still preparing has nothing to save, so it is stopped outright. Any
                // other busy recorder saves its file.
                if (recorder.State == RecordingState.Preparing) recorder.EmergencyStop(reason);
                else recorder.StopAndSave(reason);
            }
        }

        private void TickAngles(float deltaTime)
        {
            // The loop runs backwards so that RemoveAt(i) does not shift an angle that has not
            // been ticked yet.
            for (var i = _angles.Count - 1; i >= 0; i--)
            {
                var angle = _angles[i];
                try
                {
                    angle.Recorder.Tick(deltaTime);
                }
                catch (Exception ex)
                {
                    ModLog.Error($"Multi-cam angle on camera {angle.Camera?.Id} failed.", ex);
                    // Forcing it idle means the angle that threw is reported and removed later in
                    // this same pass, rather than throwing again on every frame.
                    angle.Recorder.ForceIdle("the angle's recorder threw");
                }

                if (angle.Recorder.IsBusy) continue;

                // The angle is over: say what happened and let go of it.
                if (angle.Recorder.State == RecordingState.Failed || angle.Recorder.ErrorMessage != null)
                {
                    ModLog.Warn($"Multi-cam angle on camera {angle.Camera?.Id} ended: " +
                                (angle.Recorder.ErrorMessage ?? angle.Recorder.StatusMessage));
                    if (angle.Camera != null && angle.Camera.IsAlive)
                    {
                        angle.Camera.ShowMessage("ANGLE FAILED", 4f);
                    }
                }
                else if (!string.IsNullOrEmpty(angle.Recorder.LastSavedPath))
                {
                    ModLog.Info("Multi-cam angle saved: " + angle.Recorder.LastSavedPath);
                }
                try { angle.Recorder.Dispose(); } catch (Exception ex) { ModLog.Debug(() => "Disposing an angle failed: " + ModLog.Describe(ex)); }
                _angles.RemoveAt(i);
            }
        }

        public void Dispose()
        {
            // After this runs, Tick returns immediately, so no new angle can be created once
            // disposed.
            if (_disposed) return;
            _disposed = true;
            _waiting.Clear();
            for (var i = 0; i < _angles.Count; i++)
            {
                try { _angles[i].Recorder.Dispose(); } catch (Exception ex) { ModLog.Debug(() => "Disposing a multi-cam angle failed: " + ModLog.Describe(ex)); }
            }
            _angles.Clear();
        }

        private sealed class Angle
        {
            public CinematicCameraInstance Camera;
            public RecordingCoordinator Recorder;
        }
    }
}
