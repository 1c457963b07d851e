/*
 * Converts free storage and a video profile into a recordable duration and a verdict, with fixed
 * byte thresholds for warning and forced stop.
 */
using System;
using BonelabCinematicCamera.Core;

namespace BonelabCinematicCamera.Recording;

public static class StoragePolicy
{
    public const long SystemHeadroomBytes = 256L * 1024L * 1024L;
    public const long CriticalFreeBytes = 96L * 1024L * 1024L;
    public const long WarningFreeBytes = 512L * 1024L * 1024L;

    public static readonly TimeSpan MinimumUsefulClip = TimeSpan.FromSeconds(30);

    public static long EstimateRequiredBytes(VideoProfile profile, TimeSpan duration,
        bool includesAudio)
    {
        return profile.EstimateBytes(duration, includesAudio);
    }

    public static TimeSpan MaximumRecordableDuration(VideoProfile profile, long freeBytes,
        bool includesAudio)
    {
        // Example: 1,280 MiB free leaves 1,073,741,824 usable bytes. At 8,000,000 bit/s without
        // audio the byte rate is 8,000,000 × 1.015 / 8 = 1,015,000 B/s, which gives about 1,058 s
        // before the cap.
        long usable = freeBytes - SystemHeadroomBytes;
        if (usable <= 0) return TimeSpan.Zero;
        double bitsPerSecond = profile.BitrateBitsPerSecond +
                               (includesAudio ? 192000 : 0);
        double byteRate = bitsPerSecond * 1.015 / 8.0;
        if (byteRate <= 0) return TimeSpan.Zero;
        double seconds = usable / byteRate;
        // Never exceed the absolute clip cap.
        if (seconds > RecordingClock.AbsoluteMaximum.TotalSeconds)
            seconds = RecordingClock.AbsoluteMaximum.TotalSeconds;
        return TimeSpan.FromSeconds(seconds);
    }

    public static StorageVerdict Evaluate(VideoProfile profile, TimeSpan requestedLimit,
        long freeBytes, bool includesAudio, out TimeSpan achievableDuration)
    {
        TimeSpan requested = RecordingClock.ClampLimit(requestedLimit);
        achievableDuration = MaximumRecordableDuration(profile, freeBytes, includesAudio);
        // achievableDuration is set on every path, including Insufficient, so callers can show it.
        if (achievableDuration < MinimumUsefulClip)
            return StorageVerdict.Insufficient;
        if (achievableDuration < requested)
            return StorageVerdict.Tight;
        return StorageVerdict.Ok;
    }

    public static bool MustStopNow(long freeBytes)
    {
        // CriticalFreeBytes is below WarningFreeBytes, so any value that must stop also warns.
        return freeBytes <= CriticalFreeBytes;
    }

    public static bool ShouldWarn(long freeBytes)
    {
        return freeBytes <= WarningFreeBytes;
    }

    public static string FormatBytes(long bytes)
    {
        // Example: 1536 gives "1.5 KB". Numbers use the current culture's decimal separator.
        if (bytes < 0) return "?";
        if (bytes < 1024) return bytes + " B";
        double kb = bytes / 1024.0;
        if (kb < 1024) return kb.ToString("0.0") + " KB";
        double mb = kb / 1024.0;
        if (mb < 1024) return mb.ToString("0.0") + " MB";
        double gb = mb / 1024.0;
        return gb.ToString("0.00") + " GB";
    }
}
