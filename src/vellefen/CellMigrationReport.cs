/*
 * Builds a cell migration report for one experiment as two outputs: a PDF laid out with QuestPDF
 * and an HTML page assembled in a StringBuilder. Create stores the settings and makes the output
 * folder. QuestPDF then calls the header, content and footer compose methods while generating the
 * PDF, and each of them reads the shared ExperimentSet field. The per-well sections come from
 * summary text files already present in each well's OutputImageAnalysisFolder, which this class
 * reads but never writes. GetFrameCount serves both the PDF well list and the HTML page, so both
 * count frames the same way.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms.DataVisualization.Charting;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace vellefen
{
    /// <summary>
    /// Report generator for Cell Migration and Chemotaxis experiments.
    /// Displays metrics using ibidi (Chemotaxis) or RalmeNex Labs (Migration) standards.
    /// </summary>
    public class CellMigrationReport : GenericReport
    {
        /// <summary>
        /// Passes the settings to the base class. Create later overwrites ExperimentSet with the
        /// settings it is given, so the report content follows the Create argument.
        /// </summary>
        public CellMigrationReport(ExperimentSettings expSettings) : base(expSettings)
        {
            Name = "Cell Migration Analysis Report";
        }

        protected override void OpenAllTrackFiles()
        {
        }

        protected override void ExtractAllMetrics()
        {
        }

        protected override void CreateCharts()
        {
        }

        protected override void CreateMovies()
        {
            // Movies are not created for chemotaxis/migration
        }

        protected override void CreateCSV()
        {
        }

        /// <summary>
        /// Writes reportFileName.pdf and reportFileName.html side by side in reportOutFolder. For
        /// example, folder "out" and name "run1" give out/run1.pdf and out/run1.html.
        /// </summary>
        public void Create(ExperimentSettings experimentSettings, string outputImageAnalysisFolder, string reportOutFolder, string reportFileName)
        {
            // This must be set before Document.Create, because the compose callbacks read
            // ExperimentSet rather than the parameter when GeneratePdf lays out the page.
            ExperimentSet = experimentSettings;
            // CreateDirectory creates any missing parent folders and does nothing if the folder
            // exists, so both file writes below have a target.
            Directory.CreateDirectory(reportOutFolder);

            string pdfPath = Path.Combine(reportOutFolder, reportFileName + ".pdf");
            string htmlPath = Path.Combine(reportOutFolder, reportFileName + ".html");

            // Generate PDF
            Document.Create(container =>
            {
                // One page definition is enough: QuestPDF flows content that does not fit onto
                // further pages and repeats the header and footer on each of them.
                container.Page(page =>
                {
                    page.Size(PageSizes.A4);
                    // The margin is in points, the QuestPDF default unit.
                    page.Margin(50);
                    page.PageColor(Colors.White);
                    page.DefaultTextStyle(x => x.FontSize(11).FontFamily("Arial"));

                    page.Header().Element(ComposeHeader);
                    page.Content().Element(ComposeContent);
                    page.Footer().Element(ComposeFooter);
                });
            }).GeneratePdf(pdfPath);

            // Generate HTML report
            GenerateHtmlReport(htmlPath, experimentSettings);
        }

        private void ComposeHeader(IContainer container)
        {
            container.Row(row =>
            {
                row.RelativeItem().Column(column =>
                {
                    column.Item().Text("Cell Migration Analysis Report")
                        .SemiBold().FontSize(20).FontColor(Colors.Blue.Medium);
                    column.Item().Text($"Experiment: {ExperimentSet.Name}")
                        .FontSize(12);
                    // DateTime.Now is local machine time read during layout. The HTML page reads
                    // the clock separately, so the two timestamps can differ by a second.
                    column.Item().Text($"Generated: {DateTime.Now:yyyy-MM-dd HH:mm:ss}")
                        .FontSize(10).FontColor(Colors.Grey.Darken2);
                });
            });
        }

        private void ComposeContent(IContainer container)
        {
            container.PaddingVertical(20).Column(column =>
            {
                column.Spacing(15);

                // Experiment Information
                column.Item().Element(ComposeExperimentInfo);

                // Output Directory Structure
                column.Item().Element(ComposeOutputStructure);

                // Well Summary
                column.Item().Element(ComposeWellSummary);

                // Chemotaxis/Migration Metrics Summary
                column.Item().Element(inner =>
                {
                    // Only a Chemotaxis assay gets the chemotaxis section; any other assay type
                    // leaves this item empty. The migration section below is added for every assay
                    // type.
                    if (ExperimentSet.AssayType == AssayType.Chemotaxis)
                    {
                        ComposeChemotaxisMetrics(inner);
                    }
                });

                column.Item().Element(ComposeMigrationMetrics);
            });
        }

        private void ComposeExperimentInfo(IContainer container)
        {
            // Any AssayType other than Chemotaxis or CellMigration falls through to the default
            // label.
            string assayLabel = ExperimentSet.AssayType switch
            {
                AssayType.Chemotaxis => "Chemotaxis",
                AssayType.CellMigration => "Cell Migration",
                _ => "Cell Migration & Chemotaxis"
            };

            container.Column(column =>
            {
                column.Spacing(5);
                column.Item().Text("Experiment Information").SemiBold().FontSize(14);
                column.Item().Text($"Assay Type: {assayLabel}");
                column.Item().Text($"Description: {ExperimentSet.Description}");
                // Resolution is shown both ways. For example, MicronsPerPixel 0.5 prints as "2.000
                // pixels/µm (0.500 µm/pixel)". A zero value yields infinity rather than an
                // exception, because the division is floating point.
                column.Item().Text($"Resolution: {1.0 / ExperimentSet.MicronsPerPixel:F3} pixels/µm ({ExperimentSet.MicronsPerPixel:F3} µm/pixel)");
                column.Item().Text($"Frame Interval: {ExperimentSet.SecondsPerFrame:F1} seconds");
                column.Item().Text($"Chemoattractant Reservoir: {ExperimentSet.ChemoattractantLocation}");
            });
        }

        private void ComposeOutputStructure(IContainer container)
        {
            container.Column(column =>
            {
                column.Spacing(5);
                column.Item().Text("Output Directory Structure").SemiBold().FontSize(14);
                column.Item().Text("All analysis results are organized in the following structure:").FontSize(10);
                column.Item().PaddingTop(5).Text(text =>
                {
                    // A fixed example layout, printed in a monospaced font so the box-drawing
                    // characters line up. It is not built from the folders actually on disk.
                    text.Line("[OutputRoot]/").FontFamily("Courier New").FontSize(9);
                    text.Line("└── vellefen-YYYY-MM-DD-HH-MM-SS/").FontFamily("Courier New").FontSize(9);
                    text.Line("    ├── analysis_out/").FontFamily("Courier New").FontSize(9);
                    text.Line("    │   ├── WellA1/").FontFamily("Courier New").FontSize(9);
                    text.Line("    │   │   ├── cell_migration.xml").FontFamily("Courier New").FontSize(9);
                    text.Line("    │   │   ├── chemotaxis_metrics.csv").FontFamily("Courier New").FontSize(9);
                    text.Line("    │   │   ├── migration_metrics.csv").FontFamily("Courier New").FontSize(9);
                    text.Line("    │   │   ├── ibidi_tracks.txt").FontFamily("Courier New").FontSize(9);
                    text.Line("    │   │   ├── raw_detections.csv").FontFamily("Courier New").FontSize(9);
                    text.Line("    │   │   └── [annotated frames]").FontFamily("Courier New").FontSize(9);
                    text.Line("    │   └── WellA2/").FontFamily("Courier New").FontSize(9);
                    text.Line("    │       └── ...").FontFamily("Courier New").FontSize(9);
                    text.Line("    └── report_out/").FontFamily("Courier New").FontSize(9);
                    text.Line("        ├── report.pdf").FontFamily("Courier New").FontSize(9);
                    text.Line("        ├── images/").FontFamily("Courier New").FontSize(9);
                    text.Line("        └── metadata.json").FontFamily("Courier New").FontSize(9);
                });
            });
        }

        private void ComposeWellSummary(IContainer container)
        {
            container.Column(column =>
            {
                column.Spacing(5);
                column.Item().Text("Wells Analyzed").SemiBold().FontSize(14);

                // Writes one line per well in WellSettings order; an empty list leaves only the
                // heading.
                foreach (var well in ExperimentSet.WellSettings)
                {
                    int frameCount = GetFrameCount(well);
                    column.Item().Text($"• {well.Name}: {frameCount} frames processed");
                }
            });
        }

        private void ComposeChemotaxisMetrics(IContainer container)
        {
            container.Column(column =>
            {
                column.Spacing(5);
                column.Item().Text("Chemotaxis Metrics (ibidi Standard)").SemiBold().FontSize(14);

                // Read chemotaxis summary files for each well
                foreach (var well in ExperimentSet.WellSettings)
                {
                    string summaryFile = Path.Combine(well.OutputImageAnalysisFolder, "chemotaxis_summary.txt");
                    // A well without a summary file is skipped silently, heading included, so the
                    // section can end up showing only its title.
                    if (File.Exists(summaryFile))
                    {
                        column.Item().Text($"Well: {well.Name}").SemiBold();
                        string summaryText = File.ReadAllText(summaryFile);
                        // The whole file is inserted verbatim in a monospaced font, which keeps
                        // any column alignment the file uses.
                        column.Item().Text(summaryText).FontSize(9).FontFamily("Courier New");
                    }
                }
            });
        }

        private void ComposeMigrationMetrics(IContainer container)
        {
            container.Column(column =>
            {
                column.Spacing(5);
                column.Item().Text("Migration Metrics (RalmeNex Labs)").SemiBold().FontSize(14);

                // Read migration summary files for each well
                foreach (var well in ExperimentSet.WellSettings)
                {
                    // Same lookup as the chemotaxis section, but for migration_summary.txt; wells
                    // without the file are skipped.
                    string migSummaryFile = Path.Combine(well.OutputImageAnalysisFolder, "migration_summary.txt");
                    if (File.Exists(migSummaryFile))
                    {
                        column.Item().Text($"Well: {well.Name}").SemiBold();
                        string migSummaryText = File.ReadAllText(migSummaryFile);
                        column.Item().Text(migSummaryText).FontSize(9).FontFamily("Courier New");
                    }
                }
            });
        }

        private void ComposeFooter(IContainer container)
        {
            container.AlignCenter().Text(text =>
            {
                text.Span("Generated by FastTrack AI | RalmeNex Labs Inc. | ").FontSize(9);
                text.Span("Page ").FontSize(9);
                // QuestPDF fills in the page number on each page, so every footer shows its own
                // number.
                text.CurrentPageNumber().FontSize(9);
            });
        }

        /// <summary>
        /// Mirrors the PDF sections in one HTML string: experiment information, the same fixed
        /// folder layout, then one block per well with its frame count, both summaries and the data
        /// file links. It takes the settings as a parameter instead of reading ExperimentSet. The
        /// whole page is built in memory and written in a single call at the end.
        /// </summary>
        private void GenerateHtmlReport(string htmlPath, ExperimentSettings experimentSettings)
        {
            var sb = new StringBuilder();
            sb.AppendLine("<!DOCTYPE html>");
            sb.AppendLine("<html><head>");
            // Declaring UTF-8 matches the encoding File.WriteAllText uses by default, so µ and the
            // box-drawing characters display correctly.
            sb.AppendLine("<meta charset='utf-8'>");
            sb.AppendLine("<title>Cell Migration Analysis Report</title>");
            sb.AppendLine("<style>");
            sb.AppendLine("body { font-family: Arial, sans-serif; margin: 40px; }");
            sb.AppendLine("h1 { color: #0066cc; }");
            sb.AppendLine("h2 { color: #333; border-bottom: 2px solid #0066cc; padding-bottom: 5px; }");
            sb.AppendLine(".well { margin: 20px 0; padding: 15px; background-color: #f5f5f5; border-radius: 5px; }");
            sb.AppendLine("pre { background-color: #eee; padding: 10px; border-radius: 3px; overflow-x: auto; }");
            sb.AppendLine("table { border-collapse: collapse; width: 100%; margin: 15px 0; }");
            sb.AppendLine("th, td { border: 1px solid #ddd; padding: 8px; text-align: left; }");
            sb.AppendLine("th { background-color: #0066cc; color: white; }");
            sb.AppendLine("</style>");
            sb.AppendLine("</head><body>");

            sb.AppendLine("<h1>Cell Migration Analysis Report</h1>");
            sb.AppendLine($"<p><strong>Experiment:</strong> {experimentSettings.Name}</p>");
            sb.AppendLine($"<p><strong>Generated:</strong> {DateTime.Now:yyyy-MM-dd HH:mm:ss}</p>");

            // Experiment Information
            sb.AppendLine("<h2>Experiment Information</h2>");
            string assayLabel = experimentSettings.AssayType switch
            {
                AssayType.Chemotaxis => "Chemotaxis",
                AssayType.CellMigration => "Cell Migration",
                _ => "Cell Migration & Chemotaxis"
            };
            sb.AppendLine($"<p><strong>Assay Type:</strong> {assayLabel}</p>");
            sb.AppendLine($"<p><strong>Description:</strong> {experimentSettings.Description}</p>");
            sb.AppendLine($"<p><strong>Resolution:</strong> {1.0 / experimentSettings.MicronsPerPixel:F3} pixels/µm ({experimentSettings.MicronsPerPixel:F3} µm/pixel)</p>");
            sb.AppendLine($"<p><strong>Frame Interval:</strong> {experimentSettings.SecondsPerFrame:F1} seconds</p>");
            sb.AppendLine($"<p><strong>Chemoattractant Reservoir:</strong> {experimentSettings.ChemoattractantLocation}</p>");

            // Output Directory Structure
            sb.AppendLine("<h2>Output Directory Structure</h2>");
            sb.AppendLine("<p>All analysis results are organized in the following structure:</p>");
            // The pre element keeps whitespace, which preserves the tree's indentation.
            sb.AppendLine("<pre style='background-color: #f8f8f8; padding: 15px; border-left: 3px solid #0066cc;'>");
            sb.AppendLine("[OutputRoot]/");
            sb.AppendLine("└── vellefen-YYYY-MM-DD-HH-MM-SS/");
            sb.AppendLine("    ├── analysis_out/");
            sb.AppendLine("    │   ├── WellA1/");
            sb.AppendLine("    │   │   ├── cell_migration.xml");
            sb.AppendLine("    │   │   ├── chemotaxis_metrics.csv");
            sb.AppendLine("    │   │   ├── migration_metrics.csv");
            sb.AppendLine("    │   │   ├── ibidi_tracks.txt");
            sb.AppendLine("    │   │   ├── raw_detections.csv");
            sb.AppendLine("    │   │   └── [annotated frames]");
            sb.AppendLine("    │   └── WellA2/");
            sb.AppendLine("    │       └── ...");
            sb.AppendLine("    └── report_out/");
            sb.AppendLine("        ├── report.pdf");
            sb.AppendLine("        ├── images/");
            sb.AppendLine("        └── metadata.json");
            sb.AppendLine("</pre>");

            sb.AppendLine("<h2>Wells Analyzed</h2>");

            // Unlike the PDF, each well shows the chemotaxis summary whenever its file exists,
            // whatever the AssayType.
            foreach (var well in experimentSettings.WellSettings)
            {
                sb.AppendLine("<div class='well'>");
                sb.AppendLine($"<h3>{well.Name}</h3>");

                int frameCount = GetFrameCount(well);
                sb.AppendLine($"<p>Frames processed: {frameCount}</p>");

                string chemSummaryFile = Path.Combine(well.OutputImageAnalysisFolder, "chemotaxis_summary.txt");
                if (File.Exists(chemSummaryFile))
                {
                    sb.AppendLine("<h4>Chemotaxis Metrics (ibidi Standard)</h4>");
                    // SecurityElement.Escape turns <, >, &, quotes and apostrophes into entities,
                    // so summary text cannot close the pre element or be read as markup.
                    sb.AppendLine($"<pre>{System.Security.SecurityElement.Escape(File.ReadAllText(chemSummaryFile))}</pre>");
                }

                string migSumFile = Path.Combine(well.OutputImageAnalysisFolder, "migration_summary.txt");
                if (File.Exists(migSumFile))
                {
                    sb.AppendLine("<h4>Migration Metrics (RalmeNex Labs)</h4>");
                    sb.AppendLine($"<pre>{System.Security.SecurityElement.Escape(File.ReadAllText(migSumFile))}</pre>");
                }

                // The Data Files heading and list are always written; if none of the four files
                // exists, the list is empty.
                sb.AppendLine("<h4>Data Files</h4>");
                sb.AppendLine("<ul>");
                
                string ibidiTracksFile = Path.Combine(well.OutputImageAnalysisFolder, "ibidi_tracks.txt");
                // Each link is added only when its file exists in the well's analysis folder. The
                // href is relative to the HTML file and uses the well name as a subfolder under
                // images.
                if (File.Exists(ibidiTracksFile))
                    sb.AppendLine($"<li><a href='images/{well.Name}/ibidi_tracks.txt'>ibidi Track List</a></li>");

                string chemotaxisCsv = Path.Combine(well.OutputImageAnalysisFolder, "chemotaxis_metrics.csv");
                if (File.Exists(chemotaxisCsv))
                    sb.AppendLine($"<li><a href='images/{well.Name}/chemotaxis_metrics.csv'>Chemotaxis Metrics (CSV)</a></li>");

                string migrationCsv = Path.Combine(well.OutputImageAnalysisFolder, "migration_metrics.csv");
                if (File.Exists(migrationCsv))
                    sb.AppendLine($"<li><a href='images/{well.Name}/migration_metrics.csv'>Migration Metrics (CSV)</a></li>");

                string rawCsv = Path.Combine(well.OutputImageAnalysisFolder, "raw_detections.csv");
                if (File.Exists(rawCsv))
                    sb.AppendLine($"<li><a href='images/{well.Name}/raw_detections.csv'>Raw Detections</a></li>");

                sb.AppendLine("</ul>");
                sb.AppendLine("</div>");
            }

            sb.AppendLine("<hr>");
            sb.AppendLine("<p style='text-align: center; color: #666;'>Generated by FastTrack AI | RalmeNex Labs Inc.</p>");
            sb.AppendLine("</body></html>");

            // WriteAllText writes UTF-8 and replaces any existing file at htmlPath.
            File.WriteAllText(htmlPath, sb.ToString());
        }

        /// <summary>
        /// Counts the data rows of the well's chemotaxis_metrics.csv when that file exists, and
        /// otherwise counts the well's input images.
        /// </summary>
        private int GetFrameCount(WellSettings well)
        {
            string csvPath = Path.Combine(well.OutputImageAnalysisFolder, "chemotaxis_metrics.csv");
            if (File.Exists(csvPath))
            {
                var lines = File.ReadAllLines(csvPath);
                // A header plus 120 rows reads as 121 lines and gives 120. An empty file gives -1,
                // which is clamped to 0.
                return Math.Max(0, lines.Length - 1); // Subtract header
            }
            // Without the CSV, the count falls back to InputImages; a null list gives 0.
            return well.InputImages?.Count ?? 0;
        }
    }
}
