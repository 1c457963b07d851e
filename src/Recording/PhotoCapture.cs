/*
 * Captures a still photo from a cinematic camera and saves it as a JPEG in the storage output
 * folder. Capture validates the request, computes the photo size and either saves a frame the
 * camera already holds or asks the lens to render one. Tick then polls each update: first until
 * the lens hands back the rendered frame, then, on the async path, until the GPU copy finishes.
 * Both readback paths fill the same RGB24 staging texture, which EncodeAndSave turns into a file,
 * a media-index entry and an on-camera message. Only one photo can be in progress at a time.
 */
using System;
using System.IO;
using System.Runtime.InteropServices;
using BonelabCinematicCamera.Camera;
using BonelabCinematicCamera.Core;
using BonelabCinematicCamera.Quest;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;

namespace BonelabCinematicCamera.Recording
{
    /// <summary>
    /// Takes photos through a cinematic camera lens. The lens renders the photo frame,
    /// which is then read back either asynchronously from the GPU or synchronously
    /// through RenderTexture.active, encoded as JPEG and written to the output folder.
    /// Any failure flashes "PHOTO FAILED" on the camera.
    /// </summary>
    public sealed class PhotoCapture : IDisposable
    {
        // Roughly a quarter second at 60 fps for the frame to render, and about a
        // second for the async copy after that.
        const int PendingTimeoutTicks = 15;
        /// <summary>
        /// Tick counts the 61st unfinished poll as a timeout, because it returns while the count is
        /// still 60 or less.
        /// </summary>
        const int ReadbackTimeoutTicks = 60;

        /// <summary>
        /// Supplies the photo height, aspect settings, readback mode and JPEG quality, all read
        /// when they are used.
        /// </summary>
        readonly ModSettings _settings;
        readonly AndroidStorage _storage;
        readonly AndroidMediaIndex _mediaIndex;

        /// <summary>
        /// Staging texture that both readback paths fill before encoding; it is recreated only when
        /// the frame size changes.
        /// </summary>
        Texture2D _readback;
        /// <summary>
        /// Managed copy of the encoded JPEG that File.WriteAllBytes writes out; it is reallocated
        /// whenever the JPEG length changes.
        /// </summary>
        byte[] _scratch;

        // Photo requested but the lens has not rendered it yet.
        CinematicCameraInstance _pendingCamera;
        /// <summary>
        /// Already resolved by ResolveMode when armed, so Tick and BeginReadback act on the
        /// concrete mode.
        /// </summary>
        PhotoReadbackMode _pendingMode;
        /// <summary>
        /// Counts updates with no frame; the 16th such update (count above 15) abandons the photo.
        /// </summary>
        int _pendingTicks;

        // An async readback is outstanding.
        readonly bool _deviceSupportsAsync;
        /// <summary>
        /// Set only after the lens accepts a readback request, and cleared before the request is
        /// processed in CompleteReadback or in Dispose.
        /// </summary>
        bool _asyncInFlight;
        AsyncGPUReadbackRequest _request;
        CinematicCameraInstance _readbackCamera;
        RenderTexture _readbackFrame;
        int _readbackTicks;

        // Reused across photos instead of reallocated.
        byte[] _rawBytes;
        byte[] _rgbBytes;

        bool _disposed;

        public PhotoCapture(ModSettings settings, AndroidStorage storage, AndroidMediaIndex mediaIndex)
        {
            _settings = settings;
            _storage = storage;
            _mediaIndex = mediaIndex;

            // Read once here, so ResolveMode and BeginReadback both decide from the same
            // capability value.
            _deviceSupportsAsync = SystemInfo.supportsAsyncGPUReadback;
            if (!_deviceSupportsAsync)
                ModLog.Info("Asynchronous GPU readback is unavailable on this device; photos fall back to synchronous capture.");
        }

        public string LastSavedPath { get; private set; }
        public int PhotoCount { get; private set; }

        /// <summary>True while a photo is being rendered or copied off the GPU.</summary>
        public bool IsPending => _pendingCamera != null || _asyncInFlight;

        /// <summary>
        /// Arm a photo of the current frame. The frame renders at the photo resolution on
        /// the next update; the readback follows as soon as it exists.
        /// </summary>
        public string Capture(CinematicCameraInstance camera)
        {
            if (_disposed) return "The camera mod is shutting down.";
            if (camera == null || !camera.IsAlive) return "No camera to take a photo with.";
            if (_storage == null || string.IsNullOrEmpty(_storage.OutputDirectory)) return "The output folder is unavailable.";
            if (IsPending) return "A photo is already being taken.";

            // The width follows the letterbox aspect at the photo height. For example, a height of
            // 1080 with a 1920x1080 letterbox gives an aspect of 1.777…, which rounds to a width
            // of 1920 before alignment; a zero letterbox height falls back to 16:9.
            int height = VideoProfile.AlignDimension(_settings.PhotoHeight);
            var (letterboxWidth, letterboxHeight) = VideoProfile.Dimensions(_settings.EffectiveResolution, _settings.AspectRatio);
            float aspect = letterboxHeight > 0 ? (float)letterboxWidth / letterboxHeight : 16f / 9f;
            int width = VideoProfile.AlignDimension(Mathf.RoundToInt(height * aspect));

            // A frame already on hand is read back immediately.
            var peeked = camera.PeekFrameForPhoto();
            // With a frame already available, the photo is saved during this call, so the returned
            // string is the message EncodeAndSave left in LastMessage.
            if (peeked != null)
            {
                SaveFrameSynchronously(camera, peeked);
                return LastMessage ?? "Photo could not be saved.";
            }

            var mode = ResolveMode();
            // The preClear flag is false only for SyncNoPreClear; every other mode asks the lens
            // to clear before rendering.
            if (!camera.BeginPhotoCapture(width, height, preClear: mode != PhotoReadbackMode.SyncNoPreClear))
                return "The lens could not render a photo.";

            // From here on IsPending is true, so further Capture calls are refused until Tick
            // clears _pendingCamera.
            _pendingCamera = camera;
            _pendingMode = mode;
            _pendingTicks = 0;
            ModLog.Debug(() => $"Photo armed at {width}x{height}, readback mode {mode}.");
            return "Taking photo...";
        }

        /// <summary>Advance an outstanding photo on the main thread. Safe to call every update.</summary>
        public void Tick()
        {
            if (_disposed) return;

            // An outstanding GPU copy takes priority, and no new frame is fetched while one is in
            // flight.
            if (_asyncInFlight)
            {
                PollReadback();
                return;
            }

            var camera = _pendingCamera;
            if (camera == null) return;

            if (!camera.IsAlive)
            {
                _pendingCamera = null;
                return;
            }

            // SyncAfterTwoFrames waits two frames before FinishPhotoCapture; every other mode
            // waits one.
            int framesToWait = _pendingMode == PhotoReadbackMode.SyncAfterTwoFrames ? 2 : 1;
            var frame = camera.FinishPhotoCapture(framesToWait);
            if (frame == null)
            {
                _pendingTicks++;
                if (_pendingTicks > PendingTimeoutTicks)
                {
                    ModLog.Warn("Timed out waiting for the photo frame to render.");
                    camera.ShowMessage("PHOTO FAILED", 3f);
                    _pendingCamera = null;
                }
                return;
            }

            // The pending state is cleared before the readback starts, so a throw in BeginReadback
            // cannot leave IsPending stuck true.
            _pendingCamera = null;

            try
            {
                BeginReadback(camera, frame);
            }
            catch (Exception ex)
            {
                ModLog.Warn("Photo capture failed: " + ModLog.Describe(ex));
                camera.ShowMessage("PHOTO FAILED", 3f);
            }
        }

        void BeginReadback(CinematicCameraInstance camera, RenderTexture frame)
        {
            // Async readback is used when the mode asks for it, or when the mode is Auto and the
            // device supports it. A refused request falls through to the synchronous save on the
            // same frame.
            if (_pendingMode == PhotoReadbackMode.AsyncGpuReadback
                || (_pendingMode == PhotoReadbackMode.Auto && _deviceSupportsAsync))
            {
                if (camera.TryRequestPhotoReadback(out var request))
                {
                    _request = request;
                    _readbackCamera = camera;
                    _readbackFrame = frame;
                    _readbackTicks = 0;
                    _asyncInFlight = true;
                    return;
                }

                ModLog.Warn("Async photo readback was refused; falling back to the synchronous read.");
            }

            SaveFrameSynchronously(camera, frame);
        }

        void PollReadback()
        {
            // Polls without blocking. A done request completes at once, and its hasError flag
            // decides success or failure.
            if (!_request.done)
            {
                _readbackTicks++;
                if (_readbackTicks <= ReadbackTimeoutTicks) return;

                ModLog.Warn("Timed out waiting for the photo's GPU copy to finish.");
                CompleteReadback(failed: true);
                return;
            }

            CompleteReadback(failed: _request.hasError);
        }

        void CompleteReadback(bool failed)
        {
            // The request and frame are copied into locals so they survive the field reset below
            // and can be passed to SaveFrameAsynchronously.
            var camera = _readbackCamera;
            var frame = _readbackFrame;
            var request = _request;

            // Cleared first: a throw below must not leave the mod waiting on a request
            // that is already finished.
            _asyncInFlight = false;
            _request = default;
            _readbackCamera = null;
            _readbackFrame = null;

            // If the camera has died in the meantime, the finished copy is discarded silently,
            // with no message.
            if (camera == null || !camera.IsAlive || frame == null) return;

            if (failed)
            {
                ModLog.Warn("The GPU reported an error copying the photo back.");
                camera.ShowMessage("PHOTO FAILED", 3f);
                return;
            }

            try
            {
                SaveFrameAsynchronously(camera, frame, request);
            }
            catch (Exception ex)
            {
                ModLog.Warn("Photo save failed: " + ModLog.Describe(ex));
                camera.ShowMessage("PHOTO FAILED", 3f);
            }
        }

        void SaveFrameSynchronously(CinematicCameraInstance camera, RenderTexture frame)
        {
            LastMessage = null;
            int width = frame.width;
            int height = frame.height;

            EnsureStaging(width, height);

            // The previous active render texture is restored in finally, so other rendering is
            // unaffected even if ReadPixels throws.
            var previous = RenderTexture.active;
            try
            {
                RenderTexture.active = frame;
                _readback.ReadPixels(new Rect(0, 0, width, height), 0, 0, false);
                _readback.Apply(updateMipmaps: false);
            }
            finally
            {
                RenderTexture.active = previous;
            }

            EncodeAndSave(camera, width, height, "sync");
        }

        /// <summary>
        /// Drop the fourth byte of every pixel of the readback, load the result into the
        /// RGB24 staging texture and encode it.
        /// </summary>
        void SaveFrameAsynchronously(CinematicCameraInstance camera, RenderTexture frame, AsyncGPUReadbackRequest request)
        {
            LastMessage = null;
            int width = frame.width;
            int height = frame.height;

            // The async copy is four bytes per pixel. A 1920x1080 frame needs 8,294,400 bytes, and
            // anything shorter is rejected before copying.
            var raw = request.GetDataRaw(0);
            int rawSize = request.layerDataSize;
            int neededRaw = width * height * 4;
            if (raw == IntPtr.Zero || rawSize < neededRaw)
            {
                ModLog.Warn($"The photo's GPU copy came back short ({rawSize} of {neededRaw} bytes).");
                camera.ShowMessage("PHOTO FAILED", 3f);
                return;
            }

            // Both byte buffers only grow and are kept for later photos.
            if (_rawBytes == null || _rawBytes.Length < neededRaw) _rawBytes = new byte[neededRaw];
            Marshal.Copy(raw, _rawBytes, 0, neededRaw);

            int pixels = width * height;
            int neededRgb = pixels * 3;
            if (_rgbBytes == null || _rgbBytes.Length < neededRgb) _rgbBytes = new byte[neededRgb];
            // Copies the first three bytes of each four-byte pixel into a packed three-byte
            // layout. For 1920x1080 that is 6,220,800 bytes, matching the RGB24 staging texture.
            for (int i = 0; i < pixels; i++)
            {
                int src = i * 4;
                int dst = i * 3;
                _rgbBytes[dst]     = _rawBytes[src];
                _rgbBytes[dst + 1] = _rawBytes[src + 1];
                _rgbBytes[dst + 2] = _rawBytes[src + 2];
            }

            EnsureStaging(width, height);
            _readback.LoadRawTextureData(_rgbBytes);
            _readback.Apply(updateMipmaps: false);

            EncodeAndSave(camera, width, height, "async");
        }

        void EnsureStaging(int width, int height)
        {
            // Reuses the existing texture when the size matches; otherwise the old one is
            // destroyed, and any error from Destroy is ignored.
            if (_readback != null && _readback.width == width && _readback.height == height) return;

            if (_readback != null)
            {
                try { UnityEngine.Object.Destroy(_readback); }
                catch { }
            }

            // RGB24 without mipmaps, so each pixel takes three bytes, as SaveFrameAsynchronously
            // expects. HideAndDontSave keeps the texture hidden and unsaved with the scene.
            _readback = new Texture2D(width, height, TextureFormat.RGB24, false)
            {
                name = "CinematicCameraPhotoReadback",
                hideFlags = HideFlags.HideAndDontSave
            };
        }

        void EncodeAndSave(CinematicCameraInstance camera, int frameWidth, int frameHeight, string readbackMode)
        {
            // An empty or null result is treated as failure and sets LastMessage, which Capture
            // returns on the immediate path.
            var jpeg = ImageConversion.EncodeToJPG(_readback, _settings.PhotoQuality);
            if (jpeg == null || jpeg.Length == 0)
            {
                camera.ShowMessage("PHOTO FAILED", 3f);
                LastMessage = "The photo could not be encoded.";
                return;
            }

            int length = jpeg.Length;
            if (_scratch == null || _scratch.Length != length)
                _scratch = new byte[length];
            // The JPEG bytes are copied element by element into a managed array of exactly the
            // encoded length, because WriteAllBytes writes the whole array.
            for (int i = 0; i < length; i++)
                _scratch[i] = jpeg[i];

            // The file path comes from the storage at the current local time, and the short name
            // it returns is used in LastMessage.
            var path = _storage.BuildPhotoPath(DateTime.Now, out string name);
            File.WriteAllBytes(path, _scratch);

            // A failed media-index registration is only logged at debug level; the photo still
            // counts as saved.
            if (_mediaIndex != null && !_mediaIndex.Register(path, "image/jpeg", out string registerError))
                ModLog.Debug(() => "Photo saved but not registered with the media database: " + registerError);

            LastSavedPath = path;
            PhotoCount++;
            // The KB figure uses integer division, so 350,000 bytes is logged as 341 KB.
            ModLog.Info($"Photo saved: {path} ({frameWidth}x{frameHeight}, {length / 1024} KB, {readbackMode} readback)");
            camera.ShowMessage("PHOTO SAVED", 3f);
            LastMessage = $"Photo saved: {name} ({frameWidth}x{frameHeight})";
        }

        PhotoReadbackMode ResolveMode()
        {
            var mode = _settings.PhotoReadbackMode;
            if (mode != PhotoReadbackMode.Auto) return mode;
            // Auto is replaced here by a concrete mode: async when the device supports it,
            // otherwise SyncActiveTarget.
            return _deviceSupportsAsync ? PhotoReadbackMode.AsyncGpuReadback : PhotoReadbackMode.SyncActiveTarget;
        }

        /// <summary>
        /// Cleared at the start of each save and set by EncodeAndSave. It is null if the save
        /// stopped early without setting it.
        /// </summary>
        public string LastMessage { get; private set; }

        public void Dispose()
        {
            if (_disposed) return;
            // Set first, so Capture and Tick return immediately from now on and a second Dispose
            // call does nothing.
            _disposed = true;

            _pendingCamera = null;
            _readbackCamera = null;
            _readbackFrame = null;

            if (_asyncInFlight)
            {
                _asyncInFlight = false;
                // Blocks until the outstanding GPU copy finishes before the request is dropped. A
                // failure here is only logged.
                try { _request.WaitForCompletion(); }
                catch (Exception ex) { ModLog.Debug(() => "A pending photo readback could not be waited out: " + ModLog.Describe(ex)); }
                _request = default;
            }

            if (_readback != null)
            {
                try { UnityEngine.Object.Destroy(_readback); }
                catch { }
                _readback = null;
            }

            // The reusable buffers are released; nothing allocates them again after disposal,
            // because every entry point checks _disposed.
            _scratch = null;
            _rawBytes = null;
            _rgbBytes = null;
        }
    }
}
