/*
 * Alert kinds with explicit numbers, so reordering members keeps each value fixed.
 */
namespace NetworkSpeedMonitor.Models;
public enum AlertKind
{
    LowSpeed = 0,
    Outage = 1,
    Quota = 2,
    Update = 3,
    CliUntrusted = 4,
    Other = 5,
}
