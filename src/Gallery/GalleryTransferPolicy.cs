using System;

namespace BonelabCinematicCamera.Gallery
{
    /// <summary>
    /// Live rules for streaming gallery media between players.
    ///
    /// <para>
    /// Deliberately free of Unity and MelonLoader: the decisions that carry a user-visible
    /// outcome — buffer sizing, whether a late listener receives the picture, when a viewer
    /// re-syncs — are plain functions, so they can be built and exercised without launching
    /// the game.
    /// </para>
    /// </summary>
    public static class GalleryTransferPolicy
    {
        /// <summary>
        /// How long after the last request the owner keeps streaming preview frames.
        /// </summary>
        public const float PreviewLifetimeSeconds = 6f;

        /// <summary>How often the owner rechecks whether to answer with a preview.</summary>
        public const float PreviewRequestIntervalSeconds = 2f;

        /// <summary>Lower clamp on the transfer buffer.</summary>
        public const int MinimumSocketBufferBytes = 64 * 1024;

        /// <summary>Upper clamp on the transfer buffer.</summary>
        public const int MaximumSocketBufferBytes = 1024 * 1024;

        /// <summary>Representative same-network round trip used when nothing better is known.</summary>
        public const int AssumedRoundTripMilliseconds = 40;

        /// <summary>
        /// Representative usable LAN throughput used when nothing better is known. A
        /// consumer-router wireless link can run at hundreds of megabits per second, so
        /// sizing below that would leave the path under-buffered where it matters.
        /// </summary>
        public const long AssumedLinkBitsPerSecond = 200000000L;

        /// <summary>
        /// Viewer tolerance before a synchronised seek is applied.
        ///
        /// Below this the viewer just keeps playing, which is far less visible than a small jump.
        /// </summary>
        public const double ResyncToleranceSeconds = 1.2;

        /// <summary>
        /// Socket buffer size for the projection stream, in bytes.
        ///
        /// The buffer must hold about one full round trip of the link at the projected
        /// bitrate, or the sender's send() loop waits on acknowledgements rather than the
        /// link. The result is clamped to the minimum and maximum buffer sizes.
        /// </summary>
        public static int SocketBufferBytes(int roundTripMilliseconds, long linkBitsPerSecond)
        {
            // Non-positive inputs fall back to the 64 KiB minimum.
            if (roundTripMilliseconds <= 0 || linkBitsPerSecond <= 0)
            {
                return MinimumSocketBufferBytes;
            }

            // This is the bandwidth-delay product. With the defaults, 200,000,000 / 8 = 25,000,000
            // bytes per second, and times 0.040 s that is 1,000,000 bytes, under the 1,048,576 cap
            // and returned as is.
            double bytesInFlight = (linkBitsPerSecond / 8.0) * roundTripMilliseconds / 1000.0;
            if (double.IsNaN(bytesInFlight) || bytesInFlight <= MinimumSocketBufferBytes)
            {
                return MinimumSocketBufferBytes;
            }

            if (bytesInFlight >= MaximumSocketBufferBytes)
            {
                return MaximumSocketBufferBytes;
            }

            // The value is between 65,536 and 1,048,576 here, so the cast cannot overflow.
            return (int)Math.Round(bytesInFlight);
        }

        /// <summary>Socket buffer size using the quality assumptions.</summary>
        public static int SocketBufferBytes()
        {
            return SocketBufferBytes(AssumedRoundTripMilliseconds, AssumedLinkBitsPerSecond);
        }

        /// <summary>
        /// Whether the owner should stream the current decoded frame to other players.
        ///
        /// Only while connected with other players, showing a playing video, and asked for
        /// within <see cref="PreviewLifetimeSeconds"/>.
        /// </summary>
        public static bool ShouldStreamPreview(
            bool connected,
            bool otherPlayers,
            bool showingVideo,
            bool playing,
            float secondsSinceLastRequest,
            int frameRate)
        {
            if (!connected || !otherPlayers || !showingVideo || !playing)
            {
                return false;
            }

            // A zero or negative rate has no frame interval, so nothing is streamed.
            if (frameRate <= 0)
            {
                return false;
            }

            if (float.IsNaN(secondsSinceLastRequest))
            {
                return false;
            }

            // The bound is inclusive: exactly 6 s after the last request still streams, and 6.1 s
            // does not. A negative elapsed time counts as recent.
            return secondsSinceLastRequest <= PreviewLifetimeSeconds;
        }

        /// <summary>The interval between streamed frames, in seconds.</summary>
        public static float StreamIntervalSeconds(int frameRate)
        {
            // Example: 30 fps gives about 0.0333 s. A non-positive rate gives infinity instead of
            // a division by zero.
            return frameRate <= 0 ? float.PositiveInfinity : 1f / frameRate;
        }

        /// <summary>
        /// Whether a consumer should give up on fetching the file directly and ask the
        /// owner for decoded frames instead.
        ///
        /// <paramref name="directFailed"/> is the caller's tally that every direct probe
        /// has been tried and refused.
        /// </summary>
        public static bool ShouldRequestPreview(
            bool ownerPlaying,
            bool directFailed,
            bool directShowingPicture)
        {
            // The checks run in priority order: an owner that is not playing, then a working
            // direct picture, both outrank a failed direct tally.
            if (!ownerPlaying)
            {
                // A still screenshot needs no live decode.
                return false;
            }

            if (directShowingPicture)
            {
                // The direct fetch produced real media; the preview is not needed.
                return false;
            }

            return directFailed;
        }

        /// <summary>
        /// Whether to start fetching the selected clip ahead of time: there are sources,
        /// nothing is transferring yet, and the selected clip is not the cached one.
        /// </summary>
        public static bool ShouldPrefetch(
            bool hasSources,
            string selectedClipKey,
            string cachedClipKey,
            bool alreadyTransferring)
        {
            if (!hasSources || alreadyTransferring)
            {
                return false;
            }

            // A null or empty selection never prefetches, even when nothing is cached.
            if (string.IsNullOrEmpty(selectedClipKey))
            {
                return false;
            }

            // The comparison is ordinal, so keys that differ only in case count as different
            // clips. A null cached key with a selected clip prefetches.
            return !string.Equals(selectedClipKey, cachedClipKey, StringComparison.Ordinal);
        }

        /// <summary>
        /// Whether a viewer is far enough behind the owner to warrant a synchronised seek.
        /// </summary>
        public static bool ShouldResync(double ownerSeconds, double viewerSeconds)
        {
            if (double.IsNaN(ownerSeconds) || double.IsNaN(viewerSeconds))
            {
                return false;
            }

            // A negative owner time carries no position to align to.
            if (ownerSeconds < 0d)
            {
                return false;
            }

            // The check is symmetric, so a viewer ahead of the owner is resynced too. Owner 10.0 s
            // and viewer 8.9 s differ by 1.1, so the viewer keeps playing; at 8.7 s they differ by
            // 1.3 and the viewer seeks.
            return Math.Abs(ownerSeconds - viewerSeconds) > ResyncToleranceSeconds;
        }
    }
}
