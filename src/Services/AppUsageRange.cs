/*
 * App usage ranges numbered zero to two; Today is zero and the default value.
 */
namespace NetworkSpeedMonitor.Services;
public enum AppUsageRange
{
    Today = 0,
    Days7 = 1,
    Days30 = 2,
}
