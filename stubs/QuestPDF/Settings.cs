// Stand-in for the QuestPDF package (not served here): a small fluent document API of its own that
// lays documents out through MigraDocCore. This file: the global settings.
using QuestPDF.Infrastructure;

namespace QuestPDF;

/// <summary>Global settings; the licence is recorded only, the stand-in needs none.</summary>
public static class Settings
{
    public static LicenseType? License { get; set; }
}
