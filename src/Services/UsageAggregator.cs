using NetworkSpeedMonitor.Models;

namespace NetworkSpeedMonitor.Services;

/// <summary>
/// Per-second throughput'u gunluk (yerel tarih + arayuz) bayt kovalarina topluyor.
/// Saatten bagimsiz; zamani orneklerin kendisinden aliyor.
/// </summary>
public sealed class UsageAggregator
{
    private readonly object _lock = new();
    private readonly Dictionary<(DateOnly d, string net), (long inB, long outB)> _map = new();
    private DateTime? _lastUtc;

    public void AddSample(ThroughputSample s, TimeZoneInfo? tz = null)
    {
        // The first sample after start has no previous time and counts as one second.
        var dt = 1.0;
        lock (_lock)
        {
            if (_lastUtc is { } prev)
            {
                // Durma/panic cagrilari arasindaki buyuk boslugu asla sayma; normal turda 1'e yakin.
                var d = (s.Utc - prev).TotalSeconds;
                // A gap of 3 s multiplies the rate by 3. A gap of zero, a negative gap or one over
                // 5 s counts as one second.
                dt = d is > 0 and <= 5 ? d : 1.0;
            }

            _lastUtc = s.Utc;
            // The kind is forced to Utc because ConvertTimeFromUtc rejects a Local-kind value. The
            // local date decides which day's bucket is used.
            var local = TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(s.Utc, DateTimeKind.Utc), tz ?? TimeZoneInfo.Local);
            // Negative rates count as zero bytes.
            AddCore(DateOnly.FromDateTime(local), UsageKeys.NormalizeNetwork(s.NetworkName),
                (long)Math.Round(Math.Max(0, s.DownBytesPerSec) * dt),
                (long)Math.Round(Math.Max(0, s.UpBytesPerSec) * dt));
        }
    }

    public void Add(DateOnly date, string network, long bytesIn, long bytesOut)
    {
        lock (_lock)
            AddCore(date, UsageKeys.NormalizeNetwork(network), bytesIn, bytesOut);
    }

    private void AddCore(DateOnly date, string net, long i, long o)
    {
        var key = (date, net);
        // A missing key yields (0, 0), so the first add starts from zero.
        _map.TryGetValue(key, out var cur);
        _map[key] = (cur.inB + i, cur.outB + o);
    }

    /// <summary>
    /// Biriktirilenleri alip temizliyor.
    /// </summary>
    public List<UsageDelta> Drain()
    {
        lock (_lock)
        {
            var list = _map.Select(kv => new UsageDelta(kv.Key.d, kv.Key.net, kv.Value.inB, kv.Value.outB)).ToList();
            // The snapshot and the clear share one lock, so no sample falls between them and gets
            // lost.
            _map.Clear();
            return list;
        }
    }

    /// <summary>
    /// Drenlenmis ama yazilmamis kovalari sadece oldugu gibi geri yukler.
    /// </summary>
    public void Restore(IEnumerable<UsageDelta> deltas)
    {
        lock (_lock)
            foreach (var d in deltas)
                AddCore(d.Date, d.Network, d.BytesIn, d.BytesOut);
    }
}
