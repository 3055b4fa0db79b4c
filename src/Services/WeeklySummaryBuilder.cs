using System.Globalization;
using NetworkSpeedMonitor.Models;

namespace NetworkSpeedMonitor.Services;

/// <summary>
/// Haftalık özetin saf hesaplaması: geçen haftanın (Pzt–Paz) aralığı, gösterim zamanının gelip gelmediği
/// ve test/kesinti/kullanım verisinden <see cref="WeeklySummary"/> üretimi.
/// </summary>
public static class WeeklySummaryBuilder
{
    /// <summary>"2025-W28" biçimli anahtar; durum dosyasına basılıp "bu hafta göründü mü" kontrolünde kullanılır.</summary>
    public static string WeekKey(DateOnly d)
    {
        // The ISO week-year can differ from the calendar year: Monday 2024-12-30 gives "2025-W01",
        // so the key stays unique across New Year.
        var dt = d.ToDateTime(TimeOnly.MinValue);
        // The :00 format pads single-digit weeks ("W05"), which keeps every key the same shape for
        // the ordinal comparison in IsDue.
        // ISO 8601: a week belongs to the year of its Thursday, and its number counts from that year's first Thursday.
        var thursday = dt.AddDays(3 - ((int)dt.DayOfWeek + 6) % 7);
        return $"{thursday.Year}-W{(thursday.DayOfYear - 1) / 7 + 1:00}";
    }

    /// <summary>Bulunduğu haftanın Pazartesi'sini verir — hesap hep hafta bazında ve Pzt–Paz aralığında.</summary>
    public static DateOnly MondayOf(DateOnly d)
    {
        // DayOfWeek counts from Sunday=0. Sunday gives (0+6)%7=6 and steps back to its Monday, and
        // Wednesday (3) gives 2.
        int offset = ((int)d.DayOfWeek + 6) % 7; // Mon=0 … Sun=6
        return d.AddDays(-offset);
    }

    /// <summary>Pazartesi 09:00'dan sonra ve bugünün hafta anahtarı <c>lastShownKey</c> ile farklıysa göster —
    /// böylece özet haftada tek sefer görünür.</summary>
    public static bool IsDue(DateTime nowLocal, string? lastShownKey)
    {
        if (nowLocal.DayOfWeek == DayOfWeek.Monday && nowLocal.Hour < 9) return false;
        // Trim ignores a trailing newline in the state file. A null or missing key never matches,
        // so the summary is due.
        return !string.Equals(lastShownKey?.Trim(), WeekKey(DateOnly.FromDateTime(nowLocal)), StringComparison.Ordinal);
    }

    /// <summary>Bugünden en yakın TAMAMLANMIŞ haftanın (Pzt–Paz) aralığı.</summary>
    public static (DateOnly From, DateOnly To) PreviousWeek(DateOnly today)
    {
        var thisMonday = MondayOf(today);
        // Any day of the current week gives the same range; for example, Monday 2025-07-14 gives
        // 2025-07-07 to 2025-07-13.
        var from = thisMonday.AddDays(-7);
        return (from, from.AddDays(6));
    }

    /// <summary>
    /// <paramref name="tests"/>/<paramref name="outages"/> UTC geçmiş penceresinden gelmeli, örn.
    /// <c>DatabaseService.GetResultsSinceUtcAsync/GetOutagesSinceUtcAsync(from.AddDays(-1))</c> —
    /// takvim haftası UTC'ye çevrildiğinde sınırı 1 günlük marjla aşabilir.
    /// </summary>
    public static WeeklySummary Build(
        IEnumerable<SpeedTestResult> tests,
        IEnumerable<OutageEvent> outages,
        IEnumerable<UsageDailyRow> usage,
        DateOnly from, DateOnly to,
        TimeZoneInfo zone,
        DateTime nowUtc)
    {
        var startUtc = TimeZoneInfo.ConvertTimeToUtc(from.ToDateTime(TimeOnly.MinValue), zone);
        // The end is exclusive at the local midnight after Sunday, so a week containing a DST
        // change spans 167 or 169 hours.
        var endUtc = TimeZoneInfo.ConvertTimeToUtc(to.AddDays(1).ToDateTime(TimeOnly.MinValue), zone);

        // ── Hız ─────────────────────────────────────────────────────────────
        var inWeekTests = tests.Where(t => t.IsSuccess && t.Timestamp >= startUtc && t.Timestamp < endUtc).ToList();
        // These guards are needed because Average and Min throw on an empty sequence. A week with
        // no successful tests reports 0.
        double avgDown = inWeekTests.Count > 0 ? inWeekTests.Average(t => t.DownloadMbps) : 0;
        double minDown = inWeekTests.Count > 0 ? inWeekTests.Min(t => t.DownloadMbps) : 0;
        double avgUp = inWeekTests.Count > 0 ? inWeekTests.Average(t => t.UploadMbps) : 0;
        double minUp = inWeekTests.Count > 0 ? inWeekTests.Min(t => t.UploadMbps) : 0;

        // En iyi/en kötü gün: testler yerel güne göre gruplanır, günlük indirme ortalaması en yüksek ve
        // en düşük olan gün seçilir; en az iki farklı gün yoksa boş kalır.
        var dailyDownloads = inWeekTests
            .GroupBy(t => DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeFromUtc(t.Timestamp, zone)))
            .Select(g => (Day: g.Key, Avg: g.Average(t => t.DownloadMbps)))
            .ToList();

        DateOnly? bestDay = null, worstDay = null;
        double bestMbps = 0, worstMbps = 0;
        // With only one day, best and worst would be the same day, so both stay null.
        if (dailyDownloads.Count >= 2)
        {
            // On ties, the first day in grouping order wins.
            var best = dailyDownloads.MaxBy(x => x.Avg);
            var worst = dailyDownloads.MinBy(x => x.Avg);
            bestDay = best.Day; bestMbps = best.Avg;
            worstDay = worst.Day; worstMbps = worst.Avg;
        }

        // ── Kesinti ─────────────────────────────────────────────────────────
        int outageCount = 0;
        double outageMin = 0, ispMin = 0, localMin = 0;
        foreach (var o in outages)
        {
            // Clipping to the week counts only the overlapping part. An outage is counted if it
            // overlaps the week, even if it started earlier.
            var s = o.StartUtc > startUtc ? o.StartUtc : startUtc;
            // An outage still open (no EndUtc) runs until nowUtc and is then cut at the week end.
            var e = (o.EndUtc ?? nowUtc) < endUtc ? (o.EndUtc ?? nowUtc) : endUtc;
            if (e <= s) continue; // hafta aralığıyla kesişmeyen kesinti sayılmaz
            outageCount++;
            double d = (e - s).TotalMinutes;
            outageMin += d;
            // Only the Gateway kind counts as local; every other kind counts as ISP time.
            if (o.Kind == OutageKind.Gateway) localMin += d; else ispMin += d;
        }

        // ── Kullanım ──────────────────────────────────────────────────────
        var inWeekUsage = usage.Where(r => r.Date >= from && r.Date <= to).ToList();
        // Decimal GB: 2,500,000,000 bytes gives 2.5.
        double downGb = inWeekUsage.Sum(r => r.BytesIn) / QuotaTracker.BytesPerGB;
        double upGb = inWeekUsage.Sum(r => r.BytesOut) / QuotaTracker.BytesPerGB;

        return new WeeklySummary(
            From: from, To: to,
            TestCount: inWeekTests.Count,
            AvgDown: avgDown, MinDown: minDown, AvgUp: avgUp, MinUp: minUp,
            OutageCount: outageCount, OutageMinutes: outageMin, IspMinutes: ispMin, LocalMinutes: localMin,
            DownGB: downGb, UpGB: upGb,
            BestDay: bestDay, BestMbps: bestMbps, WorstDay: worstDay, WorstMbps: worstMbps);
    }
}
