namespace NetworkSpeedMonitor.UI.Taskbar;

/// <summary>
/// The ping column of the readout: its text (e.g. "23 ms") and the health level that colours its
/// dot. <see cref="HealthLevel.None"/> means no reading; the text is then drawn muted.
/// </summary>
public readonly record struct PingValue(string Text, HealthLevel Level);
