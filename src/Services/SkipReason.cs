/*
 * Skip reasons with fixed numbers; None is zero, the enum's default value.
 */
namespace NetworkSpeedMonitor.Services;
public enum SkipReason
{
    None = 0,
    Battery = 1,
    Metered = 2,
    Offline = 3,
    OutsideWindow = 4,
}
