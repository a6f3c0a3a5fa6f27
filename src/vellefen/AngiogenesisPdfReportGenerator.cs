/*
 * Builds an A4 PDF report for an angiogenesis experiment with QuestPDF from results prepared
 * elsewhere: experiment settings, chart image files, per-well frame metrics, input and output
 * image specs, and CSV file lists, each tagged with a loop measurement mode. Generate first turns
 * null arguments into empty collections, then registers page sections inside one Document.Create
 * callback in a fixed order. That order is an overview section, one section for each chart file
 * that exists, and a final section with per-well metric tables, the CSV listing and a glossary. A
 * local ComposePage helper applies the shared page layout, and a flag it shares across calls gives
 * only the first section the full experiment header. Chart and image files that do not exist are
 * left out.
 */
using QuestPDF.Drawing;
using QuestPDF.Fluent;
using QuestPDF.Helpers;
using QuestPDF.Infrastructure;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using static vellefen.AngiogenesisReport;

namespace vellefen
{
    /// <summary>
    /// Stateless entry point; all report state lives in locals and closures inside Generate.
    /// </summary>
    public static class AngiogenesisPdfReportGenerator
    {
        /// <summary>
        /// The Mode in every tuple list and dictionary key is matched against measurementContexts,
        /// so entries whose mode has no context are never rendered. Order of output follows
        /// measurementContexts first, then each list's own order.
        /// </summary>
        public static void Generate(ExperimentSettings settings, string outputPdfPath, List<(LoopMeasurementMode Mode, string DisplayName, string Key)> measurementContexts, List<(LoopMeasurementMode Mode, string ChartTitle, string FilePath, string MetadataKey)> chartAssets, List<(LoopMeasurementMode Mode, string DisplayName, string Key, FrameDataArray Frames, List<AnalysisFileSpec> Inputs, List<AnalysisFileSpec> Outputs)> wellFrameData, Dictionary<LoopMeasurementMode, List<string>> csvFilesByMode, string aiPromptPath)
        {
            // A null prompt path is treated as empty, which hides the prompt line in the header
            // and the prompt section on the overview page.
            string effectivePromptPath = aiPromptPath ?? string.Empty;
            bool promptExists = !string.IsNullOrWhiteSpace(effectivePromptPath) && File.Exists(effectivePromptPath);
            // Only an existing prompt file is shortened to its file name. A missing one keeps the
            // raw path so the reader can see what was looked for.
            string promptDisplayName = promptExists
                ? Path.GetFileName(effectivePromptPath) ?? effectivePromptPath
                : effectivePromptPath;

            // Converts a frame index to elapsed time as days.hours:minutes, dropping seconds. For
            // example, frame 90 at 60 sec/frame gives 5400 s = 1 h 30 min, printed as "00.01:30".
            static string FormatTime(int frameId, double secondsPerFrame)
            {
                var timeSpan = TimeSpan.FromSeconds(frameId * secondsPerFrame);
                return $"{timeSpan.Days:00}.{timeSpan.Hours:00}:{timeSpan.Minutes:00}";
            }

            // Falls back to a generic title so a chart page never gets an empty heading.
            static string FormatChartTitle(string chartTitle)
            {
                return string.IsNullOrWhiteSpace(chartTitle) ? "Chart" : chartTitle;
            }

            // Maps a chart's metadata key to a fixed explanatory sentence shown under its title.
            // Keys are matched exactly and case-sensitively, and any other key gets the generic
            // sentence.
            static string DescribeChart(string metadataKey)
            {
                return metadataKey switch
                {
                    "Average_Loop_Area" => "Shows the average endothelial loop area detected in each well; larger values indicate broader vessel structures.",
                    "Average_Tube_Length" => "Highlights the mean tube length per loop, reflecting how elongated the capillary-like segments are across wells.",
                    "Branch_Count" => "Counts the number of branching points in each well’s vascular network, illustrating network complexity.",
                    "Histogram_Lower_Quant" => "Compares the lower quantile of loop areas, helping you see the smallest structures captured in each well.",
                    "Histogram_of_Loop_Area" => "Provides the distribution of loop areas, revealing how frequently small versus large loops occur.",
                    "Loop_Count" => "Displays the total number of closed loops per well, a core angiogenesis strength indicator.",
                    "Total_Tube_Length" => "Summarizes the cumulative tube length measured per well, tying directly to overall network extent.",
                    _ => "Summary visualization extracted from the angiogenesis metrics for quick per-well comparison."
                };
            }

            // A null or empty context list becomes a single border-excluded context. An empty list
            // passed by the caller is modified in place by the Add below.
            measurementContexts ??= new List<(LoopMeasurementMode, string, string)>();

            if (measurementContexts.Count == 0)
            {
                measurementContexts.Add((LoopMeasurementMode.BorderExcluded, "Border-Excluded", "border-excluded"));
            }

            // Null chart, well and CSV inputs are replaced with empty collections so the loops
            // below can run unguarded. Those sections then render nothing or their "none" text.
            chartAssets ??= new List<(LoopMeasurementMode, string, string, string)>();
            wellFrameData ??= new List<(LoopMeasurementMode, string, string, FrameDataArray, List<AnalysisFileSpec>, List<AnalysisFileSpec>)>();
            csvFilesByMode ??= new Dictionary<LoopMeasurementMode, List<string>>();

            // The callback composes the whole document, and GeneratePdf at the end renders it and
            // writes the file to outputPdfPath.
            Document.Create(container =>
            {
                // Captured by ComposePage and flipped after the first section, so the full header
                // is attached only to whichever section is composed first, which is the overview.
                bool headerRendered = false;

                // Each call adds a separate page section with identical margins, size, font and
                // footer. Its content can still flow over several physical pages.
                void ComposePage(Action<IContainer> composeContent)
                {
                    container.Page(page =>
                    {
                        page.Margin(40);
                        page.Size(PageSizes.A4);
                        page.DefaultTextStyle(x => x.FontSize(11));

                        // The full header appears on the pages of the first section only. Later
                        // sections get a fixed 10-point header so their content starts at a
                        // consistent offset.
                        if (!headerRendered)
                        {
                            page.Header()
                                .Column(col =>
                                {
                                col.Item().Text("Angiogenesis Assay Report").FontSize(20).Bold().AlignCenter();
                                col.Item().Text($"Experiment: {settings.Name}");
                                col.Item().Text($"Assay Type: {settings.AssayType}");
                                col.Item().Text($"Resolution: {settings.MicronsPerPixel} µm/pixel • {settings.SecondsPerFrame} sec/frame");
                                col.Item().Text($"Generated On: {DateTime.Now}");
                                // Shown only when a prompt path was given, with "stored" or
                                // "(missing file)" depending on whether the file exists.
                                if (!string.IsNullOrWhiteSpace(promptDisplayName))
                                {
                                    string status = promptExists ? "stored" : "(missing file)";
                                    col.Item().Text($"LLM Prompt (FastTrack AI · RalmeNex Labs): {promptDisplayName} {status}")
                                        .FontSize(10);
                                }
                            });
                            headerRendered = true;
                        }
                        else
                        {
                            page.Header().Height(10);
                        }

                        // The 40-point top padding separates content from the header on every
                        // section.
                        page.Content()
                            .PaddingTop(40)
                            .Element(composeContent);

                        // TotalPages counts the whole document, so the footer reads like "3 / 12"
                        // across all sections.
                        page.Footer()
                            .AlignCenter()
                            .Text(x =>
                            {
                                x.CurrentPageNumber();
                                x.Span(" / ");
                                x.TotalPages();
                            });
                    });
                }

                // First section: static overview text, a fixed directory diagram, a citation line
                // and the optional prompt section.
                ComposePage(content =>
                {
                    content.Column(col =>
                    {
                        col.Spacing(12);
                        col.Item().Text("Overview").FontSize(14).Bold();
                        col.Item().Text("This report summarizes angiogenesis metrics, compares wells, and includes autogenerated charts plus raw CSV exports for downstream analysis.");
                        col.Item().Text("The following sections provide per-chart explanations, per-well tables, sample imagery, and links to exported CSV artifacts.");

                        col.Item().Text("Output Directory Structure").FontSize(14f).Bold();
                        col.Item().Text("All analysis results are organized in the following structure:").FontSize(10);
                        // The tree is constant text and is not built from the actual output paths
                        // or well names.
                        col.Item().PaddingTop(5).Text(text =>
                        {
                            text.Line("[OutputRoot]/").FontFamily("Courier New").FontSize(9);
                            text.Line("└── vellefen-YYYY-MM-DD-HH-MM-SS/").FontFamily("Courier New").FontSize(9);
                            text.Line("    ├── analysis_out/").FontFamily("Courier New").FontSize(9);
                            text.Line("    │   ├── WellA1/").FontFamily("Courier New").FontSize(9);
                            text.Line("    │   │   ├── angiogenesis.xml").FontFamily("Courier New").FontSize(9);
                            text.Line("    │   │   └── [processed images]").FontFamily("Courier New").FontSize(9);
                            text.Line("    │   └── WellA2/").FontFamily("Courier New").FontSize(9);
                            text.Line("    │       └── ...").FontFamily("Courier New").FontSize(9);
                            text.Line("    └── report_out/").FontFamily("Courier New").FontSize(9);
                            text.Line("        ├── report.pdf").FontFamily("Courier New").FontSize(9);
                            text.Line("        ├── images/").FontFamily("Courier New").FontSize(9);
                            text.Line("        └── metadata.json").FontFamily("Courier New").FontSize(9);
                        });

                        col.Item().Text("Citation").FontSize(14f).Bold();
                        col.Item().Text("Suggested citiation format: 'Angiogenesis (tube-formation / network-morphology) parameters — including total tube length, branch count, loop count, and loop area — were quantified using FastTrack AI (RalmeNex Labs, Texas, USA).'").FontSize(11).Italic();

                        // Unlike the header, this section shows the full path and appends "(not
                        // found)" when the file is missing.
                        if (!string.IsNullOrWhiteSpace(effectivePromptPath))
                        {
                            col.Item().Text("LLM Prompt").FontSize(14).Bold();
                            string promptDescription = promptExists ? effectivePromptPath : effectivePromptPath + " (not found)";
                            col.Item().Text("LLM prompt background: " + promptDescription).FontSize(10);
                            col.Item().Text("Provide this prompt to your favorite chat-bot when you need deeper insight into the assay, parameter definitions, or interpretation guidance.").FontSize(10);
                            col.Item().Text("Encourage the chatbot to explain surprising trends, summarize per-well differences, or suggest follow-up experiments. The prompt packages the experiment context so you spend less time copying details and more time exploring results.").FontSize(10);
                        }
                    });
                });

                // Chart pages are emitted per context in context order. A context with no matching
                // charts adds no pages.
                foreach (var context in measurementContexts)
                {
                    var chartsForContext = chartAssets
                        .Where(c => c.Mode == context.Mode)
                        .ToList();

                    if (chartsForContext.Count == 0)
                        continue;

                    foreach (var chart in chartsForContext)
                    {
                        // A chart whose image file no longer exists is skipped silently and gets
                        // no page.
                        if (!File.Exists(chart.FilePath))
                            continue;

                        // Bytes are read here, once per chart, and captured by the closure below
                        // for that iteration's page.
                        var imageBytes = File.ReadAllBytes(chart.FilePath);
                        string chartTitle = FormatChartTitle(chart.ChartTitle);
                        string chartDescription = DescribeChart(chart.MetadataKey);

                        // Each chart gets its own page section, so every chart starts on a new
                        // page.
                        ComposePage(content =>
                        {
                            content.Column(col =>
                            {
                                col.Spacing(8);
                                col.Item().Text(chartTitle).FontSize(13).Bold().AlignCenter();
                                col.Item().Text(context.DisplayName + " • " + chartDescription).FontSize(11).AlignCenter();
                                col.Item().AlignCenter().Image(Image.FromBinaryData(imageBytes)).FitWidth();
                            });
                        });
                    }
                }

                // Final section: all wells' metrics for every context, then a page break, the CSV
                // list and the glossary, all flowing across as many pages as needed.
                ComposePage(content =>
                {
                    content.Column(col =>
                    {
                        col.Spacing(15);
                        foreach (var context in measurementContexts)
                        {
                            var entries = wellFrameData
                                .Where(w => w.Mode == context.Mode)
                                .ToList();

                            // Contexts without well data get no heading at all.
                            if (entries.Count == 0)
                                continue;

                            col.Item().Text(context.DisplayName + " Metrics").FontSize(15).Bold();

                            foreach (var entry in entries)
                            {
                                col.Item().Text("Well: " + entry.Key).FontSize(14).Bold();

                                col.Item().Table(table =>
                                {
                                    // Six fixed widths totalling 480 points fit within the roughly
                                    // 515 points left by A4 width minus the two 40-point margins.
                                    table.ColumnsDefinition(columns =>
                                    {
                                        columns.ConstantColumn(90);
                                        columns.ConstantColumn(60);
                                        columns.ConstantColumn(90);
                                        columns.ConstantColumn(90);
                                        columns.ConstantColumn(90);
                                        columns.ConstantColumn(60);
                                    });

                                    table.Header(header =>
                                    {
                                        header.Cell().Text("Time point").Bold();
                                        header.Cell().Text("Loops").Bold();
                                        header.Cell().Text("Avg Area (µm²)").Bold();
                                        header.Cell().Text("Avg Tube Len (µm)").Bold();
                                        header.Cell().Text("Total Tube Len (µm)").Bold();
                                        header.Cell().Text("Branches").Bold();
                                    });

                                    // One row per frame, in the order held by FrameDataArray, with
                                    // cells matching the six header columns left to right.
                                    foreach (var frame in entry.Frames)
                                    {
                                        // Time uses the experiment-wide SecondsPerFrame, so every
                                        // well's rows share one time scale.
                                        table.Cell().Text(FormatTime(frame.Id, settings.SecondsPerFrame) ?? "");
                                        table.Cell().Text($"{frame.LoopCount}");
                                        // Area and tube lengths are printed with two decimals.
                                        // Counts are printed as-is.
                                        table.Cell().Text($"{frame.AvgArea:F2}");
                                        table.Cell().Text($"{frame.AvgTubeLength:F2}");
                                        table.Cell().Text($"{frame.TotalTubeLength:F2}");
                                        table.Cell().Text($"{frame.BranchesCount}");
                                    }
                                });

                                // Show image inputs/outputs for this well (at most 3 input images)
                                if (entry.Inputs != null && entry.Inputs.Count > 0 && entry.Inputs.Count <= 3)
                                {
                                    // Reached only for one to three inputs. A well with none, or
                                    // with more than three, shows no images at all, outputs
                                    // included, because the output listing sits inside this
                                    // branch.
                                    col.Item().Text("Input Images:").Italic();
                                    foreach (var img in entry.Inputs)
                                    {
                                        col.Item().Row(row =>
                                        {
                                            row.RelativeItem().Text(img.Filename);
                                            // An image with no path or a missing file still gets
                                            // its file name in the row, with no picture beside it.
                                            if (!string.IsNullOrEmpty(img.FullFilePath) && File.Exists(img.FullFilePath))
                                            {
                                                var bytes = File.ReadAllBytes(img.FullFilePath);
                                                row.RelativeItem().Image(Image.FromBinaryData(bytes)).FitWidth();
                                            }
                                        });
                                    }
                                    // Output images use the same name-plus-picture row layout as
                                    // inputs.
                                    if (entry.Outputs != null && entry.Outputs.Count > 0)
                                    {
                                        col.Item().Text("Output Images:").Italic();
                                        foreach (var img in entry.Outputs)
                                        {
                                            col.Item().Row(row =>
                                            {
                                                row.RelativeItem().Text(img.Filename);
                                                if (!string.IsNullOrEmpty(img.FullFilePath) && File.Exists(img.FullFilePath))
                                                {
                                                    var bytes = File.ReadAllBytes(img.FullFilePath);
                                                    row.RelativeItem().Image(Image.FromBinaryData(bytes)).FitWidth();
                                                }
                                            });
                                        }
                                    }
                                }
                            }
                        }

                        // Starts the CSV listing on a fresh page after the last well table.
                        col.Item().PageBreak();

                        // CSV files are listed per context in context order. A context with no
                        // dictionary entry or an empty list is skipped.
                        col.Item().Text("Generated CSV Files").FontSize(14).Bold();
                        bool anyCsv = false;
                        foreach (var context in measurementContexts)
                        {
                            if (!csvFilesByMode.TryGetValue(context.Mode, out var filesForMode))
                                continue;
                            if (filesForMode.Count == 0)
                                continue;

                            // Set once any context lists at least one file; the fallback sentence
                            // below is printed only if none did.
                            anyCsv = true;
                            col.Item().Text(context.DisplayName).Bold();
                            foreach (var file in filesForMode)
                            {
                                string fileName = Path.GetFileName(file) ?? file;
                                // Each entry is shown under a fixed "images/" prefix with only the
                                // file's name, whatever directory the path actually points to.
                                col.Item().Text("• images/" + fileName);
                            }
                        }
                        if (!anyCsv)
                        {
                            col.Item().Text("No CSV exports were generated for this run.");
                        }

                        // A static glossary closes the report and does not depend on any input
                        // data.
                        col.Item().Text("Glossary").Bold();
                        col.Item().Text("Tube Formation is a measure of endothelial cell behavior under specific assay conditions. It quantifies the growth of connected cellular structures that resemble capillary-like networks. This metric helps in evaluating angiogenesis activity.");
                    });
                });
            })
            .GeneratePdf(outputPdfPath);
        }
    }
}
