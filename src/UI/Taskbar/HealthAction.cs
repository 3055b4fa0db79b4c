/*
 * Taskbar health actions with fixed numbers; Ok is zero, the default value.
 */
namespace NetworkSpeedMonitor.UI.Taskbar;
public enum HealthAction
{
    Ok = 0,
    Reposition = 1,
    Reembed = 2,
    Fallback = 3,
}
