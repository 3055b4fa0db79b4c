/*
 * Taskbar edges with fixed numbers; Bottom is zero, the default value.
 */
namespace NetworkSpeedMonitor.UI.Taskbar;
public enum TaskbarEdge
{
    Bottom = 0,
    Top = 1,
    Left = 2,
    Right = 3,
}
