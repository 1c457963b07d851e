using System;
using System.Collections.Generic;

namespace BonelabCinematicCamera.Recording
{
    /// <summary>
    /// A fixed set of reusable frame buffers, kept off the garbage collector.
    ///
    /// The pool never grows: when it is exhausted the caller gets null and skips the frame instead of
    /// allocating, so per-frame allocation on the capture thread never triggers collections.
    /// </summary>
    public sealed class FrameBufferPool : IDisposable
    {
        private readonly Stack<byte[]> _free;
        private readonly int _bufferSize;
        private readonly int _capacity;
        private readonly object _gate = new object();
        /// <summary>
        /// Kept apart from the free count so returns can be checked without scanning the stack.
        /// </summary>
        private int _outstanding;
        private bool _disposed;

        public FrameBufferPool(int bufferSize, int capacity)
            : this(bufferSize, capacity, null)
        {
        }

        // Handed-over buffers are used only when they are exactly this pool's size; anything else is
        // replaced by a fresh allocation, so every rented buffer fits the frames it is meant for.
        private FrameBufferPool(int bufferSize, int capacity, byte[][] buffers)
        {
            if (bufferSize <= 0) throw new ArgumentOutOfRangeException(nameof(bufferSize));
            if (capacity <= 0) throw new ArgumentOutOfRangeException(nameof(capacity));

            _bufferSize = bufferSize;
            _capacity = capacity;
            _free = new Stack<byte[]>(capacity);

            for (int i = 0; i < capacity; i++)
            {
                // Buffers beyond capacity, missing ones and ones of the wrong length are ignored
                // or replaced by new allocations.
                byte[] b = buffers != null && i < buffers.Length && buffers[i] != null
                    && buffers[i].Length == bufferSize
                    ? buffers[i]
                    : new byte[bufferSize];
                // Every buffer exists from construction onward, which is why TotalBytes never
                // changes.
                _free.Push(b);
            }
        }

        /// <summary>
        /// A pool built from the process-wide reserve, so a pool being torn down can hand its buffers to
        /// the next one instead of leaving them to the collector. See <see cref="FrameBufferReserve"/>.
        /// </summary>
        public static FrameBufferPool FromReserve(int bufferSize, int capacity)
        {
            // Take always returns exactly capacity buffers of this size, so none of them are
            // replaced in the constructor.
            return new FrameBufferPool(bufferSize, capacity, FrameBufferReserve.Take(bufferSize, capacity));
        }

        /// <summary>
        /// Returns every buffer this pool still holds to the process-wide reserve and retires the pool.
        /// Buffers still rented out are left out rather than handed over, so nothing the rest of the
        /// program may still hold a reference to is ever reused; they go to the collector as before.
        /// </summary>
        public void ReturnToReserve()
        {
            byte[][] spare;
            lock (_gate)
            {
                // After this, TryRent returns null and Return ignores buffers, so buffers returned
                // late are left to the collector.
                _disposed = true;
                spare = _free.ToArray();
                _free.Clear();
                _outstanding = 0;
            }

            FrameBufferReserve.Give(spare);
        }

        public int BufferSize => _bufferSize;
        public int Capacity => _capacity;

        /// <summary>Buffers currently sitting free. Outstanding = Capacity - Available.</summary>
        public int AvailableCount
        {
            get { lock (_gate) return _free.Count; }
        }

        /// <summary>Buffers rented and not yet returned.</summary>
        public int OutstandingCount
        {
            get { lock (_gate) return _outstanding; }
        }

        /// <summary>Total bytes this pool pins for its lifetime, regardless of how many are in use.</summary>
        public long TotalBytes => (long)_bufferSize * _capacity;

        /// <summary>
        /// Returns a free buffer, or null when the pool is exhausted.
        /// Null is the signal to drop a frame rather than allocate or block: see the handler's policy.
        /// </summary>
        public byte[] TryRent()
        {
            lock (_gate)
            {
                // A retired pool answers like an exhausted one, so callers drop the frame instead
                // of failing.
                if (_disposed) return null;
                if (_free.Count == 0) return null;

                _outstanding++;
                return _free.Pop();
            }
        }

        /// <summary>
        /// Returns a buffer to the pool. Ignores buffers this pool did not issue (wrong size), which keeps
        /// a stray allocation from silently entering the ring, and ignores double returns past capacity.
        /// </summary>
        public void Return(byte[] buffer)
        {
            // The size check needs no lock because _bufferSize is readonly.
            if (buffer == null || buffer.Length != _bufferSize) return;

            lock (_gate)
            {
                if (_disposed) return;

                // A return when every slot is already free is dropped.
                if (_free.Count >= _capacity) return;

                _free.Push(buffer);
                // The count never goes below zero, even for a return that was never rented.
                if (_outstanding > 0) _outstanding--;
            }
        }

        public void Dispose()
        {
            lock (_gate)
            {
                // Unlike ReturnToReserve, this leaves the free buffers to the collector.
                _disposed = true;
                _free.Clear();
                _outstanding = 0;
            }
        }
    }
}
