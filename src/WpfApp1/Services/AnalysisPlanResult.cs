/*
 * Read-only holder for the configured experiment settings and the three folder paths that Build
 * created; every argument is null-checked when it is constructed.
 */
using System;

namespace WpfApp1.Services
{
    /// <summary>
    /// Result of building an analysis plan
    /// </summary>
    public class AnalysisPlanResult
    {
        /// <summary>
        /// Only null is rejected: empty strings are accepted, and the paths are not checked for
        /// existence.
        /// </summary>
        public AnalysisPlanResult(
            vellefen.ExperimentSettings experimentSettings,
            string analysisOutputFolder,
            string reportOutputFolder,
            string timestampedRoot)
        {
            ExperimentSettings = experimentSettings ?? throw new ArgumentNullException(nameof(experimentSettings));
            AnalysisOutputFolder = analysisOutputFolder ?? throw new ArgumentNullException(nameof(analysisOutputFolder));
            ReportOutputFolder = reportOutputFolder ?? throw new ArgumentNullException(nameof(reportOutputFolder));
            TimestampedRoot = timestampedRoot ?? throw new ArgumentNullException(nameof(timestampedRoot));
        }

        public vellefen.ExperimentSettings ExperimentSettings { get; }
        public string AnalysisOutputFolder { get; }
        public string ReportOutputFolder { get; }
        public string TimestampedRoot { get; }
    }
}
