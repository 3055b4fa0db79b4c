/*
 * Shows a network-speed readout in a small window inside the taskbar. The window is either a
 * per-pixel-alpha layered window or, as a last resort, an opaque child that paints a bitmap over a
 * sampled background colour. TryCreate keeps the first window variant that lands exactly on the
 * requested screen rectangle and renders. After that, MoveTo, SetSpeeds, RefreshStyle and hover
 * changes update cached state and call Render. The layout from SpeedRenderer.Measure depends on
 * DPI, units, band height and the ping setting, so it is measured again whenever one of these
 * changes.
 */
using System.Drawing;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using Microsoft.Extensions.Logging;

namespace NetworkSpeedMonitor.UI.Taskbar;

internal sealed class EmbeddedTaskbarBand : NativeWindow, ITaskbarSurface, IDisposable
{
    public enum Variant { LayeredChild, LayeredReparented, OpaqueChild }

    private const int WS_EX_NOPARENTNOTIFY = 0x00000004;

    private readonly ILogger _logger;
    private readonly LayeredPainter _painter = new();
    /// <summary>
    /// Taskbar handle that TryCreate sets; it is the parent window and the target for
    /// screen-to-client mapping.
    /// </summary>
    private nint _taskbar;
    /// <summary>
    /// Band rectangle in screen coordinates; its size sets the layout and bitmap size, and a zero
    /// width or height makes Render do nothing.
    /// </summary>
    private Rectangle _screenRect;
    public int Dpi { get; private set; } = 96;
    /// <summary>
    /// _tracking records whether a leave notification is armed; _hover drives the highlight fill
    /// and the HoverStarted/HoverEnded pair.
    /// </summary>
    private bool _hover, _tracking, _disposed;
    private SpeedRenderer.Layout _layout;
    private bool _lightTaskbar;
    private bool _withPing;          // engine setting
    private PingValue? _ping;

    /// <summary>False when the opaque fallback variant is in use.</summary>
    private bool _layered = true;
    /// <summary>
    /// Used by the opaque variant in place of transparency; it is sampled again from the screen
    /// after each move or theme change.
    /// </summary>
    private Color _opaqueBack = Color.Black;

    public event EventHandler? Clicked;
    public event EventHandler<Point>? MenuRequested;
    public event EventHandler? HoverStarted;
    public event EventHandler? HoverEnded;

    /// <summary>
    /// Values last shown; SetSpeeds compares new values against these to skip repaints when nothing
    /// changed.
    /// </summary>
    private FormattedSpeed _down = new("0", "Kbps"), _up = new("0", "Kbps");
    private SparklineData? _spark;
    private string[] _units = SpeedFormatter.BitUnits;

    public EmbeddedTaskbarBand(ILogger logger) => _logger = logger;

    public nint Taskbar => _taskbar;

    public bool WithPing
    {
        get => _withPing;
        set
        {
            if (_withPing == value) return;
            _withPing = value;
            // Measures again only once a rectangle is known; before TryCreate the height is zero,
            // and TryCreate measures with the current setting anyway.
            if (_screenRect.Height > 0) _layout = SpeedRenderer.Measure(Dpi, _units, _screenRect.Height, _withPing);
        }
    }

    public bool IsLayered => _layered;

    /// <summary>
    /// Once a window exists, this reports where the system actually placed it rather than the
    /// rectangle that was requested.
    /// </summary>
    public Rectangle ScreenBounds => Handle == IntPtr.Zero ? _screenRect : TbNative.RectOf(Handle);

    /// <summary>Natural size for interim engine visuals.</summary>
    public static Size DesiredSize(int dpi, int taskbarHeight, string[] units, bool withPing = false)
    {
        // Width comes from the measured layout and height is the taskbar height, so callers can
        // size interim visuals the same way the band will be sized.
        var layout = SpeedRenderer.Measure(dpi, units, taskbarHeight, withPing);
        return new Size(layout.Width, taskbarHeight);
    }

    public bool TryCreate(TaskbarSnapshot snap, Rectangle screenRect, string[] units, out string reason)
    {
        reason = "";
        _taskbar = snap.Handle;
        _units = units;
        Dpi = snap.Dpi;
        _lightTaskbar = snap.LightTheme;
        _layout = SpeedRenderer.Measure(Dpi, _units, screenRect.Height, _withPing);
        _screenRect = screenRect;

        // Computed once, because every variant ends up as a taskbar child placed in taskbar client
        // coordinates.
        var relative = ToParentClient(screenRect.Location);
        var failures = new List<string>();
        // Variants are tried in this order. On any exception the partial window is destroyed, the
        // message is kept for the final reason, and the next variant is tried.
        foreach (var v in new[] { Variant.LayeredChild, Variant.LayeredReparented, Variant.OpaqueChild })
        {
            try
            {
                // The opaque variant is skipped when the XAML content covers this rectangle,
                // because the child would sit hidden under it.
                if (v == Variant.OpaqueChild && TbNative.XamlBridgeCovers(_taskbar, screenRect))
                {
                    failures.Add("opaque child would be hidden under the XAML taskbar");
                    continue;
                }
                bool layered = v != Variant.OpaqueChild;
                int ex = (layered ? TbNative.WS_EX_LAYERED : 0) | TbNative.WS_EX_TOOLWINDOW | WS_EX_NOPARENTNOTIFY;
                const int style = TbNative.WS_CHILD | TbNative.WS_CLIPSIBLINGS;

                if (v == Variant.LayeredReparented)
                {
                    // Created as a top-level popup, then parented to the taskbar.
                    CreateHandle(new CreateParams { Caption = "NetworkSpeedMonitor.TaskbarBand", Style = unchecked((int)0x84000000), ExStyle = ex | TbNative.WS_EX_NOACTIVATE, X = screenRect.X, Y = screenRect.Y, Width = screenRect.Width, Height = screenRect.Height });
                    TbNative.SetParent(Handle, _taskbar);
                    // SetParent can fail without throwing, so the actual parent is checked and the
                    // last Win32 error goes into the failure reason.
                    if (TbNative.GetAncestor(Handle, TbNative.GA_PARENT) != _taskbar) throw new InvalidOperationException("SetParent failed: " + Marshal.GetLastWin32Error());
                }
                else
                {
                    CreateHandle(new CreateParams { Caption = "NetworkSpeedMonitor.TaskbarBand", Parent = _taskbar, Style = style, ExStyle = ex, X = relative.X, Y = relative.Y, Width = screenRect.Width, Height = screenRect.Height });
                }
                _layered = layered;
                // Method and _layered are recorded only after the handle exists, so Render and
                // PaintOpaque use the right path.
                Method = v;
                if (!layered) _opaqueBack = SampleTaskbarColor(screenRect);
                // The reparented popup is now a child as well, so all variants are positioned with
                // the same client coordinates and shown without activation.
                TbNative.SetWindowPos(Handle, TbNative.HWND_TOP, relative.X, relative.Y, screenRect.Width, screenRect.Height, TbNative.SWP_NOACTIVATE | TbNative.SWP_SHOWWINDOW);
                var got = TbNative.RectOf(Handle);
                // Placement must match exactly; any offset or size change counts as failure and
                // moves on to the next variant.
                if (got != screenRect) throw new InvalidOperationException($"window landed at {got}, expected {screenRect}");
                if (!Render()) throw new InvalidOperationException("render failed");
                return true;
            }
            catch (Exception ex)
            {
                _logger.LogDebug(ex, "Gömülü pencere varyantı başarısız: {Variant}", v);
                failures.Add($"{v}: {ex.Message}");
                DestroySafe();
            }
        }
        // Reached only when all three variants failed or were skipped; each one's reason is
        // listed, separated by semicolons.
        reason = "could not create band window (" + string.Join("; ", failures) + ")";
        return false;
    }

    public Variant Method { get; private set; }

    public void MoveTo(Rectangle screenRect, int dpi, bool lightTaskbar)
    {
        if (Handle == IntPtr.Zero) return;
        // A move that only changes position keeps the current layout; DPI, size or theme changes
        // force a new measurement.
        bool relayout = dpi != Dpi || screenRect.Size != _screenRect.Size || lightTaskbar != _lightTaskbar;
        Dpi = dpi;
        _lightTaskbar = lightTaskbar;
        _screenRect = screenRect;
        if (relayout) _layout = SpeedRenderer.Measure(Dpi, _units, screenRect.Height, _withPing);
        var p = ToParentClient(screenRect.Location);
        TbNative.SetWindowPos(Handle, TbNative.HWND_TOP, p.X, p.Y, screenRect.Width, screenRect.Height, TbNative.SWP_NOACTIVATE | TbNative.SWP_SHOWWINDOW);
        // Sampled after SetWindowPos so the colour comes from the band's new surroundings.
        if (!_layered) _opaqueBack = SampleTaskbarColor(screenRect);
        Render();
    }

    /// <summary>Screen→parent client, converted on each call since the taskbar layout can change.</summary>
    private Point ToParentClient(Point screen)
    {
        var p = new TbNative.POINT(screen.X, screen.Y);
        TbNative.MapWindowPoints(0, _taskbar, ref p, 1);
        return new Point(p.X, p.Y);
    }

    /// <summary>
    /// Reads one screen pixel 3 px left of the band at its vertical middle, with x clamped to 0.
    /// For example, a band at (10, 1040) with height 48 samples (7, 1064). GetPixel returns a
    /// COLORREF with red in the low byte. Its all-ones failure value, or any exception, gives
    /// black. The screen DC is always released.
    /// </summary>
    private static Color SampleTaskbarColor(Rectangle r)
    {
        nint dc = 0;
        try
        {
            dc = TbNative.GetDC(0);
            uint px = TbNative.GetPixel(dc, Math.Max(0, r.Left - 3), r.Top + r.Height / 2);
            return px == uint.MaxValue ? Color.Black : Color.FromArgb((int)(px & 0xFF), (int)((px >> 8) & 0xFF), (int)((px >> 16) & 0xFF));
        }
        catch { return Color.Black; }
        finally { if (dc != 0) TbNative.ReleaseDC(0, dc); }
    }

    public void SetSpeeds(FormattedSpeed down, FormattedSpeed up, string[] units, PingValue? ping = null, SparklineData? spark = null)
    {
        // Arrays are compared by reference, so a new array with the same contents still counts as
        // a unit change.
        bool unitsChanged = units != _units;
        // A non-null sparkline is compared with SameAs; a null one matches only a stored null.
        bool sparkSame = spark is null ? _spark is null : spark.SameAs(_spark);
        if (!unitsChanged && down == _down && up == _up && Nullable.Equals(ping, _ping) && sparkSame) return;
        _spark = spark;
        _down = down; _up = up; _units = units; _ping = ping;
        // Only a unit change needs a new layout here; new speeds, ping or sparkline are drawn into
        // the existing layout.
        if (unitsChanged) _layout = SpeedRenderer.Measure(Dpi, _units, _screenRect.Height, _withPing);
        Render();
    }

    /// <summary>Taskbar theme flipped: re-measure and repaint.</summary>
    public void RefreshStyle()
    {
        _lightTaskbar = TaskbarProbe.TaskbarUsesLightTheme();
        if (!_layered) _opaqueBack = SampleTaskbarColor(_screenRect);
        _layout = SpeedRenderer.Measure(Dpi, _units, _screenRect.Height, _withPing);
        Render();
    }

    private Bitmap? _surface;

    private Bitmap RenderBitmap(int w, int h)
    {
        // The cached surface is replaced only when the band size changes, so repeated renders
        // reuse one bitmap.
        if (_surface is null || _surface.Width != w || _surface.Height != h)
        {
            _surface?.Dispose();
            _surface = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        }
        var bmp = _surface;
        float scale = Dpi / 96f;
        var pal = SpeedPalette.ForTaskbar(_lightTaskbar);
        using (var g = Graphics.FromImage(bmp))
        {
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceCopy;
            // SourceCopy overwrites alpha too. The layered background uses alpha 1 rather than 0,
            // so every pixel still gets mouse input while staying nearly invisible.
            g.Clear(_layered ? Color.FromArgb(1, 0, 0, 0) : _opaqueBack);
            g.CompositingMode = System.Drawing.Drawing2D.CompositingMode.SourceOver;

            if (_hover)
            {
                g.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;
                // Inset and corner radius scale with DPI. At 144 DPI the scale is 1.5, giving pad
                // 6 and radius 6, so a 48 px band gets a fill from y = 6 with height 35.
                int pad = (int)Math.Round(4 * scale);
                using var path = Theme.RoundedRect(new Rectangle(0, pad, w - 1, h - 1 - pad * 2), (int)Math.Round(4 * scale));
                using var brush = new SolidBrush(pal.HoverFill);
                g.FillPath(brush, path);
            }
        }
        // Ping is passed only while the ping setting is on, even if a value was stored.
        SpeedRenderer.Render(bmp, new Rectangle(0, 0, w, h), _layout, _down, _up, pal, Dpi, _withPing ? _ping : null, _spark);
        return bmp;
    }

    private bool Render()
    {
        // Returns false without a handle, after disposal, or for an empty rectangle; TryCreate
        // treats false as a failed variant.
        if (Handle == IntPtr.Zero || _disposed) return false;
        int w = _screenRect.Width, h = _screenRect.Height;
        if (w <= 0 || h <= 0) return false;
        try
        {
            // The opaque variant only invalidates; the drawing itself happens in PaintOpaque
            // during WM_PAINT.
            if (!_layered) { TbNative.InvalidateRect(Handle, 0, false); return true; }
            bool ok = _painter.Update(Handle, RenderBitmap(w, h));
            if (!ok) _logger.LogDebug("UpdateLayeredWindow başarısız: {Err}", _painter.LastError);
            return ok;
        }
        catch (Exception ex)
        {
            _logger.LogDebug(ex, "Gömülü gösterge çizilemedi");
            return false;
        }
    }

    protected override void WndProc(ref Message m)
    {
        try
        {
            switch (m.Msg)
            {
                // Clicking the band does not activate it, so focus stays where it was.
                case TbNative.WM_MOUSEACTIVATE:
                    m.Result = (nint)TbNative.MA_NOACTIVATE;
                    return;
                // Reporting the whole window as client area makes mouse messages reach the cases
                // below.
                case TbNative.WM_NCHITTEST:
                    m.Result = (nint)TbNative.HTCLIENT;
                    return;
                case TbNative.WM_SETCURSOR:
                    TbNative.SetArrowCursor();
                    m.Result = (nint)1;
                    return;
                case TbNative.WM_ERASEBKGND:
                    // Erasing is suppressed for the opaque variant because PaintOpaque covers the
                    // whole band.
                    if (!_layered) { m.Result = (nint)1; return; }
                    break;
                case TbNative.WM_PAINT:
                    if (!_layered) PaintOpaque();
                    break;
                case TbNative.WM_MOUSEMOVE:
                    // A leave notification fires once per request, so it is armed again after each
                    // WM_MOUSELEAVE clears _tracking.
                    if (!_tracking)
                    {
                        var tme = new TbNative.TRACKMOUSEEVENT { cbSize = Marshal.SizeOf<TbNative.TRACKMOUSEEVENT>(), dwFlags = TbNative.TME_LEAVE, hwndTrack = Handle };
                        _tracking = TbNative.TrackMouseEvent(ref tme);
                    }
                    // Hover start is raised once per entry, not on every mouse move.
                    if (!_hover)
                    {
                        _hover = true;
                        Render();
                        HoverStarted?.Invoke(this, EventArgs.Empty);
                    }
                    break;
                case TbNative.WM_MOUSELEAVE:
                    _tracking = false;
                    if (_hover) { _hover = false; Render(); HoverEnded?.Invoke(this, EventArgs.Empty); }
                    break;
                case TbNative.WM_LBUTTONUP:
                    Clicked?.Invoke(this, EventArgs.Empty);
                    return;
                case TbNative.WM_RBUTTONUP:
                    // Passes the cursor's screen position so the menu can open where the click
                    // happened.
                    MenuRequested?.Invoke(this, Cursor.Position);
                    return;
            }
        }
        catch (Exception ex)
        {
            // A handler error is logged, and the message still goes on to the base handler below.
            _logger.LogDebug(ex, "Gömülü gösterge mesaj işleme hatası");
        }
        base.WndProc(ref m);
    }

    private void PaintOpaque()
    {
        try
        {
            // Draws the same bitmap as the layered path straight onto the window; errors are
            // swallowed so painting cannot throw out of WndProc.
            var bmp = RenderBitmap(_screenRect.Width, _screenRect.Height);
            using var g = Graphics.FromHwnd(Handle);
            g.DrawImageUnscaled(bmp, 0, 0);
        }
        catch { }
    }

    private void DestroySafe()
    {
        // Hides the window before destroying it. Errors are only logged, because this runs both
        // between failed variants and in Dispose.
        try { if (Handle != IntPtr.Zero) { TbNative.ShowWindow(Handle, 0); DestroyHandle(); } }
        catch (Exception ex) { _logger.LogDebug(ex, "Gömülü pencere yok edilemedi"); }
    }

    public void Dispose()
    {
        // Calling Dispose twice does nothing, and the _disposed flag also stops any later Render.
        if (_disposed) return;
        _disposed = true;
        DestroySafe();
        _painter.Dispose();
        _surface?.Dispose(); _surface = null;
    }
}
