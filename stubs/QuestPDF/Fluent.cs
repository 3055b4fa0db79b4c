// Stand-in for QuestPDF (not served by the package registry here): the fluent calls the ISP report makes.
// Each call puts an element of Elements.cs into a slot; the layout and drawing (PdfSharpCore) are ours.
using QuestPDF.Elements;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public static class ContainerExtensions
{
    static Box B(IContainer c) => (Box)c;
    static Padding Pad(IContainer c, double l, double t, double r, double b) => B(c).Set(new Padding { L = l, T = t, R = r, B = b });

    public static void Column(this IContainer c, Action<ColumnDescriptor> build) { var d = new ColumnDescriptor(); build(d); B(c).Set(d.El); }
    public static void Row(this IContainer c, Action<RowDescriptor> build) { var d = new RowDescriptor(); build(d); B(c).Set(d.El); }
    public static void Table(this IContainer c, Action<TableDescriptor> build) { var d = new TableDescriptor(); build(d); B(c).Set(d.El); }
    public static void Layers(this IContainer c, Action<LayersDescriptor> build) { var d = new LayersDescriptor(); build(d); B(c).Set(d.El); }
    public static void Element(this IContainer c, Action<IContainer> build) => build(c);
    public static IContainer Element(this IContainer c, Func<IContainer, IContainer> build) => build(c);
    public static void PageBreak(this IContainer c) => B(c).Set(new Elements.PageBreak());

    public static TextSpanDescriptor Text(this IContainer c, string text)
    {
        var span = new Span { Text = text };
        B(c).Set(new Text()).Spans.Add(span);
        return new TextSpanDescriptor(span.Style);
    }

    public static void Text(this IContainer c, Action<TextDescriptor> build) => build(new TextDescriptor(B(c).Set(new Text())));

    public static LineDescriptor LineHorizontal(this IContainer c, float thickness) =>
        new(B(c).Set(new Line { Thickness = thickness }));

    public static IContainer Padding(this IContainer c, float v) => Pad(c, v, v, v, v);
    public static IContainer PaddingTop(this IContainer c, float v) => Pad(c, 0, v, 0, 0);
    public static IContainer PaddingBottom(this IContainer c, float v) => Pad(c, 0, 0, 0, v);
    public static IContainer PaddingVertical(this IContainer c, float v) => Pad(c, 0, v, 0, v);
    public static IContainer PaddingHorizontal(this IContainer c, float v) => Pad(c, v, 0, v, 0);
    public static IContainer Height(this IContainer c, float points) => B(c).Set(new FixedHeight { H = points });
    public static IContainer Border(this IContainer c, float v) => B(c).Set(new Border { L = v, T = v, R = v, B = v });
    public static IContainer BorderBottom(this IContainer c, float v) => B(c).Set(new Border { B = v });

    /// <summary>Colours the border that the previous call made.</summary>
    public static IContainer BorderColor(this IContainer c, string color)
    {
        if (c is Border b) b.Color = Ctx.ParseColor(color);
        return c;
    }

    public static IContainer Background(this IContainer c, string color) => B(c).Set(new Background { Color = Ctx.ParseColor(color) });
    public static IContainer AlignBottom(this IContainer c) => B(c).Set(new Align { Bottom = true });
    public static IContainer AlignRight(this IContainer c) => B(c).Set(new Align { Horizontal = 2 });
    public static IContainer AlignCenter(this IContainer c) => B(c).Set(new Align { Horizontal = 1 });
}

public sealed class ColumnDescriptor
{
    internal readonly Column El = new();
    public void Spacing(float points) => El.Spacing = points;
    public IContainer Item() { var b = new Box(); El.Items.Add(b); return b; }
}

public sealed class RowDescriptor
{
    internal readonly Row El = new();
    public void Spacing(float points) => El.Spacing = points;
    IContainer Add(char kind, double size) { var b = new Box(); El.Items.Add((kind, size, b)); return b; }
    public IContainer RelativeItem(float size = 1) => Add('r', size);
    public IContainer AutoItem() => Add('a', 0);
    public IContainer ConstantItem(float points) => Add('c', points);
}

public sealed class TableDescriptor
{
    internal readonly Table El = new();
    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> build) => build(new TableColumnsDefinitionDescriptor(El));
    public void Header(Action<TableCellDescriptor> build) => build(new TableCellDescriptor(El.Header));
    public IContainer Cell() { var b = new Box(); El.Cells.Add(b); return b; }
}

public sealed class TableColumnsDefinitionDescriptor
{
    readonly Table table;
    internal TableColumnsDefinitionDescriptor(Table t) => table = t;
    public void RelativeColumn(float size = 1) => table.Columns.Add(size);
}

public sealed class TableCellDescriptor
{
    readonly List<Box> cells;
    internal TableCellDescriptor(List<Box> c) => cells = c;
    public IContainer Cell() { var b = new Box(); cells.Add(b); return b; }
}

public sealed class LayersDescriptor
{
    internal readonly Layers El = new();
    IContainer Add(bool primary) { var b = new Box(); El.Items.Add((b, primary)); return b; }
    public IContainer PrimaryLayer() => Add(true);
    public IContainer Layer() => Add(false);
}

public sealed class LineDescriptor
{
    readonly Line line;
    internal LineDescriptor(Line l) => line = l;
    public LineDescriptor LineColor(string color) { line.Color = Ctx.ParseColor(color); return this; }
}

public sealed class TextDescriptor
{
    readonly Text text;
    internal TextDescriptor(Text t) => text = t;

    TextSpanDescriptor Add(Span s) { text.Spans.Add(s); return new TextSpanDescriptor(s.Style); }
    public TextSpanDescriptor Span(string s) => Add(new Span { Text = s });
    public TextSpanDescriptor CurrentPageNumber() => Add(new Span { Kind = 1 });
    public TextSpanDescriptor TotalPages() => Add(new Span { Kind = 2 });
    public void DefaultTextStyle(Func<TextStyle, TextStyle> style) => text.Style = style(new TextStyle());
}

/// <summary>Styles one span; SemiBold is drawn bold (the fonts here have no semibold face).</summary>
public sealed class TextSpanDescriptor
{
    readonly TextStyle style;
    internal TextSpanDescriptor(TextStyle s) => style = s;
    public TextSpanDescriptor FontSize(float size) { style.FontSize(size); return this; }
    public TextSpanDescriptor FontColor(string color) { style.FontColor(color); return this; }
    public TextSpanDescriptor Bold() { style.WithBold(); return this; }
    public TextSpanDescriptor SemiBold() { style.WithBold(); return this; }
}
