/*
 * Turns a snapshot of the embedded band's state into one action: re-embed, fall back, reposition
 * or leave as is. Checks run in a fixed order and the first failing one wins, so structural faults
 * outrank geometry mismatches.
 */
namespace NetworkSpeedMonitor.UI.Taskbar;

public sealed record HealthInput(
    bool WindowAlive,
    bool TaskbarFound,
    bool ParentIsTaskbar,
    bool TaskbarVisible,
    bool BandVisible,
    Rectangle Current,
    Rectangle Taskbar,
    Rectangle Tray,
    PlacementResult Desired,
    int CurrentDpi,
    int RenderedDpi);

public readonly record struct HealthVerdict(HealthAction Action, string Reason);

public static class TaskbarHealth
{
    public static HealthVerdict Evaluate(HealthInput h)
    {
        if (!h.TaskbarFound) return new(HealthAction.Reembed, "Shell_TrayWnd not found");
        if (!h.WindowAlive) return new(HealthAction.Reembed, "band window destroyed");
        if (!h.ParentIsTaskbar) return new(HealthAction.Reembed, "band parent is no longer Shell_TrayWnd");
        if (!h.TaskbarVisible) return new(HealthAction.Reembed, "taskbar not visible");
        // This check precedes the visibility check, so a hidden band with no valid placement falls
        // back instead of re-embedding.
        if (!h.Desired.Ok) return new(HealthAction.Fallback, h.Desired.Reason ?? "no placement");
        if (!h.BandVisible) return new(HealthAction.Reembed, "band hidden");
        if (h.CurrentDpi != h.RenderedDpi) return new(HealthAction.Reposition, "dpi changed");

        var cur = h.Current;
        if (cur.Width <= 0 || cur.Height <= 0) return new(HealthAction.Reposition, "rect empty");
        // The taskbar is grown by 1px on each side, so a band touching its edge still counts as
        // inside.
        if (!Rectangle.Inflate(h.Taskbar, 1, 1).Contains(cur)) return new(HealthAction.Reposition, "rect outside taskbar");
        if (cur.IntersectsWith(h.Tray)) return new(HealthAction.Reposition, "overlaps notification area");

        // This only runs once every check above passed, so an exact mismatch here means only the
        // layout moved.
        if (h.Desired.Rect != cur) return new(HealthAction.Reposition, "layout changed");

        return new(HealthAction.Ok, "");
    }
}
