/*
 * Update check outcomes; UpToDate is zero and so the default value.
 */
namespace NetworkSpeedMonitor.Services;
public enum UpdateCheckStatus
{
    UpToDate = 0,
    UpdateAvailable = 1,
    Failed = 2,
}
