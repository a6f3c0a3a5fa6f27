using System;
using System.Collections.Generic;
using System.Linq;

namespace vellefen;

public static class AssayTypes
{
    public const string Angiogenesis_Tube_Formation_Version_1_0 = "Angiogenesis_Tube_Formation_Version_1_0";
    public const string Wound_Healing_Version_1_0 = "Wound_Healing_Version_1_0";
    public const string Cell_Migration_Chemotaxis_Version_1_0 = "Cell_Migration_Chemotaxis_Version_1_0";

    // Backwards-compatible aliases (use these in code instead of the longer names)
    public const string AngiogenesisTubeFormation = Angiogenesis_Tube_Formation_Version_1_0;
    public const string WoundHealing = Wound_Healing_Version_1_0;
    public const string CellMigration = Cell_Migration_Chemotaxis_Version_1_0;
    [Obsolete("Use CellMigration instead. Chemotaxis and CellMigration have been combined.")]
    public const string Chemotaxis = Cell_Migration_Chemotaxis_Version_1_0;

    /// <summary>
    /// Listed in All, so IsValid accepts it even though it is not an assay.
    /// </summary>
    public const string UnLimitedUsage = "VelleFen-Unlimited Usage";

    // All assay types for easy iteration
    public static readonly IReadOnlyList<string> All = [Angiogenesis_Tube_Formation_Version_1_0,
                                                        Wound_Healing_Version_1_0,
                                                        Cell_Migration_Chemotaxis_Version_1_0,
                                                        UnLimitedUsage
                                                        ];

    // Validation method
    public static bool IsValid(string feature) => All.Contains(feature);

    // Maps to JSON key names
    public static string GetUsageKey(string feature) => feature switch
    {
        Angiogenesis_Tube_Formation_Version_1_0 => "angiogenesis",
        Wound_Healing_Version_1_0 => "wound_healing",
        Cell_Migration_Chemotaxis_Version_1_0 => "cell_migration",
        UnLimitedUsage => "unlimited_usage",
        // Display names like "Cell Migration" are normalized to the JSON key (lowercase, underscores).
        _ => feature.ToLower().Replace(" ", "_")
    };
}
