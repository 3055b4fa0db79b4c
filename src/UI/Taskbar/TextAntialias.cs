/*
 * Text antialiasing modes with fixed numbers; GdiPlus is zero, the default value.
 */
namespace NetworkSpeedMonitor.UI.Taskbar;
public enum TextAntialias
{
    GdiPlus = 0,
    GdiGrayscale = 1,
    ClearTypeDual = 2,
}
