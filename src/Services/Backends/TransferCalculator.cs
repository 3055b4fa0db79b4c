namespace NetworkSpeedMonitor.Services.Backends;

/// <summary>
/// Ölçüm başından beri geçen süre (<see cref="T"/>, saniye) ve o ana dek
/// taşınan bayt sayısı (<see cref="Bytes"/>).
/// </summary>
public readonly record struct TransferSample(double T, long Bytes);

/// <summary>
/// Zaman/bayt örneklerinden Mbps hesaplamaları.
/// </summary>
public static class TransferCalculator
{
    /// <summary>
    /// Isınma sonrası dilim için en küçük ölçüm penceresi (saniye).
    /// </summary>
    private const double MinMeasureSeconds = 0.25;

    /// <summary>
    /// Decimal megabits: 12,500,000 bytes in 1 s gives 100 Mbps.
    /// </summary>
    private static double ToMbps(long bytes, double seconds)
    {
        if (seconds <= 0) return 0;
        // Sonuç 0 ile 100 000 Mbps arasında sınırlanır.
        return Math.Clamp(bytes * 8.0 / seconds / 1_000_000.0, 0, 100_000);
    }

    /// <summary>
    /// <paramref name="warmupSeconds"/> sonrasındaki ilk örnekten son örneğe
    /// baytların süreye bölünmesi. Böyle bir örnek yoksa veya aradaki süre
    /// <see cref="MinMeasureSeconds"/>'dan kısaysa ölçüm başından hesaplanır.
    /// </summary>
    public static double FinalMbps(IReadOnlyList<TransferSample> samples, double warmupSeconds)
    {
        // Fewer than two samples give no interval, so the result is 0.
        if (samples.Count < 2) return 0;
        var last = samples[^1];
        // Holds the first sample at or after the warmup, because the loop stops there.
        TransferSample? firstAfterWarmup = null;
        foreach (var s in samples)
        {
            if (s.T >= warmupSeconds)
            {
                firstAfterWarmup = s;
                break;
            }
        }
        // Example: warmup 2, a sample at 2.0 s with 10 MB and one at 10.0 s with 110 MB give 100
        // MB over 8 s, which is 100 Mbps.
        if (firstAfterWarmup is { } start && last.T - start.T >= MinMeasureSeconds)
            return ToMbps(last.Bytes - start.Bytes, last.T - start.T);
        var first = samples[0];
        return ToMbps(last.Bytes - first.Bytes, last.T - first.T);
    }

    /// <summary>
    /// Son <paramref name="windowSeconds"/> penceresi: son örnekten geriye doğru
    /// pencere kadar önceki örneğe baytların süreye bölünmesi.
    /// </summary>
    public static double WindowMbps(IReadOnlyList<TransferSample> samples, double windowSeconds)
    {
        if (samples.Count < 2) return 0;
        var last = samples[^1];
        var start = samples[0];
        // Walks backward; if no sample is windowSeconds older than the last, start ends at
        // samples[0].
        for (int i = samples.Count - 2; i >= 0; i--)
        {
            start = samples[i];
            if (last.T - samples[i].T >= windowSeconds) break;
        }
        return ToMbps(last.Bytes - start.Bytes, last.T - start.T);
    }

    /// <summary>
    /// Isınma ve en kısa süre geçtikten sonra, son <paramref name="windows"/>
    /// adet birer saniyelik penceredeki Mbps değerlerinin göreli farkı
    /// <paramref name="tolerance"/>'dan küçükse ölçüm kararlı sayılır.
    /// </summary>
    public static bool IsStable(IReadOnlyList<TransferSample> samples, double warmupSeconds,
        double minSeconds, int windows = 3, double tolerance = 0.08)
    {
        if (samples.Count < 2) return false;
        var elapsed = samples[^1].T;
        // Requires at least `windows` seconds of data so the oldest one-second window starts at or
        // after T = 0.
        if (elapsed < warmupSeconds + minSeconds || elapsed < windows) return false;

        double min = double.MaxValue, max = 0;
        for (int i = 0; i < windows; i++)
        {
            var end = elapsed - i;
            var start = end - 1;
            var startBytes = AtTime(samples, start);
            var endBytes = AtTime(samples, end);
            // Each window is exactly one second long, so the byte difference is divided by 1.
            var mbps = ToMbps(endBytes - startBytes, 1);
            min = Math.Min(min, mbps);
            max = Math.Max(max, mbps);
        }
        // Example: windows of 90, 95 and 100 Mbps give (100 - 90) / 100 = 0.10, which is not
        // stable at 0.08. The max > 0 test avoids dividing by zero.
        return max > 0 && (max - min) / max < tolerance;
    }

    /// <summary>
    /// Doğrusal interpolasyonla <paramref name="t"/> anındaki kümülatif bayt.
    /// </summary>
    private static long AtTime(IReadOnlyList<TransferSample> s, double t)
    {
        // Assumes samples are in ascending T; times before the first or after the last sample
        // clamp to the end values.
        if (t <= s[0].T) return s[0].Bytes;
        for (int i = 1; i < s.Count; i++)
        {
            if (s[i].T >= t)
            {
                var a = s[i - 1];
                var b = s[i];
                var span = b.T - a.T;
                // Duplicate timestamps give a zero span, so the later sample's bytes are returned.
                if (span <= 0) return b.Bytes;
                var frac = (t - a.T) / span;
                return a.Bytes + (long)((b.Bytes - a.Bytes) * frac);
            }
        }
        return s[^1].Bytes;
    }
}
