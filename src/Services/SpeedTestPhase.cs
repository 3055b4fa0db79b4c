/*
 * Speed test phases, Connecting through Done, then Failed and Cancelled as further values.
 */
namespace NetworkSpeedMonitor.Services;
public enum SpeedTestPhase
{
    Connecting = 0,
    Ping = 1,
    Download = 2,
    Upload = 3,
    Done = 4,
    Failed = 5,
    Cancelled = 6,
}
