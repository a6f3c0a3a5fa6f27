// Stand-in for the QuestPDF package (not served here): a small fluent document API of its own that
// lays documents out through MigraDocCore. This file: page sizes and named colours.
namespace QuestPDF.Helpers;

/// <summary>A page size in points (1/72 inch).</summary>
public sealed record PageSize(float Width, float Height);

public static class PageSizes
{
    public static readonly PageSize A4 = new(595.28f, 841.89f);
}

/// <summary>Named colours as "#RRGGBB" strings (Material palette).</summary>
public static class Colors
{
    public const string White = "#FFFFFF";

    public static class Blue
    {
        public const string Medium = "#2196F3";
    }

    public static class Grey
    {
        public const string Darken2 = "#616161";
    }
}
