namespace NetworkSpeedMonitor.UI.Taskbar;

/// <summary>Görev çubuğunda gösterilen ping: metni ve sağlık seviyesi (nokta rengi).</summary>
public readonly record struct PingValue(string Text, HealthLevel Level);
