namespace NetworkSpeedMonitor.UI.Taskbar;

/// <summary>
/// One formatted reading: the number text and its unit label, e.g. ("12.3", "Mbps").
/// A record, so two readings compare by value and an unchanged reading skips the repaint.
/// </summary>
public sealed record FormattedSpeed(string Value, string Unit);
