namespace NetworkSpeedMonitor.Services;

/// <summary>
/// Per-second throughput derived from the selected interface's cumulative byte counters.
/// The delta is taken over the interval actually observed (wall time between counter
/// snapshots), not assumed to be exactly one second.
/// </summary>
public sealed class ThroughputCalculator
{
    /// <summary>
    /// Longest gap for which a delta is reported. Deltas over a longer gap — e.g. the first
    /// observation after sleep/wake — average over an idle stretch and produce a misleading
    /// low speed. Longer-than-this gaps resync instead.
    /// </summary>
    public static readonly TimeSpan MaxGap = TimeSpan.FromSeconds(10);

    private string? _adapter;
    private long _rx,
        _tx;
    private DateTimeOffset _time;
    private bool _has;

    public void Reset() => _has = false;

    /// <summary>
    /// Returns the average speed in bytes per second since the previous snapshot taken on the
    /// same adapter — or null when no fresh delta is available (first snapshot, adapter
    /// switch, gap too long, or a counter that went backwards).
    /// </summary>
    public (double RxBps, double TxBps)? Next(string adapterKey, long rxBytes, long txBytes, DateTimeOffset now)
    {
        // The previous snapshot is copied out and replaced before any check, so even a rejected
        // call becomes the baseline for the next one.
        var hadPrev = _has;
        var prevAdapter = _adapter;
        var prevRx = _rx;
        var prevTx = _tx;
        var prevTime = _time;

        _has = true;
        _adapter = adapterKey;
        _rx = rxBytes;
        _tx = txBytes;
        _time = now;

        if (!hadPrev || !string.Equals(prevAdapter, adapterKey, StringComparison.Ordinal))
            return null; // first snapshot, or the monitored adapter changed

        var seconds = (now - prevTime).TotalSeconds;
        // A zero or negative interval (clock stepped back, repeated timestamp) is rejected here,
        // which also keeps the division below from dividing by zero.
        if (seconds <= 0 || seconds > MaxGap.TotalSeconds)
            return null;

        // A cumulative counter only resets when the interface is re-created; resync rather
        // than reporting the wrap, which would read as an absurd spike.
        if (rxBytes < prevRx || txBytes < prevTx)
            return null;

        // Example: 1,250,000 more received bytes over 0.5 s gives 2,500,000 B/s.
        return (Math.Max(0, (rxBytes - prevRx) / seconds), Math.Max(0, (txBytes - prevTx) / seconds));
    }
}
