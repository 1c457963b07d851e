using System;
using System.Collections.Generic;
using System.Threading;

namespace BonelabCinematicCamera.Recording
{
    /// <summary>
    /// Producer/consumer queue of pending frames. When the queue is full, the
    /// producer drops the new frame instead of blocking.
    /// </summary>
    public sealed class BoundedFrameQueue : IDisposable
    {
        /// <summary>
        /// Holds at most _maxDepth frames; the constructor rejects a depth of zero or less.
        /// </summary>
        private readonly Queue<PendingFrame> _items;
        private readonly int _maxDepth;
        private readonly object _gate = new object();
        private bool _closed;
        private bool _disposed;

        public BoundedFrameQueue(int maxDepth)
        {
            if (maxDepth <= 0) throw new ArgumentOutOfRangeException(nameof(maxDepth));
            _maxDepth = maxDepth;
            _items = new Queue<PendingFrame>(maxDepth);
        }

        public int MaxDepth => _maxDepth;

        public int Count
        {
            get { lock (_gate) return _items.Count; }
        }

        /// <summary>
        /// Counts only frames refused because the queue was full, not those refused after closing
        /// or disposal.
        /// </summary>
        public long DroppedCount { get; private set; }

        /// <summary>
        /// True only once adding is complete and every queued frame has been taken.
        /// </summary>
        public bool IsDrained
        {
            get { lock (_gate) return _closed && _items.Count == 0; }
        }

        /// <summary>
        /// Fill level of the queue, from 0 (empty) to 1 (full).
        /// </summary>
        public float Pressure
        {
            get
            {
                lock (_gate) return _maxDepth == 0 ? 0f : (float)_items.Count / _maxDepth;
            }
        }

        /// <summary>
        /// Tries to enqueue a frame. Returns false if the queue is full or
        /// already closed (the frame is then dropped; caller should return
        /// the pixel buffer).
        /// </summary>
        public bool TryEnqueue(PendingFrame frame)
        {
            // A refused frame is not kept here, so its pixel buffer stays with the caller.
            lock (_gate)
            {
                if (_disposed || _closed) return false;
                if (_items.Count >= _maxDepth)
                {
                    DroppedCount++;
                    return false;
                }
                _items.Enqueue(frame);
                // Pulse wakes one waiting consumer, which matches the one frame just added.
                Monitor.Pulse(_gate);
                return true;
            }
        }

        /// <summary>
        /// Waits up to the timeout for a frame. Returns false when the queue
        /// is empty and either closed or the wait times out.
        /// </summary>
        public bool TryDequeue(out PendingFrame frame, int timeoutMilliseconds)
        {
            lock (_gate)
            {
                while (true)
                {
                    // Frames still queued after CompleteAdding are handed out before false is
                    // returned, so the consumer can finish the backlog.
                    if (_items.Count > 0)
                    {
                        frame = _items.Dequeue();
                        return true;
                    }
                    if (_closed || _disposed)
                    {
                        frame = default;
                        return false;
                    }
                    // Each pass waits the full timeout again, so a wake that finds the queue empty
                    // restarts the wait.
                    if (!Monitor.Wait(_gate, timeoutMilliseconds))
                    {
                        frame = default;
                        return false;
                    }
                }
            }
        }

        /// <summary>
        /// Tells the consumer that no more frames will arrive. Idempotent.
        /// </summary>
        public void CompleteAdding()
        {
            lock (_gate)
            {
                _closed = true;
                Monitor.PulseAll(_gate);
            }
        }

        /// <summary>
        /// Returns remaining items' pixel buffers to the pool.
        /// </summary>
        public void DrainAbandoned(FrameBufferPool pool)
        {
            lock (_gate)
            {
                // With a null pool the frames are still removed, but their buffers go nowhere.
                while (_items.Count > 0)
                {
                    PendingFrame item = _items.Dequeue();
                    pool?.Return(item.Pixels);
                }
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                _disposed = true;
                _closed = true;
                // Queued frames are discarded here without passing their buffers to any pool.
                _items.Clear();
                Monitor.PulseAll(_gate);
            }
        }
    }
}
