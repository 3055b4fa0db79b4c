/*
 * Speed test line kinds; Other is zero and so the default value.
 */
namespace NetworkSpeedMonitor.Services;
public enum SpeedTestLineKind
{
    Other = 0,
    Progress = 1,
    Result = 2,
}
