/*
 * Builds the angiogenesis and cell migration reports for an experiment and gathers the supporting
 * files beside them. Both entry points take shared values from the first analyzer settings entry
 * and add the current time to the experiment name. They hand PDF and summary generation to the
 * report classes, then copy per-well files into images/<well> under the output folder. Existing
 * files at a destination are overwritten.
 */
using System;
using System.IO;
using QuestPDF;
using QuestPDF.Infrastructure;
using WpfApp1;

namespace vellefen
{
    public static class ReportTool
    {
        /// <summary>
        /// Runs once before the first call to either method, so the QuestPDF license is set before
        /// any document is generated.
        /// </summary>
        static ReportTool()
        {
            // Use property assignment for v2.x+ compatibility
            Settings.License = LicenseType.Community; // Or Professional/Enterprise
        }

        /// <summary>
        /// Throws ArgumentException when there are no analyzer settings, when the first entry has
        /// no output analysis folder, or when a well with a file to copy has no WellName. A throw
        /// during copying leaves the report and any earlier copies on disk.
        /// </summary>
        public static void RunAngiogenesisReport(ExperimentSettings experimentSettings, string reportOutFolder)
        {
            // get any values from first ImageAnalyzerSettings, only the output image folder differs between them
            if (experimentSettings.ImageAnalyzerSettings == null || experimentSettings.ImageAnalyzerSettings.Count == 0)
            {
                throw new ArgumentException("Settings list is empty.", nameof(experimentSettings.ImageAnalyzerSettings));
            }
            // Only this first entry supplies the analysis folder passed to the report.
            var settings = experimentSettings.ImageAnalyzerSettings[0];

            // Created before the report is written; CreateDirectory does nothing if the folder
            // already exists.
            Directory.CreateDirectory(reportOutFolder); // ensure dir exists
            var report = new AngiogenesisReport(experimentSettings);

            // Generate PDF, .txt, .xlsx summar(ies)
            string experimentNme = experimentSettings.Name.Trim().Replace(" ", "_");
            // The time suffix keeps repeat runs apart: an experiment named 'Tube Assay 1' becomes
            // Tube_Assay_1, then an underscore and the local date and time to the second.
            experimentNme = $"{experimentNme}_{DateTime.Now:yyyyMMdd_HHmmss}";

            if(string.IsNullOrWhiteSpace(settings.OutputImageAnalysisFolder))
            {
                throw new ArgumentException("OutputImageAnalysisFolder is null or empty.", nameof(settings.OutputImageAnalysisFolder));
            }

            report.Create(experimentSettings, settings.OutputImageAnalysisFolder, reportOutFolder, experimentNme);
            
            // Copy Output Images to report folder 
            foreach (var s in experimentSettings.ImageAnalyzerSettings)
            {
                // Check if there are any output images to copy
                if (s.OutputImagesMeta != null && s.OutputImagesMeta.Count > 0)
                {
                    // Files are placed in the well folder by file name alone, so two sources with
                    // the same name in one well overwrite each other and the later one wins.
                    foreach (var o in s.OutputImagesMeta)
                    {
                        // Check if we have a valid file path and the file exists
                        if (!string.IsNullOrWhiteSpace(o.FullFilePath) && File.Exists(o.FullFilePath))
                        {
                            // The WellName check runs only once a file qualifies for copying, so a
                            // well with no existing files passes even without a name.
                            if(s.WellName == null)
                            {
                                throw new ArgumentException("WellName is null in ImageAnalyzerSettings.", nameof(s.WellName));
                            }
                            string destFileName = Path.Combine(reportOutFolder, "images", s.WellName, Path.GetFileName(o.FullFilePath));
                            string? directory = Path.GetDirectoryName(destFileName);
                            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                            File.Copy(o.FullFilePath, destFileName, true);
                        }
                    }
                }
            }

            // Input Images
            foreach (var s in experimentSettings.ImageAnalyzerSettings)
            {
                if (s.InputImagePaths != null && s.InputImagePaths.Count > 0)
                {
                    // Input images go into the same well folder as the outputs and are copied
                    // second, so an input with the same file name as an output replaces it.
                    foreach (var o in s.InputImagePaths)
                    {
                        // Check if we have a valid file path and the file exists
                        if (!string.IsNullOrWhiteSpace(o.FullFilePath) && File.Exists(o.FullFilePath))
                        {
                            if(s.WellName == null)
                            {
                                throw new ArgumentException("WellName is null in ImageAnalyzerSettings.", nameof(s.WellName));
                            }
                            string destFileName = Path.Combine(reportOutFolder, "images", s.WellName, Path.GetFileName(o.FullFilePath));
                            string? directory = Path.GetDirectoryName(destFileName);
                            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                            File.Copy(o.FullFilePath, destFileName, true);
                        }
                    }
                }
            }

            // Prints the folder joined with the timestamped base name that was passed to Create.
            Console.WriteLine("Report generated at: " + System.IO.Path.Combine(reportOutFolder, experimentNme));
        }

        /// <summary>
        /// Follows the angiogenesis flow, but instead of input images it copies a fixed set of
        /// tracking and metric files from each well's analysis folder. Any of those files may be
        /// absent.
        /// </summary>
        public static void RunCellMigrationReport(ExperimentSettings experimentSettings, string reportOutFolder)
        {
            if (experimentSettings.ImageAnalyzerSettings == null || experimentSettings.ImageAnalyzerSettings.Count == 0)
            {
                throw new ArgumentException("Settings list is empty.", nameof(experimentSettings.ImageAnalyzerSettings));
            }

            var settings = experimentSettings.ImageAnalyzerSettings[0];
            
            Directory.CreateDirectory(reportOutFolder);
            var report = new CellMigrationReport(experimentSettings);
            
            string experimentNme = experimentSettings.Name.Trim().Replace(" ", "_");
            experimentNme = $"{experimentNme}_{DateTime.Now:yyyyMMdd_HHmmss}";

            if(string.IsNullOrWhiteSpace(settings.OutputImageAnalysisFolder))
            {
                throw new ArgumentException("OutputImageAnalysisFolder is null or empty.", nameof(settings.OutputImageAnalysisFolder));
            }

            report.Create(experimentSettings, settings.OutputImageAnalysisFolder, reportOutFolder, experimentNme);
            
            // Copy Output Images to report folder 
            foreach (var s in experimentSettings.ImageAnalyzerSettings)
            {
                if (s.OutputImagesMeta != null && s.OutputImagesMeta.Count > 0)
                {
                    foreach (var o in s.OutputImagesMeta)
                    {
                        if (!string.IsNullOrWhiteSpace(o.FullFilePath) && File.Exists(o.FullFilePath))
                        {
                            if(s.WellName == null)
                            {
                                throw new ArgumentException("WellName is null in ImageAnalyzerSettings.", nameof(s.WellName));
                            }
                            string destFileName = Path.Combine(reportOutFolder, "images", s.WellName, Path.GetFileName(o.FullFilePath));
                            string? directory = Path.GetDirectoryName(destFileName);
                            if (!string.IsNullOrEmpty(directory)) Directory.CreateDirectory(directory);
                            File.Copy(o.FullFilePath, destFileName, true);
                        }
                    }
                }
            }

            // Copy all tracking CSVs and ibidi txt over
            foreach (var s in experimentSettings.ImageAnalyzerSettings)
            {
                // Unlike the image loops, every well must have a name here, even one with no data
                // files.
                if (s.WellName == null)
                {
                    throw new ArgumentException("WellName is null in ImageAnalyzerSettings.", nameof(s.WellName));
                }
                string destDir = Path.Combine(reportOutFolder, "images", s.WellName);
                // The well folder is created even when none of the listed files exist.
                Directory.CreateDirectory(destDir);
                
                string[] dataFiles = {
                    "ibidi_tracks.txt",
                    "chemotaxis_metrics.csv",
                    "chemotaxis_summary.txt",
                    "migration_metrics.csv",
                    "migration_summary.txt",
                    "raw_detections.csv"
                };

                foreach (var file in dataFiles)
                {
                    // Each well reads from its own OutputImageAnalysisFolder, not the first
                    // entry's, and missing files are skipped without notice.
                    string srcPath = Path.Combine(s.OutputImageAnalysisFolder, file);
                    if (File.Exists(srcPath))
                    {
                        string destPath = Path.Combine(destDir, file);
                        File.Copy(srcPath, destPath, true);
                    }
                }
            }

            Console.WriteLine("Cell Migration report generated at: " + System.IO.Path.Combine(reportOutFolder, experimentNme));
        }
    }
}
