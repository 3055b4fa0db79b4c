/*
 * Draws a row of single-choice segments on a rounded track and keeps the chosen index. Segment
 * rectangles are recomputed from the current text widths on every paint and every hit test, so the
 * painted layout, hover and clicks always agree. Mouse clicks, the Left and Right keys and code
 * all change the choice through the SelectedIndex setter. That setter is the one place that checks
 * the index, repaints and raises SelectedIndexChanged. The hover index is tracked separately and
 * reset to -1 when the pointer leaves.
 */
using System.Drawing.Drawing2D;

namespace NetworkSpeedMonitor.UI;

/// <summary>
/// Yan yana seçenek düğmeleri (tek seçim). Verilen diziyi saklar: çağıran dizinin elemanlarını
/// değiştirip Invalidate ettiğinde yeni metinler çizilir.
/// </summary>
public sealed class SegmentedControl : Control
{
    /// <summary>
    /// Text is read from this array each time the control measures or paints. A null element is
    /// treated as empty text.
    /// </summary>
    private readonly string[] _items;
    /// <summary>
    /// _hover is -1 when no segment is under the pointer. The constructor does not check _selected
    /// against the array, so a starting value out of range leaves no segment highlighted and no
    /// focus rectangle drawn.
    /// </summary>
    private int _selected, _hover = -1;

    public event EventHandler? SelectedIndexChanged;

    public SegmentedControl(string[] items, int selected)
    {
        _items = items;
        _selected = selected;
        Font = Theme.Body;
        TabStop = true;
        Cursor = Cursors.Hand;
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw | ControlStyles.Selectable, true);
        // The size is fitted to the texts only here. Later edits to the array's elements repaint
        // with the new text but do not resize the control.
        Size = GetPreferredSize(Size.Empty);
    }

    /// <summary>Değişince (koddan atansa da) <see cref="SelectedIndexChanged"/> yükselir; aralık dışı değer yok sayılır.</summary>
    public int SelectedIndex
    {
        get => _selected;
        set
        {
            // Returning early on an equal or out-of-range value means no event fires for a no-op,
            // and arrow-key stepping simply stops at either end.
            if (value == _selected || value < 0 || value >= _items.Length) return;
            _selected = value;
            Invalidate();
            // The event is raised after the new index is stored and a repaint is requested, so
            // handlers already read the new value.
            SelectedIndexChanged?.Invoke(this, EventArgs.Empty);
        }
    }

    /// <summary>
    /// These flags are shared by measuring and drawing, so the measured widths match the painted
    /// text. NoPrefix keeps '&amp;' literal.
    /// </summary>
    private const TextFormatFlags Flags = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;
    private const int Pad = 12;

    private int TextWidth(int i) => TextRenderer.MeasureText(_items[i] ?? "", Font, Size.Empty, Flags).Width;

    public override Size GetPreferredSize(Size proposedSize)
    {
        // The 4 px matches the 2-px inset on each side used by Segments. Each item adds its text
        // width plus Pad on both sides, so texts 40 and 60 px wide give 4 + 64 + 84 = 152.
        int w = 4;
        for (int i = 0; i < _items.Length; i++) w += TextWidth(i) + Pad * 2;
        return new Size(w, Font.Height + 12);
    }

    /// <summary>Bölümler metin genişliğiyle orantılıdır ve denetimin genişliğine yayılır.</summary>
    private Rectangle[] Segments()
    {
        var widths = Enumerable.Range(0, _items.Length).Select(i => TextWidth(i) + Pad * 2).ToArray();
        // k maps the natural widths onto the width that is left inside the insets. Max(1, …)
        // avoids dividing by zero when there are no items.
        float k = (Width - 4f) / Math.Max(1, widths.Sum());
        var r = new Rectangle[_items.Length];
        // x accumulates as a float and both edges of each segment are rounded from it, so
        // neighbouring segments share an edge without gaps. Example: Width 152 with natural widths
        // 64 and 84 gives k = 1, a segment at x 2 with width 64, and a segment at x 66 with width
        // 84.
        float x = 2;
        for (int i = 0; i < r.Length; i++)
        {
            float w = widths[i] * k;
            r[i] = new Rectangle((int)Math.Round(x), 2, (int)Math.Round(x + w) - (int)Math.Round(x), Height - 4);
            x += w;
        }
        return r;
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        // The background and the track are painted before the segments, so the selected and hover
        // fills sit on top of the track.
        g.Clear(Theme.BackOf(this));
        g.SmoothingMode = SmoothingMode.AntiAlias;
        using (var track = Theme.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 6))
        using (var b = new SolidBrush(Theme.SurfaceAlt))
        using (var pen = new Pen(Theme.BorderSubtle))
        {
            g.FillPath(b, track);
            g.DrawPath(pen, track);
        }
        var segs = Segments();
        for (int i = 0; i < segs.Length; i++)
        {
            bool sel = i == _selected;
            if (sel || i == _hover)
            {
                using var path = Theme.RoundedRect(segs[i], 4);
                // The selected fill blends the accent colour into the surface colour, at 0.28 in
                // dark mode and 0.14 otherwise. A segment that is only hovered gets the plain
                // hover colour.
                using var b = new SolidBrush(sel ? Theme.Blend(Theme.Surface, Theme.Accent, Theme.IsDark ? 0.28f : 0.14f) : Theme.Hover);
                g.FillPath(b, path);
                if (sel) { using var pen = new Pen(Theme.Border); g.DrawPath(pen, path); }
            }
            TextRenderer.DrawText(g, _items[i] ?? "", sel ? Theme.BodyBold : Font, segs[i], sel ? Theme.Text : Theme.TextMuted,
                Flags | TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter);
        }
        // The bounds check is needed because _selected can be outside the array when it was set in
        // the constructor.
        if (Focused && ShowFocusCues && _selected >= 0 && _selected < segs.Length)
            ControlPaint.DrawFocusRectangle(g, Rectangle.Inflate(segs[_selected], -2, -2));
    }

    /// <summary>
    /// Returns -1 for any point outside every segment, including the 2-px border around them.
    /// </summary>
    private int HitTest(Point p) => Array.FindIndex(Segments(), r => r.Contains(p));

    protected override void OnMouseDown(MouseEventArgs e)
    {
        base.OnMouseDown(e);
        // Taking focus on click lets the arrow keys work right after the mouse is used.
        Focus();
        // The pattern binds the hit index and accepts it only when it is 0 or greater, so clicks
        // on the border change nothing.
        if (e.Button == MouseButtons.Left && HitTest(e.Location) is var i and >= 0) SelectedIndex = i;
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        var i = HitTest(e.Location);
        // A repaint is requested only when the hovered segment actually changes, not on every
        // mouse move.
        if (i != _hover) { _hover = i; Invalidate(); }
    }

    protected override void OnMouseLeave(EventArgs e) { base.OnMouseLeave(e); _hover = -1; Invalidate(); }

    /// <summary>
    /// Left and Right are claimed as input keys so they reach OnKeyDown instead of moving focus to
    /// another control.
    /// </summary>
    protected override bool IsInputKey(Keys keyData) => keyData is Keys.Left or Keys.Right || base.IsInputKey(keyData);

    protected override void OnKeyDown(KeyEventArgs e)
    {
        base.OnKeyDown(e);
        // There is no bounds check here; the setter ignores -1 and values past the last item.
        if (e.KeyCode == Keys.Left) SelectedIndex = _selected - 1;
        else if (e.KeyCode == Keys.Right) SelectedIndex = _selected + 1;
    }

    /// <summary>
    /// Repaints on focus changes so the focus rectangle appears or disappears.
    /// </summary>
    protected override void OnGotFocus(EventArgs e) { base.OnGotFocus(e); Invalidate(); }
    protected override void OnLostFocus(EventArgs e) { base.OnLostFocus(e); Invalidate(); }
}
