namespace NetworkSpeedMonitor.Services;

/// <summary>
/// Güncelleme denetiminin kalıcı durumu (update-state.json): yok sayılan ve ertelenen sürüm, son denetim.
/// </summary>
public sealed class UpdateState
{
    public string? LastIgnoredVersion { get; set; }
    public string? SnoozedVersion { get; set; }
    public DateTime? SnoozeUntilUtc { get; set; }
    public DateTime? LastCheckUtc { get; set; }
}
