/*
 * Diagnosis outcomes; None is zero, so it is also the enum's default value.
 */
namespace NetworkSpeedMonitor.Models;
public enum DiagnosisCode
{
    None = 0,
    WifiLink = 1,
    LocalNetwork = 2,
    ConcurrentTraffic = 3,
    Isp = 4,
    Unknown = 5,
}
