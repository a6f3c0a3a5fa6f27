using System;
using System.Collections.Generic;

namespace vellefen;

/// <summary>
/// Describes the frames selected for a single experiment well.
/// </summary>
public sealed class AnalyzerInputManifest
{
    /// <summary>
    /// Null arguments become an empty name or an empty list, so callers can read Files and
    /// ImageCount without null checks.
    /// </summary>
    public AnalyzerInputManifest(int wellId, string wellName, IReadOnlyList<string> files)
    {
        WellId = wellId;
        WellName = wellName ?? string.Empty;
        Files = files ?? Array.Empty<string>();
    }

    public int WellId { get; }
    public string WellName { get; }
    public IReadOnlyList<string> Files { get; }
    public int ImageCount => Files.Count;
}
