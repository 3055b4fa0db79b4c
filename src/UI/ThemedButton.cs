/*
 * Paints a rounded button itself, either primary (filled with the theme accent) or secondary
 * (surface colour with a border). Colours come from Theme on each paint, so a theme switch only
 * needs a repaint. GetPreferredSize and OnPaint measure glyph and text with the same flags and the
 * same 8-pixel gap, so the auto-sized width matches what is drawn. The mouse overrides set hover
 * and pressed flags and invalidate, and OnPaint turns those flags into fill colours.
 */
using System.Drawing.Drawing2D;

namespace NetworkSpeedMonitor.UI;

/// <summary>
/// Temalı düğme: birincil (vurgu dolgulu) ya da ikincil (kenarlıklı), metnin solunda isteğe bağlı
/// Segoe MDL2 glifi. Renkler her çizimde <see cref="Theme"/>'den okunur.
/// </summary>
public sealed class ThemedButton : Button
{
    private readonly bool _primary;
    private string? _glyph;
    private bool _hover, _pressed;

    internal ThemedButton(string text, string? glyph, bool primary)
    {
        _primary = primary;
        _glyph = glyph;
        Text = text;
        Font = Theme.Body;
        AutoSize = true;
        Cursor = Cursors.Hand;
        UseVisualStyleBackColor = false;
        // UserPaint with AllPaintingInWmPaint hands all drawing to OnPaint, and ResizeRedraw
        // repaints whenever AutoSize changes the size.
        SetStyle(ControlStyles.UserPaint | ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer
               | ControlStyles.ResizeRedraw | ControlStyles.SupportsTransparentBackColor, true);
    }

    public void SetGlyph(string? glyph)
    {
        _glyph = glyph;
        Invalidate();
    }

    /// <summary>Glif, Segoe MDL2 yoksa bu makinede bulunan bir eşdeğerle çizilir; eşdeğeri yoksa çizilmez.</summary>
    private (string Text, Font Font)? GlyphToDraw => _glyph is not { Length: > 0 } gl ? null
        : Theme.HasIconFont ? (gl, Theme.Icons)
        : gl switch { "\uE706" => ("☀", Font), "\uE708" => ("☾", Font), _ => null };

    private const TextFormatFlags Flags = TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding;

    public override Size GetPreferredSize(Size proposedSize)
    {
        // 24 pixels of horizontal and 14 of vertical padding; with a 17-pixel font the button is
        // 31 high.
        int w = 24, h = Font.Height + 14;
        if (Text.Length > 0) w += TextRenderer.MeasureText(Text, Font, Size.Empty, Flags).Width;
        if (GlyphToDraw is { } gl) w += TextRenderer.MeasureText(gl.Text, gl.Font, Size.Empty, Flags).Width + (Text.Length > 0 ? 8 : 0);
        // A glyph-only button stays at least 4 pixels wider than it is high: a 16-pixel glyph
        // gives 24 + 16 = 40 against 31 + 4 = 35, so the width is 40.
        return new Size(Math.Max(w, h + 4), h);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Theme.BackOf(this));
        g.SmoothingMode = SmoothingMode.AntiAlias;
        Color fill, fore, border;
        if (_primary)
        {
            var baseFill = Enabled ? Theme.Accent : Theme.Blend(Theme.Accent, Theme.Surface, 0.55f);
            fill = _pressed ? Theme.Blend(baseFill, Theme.Surface, 0.25f) : _hover ? Theme.Blend(baseFill, Theme.Text, 0.1f) : baseFill;
            // Text on the accent fill is black in the dark theme and white in the light one.
            fore = Theme.IsDark ? Color.Black : Color.White;
            // The border equals the fill, so a primary button shows no separate outline.
            border = fill;
        }
        else
        {
            fill = _pressed ? Theme.Blend(Theme.Hover, Theme.Surface, 0.5f) : _hover ? Theme.Hover : Theme.Surface;
            fore = Enabled ? Theme.Text : Theme.TextMuted;
            border = Theme.Border;
        }
        // One pixel less than the size keeps the pen's right and bottom edges inside the control.
        using (var path = Theme.RoundedRect(new Rectangle(0, 0, Width - 1, Height - 1), 4))
        using (var b = new SolidBrush(fill))
        using (var pen = new Pen(border))
        {
            g.FillPath(b, path);
            g.DrawPath(pen, path);
        }

        // Glif + metin birlikte ortalanır.
        var gl = GlyphToDraw;
        int textW = Text.Length > 0 ? TextRenderer.MeasureText(g, Text, Font, Size.Empty, Flags).Width : 0;
        int glyphW = gl is { } measured ? TextRenderer.MeasureText(g, measured.Text, measured.Font, Size.Empty, Flags).Width : 0;
        int gap = glyphW > 0 && textW > 0 ? 8 : 0;
        // Centres glyph, gap and text as one block: a width of 100 with a 16-pixel glyph and
        // 50-pixel text gives left 13, so the text starts at 13 + 16 + 8 = 37.
        int left = (Width - textW - glyphW - gap) / 2;
        if (gl is { } drawn)
            TextRenderer.DrawText(g, drawn.Text, drawn.Font, new Rectangle(left, 0, glyphW, Height), fore, Flags | TextFormatFlags.VerticalCenter);
        if (textW > 0)
            TextRenderer.DrawText(g, Text, Font, new Rectangle(left + glyphW + gap, 0, textW + 1, Height), fore, Flags | TextFormatFlags.VerticalCenter);
        if (Focused && ShowFocusCues)
            ControlPaint.DrawFocusRectangle(g, new Rectangle(3, 3, Width - 6, Height - 6), fore, fill);
    }

    protected override void OnMouseEnter(EventArgs e) { _hover = true; Invalidate(); base.OnMouseEnter(e); }
    /// <summary>
    /// Leaving also clears pressed, so a press dragged off the button stops looking pressed; only
    /// the left button counts as a press.
    /// </summary>
    protected override void OnMouseLeave(EventArgs e) { _hover = _pressed = false; Invalidate(); base.OnMouseLeave(e); }
    protected override void OnMouseDown(MouseEventArgs e) { _pressed = e.Button == MouseButtons.Left; Invalidate(); base.OnMouseDown(e); }
    protected override void OnMouseUp(MouseEventArgs e) { _pressed = false; Invalidate(); base.OnMouseUp(e); }
}
