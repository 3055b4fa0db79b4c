using NetworkSpeedMonitor.Models;
using NetworkSpeedMonitor.Services;

namespace NetworkSpeedMonitor.Tests;

/// <summary>The rules the always-running services rest on: outages, quota, usage buckets, the weekly summary.</summary>
public class ServiceRulesTests
{
    [Fact]
    public void Outage_OpensAfterTwoFailures_ClosesAfterTwoSuccesses()
    {
        var d = new OutageDetector();
        DateTime T(int minute) => new DateTime(2026, 5, 1, 12, 0, 0, DateTimeKind.Utc).AddMinutes(minute);
        ProbeResult ok = new(true, true, true, 10), noInternet = new(true, false, true, null), noGateway = new(false, false, false, null);

        Assert.Null(d.Feed(T(0), noInternet, true));
        Assert.Null(d.Feed(T(1), ok, true));              // one failure, then a success: the count starts over
        Assert.Null(d.Feed(T(2), noInternet, true));
        Assert.Null(d.Feed(T(3), noGateway, false));      // no active adapter: counts start over, nothing emitted
        Assert.Null(d.Feed(T(4), noInternet, true));
        Assert.Equal(new OutageStarted(OutageKind.Gateway, T(4)), d.Feed(T(5), noGateway, true));   // worst kind, first failure
        Assert.Null(d.Feed(T(6), ok, true));
        Assert.Null(d.Feed(T(7), noInternet, true));      // a failure restarts the successes; the kind stays Gateway
        Assert.Null(d.Feed(T(8), ok, true));
        var ended = Assert.IsType<OutageEnded>(d.Feed(T(9), ok, true));
        Assert.Equal((T(4), T(8), OutageKind.Gateway), (ended.Event.StartUtc, ended.Event.EndUtc!.Value, ended.Event.Kind));
        Assert.False(d.InOutage);

        d.Feed(T(20), noInternet, true);
        d.Feed(T(21), noInternet, true);
        Assert.Equal(T(20), d.Abort(T(19))!.Event.EndUtc);   // an end before the start closes at the start
        Assert.Null(d.Abort(T(22)));
    }

    [Fact]
    public void Quota_AlertsAtTheThresholdAndAtFull_OnceAMonth_AcrossARestart()
    {
        const long GB = 1_000_000_000;
        var q = new QuotaTracker();
        var jan = new DateOnly(2026, 1, 20);
        Assert.Null(q.Evaluate(jan, GB * 8 / 10, 1, 90));
        Assert.Equal(90, q.Evaluate(jan, GB * 9 / 10, 1, 90));
        Assert.Null(q.Evaluate(jan, GB * 95 / 100, 1, 90));

        var restarted = new QuotaTracker();
        restarted.Import(q.Export());
        Assert.Null(restarted.Evaluate(jan.AddDays(5), GB * 95 / 100, 1, 90));
        Assert.Equal(100, restarted.Evaluate(jan.AddDays(5), GB, 1, 90));
        Assert.Null(restarted.Evaluate(jan.AddDays(6), 2 * GB, 1, 90));
        Assert.Equal(100, restarted.Evaluate(new DateOnly(2026, 2, 1), 3 * GB, 1, 90));   // a new month: both again, the higher told
        Assert.Equal("2026-02:90,100", restarted.Export());
        Assert.Equal(50, new QuotaTracker().Evaluate(jan, GB / 2, 1, 30));   // the alert percent is held to 50..100
    }

    [Fact]
    public void Usage_IsBucketedByLocalDayAndNetwork_ScaledByTheGap()
    {
        var plus3 = TimeZoneInfo.CreateCustomTimeZone("UTC+3", TimeSpan.FromHours(3), "UTC+3", "UTC+3");
        var t = new DateTime(2026, 3, 31, 20, 59, 58, DateTimeKind.Utc);   // 23:59:58 on the last of March, local
        var agg = new UsageAggregator();
        agg.AddSample(new ThroughputSample(t, 1000, 10, "eth0", "Home"), plus3);                // the first counts one second
        agg.AddSample(new ThroughputSample(t.AddSeconds(3), 1000, -5, "eth0", "Home"), plus3);  // April now; 3 s; negative is 0
        agg.AddSample(new ThroughputSample(t.AddSeconds(60), 1000, 10, "eth0", " "), plus3);    // a gap over 5 s counts one second
        agg.Add(new DateOnly(2026, 4, 1), new string('n', 200), 7, 0);
        DateOnly mar31 = new(2026, 3, 31), apr1 = new(2026, 4, 1);

        var drained = agg.Drain();
        Assert.Equal(new[] { new UsageDelta(mar31, "Home", 1000, 10), new UsageDelta(apr1, "Home", 3000, 0),
                             new UsageDelta(apr1, "", 1000, 10), new UsageDelta(apr1, new string('n', 128), 7, 0) },
            drained.OrderBy(u => u.Date).ThenByDescending(u => u.Network == "Home").ThenBy(u => u.Network.Length));
        Assert.Empty(agg.Drain());
        agg.Add(apr1, "Home", 1, 1);
        agg.Restore(drained);   // a failed write goes back and merges
        Assert.Contains(new UsageDelta(apr1, "Home", 3001, 1), agg.Drain());
    }

    [Fact]
    public void WeeklySummary_WeekKeyDueTimeAndPreviousWeek()
    {
        Assert.Equal("2025-W01", WeeklySummaryBuilder.WeekKey(new DateOnly(2024, 12, 30)));   // the year of the week's Thursday
        Assert.Equal("2020-W53", WeeklySummaryBuilder.WeekKey(new DateOnly(2021, 1, 3)));

        var monday9 = new DateTime(2026, 1, 5, 9, 0, 0);
        Assert.False(WeeklySummaryBuilder.IsDue(monday9.AddMinutes(-1), null));
        Assert.True(WeeklySummaryBuilder.IsDue(monday9, "2026-W01"));
        Assert.False(WeeklySummaryBuilder.IsDue(monday9.AddHours(5), "2026-W02\n"));
        Assert.True(WeeklySummaryBuilder.IsDue(monday9.AddDays(1), null));   // first run later in the week
        Assert.Equal((new DateOnly(2025, 12, 29), new DateOnly(2026, 1, 4)), WeeklySummaryBuilder.PreviousWeek(new DateOnly(2026, 1, 7)));
    }
}
