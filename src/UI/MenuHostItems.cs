/*
 * Two non-selectable ToolStrip items draw custom content in a context menu: a rounded header card
 * with a logo, a title with a colored status dot, a live speed line and one or two caption lines,
 * and an upper-cased section caption. Both scale their pixel offsets by the owner's DPI relative
 * to 96. Each computes its size in GetPreferredSize from the same fonts and offsets that its
 * OnPaint uses, so a row or margin changed in one method must be changed in the other.
 */
using System;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;

namespace NetworkSpeedMonitor.UI;

/// <summary>
/// Rounded card at the top of the context menu holding the app name.
/// </summary>
public sealed class MenuHeaderItem : ToolStripItem
{
    public MenuHeaderItem() => AutoSize = true;

    public override bool CanSelect => false;

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Image? Logo { get; set; }

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Title { get; set; } = "Network Speed Monitor";

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Live { get; set; } = "";

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Summary { get; set; } = "";

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public string Detail { get; set; } = "";

    [DesignerSerializationVisibility(DesignerSerializationVisibility.Hidden)]
    public Color DotColor { get; set; } = Color.Gray;

    /// <summary>
    /// DPI below 96 is clamped to 96, and with no owner the factor is 1; at 144 DPI it is 1.5, so
    /// Px(12) gives 18.
    /// </summary>
    private float Scale => Math.Max(96, Owner is { } o ? Theme.DpiOf(o) : 96) / 96f;
    private int Px(float v) => (int)Math.Round(v * Scale);

    private Font? _fLive;
    /// <summary>
    /// Created on first use and reused for every measure and paint; Dispose releases it.
    /// </summary>
    private Font LiveFont => _fLive ??= new Font(Theme.Body.FontFamily, Theme.Body.Size + 0.5f, FontStyle.Regular);

    public override Size GetPreferredSize(Size constrainingSize)
    {
        // Width is the widest of these: the title plus room for the dot, the live text, a fixed
        // sample reading, the summary and the detail. The sample sets a minimum, so an empty or
        // short Live value still leaves room for a full-length reading.
        int tw = Math.Max(
            TextRenderer.MeasureText(Title, Theme.BodyBold, Size.Empty,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width + Px(14),
            Math.Max(TextRenderer.MeasureText(Live, LiveFont, Size.Empty,
                    TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width,
                Math.Max(TextRenderer.MeasureText("↓ 888,8 MB/s · ↑ 888,8 MB/s · 888 ms", LiveFont, Size.Empty,
                        TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width,
                    Math.Max(TextRenderer.MeasureText(Summary, Theme.Caption, Size.Empty,
                            TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width,
                        TextRenderer.MeasureText(Detail, Theme.Caption, Size.Empty,
                            TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width))));
        // The rows stack top padding, title, live line, summary and an optional detail line, then
        // bottom padding. The detail row counts only when Detail is non-empty, the same condition
        // OnPaint uses.
        int h = Px(12)
              + Theme.BodyBold.Height + Px(4)
              + LiveFont.Height + Px(2)
              + Theme.Caption.Height
              + (Detail.Length > 0 ? Theme.Caption.Height + Px(2) : 0)
              + Px(24);
        // Left margin, a 28-unit column for the 24-unit logo and its spacing, a gap, the text
        // width and a right margin.
        return new Size(Px(12) + Px(28) + Px(12) + tw + Px(20), h);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.SmoothingMode = SmoothingMode.AntiAlias;

        // The card is inset from the item bounds, more on the right (8) than the left (2) and more
        // on top (4) than the bottom (2).
        var rect = new Rectangle(Px(2), Px(4), Width - Px(8), Height - Px(6));
        using (var path = Theme.RoundedRect(rect, Px(6)))
        using (var bg = new SolidBrush(Theme.Blend(Theme.Surface, Theme.Hover, 0.55f)))
            g.FillPath(bg, path);

        int pad = rect.Left + Px(10);
        int y = rect.Top + Px(8);
        int size = Px(24);

        if (Logo != null)
        {
            g.InterpolationMode = InterpolationMode.HighQualityBicubic;
            g.DrawImage(Logo, new Rectangle(pad, y, size, size));
        }

        int tx = pad + size + Px(10);
        int tw = rect.Right - tx - Px(8);

        // Row 1 – title + live dot
        int lineH = Theme.BodyBold.Height;
        TextRenderer.DrawText(g, Title, Theme.BodyBold,
            new Rectangle(tx, y, tw - Px(14), lineH), Theme.Text,
            TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);

        // Capped at the width the title was drawn into, so the dot follows the visible text, or
        // the ellipsis when the title is truncated.
        int titleW = Math.Min(tw - Px(14),
            TextRenderer.MeasureText(g, Title, Theme.BodyBold, Size.Empty,
                TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding).Width);

        int dot = Px(8);
        using (var db = new SolidBrush(DotColor))
            g.FillEllipse(db, tx + titleW + Px(7), y + (lineH - dot) / 2f, dot, dot);

        y += lineH + Px(4);

        // Row 2 – live speed strip
        TextRenderer.DrawText(g, Live, LiveFont,
            new Rectangle(tx, y, tw, LiveFont.Height), Theme.Text,
            TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        y += LiveFont.Height + Px(2);

        // Row 3 – summary
        TextRenderer.DrawText(g, Summary, Theme.Caption,
            new Rectangle(tx, y, tw, Theme.Caption.Height), Theme.TextMuted,
            TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);

        // The detail row is drawn only when there is detail text, which matches the extra height
        // reserved in GetPreferredSize.
        if (Detail.Length > 0)
        {
            y += Theme.Caption.Height + Px(2);
            TextRenderer.DrawText(g, Detail, Theme.Caption,
                new Rectangle(tx, y, tw, Theme.Caption.Height), Theme.TextMuted,
                TextFormatFlags.SingleLine | TextFormatFlags.EndEllipsis | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        }
    }

    protected override void Dispose(bool disposing)
    {
        // Only the lazily created font is released here; Logo is not disposed by this item.
        if (disposing) _fLive?.Dispose();
        base.Dispose(disposing);
    }
}

/// <summary>
/// Upper-case section heading.
/// </summary>
public sealed class MenuCaptionItem : ToolStripItem
{
    public MenuCaptionItem(string text)
    {
        Text = text;
        AutoSize = true;
    }

    public override bool CanSelect => false;

    private float Scale => Math.Max(96, Owner is { } o ? Theme.DpiOf(o) : 96) / 96f;

    public override Size GetPreferredSize(Size constrainingSize)
    {
        // Upper-casing uses the current UI culture, as OnPaint does, so the measured width matches
        // the drawn text.
        var sz = TextRenderer.MeasureText(Text?.ToUpper(System.Globalization.CultureInfo.CurrentUICulture) ?? "", Theme.Caption, Size.Empty,
            TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
        // These offsets truncate instead of rounding, unlike Px in the header. At 1.25 scale, 24
        // gives 30 and 8 gives 10.
        return new Size(sz.Width + (int)(24 * Scale), sz.Height + (int)(8 * Scale));
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        // Text starts 14 units in from the left, and the width leaves 20 units of horizontal
        // margin in total.
        var r = new Rectangle((int)(14 * Scale), (int)(4 * Scale), Width - (int)(20 * Scale), Height - (int)(4 * Scale));
        TextRenderer.DrawText(e.Graphics, Text?.ToUpper(System.Globalization.CultureInfo.CurrentUICulture) ?? "", Theme.Caption, r,
            Theme.Blend(Theme.TextMuted, Theme.Surface, 0.15f),
            TextFormatFlags.SingleLine | TextFormatFlags.NoPrefix | TextFormatFlags.NoPadding);
    }
}
