using System.Runtime.InteropServices;

namespace NetworkSpeedMonitor.UI.Taskbar;

/// <summary>
/// Win32 declarations for the embedded band and its host. Under Mono, user32 maps to a small
/// support library without these entry points, so a call throws EntryPointNotFoundException;
/// <see cref="TaskbarProbe"/> turns that into "no taskbar" before anything else is reached.
/// </summary>
internal static class TbNative
{
    public const int WS_CHILD = 0x40000000, WS_CLIPSIBLINGS = 0x04000000;
    public const int WS_EX_TOOLWINDOW = 0x00000080, WS_EX_LAYERED = 0x00080000, WS_EX_NOACTIVATE = 0x08000000;

    public const int WM_PAINT = 0x000F, WM_ERASEBKGND = 0x0014, WM_SETCURSOR = 0x0020, WM_MOUSEACTIVATE = 0x0021,
        WM_NCHITTEST = 0x0084, WM_MOUSEMOVE = 0x0200, WM_LBUTTONUP = 0x0202, WM_RBUTTONUP = 0x0205, WM_MOUSELEAVE = 0x02A3;
    public const int MA_NOACTIVATE = 3, HTCLIENT = 1;
    public const uint TME_LEAVE = 0x00000002;

    public const uint GA_PARENT = 1;
    public const nint HWND_TOP = 0;
    public const uint SWP_NOACTIVATE = 0x0010, SWP_SHOWWINDOW = 0x0040;
    private const int IDC_ARROW = 32512;

    /// <summary>The window Windows 11 hosts its XAML taskbar content in, on top of the classic children.</summary>
    public const string XamlBridgeClass = "Windows.UI.Composition.DesktopWindowContentBridge";

    [StructLayout(LayoutKind.Sequential)]
    public struct POINT
    {
        public int X, Y;
        public POINT(int x, int y) { X = x; Y = y; }
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct RECT { public int Left, Top, Right, Bottom; }

    [StructLayout(LayoutKind.Sequential)]
    public struct TRACKMOUSEEVENT
    {
        public int cbSize;
        public uint dwFlags;
        public nint hwndTrack;
        public uint dwHoverTime;
    }

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern nint FindWindowW(string? cls, string? title);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern nint FindWindowExW(nint parent, nint after, string? cls, string? title);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int GetClassNameW(nint hwnd, System.Text.StringBuilder name, int max);
    [DllImport("user32.dll")] public static extern bool GetWindowRect(nint hwnd, out RECT r);
    [DllImport("user32.dll")] public static extern uint GetDpiForWindow(nint hwnd);
    [DllImport("user32.dll")] public static extern bool IsWindow(nint hwnd);
    [DllImport("user32.dll")] public static extern bool IsWindowVisible(nint hwnd);
    [DllImport("user32.dll")] public static extern nint GetAncestor(nint hwnd, uint flags);
    [DllImport("user32.dll", SetLastError = true)] public static extern nint SetParent(nint child, nint parent);
    [DllImport("user32.dll", SetLastError = true)] public static extern bool SetWindowPos(nint hwnd, nint after, int x, int y, int cx, int cy, uint flags);
    [DllImport("user32.dll")] public static extern bool ShowWindow(nint hwnd, int cmd);
    [DllImport("user32.dll")] public static extern int MapWindowPoints(nint from, nint to, ref POINT pt, uint count);
    [DllImport("user32.dll")] public static extern bool InvalidateRect(nint hwnd, nint rect, bool erase);
    [DllImport("user32.dll")] public static extern bool TrackMouseEvent(ref TRACKMOUSEEVENT tme);
    [DllImport("user32.dll")] public static extern bool SetForegroundWindow(nint hwnd);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] public static extern uint RegisterWindowMessage(string name);
    [DllImport("user32.dll")] public static extern nint GetDC(nint hwnd);
    [DllImport("user32.dll")] public static extern int ReleaseDC(nint hwnd, nint dc);
    [DllImport("gdi32.dll")] public static extern uint GetPixel(nint dc, int x, int y);
    [DllImport("user32.dll")] private static extern nint LoadCursor(nint instance, nint name);
    [DllImport("user32.dll")] private static extern nint SetCursor(nint cursor);

    /// <summary>Window rectangle in screen pixels; empty when the window is gone.</summary>
    public static Rectangle RectOf(nint hwnd) =>
        GetWindowRect(hwnd, out var r) ? Rectangle.FromLTRB(r.Left, r.Top, r.Right, r.Bottom) : Rectangle.Empty;

    public static string ClassOf(nint hwnd)
    {
        var sb = new System.Text.StringBuilder(256);
        return GetClassNameW(hwnd, sb, sb.Capacity) > 0 ? sb.ToString() : "";
    }

    public static void SetArrowCursor() => SetCursor(LoadCursor(0, IDC_ARROW));

    /// <summary>
    /// True when the taskbar's visible XAML content window overlaps <paramref name="screenRect"/>;
    /// an opaque child window there would be drawn underneath it.
    /// </summary>
    public static bool XamlBridgeCovers(nint taskbar, Rectangle screenRect)
    {
        for (nint w = FindWindowExW(taskbar, 0, XamlBridgeClass, null); w != 0; w = FindWindowExW(taskbar, w, XamlBridgeClass, null))
            if (IsWindowVisible(w) && RectOf(w).IntersectsWith(screenRect)) return true;
        return false;
    }
}
