/*
 * Tests SchedulePolicy.Decide one rule at a time. Each case starts from Due, a test that would
 * otherwise run, and changes one or two inputs with a with expression. The zone is a fixed UTC+3
 * with no daylight saving, so local time is UTC plus three hours and every expected ETA can be
 * worked out by hand. The helpers ComputeDue, BackoffFor, LocalDate and LocalDayBoundsUtc are
 * checked directly.
 */
using NetworkSpeedMonitor.Services;

namespace NetworkSpeedMonitor.Tests;

public class SchedulePolicyTests
{
    private static readonly TimeZoneInfo Plus3 = TimeZoneInfo.CreateCustomTimeZone("UTC+3", TimeSpan.FromHours(3), "UTC+3", "UTC+3");
    private static readonly DateTime Now = new(2026, 3, 10, 9, 0, 0, DateTimeKind.Utc); // 12:00 local

    /// <summary>A due test on a free network: consent given, nothing run yet, no window.</summary>
    private static ScheduleInputs Due(DateTime? now = null) => new(now ?? Now, 0, 3, 6, true, false, null, null, null,
        true, true, false, true, false, SchedulerState.Initializing, null, null, Zone: Plus3);

    [Fact]
    public void Consent_Pause_AndDailyCap_HoldTheTest()
    {
        // Missing consent wins over a pause when both hold.
        Assert.Equal(SchedulerState.AwaitingConsent, SchedulePolicy.Decide(Due() with { LicenseAccepted = false, MonitoringPaused = true }).State);
        Assert.Equal(SchedulerState.Paused, SchedulePolicy.Decide(Due() with { MonitoringPaused = true }).State);
        // Three tests today reach the cap, so nothing runs and no ETA is given, even on a quiet
        // network; with two, the test still runs.
        var cap = SchedulePolicy.Decide(Due() with { TodayCount = 3, NetworkQuiet = true });
        Assert.Equal((SchedulerState.DoneForToday, (DateTime?)null, false), (cap.State!.Value, cap.NextEtaUtc, cap.ShouldRun));
        Assert.True(SchedulePolicy.Decide(Due() with { TodayCount = 2, NetworkQuiet = true }).ShouldRun);
    }

    [Fact]
    public void Interval_Backoff_AndResumeGrace_SetTheEta()
    {
        var waiting = SchedulePolicy.Decide(Due() with { LastSuccessUtc = Now.AddHours(-2) });
        // Two hours after the last success, the six-hour interval leaves four hours to wait.
        Assert.Equal((SchedulerState.WaitingForInterval, Now.AddHours(4)), (waiting.State!.Value, waiting.NextEtaUtc!.Value));
        // Backoff after a failure and the grace after waking hold a test whose interval has passed.
        Assert.Equal(Now.AddMinutes(10), SchedulePolicy.Decide(Due() with { LastSuccessUtc = Now.AddHours(-7), NextAllowedUtc = Now.AddMinutes(10) }).NextEtaUtc);
        // ResumeGrace is two minutes: the ETA is Now plus the grace, and at that moment the test
        // moves on to the idle check.
        var grace = Due() with { LastSuccessUtc = Now.AddHours(-7), ResumeGraceUntilUtc = Now + SchedulePolicy.ResumeGrace };
        Assert.Equal(Now.AddMinutes(2), SchedulePolicy.Decide(grace).NextEtaUtc);
        Assert.True(SchedulePolicy.Decide(grace with { NowUtc = Now.AddMinutes(2) }).NeedsIdleCheck);
        // A last test in the future (clock set back) waits one interval from now, not longer.
        Assert.Equal(Now.AddHours(6), SchedulePolicy.ComputeDue(Now, 6, Now.AddDays(2), null, null));
        Assert.Null(SchedulePolicy.ComputeDue(Now, 6, null, null, null));

        // Backoff starts at 5 minutes and doubles with each failure until it stops at 60: 5, 10,
        // 20, 40, then 60 from the fourth failure on.
        Assert.Equal(new[] { 5, 10, 20, 40, 60, 60 }, new[] { 0, 1, 2, 3, 4, 9 }.Select(f => (int)SchedulePolicy.BackoffFor(f).TotalMinutes));
    }

    /// <summary>
    /// The hours are UTC and the window is in local time at UTC+3. The end is exclusive, and an end
    /// before the start makes the window span midnight.
    /// </summary>
    [Theory]
    [InlineData("22:00", "07:00", 20, 30, null)]   // 23:30 local, inside a window across midnight
    [InlineData("22:00", "07:00", 3, 59, null)]    // 06:59 local
    [InlineData("22:00", "07:00", 4, 0, 19)]       // 07:00 local: closed until 22:00 local = 19:00 UTC
    [InlineData("22:00", "07:00", 9, 0, 19)]       // noon
    [InlineData("02:00", "07:00", 9, 0, 23)]       // noon: opens at 02:00 local on the next day
    public void Window_MayCrossMidnight(string start, string end, int hourUtc, int minute, int? opensAtUtcHour)
    {
        var now = new DateTime(2026, 3, 10, hourUtc, minute, 0, DateTimeKind.Utc);
        var d = SchedulePolicy.Decide(Due(now) with { TestWindowEnabled = true, TestWindowStart = start, TestWindowEnd = end });
        // Inside the window the test goes on to the idle check with no skip reason; outside it,
        // the test waits with OutsideWindow and takes the next opening as its ETA.
        if (opensAtUtcHour is null) { Assert.True(d.NeedsIdleCheck); Assert.Equal(SkipReason.None, d.Reason); return; }
        // The expected DateTime has no Kind, but DateTime equality compares only ticks, so it
        // matches the UTC ETA.
        Assert.Equal((SchedulerState.WaitingForInterval, SkipReason.OutsideWindow, new DateTime(2026, 3, 10, opensAtUtcHour.Value, 0, 0)),
            (d.State!.Value, d.Reason, d.NextEtaUtc!.Value));
    }

    [Fact]
    public void Offline_Battery_AndMetered_SkipADueTest()
    {
        Assert.Equal(SkipReason.Offline, SchedulePolicy.Decide(Due() with { NetworkAvailable = false }).Reason);
        // Battery is checked before metered, and a skipped test is still reported as due while not
        // being run.
        var battery = SchedulePolicy.Decide(Due() with { OnBattery = true, IsMetered = true });
        Assert.Equal((SkipReason.Battery, true, SchedulerState.TestDueOrWindowed, false), (battery.Reason, battery.SkipEvaluated, battery.State!.Value, battery.ShouldRun));
        Assert.Equal(SkipReason.Metered, SchedulePolicy.Decide(Due() with { SkipOnBattery = false, OnBattery = true, IsMetered = true }).Reason);
        // With metered skipping off, a metered network goes on to the idle check.
        Assert.True(SchedulePolicy.Decide(Due() with { SkipOnMetered = false, IsMetered = true }).NeedsIdleCheck);
    }

    [Fact]
    public void Idle_TwoPasses_WaitForTheNetwork_ThenForceAfter30Minutes()
    {
        // The first pass does not know yet whether the network is quiet, so it only asks for an
        // idle check and sets no state.
        var first = SchedulePolicy.Decide(Due());
        Assert.Equal((true, false, (SchedulerState?)null), (first.NeedsIdleCheck, first.ShouldRun, first.State));
        Assert.True(SchedulePolicy.Decide(Due() with { NetworkQuiet = true }) is { ShouldRun: true, ForceRun: false });

        var busy = SchedulePolicy.Decide(Due() with { NetworkQuiet = false });
        // A busy network starts the wait: the state changes and the wait start is set to now.
        Assert.Equal((SchedulerState.WaitingForNetwork, true, Now, false), (busy.State!.Value, busy.WaitingSinceChanged, busy.WaitingSinceUtc!.Value, busy.ShouldRun));
        var waiting = Due() with { NetworkQuiet = false, CurrentState = SchedulerState.WaitingForNetwork, WaitingSinceUtc = Now.AddMinutes(-10) };
        // Ten minutes into an existing wait nothing runs, and the start time is kept.
        Assert.True(SchedulePolicy.Decide(waiting) is { ShouldRun: false, WaitingSinceChanged: false, State: SchedulerState.WaitingForNetwork });
        // After 30 minutes of waiting the test runs anyway and is marked forced.
        Assert.True(SchedulePolicy.Decide(waiting with { WaitingSinceUtc = Now.AddMinutes(-30) }) is { ShouldRun: true, ForceRun: true });
    }

    [Fact]
    public void LocalDay_FollowsTheZone()
    {
        var utc = new DateTime(2026, 3, 10, 22, 0, 0, DateTimeKind.Utc); // 01:00 on the 11th, local
        Assert.Equal(new DateTime(2026, 3, 11), SchedulePolicy.LocalDate(utc, Plus3));
        // The local day of March 11 runs from 00:00 local, which is 21:00 UTC on the 10th, to the
        // same time a day later.
        Assert.Equal((new DateTime(2026, 3, 10, 21, 0, 0), new DateTime(2026, 3, 11, 21, 0, 0)), SchedulePolicy.LocalDayBoundsUtc(utc, Plus3));
    }
}
