namespace NetworkSpeedMonitor.UI.Taskbar;

/// <summary>
/// Recent download and upload rates (bytes/s, oldest first) for the band's background graph.
/// </summary>
public sealed class SparklineData
{
    public double[] Down { get; }
    public double[] Up { get; }

    public SparklineData(double[] down, double[] up)
    {
        Down = down;
        Up = up;
    }

    /// <summary>
    /// True when both series hold the same values; a new instance with equal values counts as
    /// unchanged, so the surface is not repainted. Null never matches.
    /// </summary>
    public bool SameAs(SparklineData? other) =>
        other is not null && Down.SequenceEqual(other.Down) && Up.SequenceEqual(other.Up);
}
