/*
 * Measures text and draws it with GDI, using one shared memory DC that holds a top-down 32-bit DIB
 * section. Draw renders the string into the DIB and copies the pixels to managed arrays. It turns
 * each pixel into a coverage value, maps it through a gamma table, and blends the ink colour over
 * the caller's locked premultiplied pixels. Greyscale mode renders white on black and reads one
 * channel. ClearType dual mode renders the ink on black and on white and derives coverage from the
 * difference. The DC, DIB, fonts, buffers and table are static and shared, so every access happens
 * under Gate.
 */
using System.Drawing;
using System.Drawing.Imaging;
using System.Runtime.InteropServices;

namespace NetworkSpeedMonitor.UI.Taskbar;

/// <summary>
/// Rasterizes text with GDI (ClearType or greyscale coverage per glyph) and composites it
/// onto a caller-supplied premultiplied surface.
/// </summary>
public static class GdiText
{
    /// <summary>
    /// Blank columns added on each side of the glyph box, so glyph parts that reach past the
    /// measured extent are not cut off.
    /// </summary>
    private const int Pad = 2;
    private static readonly object Gate = new();

    public static string DefaultFamily { get; } = PickFamily();

    private static string PickFamily()
    {
        try
        {
            var names = FontFamily.Families.Select(f => f.Name).ToHashSet();
            foreach (var want in new[] { "Segoe UI Variable Text", "Segoe UI" }) if (names.Contains(want)) return want;
        }
        catch { }
        return "Segoe UI"; // GDI substitutes missing faces
    }

    private static class Native
    {
        public const byte ANTIALIASED_QUALITY = 4, CLEARTYPE_NATURAL_QUALITY = 6;

        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] public static extern nint CreateFontW(int h, int w, int esc, int orient, int weight, uint italic, uint underline, uint strike, uint charset, uint outPrec, uint clipPrec, uint quality, uint pitch, string face);
        [DllImport("gdi32.dll")] public static extern nint CreateCompatibleDC(nint dc);
        [DllImport("gdi32.dll")] public static extern nint SelectObject(nint dc, nint obj);
        [DllImport("gdi32.dll")] public static extern bool DeleteObject(nint obj);
        [DllImport("gdi32.dll")] public static extern int SetBkMode(nint dc, int mode);
        [DllImport("gdi32.dll")] public static extern uint SetTextAlign(nint dc, uint align);
        [DllImport("gdi32.dll")] public static extern uint SetTextColor(nint dc, int color);
        [DllImport("gdi32.dll")] public static extern bool GdiFlush();
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] public static extern bool TextOutW(nint dc, int x, int y, string s, int n);
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] public static extern bool GetTextExtentPoint32W(nint dc, string s, int n, out SIZE sz);
        [DllImport("gdi32.dll", CharSet = CharSet.Unicode)] public static extern bool GetTextMetricsW(nint dc, out TEXTMETRICW tm);
        [DllImport("gdi32.dll")] public static extern nint CreateDIBSection(nint dc, ref BITMAPINFOHEADER bmi, uint usage, out nint bits, nint section, uint offset);

        [StructLayout(LayoutKind.Sequential)] public struct BITMAPINFOHEADER { public int biSize, biWidth, biHeight; public short biPlanes, biBitCount; public int biCompression, biSizeImage, biXPelsPerMeter, biYPelsPerMeter, biClrUsed, biClrImportant; }
        [StructLayout(LayoutKind.Sequential)] public struct SIZE { public int Cx, Cy; }
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)] public struct TEXTMETRICW
        {
            public int tmHeight, tmAscent, tmDescent, tmInternalLeading, tmExternalLeading, tmAveCharWidth, tmMaxCharWidth, tmWeight, tmOverhang, tmDigitizedAspectX, tmDigitizedAspectY;
            public char tmFirstChar, tmLastChar, tmDefaultChar, tmBreakChar;
            public byte tmItalic, tmUnderlined, tmStruckOut, tmPitchAndFamily, tmCharSet;
        }
    }

    /// <summary>
    /// One HFONT per family, pixel size, weight and quality. Each is created once and never
    /// deleted.
    /// </summary>
    private static readonly Dictionary<(string Family, int Px, int Weight, byte Quality), nint> Fonts = new();
    private static nint _dc, _dib, _bits;
    private static int _dibW, _dibH;
    private static int[] _black = Array.Empty<int>(), _white = Array.Empty<int>(), _dst = Array.Empty<int>(), _fill = Array.Empty<int>();
    /// <summary>
    /// A NaN gamma never compares equal, so the first Draw always builds the table.
    /// </summary>
    private static (float Gamma, byte[] Lut) _lut = (float.NaN, Array.Empty<byte>());

    private static byte Quality(TextAntialias m) => m == TextAntialias.ClearTypeDual ? Native.CLEARTYPE_NATURAL_QUALITY : Native.ANTIALIASED_QUALITY;

    private static nint FontFor(TextRenderOptions o, int px)
    {
        var key = (o.Family, px, o.Weight, Quality(o.Mode));
        // A negative height asks GDI for a character height of px pixels rather than a cell
        // height. Fonts are cached by all four key parts and created only on a miss.
        if (!Fonts.TryGetValue(key, out var h)) Fonts[key] = h = Native.CreateFontW(-px, 0, 0, 0, o.Weight, 0, 0, 0, 1, 0, 0, key.Item4, 0, o.Family);
        return h;
    }

    private static void EnsureDc()
    {
        if (_dc != 0) return;
        _dc = Native.CreateCompatibleDC(0);
        // With a transparent background, only glyph pixels change, so the fill written by RenderOn
        // stays as the backdrop.
        Native.SetBkMode(_dc, 1);      // TRANSPARENT: glyphs draw coverage-only
        Native.SetTextAlign(_dc, 0);   // TA_LEFT | TA_TOP
        EnsureDib(64, 32);
    }

    // Section grows on demand, so a longer string never draws into unmapped memory.
    private static void EnsureDib(int w, int h)
    {
        // The DIB only grows: each dimension takes the larger of current and requested. For
        // example, 64×32 asked for 100×20 becomes 100×32.
        if (w <= _dibW && h <= _dibH) return;
        w = Math.Max(w, _dibW); h = Math.Max(h, _dibH);
        // A negative height makes the DIB top-down, so row y starts at _bits + y * _dibW * 4.
        var bmi = new Native.BITMAPINFOHEADER { biSize = Marshal.SizeOf<Native.BITMAPINFOHEADER>(), biWidth = w, biHeight = -h, biPlanes = 1, biBitCount = 32 };
        var dib = Native.CreateDIBSection(_dc, ref bmi, 0, out var bits, 0, 0);
        if (dib == 0) throw new InvalidOperationException("CreateDIBSection failed");
        // The new DIB is selected before the old one is deleted, because a bitmap still selected
        // into a DC cannot be deleted.
        Native.SelectObject(_dc, dib);
        if (_dib != 0) Native.DeleteObject(_dib);
        _dib = dib; _bits = bits; _dibW = w; _dibH = h;
    }

    /// <summary>Text extent and line height (<see cref="Draw"/> adds a 2 px margin on each side).</summary>
    public static Size Measure(string s, TextRenderOptions o, int px)
    {
        lock (Gate)
        {
            EnsureDc();
            var old = Native.SelectObject(_dc, FontFor(o, px));
            try
            {
                Native.GetTextMetricsW(_dc, out var tm);
                var sz = default(Native.SIZE);
                // An empty string skips the extent call and returns width 0, but still returns the
                // font's line height.
                if (s.Length > 0) Native.GetTextExtentPoint32W(_dc, s, s.Length, out sz);
                return new Size(sz.Cx, tm.tmHeight);
            }
            finally { Native.SelectObject(_dc, old); }
        }
    }

    /// <param name="dst">Locked pixels of the caller's premultiplied surface.</param>
    /// <param name="color">Ink colour; coverage is applied at composite.</param>
    /// <param name="x">Pen start: glyph left is <c>x − 2</c>.</param>
    /// <param name="y">Glyph-box top.</param>
    public static void Draw(BitmapData dst, string s, TextRenderOptions o, int px, int x, int y, Color color)
    {
        if (string.IsNullOrEmpty(s)) return;
        lock (Gate)
        {
            EnsureDc();
            var old = Native.SelectObject(_dc, FontFor(o, px));
            try
            {
                Native.GetTextMetricsW(_dc, out var tm);
                Native.GetTextExtentPoint32W(_dc, s, s.Length, out var sz);
                // The box is the text extent plus 2 px on each side; for example, a 30 px extent
                // gives w = 34.
                int w = sz.Cx + Pad * 2, h = tm.tmHeight;
                int n = w * h;

                EnsureDib(w, h);
                // All three work arrays grow together and are never shrunk, so they can be longer
                // than w × h.
                if (_black.Length < n) { _black = new int[n]; _white = new int[n]; _dst = new int[n]; }

                bool dual = o.Mode == TextAntialias.ClearTypeDual;
                // ClearType output depends on the text colour, so dual mode renders in the ink
                // colour. Single mode renders white, and the colour is applied only when
                // compositing.
                var ink = dual ? color : Color.White;       // single pass always needs white on black
                RenderOn(s, w, h, 0x000000, ink, _black);
                if (dual) RenderOn(s, w, h, 0xFFFFFF, ink, _white);

                if (_lut.Gamma != o.Gamma) _lut = (o.Gamma, TextCoverage.BuildLut(o.Gamma));
                var alut = _lut.Lut;

                // Clips the glyph box to the destination. For example, x = 1 gives x0 = -1 and cx0
                // = 0, so reading starts at glyph column 1.
                int x0 = x - Pad, cx0 = Math.Max(0, x0), cy0 = Math.Max(0, y);
                int cx1 = Math.Min(dst.Width, x0 + w), cy1 = Math.Min(dst.Height, y + h);
                if (cx1 <= cx0 || cy1 <= cy0) return;

                int clipW = cx1 - cx0;
                for (int row = cy0; row < cy1; row++)
                {
                    var p = dst.Scan0 + row * dst.Stride + cx0 * 4;
                    Marshal.Copy(p, _dst, 0, clipW);
                    int gy = row - y;
                    for (int i = 0; i < clipW; i++)
                    {
                        int gi = gy * w + (cx0 - x0 + i);
                        // Pixels are BGRA in memory, so >> 8 picks the green byte; in greyscale
                        // mode any channel carries the same coverage.
                        byte cov = dual ? DualCoverage(_white[gi], _black[gi]) : (byte)((_black[gi] >> 8) & 0xFF);
                        if (cov == 0) continue;
                        // Coverage goes through the gamma table, then the premultiplied ink is
                        // blended with source-over onto the existing pixel.
                        var src = TextCoverage.Premultiplied(alut[cov], color);
                        _dst[i] = (int)TextCoverage.Over(src, (uint)_dst[i]);
                    }
                    // Only the clipped span of each row is copied out and back, so pixels outside
                    // the glyph box are left as they were.
                    Marshal.Copy(_dst, 0, p, clipW);
                }
            }
            finally { Native.SelectObject(_dc, old); }
        }
    }

    /// <summary>Mean of the per-channel ClearType coverages, scaled to 0–255.</summary>
    private static byte DualCoverage(int white, int black) =>
        (byte)MathF.Round((TextCoverage.DualAlpha((byte)(white >> 16), (byte)(black >> 16)) +
                           TextCoverage.DualAlpha((byte)(white >> 8), (byte)(black >> 8)) +
                           TextCoverage.DualAlpha((byte)white, (byte)black)) / 3 * 255);

    private static void RenderOn(string s, int w, int h, int bg, Color ink, int[] into)
    {
        // Flushes queued GDI work before writing the DIB bits directly, so a pending operation
        // cannot overwrite the fill.
        Native.GdiFlush();
        // Sized to the DIB width, which EnsureDib has already made at least w.
        if (_fill.Length < w) _fill = new int[_dibW];
        Array.Fill(_fill, bg, 0, w);
        // Fills only the top-left w × h area, stepping by the full DIB row width.
        for (int y = 0; y < h; y++) Marshal.Copy(_fill, 0, _bits + y * _dibW * 4, w);
        // Packs the colour as a COLORREF, with red in the low byte.
        Native.SetTextColor(_dc, ink.R | ink.G << 8 | ink.B << 16);
        Native.TextOutW(_dc, Pad, 0, s, s.Length);
        Native.GdiFlush();
        // Flushes again so TextOutW has finished, then copies each DIB row into a packed array of
        // width w.
        for (int y = 0; y < h; y++) Marshal.Copy(_bits + y * _dibW * 4, into, y * w, w);
    }
}
