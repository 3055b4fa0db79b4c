namespace NetworkSpeedMonitor.UI.Taskbar;

/// <summary>Biçimlenmiş hız: sayı metni ve birimi (değer eşitliğiyle karşılaştırılır).</summary>
public sealed record FormattedSpeed(string Value, string Unit);
