/*
 * Turns an AnalysisPlanContext into a per-well experiment configuration and creates the folders
 * that configuration points to on disk. Build checks the context and makes a timestamped root
 * holding analysis_out and report_out. It fills a vellefen.ExperimentSettings, then asks
 * CreateAnalyzerSettingsForWell for one analyzer settings object per WellMap entry. It returns
 * everything wrapped in an AnalysisPlanResult. The assay type picks both the settings class and
 * the ONNX model file. Folders are created before any well is processed, so a build that throws
 * partway leaves the folders it already made on disk.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace WpfApp1.Services
{
    /// <summary>
    /// Builds analysis plans from UI context - separated from UI for testability
    /// </summary>
    public class AnalysisPlanBuilder : IAnalysisPlanBuilder
    {
        /// <summary>
        /// The checks run before any folder is created, so a null context, an empty well map or a
        /// blank output root throws with no effect on disk.
        /// </summary>
        public AnalysisPlanResult Build(AnalysisPlanContext context)
        {
            if (context == null)
                throw new ArgumentNullException(nameof(context));

            if (context.WellMap == null || context.WellMap.Count == 0)
                throw new InvalidOperationException("At least one well must be discovered before building the analysis plan.");

            if (string.IsNullOrWhiteSpace(context.OutputRoot))
                throw new InvalidOperationException("Output folder must be selected before building the plan.");

            // A blank ModelBaseDirectory falls back to the application's base directory, and model
            // files are then looked up under its models subfolder.
            var modelBaseDirectory = string.IsNullOrWhiteSpace(context.ModelBaseDirectory)
                ? AppDomain.CurrentDomain.BaseDirectory
                : context.ModelBaseDirectory;

            // Create timestamped analysis folder structure
            string timestamp = DateTime.Now.ToString("yyyy-MM-dd-HH-mm-ss");
            // The name uses local time to the second. Two builds in the same second resolve to the
            // same root, and CreateDirectory accepts a folder that already exists, so both runs
            // share it.
            string timestampedRoot = Path.Combine(context.OutputRoot, $"vellefen-{timestamp}");
            Directory.CreateDirectory(timestampedRoot);

            // report_out goes to ExperimentSettings.ReportFolder. Each well's own subfolder is
            // created under analysis_out later, in CreateAnalyzerSettingsForWell.
            string analysisOutFolder = Path.Combine(timestampedRoot, "analysis_out");
            string reportOutFolder = Path.Combine(timestampedRoot, "report_out");
            Directory.CreateDirectory(analysisOutFolder);
            Directory.CreateDirectory(reportOutFolder);

            // Create experiment settings with calibration values
            var experimentSettings = new vellefen.ExperimentSettings
            {
                Name = ResolveExperimentName(context.AssayType),
                AssayType = context.AssayType,
                MicronsPerPixel = context.MicronsPerPixel,
                SecondsPerFrame = context.SecondsPerFrame,
                ChemoattractantLocation = context.ChemoattractantLocation,
                ReportFolder = reportOutFolder
            };

            // Create analyzer settings for each well with explicit file list
            foreach (var kvp in context.WellMap)
            {
                // Each well adds exactly one analyzer settings entry, appended in the dictionary's
                // enumeration order.
                var well = kvp.Key;
                var discovery = kvp.Value;
                
                var analyzerSettings = CreateAnalyzerSettingsForWell(
                    well, discovery, context, analysisOutFolder, modelBaseDirectory);
                
                experimentSettings.ImageAnalyzerSettings.Add(analyzerSettings);
            }

            return new AnalysisPlanResult(
                experimentSettings,
                analysisOutFolder,
                reportOutFolder,
                timestampedRoot);
        }

        /// <summary>
        /// Creates analysis_out/&lt;wellName&gt; and fills the assay-specific settings for that one
        /// well. The well name is used as given, as a path segment.
        /// </summary>
        private static vellefen.ImageAnalyzerSettings CreateAnalyzerSettingsForWell(
            string wellName,
            (List<string> Files, int WellId) discovery,
            AnalysisPlanContext context,
            string analysisOutFolder,
            string modelBaseDirectory)
        {
            // The input folder comes from the first discovered file only; the full file list is
            // stored separately in ExplicitInputFiles. An empty list gives an empty folder string.
            var inputImageFolder = discovery.Files.Count > 0 
                ? Path.GetDirectoryName(discovery.Files[0]) ?? string.Empty 
                : string.Empty;
            var wellAnalysisOutFolder = Path.Combine(analysisOutFolder, wellName);
            Directory.CreateDirectory(wellAnalysisOutFolder);

            // Create analyzer settings based on assay type
            if (context.AssayType == vellefen.AssayType.AngiogenesisTubeFormation)
            {
                // Output file names are fixed per assay, but each well writes into its own folder,
                // so results of different wells land in separate places.
                var xmlPath = Path.Combine(wellAnalysisOutFolder, "angiogenesis.xml");
                var modelPath = Path.Combine(modelBaseDirectory, "models", "painting-model-tube.onnx");
                
                var settings = new vellefen.AnalyzeAngiogenesis.AnalyzeAngiogenesisSetting
                {
                    ModelPath = modelPath,
                    InputImageFolder = inputImageFolder,
                    OutputImageAnalysisFolder = wellAnalysisOutFolder,
                    OutputXmlPath = xmlPath,
                    MicronsPerPixel = context.MicronsPerPixel,
                    SecondsPerFrame = context.SecondsPerFrame,
                    AnalyzeWhole = false,
                    DrawDebug = false,
                    AnalysisType = context.AssayType,
                    AnalysisDescription = $"Angiogenesis Tube Formation Analysis - {wellName}",
                    AnalysisVersion = "1.0",
                    WellID = discovery.WellId,
                    WellName = wellName
                };
                
                if (discovery.Files != null && discovery.Files.Count > 0)
                {
                    // A copy is stored, so later changes to the discovery list do not alter the
                    // plan. With no files, ExplicitInputFiles keeps its default.
                    settings.ExplicitInputFiles = new List<string>(discovery.Files);
                }
                
                return settings;
            }
            else if (context.AssayType == vellefen.AssayType.CellMigration
                || context.AssayType == vellefen.AssayType.Chemotaxis)
            {
                var xmlPath = Path.Combine(wellAnalysisOutFolder, "cell_migration.xml");
                // Cell migration and chemotaxis share one model and one XML file name; they differ
                // only in the ibidi flags set below.
                var modelPath = Path.Combine(modelBaseDirectory, "models", "cells-prirovo-lab.onnx");
                
                // Get frame count for this well from PositionSummary
                int frameCount = 0;
                if (context.PositionsSummary != null)
                {
                    var wellPositionSummary = context.PositionsSummary.Find(p => p.WellID == discovery.WellId);
                    if (wellPositionSummary != null)
                    {
                        frameCount = wellPositionSummary.ImageCount;
                    }
                }
                
                // Chemotaxis turns on both the trajectory plots and the trajectory video; plain
                // cell migration leaves both off.
                bool isIbidiMode = context.AssayType == vellefen.AssayType.Chemotaxis;
                
                var settings = new vellefen.AnalyzeCellMigration.AnalyzeCellMigrationSetting
                {
                    ModelPath = modelPath,
                    InputImageFolder = inputImageFolder,
                    OutputImageAnalysisFolder = wellAnalysisOutFolder,
                    OutputXmlPath = xmlPath,
                    MicronsPerPixel = context.MicronsPerPixel,
                    SecondsPerFrame = context.SecondsPerFrame,
                    AnalyzeWhole = false,
                    DrawDebug = false,
                    AnalysisType = context.AssayType,
                    AnalysisDescription = $"Cell Migration & Chemotaxis Analysis - {wellName}",
                    AnalysisVersion = "1.0",
                    WellID = discovery.WellId,
                    WellName = wellName,
                    ChemoattractantLocation = context.ChemoattractantLocation,
                    TotalFrameCount = frameCount,
                    // Enable ibidi plot generation for chemotaxis mode
                    GenerateIbidiPlots = isIbidiMode,
                    // Enable ibidi video generation for chemotaxis mode (trajectory plot video)
                    ComposeIbidiVideoMP4 = isIbidiMode
                };
                
                if (discovery.Files != null && discovery.Files.Count > 0)
                {
                    settings.ExplicitInputFiles = new List<string>(discovery.Files);
                }
                
                return settings;
            }
            else
            {
                // Any other assay type, including ImageAnalyzer_Angio_Ring, ends the whole Build
                // here. The timestamped folders and the folders of earlier wells already exist by
                // then.
                throw new NotSupportedException($"Assay type '{context.AssayType}' is not supported by the analysis plan builder yet.");
            }
        }

        /// <summary>
        /// Cell migration and chemotaxis share one display name; all other types get a generic
        /// name.
        /// </summary>
        private static string ResolveExperimentName(vellefen.AssayType assayType)
        {
            return assayType switch
            {
                vellefen.AssayType.AngiogenesisTubeFormation => "Angiogenesis Tube Formation Experiment",
                vellefen.AssayType.CellMigration => "Cell Migration & Chemotaxis Experiment",
                vellefen.AssayType.Chemotaxis => "Cell Migration & Chemotaxis Experiment",
                _ => "FastTrack AI Experiment"
            };
        }
    }
}
