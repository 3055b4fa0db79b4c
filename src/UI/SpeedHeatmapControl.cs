using System.Globalization;

namespace NetworkSpeedMonitor.UI;

/// <summary>
/// Gün x saat ısı haritası: hücre rengi ortalama indirme hızının en yüksek hücreye oranıyla
/// koyulaşır, sığarsa değer hücreye yazılır; üzerine gelince S.HeatTip. Veri yoksa EmptyText.
/// </summary>
public sealed class SpeedHeatmapControl : Control
{
    private readonly ToolTip _tip = new();
    private HeatmapData? _data;
    private (int Day, int Hour) _hover = (-1, -1);
    private string _emptyText = "";

    public SpeedHeatmapControl()
    {
        // Double buffering with full repaint on resize, because every cell's size depends on the
        // control's size.
        SetStyle(ControlStyles.AllPaintingInWmPaint | ControlStyles.OptimizedDoubleBuffer | ControlStyles.ResizeRedraw | ControlStyles.UserPaint, true);
        Font = Theme.Caption;
    }

    public string EmptyText { get => _emptyText; set { _emptyText = value; Invalidate(); } }

    /// <summary>
    /// Clearing the hover cell makes the next mouse move show a tooltip for the new data, even over
    /// the same cell.
    /// </summary>
    public void SetData(HeatmapData data) { _data = data; _hover = (-1, -1); Invalidate(); }

    /// <summary>Gün etiketleri solda, saat etiketleri altta; kalan alan 7 x 24 hücre.</summary>
    private (Rectangle Grid, int LabelW, int LabelH) Areas(Graphics g)
    {
        var names = CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames;
        // Label width follows the widest abbreviated day name in the current culture, plus an 8 px
        // gap.
        var labelW = names.Max(n => TextRenderer.MeasureText(g, n, Font).Width) + 8;
        var labelH = Font.Height + 6;
        // The grid keeps at least 24 x 7 px, so OnMouseMove never divides by a zero width or
        // height.
        return (new Rectangle(labelW, 4, Math.Max(24, Width - labelW - 8), Math.Max(7, Height - labelH - 8)), labelW, labelH);
    }

    private static Rectangle Cell(Rectangle grid, int day, int hour)
    {
        // Edges come from integer division of the whole width, so rounding spreads evenly. For a
        // width of 100, hour 0 covers 0 to 4 and hour 1 covers 4 to 8. The -2 below leaves a gap
        // between cells.
        int x0 = grid.X + grid.Width * hour / 24, x1 = grid.X + grid.Width * (hour + 1) / 24;
        int y0 = grid.Y + grid.Height * day / 7, y1 = grid.Y + grid.Height * (day + 1) / 7;
        return new Rectangle(x0, y0, x1 - x0 - 2, y1 - y0 - 2);
    }

    protected override void OnPaint(PaintEventArgs e)
    {
        var g = e.Graphics;
        g.Clear(Theme.Surface);
        if (_data is null || _data.IsEmpty)
        {
            TextRenderer.DrawText(g, EmptyText, Theme.Body, ClientRectangle, Theme.TextMuted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
            return;
        }
        var (grid, labelW, labelH) = Areas(g);
        var names = CultureInfo.CurrentCulture.DateTimeFormat.AbbreviatedDayNames;
        var hourW = TextRenderer.MeasureText(g, "00", Font).Width + 4;
        var valueW = TextRenderer.MeasureText(g, "000", Font).Width + 2;
        for (var d = 0; d < 7; d++)
        {
            var row = Cell(grid, d, 0);
            // Row order comes from _data.Days, not from the culture. The cast indexes
            // AbbreviatedDayNames, which starts at Sunday.
            TextRenderer.DrawText(g, names[(int)_data.Days[d]], Font, new Rectangle(0, row.Y, labelW - 6, row.Height), Theme.TextMuted,
                TextFormatFlags.Right | TextFormatFlags.VerticalCenter);
            for (var h = 0; h < 24; h++)
            {
                var c = Cell(grid, d, h);
                var n = _data.Count[d, h];
                // Boş hücre soluk zemin; dolu hücre Download rengine, en hızlı hücrede tam tona varır.
                var t = n == 0 ? 0f : (float)(0.2 + 0.8 * _data.Avg[d, h] / Math.Max(_data.Max, 0.001));
                // With Avg 50 and Max 100, t = 0.2 + 0.8 * 0.5 = 0.6. Max is floored at 0.001, so
                // all-zero data does not divide by zero.
                var fill = n == 0 ? Theme.SurfaceAlt : Theme.Blend(Theme.SurfaceAlt, Theme.Download, t);
                using (var b = new SolidBrush(fill)) g.FillRectangle(b, c);
                // The value is written only when the cell fits "000". It is drawn in white above t
                // 0.6 to contrast with the darker fill.
                if (n > 0 && c.Width >= valueW)
                    TextRenderer.DrawText(g, _data.Avg[d, h].ToString("0", CultureInfo.CurrentCulture), Font, c,
                        t > 0.6f ? Color.White : Theme.Text, TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.NoPadding);
            }
        }
        // Saat etiketleri: sığdığı kadar sık (her saat, ya da 2/3/6 saatte bir).
        var step = new[] { 1, 2, 3, 6 }.FirstOrDefault(s => grid.Width * s / 24 >= hourW);
        // If no step of 6 h or less fits, labels appear every 12 h, so only 00 and 12 are shown.
        if (step == 0) step = 12;
        for (var h = 0; h < 24; h += step)
        {
            // The bottom row's cells supply the x positions of the hour labels.
            var c = Cell(grid, 6, h);
            TextRenderer.DrawText(g, h.ToString("00"), Font, new Rectangle(c.X, grid.Bottom + 2, c.Width, labelH), Theme.TextMuted,
                TextFormatFlags.HorizontalCenter | TextFormatFlags.Top);
        }
    }

    protected override void OnMouseMove(MouseEventArgs e)
    {
        base.OnMouseMove(e);
        if (_data is null || _data.IsEmpty) return;
        // Areas measures text, so a Graphics is needed to get the same grid that OnPaint used.
        using var g = CreateGraphics();
        var (grid, _, _) = Areas(g);
        var hit = (-1, -1);
        if (grid.Contains(e.Location))
            hit = ((e.Y - grid.Y) * 7 / grid.Height, (e.X - grid.X) * 24 / grid.Width);
        // The tooltip is shown again only when the cell changes, not on every pixel of movement.
        if (hit == _hover) return;
        _hover = hit;
        if (hit.Item1 < 0) { _tip.Hide(this); return; }
        var (d, h) = hit;
        var day = CultureInfo.CurrentCulture.DateTimeFormat.DayNames[(int)_data.Days[d]];
        _tip.Show(_data.Count[d, h] == 0 ? S.HeatTipEmpty(day, h) : S.HeatTip(day, h, _data.Avg[d, h], _data.Count[d, h]),
            this, e.X + 12, e.Y + 18);
    }

    protected override void OnMouseLeave(EventArgs e)
    {
        base.OnMouseLeave(e);
        _hover = (-1, -1);
        _tip.Hide(this);
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _tip.Dispose();
        base.Dispose(disposing);
    }
}
