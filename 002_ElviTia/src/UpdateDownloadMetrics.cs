/*
 * Turns download byte counts and timings into a clamped percentage, an estimated number of seconds
 * left and a short duration label.
 */
using System;

namespace ElviTia;

public static class UpdateDownloadMetrics
{
    public static double? Percent(long received, long? total) => total is > 0 ? Math.Clamp(received * 100.0 / total.Value, 0, 100) : null;
    public static double? Remaining(long received, long? total, double elapsed, double idle)
    {
        // The estimate needs a known total, at least 2 s elapsed and under 8 s idle; the negated
        // comparisons also reject NaN. Example: 50 MB of 100 MB after 10 s leaves 10 s.
        if (total is not > 0 || received <= 0 || !(elapsed >= 2) || !(idle < 8)) return null;
        double bytesPerSecond = received / elapsed;
        return Math.Max(0, total.Value - received) / bytesPerSecond;
    }
    public static string Duration(double seconds)
    {
        if (seconds >= 3600) return $"{(int)(seconds / 3600)}h {(int)(seconds % 3600 / 60)}m";
        if (seconds >= 60) return $"{(int)(seconds / 60)}m {(int)(seconds % 60)}s";
        return $"{Math.Ceiling(seconds)}s";
    }
}
