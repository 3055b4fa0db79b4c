using System.Drawing.Imaging;

namespace NetworkSpeedMonitor.UI.Taskbar;

/// <summary>
/// The readout in a small borderless topmost window, docked at the screen edge the taskbar runs
/// along, in the tray corner. Used when the band cannot be embedded, or when chosen.
/// </summary>
internal sealed class FloatingTaskbarBar : Form, ITaskbarSurface
{
    private const int BarHeight = 40;   // logical px

    private FormattedSpeed _down = new("0", "Kbps"), _up = new("0", "Kbps");
    private string[] _units = SpeedFormatter.BitUnits;
    private PingValue? _ping;
    private SparklineData? _spark;
    private SpeedRenderer.Layout _layout;
    private bool _hover;

    public event EventHandler? Clicked;
    public event EventHandler<Point>? MenuRequested;
    public event EventHandler? HoverStarted;
    public event EventHandler? HoverEnded;

    public FloatingTaskbarBar()
    {
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        Text = S.TbFallbackTitle;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.ResizeRedraw, true);
    }

    protected override bool ShowWithoutActivation => true;
    protected override CreateParams CreateParams
    {
        // WS_EX_TOOLWINDOW | WS_EX_NOACTIVATE: not in Alt+Tab, a click does not take the focus.
        get { var cp = base.CreateParams; cp.ExStyle |= TbNative.WS_EX_TOOLWINDOW | TbNative.WS_EX_NOACTIVATE; return cp; }
    }

    public Rectangle ScreenBounds => Bounds;
    public int Dpi { get; private set; } = 96;

    public void ShowDocked()
    {
        DockAtEdge();
        Show();
    }

    /// <summary>
    /// Sizes the bar for the readout and puts it in the tray corner of the taskbar's edge, inside
    /// the working area. With no shell taskbar (Mono) the edge is TaskbarEdge's default, the bottom.
    /// </summary>
    private void DockAtEdge()
    {
        Dpi = Theme.DpiOf(this);
        float k = Math.Max(96, Dpi) / 96f;
        int h = (int)Math.Round(BarHeight * k);
        _layout = SpeedRenderer.Measure(Dpi, _units, h, _ping.HasValue);
        int w = _layout.Width + (int)Math.Round(8 * k);

        var snap = TaskbarProbe.Read(IsHandleCreated ? Handle : IntPtr.Zero);
        var screen = snap is null ? Screen.PrimaryScreen : Screen.FromRectangle(snap.Rect);
        var edge = snap is null ? default : TaskbarPlacement.EdgeOf(snap.Rect, screen.Bounds);
        var wa = screen.WorkingArea;
        Bounds = new Rectangle(edge == TaskbarEdge.Left ? wa.Left : wa.Right - w,
                               edge == TaskbarEdge.Top ? wa.Top : wa.Bottom - h, w, h);
    }

    public void SetSpeeds(FormattedSpeed down, FormattedSpeed up, string[] units, PingValue? ping = null, SparklineData? spark = null)
    {
        // Units or the ping column change the width: the bar is measured and docked again.
        bool relayout = units != _units || ping.HasValue != _ping.HasValue;
        bool sparkSame = spark is null ? _spark is null : spark.SameAs(_spark);
        if (!relayout && down == _down && up == _up && Nullable.Equals(ping, _ping) && sparkSame) return;
        _down = down; _up = up; _units = units; _ping = ping; _spark = spark;
        // What the bar shows, for screen readers.
        AccessibleName = $"↓ {down.Value} {down.Unit} ↑ {up.Value} {up.Unit}" + (ping is { } p ? " · " + p.Text : "");
        if (relayout) DockAtEdge();
        Invalidate();
    }

    public void RefreshStyle()
    {
        DockAtEdge();
        Invalidate();
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        int w = ClientSize.Width, h = ClientSize.Height;
        if (w <= 0 || h <= 0) return;
        using var bmp = new Bitmap(w, h, PixelFormat.Format32bppPArgb);
        using (var g = Graphics.FromImage(bmp))
        {
            g.Clear(_hover ? Theme.Hover : Theme.SurfaceAlt);
            using var pen = new Pen(Theme.Border);
            g.DrawRectangle(pen, 0, 0, w - 1, h - 1);
        }
        SpeedRenderer.Render(bmp, new Rectangle(0, 0, w, h), _layout, _down, _up, SpeedPalette.ForAppTheme(), Dpi, _ping, _spark);
        e.Graphics.DrawImageUnscaled(bmp, 0, 0);
    }

    protected override void OnMouseEnter(EventArgs e)
    {
        base.OnMouseEnter(e);
        _hover = true;
        Invalidate();
        HoverStarted?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = false;
        Invalidate();
        HoverEnded?.Invoke(this, EventArgs.Empty);
    }

    protected override void OnMouseUp(MouseEventArgs e)
    {
        base.OnMouseUp(e);
        if (e.Button == MouseButtons.Left) Clicked?.Invoke(this, EventArgs.Empty);
        else if (e.Button == MouseButtons.Right) MenuRequested?.Invoke(this, Cursor.Position);
    }
}
