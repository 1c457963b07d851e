using System;

namespace BonelabCinematicCamera.Recording.Replay;

/// <summary>
/// Immutable sizing/validation inputs captured when instant replay is enabled. A valid instance always
/// contains a positive duration, a positive byte ceiling, and a ready duration no longer than a window.
/// </summary>
public sealed class ReplayBufferOptions
{
    // H.264 instantaneous frames and AAC packets should normally remain near their target bitrate; this
    // small allowance covers a valid codec burst before CBR accounting catches up.
    private const double CodecBurstAllowance = 1.20;

    /// <summary>
    /// Here RequestedWindow equals Window, so WindowWasClamped is always false.
    /// </summary>
    public ReplayBufferOptions(TimeSpan window, long maximumBytes,
        TimeSpan minimumReadyDuration, bool includeAudio = true)
        : this(window, window, maximumBytes, minimumReadyDuration, includeAudio)
    {
        // Public constructor leaves the requested window as the effective window. To let the byte ceiling
        // set a shorter window, use FromBitrates which records both the requested and effective windows.
    }

    private ReplayBufferOptions(TimeSpan requestedWindow, TimeSpan effectiveWindow,
        long maximumBytes, TimeSpan minimumReadyDuration, bool includeAudio)
    {
        if (requestedWindow <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(requestedWindow));
        if (effectiveWindow <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(effectiveWindow));
        if (maximumBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        // The ready duration must not exceed the effective window, or the retained span could
        // never reach it.
        if (minimumReadyDuration < TimeSpan.Zero || minimumReadyDuration > effectiveWindow)
            throw new ArgumentOutOfRangeException(nameof(minimumReadyDuration));

        RequestedWindow = requestedWindow;
        Window = effectiveWindow;
        MaximumBytes = maximumBytes;
        MinimumReadyDuration = minimumReadyDuration;
        IncludeAudio = includeAudio;
    }

    public TimeSpan RequestedWindow { get; }
    public TimeSpan Window { get; }
    public long MaximumBytes { get; }
    public TimeSpan MinimumReadyDuration { get; }
    public bool IncludeAudio { get; }

    public bool WindowWasClamped
    {
        get { return Window < RequestedWindow; }
    }

    /// <summary>
    /// Upper bound of resident sample memory: the live buffer plus one copied clip, saturated at
    /// <see cref="long.MaxValue"/>.
    /// </summary>
    public long WorstCaseResidentBytes
    {
        get
        {
            // Comparing against half of long.MaxValue keeps the doubling from overflowing.
            return MaximumBytes <= long.MaxValue / 2 ? MaximumBytes * 2 : long.MaxValue;
        }
    }

    public static ReplayBufferOptions FromBitrates(TimeSpan requestedWindow,
        int videoBitsPerSecond, int audioBitsPerSecond, long maximumBytes,
        TimeSpan minimumReadyDuration, bool includeAudio = true)
    {
        if (requestedWindow <= TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(requestedWindow));
        if (videoBitsPerSecond <= 0) throw new ArgumentOutOfRangeException(nameof(videoBitsPerSecond));
        if (audioBitsPerSecond < 0) throw new ArgumentOutOfRangeException(nameof(audioBitsPerSecond));
        if (maximumBytes <= 0) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        if (minimumReadyDuration < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(minimumReadyDuration));

        double bitsPerSecond = videoBitsPerSecond + (includeAudio ? audioBitsPerSecond : 0);
        double bytesPerSecond = bitsPerSecond / 8.0 * CodecBurstAllowance;
        // For example, 6,000,000 video plus 128,000 audio bits/s gives 919,200 B/s after the 1.2
        // allowance. A 256 MiB budget then allows about 292 s, so a 300 s request is clamped.
        double byteLimitedSeconds = maximumBytes / bytesPerSecond;
        double effectiveSeconds = Math.Min(requestedWindow.TotalSeconds, byteLimitedSeconds);
        // Budgets under 1 ms of media are rejected rather than producing a near-zero window.
        if (effectiveSeconds < 0.001)
            throw new ArgumentException("The replay memory budget is too small for the encoder bitrate.",
                nameof(maximumBytes));

        var effective = TimeSpan.FromSeconds(effectiveSeconds);
        // Unlike the constructor, this lowers an oversized ready duration to the effective window
        // instead of throwing.
        TimeSpan ready = minimumReadyDuration > effective ? effective : minimumReadyDuration;
        return new ReplayBufferOptions(requestedWindow, effective, maximumBytes, ready, includeAudio);
    }

    public static long EstimateBytes(TimeSpan duration, int videoBitsPerSecond,
        int audioBitsPerSecond, bool includeAudio = true)
    {
        if (duration < TimeSpan.Zero) throw new ArgumentOutOfRangeException(nameof(duration));
        if (videoBitsPerSecond < 0) throw new ArgumentOutOfRangeException(nameof(videoBitsPerSecond));
        if (audioBitsPerSecond < 0) throw new ArgumentOutOfRangeException(nameof(audioBitsPerSecond));

        double bitsPerSecond = videoBitsPerSecond + (includeAudio ? audioBitsPerSecond : 0);
        double bytes = duration.TotalSeconds * bitsPerSecond / 8.0 * CodecBurstAllowance;
        // The result is rounded up and saturates at long.MaxValue. Zero bitrates are accepted
        // here, unlike in FromBitrates.
        return bytes >= long.MaxValue ? long.MaxValue : (long)Math.Ceiling(bytes);
    }
}
