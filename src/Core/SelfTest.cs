/*
 * Runs an unattended diagnostic recording session as a step machine that Tick advances each frame.
 * It waits for a loaded level and a valid player, spawns cameras until enough exist, gives them
 * presets, then records, saves and rests between takes until the armed number of takes is used.
 * Level load and unload notifications from outside restart the wait, and Enter resets both clocks
 * on every step change. Finishing the last take or aborting both set the step to Done and disarm
 * the setting, and each report goes to the log and to the breadcrumbs.
 */
using System;
using BonelabCinematicCamera.Camera;
using BonelabCinematicCamera.Recording;

namespace BonelabCinematicCamera.Core
{
    /// <summary>
    /// Unattended diagnostic driver for the write pipeline.
    /// <para>
    /// When <see cref="ModSettings.DiagnosticSelfTestRuns"/> is armed,
    /// this spawns cameras by itself, assigns presets, and records the
    /// armed number of takes, then disarms itself. When not armed it
    /// does nothing.
    /// </para>
    /// </summary>
    public sealed class SelfTest
    {
        /// <summary>
        /// Seconds. StepTimeoutSeconds limits Spawning, Finishing, and a Recording step whose take
        /// has not yet begun.
        /// </summary>
        private const float LevelSettleSeconds = 12f;
        private const float SpawnRetrySeconds = 4f;
        private const float StepTimeoutSeconds = 45f;
        private const float RestSeconds = 4f;

        private readonly ModSettings _settings;
        private readonly BonelabCinematicCamera.Camera.CameraSpawner _spawner;
        private readonly BonelabCinematicCamera.Camera.CameraRegistry _registry;
        private readonly BonelabCinematicCamera.Recording.RecordingCoordinator _recorder;
        /// <summary>
        /// Returns a count that must reach zero before a take is reported as saved; it is also
        /// printed when a take stops.
        /// </summary>
        private readonly Func<int> _busyAngles;
        private readonly BonelabCinematicCamera.Camera.PlayerReference _player;

        /// <summary>
        /// _timer is reset by Enter and by every spawn request, so it acts as the retry clock;
        /// _stepTime is reset only by Enter and measures time in the current step.
        /// </summary>
        private Step _step = Step.Off;
        private float _timer;
        private float _stepTime;
        /// <summary>
        /// _runsLeft counts down the remaining takes, while _run counts up and numbers the takes in
        /// reports.
        /// </summary>
        private int _runsLeft;
        private int _run;
        private bool _levelLoaded;

        public SelfTest(
            ModSettings settings,
            BonelabCinematicCamera.Camera.CameraSpawner spawner,
            BonelabCinematicCamera.Camera.CameraRegistry registry,
            BonelabCinematicCamera.Recording.RecordingCoordinator recorder,
            Func<int> busyAngles,
            BonelabCinematicCamera.Camera.PlayerReference player)
        {
            _settings = settings;
            _spawner = spawner;
            _registry = registry;
            _recorder = recorder;
            _busyAngles = busyAngles;
            _player = player;
            _runsLeft = settings.DiagnosticSelfTestRuns;
            // An armed count of zero or less leaves the test Off, and Tick then returns at once.
            _step = _runsLeft > 0 ? Step.WaitingForLevel : Step.Off;
            if (_step != Step.Off)
            {
                // Logs the settings snapshot the takes will run under.
                Report(
                    $"armed: {_runsLeft} take(s) of {_settings.DiagnosticSelfTestSeconds:0} s, " +
                    $"cameras={_settings.MaxCameras} " +
                    $"multi-cam={_settings.MultiCamRecording} limit={_settings.MultiCamLimit} " +
                    $"look={_settings.BakedVisualLook} preview-look={_settings.PreviewLookOnViewfinder} " +
                    $"fisheye={_settings.FisheyeStrength:0.00} hide-cameras={_settings.HideCamerasInFootage} " +
                    $"profile={_settings.BuildVideoProfile()}");
            }
        }

        /// <summary>
        /// Both Off and Done count as idle.
        /// </summary>
        public bool IsRunning => _step != Step.Off && _step != Step.Done;

        public void NotifyLevelLoaded()
        {
            _levelLoaded = true;
            if (_step == Step.WaitingForLevel)
            {
                // Re-entering the same step resets _stepTime, so the settle delay counts from the
                // load rather than from when the test was armed.
                Enter(Step.WaitingForLevel);
            }
        }

        public void NotifyLevelUnloading()
        {
            _levelLoaded = false;
            // The recorder is not stopped here; the session goes back to waiting, and _runsLeft
            // keeps its value.
            if (IsRunning)
            {
                Enter(Step.WaitingForLevel);
            }
        }

        public void Tick(float deltaTime)
        {
            if (!IsRunning)
            {
                return;
            }

            _timer += deltaTime;
            _stepTime += deltaTime;

            switch (_step)
            {
                case Step.WaitingForLevel:
                    // For example, spawning starts 12 s after the load, and only once the player
                    // reference is valid.
                    if (_levelLoaded && _player.IsValid
                        && _stepTime >= LevelSettleSeconds)
                    {
                        Enter(Step.Spawning);
                    }
                    break;

                case Step.Spawning:
                    // The target is at least one camera and at most two: MaxCameras 4 gives 2, 1
                    // gives 1, and 0 still gives 1.
                    if (_registry.Count >= Math.Max(1,
                        Math.Min(2, _settings.MaxCameras)))
                    {
                        Enter(Step.Settling);
                    }
                    else if (_timer >= SpawnRetrySeconds)
                    {
                        _timer = 0f;
                        SpawnResult result = _spawner.Spawn(
                            SpawnPlacement.InFront);
                        Report("spawn requested: " + result.Message);
                    }

                    if (_stepTime > StepTimeoutSeconds)
                    {
                        Abort("cameras did not spawn");
                    }
                    break;

                case Step.Settling:
                    // StartTake always leaves Settling, either by entering Recording or by
                    // aborting, so presets are assigned once per settle.
                    if (_stepTime >= 3f)
                    {
                        AssignPresets();
                        StartTake();
                    }
                    break;

                case Step.Recording:
                    // An idle recorder during this step means the start was rejected or the take
                    // failed; the take is still treated as finished.
                    if (!_recorder.IsBusy)
                    {
                        // Start was rejected or the take failed.
                        Report($"take {_run} ended early: " +
                            $"{_recorder.ErrorMessage ?? _recorder.StatusMessage}");
                        Enter(Step.Finishing);
                        break;
                    }

                    // The take length counts from entering Recording, so any start-up delay before
                    // IsRecording becomes true is included.
                    if (_recorder.IsRecording
                        && _stepTime >= _settings.DiagnosticSelfTestSeconds)
                    {
                        Report($"take {_run}: stopping after {_stepTime:0.0} s, " +
                            $"angles busy {_busyAngles()} | " +
                            _recorder.BuildPipelineSummary());
                        _recorder.StopAndSave("Self-test take finished");
                        Enter(Step.Finishing);
                    }
                    else if (!_recorder.IsRecording && _stepTime > StepTimeoutSeconds)
                    {
                        Abort("the take never started recording");
                    }
                    break;

                case Step.Finishing:
                    // Waits until the recorder and every busy angle are idle, so the saved path
                    // and status refer to this take.
                    if (!_recorder.IsBusy && _busyAngles() == 0)
                    {
                        Report($"take {_run} saved: " +
                            $"{_recorder.LastSavedPath ?? "(nothing)"} " +
                            $"status '{_recorder.ErrorMessage ?? _recorder.StatusMessage}'");
                        _runsLeft--;
                        Enter(_runsLeft > 0 ? Step.Resting : Step.Done);
                        // _step is read after Enter, so this runs only when the last take was just
                        // used up.
                        if (_step == Step.Done)
                        {
                            Report("complete");
                            _settings.DisarmSelfTest();
                        }
                    }
                    else if (_stepTime > StepTimeoutSeconds)
                    {
                        Abort("the take did not finish saving");
                    }
                    break;

                case Step.Resting:
                    if (_stepTime >= RestSeconds)
                    {
                        // Later takes reuse the cameras and presets from the first settle.
                        StartTake();
                    }
                    break;
            }
        }

        private void AssignPresets()
        {
            int index = 0;
            // index counts only live cameras, so the first live camera gets the free preset even
            // if dead entries come before it.
            foreach (CinematicCameraInstance camera in _registry.Cameras)
            {
                if (camera == null || !camera.IsAlive)
                {
                    continue;
                }

                // Diverse shots on purpose: the first camera is free, the
                // others film the player.
                CameraPreset preset = index == 0
                    ? CameraPreset.FreeCamera
                    : CameraPreset.HeadTracking;
                camera.SetPreset(preset);
                Report($"camera {camera.Id} set to {preset}");
                index++;
            }
        }

        private void StartTake()
        {
            // Lead camera: the first one that survived.
            CinematicCameraInstance lead = null;
            // Picks the same first live camera that AssignPresets made free.
            foreach (CinematicCameraInstance camera in _registry.Cameras)
            {
                if (camera != null && camera.IsAlive)
                {
                    lead = camera;
                    break;
                }
            }

            if (lead == null)
            {
                Abort("no camera to record on");
                return;
            }

            // Incremented before the start attempt, so a failed start still uses a take number.
            _run++;
            Report($"take {_run}: starting on camera {lead.Id} with " +
                $"{_registry.Count} camera(s)");

            // A failed start aborts the whole session, not only this take.
            if (!_recorder.StartRecording(lead))
            {
                Abort("the take could not start: " + _recorder.ErrorMessage);
                return;
            }

            Enter(Step.Recording);
        }

        private void Enter(Step step)
        {
            _step = step;
            _timer = 0f;
            _stepTime = 0f;
            Report("step " + step);
        }

        private void Abort(string reason)
        {
            Report("aborted: " + reason);
            // The recorder is stopped only if it is still working.
            if (_recorder.IsBusy)
            {
                _recorder.EmergencyStop("Self-test aborted");
            }

            // Disarm even on abort: a harness armed in settings that found
            // no level must stop offering to record, not retry forever.
            _step = Step.Done;
            _settings.DisarmSelfTest();
        }

        private static void Report(string message)
        {
            ModLog.Info("[SELFTEST] " + message);
            Breadcrumbs.Mark("selftest: " + message);
        }

        private enum Step
        {
            Off,
            WaitingForLevel,
            Spawning,
            Settling,
            Recording,
            Finishing,
            Resting,
            Done
        }
    }
}
