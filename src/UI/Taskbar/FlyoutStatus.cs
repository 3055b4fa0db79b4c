using NetworkSpeedMonitor.Models;

namespace NetworkSpeedMonitor.UI.Taskbar;

/// <summary>
/// Speed-test status shown in the quick flyout: the last result (null before the first test),
/// the next scheduled test in local time (null when none is due) and today's count against the
/// daily limit.
/// </summary>
public sealed record FlyoutStatus(SpeedTestResult? LastResult, DateTime? NextEtaLocal, int TodayCount, int MaxPerDay);
