/*
 * Health levels with fixed numbers; None is zero, the default, below Good.
 */
namespace NetworkSpeedMonitor.UI.Taskbar;
public enum HealthLevel
{
    None = 0,
    Good = 1,
    Warn = 2,
    Bad = 3,
}
