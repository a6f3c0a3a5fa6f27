/*
 * Extracts each page's text for tests by building, per page, a table from font resource name to
 * code-to-text map, then walking the page's content operators in order. The walk keeps the current
 * map across operators, replacing it at each font change. It appends decoded strings for the
 * text-showing operators and a new line at each text-block end. It then tidies the spaces.
 * ImageCounts separately counts each page's XObject paint operators.
 */
using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;
using PdfSharpCore.Pdf;
using PdfSharpCore.Pdf.Content;
using PdfSharpCore.Pdf.Content.Objects;
using PdfSharpCore.Pdf.IO;

namespace vellefen.Tests;

/// <summary>
/// Reads back the text of a PDF's pages, one string per page: the fonts' ToUnicode maps turn the glyph codes into
/// text, one space (no-break spaces too) separates the pieces of text drawn apart (words, table cells), a new line the
/// text blocks.
/// </summary>
public static class PdfText
{
    public static List<string> Pages(string path)
    {
        using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        var pages = new List<string>();
        foreach (var page in document.Pages)
        {
            // Keyed by the resource names that Tf operands use, so a font change can look its map
            // up directly.
            var maps = new Dictionary<string, Dictionary<int, string>>();
            var fonts = page.Resources.Elements.GetDictionary("/Font");
            if (fonts != null)
                foreach (var name in fonts.Elements.Keys)
                    maps[name] = ReadToUnicode(fonts.Elements.GetDictionary(name));
            var text = new StringBuilder();
            Dictionary<int, string>? map = null;
            // The map travels by ref so the font chosen by one Tf stays in force for later
            // operators; it starts null, so text before any Tf is appended raw.
            Walk(ContentReader.ReadContent(page), text, maps, ref map);
            // No-break spaces become spaces, runs of spaces shrink to one, spaces around new lines
            // go, then the ends are trimmed: "a  \n  b " gives "a\nb".
            pages.Add(Regex.Replace(Regex.Replace(text.ToString().Replace('\u00A0', ' '), " {2,}", " "), " *\n *", "\n").Trim());
        }
        return pages;
    }

    /// <summary>How many images each page draws.</summary>
    public static List<int> ImageCounts(string path)
    {
        using var document = PdfReader.Open(path, PdfDocumentOpenMode.Import);
        // Counts every Do operator, the PDF operator that paints an XObject.
        return document.Pages.Cast<PdfPage>()
            .Select(page => ContentReader.ReadContent(page).OfType<COperator>().Count(op => op.OpCode.Name == "Do"))
            .ToList();
    }

    private static void Walk(CSequence sequence, StringBuilder text, Dictionary<string, Dictionary<int, string>> maps, ref Dictionary<int, string>? map)
    {
        foreach (var item in sequence)
        {
            if (item is not COperator op) continue;
            switch (op.OpCode.Name)
            {
                case "Tf":
                    // An unknown font name sets map to null, so its text is appended undecoded.
                    maps.TryGetValue(((CName)op.Operands[0]).Name, out map);
                    break;
                // The string is taken as the last operand because " carries two spacing numbers
                // before it.
                case "Tj" or "'" or "\"":
                    if (op.Operands[^1] is CString s) Append(text, s, map);
                    Separate(text);
                    break;
                case "TJ":
                    foreach (var part in (CArray)op.Operands[0])
                        if (part is CString piece) Append(text, piece, map);
                    Separate(text);
                    break;
                case "ET":
                    text.Append('\n');
                    break;
            }
        }
    }

    // Words broken after a hyphen go on without a space.
    private static void Separate(StringBuilder text)
    {
        // After "heal-" the next piece follows directly ("heal-ing"); a lone "-" or "5-" still
        // gets a space.
        if (!(text.Length > 1 && text[^1] == '-' && char.IsLetter(text[^2]))) text.Append(' ');
    }

    private static void Append(StringBuilder text, CString s, Dictionary<int, string>? map)
    {
        string raw = s.Value;
        if (map == null)
        {
            text.Append(raw);
            return;
        }
        // Codes are two bytes, big-endian: chars 0x00,0x41 give code 0x41. A trailing odd byte is
        // dropped, and a code missing from the map becomes "?".
        for (int i = 0; i + 1 < raw.Length; i += 2)
            text.Append(map.TryGetValue(raw[i] << 8 | raw[i + 1], out var u) ? u : "?");
    }

    private static Dictionary<int, string> ReadToUnicode(PdfDictionary? font)
    {
        var map = new Dictionary<int, string>();
        // A font with no ToUnicode stream gets an empty but non-null map.
        if (font?.Elements.GetReference("/ToUnicode")?.Value is not PdfDictionary cmap || cmap.Stream == null) return map;
        string body = Encoding.ASCII.GetString(cmap.Stream.UnfilteredValue);
        foreach (Match block in Regex.Matches(body, @"beginbfrange(.*?)endbfrange", RegexOptions.Singleline))
            foreach (Match m in Regex.Matches(block.Groups[1].Value, @"<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>"))
            {
                int from = Hex(m.Groups[1].Value), to = Hex(m.Groups[2].Value), first = Hex(m.Groups[3].Value);
                // Each code in the range maps to consecutive characters: <0003><0005><0041> gives
                // 3→A, 4→B, 5→C.
                for (int c = from; c <= to; c++) map[c] = char.ConvertFromUtf32(first + c - from);
            }
        // Single-code entries are read after the ranges, so they overwrite any range entry for the
        // same code.
        foreach (Match block in Regex.Matches(body, @"beginbfchar(.*?)endbfchar", RegexOptions.Singleline))
            foreach (Match m in Regex.Matches(block.Groups[1].Value, @"<([0-9A-Fa-f]+)>\s*<([0-9A-Fa-f]+)>"))
                map[Hex(m.Groups[1].Value)] = char.ConvertFromUtf32(Hex(m.Groups[2].Value));
        return map;
    }

    /// <summary>
    /// The hex digits arrive without a prefix, which HexNumber requires.
    /// </summary>
    private static int Hex(string s) => int.Parse(s, NumberStyles.HexNumber);
}
