/*
 * Gives every assay type a fixed integer, so a value saved or exchanged as a number keeps naming
 * the same assay even if members are reordered.
 */
namespace vellefen
{
    /// <summary>
    /// Unknown is 0, so an unset assay type reads as Unknown.
    /// </summary>
    public enum AssayType
    {
        Unknown = 0,
        CellCount = 1,
        CellClassification = 2,
        ObjectDetection = 3,
        ImageSegmentation = 4,
        ImageClassification = 5,
        ObjectTracking = 6,
        ImageRegistration = 7,
        AngiogenesisTubeFormation = 8,
        Chemotaxis = 9,
        CellMigration = 10,
        WoundHealing = 11,
        CellProliferation = 12,
        PrirovoLab = 13,
        CR_N1 = 14,
        MD_MDA_231 = 15,
        ImageAnalyzer_Angio_Ring = 16,
        Prirovo3DCollagenMatrixCellMigration = 17,
        ThreeDMigration = 18,
        /// <summary>
        /// Values run from 0 to 19 without gaps; a member added after this one without a value
        /// would take 20.
        /// </summary>
        RELIANCE_2023_MP4_CHEMOTAXIS_NEW = 19
    }
}
