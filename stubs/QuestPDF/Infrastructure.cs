// Stand-in for the QuestPDF package (not served here): a small fluent document API of its own that
// lays documents out through MigraDocCore. This file: the containers, images and text styles that
// the fluent calls build up; QuestPDF.Drawing turns them into MigraDoc objects.
using System;
using QuestPDF.Fluent;

namespace QuestPDF.Infrastructure;

public enum LicenseType { Community, Professional, Enterprise }

/// <summary>A slot in the layout that takes one element; see the extensions in QuestPDF.Fluent.</summary>
public interface IContainer { }

/// <summary>What Document.Create hands to its callback: each Page call adds pages.</summary>
public interface IDocumentContainer
{
    void Page(Action<PageDescriptor> handler);
}

/// <summary>Encoded image bytes (PNG, JPEG, ...), decoded when the document is rendered.</summary>
public sealed class Image
{
    internal byte[] Data { get; }

    private Image(byte[] data) => Data = data;

    public static Image FromBinaryData(byte[] data) => new(data ?? throw new ArgumentNullException(nameof(data)));
}

/// <summary>
/// Text style for a page's DefaultTextStyle; unset values come from the enclosing style. (Named so
/// as not to clash with Charting's TextStyle, which some callers import beside these namespaces.)
/// </summary>
public sealed record SpanStyle
{
    internal float? Size { get; init; }
    internal string? Family { get; init; }
    internal string? Color { get; init; }
    internal bool? IsBold { get; init; }
    internal bool? IsItalic { get; init; }

    public SpanStyle FontSize(float size) => this with { Size = size };
    public SpanStyle FontFamily(string family) => this with { Family = family };
    public SpanStyle FontColor(string color) => this with { Color = color };
    public SpanStyle Bold() => this with { IsBold = true };
    public SpanStyle SemiBold() => Bold();
    public SpanStyle Italic() => this with { IsItalic = true };

    /// <summary>This style with the values it leaves unset taken from <paramref name="basis"/>.</summary>
    internal SpanStyle Over(SpanStyle basis) => new()
    {
        Size = Size ?? basis.Size, Family = Family ?? basis.Family, Color = Color ?? basis.Color,
        IsBold = IsBold ?? basis.IsBold, IsItalic = IsItalic ?? basis.IsItalic,
    };
}

/// <summary>A container's spacing and alignment, and the one element put into it.</summary>
internal sealed class Container : IContainer
{
    public float PadTop, PadBottom;
    public float? Height;
    public bool Center;
    public object? Child;   // a descriptor from QuestPDF.Fluent, or PageBreak

    public bool IsEmpty => Child == null && Height == null && PadTop == 0 && PadBottom == 0;

    public T Set<T>(T child) where T : class
    {
        if (Child != null) throw new InvalidOperationException("A container holds only one element.");
        Child = child;
        return child;
    }
}

internal sealed class PageBreak
{
    public static readonly PageBreak Instance = new();
}
