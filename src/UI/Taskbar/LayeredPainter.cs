using System.Runtime.InteropServices;

namespace NetworkSpeedMonitor.UI.Taskbar;

/// <summary>
/// Pushes a premultiplied 32-bit bitmap to a layered window with UpdateLayeredWindow (per-pixel
/// alpha). The window keeps its position; only its pixels and size change. One memory DC is kept
/// between updates and released on Dispose.
/// </summary>
internal sealed class LayeredPainter : IDisposable
{
    private const int ULW_ALPHA = 2;
    private const byte AC_SRC_OVER = 0, AC_SRC_ALPHA = 1;

    [StructLayout(LayoutKind.Sequential)] private struct SIZE { public int Cx, Cy; }
    [StructLayout(LayoutKind.Sequential, Pack = 1)] private struct BLENDFUNCTION { public byte Op, Flags, SourceConstantAlpha, AlphaFormat; }

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UpdateLayeredWindow(nint hwnd, nint dstDc, nint dstPoint, ref SIZE size, nint srcDc, ref TbNative.POINT srcPoint, int key, ref BLENDFUNCTION blend, int flags);
    [DllImport("gdi32.dll")] private static extern nint CreateCompatibleDC(nint dc);
    [DllImport("gdi32.dll")] private static extern bool DeleteDC(nint dc);
    [DllImport("gdi32.dll")] private static extern nint SelectObject(nint dc, nint obj);
    [DllImport("gdi32.dll")] private static extern bool DeleteObject(nint obj);

    private nint _memDc;
    private bool _disposed;

    /// <summary>Win32 error of the last failed update; 0 after a successful one.</summary>
    public int LastError { get; private set; }

    public bool Update(nint hwnd, Bitmap bmp)
    {
        if (_disposed) return false;
        nint screen = TbNative.GetDC(0);
        nint hbmp = 0, old = 0;
        try
        {
            if (_memDc == 0) _memDc = CreateCompatibleDC(screen);
            // A transparent background keeps the bitmap's own alpha in the DIB GDI+ hands out.
            hbmp = bmp.GetHbitmap(Color.FromArgb(0));
            old = SelectObject(_memDc, hbmp);
            var size = new SIZE { Cx = bmp.Width, Cy = bmp.Height };
            var src = new TbNative.POINT(0, 0);
            var blend = new BLENDFUNCTION { Op = AC_SRC_OVER, SourceConstantAlpha = 255, AlphaFormat = AC_SRC_ALPHA };
            bool ok = UpdateLayeredWindow(hwnd, screen, 0, ref size, _memDc, ref src, 0, ref blend, ULW_ALPHA);
            LastError = ok ? 0 : Marshal.GetLastWin32Error();
            return ok;
        }
        finally
        {
            if (old != 0) SelectObject(_memDc, old);
            if (hbmp != 0) DeleteObject(hbmp);
            TbNative.ReleaseDC(0, screen);
        }
    }

    public void Dispose()
    {
        if (_disposed) return;
        _disposed = true;
        if (_memDc != 0) DeleteDC(_memDc);
        _memDc = 0;
    }
}
