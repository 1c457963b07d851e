/*
 * Shows another player's recording in a private render texture and keeps it in step with the
 * owner's playback clock. Play keeps the non-blank sources in order and tries each one. A source
 * is opened directly when cleartext is allowed, or else copied into a per-clip cache file that is
 * opened once the copy finishes. Any failure moves on to the next source, and running out of
 * sources sets Failed. Tick must run every frame: it pumps the prefetch and the live transfer,
 * issues Prepare one frame after the URL is set, times out preparation, then mirrors the owner's
 * play and pause and corrects drift for both picture and native audio.
 */
using System;
using System.Collections.Generic;
using System.IO;
using BonelabCinematicCamera.Core;
using UnityEngine;
using UnityEngine.Video;

// ReSharper disable ForCanBeConvertedToForeach, ConvertClosureToMethodGroup, SimplifyConditionalTernaryExpression

namespace BonelabCinematicCamera.Gallery
{
    /// <summary>
    /// Plays a recording belonging to another player, taking the owner's playback position as the shared
    /// clock. The file is read directly from the owner's published address where the platform permits
    /// cleartext traffic; a stricter Android build receives an app-private copy first. Every step stays
    /// guarded so a problem can only replace this private preview with the shared poster.
    /// </summary>
    public sealed class RemoteGalleryPlayback : IDisposable
    {
        /// <summary>
        /// Measured from the Prepare call using accumulated deltaTime; past this the current source
        /// is abandoned for the next one.
        /// </summary>
        private const float PrepareTimeoutSeconds = 12f;

        private readonly ModSettings _settings;
        private readonly Transform _parent;
        private readonly int _layer;
        private readonly string _name;
        /// <summary>
        /// Carries all sound, because the video player's audio output is set to none;
        /// CompletePreparation opens it on the same URL as the picture.
        /// </summary>
        private readonly NativeGalleryAudio _audio = new NativeGalleryAudio();
        /// <summary>
        /// The non-blank entries of Play's argument, in their original order; _sourceIndex points
        /// into this list and CurrentUrl appends "/" and the clip key to the chosen entry.
        /// </summary>
        private readonly List<string> _sources = new List<string>();

        private GameObject _host;
        private VideoPlayer _video;
        private RenderTexture _target;
        /// <summary>
        /// Live transfer for the clip being played; while it is non-null, Tick stops after
        /// PumpDownload and StatusText reports its progress.
        /// </summary>
        private GalleryMediaDownload _download;
        private GalleryMediaDownload _prefetch;
        /// <summary>
        /// Clip most recently prefetched or found already cached; PumpPrefetch clears it on failure
        /// so the same clip can be requested again.
        /// </summary>
        private string _prefetchKey;
        /// <summary>
        /// Cache file for the current clip as computed by BeginDownload; null when the clip key
        /// resolves outside the cache directory.
        /// </summary>
        private string _localPath;
        private string _clipKey;
        private int _sourceIndex;
        /// <summary>
        /// Limits each source to one direct attempt before BeginCurrentSource turns to a download;
        /// AdvanceSource resets it for every new source.
        /// </summary>
        private bool _directAttempted;
        /// <summary>
        /// True from OpenUrl until CompletePreparation; while set, Tick only drives the start-up
        /// and Prepare sequence.
        /// </summary>
        private bool _preparing;
        private bool _prepareIssued;
        private float _prepareTimer;
        /// <summary>
        /// Frames still to wait before Prepare is issued; OpenUrl sets it to one and Tick counts it
        /// down.
        /// </summary>
        private float _startupDelayFrames;
        private bool _muted;

        private bool _disposed;

        /// <summary>Cached answer to whether the Android policy permits cleartext traffic.</summary>
        private static bool? _cleartextPermitted;

        public RemoteGalleryPlayback(ModSettings settings, Transform parent, int layer, string name)
        {
            _settings = settings;
            _parent = parent;
            _layer = layer;
            _name = name;
        }

        /// <summary>The clip this instance is currently showing, or null when idle.</summary>
        public string ClipKey => _clipKey;

        /// <summary>
        /// Stays true after every source has failed, because AdvanceSource restores the clip key
        /// after calling Stop.
        /// </summary>
        public bool IsActive => !_disposed && _clipKey != null;

        /// <summary>True only once this device is genuinely showing moving pictures, rather than the
        /// shared poster or an in-flight transfer.</summary>
        public bool IsShowingPicture
        {
            get
            {
                // Preparing covers both the one-frame delay and the wait for Prepare, so a poster
                // keeps showing until CompletePreparation has run.
                if (_disposed || _video == null || _preparing)
                {
                    return false;
                }

                try
                {
                    return _video.isPrepared;
                }
                catch
                {
                    // An exception while reading the player, for example after it has been
                    // destroyed, counts as not showing a picture.
                    return false;
                }
            }
        }

        /// <summary>
        /// Set only by AdvanceSource once the source list is exhausted; Play, ResetFailure and
        /// CompletePreparation clear it.
        /// </summary>
        public bool Failed { get; private set; }

        public string StatusText
        {
            get
            {
                if (Failed)
                {
                    return "SHARED PREVIEW";
                }

                if (_download != null && !_download.IsComplete)
                {
                    // Progress is read as a fraction: 0.4237 gives "RECEIVING 42%", and 0.001 or
                    // less is treated as not yet connected.
                    float percent = _download.Progress;
                    return percent <= 0.001f
                        ? "CONNECTING TO OWNER"
                        : "RECEIVING " + Mathf.RoundToInt(percent * 100f) + "%";
                }

                // Also reports PLAYING when no clip is loaded, so callers should check IsActive
                // first.
                return _preparing ? "BUFFERING" : "PLAYING";
            }
        }

        public Texture Texture => _target;

        /// <summary>
        /// Fetches a shared recording before the viewer starts it, so opening a card costs a moment's
        /// wait rather than a stall in the middle of playback. Only one such transfer runs at a time,
        /// and none starts while a live transfer is running: the live transfer is never interrupted for
        /// a clip that may never be watched.
        /// </summary>
        public void Prefetch(IReadOnlyList<string> sources, string clipKey)
        {
            // A live transfer blocks prefetching, so the two never compete for bandwidth.
            if (_disposed || _download != null)
            {
                return;
            }

            if (sources == null || sources.Count == 0 || string.IsNullOrEmpty(clipKey))
            {
                return;
            }

            // The policy compares the requested key with the last prefetched key and with whether
            // a prefetch is still running.
            if (!GalleryTransferPolicy.ShouldPrefetch(
                    true, clipKey, _prefetchKey, _prefetch != null && !_prefetch.IsComplete))
            {
                return;
            }

            string url = null;
            // Only the first non-blank source is used; unlike Play, a prefetch does not fall
            // through to later sources.
            for (int index = 0; index < sources.Count; index++)
            {
                if (!string.IsNullOrWhiteSpace(sources[index]))
                {
                    url = sources[index] + "/" + clipKey;
                    break;
                }
            }

            if (url == null)
            {
                return;
            }

            try
            {
                // Uses the same per-clip path as BeginDownload, so a finished prefetch is later
                // found as an existing file.
                string destination = CachedCopyPath(clipKey);
                if (destination == null)
                {
                    return;
                }

                // Already received: there is nothing to fetch.
                if (File.Exists(destination))
                {
                    // Recording the key stops the policy from asking for this clip again.
                    _prefetchKey = clipKey;
                    return;
                }

                // Disposes any earlier prefetch before starting this one, so at most one runs.
                CancelPrefetch();
                _prefetchKey = clipKey;
                _prefetch = new GalleryMediaDownload(url, destination);
                _prefetch.Start();
                ModLog.Debug(() => "Fetching a shared recording ahead of playback: " + url);
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Could not prefetch a shared clip: " + ModLog.Describe(ex));
                CancelPrefetch();
            }
        }

        private void CancelPrefetch()
        {
            if (_prefetch == null)
            {
                return;
            }

            _prefetch.Dispose();
            _prefetch = null;
        }

        /// <summary>
        /// A finished prefetch needs nothing more done with it: the cached file is found and opened
        /// later. A failure forgets the prefetched key so the clip may be fetched again.
        /// </summary>
        private void PumpPrefetch()
        {
            // Acts only once the transfer has ended, whether it completed or failed.
            if (_prefetch == null || (!_prefetch.IsComplete && !_prefetch.Failed))
            {
                return;
            }

            if (_prefetch.Failed)
            {
                // The message is copied into a local so the logging lambda does not read
                // _prefetch, which is nulled below.
                string error = _prefetch.Error;
                ModLog.Debug(() => "Prefetch of a shared clip failed: " + error);
                _prefetchKey = null;
            }
            else
            {
                ModLog.Debug(() => "A shared recording is ready before playback started.");
            }

            CancelPrefetch();
        }

        /// <param name="sources">
        /// Every published address for the owner, most direct first. A failed source falls through to
        /// the next, so this preview never fails merely because one route happens to be down.
        /// </param>
        public void Play(IReadOnlyList<string> sources, string clipKey, float aspect)
        {
            if (_disposed || sources == null || sources.Count == 0 || string.IsNullOrEmpty(clipKey))
            {
                return;
            }

            // Same clip with the same non-blank sources in the same order leaves the current state
            // alone. This includes a failed state, so repeated Play calls do not retry;
            // ResetFailure clears the key so the next call starts over.
            if (string.Equals(_clipKey, clipKey, StringComparison.Ordinal) && SourcesMatch(sources))
            {
                return;
            }

            // Stop resets the transfer, preparation state and audio, but keeps the host, player
            // and render texture for reuse.
            Stop();

            _sources.Clear();
            for (int index = 0; index < sources.Count; index++)
            {
                if (!string.IsNullOrWhiteSpace(sources[index]))
                {
                    _sources.Add(sources[index]);
                }
            }

            // If every source is blank, nothing starts and the clip key stays null as Stop left
            // it.
            if (_sources.Count == 0)
            {
                return;
            }

            _clipKey = clipKey;
            _sourceIndex = 0;
            _directAttempted = false;
            Failed = false;

            // AdvanceSource calls itself until a source starts or the list runs out, so recursion
            // depth is bounded by the source count.
            if (!BeginCurrentSource(aspect))
            {
                AdvanceSource(aspect);
            }
        }

        public void Tick(float deltaTime, bool ownerPlaying, double ownerTime)
        {
            if (_disposed)
            {
                return;
            }

            // Pumped even while idle, so a prefetch finishes without any clip playing.
            PumpPrefetch();

            if (_clipKey == null)
            {
                return;
            }

            try
            {
                // PumpDownload returns false whenever a transfer exists, whether it is running,
                // failed or just opened, so this frame always ends here; the playback steps resume
                // on the next frame.
                if (_download != null && !PumpDownload())
                {
                    return;
                }

                if (_video == null)
                {
                    return;
                }

                if (_preparing)
                {
                    // Sequence after OpenUrl: the first Tick counts the delay down to zero, the
                    // second issues Prepare, and later ticks poll isPrepared and add to the timer.
                    if (_startupDelayFrames > 0f)
                    {
                        _startupDelayFrames--;
                        return;
                    }

                    if (!_prepareIssued)
                    {
                        _video.Prepare();
                        _prepareIssued = true;
                        _prepareTimer = 0f;
                        return;
                    }

                    _prepareTimer += deltaTime;

                    if (_video.isPrepared)
                    {
                        // The owner's time is passed through so the first frame shown is at the
                        // owner's position rather than at zero.
                        CompletePreparation(ownerTime);
                    }
                    else if (_prepareTimer >= PrepareTimeoutSeconds)
                    {
                        ModLog.Debug(() => "Remote gallery source timed out: " + CurrentUrl());
                        // An aspect of zero makes EnsureTarget fall back to 16:9 until the clip's
                        // own size is known.
                        AdvanceSource(0f);
                    }

                    return;
                }

                // Mirrors the owner's play and pause state; audio resumes only when unmuted, but
                // always pauses.
                if (ownerPlaying && !_video.isPlaying)
                {
                    _video.Play();
                    if (!_muted)
                    {
                        _audio.Resume();
                    }
                }
                else if (!ownerPlaying && _video.isPlaying)
                {
                    _video.Pause();
                    _audio.Pause();
                }

                if (!ownerPlaying)
                {
                    return;
                }

                // Positive delta means the owner is ahead: owner 4.2 s and local 3.0 s gives 1.2
                // s.
                double currentTime = _video.time;
                double delta = ownerTime - currentTime;
                double length = _video.length;

                // The drift here is more than half the clip, which means one side has looped and
                // the other has not. Example with a 10 s clip: local at 9.8 s and owner at 0.3 s
                // gives a delta of -9.5, which exceeds 5, so the player jumps to 0.3. In the
                // opposite case (local already wrapped to 0.2 s, owner still at 9.7 s), nothing
                // happens until the owner wraps too. Seeking across the whole clip would cause a
                // visible jump back. Any other large drift is an ordinary seek, corrected below.
                if (length > 1.0 && Math.Abs(delta) > length * 0.5)
                {
                    // Audio positions are in milliseconds: an owner time of 0.3 s seeks the audio
                    // to 300.
                    if (currentTime >= length - 0.5 && ownerTime < 1.5)
                    {
                        _video.time = Math.Max(0.0, ownerTime);
                        if (!_muted)
                        {
                            _audio.SeekTo((int)(ownerTime * 1000.0));
                            _audio.Resume();
                        }

                        return;
                    }

                    if (currentTime < 1.5 && ownerTime >= length - 0.5)
                    {
                        return;
                    }
                }

                // Beyond tolerance, picture and sound both jump to the owner's time, even when
                // muted. Within tolerance, the sound follows the local picture's time instead, so
                // audio stays locked to what is on screen.
                if (Math.Abs(delta) > GalleryTransferPolicy.ResyncToleranceSeconds)
                {
                    double corrected = Math.Max(0.0, ownerTime);
                    _video.time = corrected;
                    _audio.SeekTo((int)(corrected * 1000.0));
                }
                else
                {
                    _audio.SyncTime(currentTime);
                }
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Remote gallery playback error: " + ModLog.Describe(ex));
                // Any exception during playback counts as this source failing, and the next source
                // is tried.
                AdvanceSource(0f);
            }
        }

        /// <summary>
        /// Clears the failed state and forgets the current clip and its sources.
        /// </summary>
        public void ResetFailure()
        {
            // The player is not stopped here; because the clip key is now null, the next Play call
            // never returns early.
            Failed = false;
            _clipKey = null;
            _sources.Clear();
        }

        public void SetMuted(bool muted)
        {
            if (_muted == muted)
            {
                return;
            }

            _muted = muted;

            if (muted)
            {
                _audio.Pause();
            }
            else
            {
                _audio.Resume();
            }
        }

        public void Stop()
        {
            // Leaves _sources and _sourceIndex untouched, which AdvanceSource relies on when it
            // calls Stop and then restores only the clip key.
            CancelDownload();
            _clipKey = null;
            _preparing = false;
            _prepareIssued = false;
            _prepareTimer = 0f;
            _startupDelayFrames = 0f;
            _audio.Stop();

            try
            {
                if (_video != null)
                {
                    _video.Pause();
                    // An empty URL leaves the player without a source until OpenUrl assigns a new
                    // one.
                    _video.url = string.Empty;
                }
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Remote gallery stop error: " + ModLog.Describe(ex));
            }
        }

        public void Dispose()
        {
            if (_disposed)
            {
                return;
            }

            // Set first, so the properties and any later Tick or Play calls see the instance as
            // disposed during teardown.
            _disposed = true;
            Stop();
            _audio.Dispose();
            CancelDownload();
            CancelPrefetch();
            _prefetchKey = null;

            if (_video != null)
            {
                try
                {
                    UnityEngine.Object.Destroy(_video);
                }
                catch
                {
                    // Mod unload during shutdown may race the scene.
                }

                _video = null;
            }

            if (_target != null)
            {
                try
                {
                    _target.Release();
                    UnityEngine.Object.Destroy(_target);
                }
                catch
                {
                    // Same rationale as above.
                }

                _target = null;
            }

            if (_host != null)
            {
                try
                {
                    UnityEngine.Object.Destroy(_host);
                }
                catch
                {
                    // Same rationale as above.
                }

                _host = null;
            }
        }

        private string CurrentUrl()
        {
            // Returns null once AdvanceSource has moved past the last source, and while no clip is
            // loaded.
            if (_sourceIndex < 0 || _sourceIndex >= _sources.Count || _clipKey == null)
            {
                return null;
            }

            return _sources[_sourceIndex] + "/" + _clipKey;
        }

        private bool SourcesMatch(IReadOnlyList<string> sources)
        {
            // Applies Play's blank filtering to the incoming list and compares it in order. With a
            // stored list [a, b], [a, "", b] matches, [a] fails because the match count stays
            // below two, and [a, b, c] fails at c.
            int matched = 0;
            for (int index = 0; index < sources.Count; index++)
            {
                if (string.IsNullOrWhiteSpace(sources[index]))
                {
                    continue;
                }

                if (matched >= _sources.Count ||
                    !string.Equals(sources[index], _sources[matched++], StringComparison.Ordinal))
                {
                    return false;
                }
            }

            return matched == _sources.Count;
        }

        private void AdvanceSource(float aspect)
        {
            // Each new source again gets one direct attempt before it falls back to a copy.
            _sourceIndex++;
            _directAttempted = false;

            if (_sourceIndex >= _sources.Count)
            {
                // The key is kept so ClipKey and IsActive still name the failed clip, and a
                // repeated identical Play call stays on the shared poster.
                string clipKey = _clipKey;
                Stop();
                _clipKey = clipKey;
                Failed = true;
                ModLog.Info("No direct route to the gallery owner; falling back to the shared preview.");
                return;
            }

            if (!BeginCurrentSource(aspect))
            {
                AdvanceSource(aspect);
            }
        }

        private bool BeginCurrentSource(float aspect)
        {
            string url = CurrentUrl();
            if (string.IsNullOrEmpty(url))
            {
                return false;
            }

            // When cleartext is blocked, every source is copied. A direct open that later times
            // out or errors moves to the next source; only an OpenUrl that fails at once leads to
            // a download from the same address.
            if (!_directAttempted && IsCleartextPermitted())
            {
                _directAttempted = true;
                if (OpenUrl(url, aspect, "directly from its owner"))
                {
                    return true;
                }
            }

            return BeginDownload(url);
        }

        private bool BeginDownload(string url)
        {
            try
            {
                CancelDownload();
                // The path depends on the clip alone, not on the source, so a copy from any source
                // or from a prefetch is reused.
                _localPath = CachedCopyPath(_clipKey);
                if (_localPath == null)
                {
                    ModLog.Debug(() => "Shared clip name does not map to a cached copy: " + _clipKey);
                    return false;
                }

                if (File.Exists(_localPath))
                {
                    // Aspect zero means the target is sized at 16:9 until CompletePreparation
                    // reads the clip's dimensions.
                    return OpenUrl(_localPath, 0f, "from this session's copy");
                }

                _download = new GalleryMediaDownload(url, _localPath);
                _download.Start();
                ModLog.Info("Receiving a shared recording from its owner: " + url);
                // True means the transfer has started; its outcome is handled by PumpDownload on
                // later ticks.
                return true;
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Could not start receiving the shared clip: " + ModLog.Describe(ex));
                return false;
            }
        }

        private bool PumpDownload()
        {
            if (_download == null)
            {
                return true;
            }

            if (!_download.IsComplete)
            {
                // A failed transfer is dropped and the next source is tried; a transfer still
                // running just waits.
                if (_download.Failed)
                {
                    string error = _download.Error;
                    ModLog.Debug(() => "Shared clip transfer failed: " + error);
                    CancelDownload();
                    AdvanceSource(0f);
                    return false;
                }

                return false;
            }

            // The path is read before the transfer is disposed, because CancelDownload nulls the
            // field.
            string path = _download.Path;
            CancelDownload();
            if (!OpenUrl(path, 0f, "from a local copy"))
            {
                AdvanceSource(0f);
            }

            return false;
        }

        private void CancelDownload()
        {
            if (_download == null)
            {
                return;
            }

            _download.Dispose();
            _download = null;
        }

        private bool OpenUrl(string url, float aspect, string description)
        {
            try
            {
                EnsureEngine(aspect);
                if (_video == null)
                {
                    return false;
                }

                // These reset the Tick start-up sequence, so a source opened mid-playback waits
                // its frame and issues a fresh Prepare.
                _preparing = true;
                _prepareIssued = false;
                _prepareTimer = 0f;

                // Prepare is issued one frame after the source is set.
                _startupDelayFrames = 1f;
                _video.source = VideoSource.Url;
                // This may be a remote address or a local cache path; CompletePreparation hands
                // the same value to the audio player.
                _video.url = url;
                _video.targetTexture = _target;

                // Picture only; sound is played separately by the native gallery audio.
                _video.aspectRatio = UnityEngine.Video.VideoAspectRatio.FitInside;
                _video.audioOutputMode = VideoAudioOutputMode.None;
                ModLog.Info("Playing a shared recording " + description + ".");
                return true;
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Could not open the shared clip: " + ModLog.Describe(ex));
                return false;
            }
        }

        /// <summary>Where copied clips live; temporary storage the system is allowed to clear.</summary>
        public static string CacheDirectory => Path.Combine(Application.temporaryCachePath, "BONELAB_CameraShared");

        /// <summary>The cached copy of a clip, or null when the name would lead outside the cache.</summary>
        private static string CachedCopyPath(string clipKey)
        {
            // The path is normalised and trailing separators are trimmed, so the prefix test
            // compares against exactly "directory" plus one separator. A key "a" gives
            // directory/a.mp4, while a key such as "../a" resolves outside the cache and yields
            // null.
            string directory = Path.GetFullPath(CacheDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
            string path = Path.GetFullPath(Path.Combine(directory, clipKey + ".mp4"));
            return path.StartsWith(directory + Path.DirectorySeparatorChar, StringComparison.Ordinal)
                ? path
                : null;
        }

        /// <summary>Deletes every retained copy.</summary>
        public static void ClearCache()
        {
            try
            {
                string directory = CacheDirectory;
                if (!Directory.Exists(directory))
                {
                    return;
                }

                // Only top-level files are removed; the logged count includes any file that could
                // not be deleted.
                string[] files = Directory.GetFiles(directory);
                for (int index = 0; index < files.Length; index++)
                {
                    try
                    {
                        File.Delete(files[index]);
                    }
                    catch
                    {
                        // A copy still in use simply survives until the next successful clean-up.
                    }
                }

                ModLog.Debug(() => "Cleared " + files.Length + " shared clip copy/copies.");
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Could not clear the shared clip cache: " + ModLog.Describe(ex));
            }
        }

        /// <summary>
        /// Whether this build of the game may fetch media over plain http. Platforms other than Android
        /// always may; on Android the network security policy is asked once and the answer is cached.
        /// </summary>
        private static bool IsCleartextPermitted()
        {
            if (_cleartextPermitted.HasValue)
            {
                return _cleartextPermitted.Value;
            }

            // Every non-Android platform is cached as permitted without any query.
            if (Application.platform != RuntimePlatform.Android)
            {
                _cleartextPermitted = true;
                return true;
            }

            bool permitted = false;
            try
            {
                var policy = new AndroidJavaClass("android.security.NetworkSecurityPolicy");
                // Both Java methods take no parameters, hence the empty argument arrays.
                AndroidJavaObject instance = policy.CallStatic<AndroidJavaObject>("getInstance", new Il2CppSystem.Object[0]);
                permitted = instance != null && instance.Call<bool>("isCleartextTrafficPermitted", new Il2CppSystem.Object[0]);
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Could not read the cleartext policy: " + ModLog.Describe(ex));
                // A failed query counts as blocked and is cached too, so this device copies clips
                // first for the rest of the process.
                permitted = false;
            }

            _cleartextPermitted = permitted;
            ModLog.Info(permitted
                ? "Shared clips can be played straight from their owner."
                : "This game build blocks plain network playback, so shared clips are copied first.");
            return permitted;
        }

        private void CompletePreparation(double ownerTime)
        {
            // These are reset before the try, so even if the setup below throws, Tick leaves the
            // preparation branch and moves on to syncing.
            _preparing = false;
            _prepareIssued = false;
            _prepareTimer = 0f;
            Failed = false;

            try
            {
                // The clip's own dimensions decide the target's aspect.
                if (_video.width > 0 && _video.height > 0)
                {
                    // The pixel aspect ratio is passed so anamorphic clips get their display
                    // shape; the target may be recreated, so it is assigned to the player again.
                    float aspect = GalleryClipCatalog.CalculateDisplayAspect(
                        (int)_video.width,
                        (int)_video.height,
                        _video.pixelAspectRatioNumerator,
                        _video.pixelAspectRatioDenominator);
                    EnsureTarget(aspect);
                    _video.targetTexture = _target;
                }

                double start = Math.Max(0.0, ownerTime);
                // The player seeks only when the owner is more than 0.25 s in and still inside the
                // clip. At 0.1 s the picture starts from zero while the audio is still sent to 100
                // ms.
                if (start > 0.25 && _video.length > start)
                {
                    _video.time = start;
                }

                _video.Play();

                // Sound is opened from the same address the picture uses, whether a remote URL
                // or a cached file. When muted at this point, it is opened and left paused.
                _audio.Open(_video.url);
                _audio.Play();
                _audio.SeekTo((int)(start * 1000.0));
                if (_muted)
                {
                    _audio.Pause();
                }

                ModLog.Info($"Shared playback ready: {_video.width}x{_video.height} " +
                            $"at {_video.frameRate:0.#} fps.");
            }
            catch (Exception ex)
            {
                ModLog.Debug(() => "Remote gallery preparation error: " + ModLog.Describe(ex));
            }
        }

        /// <summary>
        /// Host and player are created once and reused for every clip and source; only the render
        /// target is resized.
        /// </summary>
        private void EnsureEngine(float aspect)
        {
            if (_host == null)
            {
                _host = new GameObject(_name);
                if (_parent != null)
                {
                    _host.transform.SetParent(_parent, false);
                }

                _host.layer = _layer;
            }

            EnsureTarget(aspect);

            if (_video == null)
            {
                _video = _host.AddComponent<VideoPlayer>();
                _video.playOnAwake = false;
                _video.renderMode = VideoRenderMode.RenderTexture;
                _video.aspectRatio = UnityEngine.Video.VideoAspectRatio.FitInside;
                _video.audioOutputMode = VideoAudioOutputMode.None;
                _video.waitForFirstFrame = false;
                // Looping keeps the clip repeating, which the wrap-around check in Tick accounts
                // for.
                _video.isLooping = true;
                _video.playbackSpeed = 1f;
                if (_video.canSetSkipOnDrop)
                {
                    _video.skipOnDrop = true;
                }
            }

            _video.targetTexture = _target;
        }

        private void EnsureTarget(float aspect)
        {
            // Any aspect of 0.05 or less means 16:9. Height is clamped to 270–720 and both sides
            // are made even: height 500 at 4:3 gives 666.67, rounded to 667 and cleared to 666.
            float resolvedAspect = aspect > 0.05f ? aspect : 16f / 9f;
            int height = Mathf.Clamp(_settings.GalleryVideoHeight, 270, 720);
            int width = Mathf.Max(2, Mathf.RoundToInt(height * resolvedAspect) & ~1);
            height = Mathf.Max(2, height & ~1);

            // An existing target of the right size that is still created is kept, so repeated
            // calls cost nothing.
            if (_target != null && _target.IsCreated() && _target.width == width && _target.height == height)
            {
                return;
            }

            if (_target != null)
            {
                try
                {
                    _target.Release();
                    UnityEngine.Object.Destroy(_target);
                }
                catch
                {
                    // A replacement target makes a release/destroy race harmless.
                }
            }

            // The texture is hidden and not saved, so only this class's Dispose or a later resize
            // destroys it.
            _target = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
            {
                name = _name + "Target",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp,
                useMipMap = false,
                autoGenerateMips = false,
                antiAliasing = 1,
                hideFlags = HideFlags.HideAndDontSave
            };
            _target.Create();
        }
    }
}
