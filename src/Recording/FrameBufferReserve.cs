using System;
using System.Collections.Generic;

namespace BonelabCinematicCamera.Recording
{
    /// <summary>
    /// Frame buffers that outlive the <see cref="FrameBufferPool"/> they were allocated for.
    ///
    /// A pool being torn down hands its free buffers here, and the next pool of the same buffer size
    /// takes them back instead of allocating again, so back-to-back recordings do not pay for the
    /// same allocation and collection twice.
    /// </summary>
    public static class FrameBufferReserve
    {
        /// <summary>
        /// Hard cap on what the reserve keeps, because keeping memory must never be able to starve the
        /// recording being made. Buffers offered once that is reached go to the collector.
        /// </summary>
        public const long MaximumReservedBytes = 160L * 1024 * 1024;

        /// <summary>
        /// Guards Free, _reservedBytes and LearnedYuvBytes alike.
        /// </summary>
        private static readonly object Gate = new object();

        // Keyed by size because a pool rents fixed-size frames and must get exactly what it asked for.
        private static readonly Dictionary<int, Stack<byte[]>> Free = new Dictionary<int, Stack<byte[]>>();
        /// <summary>
        /// Always the sum of lengths held in Free; Take, Give, KeepOnly and Clear keep it in step.
        /// With the 160 MiB cap, that allows 53 tightly packed 1920x1080 frames of 3,110,400 bytes
        /// each.
        /// </summary>
        private static long _reservedBytes;

        /// <summary>
        /// Keyed by Key(width, height). This holds sizes only, never buffers.
        /// </summary>
        private static readonly Dictionary<long, int> LearnedYuvBytes = new Dictionary<long, int>();

        /// <summary>Bytes currently held by the reserve.</summary>
        public static long ReservedBytes
        {
            get { lock (Gate) return _reservedBytes; }
        }

        /// <summary>
        /// Takes up to <paramref name="count"/> buffers of exactly <paramref name="size"/> bytes, reusing
        /// ones left behind by an earlier run and allocating the remainder. Never returns fewer buffers
        /// than asked for - a pool needs all of them, and a shortfall is an allocation of the same size
        /// the pool would have made on its own.
        /// </summary>
        public static byte[][] Take(int size, int count)
        {
            if (size <= 0) throw new ArgumentOutOfRangeException(nameof(size));
            if (count <= 0) throw new ArgumentOutOfRangeException(nameof(count));

            var result = new byte[count][];
            int fromReserve = 0;

            lock (Gate)
            {
                if (Free.TryGetValue(size, out Stack<byte[]> stack))
                {
                    while (fromReserve < count && stack.Count > 0)
                    {
                        result[fromReserve++] = stack.Pop();
                        // The byte count drops per buffer taken, so it stays matched to what the
                        // stacks still hold.
                        _reservedBytes -= size;
                    }
                }
            }

            // The shortfall is allocated outside the lock so other threads are not held up by
            // large allocations.
            for (; fromReserve < count; fromReserve++) result[fromReserve] = new byte[size];

            return result;
        }

        /// <summary>
        /// Adds buffers freed by a pool being torn down. Dropped (to be collected) rather than kept
        /// whenever the cap would be exceeded - see <see cref="MaximumReservedBytes"/>.
        /// </summary>
        public static void Give(IEnumerable<byte[]> buffers)
        {
            if (buffers == null) return;

            lock (Gate)
            {
                foreach (byte[] buffer in buffers)
                {
                    if (buffer == null || buffer.Length == 0) continue;
                    // Checked per buffer with continue, so a smaller buffer after a rejected large
                    // one can still fit.
                    if (_reservedBytes + buffer.Length > MaximumReservedBytes) continue;

                    if (!Free.TryGetValue(buffer.Length, out Stack<byte[]> stack))
                    {
                        stack = new Stack<byte[]>();
                        Free[buffer.Length] = stack;
                    }

                    stack.Push(buffer);
                    _reservedBytes += buffer.Length;
                }
            }
        }

        /// <summary>How many free buffers of this size are available. Diagnostics only.</summary>
        public static int Available(int size)
        {
            lock (Gate)
            {
                return Free.TryGetValue(size, out Stack<byte[]> stack) ? stack.Count : 0;
            }
        }

        /// <summary>
        /// Adds one buffer of <paramref name="size"/> bytes toward <paramref name="wanted"/> free ones.
        /// Returns true when there is nothing left to do - enough are held, the cap would be exceeded or
        /// the request is empty - and false after adding a buffer.
        /// </summary>
        public static bool GrowTowards(int size, int wanted)
        {
            // Bad input reports "nothing left" so a caller looping until true stops at once.
            if (size <= 0 || wanted <= 0) return true;

            lock (Gate)
            {
                int held = Free.TryGetValue(size, out Stack<byte[]> stack) ? stack.Count : 0;
                if (held >= wanted) return true;
                // The lock is released before allocating; Give checks the cap again, so a buffer
                // that no longer fits is dropped there.
                if (_reservedBytes + size > MaximumReservedBytes) return true;
            }

            // One buffer per call, so a caller can spread growth across several calls.
            Give(new[] { new byte[size] });
            return false;
        }

        /// <summary>
        /// The encoder's YUV frame for this geometry if a run has already measured it, otherwise the
        /// size with the width aligned to 128 and the height to 16.
        /// </summary>
        public static int ExpectedYuvBytes(int width, int height)
        {
            lock (Gate)
            {
                if (LearnedYuvBytes.TryGetValue(Key(width, height), out int learned)) return learned;
            }
            // Example: 1920x1080 aligns to 1920x1088, giving 1920 x 1088 x 3/2 = 3,133,440 bytes.
            int alignedWidth = (width + 127) & ~127;
            int alignedHeight = (height + 15) & ~15;
            return alignedWidth * alignedHeight * 3 / 2;
        }

        /// <summary>
        /// Records what the encoder measured as its real input size for this geometry, replacing any
        /// value remembered before.
        /// </summary>
        public static void RememberYuvBytes(int width, int height, int bytes)
        {
            lock (Gate)
            {
                // A later measurement replaces an earlier one for the same geometry.
                LearnedYuvBytes[Key(width, height)] = bytes;
            }
        }

        /// <summary>
        /// Width fills the high 32 bits and height the low 32, and the cast to uint stops a
        /// negative height from sign-extending over the width bits, so distinct pairs never
        /// collide.
        /// </summary>
        private static long Key(int width, int height) => ((long)width << 32) | (uint)height;

        /// <summary>
        /// Drops every reserved buffer except those of the two sizes given, so buffers of a size that
        /// can no longer be reused are not kept being carried.
        /// </summary>
        public static void KeepOnly(int sizeA, int sizeB)
        {
            lock (Gate)
            {
                var stale = new List<int>();
                foreach (KeyValuePair<int, Stack<byte[]>> entry in Free)
                    if (entry.Key != sizeA && entry.Key != sizeB) stale.Add(entry.Key);

                foreach (int size in stale)
                {
                    // Removed stacks take their bytes off the total so the cap check stays
                    // accurate.
                    _reservedBytes -= (long)size * Free[size].Count;
                    Free.Remove(size);
                }
            }
        }

        /// <summary>Releases every reserved buffer.</summary>
        public static void Clear()
        {
            lock (Gate)
            {
                // Learned YUV sizes are kept; only buffers are released.
                Free.Clear();
                _reservedBytes = 0;
            }
        }
    }
}
