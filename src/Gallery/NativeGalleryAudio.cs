/*
 * Plays a gallery movie's own audio through an Android MediaPlayer reached by Unity's Java bridge,
 * so the sound can follow the video player. Open releases any earlier player through Stop, then
 * creates, configures and synchronously prepares a new one. Play, Resume, SeekTo and SyncTime need
 * a prepared player, and Pause needs one that is playing; otherwise they return without effect.
 * Three flags track prepared, playing and paused, and Stop clears them together with the native
 * player. Java-side failures are caught and either logged at debug level or ignored.
 */
using System;
using BonelabCinematicCamera.Core;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;

namespace BonelabCinematicCamera.Gallery
{
    /// <summary>
    /// Dedicated Android native audio playback for gallery movies.
    ///
    /// Plays the imported .mp4 file itself through Android's MediaPlayer, so the sound is the
    /// movie's own audio.
    ///
    /// Only supported on Android; does nothing elsewhere.
    /// </summary>
    public sealed class NativeGalleryAudio : IDisposable
    {
        /// <summary>
        /// One shared empty argument array, passed to every parameterless Java call: the
        /// constructor, prepare, start, pause, stop, release and getCurrentPosition.
        /// </summary>
        private static readonly Il2CppReferenceArray<Il2CppSystem.Object> NoArguments = new Il2CppSystem.Object[0];

        private AndroidJavaObject _mediaPlayer;
        /// <summary>
        /// Set only after prepare returns; it is the gate for Play, Resume, SeekTo and SyncTime.
        /// </summary>
        private bool _isPrepared;
        private bool _isPlaying;
        /// <summary>
        /// Pause sets this but leaves _isPlaying true, so IsPlaying reports false while the player
        /// stays resumable.
        /// </summary>
        private bool _isPaused;
        private string _currentPath;
        private bool _disposed;

        /// <summary>Whether native audio is currently playing.</summary>
        public bool IsPlaying => _isPlaying && !_isPaused;

        /// <summary>Opens a movie file for synchronized native Android playback.</summary>
        public void Open(string filePath)
        {
            if (_disposed)
            {
                return;
            }

            // Releasing first means reopening never leaves two native players alive, and an early
            // return below still leaves no stale player.
            Stop();

            if (Application.platform != RuntimePlatform.Android)
            {
                return;
            }

            if (string.IsNullOrWhiteSpace(filePath))
            {
                return;
            }

            try
            {
                string actualPath = filePath;
                if (actualPath.StartsWith("/sdcard/"))
                {
                    // Substring(8) drops exactly the eight characters of "/sdcard/", so
                    // "/sdcard/Movies/a.mp4" becomes "/storage/emulated/0/Movies/a.mp4".
                    actualPath = "/storage/emulated/0/" + actualPath.Substring(8);
                }

                _currentPath = actualPath;

                _mediaPlayer = new AndroidJavaObject("android.media.MediaPlayer", NoArguments);
                _mediaPlayer.Call("setDataSource", new Il2CppSystem.Object[] { actualPath });
                _mediaPlayer.Call("setAudioStreamType", new Il2CppSystem.Object[] { 3 });
                // With looping on, the audio restarts by itself at the end, and SyncTime pulls it
                // back into line with the video.
                _mediaPlayer.Call("setLooping", new Il2CppSystem.Object[] { true });
                _mediaPlayer.Call("setVolume", new Il2CppSystem.Object[] { 1.0f, 1.0f });

                // Synchronous prepare ensures seekTo works before start is called.
                _mediaPlayer.Call("prepare", NoArguments);

                // This is reached only if every call above succeeded; any exception goes to the
                // catch, whose Stop clears the half-built player and all flags.
                _isPrepared = true;
                _isPaused = false;
                ModLog.Info("Native Android media player opened audio for: " + actualPath);
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Native audio player initialization exception: " + ModLog.Describe(ex));
                Stop();
            }
        }

        /// <summary>Starts the movie audio.</summary>
        public void Play()
        {
            if (_disposed || _mediaPlayer == null || !_isPrepared)
            {
                return;
            }

            try
            {
                _mediaPlayer.Call("start", NoArguments);
                _isPlaying = true;
                _isPaused = false;
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Native audio start exception: " + ModLog.Describe(ex));
            }
        }

        /// <summary>Pauses movie audio in lock-step with video-player pause.</summary>
        public void Pause()
        {
            if (_disposed || _mediaPlayer == null || !_isPlaying)
            {
                return;
            }

            try
            {
                _mediaPlayer.Call("pause", NoArguments);
                _isPaused = true;
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Native audio pause exception: " + ModLog.Describe(ex));
            }
        }

        /// <summary>Resumes movie audio in lock-step with video-player resume.</summary>
        public void Resume()
        {
            if (_disposed || _mediaPlayer == null || !_isPrepared)
            {
                return;
            }

            try
            {
                // Resume sends the same start call as Play, so it also works from a prepared
                // player that has not yet been started.
                _mediaPlayer.Call("start", NoArguments);
                _isPlaying = true;
                _isPaused = false;
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Native audio resume exception: " + ModLog.Describe(ex));
            }
        }

        /// <summary>Seeks the movie audio to a specific millisecond.</summary>
        public void SeekTo(int msec)
        {
            if (_disposed || _mediaPlayer == null || !_isPrepared)
            {
                return;
            }

            try
            {
                // Negative positions are clamped to zero before they reach the native player.
                _mediaPlayer.Call("seekTo", new Il2CppSystem.Object[] { Math.Max(0, msec) });
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Native audio seek exception: " + ModLog.Describe(ex));
            }
        }

        /// <summary>Synchronizes movie audio time to the video decoder presentation time.</summary>
        public void SyncTime(double videoSeconds)
        {
            // Corrections are made only while audio is actually running; a paused or stopped
            // player keeps its position.
            if (_disposed || _mediaPlayer == null || !_isPrepared || !_isPlaying || _isPaused)
            {
                return;
            }

            try
            {
                int audioPositionMs = _mediaPlayer.Call<int>("getCurrentPosition", NoArguments);
                // The cast truncates, so 12.3456 seconds becomes 12345 ms.
                int targetPositionMs = (int)(videoSeconds * 1000);
                int diffMs = Math.Abs(audioPositionMs - targetPositionMs);

                // threshold 750ms to prevent stutter/jitter
                if (diffMs > 750)
                {
                    // For example, audio at 10000 ms against video at 10800 ms differs by 800 and
                    // seeks, while 10500 ms differs by 500 and keeps playing.
                    _mediaPlayer.Call("seekTo", new Il2CppSystem.Object[] { Math.Max(0, targetPositionMs) });
                }
            }
            catch
            {
            }
        }

        /// <summary>Stops and releases the native Android media player.</summary>
        public void Stop()
        {
            _isPrepared = false;
            _isPlaying = false;
            _isPaused = false;
            _currentPath = null;

            if (_mediaPlayer != null)
            {
                // Each native call is guarded on its own, so a failed stop still lets release and
                // Dispose run.
                try
                {
                    _mediaPlayer.Call("stop", NoArguments);
                }
                catch
                {
                }

                try
                {
                    _mediaPlayer.Call("release", NoArguments);
                }
                catch
                {
                }

                try
                {
                    _mediaPlayer.Dispose();
                }
                catch
                {
                }

                _mediaPlayer = null;
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // The flag is set before Stop, so Open, Play, Pause, Resume, SeekTo and SyncTime
            // return early from then on, and a second Dispose does nothing.
            _disposed = true;
            Stop();
        }
    }
}
