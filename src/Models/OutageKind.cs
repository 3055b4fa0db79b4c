/*
 * Outage kinds; Internet is zero, the value an unset field of this type holds.
 */
namespace NetworkSpeedMonitor.Models;
public enum OutageKind
{
    Internet = 0,
    Gateway = 1,
    Dns = 2,
}
