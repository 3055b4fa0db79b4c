// Stand-in for QuestPDF (not served by the package registry here): the layout engine. The fluent calls
// build a tree of these elements; each one measures itself for a width, draws itself into a box through
// PdfSharpCore, and splits itself at a page's remaining height (columns and tables flow on).
using System.Globalization;
using System.Text.RegularExpressions;
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using PdfSharpCore.Utils;
using QuestPDF.Infrastructure;

namespace QuestPDF.Elements;

/// <summary>Layout state: the graphics used for measuring/drawing, the page's default text style and numbers.</summary>
internal sealed class Ctx
{
    static readonly FontResolver Probe = new() { NullIfFontNotFound = true };
    const string Fallback = "DejaVu Sans";
    readonly Dictionary<string, XFont> fonts = new();
    public XGraphics G;
    public TextStyle Style = new();
    public int Page, Total;

    public Ctx(XGraphics g) => G = g;

    public XFont Font(TextStyle s)
    {
        bool bold = s.Bold == true;
        double size = s.Size ?? 12;
        var fams = s.Families ?? new[] { Fallback };
        var key = string.Join(",", fams) + "|" + size.ToString(CultureInfo.InvariantCulture) + "|" + bold;
        if (fonts.TryGetValue(key, out var f)) return f;
        var fam = fams.FirstOrDefault(n => Probe.ResolveTypeface(n, bold, false) != null);
        if (fam == null && Settings.ThrowOnMissingFontFamilies)
            throw new InvalidOperationException("None of the font families is installed: " + string.Join(", ", fams));
        return fonts[key] = new XFont(fam ?? Fallback, size, bold ? XFontStyle.Bold : XFontStyle.Regular,
                                      new XPdfFontOptions(PdfFontEncoding.Unicode));
    }

    /// <summary>"#RRGGBB" or "#AARRGGBB".</summary>
    public static XColor ParseColor(string hex)
    {
        var h = hex.TrimStart('#');
        return XColor.FromArgb(uint.Parse(h.Length == 6 ? "FF" + h : h, NumberStyles.HexNumber));
    }
}

/// <summary>
/// An element too tall even for an empty page is placed at the page top here, and Document draws it
/// clipped; QuestPDF itself stops with a layout exception when content cannot fit on an empty page.
/// </summary>
internal abstract class El
{
    /// <summary>Natural size when at most <paramref name="w"/> wide.</summary>
    public abstract XSize Measure(Ctx c, double w);
    /// <summary>Draws into the box (x, y, w, h) that the parent gave.</summary>
    public abstract void Draw(Ctx c, double x, double y, double w, double h);

    /// <summary>The part that fits in <paramref name="avail"/> and the rest for the next page (either may
    /// be null). Unsplittable elements move whole; at the top of a page they are placed anyway.</summary>
    public virtual (El? Head, El? Tail) Split(Ctx c, double w, double avail, bool top) =>
        top || Measure(c, w).Height <= avail + 0.01 ? (this, null) : (null, this);
}

/// <summary>A slot holding one child; subclasses add insets, paint or placement. Plain slots,
/// padding, backgrounds and borders let their child split.</summary>
internal class Box : El, IContainer
{
    public El? Child;
    protected virtual (double L, double T, double R, double B) Insets => default;
    protected virtual bool Splits => true;

    public T Set<T>(T child) where T : El { Child = child; return child; }

    public override XSize Measure(Ctx c, double w)
    {
        var (l, t, r, b) = Insets;
        var s = Child?.Measure(c, w - l - r) ?? new XSize(0, 0);
        return new XSize(s.Width + l + r, s.Height + t + b);
    }

    public override void Draw(Ctx c, double x, double y, double w, double h)
    {
        Paint(c, x, y, w, h, false);
        var (l, t, r, b) = Insets;
        Child?.Draw(c, x + l, y + t, w - l - r, h - t - b);
        Paint(c, x, y, w, h, true);
    }

    protected virtual void Paint(Ctx c, double x, double y, double w, double h, bool over) { }

    public override (El? Head, El? Tail) Split(Ctx c, double w, double avail, bool top)
    {
        if (!Splits || Child == null) return base.Split(c, w, avail, top);
        var (l, t, r, b) = Insets;
        var (head, tail) = Child.Split(c, w - l - r, avail - t - b, top);
        return (head == null ? null : With(head), tail == null ? null : With(tail));
    }

    Box With(El child) { var b = (Box)MemberwiseClone(); b.Child = child; return b; }
}

internal sealed class Padding : Box
{
    public double L, T, R, B;
    protected override (double L, double T, double R, double B) Insets => (L, T, R, B);
}

internal sealed class Background : Box
{
    public XColor Color;
    protected override void Paint(Ctx c, double x, double y, double w, double h, bool over)
    {
        if (!over) c.G.DrawRectangle(new XSolidBrush(Color), x, y, w, h);
    }
}

/// <summary>Drawn inside the box's edges, over the child; takes no space.</summary>
internal sealed class Border : Box
{
    public double L, T, R, B;
    public XColor Color = XColors.Black;
    protected override void Paint(Ctx c, double x, double y, double w, double h, bool over)
    {
        if (!over) return;
        var br = new XSolidBrush(Color);
        if (T > 0) c.G.DrawRectangle(br, x, y, w, T);
        if (B > 0) c.G.DrawRectangle(br, x, y + h - B, w, B);
        if (L > 0) c.G.DrawRectangle(br, x, y, L, h);
        if (R > 0) c.G.DrawRectangle(br, x + w - R, y, R, h);
    }
}

internal sealed class FixedHeight : Box
{
    public double H;
    protected override bool Splits => false;
    public override XSize Measure(Ctx c, double w) => new(Child?.Measure(c, w).Width ?? 0, H);
    public override void Draw(Ctx c, double x, double y, double w, double h) => base.Draw(c, x, y, w, H);
}

/// <summary>Gives the child its natural width (Horizontal: 1 centre, 2 right) or height (Bottom).</summary>
internal sealed class Align : Box
{
    public int Horizontal;
    public bool Bottom;
    protected override bool Splits => false;

    public override void Draw(Ctx c, double x, double y, double w, double h)
    {
        if (Child == null) return;
        var s = Child.Measure(c, w);
        double cw = Horizontal == 0 ? w : Math.Min(s.Width, w), ch = Bottom ? Math.Min(s.Height, h) : h;
        Child.Draw(c, x + (Horizontal == 1 ? (w - cw) / 2 : Horizontal == 2 ? w - cw : 0), y + (Bottom ? h - ch : 0), cw, ch);
    }
}

internal sealed class PageBreak : El
{
    public override XSize Measure(Ctx c, double w) => new(0, 0);
    public override void Draw(Ctx c, double x, double y, double w, double h) { }
}

internal sealed class Line : El
{
    public double Thickness;
    public XColor Color = XColors.Black;
    public override XSize Measure(Ctx c, double w) => new(0, Thickness);
    public override void Draw(Ctx c, double x, double y, double w, double h) =>
        c.G.DrawLine(new XPen(Color, Thickness), x, y + Thickness / 2, x + w, y + Thickness / 2);
}

/// <summary>Items stacked top to bottom; splits between items (and inside an item that splits).</summary>
internal sealed class Column : El
{
    public double Spacing;
    public List<El> Items = new();

    static bool IsBreak(El e) => e is Box { Child: PageBreak };

    public override XSize Measure(Ctx c, double w)
    {
        double mw = 0, h = 0; int n = 0;
        foreach (var it in Items.Where(i => !IsBreak(i)))
        {
            var s = it.Measure(c, w);
            h += s.Height + (n++ > 0 ? Spacing : 0);
            mw = Math.Max(mw, s.Width);
        }
        return new XSize(mw, h);
    }

    public override void Draw(Ctx c, double x, double y, double w, double h)
    {
        foreach (var it in Items.Where(i => !IsBreak(i)))
        {
            var ih = it.Measure(c, w).Height;
            it.Draw(c, x, y, w, ih);
            y += ih + Spacing;
        }
    }

    public override (El? Head, El? Tail) Split(Ctx c, double w, double avail, bool top)
    {
        var placed = new List<El>();
        double used = 0;
        for (int i = 0; i < Items.Count; i++)
        {
            if (IsBreak(Items[i]))
            {
                if (placed.Count == 0 && top) continue; // already at a page's top
                return (Part(placed), Part(Items.Skip(i + 1)));
            }
            double gap = placed.Count > 0 ? Spacing : 0;
            var (head, tail) = Items[i].Split(c, w, avail - used - gap, top && placed.Count == 0);
            if (head != null) { placed.Add(head); used += gap + head.Measure(c, w).Height; }
            if (tail != null) return (Part(placed), Part(new[] { tail }.Concat(Items.Skip(i + 1))));
        }
        return (Part(placed), null);
    }

    Column? Part(IEnumerable<El> items)
    {
        var list = items.ToList();
        return list.Count == 0 ? null : new Column { Spacing = Spacing, Items = list };
    }
}

/// <summary>Items side by side: constant widths, auto (natural) widths, the rest shared by weight.</summary>
internal sealed class Row : El
{
    public double Spacing;
    public readonly List<(char Kind, double Size, Box Item)> Items = new(); // Kind: r(elative), a(uto), c(onstant)

    double[] Widths(Ctx c, double w)
    {
        var ws = new double[Items.Count];
        double used = Spacing * Math.Max(0, Items.Count - 1), weights = 0;
        for (int i = 0; i < Items.Count; i++)
        {
            var (k, v, b) = Items[i];
            if (k == 'r') { weights += v; continue; }
            ws[i] = k == 'c' ? v : b.Measure(c, double.PositiveInfinity).Width;
            used += ws[i];
        }
        double free = double.IsInfinity(w) ? 0 : Math.Max(0, w - used);
        for (int i = 0; i < Items.Count; i++)
            if (Items[i].Kind == 'r') ws[i] = free * Items[i].Size / weights;
        return ws;
    }

    public override XSize Measure(Ctx c, double w)
    {
        var ws = Widths(c, w);
        double h = Items.Select((it, i) => it.Item.Measure(c, ws[i]).Height).DefaultIfEmpty(0).Max();
        return new XSize(ws.Sum() + Spacing * Math.Max(0, Items.Count - 1), h);
    }

    public override void Draw(Ctx c, double x, double y, double w, double h)
    {
        var ws = Widths(c, w);
        for (int i = 0; i < Items.Count; i++) { Items[i].Item.Draw(c, x, y, ws[i], h); x += ws[i] + Spacing; }
    }
}

/// <summary>Cells fill rows left to right; rows flow over pages and the header repeats on each.</summary>
internal sealed class Table : El
{
    public List<double> Columns = new();
    public List<Box> Header = new(), Cells = new();

    double[] ColWidths(double w) => Columns.Select(v => w * v / Columns.Sum()).ToArray();

    static double RowHeight(Ctx c, List<Box> cells, int start, double[] cw) =>
        Enumerable.Range(0, cw.Length).Where(k => start + k < cells.Count)
                  .Select(k => cells[start + k].Measure(c, cw[k]).Height).DefaultIfEmpty(0).Max();

    double Height(Ctx c, List<Box> cells, double[] cw)
    {
        double h = 0;
        for (int i = 0; i < cells.Count; i += cw.Length) h += RowHeight(c, cells, i, cw);
        return h;
    }

    public override XSize Measure(Ctx c, double w)
    {
        var cw = ColWidths(w);
        return new XSize(w, Height(c, Header, cw) + Height(c, Cells, cw));
    }

    public override void Draw(Ctx c, double x, double y, double w, double h)
    {
        var cw = ColWidths(w);
        foreach (var cells in new[] { Header, Cells })
            for (int i = 0; i < cells.Count; i += cw.Length)
            {
                double rh = RowHeight(c, cells, i, cw), cx = x;
                for (int k = 0; k < cw.Length && i + k < cells.Count; k++) { cells[i + k].Draw(c, cx, y, cw[k], rh); cx += cw[k]; }
                y += rh;
            }
    }

    public override (El? Head, El? Tail) Split(Ctx c, double w, double avail, bool top)
    {
        if (Cells.Count == 0) return base.Split(c, w, avail, top);
        var cw = ColWidths(w);
        double used = Height(c, Header, cw);
        int i = 0;
        for (; i < Cells.Count; i += cw.Length)
        {
            var rh = RowHeight(c, Cells, i, cw);
            if (used + rh > avail + 0.01 && !(i == 0 && top)) break;
            used += rh;
        }
        if (i == 0) return (null, this);
        if (i >= Cells.Count) return (this, null);
        return (Part(Cells.Take(i)), Part(Cells.Skip(i)));
    }

    Table Part(IEnumerable<Box> cells) => new() { Columns = Columns, Header = Header, Cells = cells.ToList() };
}

/// <summary>Layers drawn in order into the same box; the primary one gives the size.</summary>
internal sealed class Layers : El
{
    /// <summary>
    /// With no primary layer the measured size is zero, and with several the first counts, with no
    /// check; QuestPDF itself requires exactly one primary layer and throws otherwise.
    /// </summary>
    public readonly List<(Box Item, bool Primary)> Items = new();
    public override XSize Measure(Ctx c, double w) =>
        Items.FirstOrDefault(l => l.Primary).Item?.Measure(c, w) ?? new XSize(0, 0);
    public override void Draw(Ctx c, double x, double y, double w, double h)
    {
        foreach (var l in Items) l.Item.Draw(c, x, y, w, h);
    }
}

internal sealed class Span
{
    public string Text = "";
    public int Kind; // 0 text, 1 current page, 2 total pages
    public TextStyle Style = new();
}

/// <summary>Spans wrapped word by word to the width; lines share a baseline per line.</summary>
internal sealed class Text : El
{
    public readonly List<Span> Spans = new();
    public TextStyle Style = new();

    sealed class TextLine
    {
        public readonly List<(string S, XFont F, XColor C, double X)> Pieces = new();
        public double W, Ink, H, Ascent;
    }

    List<TextLine> Lines(Ctx c, double maxW)
    {
        var lines = new List<TextLine> { new() };
        foreach (var sp in Spans)
        {
            var st = sp.Style.Over(Style.Over(c.Style));
            var f = c.Font(st);
            var text = sp.Kind == 1 ? c.Page.ToString() : sp.Kind == 2 ? c.Total.ToString() : sp.Text;
            foreach (var piece in Words(c, text, f, maxW))
            {
                double pw = c.G.MeasureString(piece, f).Width, ink = c.G.MeasureString(piece.TrimEnd(), f).Width;
                var line = lines[lines.Count - 1];
                if (line.Pieces.Count > 0 && line.W + ink > maxW + 0.01)
                {
                    lines.Add(line = new TextLine());
                    if (piece.Trim().Length == 0) continue;
                }
                line.Pieces.Add((piece, f, st.Color ?? XColors.Black, line.W));
                line.Ink = line.W + ink;
                line.W += pw;
                line.H = Math.Max(line.H, f.GetHeight());
                line.Ascent = Math.Max(line.Ascent, f.Size * f.Metrics.Ascent / f.Metrics.UnitsPerEm);
            }
        }
        return lines;
    }

    /// <summary>Words with their trailing spaces; a word wider than the line is broken between characters.</summary>
    static IEnumerable<string> Words(Ctx c, string text, XFont f, double maxW)
    {
        foreach (var word in Regex.Split(text, @"(?<=\s)").Where(p => p.Length > 0))
        {
            var rest = word;
            while (rest.TrimEnd().Length > 1 && c.G.MeasureString(rest.TrimEnd(), f).Width > maxW + 0.01)
            {
                int n = rest.TrimEnd().Length - 1;
                while (n > 1 && c.G.MeasureString(rest.Substring(0, n), f).Width > maxW + 0.01) n--;
                yield return rest.Substring(0, n);
                rest = rest.Substring(n);
            }
            yield return rest;
        }
    }

    public override XSize Measure(Ctx c, double w)
    {
        var lines = Lines(c, w);
        return new XSize(lines.Max(l => l.Ink), lines.Sum(l => l.H));
    }

    public override void Draw(Ctx c, double x, double y, double w, double h)
    {
        foreach (var line in Lines(c, w))
        {
            foreach (var (s, f, col, px) in line.Pieces)
                c.G.DrawString(s, f, new XSolidBrush(col), x + px, y + line.Ascent, XStringFormats.BaseLineLeft);
            y += line.H;
        }
    }
}
