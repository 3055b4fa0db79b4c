// Stand-in for QuestPDF (not served by the package registry here): only the members the ISP report
// calls. It lays the document out with its own code (Elements.cs) and draws through PdfSharpCore.
using PdfSharpCore.Drawing;
using PdfSharpCore.Pdf;
using QuestPDF.Elements;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class PageDescriptor
{
    internal PageSize PageSize = PageSizes.A4;
    internal double MarginPt;
    internal TextStyle Style = new();
    internal readonly Box HeaderBox = new(), ContentBox = new(), FooterBox = new();

    public void Size(PageSize size) => PageSize = size;
    public void Margin(float points) => MarginPt = points;
    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => Style = style(new TextStyle());
    public IContainer Header() => HeaderBox;
    public IContainer Content() => ContentBox;
    public IContainer Footer() => FooterBox;
}

public sealed class Document : IDocumentContainer
{
    readonly List<PageDescriptor> pages = new();

    Document() { }

    public static Document Create(Action<IDocumentContainer> handler)
    {
        var d = new Document();
        handler(d);
        return d;
    }

    void IDocumentContainer.Page(Action<PageDescriptor> handler)
    {
        var p = new PageDescriptor();
        handler(p);
        pages.Add(p);
    }

    /// <summary>Lays every page out first (so the total page count is known), then draws.</summary>
    public void GeneratePdf(string path)
    {
        var c = new Ctx(XGraphics.CreateMeasureContext(new XSize(2000, 2000), XGraphicsUnit.Point, XPageDirection.Downwards));
        var plan = new List<(PageDescriptor P, El Body, double HeadH, double FootH)>();
        foreach (var p in pages)
        {
            c.Style = p.Style;
            c.Total = 99; // placeholder width for "Y" while laying out
            double w = p.PageSize.Width - 2 * p.MarginPt;
            double hh = p.HeaderBox.Measure(c, w).Height, fh = p.FooterBox.Measure(c, w).Height;
            double avail = p.PageSize.Height - 2 * p.MarginPt - hh - fh;
            El? rest = p.ContentBox;
            while (rest != null)
            {
                c.Page = plan.Count + 1;
                var (head, tail) = rest.Split(c, w, avail, true);
                plan.Add((p, head ?? rest, hh, fh)); // nothing fits on an empty page: draw it clipped
                rest = head == null ? null : tail;
            }
        }

        using var pdf = new PdfDocument();
        c.Total = plan.Count;
        for (int i = 0; i < plan.Count; i++)
        {
            var (p, body, hh, fh) = plan[i];
            var page = pdf.AddPage();
            page.Width = XUnit.FromPoint(p.PageSize.Width);
            page.Height = XUnit.FromPoint(p.PageSize.Height);
            using var g = XGraphics.FromPdfPage(page);
            c.G = g; c.Page = i + 1; c.Style = p.Style;
            double m = p.MarginPt, w = p.PageSize.Width - 2 * m, avail = p.PageSize.Height - 2 * m - hh - fh;
            p.HeaderBox.Draw(c, m, m, w, hh);
            g.Save();
            g.IntersectClip(new XRect(m, m + hh, w, avail));
            body.Draw(c, m, m + hh, w, avail);
            g.Restore();
            p.FooterBox.Draw(c, m, m + hh + avail, w, fh);
        }
        pdf.Save(path);
    }
}
