/*
 * Makes a small copy of a lens image with the recorder's look applied, moving each frame through a
 * state machine shared by two threads. On the main thread, Tick starts a GPU downsample and an
 * asynchronous readback, later copies the finished bytes into an RGBA buffer and queues a
 * thread-pool job. That job converts to NV12, applies the baked look, converts back and marks the
 * frame Ready for a later Tick to upload. The state field decides which thread may touch the byte
 * buffers and look parameters, and only one frame is in flight at a time.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using BonelabCinematicCamera.Core;
using BonelabCinematicCamera.Recording;
using UnityEngine;
using UnityEngine.Rendering;

namespace BonelabCinematicCamera.Rendering;

/// <summary>
/// A small, throttled image of the lens with the recorder's own look stage
/// applied, for the viewfinder, so the operator can judge the look while
/// shaping it.
/// </summary>
public sealed partial class LookPreview : IDisposable
{
    // The preview is processed at most 360 pixels tall.
    private const int ProcessHeight = 360;
    // Progress is hand-offs between the worker thread and the main thread,
    // since the main thread must not block.
    private const int Idle = 0;
    private const int Reading = 1;
    private const int Processing = 2;
    private const int Ready = 3;

    private readonly string _name;

    private RenderTexture _scaled;
    private Texture2D _texture;
    /// <summary>
    /// Shared with the worker thread: while it holds Processing, only the worker touches the byte
    /// buffers and the look fields, and the worker publishes Ready or Idle with Volatile.Write.
    /// </summary>
    private int _state;
    private AsyncGPUReadbackRequest _request;
    private int _width;
    private int _height;
    private BakedVisualLook _look;
    private float _intensity;
    private long _timestampMicros;
    private float _nextSubmitAt;
    private bool _hasFrame;
    private bool _markedFirstFrame;
    private bool _failed;
    private volatile bool _disposed;
    private byte[] _rgba = Array.Empty<byte>();
    private byte[] _yuv = Array.Empty<byte>();
    private byte[] _output = Array.Empty<byte>();

    public LookPreview(string name)
    {
        _name = name;
    }

    /// <summary>
    /// Null until a frame has been shown for the current buffer size, and again after Invalidate.
    /// </summary>
    public Texture Texture => _hasFrame ? _texture : null;

    /// <summary>
    /// Pump the preview: upload a finished frame, collect a finished
    /// readback, and submit a new one once the interval has passed.
    /// </summary>
    public void Tick(RenderTexture source, BakedVisualLook look, float intensity,
        long timestampMicros, float interval)
    {
        if (_disposed || _failed)
        {
            return;
        }
        try
        {
            if (Volatile.Read(ref _state) == Ready)
            {
                Upload();
            }
            if (_state == Reading)
            {
                Collect();
            }
            // A new request starts only from Idle, so any other state means a readback or worker
            // job is still outstanding.
            if (_state != Idle || source == null || !source.IsCreated())
            {
                return;
            }
            if (Time.unscaledTime < _nextSubmitAt)
            {
                return;
            }
            // The deadline is set before Submit runs, so a source too small to preview is retried
            // only after the next interval. Unscaled time keeps the pacing independent of the time
            // scale, and the 0.05 s floor caps submissions at 20 per second.
            _nextSubmitAt = Time.unscaledTime + Mathf.Max(0.05f, interval);
            // These fields are written only while Idle, so the worker reads one consistent set for
            // its frame.
            _look = look;
            _intensity = intensity;
            _timestampMicros = timestampMicros;
            Submit(source);
        }
        catch (Exception ex)
        {
            // The failure is permanent: later Ticks return at once, and the viewfinder keeps
            // whatever frame it last had.
            _failed = true;
            ModLog.Warn("The viewfinder look preview stopped; clips are unaffected: " +
                        ModLog.Describe(ex));
        }
    }

    /// <summary>
    /// Hide the current preview frame until a new one is available, for when
    /// the look changes while the viewfinder is open.
    /// </summary>
    public void Invalidate()
    {
        _hasFrame = false;
    }

    private void Submit(RenderTexture source)
    {
        // Both sides are forced even because NV12 stores chroma at half resolution. A 1920x1080
        // source gives a height of 360 and a width of round(360 x 1.778) = 640, and a
        // 101-pixel-tall source gives a height of 100.
        int height = Math.Min(ProcessHeight, source.height) & ~1;
        int width = Mathf.RoundToInt(height * ((float)source.width / source.height)) & ~1;
        if (width < 16 || height < 16)
        {
            return;
        }
        EnsureBuffers(width, height);
        // Bilinear downsample on the GPU before the readback, so only a
        // preview-sized image is read back.
        var previous = RenderTexture.active;
        try
        {
            Graphics.Blit(source, _scaled, Vector2.one, Vector2.zero);
        }
        finally
        {
            // Blit leaves the scaled texture active, so the previous one is restored to leave
            // other rendering undisturbed.
            RenderTexture.active = previous;
        }
        _request = AsyncGPUReadback.Request(_scaled, 0, null);
        _state = Reading;
        if (!_markedFirstFrame)
        {
            _markedFirstFrame = true;
            Breadcrumbs.Mark($"look preview {_name}: first frame {_width}x{_height}");
        }
    }

    private void Collect()
    {
        if (!_request.done)
        {
            return;
        }
        if (_request.hasError)
        {
            _state = Idle;
            return;
        }
        IntPtr data = _request.GetDataRaw(0);
        int available = _request.layerDataSize;
        // Four bytes per pixel. A null pointer or a short buffer drops this frame and returns to
        // Idle, so the next interval can try again.
        int required = _width * _height * 4;
        if (data == IntPtr.Zero || available < required)
        {
            _state = Idle;
            return;
        }
        // Copying into the managed buffer lets the worker process the pixels without touching the
        // readback request.
        Marshal.Copy(data, _rgba, 0, required);
        _state = Processing;
        ThreadPool.QueueUserWorkItem(Process);
    }

    private void Process(object unused)
    {
        try
        {
            // Dispose may have run since this job was queued, and the volatile flag lets the
            // worker skip the job.
            if (_disposed)
            {
                return;
            }
            // Both conversions flip vertically, so the rows end up in their original order after
            // the look is applied in NV12.
            ColorConverter.ConvertRgbaToYuv420(_rgba, _yuv, _width, _height,
                YuvLayout.Nv12, flipVertical: true);
            BakedLookProcessor.Apply(_yuv, _width, _height, _width, _height,
                YuvLayout.Nv12, _look, _intensity, _timestampMicros, 1);
            ColorConverter.ConvertYuv420ToRgba(_yuv, _output, _width, _height,
                YuvLayout.Nv12, flipVertical: true);
            // The volatile write makes the finished output buffer visible before the main thread
            // sees Ready.
            Volatile.Write(ref _state, Ready);
        }
        catch (Exception ex)
        {
            ModLog.Debug(() => $"Look preview frame failed: {ModLog.Describe(ex)}");
            Volatile.Write(ref _state, Idle);
        }
    }

    private void EnsureBuffers(int width, int height)
    {
        // Buffers are rebuilt only when the preview size changes or a texture is gone, and a
        // rebuild hides the old frame because it no longer matches the new size.
        if (_width == width && _height == height && _scaled != null && _scaled.IsCreated() && _texture != null)
        {
            return;
        }
        ReleaseTextures();
        _width = width;
        _height = height;
        _hasFrame = false;
        _scaled = new RenderTexture(width, height, 0, RenderTextureFormat.ARGB32)
        {
            name = _name + "_Scaled",
            antiAliasing = 1,
            useMipMap = false,
            autoGenerateMips = false,
        };
        _scaled.filterMode = FilterMode.Bilinear;
        _scaled.wrapMode = TextureWrapMode.Clamp;
        _scaled.hideFlags = HideFlags.HideAndDontSave;
        _scaled.Create();
        _texture = new Texture2D(width, height, TextureFormat.RGBA32, mipChain: false)
        {
            name = _name + "_Look",
        };
        _texture.filterMode = FilterMode.Bilinear;
        _texture.wrapMode = TextureWrapMode.Clamp;
        _texture.hideFlags = HideFlags.HideAndDontSave;
        int rgba = ColorConverter.RequiredRgbaBytes(width, height);
        _rgba = new byte[rgba];
        _output = new byte[rgba];
        _yuv = new byte[ColorConverter.RequiredYuvBytes(width, height)];
    }

    private void ReleaseTextures()
    {
        try
        {
            if (_scaled != null)
            {
                _scaled.Release();
                UnityEngine.Object.Destroy(_scaled);
            }
            if (_texture != null)
            {
                UnityEngine.Object.Destroy(_texture);
            }
        }
        catch (Exception ex)
        {
            ModLog.Debug(() => $"Look preview cleanup failed: {ModLog.Describe(ex)}");
        }
        _scaled = null;
        _texture = null;
    }

    public void Dispose()
    {
        if (_disposed)
        {
            return;
        }
        _disposed = true;
        ReleaseTextures();
    }
}
