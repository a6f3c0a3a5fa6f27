// Stand-in for the QuestPDF package (not served here): a small fluent document API of its own that
// lays documents out through MigraDocCore. This file: turns the recorded pages into a MigraDoc
// document (a section per page template) and renders it with PdfDocumentRenderer.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using MigraDocCore.DocumentObjectModel;
using MigraDocCore.DocumentObjectModel.Shapes;
using MigraDocCore.DocumentObjectModel.Tables;
using MigraDocCore.Rendering;
using PdfSharpCore.Fonts;
using PdfSharpCore.Utils;
using QuestPDF.Fluent;
using QuestPDF.Infrastructure;
using SixLabors.ImageSharp.PixelFormats;
using ImageSource = MigraDocCore.DocumentObjectModel.MigraDoc.DocumentObjectModel.Shapes.ImageSource;
using MigraDocument = MigraDocCore.DocumentObjectModel.Document;

namespace QuestPDF.Drawing;

internal static class PdfLayout
{
    private static readonly object Gate = new();
    private static bool _ready;
    private static int _imageCount;

    /// <summary>Width available, tallest image allowed, centring and the inherited text style.</summary>
    private readonly record struct Frame(double Width, double MaxHeight, bool Center, SpanStyle Style);

    public static void Save(IReadOnlyList<PageDescriptor> pages, string filePath)
    {
        Setup();
        var document = NewDocument();
        foreach (var page in pages) AddSection(document, page);
        if (pages.Count == 0) document.AddSection();
        var renderer = new PdfDocumentRenderer(true) { Document = document };
        renderer.RenderDocument();
        renderer.PdfDocument.Save(filePath);
    }

    private static MigraDocument NewDocument()
    {
        var document = new MigraDocument();
        document.Styles[StyleNames.Normal]!.Font.Size = 12;  // the default text size
        return document;
    }

    // Images from bytes need MigraDocCore's image source, and text a font resolver; both are global.
    private static void Setup()
    {
        lock (Gate)
        {
            if (_ready) return;
            ImageSource.ImageSourceImpl ??= new ImageSharpImageSource<Rgba32>();
            if (GlobalFontSettings.FontResolver is not FallbackFontResolver)
                GlobalFontSettings.FontResolver = new FallbackFontResolver();
            _ready = true;
        }
    }

    // The header sits at the top margin and the footer at the bottom one. MigraDoc does not move the
    // body clear of them, so the body's margins also take their measured heights.
    private static void AddSection(MigraDocument document, PageDescriptor page)
    {
        double margin = page.MarginPoints, width = page.PageSize.Width, height = page.PageSize.Height;
        // Images stay below most of the page's height, so that a title fits beside them.
        var frame = new Frame(width - 2 * margin, (height - 2 * margin) * 0.8, false, page.Style);
        double top = margin + Measure(page.HeaderSlot, frame, width, margin);
        double bottom = margin + Measure(page.FooterSlot, frame, width, margin);
        var section = document.AddSection();
        var setup = section.PageSetup;
        setup.PageWidth = Unit.FromPoint(width);
        setup.PageHeight = Unit.FromPoint(height);
        setup.LeftMargin = setup.RightMargin = setup.HeaderDistance = setup.FooterDistance = Unit.FromPoint(margin);
        setup.TopMargin = Unit.FromPoint(top);
        setup.BottomMargin = Unit.FromPoint(bottom);
        // A section without a header or footer of its own would repeat the previous section's.
        var header = section.Headers.Primary;
        var footer = section.Footers.Primary;
        if (page.Background is { } color && ParseColor(color) is var fill && fill.RGB != 0xFFFFFF)
        {
            var backdrop = header.AddTextFrame();
            backdrop.RelativeHorizontal = RelativeHorizontal.Page;
            backdrop.RelativeVertical = RelativeVertical.Page;
            backdrop.Left = ShapePosition.Left;
            backdrop.Top = ShapePosition.Top;
            backdrop.Width = Unit.FromPoint(width);
            backdrop.Height = Unit.FromPoint(height);
            backdrop.FillFormat.Color = fill;
            backdrop.WrapFormat.Style = WrapStyle.Through;
        }
        Render(page.HeaderSlot, header.Elements, frame);
        Render(page.FooterSlot, footer.Elements, frame);
        Render(page.ContentSlot, section.Elements, frame with { MaxHeight = (height - top - bottom) * 0.8 });
        if (header.Elements.Count == 0) Gap(header.Elements, 0.1);
        if (footer.Elements.Count == 0) Gap(footer.Elements, 0.1);
    }

    // The height that a header or footer takes, laid out alone on a very tall page.
    private static double Measure(Container? slot, Frame frame, double width, double margin)
    {
        if (slot == null || slot.IsEmpty) return 0;
        var probe = NewDocument();
        var section = probe.AddSection();
        section.PageSetup.PageWidth = Unit.FromPoint(width);
        section.PageSetup.PageHeight = Unit.FromPoint(14000);
        section.PageSetup.TopMargin = section.PageSetup.BottomMargin = 0;
        section.PageSetup.LeftMargin = section.PageSetup.RightMargin = Unit.FromPoint(margin);
        Render(slot, section.Elements, frame);
        var renderer = new DocumentRenderer(probe);
        renderer.PrepareDocument();
        return renderer.GetRenderInfoFromPage(1)
            .Select(info => info.LayoutInfo.ContentArea)
            .Select(area => area.Y.Point + area.Height.Point)
            .DefaultIfEmpty(0).Max();
    }

    private static void Render(Container? slot, DocumentElements target, Frame frame)
    {
        if (slot == null) return;
        if (slot.Center) frame = frame with { Center = true };
        if (slot.PadTop > 0) Gap(target, slot.PadTop);
        switch (slot.Child)
        {
            case null when slot.Height is { } gap:
                Gap(target, gap);
                break;
            case Infrastructure.PageBreak:
                target.AddPageBreak();
                break;
            case ColumnDescriptor column:
                bool first = true;
                foreach (var item in column.Items.Where(i => !i.IsEmpty))
                {
                    if (!first && column.Gap > 0) Gap(target, column.Gap);
                    Render(item, target, frame);
                    first = false;
                }
                break;
            case RowDescriptor row when row.Items.Count > 0:
                float total = row.Items.Sum(i => i.Weight);
                var widths = row.Items.Select(i => frame.Width * i.Weight / total).ToList();
                var cells = Grid(target, widths, frame.Center).AddRow().Cells;
                for (int i = 0; i < widths.Count; i++)
                    Render(row.Items[i].Slot, cells[i].Elements, frame with { Width = widths[i] });
                break;
            case TableDescriptor table when table.Columns.Widths.Count > 0:
                var grid = Grid(target, table.Columns.Widths.Select(w => (double)w).ToList(), frame.Center);
                Fill(grid, table.HeaderCells.Cells, true, frame);
                Fill(grid, table.BodyCells.Cells, false, frame);
                break;
            case TextDescriptor text:
                RenderText(text, target, frame);
                break;
            case ImageDescriptor image:
                RenderImage(image.Source, target, frame);
                break;
        }
        if (slot.PadBottom > 0) Gap(target, slot.PadBottom);
    }

    // A borderless table without cell padding, used for rows and tables alike.
    private static Table Grid(DocumentElements target, IReadOnlyList<double> widths, bool center)
    {
        var table = target.AddTable();
        table.LeftPadding = table.RightPadding = table.TopPadding = table.BottomPadding = 0;
        foreach (var width in widths) table.AddColumn(Unit.FromPoint(width));
        if (center) table.Rows.Alignment = RowAlignment.Center;
        return table;
    }

    // Cells fill the grid left to right; heading rows repeat on each page the table runs onto.
    private static void Fill(Table table, List<Container> cells, bool heading, Frame frame)
    {
        int columns = table.Columns.Count;
        Row? row = null;
        for (int i = 0; i < cells.Count; i++)
        {
            if (i % columns == 0)
            {
                row = table.AddRow();
                row.HeadingFormat = heading;
            }
            Render(cells[i], row!.Cells[i % columns].Elements, frame with { Width = table.Columns[i % columns].Width.Point });
        }
    }

    private static void RenderText(TextDescriptor text, DocumentElements target, Frame frame)
    {
        var paragraph = target.AddParagraph();
        paragraph.Format.Alignment = text.Center || frame.Center ? ParagraphAlignment.Center : ParagraphAlignment.Left;
        for (int r = 0; r < text.Runs.Count; r++)
        {
            var run = text.Runs[r];
            var style = run.Style.Over(frame.Style);
            var formatted = paragraph.AddFormattedText();
            if (style.Family != null) formatted.Font.Name = style.Family;
            if (style.Size != null) formatted.Font.Size = style.Size.Value;
            if (style.Color != null) formatted.Font.Color = ParseColor(style.Color);
            formatted.Font.Bold = style.IsBold == true;
            formatted.Font.Italic = style.IsItalic == true;
            if (run.Kind == RunKind.PageNumber) formatted.AddPageField();
            else if (run.Kind == RunKind.TotalPages) formatted.AddNumPagesField();
            else
            {
                // A line break at the very end would leave an empty line below the paragraph.
                string content = run.Text.Replace("\r\n", "\n").Replace('\r', '\n').Replace("\t", "    ");
                if (r == text.Runs.Count - 1) content = content.TrimEnd('\n');
                var lines = content.Split('\n');
                for (int l = 0; l < lines.Length; l++)
                {
                    if (l > 0) formatted.AddLineBreak();
                    if (lines[l].Length > 0) formatted.AddText(KeepSpaces(lines[l]));
                }
            }
        }
    }

    // MigraDoc drops leading spaces and collapses runs of them; a no-break space in place of each
    // space that starts a line or follows another keeps indentation and columns.
    private static string KeepSpaces(string line) => Regex.Replace(line, "(?<=^| ) ", "\u00A0");

    // Fitted to the available width with the aspect ratio kept, and no taller than MaxHeight. PNGs go
    // in losslessly; the quality applies to images that PdfSharpCore stores as JPEG.
    private static void RenderImage(Infrastructure.Image image, DocumentElements target, Frame frame)
    {
        var data = image.Data;
        var source = ImageSource.FromBinary($"image{Interlocked.Increment(ref _imageCount)}", () => data, 90);
        double width = Math.Min(frame.Width, frame.MaxHeight * source.Width / Math.Max(1, source.Height));
        var paragraph = target.AddParagraph();
        paragraph.Format.Alignment = frame.Center ? ParagraphAlignment.Center : ParagraphAlignment.Left;
        var picture = paragraph.AddImage(source);
        picture.LockAspectRatio = true;
        picture.Width = Unit.FromPoint(width);
    }

    // An empty paragraph exactly this tall.
    private static void Gap(DocumentElements target, double points)
    {
        var paragraph = target.AddParagraph();
        paragraph.Format.LineSpacingRule = LineSpacingRule.Exactly;
        paragraph.Format.LineSpacing = Unit.FromPoint(points);
        paragraph.Format.SpaceBefore = paragraph.Format.SpaceAfter = 0;
    }

    // "#RRGGBB" or "#AARRGGBB".
    private static Color ParseColor(string color)
    {
        uint value = uint.Parse(color.TrimStart('#'), NumberStyles.HexNumber, CultureInfo.InvariantCulture);
        return new Color(color.TrimStart('#').Length <= 6 ? 0xFF000000 | value : value);
    }
}
