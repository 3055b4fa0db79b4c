// Stand-in for QuestPDF (not served by the package registry here): only the members the ISP report
// calls. It lays the document out with its own code (Elements.cs) and draws through PdfSharpCore.
using PdfSharpCore.Drawing;
using QuestPDF.Elements;

namespace QuestPDF.Infrastructure;

public enum LicenseType { Community }

/// <summary>A slot in the element tree; the fluent extensions fill it.</summary>
public interface IContainer { }

public interface IDocumentContainer { void Page(Action<Fluent.PageDescriptor> handler); }

/// <summary>Unset fields inherit from the enclosing style (page → text → span).</summary>
public sealed class TextStyle
{
    internal string[]? Families;
    internal double? Size;
    internal XColor? Color;
    internal bool? Bold;

    public TextStyle FontFamily(params string[] families) { Families = families; return this; }
    public TextStyle FontSize(float size) { Size = size; return this; }
    public TextStyle FontColor(string color) { Color = Ctx.ParseColor(color); return this; }
    internal TextStyle WithBold() { Bold = true; return this; }

    internal TextStyle Over(TextStyle b) => new()
    {
        Families = Families ?? b.Families, Size = Size ?? b.Size, Color = Color ?? b.Color, Bold = Bold ?? b.Bold,
    };
}
