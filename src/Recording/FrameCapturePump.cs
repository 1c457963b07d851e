/*
 * Turns frames rendered into a RenderTexture into pooled byte buffers and hands each one to an
 * output queue as a PendingFrame carrying its timestamp and size. When async readback is
 * supported, Capture queues a GPU request, Poll later drains the finished requests in request
 * order through Collect, and FlushPending waits out the rest at stop time. Without async support,
 * CaptureSynchronous reads the pixels right away on the calling frame. On each failure path the
 * rented buffer goes back to the pool, and dropped frames are counted apart from failed readbacks.
 */
using System;
using System.Collections.Generic;
using BonelabCinematicCamera.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace BonelabCinematicCamera.Recording
{
    /// <summary>
    /// GPU-side frame extraction. For each video frame we request one asynchronous
    /// readback of the recording texture; nothing is encoded in-game.
    ///
    /// A bounded number of readbacks are allowed in flight at once. When the bound is
    /// reached the new frame is dropped rather than queued indefinitely;
    /// dropped frames are counted.
    ///
    /// MUST be driven from the Unity main thread.
    /// </summary>
    public sealed class FrameCapturePump : IDisposable
    {
        /// <summary>
        /// Caps the number of outstanding requests: a fifth Capture while four are still pending
        /// counts as a drop.
        /// </summary>
        private const int MaxInFlight = 4;

        private readonly FrameBufferPool _pool;
        private readonly BoundedFrameQueue _output;
        private readonly bool _useAsync;
        /// <summary>
        /// Holds requests in the order they were issued; Poll relies on this order and stops at the
        /// first one that is not done.
        /// </summary>
        private readonly Queue<InFlight> _inFlight = new Queue<InFlight>(MaxInFlight);
        /// <summary>
        /// Reusable CPU texture for the synchronous path, recreated only when the source size
        /// changes and destroyed in Dispose.
        /// </summary>
        private Texture2D _syncStaging;
        private bool _disposed;

        public FrameCapturePump(FrameBufferPool pool, BoundedFrameQueue output)
        {
            _pool = pool ?? throw new ArgumentNullException(nameof(pool));
            _output = output ?? throw new ArgumentNullException(nameof(output));
            // Decided once at construction, so every later call takes the same path.
            _useAsync = SystemInfo.supportsAsyncGPUReadback;

            if (!_useAsync)
            {
                ModLog.Warn("Asynchronous GPU readback is unavailable; falling back to synchronous capture, " +
                            "which will reduce the game's frame rate while recording.");
            }
        }

        public bool UsesAsyncReadback => _useAsync;
        public long DroppedFrames { get; private set; }
        public long FailedReadbacks { get; private set; }
        public int InFlightCount => _inFlight.Count;

        /// <summary>
        /// Request a readback of the recording RenderTexture. Must be called right after the
        /// game's rendering has finished.
        /// </summary>
        public bool Capture(RenderTexture source, long timestampMicros)
        {
            // A null source, or a call after Dispose, returns false without changing either
            // counter.
            if (_disposed || source == null) return false;

            if (!_useAsync)
            {
                return CaptureSynchronous(source, timestampMicros);
            }

            // Checked before requesting, so this pump never has more than MaxInFlight readbacks
            // pending.
            if (_inFlight.Count >= MaxInFlight)
            {
                DroppedFrames++;
                return false;
            }

            try
            {
                var request = AsyncGPUReadback.Request(source);
                // Width and height are recorded at request time, so the frame keeps the size it
                // was captured at even if the texture changes before the readback completes.
                _inFlight.Enqueue(new InFlight
                {
                    Request = request,
                    TimestampMicros = timestampMicros,
                    Width = source.width,
                    Height = source.height
                });
                return true;
            }
            catch (Exception ex)
            {
                ModLog.Error("Async readback request failed.", ex);
                DroppedFrames++;
                return false;
            }
        }

        /// <summary>
        /// Collect completed readbacks into the output queue. Call once per frame.
        /// Completion may arrive several frames later, so this runs
        /// independently of <see cref="Capture"/>.
        /// </summary>
        public void Poll()
        {
            if (_disposed || !_useAsync) return;

            while (_inFlight.Count > 0)
            {
                var head = _inFlight.Peek();
                // Stopping at an unfinished head makes a completed later request wait behind it,
                // so frames reach the output in capture order.
                if (!head.Request.done) break; // readbacks complete in order

                _inFlight.Dequeue();
                // An errored request is discarded without renting a buffer; only FailedReadbacks
                // rises, not DroppedFrames.
                if (head.Request.hasError)
                {
                    FailedReadbacks++;
                    ModLog.Warn($"GPU async readback reported an error (timestamp {head.TimestampMicros} us, " +
                                $"total failed: {FailedReadbacks}).");
                    continue;
                }

                Collect(head);
            }
        }

        /// <summary>
        /// Wait for and collect every outstanding readback. Only for stop-time,
        /// never during recording.
        /// </summary>
        public void FlushPending()
        {
            if (_disposed || !_useAsync) return;

            while (_inFlight.Count > 0)
            {
                // Dequeued before waiting, so a request that throws is still removed and the loop
                // always shrinks the queue.
                var head = _inFlight.Dequeue();
                try
                {
                    head.Request.WaitForCompletion();
                    if (head.Request.hasError) { FailedReadbacks++; continue; }
                    Collect(head);
                }
                catch (Exception ex)
                {
                    ModLog.Warn("A pending readback could not be flushed: " + ModLog.Describe(ex));
                    FailedReadbacks++;
                }
            }
        }

        /// <summary>
        /// Copies one completed readback into a rented buffer and offers it to the output queue;
        /// both Poll and FlushPending use it.
        /// </summary>
        private void Collect(InFlight completed)
        {
            // Renting only after completion means in-flight requests hold no pool buffers.
            var buffer = _pool.TryRent();
            if (buffer == null)
            {
                DroppedFrames++;
                return; // pipeline cannot keep up; drop rather than block
            }

            try
            {
                var data = completed.Request.GetDataRaw(0);
                var size = completed.Request.layerDataSize;
                // A missing pointer or empty layer counts as a failed readback, and the buffer
                // goes straight back to the pool.
                if (data == IntPtr.Zero || size <= 0)
                {
                    FailedReadbacks++;
                    _pool.Return(buffer);
                    return;
                }

                // The copy stops at the shorter of the two lengths; for example, a layerDataSize
                // of 8,294,400 with a 4,000,000-byte buffer copies 4,000,000 bytes.
                var count = Math.Min(size, buffer.Length);
                System.Runtime.InteropServices.Marshal.Copy(data, buffer, 0, count);

                var frame = new PendingFrame
                {
                    Pixels = buffer,
                    TimestampMicros = completed.TimestampMicros,
                    Width = completed.Width,
                    Height = completed.Height
                };
                // A full output queue counts as a drop and the buffer is returned, so frames that
                // will never be encoded do not drain the pool.
                if (!_output.TryEnqueue(frame))
                {
                    DroppedFrames++;
                    _pool.Return(buffer);
                }
            }
            catch (Exception ex)
            {
                ModLog.Error("Failed to collect a readback.", ex);
                FailedReadbacks++;
                _pool.Return(buffer);
            }
        }

        /// <summary>
        /// Synchronous fallback for drivers without async readback support.
        /// Kept strictly as a degraded mode with a visible warning.
        /// </summary>
        private bool CaptureSynchronous(RenderTexture source, long timestampMicros)
        {
            var buffer = _pool.TryRent();
            if (buffer == null)
            {
                DroppedFrames++;
                return false;
            }

            // Saved so the finally block restores the game's active render target, whichever way
            // the method exits.
            var previous = RenderTexture.active;
            try
            {
                // Reallocates only on a size mismatch; RGBA32 without mipmaps gives raw data of
                // width × height × 4 bytes.
                if (_syncStaging == null || _syncStaging.width != source.width || _syncStaging.height != source.height)
                {
                    if (_syncStaging != null) UnityEngine.Object.Destroy(_syncStaging);
                    _syncStaging = new Texture2D(source.width, source.height, TextureFormat.RGBA32, false)
                    {
                        hideFlags = HideFlags.HideAndDontSave
                    };
                }

                // ReadPixels reads from the active RenderTexture, so the source has to be made
                // active first.
                RenderTexture.active = source;
                _syncStaging.ReadPixels(new Rect(0, 0, source.width, source.height), 0, 0, false);
                _syncStaging.Apply(false, false);

                var raw = _syncStaging.GetRawTextureData();
                // Truncates to the buffer length in the same way Collect does.
                var count = Math.Min(raw.Length, buffer.Length);
                var span = raw.AsSpan().Slice(0, count);
                span.CopyTo(buffer);

                var frame = new PendingFrame
                {
                    Pixels = buffer,
                    TimestampMicros = timestampMicros,
                    Width = source.width,
                    Height = source.height
                };
                if (_output.TryEnqueue(frame)) return true;

                DroppedFrames++;
                _pool.Return(buffer);
                return false;
            }
            catch (Exception ex)
            {
                ModLog.Error("Synchronous capture failed.", ex);
                // Synchronous failures are counted as FailedReadbacks, the same as async errors.
                FailedReadbacks++;
                _pool.Return(buffer);
                return false;
            }
            finally
            {
                RenderTexture.active = previous;
            }
        }

        /// <summary>
        /// Blocks until each outstanding request finishes, then releases the staging texture; a
        /// second call returns immediately.
        /// </summary>
        public void Dispose()
        {
            if (_disposed) return;
            // Set first so that Capture, Poll and FlushPending return early during and after
            // teardown.
            _disposed = true;

            // Pending readbacks are waited out but never collected, so their frames are discarded.
            while (_inFlight.Count > 0)
            {
                var head = _inFlight.Dequeue();
                try { head.Request.WaitForCompletion(); }
                catch (Exception ex) { ModLog.Debug(() => "A readback could not be waited out during teardown: " + ModLog.Describe(ex)); }
            }

            if (_syncStaging != null)
            {
                try { UnityEngine.Object.Destroy(_syncStaging); }
                catch { /* teardown only */ }
                _syncStaging = null;
            }
        }

        /// <summary>
        /// One pending request plus the capture-time metadata that Collect copies into the
        /// PendingFrame.
        /// </summary>
        private struct InFlight
        {
            public AsyncGPUReadbackRequest Request;
            public long TimestampMicros;
            public int Width;
            public int Height;
        }
    }
}
