/*
 * Draws a two-line download/upload speed readout into a bitmap, with an optional ping indicator
 * and a sparkline behind the text. Measure picks a font size that fits a height limit and computes
 * pixel column widths into a Layout. Render centers that Layout in the given bounds, draws the
 * sparkline first, then an arrow and text for each line, then the ping block. All text goes
 * through TextSink, which either draws with GDI+ at once or queues runs that are written in one
 * pixel lock after the Graphics is disposed. FontCache and MeasureBmp are static and shared, so
 * each access is locked.
 */
using System.Drawing.Drawing2D;
using System.Drawing.Text;

namespace NetworkSpeedMonitor.UI.Taskbar;

public static class SpeedRenderer
{
    /// <summary>
    /// Keyed by family and size in quarter pixels, so sizes that round to the same quarter share
    /// one Font instance.
    /// </summary>
    private static readonly Dictionary<(string family, int pxFixed), Font> FontCache = [];

    /// <summary>
    /// Converts points to pixels with dpi clamped to at least 96; 9pt gives 12px at 96 dpi and 18px
    /// at 144 dpi.
    /// </summary>
    public static float BaseFontPx(int dpi, float pt = 9f)
    {
        return pt * Math.Max(96, dpi) / 72f;
    }

    private static Font FontPx(string family, float px)
    {
        // Quantizes to quarter pixels, e.g. 12.1px becomes key 48 and a 12.0px font.
        int key = (int)Math.Round(px * 4);
        lock (FontCache)
        {
            if (!FontCache.TryGetValue((family, key), out Font? f))
                FontCache[(family, key)] = f = new Font(family, key / 4f, FontStyle.Regular, GraphicsUnit.Pixel);
            return f;
        }
    }

    private static readonly StringFormat Typo = CreateFormat();
    /// <summary>
    /// Exists only so Measure can get a Graphics to measure with; Measure locks it because the
    /// Graphics is per call but the bitmap is shared.
    /// </summary>
    private static readonly Bitmap MeasureBmp = new(1, 1);

    private static StringFormat CreateFormat()
    {
        StringFormat f = (StringFormat)StringFormat.GenericTypographic.Clone();
        // MeasureTrailingSpaces makes trailing spaces count toward measured width, and NoWrap
        // keeps every run on a single line.
        f.FormatFlags |= StringFormatFlags.NoClip | StringFormatFlags.MeasureTrailingSpaces | StringFormatFlags.NoWrap;
        return f;
    }

    /// <summary>
    /// Measure and Render both apply these hints so that measured GDI+ widths match what is later
    /// drawn.
    /// </summary>
    private static void ApplyHints(Graphics g)
    {
        g.SmoothingMode = SmoothingMode.AntiAlias;
        g.PixelOffsetMode = PixelOffsetMode.HighQuality;
        g.TextRenderingHint = TextRenderingHint.AntiAlias;
        g.TextContrast = 0;
        g.CompositingQuality = CompositingQuality.HighQuality;
    }

    /// <summary>
    /// Columns run left to right as Pad, Arrow, Gap1, ValueCol, Gap2, UnitCol, PingGap, PingCol,
    /// Pad, over two rows of LineH pixels.
    /// </summary>
    public readonly record struct Layout(
        float FontPx,
        float Pad,
        float Arrow,
        float Gap1,
        float ValueCol,
        float Gap2,
        float UnitCol,
        float LineH,
        float PingGap = 0f,
        float PingCol = 0f,
        TextRenderOptions? Options = null)
    {
        public bool HasPing => PingCol > 0f;
        /// <summary>
        /// At 96 dpi without ping this is 5+7+4+ValueCol+3+UnitCol+5, rounded up.
        /// </summary>
        public int Width => (int)Math.Ceiling(Pad + Arrow + Gap1 + ValueCol + Gap2 + UnitCol + PingGap + PingCol + Pad);
        public int ContentHeight => (int)Math.Ceiling(LineH * 2);
        public TextRenderOptions Text => Options ?? TextRenderOptions.Default;
    }

    /// <summary>
    /// units must be non-empty, since Max throws on an empty array; the returned Layout must be
    /// passed to Render with the same dpi for positions to line up.
    /// </summary>
    public static Layout Measure(int dpi, string[] units, int maxHeight = int.MaxValue, bool withPing = false, TextRenderOptions? options = null)
    {
        TextRenderOptions o = options ?? TextRenderOptions.Default;
        float scale = Math.Max(96, dpi) / 96f;
        float sz = BaseFontPx(dpi, o.SizePt);
        // Modes other than GdiPlus render at a whole pixel size, so the starting size is rounded and
        // the loop below steps by 1px; GdiPlus steps by 0.5px.
        if (o.Mode != TextAntialias.GdiPlus)
            sz = MathF.Round(sz);
        // The shrink loop stops here even if the text still does not fit maxHeight.
        float min = 7f * Math.Max(96, dpi) / 72f;               // never below 7pt
        lock (MeasureBmp)
        using (Graphics g = Graphics.FromImage(MeasureBmp))
        {
            ApplyHints(g);
            TextSink t;
            float lh;
            while (true)
            {
                t = new TextSink(o, sz, g);
                // Rows are packed at 92% of the font's natural line height.
                lh = t.LineHeight * 0.92f;
                // Fits when two rows plus a 2px scaled margin fit; with maxHeight 30 at 96 dpi, lh
                // must be at most 14.
                if (lh * 2f + 2f * scale <= maxHeight || sz <= min) break;
                sz -= o.Mode == TextAntialias.GdiPlus ? 0.5f : 1f;
            }
            float vcol = 0f;
            // Each digit is substituted into the widest template because digits can differ in
            // width, and the column takes the largest result.
            foreach (char d in "0123456789")
                vcol = Math.Max(vcol, t.Width(SpeedFormatter.WidestTemplateFor(units).Replace('0', d)));
            float ucol = units.Max(t.Width);
            float pingCol = 0f, pingGap = 0f;
            if (withPing)
            {
                float pcol = 0f;
                // Sizes the ping text as three repeats of each digit plus " ms" and keeps the
                // widest.
                foreach (char d in "0123456789")
                    pcol = Math.Max(pcol, t.Width(new string(d, 3) + " ms"));
                pingGap = 11f * scale;                 // separator + breathing room
                // Covers the 6px dot and the 4px gap DrawPing puts before the text, plus the text
                // width.
                pingCol = (float)Math.Ceiling(6 * scale + 4 * scale + pcol);
            }
            return new Layout(sz,
                Pad: 5 * scale, Arrow: 7 * scale, Gap1: 4 * scale,
                ValueCol: (float)Math.Ceiling(vcol), Gap2: 3 * scale,
                UnitCol: (float)Math.Ceiling(ucol), LineH: lh,
                PingGap: pingGap, PingCol: pingCol, Options: o);
        }
    }

    public static void Render(Bitmap target, Rectangle bounds, Layout l, FormattedSpeed down, FormattedSpeed up,
        SpeedPalette pal, float dpi, PingValue? ping = null, SparklineData? spark = null)
    {
        float scale = Math.Max(96f, dpi) / 96f;
        TextSink t;
        using (Graphics g = Graphics.FromImage(target))
        {
            ApplyHints(g);
            t = new TextSink(l.Text, l.FontPx, g);
            float total = l.LineH * 2;
            // Snap the origin to the pixel grid so odd-sized panels don't smear
            // crisp 1-px strokes across two pixel columns.
            float y0 = SnapAndHeaderLines.Snap(bounds.Top + (bounds.Height - total) / 2f);
            float x0 = SnapAndHeaderLines.Snap(bounds.Left + (bounds.Width - l.Width) / 2f);

            // Drawn before the arrows and text so they paint over it.
            if (spark != null)
                DrawSparkline(g, spark, pal, bounds, l, x0, y0, total, scale);

            DrawLine(g, t, l, x0, y0, down, pal.Down, pal, scale, true);
            // The second row's top is snapped on its own so both rows start on whole pixels.
            DrawLine(g, t, l, x0, SnapAndHeaderLines.Snap(y0 + l.LineH), up, pal.Up, pal, scale, false);
            if (l.HasPing && ping.HasValue)
            {
                DrawPing(g, t, l, x0, y0, total, ping.GetValueOrDefault(), pal, scale);
            }
        }
        // Runs queued by non-GdiPlus modes are written here, after the Graphics over target has
        // been disposed.
        t.Flush(target);
    }

    /// <summary>
    /// Spans the speed columns plus half a Pad on each side, excluding the ping block, clipped to
    /// bounds.
    /// </summary>
    private static void DrawSparkline(Graphics g, SparklineData d, SpeedPalette pal, Rectangle bounds,
        Layout l, float x0, float top, float total, float s)
    {
        // dark is true when the text color's brightness is below 0.5; it selects the alpha values
        // for fill and lines.
        bool dark = pal.Text.GetBrightness() < 0.5f;
        int x1 = (int)SnapAndHeaderLines.Snap(x0 + l.Pad * 0.5f);
        int x2 = (int)SnapAndHeaderLines.Snap(x0 + l.Pad + l.Arrow + l.Gap1 + l.ValueCol + l.Gap2 + l.UnitCol
                                     + l.Pad * 0.5f);
        int y1 = (int)SnapAndHeaderLines.Snap(top), y2 = (int)SnapAndHeaderLines.Snap(top + total);
        x1 = Math.Max(x1, bounds.Left); x2 = Math.Min(x2, bounds.Right);
        y1 = Math.Max(y1, bounds.Top); int y2c = Math.Min(y2, bounds.Bottom);
        int w = x2 - x1, h = y2c - y1;
        // Areas narrower than 8px or shorter than 6px get no sparkline.
        if (w < 8 || h < 6) return;
        // One shared maximum puts both series on the same vertical scale.
        double max = SparklineMath.ScaleMax(d.Down, d.Up);
        var dp = SparklineMath.Points(d.Down, max, w, h);
        var up = SparklineMath.Points(d.Up, max, w, h);
        if (dp.Length < 2 && up.Length < 2) return;

        // A separate premultiplied layer lets the fade touch only the curves before they are
        // blended onto g.
        using var layer = new Bitmap(w, h, System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        using (Graphics pg = Graphics.FromImage(layer))
        {
            pg.SmoothingMode = SmoothingMode.AntiAlias;
            pg.PixelOffsetMode = PixelOffsetMode.Half;
            // Stroke width is a whole number of pixels and never below 1.
            float lw = Math.Max(1f, MathF.Round(s));

            // Download: filled spline with a matching top line.
            if (SparklineMath.HasData(d.Down) && dp.Length >= 2)
            {
                using (var gp = new GraphicsPath())
                {
                    gp.AddCurve(dp, 0.35f);
                    // Drops from the last point to the layer bottom, runs back under the first
                    // point, and closes to make the filled area.
                    gp.AddLine(dp[^1], new PointF(dp[^1].X, h));
                    gp.AddLine(new PointF(dp[^1].X, h), new PointF(dp[0].X, h));
                    gp.CloseFigure();
                    using var fill = new SolidBrush(Color.FromArgb(SparklineMath.Alpha(dark, false), pal.Down));
                    pg.FillPath(fill, gp);
                    using var topLine = new Pen(Color.FromArgb(SparklineMath.TopLineAlpha(dark), pal.Down), lw)
                    { LineJoin = LineJoin.Round };
                    pg.DrawCurve(topLine, dp, 0.35f);
                }
            }
            // Upload: curve only.
            if (SparklineMath.HasData(d.Up) && up.Length >= 2)
            {
                using var pen = new Pen(Color.FromArgb(SparklineMath.Alpha(dark, true), pal.Up), lw)
                { LineJoin = LineJoin.Round };
                pg.DrawCurve(pen, up, 0.35f);
            }
        }
        ApplyHorizontalFade(layer);
        // Save/Restore keeps the compositing mode change from reaching the arrows and text drawn
        // afterwards.
        GraphicsState st = g.Save();
        try
        {
            g.CompositingMode = CompositingMode.SourceOver;      // blend into the background
            g.DrawImageUnscaled(layer, x1, y1);
        }
        finally { g.Restore(st); }
    }

    // Multiplies every covered pixel's premultiplied channels by its horizontal fade factor.
    private static void ApplyHorizontalFade(Bitmap layer)
    {
        int w = layer.Width, h = layer.Height;
        var data = layer.LockBits(new Rectangle(0, 0, w, h),
            System.Drawing.Imaging.ImageLockMode.ReadWrite,
            System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
        try
        {
            // buf holds every row of the locked layer, so one copy in and one copy out cover the
            // whole bitmap.
            byte[] buf = new byte[Math.Abs(data.Stride) * h];
            System.Runtime.InteropServices.Marshal.Copy(data.Scan0, buf, 0, buf.Length);
            for (int x = 0; x < w; x++)
            {
                float f = SparklineMath.FadeFactor(x, w);
                for (int y = 0; y < h; y++)
                {
                    // Four bytes per pixel; scaling alpha along with the color channels keeps the
                    // premultiplied values consistent.
                    int i = y * data.Stride + x * 4;
                    buf[i + 0] = (byte)(buf[i + 0] * f);
                    buf[i + 1] = (byte)(buf[i + 1] * f);
                    buf[i + 2] = (byte)(buf[i + 2] * f);
                    buf[i + 3] = (byte)(buf[i + 3] * f);
                }
            }
            System.Runtime.InteropServices.Marshal.Copy(buf, 0, data.Scan0, buf.Length);
        }
        finally { layer.UnlockBits(data); }
    }

    private static void DrawPing(Graphics g, TextSink t, Layout l, float x0, float top, float total,
        PingValue p, SpeedPalette pal, float s)
    {
        // Ping block starts after all speed columns and PingGap.
        float pingX = x0 + l.Pad + l.Arrow + l.Gap1 + l.ValueCol + l.Gap2 + l.UnitCol + l.PingGap;
        float cy = top + total / 2f;
        // Hairline separator between the speed block and the ping block.
        float sepX = SnapAndHeaderLines.Snap(pingX - l.PingGap / 2f) + 0.5f;
        using (var sep = new Pen(Color.FromArgb(70, pal.Muted), Math.Max(1f, MathF.Round(s))))
            g.DrawLine(sep, sepX, MathF.Round(cy - total * 0.32f), sepX, MathF.Round(cy + total * 0.32f));
        float d = MathF.Round(6 * s);
        float dx = SnapAndHeaderLines.Snap(pingX);
        float dy = SnapAndHeaderLines.Snap(cy - d / 2f);
        using (var br = new SolidBrush(pal.DotColor(p.Level)))
            g.FillEllipse(br, dx, dy, d, d);
        // Text starts after the dot plus a 4px scaled gap and is vertically centered;
        // HealthLevel.None uses the muted color.
        t.Text(p.Text, dx + d + 4 * s, cy - l.LineH / 2f, p.Level == HealthLevel.None ? pal.Muted : pal.Text);
    }

    private sealed class TextSink
    {
        private TextRenderOptions o;
        private Graphics g;
        private readonly bool _gdi;
        private readonly int _ipx;
        private readonly Font? _f;
        public readonly List<(string S, int X, int Y, Color C)> Runs = [];

        public TextSink(TextRenderOptions o, float px, Graphics g)
        {
            this.o = o; this.g = g;
            // _gdi is true for every mode except TextAntialias.GdiPlus; those modes measure and draw
            // through GdiText at the integer size _ipx and queue their text for Flush, while
            // TextAntialias.GdiPlus uses a cached GDI+ Font drawn straight onto g.
            _gdi = o.Mode != TextAntialias.GdiPlus;
            // Rounded to whole pixels with a floor of 1, so every non-GdiPlus size is integral.
            _ipx = Math.Max(1, (int)MathF.Round(px));
            _f = o.Mode == TextAntialias.GdiPlus ? FontPx(o.Family, px) : null;
        }

        /// <summary>
        /// Height of an empty string measurement gives the line height in non-GdiPlus modes.
        /// </summary>
        public float LineHeight => _gdi ? GdiText.Measure("", o, _ipx).Height : _f!.GetHeight(g);

        public float Width(string s) => _gdi
            ? GdiText.Measure(s, o, _ipx).Width
            : g.MeasureString(s, _f!, PointF.Empty, SpeedRenderer.Typo).Width;

        public void Text(string s, float x, float y, Color c)
        {
            if (_gdi)              // queued: drawn in bulk through one pixel lock in Flush
                { Runs.Add((s, (int)SnapAndHeaderLines.Snap(x), (int)SnapAndHeaderLines.Snap(y), c)); return; }
            using var br = new SolidBrush(c);
            g.DrawString(s, _f!, br, SnapAndHeaderLines.Snap(x), SnapAndHeaderLines.Snap(y), SpeedRenderer.Typo);
        }

        public void Flush(Bitmap target)
        {
            if (Runs.Count == 0) return;
            var data = target.LockBits(new Rectangle(0, 0, target.Width, target.Height),
                System.Drawing.Imaging.ImageLockMode.ReadWrite,
                System.Drawing.Imaging.PixelFormat.Format32bppPArgb);
            try
            {
                // Each run gets its own gamma from its color, passed as a copy of the options via
                // with.
                foreach (var (s, x, y, c) in Runs)
                    GdiText.Draw(data, s, o with
                    {
                        Gamma = TextCoverage.GammaFor(c, o.Gamma)
                    }, _ipx, x, y, c);
            }
            finally { target.UnlockBits(data); }
        }
    }

    /// <summary>
    /// The arrow triangle points down for download and up for upload, with its center at 55% of the
    /// row height.
    /// </summary>
    private static void DrawLine(Graphics g, TextSink t, Layout l, float x0, float y,
        FormattedSpeed v, Color arrowColor, SpeedPalette pal, float s, bool isDown)
    {
        float arrowY = SnapAndHeaderLines.Snap(y + l.LineH * 0.55f);
        float arrowX = SnapAndHeaderLines.Snap(x0 + l.Pad);
        float w = MathF.Round(l.Arrow);
        // Arrow height is 4.6px scaled, rounded to whole pixels.
        float ah = MathF.Round(4.6f * s);
        PointF[] pts = isDown
            ? new[]
            {
                new PointF(arrowX, arrowY - ah / 2), new PointF(arrowX + w, arrowY - ah / 2),
                new PointF(arrowX + w / 2, arrowY + ah / 2)
            }
            : new[]
            {
                new PointF(arrowX, arrowY + ah / 2), new PointF(arrowX + w, arrowY + ah / 2),
                new PointF(arrowX + w / 2, arrowY - ah / 2)
            };
        using (var path = new GraphicsPath())
        {
            path.AddPolygon(pts);
            using (var br = new SolidBrush(arrowColor))
            using (var pen = new Pen(arrowColor, 1.1f * s) { LineJoin = LineJoin.Round })
            {
                g.FillPath(br, path);
                // The round-joined outline after the fill softens the triangle's corners.
                g.DrawPath(pen, path);
            }
        }

        float vx = x0 + l.Pad + l.Arrow + l.Gap1 + l.ValueCol;   // unit starts here (right edge of value col)
        // Right-aligns the value against the value column's right edge: with vx at 60 and a 20px
        // wide value it starts at 40.
        t.Text(v.Value, vx - t.Width(v.Value), y, pal.Text);
        // Unit text is left-aligned Gap2 after the value column, in the muted color.
        t.Text(v.Unit, vx + l.Gap2, y, pal.Muted);
    }
}
