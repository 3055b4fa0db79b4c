/*
 * Computes the median of latency samples and their jitter, which is the mean absolute difference
 * between consecutive samples; both return 0 when there are too few samples.
 */
namespace NetworkSpeedMonitor.Services.Backends;

/// <summary>
/// Gecikme örneklerinin ortancası ve ardışık farkların ortalaması (jitter).
/// </summary>
public static class LatencyStats
{
    public static double Median(IReadOnlyList<double> values)
    {
        if (values.Count == 0) return 0;
        var sorted = values.OrderBy(v => v).ToArray();
        // For an even count the two middle values are averaged, so 10, 20, 30, 40 gives (20 + 30)
        // / 2 = 25.
        return sorted.Length % 2 == 1
            ? sorted[sorted.Length / 2]
            : (sorted[sorted.Length / 2 - 1] + sorted[sorted.Length / 2]) / 2.0;
    }

    public static double Jitter(IReadOnlyList<double> values)
    {
        if (values.Count < 2) return 0;
        double sum = 0;
        for (int i = 1; i < values.Count; i++)
            sum += Math.Abs(values[i] - values[i - 1]);
        return sum / (values.Count - 1);
    }
}
