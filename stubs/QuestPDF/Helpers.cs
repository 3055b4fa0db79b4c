// Stand-in for QuestPDF (not served by the package registry here): only the members the ISP report
// calls. It lays the document out with its own code (Elements.cs) and draws through PdfSharpCore.
namespace QuestPDF.Helpers;

/// <summary>Page size in points.</summary>
public sealed class PageSize
{
    public float Width { get; }
    public float Height { get; }
    public PageSize(float width, float height) { Width = width; Height = height; }
}

public static class PageSizes
{
    public static PageSize A4 => new(595.28f, 841.89f);
}
