/*
 * Turns speed-test results and outage events into a monthly ISP report for one network, or for all
 * networks when no name is given. Build gets the month's UTC bounds for the given zone from
 * MonthBoundsUtc and keeps the tests and outages that fall in that range. It reduces the
 * successful tests to download and upload stats, ping and jitter figures and per-day averages. It
 * clips outages to the month and returns everything in an immutable IspReport. Stats and Build
 * share Percentile, and no state is kept between calls.
 */
using NetworkSpeedMonitor.Models;

namespace NetworkSpeedMonitor.Services;

/// <summary>
/// Start and end are already clipped to the month bounds, and Ongoing is true only for an outage
/// that is still open and whose provisional end falls inside the month.
/// </summary>
public sealed record OutageRow(DateTime StartUtc, DateTime EndUtc, bool Ongoing, OutageKind Kind);

/// <summary>Immutable, pagination-free input for the ISP PDF. Does all
/// filtering/bucketing/percentiles up front so the exporter only formats.</summary>
public sealed class IspReport
{
    // --- Header / contract ---
    public int Year { get; init; }
    public int Month { get; init; }
    public string? NetworkName { get; init; }           // null = all networks
    public double ContractedDown { get; init; }
    public double ContractedUp { get; init; }
    public TimeZoneInfo Zone { get; init; } = TimeZoneInfo.Local;
    public DateTime MonthStartUtc { get; init; }
    /// <summary>
    /// This bound is exclusive: it is local midnight on the first of the next month, converted to
    /// UTC.
    /// </summary>
    public DateTime MonthEndUtc { get; init; }

    // --- Section 1: Executive ---
    public string? Isp { get; init; }
    /// <summary>
    /// SuccessCount and ManualCount count only successful tests, so ManualCount is a subset of
    /// SuccessCount, while FailedCount is taken from every test that passed the month and network
    /// filters.
    /// </summary>
    public int SuccessCount { get; init; }
    public int ManualCount { get; init; }
    public int FailedCount { get; init; }
    public SpeedStats? Download { get; init; }          // null when no successful results
    public SpeedStats? Upload { get; init; }
    /// <summary>
    /// This is 0 when there are no successful tests, and so is PingP90 because Percentile returns 0
    /// on empty input.
    /// </summary>
    public double PingMean { get; init; }
    public double PingP90 { get; init; }
    public double? JitterMean { get; init; }            // null when no jitter samples
    public double? JitterP90 { get; init; }
    public IReadOnlyList<DailyPoint> Daily { get; init; } = Array.Empty<DailyPoint>();

    // --- Section 2: Outages ---
    public OutageSummary Outages { get; init; } = new(0, 0, 0, 0, 0, 0, 0, 0, 0);
    /// <summary>Clipped to the month, ordered by StartUtc.</summary>
    public IReadOnlyList<OutageRow> OutageRows { get; init; } = Array.Empty<OutageRow>();

    // --- Section 3: Evidence (newest first) ---
    public IReadOnlyList<SpeedTestResult> Tests { get; init; } = Array.Empty<SpeedTestResult>();
}

/// <summary>Pure, static builder. Honors an explicit zone for month bounds
/// and day bucketing.</summary>
public static class IspReportBuilder
{
    public static IspReport Build(
        IReadOnlyList<SpeedTestResult> tests,
        IReadOnlyList<OutageEvent> outages,
        int year,
        int month,
        TimeZoneInfo zone,
        double contractedDown,
        double contractedUp,
        string? networkName,
        DateTime? nowUtc = null)
    {
        var (startUtc, endUtc) = MonthBoundsUtc(year, month, zone);
        // This time is used only as the provisional end of outages that have no end, so passing a
        // fixed value makes the result repeatable.
        var now = nowUtc ?? DateTime.UtcNow;

        // Filter to month + network.
        bool InMonth(DateTime u) => u >= startUtc && u < endUtc;
        // A null filter matches every record, even records with a null name, while a non-null
        // filter never matches a record whose name is null.
        bool NetMatch(string? n) => networkName == null ||
                                   string.Equals(n, networkName, StringComparison.OrdinalIgnoreCase);

        // Timestamps are normalized through Utc before the half-open month check, so a test
        // stamped exactly at MonthEndUtc belongs to the next month.
        var all = tests.Where(t => InMonth(Utc(t.Timestamp)) && NetMatch(t.NetworkName)).ToList();
        // The newest-first order also decides Isp, which is the first non-blank ISP found from the
        // newest test backwards.
        var good = all.Where(t => t.IsSuccess).OrderByDescending(t => t.Timestamp).ToList(); // newest first

        // Section 1 sets from successful only.
        var dl = good.Select(t => t.DownloadMbps).ToList();
        var ul = good.Select(t => t.UploadMbps).ToList();
        var ping = good.Select(t => t.PingMs).ToList();
        // Only tests that carry jitter count here, so this list can be shorter than the ping list
        // or empty.
        var jit = good.Where(t => t.JitterMs.HasValue).Select(t => t.JitterMs!.Value).ToList();

        // Days are bucketed by local date in the report zone. In a UTC+2 zone, a test at 23:30 UTC
        // on the 14th lands on the 15th.
        var daily = good
            .GroupBy(t => DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(Utc(t.Timestamp), zone)))
            .OrderBy(g => g.Key)
            .Select(g => new DailyPoint(g.Key, g.Average(t => t.DownloadMbps), g.Count()))
            .ToList();

        // Outages clipped to the month.
        var rows = new List<OutageRow>();
        // Outages are not filtered by month here, because the clipping below both trims them and
        // drops those outside the range.
        foreach (var o in outages.Where(o => NetMatch(o.NetworkName)))
        {
            var sU = Utc(o.StartUtc);
            var ongoing = !o.EndUtc.HasValue;
            var eU = Utc(o.EndUtc ?? now);
            var s = sU < startUtc ? startUtc : sU;
            var e = eU > endUtc ? endUtc : eU;
            // An outage that ended before the month starts clips to e < s and is skipped, and so
            // is one that starts after the month ends or has zero length.
            if (e <= s)
                continue;
            // An outage still open in a past month's report ends at MonthEndUtc and is not marked
            // ongoing.
            rows.Add(new OutageRow(s, e, ongoing && eU <= endUtc, o.Kind));
        }
        rows.Sort((a, b) => a.StartUtc.CompareTo(b.StartUtc));

        return new IspReport
        {
            Year = year,
            Month = month,
            NetworkName = networkName,
            Zone = zone,
            ContractedDown = contractedDown,
            ContractedUp = contractedUp,
            MonthStartUtc = startUtc,
            MonthEndUtc = endUtc,

            Isp = good.Select(t => t.Isp).FirstOrDefault(i => !string.IsNullOrWhiteSpace(i)),
            SuccessCount = good.Count,
            ManualCount = good.Count(t => t.IsManual),
            FailedCount = all.Count(t => !t.IsSuccess),
            Download = good.Count == 0 ? null : Stats(dl, contractedDown),
            Upload = good.Count == 0 ? null : Stats(ul, contractedUp),
            PingMean = ping.Count == 0 ? 0 : ping.Average(),
            PingP90 = Percentile(ping, 90),
            JitterMean = jit.Count == 0 ? null : jit.Average(),
            JitterP90 = jit.Count == 0 ? null : Percentile(jit, 90),
            Daily = daily,

            Outages = new OutageSummary(
                rows.Count,
                rows.Sum(r => (r.EndUtc - r.StartUtc).TotalMinutes),
                rows.Count == 0 ? 0 : rows.Max(r => (r.EndUtc - r.StartUtc).TotalMinutes),
                rows.Where(r => r.Kind == OutageKind.Gateway).Sum(r => (r.EndUtc - r.StartUtc).TotalMinutes),
                rows.Where(r => r.Kind == OutageKind.Internet).Sum(r => (r.EndUtc - r.StartUtc).TotalMinutes),
                rows.Where(r => r.Kind == OutageKind.Dns).Sum(r => (r.EndUtc - r.StartUtc).TotalMinutes),
                rows.Count(r => r.Kind == OutageKind.Gateway),
                rows.Count(r => r.Kind == OutageKind.Internet),
                rows.Count(r => r.Kind == OutageKind.Dns)),
            OutageRows = rows,

            Tests = good
        };
    }

    public static (DateTime startUtc, DateTime endUtc) MonthBoundsUtc(int year, int month, TimeZoneInfo zone)
    {
        var localStart = new DateTime(year, month, 1, 0, 0, 0, DateTimeKind.Unspecified);
        // AddMonths rolls December into January of the next year.
        var localEnd = localStart.AddMonths(1);
        return (ToUtcSafe(localStart, zone), ToUtcSafe(localEnd, zone));
    }

    /// <summary>
    /// Ambiguous fall-back times are not adjusted and go to ConvertTimeToUtc as they are.
    /// </summary>
    private static DateTime ToUtcSafe(DateTime local, TimeZoneInfo zone)
    {
        // Spring-forward invalid time in the configured zone: nudge to the
        // next valid instant rather than throwing.
        if (zone.IsInvalidTime(local))
            local = local.AddHours(1);
        return TimeZoneInfo.ConvertTimeToUtc(local, zone);
    }

    /// <summary>
    /// Unspecified values are relabeled as UTC without shifting, and Local values are converted
    /// using the machine's zone, not the report zone.
    /// </summary>
    private static DateTime Utc(DateTime d) => d.Kind switch
    {
        DateTimeKind.Utc => d,
        DateTimeKind.Local => d.ToUniversalTime(),
        _ => DateTime.SpecifyKind(d, DateTimeKind.Utc)
    };

    /// <summary>
    /// Average, Min and Max throw on an empty list, so Build calls this only when there are
    /// successful tests. With a contract of 100 and values 40, 80 and 120, the result is an average
    /// of 80%, 33.3% at or above the contract, 66.7% at or above 70, 33.3% below 70 and 33.3% below
    /// 50. A contract of zero or less makes every ratio 0.
    /// </summary>
    private static SpeedStats Stats(List<double> v, double contract) => new(
        v.Count,
        v.Average(),
        v.Min(),
        v.Max(),
        Percentile(v, 10),
        Percentile(v, 50),
        Percentile(v, 90),
        contract > 0 ? (v.Average() / contract * 100.0) : 0,
        v.Count == 0 || contract <= 0 ? 0 : 100.0 * v.Count(x => x >= contract) / v.Count,
        v.Count == 0 || contract <= 0 ? 0 : 100.0 * v.Count(x => x >= contract * 0.70) / v.Count,
        v.Count == 0 || contract <= 0 ? 0 : 100.0 * v.Count(x => x < contract * 0.70) / v.Count,
        v.Count == 0 || contract <= 0 ? 0 : 100.0 * v.Count(x => x < contract * 0.50) / v.Count);

    /// <summary>Linear-interpolation percentile (p in 0..100).</summary>
    public static double Percentile(IReadOnlyCollection<double> values, double p)
    {
        if (values.Count == 0)
            return 0;

        var sorted = values.OrderBy(x => x).ToArray();
        if (sorted.Length == 1)
            return sorted[0];

        // With values 10, 20, 30 and 40 and p = 90, rank = 0.9 × 3 = 2.7, so lo is 2 and hi is 3,
        // and the result is 30 + 10 × 0.7 = 37. The value of p is clamped, so 150 behaves like
        // 100.
        var rank = Math.Clamp(p, 0, 100) / 100.0 * (sorted.Length - 1);
        var lo = (int)Math.Floor(rank);
        var hi = (int)Math.Ceiling(rank);
        return sorted[lo] + ((sorted[hi] - sorted[lo]) * (rank - lo));
    }
}
