namespace NetworkSpeedMonitor.UI.Taskbar;

/// <summary>
/// What <see cref="TaskbarProbe.Read"/> found of the shell taskbar at one moment. Rectangles are
/// in screen pixels.
/// </summary>
public sealed class TaskbarSnapshot
{
    /// <summary>The Shell_TrayWnd window.</summary>
    public nint Handle { get; init; }
    public int Dpi { get; init; } = 96;
    public bool LightTheme { get; init; }
    public bool Visible { get; init; }
    public Rectangle Rect { get; init; }
    /// <summary>The notification area (TrayNotifyWnd); the band sits left of it.</summary>
    public Rectangle Tray { get; init; }
    /// <summary>The task-button strip, when the taskbar has one as a window.</summary>
    public Rectangle? TaskList { get; init; }
    /// <summary>Other visible windows on the taskbar that the band must not cover.</summary>
    public IReadOnlyList<Rectangle> Obstacles { get; init; } = Array.Empty<Rectangle>();
}
