/*
 * Backend availability outcomes with fixed numbers; the default value, zero, is Available.
 */
namespace NetworkSpeedMonitor.Services.Backends;
public enum BackendAvailabilityKind
{
    Available = 0,
    NotInstalled = 1,
    ConsentMissing = 2,
    Untrusted = 3,
    Unreachable = 4,
}
