using System.Globalization;

namespace NetworkSpeedMonitor.Services;

/// <summary>
/// Zamanlayıcının kuralları; saf, durumsuz. Sıra: onay → duraklatma → günlük sınır → aralık/geri
/// çekilme/uyanma payı → çevrimdışı/pil/ölçülü bağlantı → izinli saatler → ağın sessizliği.
/// </summary>
public static class SchedulePolicy
{
    /// <summary>Uykudan dönüşten sonra test başlatılmayan süre.</summary>
    public static readonly TimeSpan ResumeGrace = TimeSpan.FromMinutes(2);

    /// <summary>Meşgul ağda en fazla bu kadar beklenir; sonra test zorla başlatılır.</summary>
    public static readonly TimeSpan MaxNetworkWait = TimeSpan.FromMinutes(30);

    /// <summary>
    /// Every decision evaluates the skip reasons (SkipEvaluated), so a stale skip text is cleared
    /// as soon as it no longer applies. The first pass (NetworkQuiet null) leaves the state as it
    /// is and asks for the idle check; the second pass runs, waits for the network, or forces the
    /// run after <see cref="MaxNetworkWait"/>.
    /// </summary>
    public static ScheduleDecision Decide(ScheduleInputs i)
    {
        var now = i.NowUtc;
        if (!i.LicenseAccepted) return Hold(SchedulerState.AwaitingConsent, null);
        if (i.MonitoringPaused) return Hold(SchedulerState.Paused, null);
        if (i.TodayCount >= i.MaxTestsPerDay) return Hold(SchedulerState.DoneForToday, null);
        if (ComputeDue(now, i.TestIntervalHours, i.LastSuccessUtc, i.NextAllowedUtc, i.ResumeGraceUntilUtc) is { } due && due > now)
            return Hold(SchedulerState.WaitingForInterval, due);

        var reason = !i.NetworkAvailable ? SkipReason.Offline
            : i.SkipOnBattery && i.OnBattery ? SkipReason.Battery
            : i.SkipOnMetered && i.IsMetered ? SkipReason.Metered
            : SkipReason.None;
        if (reason != SkipReason.None) return Hold(SchedulerState.TestDueOrWindowed, null, reason);
        if (i.TestWindowEnabled &&
            NextWindowOpenUtc(now, i.TestWindowStart, i.TestWindowEnd, i.Zone ?? TimeZoneInfo.Local) is { } open)
            return Hold(SchedulerState.WaitingForInterval, open, SkipReason.OutsideWindow);

        if (i.NetworkQuiet is null) return new(false, null, null, SkipReason.None, true, true, false, null, false);
        if (i.NetworkQuiet == true) return new(true, null, null, SkipReason.None, false, true, false, null, false);
        // Ağ meşgul: bekleme ilk girişte başlar; 30 dk dolunca test zorla başlatılır.
        if (i.CurrentState != SchedulerState.WaitingForNetwork || i.WaitingSinceUtc is not { } since)
            return new(false, SchedulerState.WaitingForNetwork, now + MaxNetworkWait, SkipReason.None, false, true, true, now, false);
        if (now - since >= MaxNetworkWait) return new(true, null, null, SkipReason.None, false, true, false, null, true);
        return new(false, SchedulerState.WaitingForNetwork, since + MaxNetworkWait, SkipReason.None, false, true, false, null, false);

        static ScheduleDecision Hold(SchedulerState state, DateTime? eta, SkipReason reason = SkipReason.None) =>
            new(false, state, eta, reason, false, true, false, null, false);
    }

    /// <summary>
    /// When the next scheduled test may start: the latest of last success + interval, the failure
    /// backoff and the resume grace; null when none applies (due now). A last success later than
    /// now (the clock was set back) counts as now.
    /// </summary>
    public static DateTime? ComputeDue(DateTime nowUtc, int intervalHours, DateTime? lastSuccessUtc,
        DateTime? nextAllowedUtc, DateTime? resumeGraceUntilUtc)
    {
        DateTime? byInterval = lastSuccessUtc is { } last ? (last > nowUtc ? nowUtc : last).AddHours(intervalHours) : null;
        return new[] { byInterval, nextAllowedUtc, resumeGraceUntilUtc }.Max();
    }

    /// <summary>Başarısız zamanlanmış testten sonra bekleme: 5, 10, 20, 40, sonra hep 60 dk.</summary>
    public static TimeSpan BackoffFor(int failures) =>
        TimeSpan.FromMinutes(Math.Min(60, 5 << Math.Min(Math.Max(failures, 0), 4)));

    public static DateTime LocalDate(DateTime utc, TimeZoneInfo zone) => ToLocal(utc, zone).Date;

    /// <summary>The local day holding <paramref name="utc"/> as a half-open UTC range [start, end).</summary>
    public static (DateTime, DateTime) LocalDayBoundsUtc(DateTime utc, TimeZoneInfo zone)
    {
        var day = LocalDate(utc, zone);
        return (ToUtc(day, zone), ToUtc(day.AddDays(1), zone));
    }

    /// <summary>
    /// Null when local now is inside the HH:mm window [start, end), which may cross midnight
    /// (22:00–07:00; equal ends mean all day), or when a bound cannot be read; otherwise when the
    /// window next opens (UTC).
    /// </summary>
    internal static DateTime? NextWindowOpenUtc(DateTime nowUtc, string? start, string? end, TimeZoneInfo zone)
    {
        if (!TryTime(start, out var s) || !TryTime(end, out var e)) return null;
        var local = ToLocal(nowUtc, zone);
        var t = local.TimeOfDay;
        if (s < e ? t >= s && t < e : t >= s || t < e) return null;
        var open = local.Date + s;
        return ToUtc(open > local ? open : open.AddDays(1), zone);
    }

    private static bool TryTime(string? text, out TimeSpan t) =>
        TimeSpan.TryParseExact(text, @"hh\:mm", CultureInfo.InvariantCulture, out t) && t < TimeSpan.FromDays(1);

    private static DateTime ToLocal(DateTime utc, TimeZoneInfo zone) =>
        DateTime.SpecifyKind(TimeZoneInfo.ConvertTimeFromUtc(DateTime.SpecifyKind(utc, DateTimeKind.Utc), zone), DateTimeKind.Unspecified);

    /// <summary>A local time skipped by a DST jump is taken one hour later.</summary>
    private static DateTime ToUtc(DateTime local, TimeZoneInfo zone) =>
        TimeZoneInfo.ConvertTimeToUtc(zone.IsInvalidTime(local) ? local.AddHours(1) : local, zone);
}
