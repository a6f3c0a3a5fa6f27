// Stand-in for the QuestPDF package (not served here): a small fluent document API of its own that
// lays documents out through MigraDocCore. This file: the font resolver PdfSharpCore draws with.
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using PdfSharpCore.Fonts;

namespace QuestPDF.Drawing;

/// <summary>
/// Maps any family name to an installed TrueType font of the same kind (monospace, serif or sans):
/// DejaVu (Debian's fonts-dejavu-core), Liberation, or Windows' Courier New, Times New Roman and
/// Arial. Bold and italic faces that are not installed are simulated.
/// </summary>
public sealed class FallbackFontResolver : IFontResolver
{
    // Per kind, candidate families in order of preference: regular, bold, italic, bold italic file names.
    private static readonly Dictionary<string, string[][]> Families = new()
    {
        ["mono"] = new[]
        {
            new[] { "DejaVuSansMono", "DejaVuSansMono-Bold", "DejaVuSansMono-Oblique", "DejaVuSansMono-BoldOblique" },
            new[] { "LiberationMono-Regular", "LiberationMono-Bold", "LiberationMono-Italic", "LiberationMono-BoldItalic" },
            new[] { "cour", "courbd", "couri", "courbi" },
        },
        ["serif"] = new[]
        {
            new[] { "DejaVuSerif", "DejaVuSerif-Bold", "DejaVuSerif-Italic", "DejaVuSerif-BoldItalic" },
            new[] { "LiberationSerif-Regular", "LiberationSerif-Bold", "LiberationSerif-Italic", "LiberationSerif-BoldItalic" },
            new[] { "times", "timesbd", "timesi", "timesbi" },
        },
        ["sans"] = new[]
        {
            new[] { "DejaVuSans", "DejaVuSans-Bold", "DejaVuSans-Oblique", "DejaVuSans-BoldOblique" },
            new[] { "LiberationSans-Regular", "LiberationSans-Bold", "LiberationSans-Italic", "LiberationSans-BoldItalic" },
            new[] { "arial", "arialbd", "ariali", "arialbi" },
        },
    };

    private readonly Dictionary<string, string> _files = new(StringComparer.OrdinalIgnoreCase);
    private readonly ConcurrentDictionary<string, byte[]> _data = new();

    public FallbackFontResolver()
    {
        string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        var folders = new[]
        {
            "/usr/share/fonts", "/usr/local/share/fonts", Path.Combine(home, ".fonts"),
            Path.Combine(home, ".local/share/fonts"), Environment.GetFolderPath(Environment.SpecialFolder.Fonts),
        };
        var options = new EnumerationOptions
        {
            RecurseSubdirectories = true, IgnoreInaccessible = true, MatchCasing = MatchCasing.CaseInsensitive,
        };
        foreach (var folder in folders.Where(f => f.Length > 0 && Directory.Exists(f)))
            foreach (var file in Directory.EnumerateFiles(folder, "*.ttf", options))
                _files.TryAdd(Path.GetFileNameWithoutExtension(file), file);
    }

    public string DefaultFontName => "DejaVu Sans";

    public FontResolverInfo ResolveTypeface(string familyName, bool isBold, bool isItalic)
    {
        string name = familyName.ToLowerInvariant();
        string kind = name.Contains("mono") || name.Contains("courier") || name.Contains("consol") ? "mono"
            : (name.Contains("serif") && !name.Contains("sans")) || name.Contains("times") || name.Contains("georgia") ? "serif"
            : "sans";
        var faces = Families[kind].Concat(Families["sans"]).FirstOrDefault(f => _files.ContainsKey(f[0]))
            ?? throw new InvalidOperationException(
                "No TrueType font found for the PDF; install one (on Debian: apt-get install fonts-dejavu-core).");
        int style = (isBold ? 1 : 0) + (isItalic ? 2 : 0);
        if (_files.TryGetValue(faces[style], out var styled)) return new FontResolverInfo(styled);
        if (isBold && isItalic && _files.TryGetValue(faces[1], out var bold)) return new FontResolverInfo(bold, false, true);
        if (isBold && isItalic && _files.TryGetValue(faces[2], out var italic)) return new FontResolverInfo(italic, true, false);
        return new FontResolverInfo(_files[faces[0]], isBold, isItalic);
    }

    public byte[] GetFont(string faceName) => _data.GetOrAdd(faceName, File.ReadAllBytes);
}
