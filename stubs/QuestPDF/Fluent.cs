// Stand-in for the QuestPDF package (not served here): a small fluent document API of its own that
// lays documents out through MigraDocCore. This file: the document, the page and element
// descriptors and the IContainer extensions. Every call records its element at once; GeneratePdf
// hands the whole description to QuestPDF.Drawing.PdfLayout.
using System;
using System.Collections.Generic;
using QuestPDF.Drawing;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;

namespace QuestPDF.Fluent;

public sealed class Document : IDocumentContainer
{
    internal List<PageDescriptor> Pages { get; } = new();

    private Document() { }

    /// <summary>Runs <paramref name="handler"/> now, recording the pages it describes.</summary>
    public static Document Create(Action<IDocumentContainer> handler)
    {
        var document = new Document();
        handler(document);
        return document;
    }

    void IDocumentContainer.Page(Action<PageDescriptor> handler)
    {
        var page = new PageDescriptor();
        handler(page);
        Pages.Add(page);
    }

    /// <summary>Lays the pages out and writes the PDF, replacing any file at <paramref name="filePath"/>.</summary>
    public void GeneratePdf(string filePath) => PdfLayout.Save(Pages, filePath);
}

/// <summary>One page template; its content flows onto as many pages as it needs.</summary>
public sealed class PageDescriptor
{
    internal PageSize PageSize { get; private set; } = PageSizes.A4;
    internal float MarginPoints { get; private set; }
    internal string? Background { get; private set; }
    internal SpanStyle Style { get; private set; } = new();
    internal Container? HeaderSlot { get; private set; }
    internal Container? ContentSlot { get; private set; }
    internal Container? FooterSlot { get; private set; }

    public void Size(PageSize size) => PageSize = size;
    public void Margin(float points) => MarginPoints = points;
    public void PageColor(string color) => Background = color;
    public void DefaultTextStyle(Func<SpanStyle, SpanStyle> handler) => Style = handler(Style);
    public IContainer Header() => HeaderSlot ??= new Container();
    public IContainer Content() => ContentSlot ??= new Container();
    public IContainer Footer() => FooterSlot ??= new Container();
}

public sealed class ColumnDescriptor
{
    internal float Gap { get; private set; }
    internal List<Container> Items { get; } = new();

    public void Spacing(float points) => Gap = points;

    public IContainer Item()
    {
        var item = new Container();
        Items.Add(item);
        return item;
    }
}

public sealed class RowDescriptor
{
    internal List<(float Weight, Container Slot)> Items { get; } = new();

    /// <summary>An item whose width is its share of the row in proportion to <paramref name="size"/>.</summary>
    public IContainer RelativeItem(float size = 1)
    {
        var item = new Container();
        Items.Add((size, item));
        return item;
    }
}

public sealed class TableColumnsDefinitionDescriptor
{
    internal List<float> Widths { get; } = new();

    public void ConstantColumn(float width) => Widths.Add(width);
}

public sealed class TableCellDescriptor
{
    internal List<Container> Cells { get; } = new();

    /// <summary>The next cell; cells fill the grid left to right, row by row.</summary>
    public IContainer Cell()
    {
        var cell = new Container();
        Cells.Add(cell);
        return cell;
    }
}

public sealed class TableDescriptor
{
    internal TableColumnsDefinitionDescriptor Columns { get; } = new();
    internal TableCellDescriptor HeaderCells { get; } = new();
    internal TableCellDescriptor BodyCells { get; } = new();

    public void ColumnsDefinition(Action<TableColumnsDefinitionDescriptor> handler) => handler(Columns);

    /// <summary>Header rows, repeated at the top of every page the table runs onto.</summary>
    public void Header(Action<TableCellDescriptor> handler) => handler(HeaderCells);

    public IContainer Cell() => BodyCells.Cell();
}

internal enum RunKind { Text, PageNumber, TotalPages }

internal sealed class TextRun
{
    public RunKind Kind;
    public string Text = "";
    public SpanStyle Style = new();
}

/// <summary>One paragraph of runs; "\n" in a run starts a new line.</summary>
public sealed class TextDescriptor
{
    internal List<TextRun> Runs { get; } = new();
    internal bool Center { get; set; }

    private TextSpanDescriptor Add(RunKind kind, string text)
    {
        var run = new TextRun { Kind = kind, Text = text };
        Runs.Add(run);
        return new TextSpanDescriptor(this, run);
    }

    public TextSpanDescriptor Span(string? text) => Add(RunKind.Text, text ?? "");
    public TextSpanDescriptor Line(string? text) => Add(RunKind.Text, (text ?? "") + "\n");
    public TextSpanDescriptor CurrentPageNumber() => Add(RunKind.PageNumber, "");
    public TextSpanDescriptor TotalPages() => Add(RunKind.TotalPages, "");
}

/// <summary>Styles one run; AlignCenter centres the whole paragraph.</summary>
public sealed class TextSpanDescriptor
{
    private readonly TextDescriptor _text;
    private readonly TextRun _run;

    internal TextSpanDescriptor(TextDescriptor text, TextRun run) => (_text, _run) = (text, run);

    private TextSpanDescriptor Style(Func<SpanStyle, SpanStyle> change)
    {
        _run.Style = change(_run.Style);
        return this;
    }

    public TextSpanDescriptor FontSize(float size) => Style(s => s.FontSize(size));
    public TextSpanDescriptor FontFamily(string family) => Style(s => s.FontFamily(family));
    public TextSpanDescriptor FontColor(string color) => Style(s => s.FontColor(color));
    public TextSpanDescriptor Bold() => Style(s => s.Bold());
    public TextSpanDescriptor SemiBold() => Style(s => s.SemiBold());
    public TextSpanDescriptor Italic() => Style(s => s.Italic());

    public TextSpanDescriptor AlignCenter()
    {
        _text.Center = true;
        return this;
    }
}

/// <summary>An image scaled to the available width, keeping its aspect ratio (and never taller than a page).</summary>
public sealed class ImageDescriptor
{
    internal Image Source { get; }

    internal ImageDescriptor(Image source) => Source = source;

    public ImageDescriptor FitWidth() => this;
}

public static class ContainerExtensions
{
    private static Container Slot(IContainer container) => (Container)container;

    public static IContainer PaddingTop(this IContainer container, float points)
    {
        Slot(container).PadTop += points;
        return container;
    }

    public static IContainer PaddingVertical(this IContainer container, float points)
    {
        Slot(container).PadTop += points;
        Slot(container).PadBottom += points;
        return container;
    }

    public static IContainer AlignCenter(this IContainer container)
    {
        Slot(container).Center = true;
        return container;
    }

    /// <summary>An empty container becomes a gap of this height; one with an element keeps the element's height.</summary>
    public static IContainer Height(this IContainer container, float points)
    {
        Slot(container).Height = points;
        return container;
    }

    public static void Element(this IContainer container, Action<IContainer> handler) => handler(container);

    public static void PageBreak(this IContainer container) => Slot(container).Set(Infrastructure.PageBreak.Instance);

    public static void Column(this IContainer container, Action<ColumnDescriptor> handler) =>
        handler(Slot(container).Set(new ColumnDescriptor()));

    public static void Row(this IContainer container, Action<RowDescriptor> handler) =>
        handler(Slot(container).Set(new RowDescriptor()));

    public static void Table(this IContainer container, Action<TableDescriptor> handler) =>
        handler(Slot(container).Set(new TableDescriptor()));

    public static void Text(this IContainer container, Action<TextDescriptor> handler) =>
        handler(Slot(container).Set(new TextDescriptor()));

    public static TextSpanDescriptor Text(this IContainer container, string? text) =>
        Slot(container).Set(new TextDescriptor()).Span(text);

    public static ImageDescriptor Image(this IContainer container, Image image) =>
        Slot(container).Set(new ImageDescriptor(image));
}
