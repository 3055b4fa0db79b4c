namespace NetworkSpeedMonitor.Models;
/// <summary>
/// Current Wi-Fi link state of the active wireless adapter.
/// </summary>
public sealed record WifiStatus(
    string Ssid,
    int SignalQualityPercent,
    int? RssiDbm,
    double? RxLinkMbps,
    double? TxLinkMbps,
    int? Channel,
    string Band,
    string PhyType,
    string AdapterName);
