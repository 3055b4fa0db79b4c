/*
 * Declares two immutable records: one bundling the time, counts, settings and device conditions
 * for a scheduling decision, the other holding that decision's result.
 */
using System;

namespace NetworkSpeedMonitor.Services;

/// <summary>
/// Only the last four parameters have defaults, so callers that omit the test window and zone get
/// false and nulls.
/// </summary>
public sealed record ScheduleInputs(
    DateTime NowUtc,
    int TodayCount,
    int MaxTestsPerDay,
    int TestIntervalHours,
    bool LicenseAccepted,
    bool MonitoringPaused,
    DateTime? LastSuccessUtc,
    DateTime? NextAllowedUtc,
    DateTime? ResumeGraceUntilUtc,
    bool NetworkAvailable,
    bool SkipOnBattery,
    bool OnBattery,
    bool SkipOnMetered,
    bool IsMetered,
    SchedulerState CurrentState,
    DateTime? WaitingSinceUtc,
    bool? NetworkQuiet,
    bool TestWindowEnabled = false,
    string? TestWindowStart = null,
    string? TestWindowEnd = null,
    TimeZoneInfo? Zone = null);

public sealed record ScheduleDecision(
    bool ShouldRun,
    SchedulerState? State,
    DateTime? NextEtaUtc,
    SkipReason Reason,
    bool NeedsIdleCheck,
    bool SkipEvaluated,
    bool WaitingSinceChanged,
    DateTime? WaitingSinceUtc,
    bool ForceRun);
