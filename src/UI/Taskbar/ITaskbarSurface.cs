/*
 * Internal, disposable contract for a taskbar surface: click, menu and hover events, screen bounds
 * and DPI, speed display and restyling.
 */
namespace NetworkSpeedMonitor.UI.Taskbar;
using System;
using System.Drawing;
internal interface ITaskbarSurface : IDisposable
{
    event EventHandler Clicked;
    event EventHandler<Point> MenuRequested;
    event EventHandler HoverStarted;
    event EventHandler HoverEnded;
    Rectangle ScreenBounds { get; }
    int Dpi { get; }
    /// <summary>
    /// Ping and sparkline are optional and default to null when omitted.
    /// </summary>
    void SetSpeeds(FormattedSpeed down, FormattedSpeed up, string[] units, PingValue? ping = null, SparklineData? spark = null);
    void RefreshStyle();
}
