namespace NetworkSpeedMonitor.Services;

/// <summary>
/// Ağ kartı seçicisinde gösterilen bir adaptör.
/// </summary>
public sealed record AdapterInfo(string Id, string Name, string Description, string Kind, bool IsUp,
    bool IsVirtual, bool IsDefaultRoute, string? Ssid);
