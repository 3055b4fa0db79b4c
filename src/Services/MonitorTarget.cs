namespace NetworkSpeedMonitor.Services;

/// <summary>
/// İzlenen adaptör: kimliği, arabirim dizini ve açıklaması.
/// </summary>
public sealed record MonitorTarget(string Id, uint IfIndex, string Description);
