using System.Collections.Generic;

namespace WpfApp1.Services
{
    /// <summary>
    /// Contains all the information needed to build an analysis plan
    /// </summary>
    public class AnalysisPlanContext
    {
        /// <summary>
        /// The type of analysis (Angiogenesis, Cell Migration or Chemotaxis)
        /// </summary>
        public vellefen.AssayType AssayType { get; init; }

        /// <summary>
        /// Spatial calibration
        /// </summary>
        public double MicronsPerPixel { get; init; }

        /// <summary>
        /// Temporal calibration
        /// </summary>
        public double SecondsPerFrame { get; init; }

        /// <summary>
        /// Well plate map: well name -> (file paths, well ID)
        /// </summary>
        public Dictionary<string, (List<string> Files, int WellId)> WellMap { get; init; } = null!;

        /// <summary>
        /// Position summary from analysis results (optional, used for frame counts)
        /// </summary>
        public System.Collections.Generic.List<vellefen.PositionSummary>? PositionsSummary { get; init; }

        /// <summary>
        /// Location of the chemoattractant reservoir
        /// </summary>
        public vellefen.ReservoirLocation ChemoattractantLocation { get; init; }

        /// <summary>
        /// Output folder for saving results
        /// </summary>
        public string OutputRoot { get; init; } = string.Empty;

        /// <summary>
        /// Base directory for model files
        /// </summary>
        public string ModelBaseDirectory { get; init; } = string.Empty;
    }
}
