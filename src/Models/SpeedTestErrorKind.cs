/*
 * Speed test error kinds with fixed numbers; the default value, zero, is None.
 */
namespace NetworkSpeedMonitor.Models;
public enum SpeedTestErrorKind
{
    None = 0,
    CliNotFound = 1,
    Timeout = 2,
    Cancelled = 3,
    CliFailed = 4,
    ParseError = 5,
    Offline = 6,
    CliUntrusted = 7,
    ConsentMissing = 8,
    Unknown = 9,
}
