namespace NetworkSpeedMonitor.UI.Taskbar;

/// <summary>
/// The frame the hover popup and the quick flyout share: a small borderless topmost window with a
/// 1 px border, placed beside the bar. Sizes are logical px, scaled by <see cref="K"/>.
/// </summary>
internal abstract class TaskbarPopup : Form
{
    private Rectangle _anchor;

    protected TaskbarPopup()
    {
        AutoScaleMode = AutoScaleMode.None;
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.Manual;
        ShowInTaskbar = false;
        TopMost = true;
        SetStyle(ControlStyles.OptimizedDoubleBuffer | ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint
               | ControlStyles.ResizeRedraw, true);
    }

    protected float K { get; private set; } = 1f;

    protected override CreateParams CreateParams
    {
        get { var cp = base.CreateParams; cp.ExStyle |= TbNative.WS_EX_TOOLWINDOW; return cp; }
    }

    protected void SetAnchor(Rectangle anchor, int dpi)
    {
        _anchor = anchor;
        K = Math.Max(96, dpi) / 96f;
    }

    /// <summary>
    /// Above a bar in the lower half of its screen, below one in the upper half; right edges
    /// aligned; kept inside the working area.
    /// </summary>
    protected void Place(int logicalWidth, int logicalHeight)
    {
        int w = (int)Math.Round(logicalWidth * K), h = (int)Math.Round(logicalHeight * K), gap = (int)Math.Round(8 * K);
        var wa = Screen.FromRectangle(_anchor).WorkingArea;
        int y = _anchor.Top + _anchor.Height / 2 > wa.Top + wa.Height / 2 ? _anchor.Top - gap - h : _anchor.Bottom + gap;
        int x = Math.Max(wa.Left, Math.Min(_anchor.Right - w, wa.Right - w));
        Bounds = new Rectangle(x, Math.Max(wa.Top, Math.Min(y, wa.Bottom - h)), w, h);
    }

    protected override void OnPaintBackground(PaintEventArgs e)
    {
        e.Graphics.Clear(Theme.Surface);
        using var pen = new Pen(Theme.Border);
        e.Graphics.DrawRectangle(pen, 0, 0, Width - 1, Height - 1);
    }

    /// <summary>Text in a box of one line; Far aligns it right.</summary>
    protected static void Line(Graphics g, string s, Font f, Color c, RectangleF r, StringAlignment align = StringAlignment.Near)
    {
        using var br = new SolidBrush(c);
        using var sf = new StringFormat { Alignment = align, Trimming = StringTrimming.EllipsisCharacter, FormatFlags = StringFormatFlags.NoWrap };
        g.DrawString(s, f, br, r, sf);
    }
}
