/*
 * Computes where a fixed-size band fits on a horizontal taskbar, just left of the notification
 * area and pushed past obstacles. When it cannot fit, it returns a failure reason instead. Compute
 * first validates the taskbar, tray and band sizes, then scales spacing by DPI. It then walks left
 * from the tray until the slot is clear and finally checks the remaining free space.
 */
namespace NetworkSpeedMonitor.UI.Taskbar;

public sealed record PlacementInput(
    Rectangle Taskbar,
    Rectangle Tray,
    Rectangle? TaskList,
    IReadOnlyList<Rectangle> Obstacles,
    Size Band,
    int Dpi);

public sealed record PlacementResult(Rectangle? Rect, string? Reason)
{
    public bool Ok => Rect.HasValue;
    public static PlacementResult Fail(string reason) => new(null, reason);
}

public static class TaskbarPlacement
{
    /// <summary>Which edge of the screen the shell taskbar runs along.</summary>
    public static TaskbarEdge EdgeOf(Rectangle taskbar, Rectangle screen)
    {
        // When width is at least height, the taskbar is treated as horizontal, so a square bar
        // counts as horizontal. Comparing midpoints then picks Top or Bottom.
        if (taskbar.Width >= taskbar.Height)
            return (taskbar.Top + taskbar.Height / 2) < (screen.Top + screen.Height / 2)
                ? TaskbarEdge.Top : TaskbarEdge.Bottom;
        return (taskbar.Left + taskbar.Width / 2) < (screen.Left + screen.Width / 2)
            ? TaskbarEdge.Left : TaskbarEdge.Right;
    }

    /// <summary>Rejects tray rects that are empty, outside the taskbar, away from its right edge or implausibly wide.</summary>
    public static bool IsTrayRectSane(Rectangle taskbar, Rectangle tray)
    {
        if (tray.Width <= 0 || tray.Height <= 0) return false;
        if (!Rectangle.Inflate(taskbar, 2, 2).Contains(tray)) return false;
        // Slack is 5% of the taskbar width, with a minimum of 8px. A 1920px taskbar lets the tray
        // end up to 96px short of the right edge.
        var hugeSlack = Math.Max(8, taskbar.Width / 20);
        if (tray.Right < taskbar.Right - hugeSlack) return false;     // ends away from the right edge
        if (tray.Width >= taskbar.Width / 2) return false;            // absurdly wide
        return true;
    }

    public static PlacementResult Compute(PlacementInput p)
    {
        var tb = p.Taskbar;
        if (tb.Width <= 0 || tb.Height <= 0) return PlacementResult.Fail("taskbar rect empty");
        if (tb.Width < tb.Height) return PlacementResult.Fail("vertical taskbar not supported");
        if (!IsTrayRectSane(tb, p.Tray)) return PlacementResult.Fail($"tray rect unreliable ({p.Tray})");
        if (p.Band.Width <= 0 || p.Band.Height <= 0) return PlacementResult.Fail("band size empty");

        // A Dpi below 1 is clamped to 1. At 144 dpi the scale is 1.5, so gap becomes 6px and
        // minSpare 12px.
        var scale = Math.Max(1, p.Dpi) / 96.0;
        var gap = (int)Math.Round(4 * scale);       // gap between obstacle/tray and band
        var minSpare = (int)Math.Round(8 * scale);   // minimum free space left of the band

        int bandHeight = Math.Min(p.Band.Height, tb.Height);
        // The band is centred vertically and never taller than the taskbar.
        int bandY = tb.Top + (tb.Height - bandHeight) / 2;

        // Push the band left if it slides across a visible obstacle
        // (open app buttons, native notify icons) — repeat until clear.
        int sockLeft = p.Tray.Left;
        const int maxPushIterations = 16;
        for (int iter = 0; iter < maxPushIterations; iter++)
        {
            int pushCandRight = sockLeft - gap;
            int pushCandLeft = pushCandRight - p.Band.Width;
            // The candidate spans the band plus the gap to its right, so an obstacle sitting in
            // that gap also counts as a hit. The leftmost hit is taken, letting one step clear
            // several overlaps.
            var pushCand = new Rectangle(pushCandLeft, bandY, p.Band.Width + gap, bandHeight);
            var hit = p.Obstacles
                .Where(o => o.Width > 0 && o.Height > 0 && o.IntersectsWith(pushCand))
                .Select(o => (Rectangle?)o)
                .MinBy(o => o!.Value.Left);
            if (hit is null) break;
            if (hit.Value.Left >= sockLeft) break;
            // Each push moves the socket to the hit's left edge. After 16 pushes the loop stops at
            // that position, whether or not it is clear.
            sockLeft = hit.Value.Left;
        }

        int bandLeft = sockLeft - gap - p.Band.Width;
        int freeLeft = tb.Left;
        // The task list's right edge only raises the bound when it ends left of the tray;
        // otherwise the taskbar's left edge is used.
        if (p.TaskList is { Width: > 0 } taskList && taskList.Right <= p.Tray.Left)
            freeLeft = Math.Max(freeLeft, taskList.Right);

        // Example at 96 dpi: tray left 1700, band 80, gap 4, so bandLeft is 1616. A task list
        // ending at 1610 fails, needing 92px but having 90px.
        if (bandLeft < freeLeft + minSpare)
            return PlacementResult.Fail($"not enough free space (need {p.Band.Width + gap + minSpare}px, have {sockLeft - freeLeft}px)");

        return new PlacementResult(new Rectangle(bandLeft, bandY, p.Band.Width, bandHeight), null);
    }
}
