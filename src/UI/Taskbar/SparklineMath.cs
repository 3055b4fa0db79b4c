namespace NetworkSpeedMonitor.UI.Taskbar;

/// <summary>
/// Geometry and alphas for the band's background sparkline. Series are rates in bytes/s,
/// oldest first; x runs left (oldest) to right (newest), y grows downwards.
/// </summary>
public static class SparklineMath
{
    /// <summary>
    /// The scale never drops below 12,500 bytes/s (100 Kbps), so background trickle on an idle
    /// link stays near the bottom instead of filling the graph.
    /// </summary>
    public const double MinScale = 12_500d;

    /// <summary>The left part of the graph that fades in, as a fraction of its width.</summary>
    public const float FadeFraction = 1f / 3f;

    /// <summary>Shared top of both series, so download and upload are drawn to one scale.</summary>
    public static double ScaleMax(double[] down, double[] up)
    {
        double max = MinScale;
        foreach (var v in down.Concat(up))
            if (IsReading(v) && v > max) max = v;
        return max;
    }

    /// <summary>
    /// One point per value, spread evenly across <paramref name="w"/> pixels. Zero sits on the
    /// bottom row (h − 1) and <paramref name="max"/> on row 1, so a peak's stroke is not clipped.
    /// NaN, infinite and negative values count as zero; values above max are clamped to it.
    /// </summary>
    public static PointF[] Points(double[] values, double max, int w, int h)
    {
        int n = values.Length;
        var pts = new PointF[n];
        if (n == 0) return pts;
        float bottom = h - 1, span = Math.Max(0, h - 2);
        float step = n > 1 ? (w - 1f) / (n - 1) : 0f;
        for (int i = 0; i < n; i++)
        {
            double v = IsReading(values[i]) ? values[i] : 0d;
            double f = max > 0d ? Math.Min(1d, v / max) : 0d;
            pts[i] = new PointF(i * step, bottom - (float)(f * span));
        }
        return pts;
    }

    /// <summary>True when the series holds at least one positive reading; a flat zero line is not drawn.</summary>
    public static bool HasData(double[] values) => values.Any(v => IsReading(v) && v > 0d);

    /// <summary>
    /// Alpha of the download fill (<paramref name="up"/> false) or the upload curve (true).
    /// <paramref name="dark"/> is true for dark text, i.e. a light taskbar, where a lighter wash
    /// already reads clearly.
    /// </summary>
    public static int Alpha(bool dark, bool up) => up ? (dark ? 150 : 170) : (dark ? 46 : 60);

    /// <summary>Alpha of the line along the top of the download fill.</summary>
    public static int TopLineAlpha(bool dark) => dark ? 110 : 130;

    /// <summary>
    /// Opacity of column <paramref name="x"/> of a graph <paramref name="w"/> wide: rising
    /// linearly across the left <see cref="FadeFraction"/>, then 1, so the oldest samples fade in
    /// under the arrows.
    /// </summary>
    public static float FadeFactor(int x, int w)
    {
        float fade = w * FadeFraction;
        if (fade <= 1f) return 1f;
        return Math.Max(0f, Math.Min(1f, (x + 0.5f) / fade));
    }

    private static bool IsReading(double v) => !double.IsNaN(v) && !double.IsInfinity(v) && v >= 0d;
}
