/*
 * Taskbar display modes with fixed numbers; Off is zero, the default value.
 */
namespace NetworkSpeedMonitor.UI.Taskbar;
public enum TaskbarDisplayKind
{
    Off = 0,
    Embedded = 1,
    Floating = 2,
}
