using System;
using System.Diagnostics;
using BonelabCinematicCamera.Core;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace BonelabCinematicCamera.Audio
{
    /// <summary>
    /// A take's sound: the game mix and/or the microphone, as 48 kHz stereo 16-bit PCM.
    /// <para>
    /// Both sources are polled on the game thread once a frame. The game mix is read with
    /// AudioListener.GetOutputData, which returns the newest samples the mixer played; the DSP
    /// clock says how many of them are new since the last poll. The microphone is read from the
    /// looping clip it records into (its own, or LabFusion's while voice chat holds it; see
    /// <see cref="MicrophoneShare"/>). Each source keeps a small backlog that FillPcmBlock
    /// resamples to 48 kHz; AdaptiveSourceRate measures the source's real rate and nudges the
    /// resampling so the backlog neither runs dry nor grows, whatever the device's clock.
    /// </para>
    /// <para>All members are called on the game thread.</para>
    /// </summary>
    public sealed class AudioCaptureService : IDisposable
    {
        /// <summary>One encoder access unit: 1024 samples × 2 channels × 16 bit.</summary>
        public const int AccessUnitBytes = 4096;

        private const int OutputRate = 48000;
        /// <summary>GetOutputData window; a power of two, as Unity requires. At 48 kHz it covers
        /// 85 ms, several game frames.</summary>
        private const int MixWindowFrames = 4096;
        /// <summary>The microphone is read in whole chunks of this many frames (5.3 ms at 48 kHz).</summary>
        private const int MicChunkFrames = 256;
        /// <summary>
        /// Backlog each source keeps. The consumer takes 1024 samples at a time as the clip clock
        /// passes them while the producers arrive once a game frame, so the backlog must ride
        /// out both; this is also the delay of the sound behind the picture.
        /// </summary>
        private const int TargetFillMillis = 64;

        private bool _started;
        private SourceStream _game;
        private SourceStream _mic;
        private double _lastDspTime = -1;
        private Il2CppStructArray<float> _windowLeft;
        private Il2CppStructArray<float> _windowRight;

        private AudioClip _micClip;
        private string _micDevice;
        private bool _micShared;
        private int _micChannels;
        private int _micPosition = -1;
        private Il2CppStructArray<float> _micChunk;
        private float _micGain = 1f;

        private float[] _mixLeft = new float[1024];
        private float[] _mixRight = new float[1024];
        private float _peak;
        private long _underrunSamples;

        /// <summary>A note for the player when a wanted source could not start, else null.</summary>
        public string StatusMessage { get; private set; }

        public bool HasAnySource { get { return GameAudioActive || MicrophoneActive; } }
        public bool GameAudioActive { get { return _game != null; } }
        public bool MicrophoneActive { get { return _mic != null; } }

        /// <summary>48 kHz samples per channel handed out since the clip started.</summary>
        public long SamplesWrittenPerChannel { get; private set; }

        /// <summary>Opens the sources the audio mode asks for. Safe to call again: it stops first.</summary>
        public void Start(AudioMode mode, float micGain)
        {
            Stop();
            _started = true;
            _micGain = micGain;
            bool wantGame = (mode == AudioMode.GameAudio || mode == AudioMode.GameAudioAndMicrophone)
                            && AudioCapturePolicy.AllowUnityGameMixCapture;
            bool wantMic = mode == AudioMode.Microphone || mode == AudioMode.GameAudioAndMicrophone;

            if (wantGame) StartGameAudio();
            if (wantMic) StartMicrophone();
            if (HasAnySource) ModLog.Info("Audio capture: " + DescribeSources());
        }

        private void StartGameAudio()
        {
            try
            {
                int rate = AudioSettings.outputSampleRate;
                if (rate <= 0) { AddStatus("Game audio is unavailable."); return; }
                _windowLeft = new Il2CppStructArray<float>(MixWindowFrames);
                _windowRight = new Il2CppStructArray<float>(MixWindowFrames);
                _game = new SourceStream(rate, "game");
                _lastDspTime = -1;
            }
            catch (Exception exception)
            {
                _game = null;
                AddStatus("Game audio is unavailable.");
                ModLog.Warn("Game audio capture could not start: " + ModLog.Describe(exception));
            }
        }

        private void StartMicrophone()
        {
            AudioClip clip;
            string device;
            bool shared;
            string error;
            if (!MicrophoneShare.TryAcquire(out clip, out device, out shared, out error))
            {
                AddStatus(error);
                return;
            }
            _micClip = clip;
            _micDevice = device;
            _micShared = shared;
            _micChannels = Math.Max(1, clip.channels);
            _micChunk = new Il2CppStructArray<float>(MicChunkFrames * _micChannels);
            // Reading starts at the clip's write head: what it held before is someone else's.
            _micPosition = -1;
            _mic = new SourceStream(clip.frequency, shared ? "voice chat mic" : "mic");
        }

        private void AddStatus(string note)
        {
            StatusMessage = string.IsNullOrEmpty(StatusMessage) ? note : StatusMessage + " " + note;
        }

        /// <summary>The first video frame was captured: the clip's sound starts here.</summary>
        public void NotifyClipStart()
        {
            SamplesWrittenPerChannel = 0;
            // What was heard during the countdown is dropped down to the backlog, so the first
            // block is the sound of the first frame less the backlog's delay.
            _game?.Prime();
            _mic?.Prime();
        }

        /// <summary>Moves the game mix's newest samples into its backlog.</summary>
        public void PumpGameAudio()
        {
            if (_game == null) return;
            try
            {
                double now = AudioSettings.dspTime;
                // The first poll (or a DSP clock that went back, as after a mixer reset) only
                // sets where reading starts.
                if (_lastDspTime < 0 || now < _lastDspTime) { _lastDspTime = now; return; }
                long frames = (long) ((now - _lastDspTime) * _game.NominalRate);
                if (frames <= 0) return;
                // Advanced by whole frames, so the rounding never adds up to drift.
                _lastDspTime += frames / (double) _game.NominalRate;

                // A hitch longer than the window loses the rest: the backlog runs low and the
                // rate control refills it.
                int take = (int) Math.Min(frames, MixWindowFrames);
                AudioListener.GetOutputData(_windowLeft, 0);
                AudioListener.GetOutputData(_windowRight, 1);
                for (int i = MixWindowFrames - take; i < MixWindowFrames; i++)
                    _game.Write(_windowLeft[i], _windowRight[i]);
                _game.Observe(frames);
            }
            catch (Exception exception)
            {
                ModLog.Warn("Game audio capture stopped: " + ModLog.Describe(exception));
                _game = null;
            }
        }

        /// <summary>Moves the microphone's new samples into its backlog.</summary>
        public void PumpMicrophone()
        {
            if (_mic == null) return;
            try
            {
                int total = _micClip.samples;
                int position = Microphone.GetPosition(_micDevice);
                if (total <= 0 || position < 0) return;
                if (_micPosition < 0) { _micPosition = position; return; }
                // The clip loops, so the write head may be behind the read position.
                int available = (position - _micPosition + total) % total;
                long delivered = 0;
                while (available >= MicChunkFrames)
                {
                    // GetData wraps past the end of a looping clip, so a chunk may straddle it.
                    _micClip.GetData(_micChunk, _micPosition);
                    for (int i = 0; i < MicChunkFrames; i++)
                    {
                        float left = _micChunk[i * _micChannels];
                        float right = _micChannels > 1 ? _micChunk[i * _micChannels + 1] : left;
                        _mic.Write(left * _micGain, right * _micGain);
                    }
                    _micPosition = (_micPosition + MicChunkFrames) % total;
                    available -= MicChunkFrames;
                    delivered += MicChunkFrames;
                }
                if (delivered > 0) _mic.Observe(delivered);
            }
            catch (Exception exception)
            {
                ModLog.Warn("Microphone capture stopped: " + ModLog.Describe(exception));
                ReleaseMicrophone();
            }
        }

        /// <summary>
        /// Mixes the next <paramref name="samplesPerChannel"/> samples into <paramref name="dst"/>
        /// as interleaved 16-bit little-endian stereo. Returns the bytes filled, 0 when not
        /// started. A source that ran dry or stopped adds silence, so the track keeps time.
        /// </summary>
        public int FillPcmBlock(byte[] dst, int samplesPerChannel)
        {
            if (!_started) return 0;
            int frames = Math.Min(samplesPerChannel, dst.Length / 4);
            if (frames <= 0) return 0;
            if (_mixLeft.Length < frames) { _mixLeft = new float[frames]; _mixRight = new float[frames]; }
            Array.Clear(_mixLeft, 0, frames);
            Array.Clear(_mixRight, 0, frames);
            if (_game != null) _underrunSamples += _game.MixInto(_mixLeft, _mixRight, frames);
            if (_mic != null) _underrunSamples += _mic.MixInto(_mixLeft, _mixRight, frames);

            for (int i = 0; i < frames; i++)
            {
                WriteSample(dst, i * 4, _mixLeft[i]);
                WriteSample(dst, i * 4 + 2, _mixRight[i]);
            }
            SamplesWrittenPerChannel += frames;
            return frames * 4;
        }

        private void WriteSample(byte[] dst, int offset, float value)
        {
            float magnitude = Math.Abs(value);
            if (magnitude > _peak) _peak = magnitude;
            // Game and microphone are summed, so the mix is clipped rather than wrapped.
            if (value > 1f) value = 1f;
            else if (value < -1f) value = -1f;
            short sample = (short) Math.Round(value * 32767f);
            dst[offset] = (byte) sample;
            dst[offset + 1] = (byte) (sample >> 8);
        }

        /// <summary>One line for the pipeline summary, e.g. "game 48000Hz fill 3100 + mic 48000Hz fill 2900".</summary>
        public string DescribeSources()
        {
            if (!HasAnySource) return _started ? "none" : "off";
            string text = _game == null ? "" : _game.Describe();
            if (_mic != null) text += (text.Length > 0 ? " + " : "") + _mic.Describe();
            return text;
        }

        /// <summary>Loudest sample (0..1, above 1 when clipped) since the last call.</summary>
        public float ConsumePeakLevel()
        {
            float peak = _peak;
            _peak = 0f;
            return peak;
        }

        /// <summary>Samples a source could not supply since the last call.</summary>
        public long ConsumeUnderrunSamples()
        {
            long underruns = _underrunSamples;
            _underrunSamples = 0;
            return underruns;
        }

        /// <summary>
        /// Forgets the game mix's reading position and rate: the level that is unloading takes
        /// its mixer with it, and the DSP clock jumps while the next one loads.
        /// </summary>
        public void ReleaseTap()
        {
            _lastDspTime = -1;
            _game?.ResetRate();
        }

        /// <summary>Closes every source; FillPcmBlock gives nothing until the next Start.</summary>
        public void Stop()
        {
            ReleaseMicrophone();
            _game = null;
            _lastDspTime = -1;
            _started = false;
            StatusMessage = null;
        }

        private void ReleaseMicrophone()
        {
            if (_mic == null) return;
            _mic = null;
            _micClip = null;
            MicrophoneShare.Release(_micShared);
        }

        public void Dispose()
        {
            Stop();
        }

        /// <summary>One source's backlog, at its own rate, and its resampling to 48 kHz.</summary>
        private sealed class SourceStream
        {
            private readonly float[] _left;
            private readonly float[] _right;
            private readonly AdaptiveSourceRate _rate = new AdaptiveSourceRate();
            private readonly Stopwatch _since = new Stopwatch();
            private readonly string _name;
            private int _head;
            private int _count;
            // How far between the first two backlog frames the next output sample falls.
            private double _fraction;
            private long _delivered;

            public SourceStream(int nominalRate, string name)
            {
                NominalRate = nominalRate;
                _name = name;
                // One second of backlog; only a stalled consumer fills it.
                _left = new float[nominalRate];
                _right = new float[nominalRate];
                ResetRate();
            }

            public int NominalRate { get; }

            public void ResetRate()
            {
                _rate.Reset(NominalRate, NominalRate * TargetFillMillis / 1000);
                _delivered = 0;
                _since.Restart();
            }

            public void Write(float left, float right)
            {
                // When full the oldest frame gives way: the newest sound matters.
                if (_count == _left.Length) Drop();
                int index = (_head + _count) % _left.Length;
                _left[index] = left;
                _right[index] = right;
                _count++;
            }

            /// <summary>Reports frames the producer delivered, against real time.</summary>
            public void Observe(long frames)
            {
                _delivered += frames;
                _rate.Observe(_delivered, _since.Elapsed.TotalSeconds);
            }

            /// <summary>Sets the backlog to its target: older frames are dropped, a short one is
            /// led by silence.</summary>
            public void Prime()
            {
                int target = _rate.TargetFillFrames;
                while (_count > target) Drop();
                while (_count < target)
                {
                    _head = (_head - 1 + _left.Length) % _left.Length;
                    _left[_head] = 0f;
                    _right[_head] = 0f;
                    _count++;
                }
                _fraction = 0;
            }

            /// <summary>Adds <paramref name="frames"/> output samples; returns how many it could
            /// not supply.</summary>
            public long MixInto(float[] left, float[] right, int frames)
            {
                // Source frames per output sample: the measured rate over 48 kHz, corrected by
                // how far the backlog is from its target.
                double step = _rate.Step(_count, OutputRate);
                long missing = 0;
                for (int i = 0; i < frames; i++)
                {
                    while (_fraction >= 1.0 && _count > 1)
                    {
                        Drop();
                        _fraction -= 1.0;
                    }
                    // Interpolation needs the frames either side; lacking them, the sample stays
                    // silent and reading resumes where it stopped once the source catches up.
                    if (_count < 2 || _fraction >= 1.0) { missing++; continue; }
                    int a = _head;
                    int b = (_head + 1) % _left.Length;
                    float t = (float) _fraction;
                    left[i] += _left[a] + (_left[b] - _left[a]) * t;
                    right[i] += _right[a] + (_right[b] - _right[a]) * t;
                    _fraction += step;
                }
                return missing;
            }

            public string Describe()
            {
                return _name + " " + (int) _rate.Rate + "Hz fill " + _count;
            }

            private void Drop()
            {
                _head = (_head + 1) % _left.Length;
                _count--;
            }
        }
    }
}
