/*
 * Keeps a bounded, thread-safe history of compressed video and audio samples and cuts
 * keyframe-aligned clips from it. Producers call SetTrackFormat and TryAddSample; each add copies
 * the bytes, forces strictly rising timestamps per track, then trims to the time window and then
 * to the byte ceiling. Head trims cut both tracks at a video keyframe timestamp, and audio older
 * than the video head is refused on add. IsReady and TryCreateSnapshot read the same lists to
 * report readiness and to build a merged, zero-based sample list for muxing. Public members take
 * _gate, and the private helpers assume it is already held.
 */
using System;
using System.Collections.Generic;

namespace BonelabCinematicCamera.Recording.Replay;

/// <summary>
/// Shared encoded-sample ring whose lifetime is independent of any Unity object. A video keyframe is the
/// eviction floor, so all audio evicted with the trimmed GOP also vanishes. The sum of
/// encoded sample lengths is exact and never exceeds the configured ceiling after eviction.
/// </summary>
public sealed class EncodedReplayBuffer
{
    /// <summary>
    /// Guards both lists, the byte total, the counters, the formats and the tail markers, so a
    /// reader never sees a half-trimmed buffer.
    /// </summary>
    private readonly object _gate = new object();
    /// <summary>
    /// Video samples in append order with strictly increasing timestamps. Once the list is
    /// non-empty its head is a sync frame: an empty list only accepts a keyframe, and head trims
    /// stop at keyframes.
    /// </summary>
    private readonly LinkedList<EncodedReplaySample> _video = new LinkedList<EncodedReplaySample>();
    private readonly LinkedList<EncodedReplaySample> _audio = new LinkedList<EncodedReplaySample>();

    private ReplayTrackFormat _videoFormat;
    private ReplayTrackFormat _audioFormat;
    /// <summary>
    /// Exact sum of Size over both lists. It rises on append, falls in EvictFirst and RemoveNode,
    /// and is zeroed by ClearSamplesCore.
    /// </summary>
    private long _bytes;
    private long _samplesEvicted;
    private long _bytesEvicted;
    private long _samplesDroppedBeforeSync;
    private long _samplesDroppedForCapacity;
    private long _timestampCorrections;
    /// <summary>
    /// Timestamp of each track's tail, or -1 when that track is empty, used to bump non-increasing
    /// timestamps.
    /// </summary>
    private long _lastVideoTimestamp = -1;
    private long _lastAudioTimestamp = -1;

    public EncodedReplayBuffer(ReplayBufferOptions options)
    {
        Options = options ?? throw new ArgumentNullException(nameof(options));
    }

    public ReplayBufferOptions Options { get; }

    public long EncodedBytes
    {
        get { lock (_gate) return _bytes; }
    }

    public int VideoSampleCount
    {
        get { lock (_gate) return _video.Count; }
    }

    public int AudioSampleCount
    {
        get { lock (_gate) return _audio.Count; }
    }

    public long SamplesEvicted
    {
        get { lock (_gate) return _samplesEvicted; }
    }

    public long BytesEvicted
    {
        get { lock (_gate) return _bytesEvicted; }
    }

    public long SamplesDroppedBeforeSync
    {
        get { lock (_gate) return _samplesDroppedBeforeSync; }
    }

    public long SamplesDroppedForCapacity
    {
        get { lock (_gate) return _samplesDroppedForCapacity; }
    }

    public long TimestampCorrections
    {
        get { lock (_gate) return _timestampCorrections; }
    }

    public ReplayTrackFormat VideoFormat
    {
        get { lock (_gate) return _videoFormat; }
    }

    public ReplayTrackFormat AudioFormat
    {
        get { lock (_gate) return _audioFormat; }
    }

    public TimeSpan PlayableDuration
    {
        get
        {
            lock (_gate)
            {
                if (_video.First == null || _video.Last == null) return TimeSpan.Zero;
                long first = _video.First.Value.TimestampMicros;
                long last = _video.Last.Value.TimestampMicros;
                // Microseconds times 10 gives TimeSpan ticks, so a 2,500,000 µs span becomes
                // 25,000,000 ticks, or 2.5 s. A single frame gives zero.
                return TimeSpan.FromTicks(Math.Max(0, last - first) * 10L);
            }
        }
    }

    public bool SetTrackFormat(ReplayTrackFormat format)
    {
        if (format == null) throw new ArgumentNullException(nameof(format));
        lock (_gate)
        {
            ReplayTrackFormat existing = format.Track == ReplayTrackKind.Video
                ? _videoFormat : _audioFormat;
            // Re-sending an equal format, compared by value including codec bytes, changes nothing
            // and keeps the samples. A track's first format finds existing null and clears
            // nothing.
            if (format.Equals(existing)) return false;
            // A changed codec context invalidates every compressed sample of that track.
            if (existing != null && format.Track == ReplayTrackKind.Audio)
            {
                while (_audio.First != null) EvictFirst(_audio);
                // Resetting the tail marker lets the next audio sample keep its own timestamp
                // instead of being bumped past the discarded ones.
                _lastAudioTimestamp = -1;
            }
            else if (existing != null) ClearSamplesCore(countAsEviction: true);
            if (format.Track == ReplayTrackKind.Video) _videoFormat = format;
            else _audioFormat = format;
            return true;
        }
    }

    public bool TryAddSample(ReplayTrackKind track, byte[] source, int offset, int count,
        long presentationTimeMicros, ReplaySampleFlags flags)
    {
        if (track != ReplayTrackKind.Video && track != ReplayTrackKind.Audio) return false;
        // Writing the check as offset > Length - count avoids the overflow that offset + count
        // could hit.
        if (source == null || offset < 0 || count <= 0 || offset > source.Length - count) return false;
        if (presentationTimeMicros < 0) return false;
        // Codec-config and end-of-stream buffers are never stored as samples; codec config lives
        // only in the track format.
        if ((flags & (ReplaySampleFlags.CodecConfiguration | ReplaySampleFlags.EndOfStream)) != 0) return false;
        if (track == ReplayTrackKind.Audio && !Options.IncludeAudio) return false;

        lock (_gate)
        {
            if (count > Options.MaximumBytes)
            {
                // One sample larger than the whole ceiling can never be retained.
                _samplesDroppedForCapacity++;
                return false;
            }

            bool isSync = track == ReplayTrackKind.Video && (flags & ReplaySampleFlags.SyncFrame) != 0;
            // This also drops every audio sample while no video is held, because isSync is false
            // for audio.
            if (_video.Count == 0 && !isSync)
            {
                // A GOP without its opening IDR is useless and may never be evicted.
                _samplesDroppedBeforeSync++;
                return false;
            }
            // Clips start at a video keyframe, so audio earlier than the current video head could
            // never be included.
            if (track == ReplayTrackKind.Audio && _video.First != null &&
                presentationTimeMicros < _video.First.Value.TimestampMicros)
            {
                _samplesDroppedBeforeSync++;
                return false;
            }

            long last = track == ReplayTrackKind.Video ? _lastVideoTimestamp : _lastAudioTimestamp;
            // With a tail at 1,000, a sample stamped 1,000 or 900 is stored at 1,001 and counted
            // as a correction. An empty track has -1, so any non-negative time passes unchanged.
            if (presentationTimeMicros <= last)
            {
                presentationTimeMicros = last + 1;
                _timestampCorrections++;
            }

            // The stored sample owns its own copy, so the caller may reuse its array after the
            // call.
            byte[] copy = new byte[count];
            Buffer.BlockCopy(source, offset, copy, 0, count);
            var sample = new EncodedReplaySample(track, copy, presentationTimeMicros, flags);
            LinkedListNode<EncodedReplaySample> node =
                track == ReplayTrackKind.Video ? _video.AddLast(sample) : _audio.AddLast(sample);
            _bytes += count;

            // The result is false when either trim removed the new sample, for example an audio
            // sample older than the keyframe the window advanced to.
            TrimToTimeWindow();
            bool retained = TrimToByteCeiling(node);
            // The tail is recomputed rather than taken from the new sample, because the trims may
            // have removed it and the marker must fall back to the surviving tail.
            RecalculateLastTimestamps();
            return retained;
        }
    }

    public bool IsReady(TimeSpan minimumDuration)
    {
        if (minimumDuration < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(minimumDuration));
        lock (_gate)
        {
            // Readiness needs a video format, a keyframe head and enough span; audio plays no
            // part.
            if (_videoFormat == null || _video.First == null || !_video.First.Value.IsSyncFrame ||
                _video.Last == null)
                return false;
            long retained = _video.Last.Value.TimestampMicros - _video.First.Value.TimestampMicros;
            // With a zero minimum a lone keyframe is enough, since ToMicros returns 0 for zero.
            return retained >= ToMicros(minimumDuration);
        }
    }

    public bool TryCreateSnapshot(TimeSpan requestedDuration, out ReplaySnapshot snapshot, out string error)
    {
        snapshot = null;
        error = null;
        if (requestedDuration <= TimeSpan.Zero)
        {
            error = "Replay duration must be positive.";
            return false;
        }

        lock (_gate)
        {
            if (_videoFormat == null)
            {
                error = "The video encoder format is not ready yet.";
                return false;
            }
            if (_video.First == null || !_video.First.Value.IsSyncFrame)
            {
                error = "Waiting for the first video keyframe.";
                return false;
            }

            long end = _video.Last.Value.TimestampMicros;
            long requestedMicros = ToMicros(requestedDuration);
            // Example: end 30,000,000 µs and a 10 s request give startTarget 20,000,000. With
            // keyframes at 18,000,000 and 22,000,000 the clip starts at 22,000,000 and lasts 8 s.
            // If no keyframe reaches startTarget, start stays at the head and the clip covers the
            // whole buffer.
            long startTarget = end > requestedMicros ? end - requestedMicros : 0;

            LinkedListNode<EncodedReplaySample> start = _video.First;
            // Copy from a keyframe so the MP4 has an independently decodable first sample.
            for (LinkedListNode<EncodedReplaySample> candidate = _video.First; candidate != null; candidate = candidate.Next)
            {
                EncodedReplaySample value = candidate.Value;
                if (value.IsSyncFrame && value.TimestampMicros >= startTarget)
                {
                    start = candidate;
                    break;
                }
            }

            long startMicros = start.Value.TimestampMicros;
            var selected = new List<EncodedReplaySample>();
            for (LinkedListNode<EncodedReplaySample> candidate = start; candidate != null; candidate = candidate.Next)
            {
                EncodedReplaySample value = candidate.Value;
                if (value.TimestampMicros > end) break;
                selected.Add(value);
            }

            var selectedAudio = new List<EncodedReplaySample>();
            if (_audioFormat != null)
            {
                for (LinkedListNode<EncodedReplaySample> candidate = _audio.First; candidate != null;
                     candidate = candidate.Next)
                {
                    EncodedReplaySample value = candidate.Value;
                    // Only audio between the chosen keyframe and the last video frame is kept, so
                    // audio after the final frame is left out.
                    if (value.TimestampMicros < startMicros || value.TimestampMicros > end) continue;
                    selectedAudio.Add(value);
                }
            }

            // Copy the already-bounded clip in timestamp order before the real-time producer can mutate it.
            var output = new ReplayMuxSample[selected.Count + selectedAudio.Count];
            int videoIndex = 0, audioIndex = 0, outputIndex = 0;
            long size = 0;
            while (videoIndex < selected.Count || audioIndex < selectedAudio.Count)
            {
                EncodedReplaySample next;
                // Two-way merge of the two ordered lists; on equal timestamps the video sample
                // goes first.
                if (audioIndex >= selectedAudio.Count ||
                    (videoIndex < selected.Count && selected[videoIndex].TimestampMicros <= selectedAudio[audioIndex].TimestampMicros))
                    next = selected[videoIndex++];
                else
                    next = selectedAudio[audioIndex++];

                // Times are rebased so the starting keyframe sits at zero. Each entry wraps the
                // same sample object, so later removal from the lists leaves the snapshot intact.
                long presentation = Math.Max(0, next.TimestampMicros - startMicros);
                output[outputIndex++] = new ReplayMuxSample(next, presentation);
                size += next.Size;
            }

            // The audio format is attached only when at least one audio sample was selected.
            snapshot = new ReplaySnapshot(_videoFormat, selectedAudio.Count > 0 ? _audioFormat : null,
                output, startMicros, end, size);
            return true;
        }
    }

    public void ClearSamples()
    {
        lock (_gate)
        {
            ClearSamplesCore(countAsEviction: false);
        }
    }

    public void Reset()
    {
        lock (_gate)
        {
            ClearSamplesCore(countAsEviction: false);
            _videoFormat = null;
            _audioFormat = null;
        }
    }

    private void TrimToTimeWindow()
    {
        // Returns with nothing to do while the list is empty or the span from head to tail still
        // fits the window.
        if (_video.First == null || _video.Last == null) return;
        long newest = _video.Last.Value.TimestampMicros;
        long windowMicros = ToMicros(Options.Window);
        if (newest - _video.First.Value.TimestampMicros <= windowMicros) return;

        // Example: a 10 s window and a newest time of 25,000,000 µs give keepFromMicros
        // 15,000,000. Keyframes at 0, 8,000,000 and 16,000,000 move the head to 16,000,000. With
        // no keyframe at or after keepFromMicros, nothing is trimmed and the span may exceed the
        // window.
        long keepFromMicros = newest - windowMicros;
        LinkedListNode<EncodedReplaySample> keyframe = null;
        for (LinkedListNode<EncodedReplaySample> candidate = _video.First; candidate != null; candidate = candidate.Next)
        {
            if (!candidate.Value.IsSyncFrame) continue;
            // The first keyframe inside the window becomes the new head.
            if (candidate.Value.TimestampMicros >= keepFromMicros)
            {
                keyframe = candidate;
                break;
            }
        }

        if (keyframe != null && !object.ReferenceEquals(keyframe, _video.First))
            TrimBefore(keyframe.Value.TimestampMicros);
    }

    private bool TrimToByteCeiling(LinkedListNode<EncodedReplaySample> appended)
    {
        // If no later keyframe can become the new head, drop the newly appended sample
        // rather than retaining media without a decode restart.
        while (_bytes > Options.MaximumBytes)
        {
            // Each pass removes one whole GOP plus the audio before the next keyframe. The loop
            // ends once the total fits, or when no later keyframe remains.
            LinkedListNode<EncodedReplaySample> keyframe = FindNextKeyframe();
            if (keyframe != null)
            {
                TrimBefore(keyframe.Value.TimestampMicros);
                continue;
            }

            // The new sample may already be gone, trimmed as audio older than the new head; in
            // that case nothing more is removed.
            if (appended.List == null) break;
            // RemoveNode subtracts the size but, unlike EvictFirst, records a capacity drop rather
            // than an eviction.
            RemoveNode(appended);
            _samplesDroppedForCapacity++;
            break;
        }
        return appended.List != null;
    }

    private LinkedListNode<EncodedReplaySample> FindNextKeyframe()
    {
        // The first node is always a keyframe, so search after it.
        if (_video.First == null) return null;
        for (LinkedListNode<EncodedReplaySample> candidate = _video.First.Next; candidate != null; candidate = candidate.Next)
        {
            if (candidate.Value.IsSyncFrame) return candidate;
        }
        return null;
    }

    /// <summary>
    /// Removes from both heads everything strictly earlier than the keyframe time, so the keyframe
    /// itself and audio at that same time stay.
    /// </summary>
    private void TrimBefore(long timestampMicros)
    {
        while (_video.First != null && _video.First.Value.TimestampMicros < timestampMicros)
            EvictFirst(_video);
        while (_audio.First != null && _audio.First.Value.TimestampMicros < timestampMicros)
            EvictFirst(_audio);
    }

    /// <summary>
    /// Every single-sample head removal goes through here, keeping _bytes and the eviction counters
    /// in step.
    /// </summary>
    private void EvictFirst(LinkedList<EncodedReplaySample> list)
    {
        LinkedListNode<EncodedReplaySample> first = list.First;
        if (first == null) return;
        long size = first.Value.Size;
        list.RemoveFirst();
        _bytes -= size;
        _samplesEvicted++;
        _bytesEvicted += size;
    }

    private void RemoveNode(LinkedListNode<EncodedReplaySample> node)
    {
        if (node == null || node.List == null) return;
        _bytes -= node.Value.Size;
        node.List.Remove(node);
    }

    private void ClearSamplesCore(bool countAsEviction)
    {
        // The whole content is added to the eviction statistics only when asked to; ClearSamples
        // and Reset pass false.
        if (countAsEviction)
        {
            _samplesEvicted += _video.Count + _audio.Count;
            _bytesEvicted += _bytes;
        }
        _video.Clear();
        _audio.Clear();
        _bytes = 0;
        _lastVideoTimestamp = -1;
        _lastAudioTimestamp = -1;
    }

    private void RecalculateLastTimestamps()
    {
        _lastVideoTimestamp = _video.Last?.Value.TimestampMicros ?? -1;
        _lastAudioTimestamp = _audio.Last?.Value.TimestampMicros ?? -1;
    }

    private static long ToMicros(TimeSpan duration)
    {
        // Zero or negative durations map to 0. A tick is 100 ns, so dividing by 10 gives
        // microseconds.
        if (duration <= TimeSpan.Zero) return 0;
        long micros = duration.Ticks / 10L;
        return micros < 0 ? long.MaxValue : micros;
    }
}
