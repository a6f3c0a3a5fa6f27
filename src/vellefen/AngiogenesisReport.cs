/*
 * Builds an angiogenesis tube-formation report from per-well tracking XML, measuring every frame
 * twice: once with border-touching loops excluded and once with them included. OpenAllTrackFiles
 * loads one recording per well into a new scene. ExtractAllMetrics turns each frame into a
 * FrameData per measurement mode. CreateCharts, CreateCSV and CreatePDF then turn those arrays
 * into charts, CSV tables, a prompt text file and a PDF. Border-excluded arrays live on
 * scene.ReportData and the other mode's arrays live in _frameDataByMode, with GetFrameDataArray
 * hiding that split. The steps depend on each other in that order: CreatePDF consumes chart paths,
 * CSV lists and the prompt path that the earlier steps fill in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;

namespace vellefen
{
    public partial class AngiogenesisReport : GenericReport
    {
        /// <summary>
        /// Set to true by ExtractAllMetrics when the experiment description contains
        /// ANALYZER_WHOLE_TISSUE; ExtractAllMetrics only ever sets it to true. When true, every CSV
        /// gains the five vessel-diameter and surface-area metrics, between total tube length and
        /// branch count.
        /// </summary>
        private bool AnalyzerWholeTissue = false;
        /// <summary>
        /// The two modes built in the constructor, border-excluded first. Every per-mode loop in
        /// the class walks this list in order, so charts, CSV files and prompt sections for
        /// border-excluded data always come before the border-inclusive ones.
        /// </summary>
        private readonly List<LoopMeasurementContext> _measurementContexts;
        /// <summary>
        /// Frame arrays for both modes, keyed by mode and scene instance, rebuilt on each
        /// ExtractAllMetrics call. GetFrameDataArray reads border-excluded data from
        /// scene.ReportData instead, so only the border-inclusive entries are read back from here.
        /// </summary>
        private readonly Dictionary<(LoopMeasurementMode Mode, SceneSettings Scene), FrameDataArray> _frameDataByMode = new();
        /// <summary>
        /// Smallest and largest loop area per mode, gathered from the first scene of every well.
        /// All histograms of a mode are binned over this one range, so their bins line up across
        /// wells. The seed (MaxValue, MinValue) lets the first loop replace both ends.
        /// </summary>
        private readonly Dictionary<LoopMeasurementMode, (double MinArea, double MaxArea)> _loopAreaBounds = new();
        /// <summary>
        /// CSV paths per mode in the order CreateCSV writes them: per-well files first, then the
        /// overview file. CreateAiPromptFile reads them back and CreatePDF hands the lists to the
        /// PDF generator.
        /// </summary>
        private readonly Dictionary<LoopMeasurementMode, List<string>> _csvFilesByMode = new();
        /// <summary>
        /// One entry per rendered chart, pairing its mode, title, PNG path and metadata key; filled
        /// by CreateCharts and passed to the PDF generator.
        /// </summary>
        private readonly List<(LoopMeasurementMode Mode, string Title, string ImagePath, string? MetadataKey)> _chartAssets = new();
        /// <summary>
        /// Path of the prompt text file; empty until CreateCSV writes it, and reset to empty if
        /// writing fails.
        /// </summary>
        private string _aiPromptFilePath = string.Empty;

        /// <summary>
        /// Per-mode naming: DisplayName heads PDF entries and prompt sections, TitlePrefix starts
        /// chart titles, and FilePrefix starts chart, CSV and debug file names.
        /// </summary>
        private sealed record LoopMeasurementContext(
            LoopMeasurementMode Mode,
            string DisplayName,
            string TitlePrefix,
            string FilePrefix);

        public AngiogenesisReport(ExperimentSettings expSettings) : base(expSettings)
        {
            // Also becomes the PDF file name in CreatePDF, giving "Angiogenesis Assay Report.pdf".
            Name = "Angiogenesis Assay Report";
            _measurementContexts = new List<LoopMeasurementContext>
            {
                new LoopMeasurementContext(LoopMeasurementMode.BorderExcluded, "Border-Excluded", "Border-Excluded", "border-excluded"),
                new LoopMeasurementContext(LoopMeasurementMode.BorderInclusive, "Border-Inclusive", "Border-Inclusive", "border-inclusive")
            };

            // Seeding every mode here means later dictionary lookups by mode in ExtractAllMetrics,
            // CreateCSV and CreateAiPromptFile find their key.
            foreach (var context in _measurementContexts)
            {
                _loopAreaBounds[context.Mode] = (double.MaxValue, double.MinValue);
                _csvFilesByMode[context.Mode] = new List<string>();
            }
        }

        /// <summary>
        /// Creates one new scene per well and loads that well's OutputXmlPath into its recording.
        /// Later steps read each well's first scene (Scenes[0] or First()) for charts and CSVs.
        /// </summary>
        protected override void OpenAllTrackFiles()
        {
            XMLAngiogenesisTrackingFile angiogenesisData;
            foreach (WellSettings well in ExperimentSet.WellSettings)
            {
                string filePath = well.OutputXmlPath;
                string name = (!string.IsNullOrEmpty(well.Name) ? well.Name : filePath.Substring(filePath.LastIndexOf(Path.DirectorySeparatorChar) + 1));

                AngiogenesisTrackRecording r = new AngiogenesisTrackRecording();
                r.WellName = name;
                r.OpenXMLDoc(filePath);

                SceneSettings scene = new SceneSettings();
                well.Scenes.Add(scene);
                scene.Recording = r;

                angiogenesisData = r.Data as XMLAngiogenesisTrackingFile;
                if (angiogenesisData != null)
                {
                    // Stores pixels per micron as the reciprocal of the file's microns per pixel:
                    // 0.5 µm/px gives 2 px/µm. BuildFrameData divides pixel measures by this
                    // value. Recordings whose data is not an XMLAngiogenesisTrackingFile do not
                    // get it set here.
                    r.PixelResolutionPixeslPerMicron = 1.0 / angiogenesisData.Recording.MicronsPerPixel;
                }
            }
        }

        /// <summary>
        /// Works in two passes over the wells. The first pass finds each mode's loop-area range.
        /// The second builds a FrameData for every frame using that finished range, so the range
        /// must be complete before any histogram is binned. The method also sets IsTimeLapse, which
        /// later decides between over-time and single-point charts and CSVs.
        /// </summary>
        protected override void ExtractAllMetrics()
        {
            // string.Contains is ordinal and case-sensitive, so the marker must appear exactly in
            // upper case.
            if (ExperimentSet.Description.Contains("ANALYZER_WHOLE_TISSUE"))
            {
                AnalyzerWholeTissue = true;
            }

            // Clearing the arrays and reseeding the bounds make a repeated call start fresh
            // instead of widening the previous range.
            _frameDataByMode.Clear();
            foreach (var context in _measurementContexts)
            {
                _loopAreaBounds[context.Mode] = (double.MaxValue, double.MinValue);
            }

            int numberOfTimelapses = 0;

            foreach (WellSettings well in ExperimentSet.WellSettings)
            {
                // The range pass looks only at each well's first scene; a well whose recording is
                // missing or holds other data is logged and left out of the range.
                XMLAngiogenesisTrackingFile? recordingData = well.Scenes[0].Recording?.Data as XMLAngiogenesisTrackingFile;
                if (recordingData == null)
                {
                    Console.WriteLine("AngiogenesisReport: No recording data for well {0}", well.Name);
                    continue;
                }

                if (recordingData.Recording?.Frames != null)
                {
                    foreach (XMLAngiogenesisTrackingFile.AngiogenesisRecording.Frame frame in recordingData.Recording.Frames)
                    {
                        foreach (LoopMeasurementContext context in _measurementContexts)
                        {
                            var loops = GetLoopsForMode(frame, context.Mode);
                            // Example: loops of 120, 80 and 300 in the first frame turn (MaxValue,
                            // MinValue) into (80, 300); later frames and wells can only widen it.
                            var bounds = _loopAreaBounds[context.Mode];
                            foreach (XMLAngiogenesisTrackingFile.AngiogenesisRecording.Loop loop in loops)
                            {
                                bounds.MinArea = Math.Min(bounds.MinArea, loop.Area);
                                bounds.MaxArea = Math.Max(bounds.MaxArea, loop.Area);
                            }
                            // The tuple is a value-type copy of what the dictionary holds, so
                            // without this write-back the widened range would be lost.
                            _loopAreaBounds[context.Mode] = bounds;
                        }
                    }
                }
            }

            foreach (WellSettings well in ExperimentSet.WellSettings)
            {
                int wellSceneCount = well.Scenes.Count;
                // Starts at -1 because it is incremented at the top of each iteration, making the
                // first scene index 0.
                int sceneIndex = -1;

                foreach (SceneSettings scene in well.Scenes)
                {
                    sceneIndex++;

                    // The arrays for every mode are created and registered before the recording is
                    // checked, so a scene without data still owns empty arrays for later lookups.
                    var framesByMode = new Dictionary<LoopMeasurementMode, FrameDataArray>();
                    foreach (LoopMeasurementContext context in _measurementContexts)
                    {
                        var frameData = new FrameDataArray();
                        framesByMode[context.Mode] = frameData;
                        _frameDataByMode[(context.Mode, scene)] = frameData;
                    }

                    if (scene.Recording == null)
                    {
                        Console.WriteLine("AngiogenesisReport: No recording data for well {0} scene {1}", well.Name, sceneIndex);
                    }
                    else
                    {
                        // A scene whose data is not angiogenesis tracking data leaves this scene's
                        // iteration here, before its arrays get an Id or Name and before
                        // ReportData is set.
                        if (scene.Recording.Data is not XMLAngiogenesisTrackingFile recordingData)
                        {
                            continue;
                        }

                        // Any scene with two or more frames counts toward numberOfTimelapses,
                        // which later makes the whole report a time-lapse; a single-frame scene
                        // does not.
                        if (recordingData.Recording?.Frames != null && recordingData.Recording.Frames.Count() > 1)
                        {
                            numberOfTimelapses++;
                        }

                        if (recordingData.Recording?.Frames == null)
                        {
                            continue;
                        }

                        foreach (XMLAngiogenesisTrackingFile.AngiogenesisRecording.Frame frame in recordingData.Recording.Frames)
                        {
                            foreach (LoopMeasurementContext context in _measurementContexts)
                            {
                                var loops = GetLoopsForMode(frame, context.Mode);
                                var bounds = _loopAreaBounds[context.Mode];
                                // Each frame yields one FrameData per mode, built from that mode's
                                // loops and the shared area range for that mode.
                                FrameData frameData = BuildFrameData(frame, loops, bounds, scene.Recording.PixelResolutionPixeslPerMicron);
                                framesByMode[context.Mode].Add(frameData);
                            }
                        }
                    }

                    foreach (LoopMeasurementContext context in _measurementContexts)
                    {
                        FrameDataArray frameArray = framesByMode[context.Mode];
                        // Example: well Id A1 at scene index 0 gives the Id A1_0. The Name is A1
                        // when the well has one scene, and A1 - 0 when it has several.
                        frameArray.Id = string.Format("{0}_{1}", well.Id, sceneIndex);
                        frameArray.Name = (wellSceneCount > 1)
                            ? string.Format("{0} - {1}", well.Name, sceneIndex)
                            : string.Format("{0}", well.Name);
                    }

                    // Publishing the border-excluded array as ReportData is what makes
                    // GetFrameDataArray find border-excluded data.
                    if (framesByMode.TryGetValue(LoopMeasurementMode.BorderExcluded, out FrameDataArray? borderExcludedArray))
                    {
                        scene.ReportData = borderExcludedArray;
                    }
                }
            }

            // True as soon as one scene had more than one frame.
            IsTimeLapse = numberOfTimelapses > 0;
        }

        /// <summary>
        /// Builds seven charts per mode: five metric charts, a lower-quantile column chart and a
        /// loop-area histogram. All of them are rendered to PNG in one call, and each PNG is
        /// recorded with its mode for the PDF. In a time-lapse, the metric charts plot each well's
        /// value over time from its first scene; otherwise they show one bar per well from the
        /// first frame.
        /// </summary>
        protected override void CreateCharts()
        {
            // All chart collections are replaced, so a repeated call does not accumulate charts
            // from an earlier run.
            ReportStaticChartFiles = new List<string>();
            ReportDynamicCharts = new List<ChartInfo>();
            WellMetricStaticChartFiles = new Dictionary<string, List<string>>();
            WellMetricDynamicCharts = new Dictionary<string, List<ChartInfo>>();
            _chartAssets.Clear();

            // Filled in step with ReportDynamicCharts, so the index of an entry equals the chart's
            // index in that list.
            var chartTracking = new List<(LoopMeasurementMode Mode, ChartInfo Chart)>();

            foreach (var context in _measurementContexts)
            {
                // Axis label for single-point charts. In a time-lapse, the over-time conversion
                // replaces it with its time-unit label, and the lower-quantile chart then reuses
                // that label.
                string timeIntervalLabel = "Wells";
                string titlePrefix = context.TitlePrefix + " - ";

                // The four arrays run in parallel. Index i chooses the FrameData member read by
                // reflection, the chart title, the axis title and the metadata key, so they must
                // stay the same length and order. A key that names no FrameData member yields
                // zeros rather than an error.
                string[] keyNames = new string[] { "LoopCount", "AvgArea", "AvgTubeLength", "TotalTubeLength", "BranchesCount" };
                string[] chartTitles = new string[] { "Loop Count", "Average Loop Area, µm²", "Average Tube Length (per Loop), µm", "Total Tube Length, µm", "Branch Count" };
                string[] xAxisTitles = new string[] { "Loops", "Loop Area", "Tube Length", "Loop Length", "Branches" };
                string[] metadataKeys = new string[] { "Loop_Count", "Average_Loop_Area", "Average_Tube_Length", "Total_Tube_Length", "Branch_Count" };

                for (int i = 0; i < keyNames.Length; i++)
                {
                    string fieldName = keyNames[i];

                    // Both conversions read each well's first scene; the over-time one also writes
                    // the time-unit label into timeIntervalLabel.
                    List<ChartData.ChartDataSeries> data = IsTimeLapse
                        ? ConvertFrameDataOverTimeToSeries(ExperimentSet.WellSettings, ExperimentSet.SecondsPerFrame, fieldName, out timeIntervalLabel, context.Mode)
                        : ConvertFrameDataToSeries(ExperimentSet.WellSettings, fieldName, context.Mode);

                    // The argument order puts timeIntervalLabel on the X axis and the entry from
                    // xAxisTitles on the Y axis.
                    ChartInfo chartInfo = BuildChart(data,
                        titlePrefix + chartTitles[i],
                        timeIntervalLabel,
                        xAxisTitles[i],
                        context,
                        ChartInfo.ChartType.Column,
                        metadataKeys[i]);

                    ReportDynamicCharts.Add(chartInfo);
                    chartTracking.Add((context.Mode, chartInfo));
                }

                // Uses the first frame of each well's first scene; allowTimeSeriesLayout false
                // keeps it a column chart even in a time-lapse.
                List<ChartData.ChartDataSeries> histogramLowerQuantData = convertHistogramLowerQuantToSeries(ExperimentSet.WellSettings, context.Mode);
                ChartInfo histogramChartInfo = BuildChart(histogramLowerQuantData,
                    titlePrefix + "Histogram Lower Quant",
                    timeIntervalLabel,
                    "Sum",
                    context,
                    ChartInfo.ChartType.Column,
                    "Histogram_Lower_Quant",
                    allowTimeSeriesLayout: false);
                ReportDynamicCharts.Add(histogramChartInfo);
                chartTracking.Add((context.Mode, histogramChartInfo));

                // Uses the last frame of each well's first scene and shows only the lower part of
                // the bins; it is a line chart in both report kinds.
                List<ChartData.ChartDataSeries> histogramData = convertHistogramDataToSeries(ExperimentSet.WellSettings, context.Mode);
                ChartInfo histogramBarChartInfo = BuildChart(histogramData,
                    titlePrefix + "Histogram of Loop Area",
                    "Loop Area",
                    "Loop Count",
                    context,
                    ChartInfo.ChartType.Line,
                    "Histogram_of_Loop_Area",
                    allowTimeSeriesLayout: false);
                ReportDynamicCharts.Add(histogramBarChartInfo);
                chartTracking.Add((context.Mode, histogramBarChartInfo));
            }

            // RenderCharts receives the whole list at once. The returned paths are matched to
            // charts by position through chartTracking, and the loop stops at the shorter of the
            // two lists.
            ReportDynamicChartsPNGPaths = ChartImageGenerator.RenderCharts(ReportDynamicCharts, ReportImagesFolder);
            for (int i = 0; i < ReportDynamicChartsPNGPaths.Count && i < chartTracking.Count; i++)
            {
                var tracking = chartTracking[i];
                var chart = tracking.Chart;
                _chartAssets.Add((tracking.Mode, chart.Title, ReportDynamicChartsPNGPaths[i], chart.MetadataKey));
            }
        }

        /// <summary>
        /// Collects every non-empty frame array per well, scene and mode, together with the well's
        /// input and output image lists. It passes these to the PDF generator along with the chart
        /// assets, the per-mode CSV paths and the prompt path. Those come from CreateCharts and
        /// CreateCSV; if they have not run, the generator gets empty lists and an empty prompt
        /// path.
        /// </summary>
        protected override void CreatePDF()
        {
            PDFReportFileName = this.Name + ".pdf";
            string filepath = Path.Combine(ReportFolder, PDFReportFileName);

            var rawFrameDataEntries = new List<(LoopMeasurementMode Mode, string SceneName, string WellName, FrameDataArray Frames, List<AnalysisFileSpec> Inputs, List<AnalysisFileSpec> Outputs)>();
            foreach (var well in ExperimentSet.WellSettings)
            {
                // Null image lists become empty lists, so every entry carries a list.
                var wellInputs = well.InputImages ?? new List<AnalysisFileSpec>();
                var wellOutputs = well.OutputImages ?? new List<AnalysisFileSpec>();

                foreach (var scene in well.Scenes)
                {
                    foreach (var context in _measurementContexts)
                    {
                        var frameData = GetFrameDataArray(scene, context.Mode);
                        // Scenes with no frames for a mode add no entry for that mode.
                        if (frameData == null || frameData.Count == 0)
                        {
                            continue;
                        }

                        // The second element receives the mode's display name.
                        rawFrameDataEntries.Add((
                            context.Mode,
                            context.DisplayName,
                            well.Name,
                            frameData,
                            wellInputs,
                            wellOutputs));
                    }
                }
            }

            // Only the naming fields of each context are passed, in the order of
            // _measurementContexts.
            var measurementModesForPdf = _measurementContexts
                .Select(ctx => (ctx.Mode, ctx.DisplayName, ctx.FilePrefix))
                .ToList();

            AngiogenesisPdfReportGenerator.Generate(
                ExperimentSet,
                filepath,
                measurementModesForPdf,
                _chartAssets,
                rawFrameDataEntries,
                _csvFilesByMode,
                _aiPromptFilePath);

        }

        /// <summary>
        /// Builds one single-point series per well, holding the lowerQuantile of the first frame of
        /// its first scene, that is, the loop count in histogram bins 1 to 16. X counts only wells
        /// that produced a point, so skipped wells leave no gap.
        /// </summary>
        private List<ChartData.ChartDataSeries> convertHistogramLowerQuantToSeries(List<WellSettings> wells, LoopMeasurementMode mode)
        {
            List<ChartData.ChartDataSeries> res = new List<ChartData.ChartDataSeries>();

            int wellNumber = 0;
            foreach (WellSettings well in wells)
            {
                if (well.Scenes == null || well.Scenes.Count == 0) continue;

                var frameArray = GetFrameDataArray(well.Scenes[0], mode);
                if (frameArray == null || frameArray.Count == 0) continue;

                // A null histogram becomes a fresh HistogramData, whose lowerQuantile is 0.
                FrameData.HistogramData histdata = frameArray[0].histogramData ?? new FrameData.HistogramData();
                ChartData.ChartDataSeries chartData = new ChartData.ChartDataSeries() { Name = well.Name, DataPoints = new ChartData.ChartDataPoint[1] };

                chartData.DataPoints[0] = new ChartData.ChartDataPoint() { Name = well.Name, Y = histdata.lowerQuantile, X = wellNumber };
                res.Add(chartData);
                wellNumber++;
            }

            return res;
        }

        /// <summary>
        /// Builds one line series per well in ExperimentSet.WellSettings from the last frame's
        /// histogram of its first scene. With 128 bins it keeps the first 31 (128 / 4 - 1): bin 0
        /// is drawn as zero so the curve starts at the minimum area, and bins 1 to 30 plot loop
        /// counts at their lower edges.
        /// </summary>
        private List<ChartData.ChartDataSeries> convertHistogramDataToSeries(List<WellSettings> wells, LoopMeasurementMode mode)
        {
            List<ChartData.ChartDataSeries> res = new List<ChartData.ChartDataSeries>();

            foreach (WellSettings well in ExperimentSet.WellSettings)
            {
                if (well.Scenes == null || well.Scenes.Count == 0) continue;

                var frameArray = GetFrameDataArray(well.Scenes[0], mode);
                if (frameArray == null || frameArray.Count == 0) continue;

                int lastFrameDataIndex = frameArray.Count - 1;
                FrameData.HistogramData? histdata = frameArray[lastFrameDataIndex].histogramData;

                // Frames whose histogram or bin arrays are missing or empty produce no series.
                if (histdata == null || histdata.HistogramBinValues == null || histdata.Histogram == null || histdata.HistogramBinValues.Length == 0)
                {
                    continue;
                }

                // Example: 128 bins give 31 points. Fewer than 8 bins give an index of 0, and the
                // well is skipped.
                int filterEdgeIndex = Math.Max(0, histdata.HistogramBinValues.Length / 4 - 1);
                if (filterEdgeIndex <= 0)
                    continue;

                ChartData.ChartDataSeries chartData = new ChartData.ChartDataSeries() { Name = well.Name, DataPoints = new ChartData.ChartDataPoint[filterEdgeIndex] };
                res.Add(chartData);

                // Bin 0 only receives loops at or below the minimum area (see BuildHistogramData),
                // and its count is plotted as zero.
                chartData.DataPoints[0] = new ChartData.ChartDataPoint() { Y = 0.0, X = histdata.HistogramBinValues[0] };
                for (int i = 1; i < filterEdgeIndex; i++)
                {
                    // Stops early if Histogram is shorter than the bin values; any unfilled slots
                    // of DataPoints stay null.
                    if (i >= histdata.Histogram.Length || i >= histdata.HistogramBinValues.Length) break;
                    chartData.DataPoints[i] = new ChartData.ChartDataPoint() { Y = histdata.Histogram[i], X = histdata.HistogramBinValues[i] };
                }
            }

            return res;
        }

        /// <summary>
        /// Returns the frame array for a scene and mode. Border-excluded data is read from
        /// scene.ReportData, which ExtractAllMetrics sets, and other modes come from
        /// _frameDataByMode. The result is null for a null scene, a missing key, or ReportData that
        /// is not a FrameDataArray.
        /// </summary>
        private FrameDataArray? GetFrameDataArray(SceneSettings scene, LoopMeasurementMode mode)
        {
            if (scene == null)
            {
                return null;
            }

            if (mode == LoopMeasurementMode.BorderExcluded)
            {
                // FrameDataArray inherits List<FrameData>, so cast is valid when present
                return scene.ReportData as FrameDataArray;
            }

            if (_frameDataByMode.TryGetValue((mode, scene), out FrameDataArray? frames))
            {
                return frames;
            }
            return null;
        }

        /// <summary>
        /// Never returns null: a null frame gives an empty array, and a null result from
        /// frame.GetLoops gives a newly constructed LoopsFormation. Callers can therefore count and
        /// iterate the result without checks.
        /// </summary>
        private static IReadOnlyList<XMLAngiogenesisTrackingFile.AngiogenesisRecording.Loop> GetLoopsForMode(
            XMLAngiogenesisTrackingFile.AngiogenesisRecording.Frame frame,
            LoopMeasurementMode mode)
        {
            if (frame == null)
            {
                return Array.Empty<XMLAngiogenesisTrackingFile.AngiogenesisRecording.Loop>();
            }

            return frame.GetLoops(mode) ?? new XMLAngiogenesisTrackingFile.AngiogenesisRecording.LoopsFormation();
        }

        private ChartInfo BuildChart(
            List<ChartData.ChartDataSeries> series,
            string title,
            string xAxisTitle,
            string yAxisTitle,
            LoopMeasurementContext context,
            ChartInfo.ChartType defaultType,
            string metadataKey,
            bool allowTimeSeriesLayout = true)
        {
            // In a time-lapse, charts that allow it become line charts whatever defaultType says;
            // single-point reports keep defaultType.
            ChartInfo.ChartType effectiveType = allowTimeSeriesLayout && IsTimeLapse ? ChartInfo.ChartType.Line : defaultType;

            // Every chart is 750 by 600 with a legend, tagged with the mode's file prefix and the
            // metadata key that reaches the PDF through _chartAssets.
            return new ChartInfo(new ChartData(series), title)
            {
                Type = effectiveType,
                XAxisTitle = xAxisTitle,
                YAxisTitle = yAxisTitle,
                LegendVisible = true,
                SeriesColors = CustomChartColors,
                Width = 750,
                Height = 600,
                FileNamePrefix = context.FilePrefix,
                MetadataKey = metadataKey
            };
        }

        /// <summary>
        /// Converts one frame's pixel measures to microns, with pixelResolution in pixels per
        /// micron: lengths are divided once and areas by its square. Example: at 2 px/µm, a 6 px
        /// thickness is 3 µm and 400 px of vessel area is 100 µm²; over a 10000 px image (2500 µm²)
        /// that is 4 percent. Loop count, average area and the histogram come from the mode's
        /// loops, while tube length, branches and vessel measures come from the frame itself and so
        /// match in both modes.
        /// </summary>
        private FrameData BuildFrameData(
            XMLAngiogenesisTrackingFile.AngiogenesisRecording.Frame frame,
            IReadOnlyList<XMLAngiogenesisTrackingFile.AngiogenesisRecording.Loop> loops,
            (double MinArea, double MaxArea) areaBounds,
            double pixelResolution)
        {
            FrameData frameData = new FrameData
            {
                Id = frame.FrameID,
                LoopCount = loops.Count,
                TotalTubeLength = frame.TotalTubeLengthMicrons,
                BranchesCount = frame.Branches.Count,
                AveVesselThicknessUm = SafeDivide(frame.AverageVesselThicknessPixels, pixelResolution),
                MinVesselThicknessUm = SafeDivide(frame.MinVesselThicknessPixels, pixelResolution),
                MaxVesselThicknessUm = SafeDivide(frame.MaxVesselThicknessPixels, pixelResolution)
            };

            double totalLoopArea = 0.0;
            foreach (var loop in loops)
            {
                totalLoopArea += loop.Area;
            }

            // With no loops, both averages are 0 instead of a division by zero. AvgTubeLength
            // spreads the frame's total tube length over its loops, so 1500 µm over 6 loops is 250
            // µm.
            frameData.AvgArea = loops.Count > 0 ? totalLoopArea / loops.Count : 0.0;
            frameData.AvgTubeLength = loops.Count > 0 ? frame.TotalTubeLengthMicrons / loops.Count : 0.0;

            // Squared because pixel areas shrink by the resolution in both dimensions.
            double pixelResPerUnit = pixelResolution * pixelResolution;
            // A zero resolution leaves both surface-area fields at their default instead of
            // dividing by zero.
            if (pixelResPerUnit > 0.0)
            {
                frameData.TotalEstimatedVesselSurfaceAreaUm = frame.VesselSurfaceAreaPixels / pixelResPerUnit;
                double totalImageSurfaceAreaUm = frame.ImageSurfaceAreaPixels / pixelResPerUnit;
                frameData.VesselSurfaceAreaAsPercentUm = totalImageSurfaceAreaUm > 0.0
                    ? 100.0 * frameData.TotalEstimatedVesselSurfaceAreaUm / totalImageSurfaceAreaUm
                    : 0.0;
            }

            // Binned over the mode's global range, not this frame's own range, so frames and wells
            // can be compared bin by bin.
            frameData.histogramData = BuildHistogramData(loops, areaBounds);
            return frameData;
        }

        /// <summary>
        /// Counts loops into 128 equal bins spanning areaBounds and records each bin's lower edge.
        /// Example: a range of 100 to 1380 gives width 10. Area 100 goes to bin 0; 105 computes
        /// index 0 and is moved to bin 1; 255 lands in bin 15; and 1380 computes index 128 and is
        /// clamped to bin 127.
        /// </summary>
        private static FrameData.HistogramData BuildHistogramData(
            IReadOnlyList<XMLAngiogenesisTrackingFile.AngiogenesisRecording.Loop> loops,
            (double MinArea, double MaxArea) areaBounds)
        {
            FrameData.HistogramData histogramData = new FrameData.HistogramData
            {
                binCount = 128,
                Histogram = new double[128],
                HistogramBinValues = new double[128]
            };

            double range = areaBounds.MaxArea - areaBounds.MinArea;
            histogramData.binWidth = range / histogramData.binCount;
            // A range with no width gives NaN, infinity or a non-positive width. With no loops at
            // all, the seed (MaxValue, MinValue) overflows to negative infinity; when every loop
            // has the same area, the width is 0. In both cases all bins and bin values stay zero
            // and lowerQuantile stays 0.
            if (double.IsNaN(histogramData.binWidth) ||
                double.IsInfinity(histogramData.binWidth) ||
                histogramData.binWidth <= 0.0)
            {
                for (int i = 0; i < histogramData.binCount; i++)
                {
                    histogramData.Histogram[i] = 0.0;
                    histogramData.HistogramBinValues[i] = 0.0;
                }

                histogramData.binWidth = 0.0;
                return histogramData;
            }

            // Lower edge of bin i is MinArea + i × width, so with the example above bin 15 starts
            // at 250.
            for (int i = 0; i < histogramData.binCount; i++)
            {
                histogramData.HistogramBinValues[i] = areaBounds.MinArea + (i * histogramData.binWidth);
            }

            foreach (XMLAngiogenesisTrackingFile.AngiogenesisRecording.Loop loop in loops)
            {
                int loopBinIndex = 0;
                try
                {
                    loopBinIndex = (int)((loop.Area - areaBounds.MinArea) / histogramData.binWidth);
                    // Only loops at or below the minimum stay in bin 0, which lets the plotted
                    // histogram drop bin 0 without losing larger loops.
                    if (loop.Area > areaBounds.MinArea && loopBinIndex == 0)
                    {
                        loopBinIndex++;
                    }

                    // Loops outside the range, possible for scenes other than each well's first,
                    // are clamped into the first or last bin.
                    if (loopBinIndex < 0)
                    {
                        loopBinIndex = 0;
                    }

                    if (loopBinIndex > histogramData.Histogram.Length - 1)
                    {
                        loopBinIndex = histogramData.Histogram.Length - 1;
                    }

                    histogramData.Histogram[loopBinIndex]++;
                }
                catch
                {
                    // Ignore malformed histogram entries
                }
            }

            // Sums bins 1 to 16 (binCount / 8), skipping bin 0. With width 10 from a minimum of
            // 100, it counts loops above 100 and below 270.
            for (int i = 1; i <= histogramData.binCount / 8 && i < histogramData.Histogram.Length; i++)
            {
                histogramData.lowerQuantile += histogramData.Histogram[i];
            }

            return histogramData;
        }

        /// <summary>
        /// Returns 0 instead of infinity or NaN when the denominator is exactly zero, so a zero
        /// pixel resolution gives zero thickness.
        /// </summary>
        private static double SafeDivide(double numerator, double denominator)
        {
            if (denominator == 0.0)
            {
                return 0.0;
            }

            return numerator / denominator;
        }

        /// <summary>
        /// Wraps one well in a list and delegates to the list overload.
        /// </summary>
        private List<ChartData.ChartDataSeries> ConvertFrameDataOverTimeToSeries(WellSettings well, double secondsBetweenFrames, string fieldName, out string timeIntervalLabel, LoopMeasurementMode mode)
        {
            List<WellSettings> wells = new List<WellSettings>() { well };
            return ConvertFrameDataOverTimeToSeries(wells, secondsBetweenFrames, fieldName, out timeIntervalLabel, mode);
        }

        /// <summary>
        /// Builds one series per well from its first scene, with one point per frame. Y is the
        /// named FrameData field or property, read by case-sensitive reflection and converted
        /// through its string form; a name matching neither leaves 0. X is frame ×
        /// secondsBetweenFrames ÷ baseInterval, where baseInterval comes from GetBaseInterval
        /// applied to each well's total duration and combined with Math.Max. The matching unit
        /// label is returned through timeIntervalLabel.
        /// </summary>
        private List<ChartData.ChartDataSeries> ConvertFrameDataOverTimeToSeries(List<WellSettings> wells, double secondsBetweenFrames, string fieldName, out string timeIntervalLabel, LoopMeasurementMode mode)
        {
            timeIntervalLabel = "";
            List<ChartData.ChartDataSeries> res = new List<ChartData.ChartDataSeries>();
            // No wells means no series and an empty label.
            if (wells.Count() == 0)
            {
                return res;
            }

            double totalSeconds = secondsBetweenFrames;
            double baseInterval = 0.0;

            for (int iWell = 0; iWell < wells.Count; iWell++)
            {
                if (wells[iWell].Scenes.Count() == 0)
                {
                    continue;
                }

                SceneSettings scene = wells[iWell].Scenes[0];

                var frameArray = GetFrameDataArray(scene, mode);
                if (frameArray == null)
                    continue;

                // Point count equals the well's frame count, so wells with different lengths
                // produce series of different lengths.
                ChartData.ChartDataSeries chartData = new ChartData.ChartDataSeries() { Name = wells[iWell].Name, DataPoints = new ChartData.ChartDataPoint[frameArray.Count()] };

                int frame = 0;
                baseInterval = Math.Max(baseInterval, GetBaseInterval(frameArray.Count * totalSeconds));
                foreach (FrameData fdata in frameArray)
                {
                    double val = 0;

                    // Fields are tried before properties. FrameData's metrics are properties, so
                    // for them the field lookup misses and the property branch does the work.
                    FieldInfo? m_nameField = fdata.GetType().GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

                    if (m_nameField != null)
                    {
                        object? m_Value = m_nameField.GetValue(fdata);
                        if (m_Value != null)
                        {
                            val = Convert.ToDouble(m_Value.ToString());
                        }
                    }
                    else
                    {
                        //property
                        PropertyInfo? m_nameProperty = fdata.GetType().GetProperty(fieldName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                        if (m_nameProperty != null)
                        {
                            object? m_Value = m_nameProperty.GetValue(fdata);
                            if (m_Value != null)
                            {
                                val = Convert.ToDouble(m_Value.ToString());
                            }
                        }
                    }
                    // Example: 600 s per frame and a base interval of 3600 put frame 3 at X = 0.5.
                    chartData.DataPoints[frame] = new ChartData.ChartDataPoint() { Y = val, X = frame * totalSeconds / baseInterval };
                    frame++;
                }
                res.Add(chartData);
            }

            // The label matches the final baseInterval used by the axis.
            timeIntervalLabel = GetBaseIntervalLabel(baseInterval);
            return res;
        }

        /// <summary>
        /// Builds a single-point series for one well from the first frame of its first scene, using
        /// the same reflection lookup as the over-time version. It expects the array to hold at
        /// least one frame.
        /// </summary>
        private List<ChartData.ChartDataSeries> ConvertFrameDataToSeries(WellSettings well, string fieldName, LoopMeasurementMode mode)
        {
            List<ChartData.ChartDataSeries> res = new List<ChartData.ChartDataSeries>();
            if (well.Scenes.Count() == 0)
            {
                return res;
            }

            SceneSettings scene = well.Scenes[0];

            var frameArray = GetFrameDataArray(scene, mode);
            if (frameArray == null)
                return res;

            FrameData fdata = frameArray[0];
            double val = 0;

            FieldInfo? m_nameField = fdata.GetType().GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

            if (m_nameField != null)
            {
                object? m_Value = m_nameField.GetValue(fdata);
                if (m_Value != null)
                {
                    val = Convert.ToDouble(m_Value.ToString());
                }
            }
            else
            {
                //property
                PropertyInfo? m_nameProperty = fdata.GetType().GetProperty(fieldName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                if (m_nameProperty != null)
                {
                    object? m_Value = m_nameProperty.GetValue(fdata);
                    if (m_Value != null)
                    {
                        val = Convert.ToDouble(m_Value.ToString());
                    }
                }
            }

            ChartData.ChartDataSeries chartData = new ChartData.ChartDataSeries() { Name = well.Name, DataPoints = new ChartData.ChartDataPoint[1] };

            res.Add(chartData);
            // X is fixed at 0 and the point carries the well name for labeling.
            chartData.DataPoints[0] = new ChartData.ChartDataPoint() { Y = val, X = 0, Name = well.Name };

            return res;
        }

        /// <summary>
        /// Builds one single-point series per well from the first frame of its first scene. X is
        /// the well's index in the full list, so a skipped well leaves a gap in X.
        /// </summary>
        private List<ChartData.ChartDataSeries> ConvertFrameDataToSeries(List<WellSettings> wells, string fieldName, LoopMeasurementMode mode)
        {
            List<ChartData.ChartDataSeries> res = new List<ChartData.ChartDataSeries>();
            if (wells.Count() == 0)
            {
                return res;
            }

            for (int iWell = 0; iWell < wells.Count; iWell++)
            {
                if (wells[iWell].Scenes.Count() == 0)
                {
                    continue;
                }

                SceneSettings scene = wells[iWell].Scenes[0];

                var frameArray = GetFrameDataArray(scene, mode);
                if (frameArray == null || frameArray.Count == 0)
                    continue;

                // Empty arrays are skipped above, so the first frame exists here.
                FrameData fdata = frameArray[0];
                double val = 0;

                FieldInfo? m_nameField = fdata.GetType().GetField(fieldName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);

                if (m_nameField != null)
                {
                    object? m_Value = m_nameField.GetValue(fdata);
                    if (m_Value != null)
                    {
                        val = Convert.ToDouble(m_Value.ToString());
                    }
                }
                else
                {
                    //property
                    PropertyInfo? m_nameProperty = fdata.GetType().GetProperty(fieldName, BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Public);
                    if (m_nameProperty != null)
                    {
                        object? m_Value = m_nameProperty.GetValue(fdata);
                        if (m_Value != null)
                        {
                            val = Convert.ToDouble(m_Value.ToString());
                        }
                    }
                }

                ChartData.ChartDataSeries chartData = new ChartData.ChartDataSeries() { Name = wells[iWell].Name, DataPoints = new ChartData.ChartDataPoint[1] };
                res.Add(chartData);
                chartData.DataPoints[0] = new ChartData.ChartDataPoint() { Y = val, X = iWell, Name = wells[iWell].Name };
            }
            return res;
        }

        /// <summary>
        /// No movies are produced for this report.
        /// </summary>
        protected override void CreateMovies()
        {
        }

        /// <summary>
        /// For each well and mode, writes a frame-by-frame CSV of the well's first scene; then, per
        /// mode, writes one overview CSV across wells. Every path is recorded in WellCSVFiles,
        /// _csvFilesByMode and, for border-excluded data, ReportCSVFile. The method then writes the
        /// prompt file, which embeds those CSVs.
        /// </summary>
        protected override void CreateCSV()
        {
            // Replaced on each call, so entries from an earlier run do not remain.
            WellCSVFiles = new Dictionary<string, Dictionary<string, string>>();

            foreach (WellSettings well in ExperimentSet.WellSettings)
            {
                Dictionary<string, string> CSVFiles = new Dictionary<string, string>();
                SceneSettings? scene = well.Scenes.FirstOrDefault();
                if (scene == null)
                {
                    // Wells without scenes still get an empty entry, so lookups by well Id find a
                    // dictionary.
                    WellCSVFiles[well.Id] = CSVFiles;
                    continue;
                }

                foreach (var context in _measurementContexts)
                {
                    var frameArray = GetFrameDataArray(scene, context.Mode);
                    if (frameArray == null || frameArray.Count == 0)
                    {
                        continue;
                    }

                    // Example: prefix border-excluded and well Id 3 give
                    // border-excluded_well_3.csv inside ImagesFolder.
                    string fileName = string.Format("{0}_well_{1}.csv", context.FilePrefix, Convert.ToString(well.Id));
                    string csvPath = Path.Combine(ImagesFolder, fileName);
                    createSceneCSV(frameArray, csvPath);

                    // Each mode's file is stored under its own key, such as border-inclusive_csv.
                    CSVFiles[context.FilePrefix + "_csv"] = csvPath;
                    _csvFilesByMode[context.Mode].Add(csvPath);

                    // The border-excluded file is also published under the plain csv key.
                    if (context.Mode == LoopMeasurementMode.BorderExcluded)
                    {
                        CSVFiles["csv"] = csvPath;
                    }
                }

                WellCSVFiles[well.Id] = CSVFiles;
            }

            foreach (var context in _measurementContexts)
            {
                string reportFileName = string.Format("{0}_report_overview.csv", context.FilePrefix);
                string reportPath = Path.Combine(ImagesFolder, reportFileName);

                // Time-lapse reports get one row per frame; other reports get one block per metric
                // with one value per well.
                if (IsTimeLapse)
                {
                    createReportTimeLapseCSV(reportPath, context.Mode);
                }
                else
                {
                    createReportSinglePointCSV(reportPath, context.Mode);
                }

                // The overview path is added after the per-well paths of the same mode.
                _csvFilesByMode[context.Mode].Add(reportPath);

                if (context.Mode == LoopMeasurementMode.BorderExcluded)
                {
                    ReportCSVFile = reportPath;
                }
            }

            // Runs last because it reads back the CSVs written above.
            CreateAiPromptFile();
        }

        /// <summary>
        /// Assembles a Markdown text file from fixed background and usage text and the experiment
        /// metadata. Then, for each mode, it pastes the overview CSV, each per-well CSV and each
        /// matching debug text file inside code fences. Any exception is written to the console and
        /// clears _aiPromptFilePath, so the PDF receives an empty path and the exception does not
        /// propagate.
        /// </summary>
        private void CreateAiPromptFile()
        {
            try
            {
                string promptFilePath = Path.Combine(ReportFolder, "angiogenesis_ai_prompt.txt");
                // Stored before any writing and reset to empty in the catch if anything below
                // fails.
                _aiPromptFilePath = promptFilePath;

                var sb = new StringBuilder();
                sb.AppendLine("# Angiogenesis Analysis Prompt");
                sb.AppendLine();
                sb.AppendLine(AiPromptBackground);
                sb.AppendLine();
                sb.AppendLine("## How To Use");
                sb.AppendLine("1. Upload this file to your AI assistant.");
                sb.AppendLine("2. Ask questions about specific wells, charts, or statistics.");
                sb.AppendLine("3. The assistant can quote directly from the CSV/debug sections below.");
                sb.AppendLine();

                AppendExperimentMetadata(sb);

                foreach (var context in _measurementContexts)
                {
                    string sectionTitle = $"## {context.DisplayName} Data";
                    sb.AppendLine(sectionTitle);
                    sb.AppendLine();

                    var csvPaths = _csvFilesByMode[context.Mode];
                    // The overview is found by file-name suffix. If it is not found,
                    // AppendCsvSection receives an empty path and writes nothing.
                    string reportCsv = csvPaths.FirstOrDefault(p => Path.GetFileName(p).EndsWith("report_overview.csv", StringComparison.OrdinalIgnoreCase)) ?? string.Empty;
                    AppendCsvSection(sb, "Report Overview", reportCsv);

                    // Per-well files are chosen by the _well_ marker and sorted as strings, so
                    // well_10 sorts before well_2.
                    foreach (string wellCsv in csvPaths.Where(p => Path.GetFileName(p).Contains("_well_", StringComparison.OrdinalIgnoreCase)).OrderBy(p => p).ToList())
                    {
                        string fileName = Path.GetFileNameWithoutExtension(wellCsv);
                        AppendCsvSection(sb, $"Per-Well Series ({fileName})", wellCsv);
                    }

                    // Debug files are top-level ImagesFolder files named prefix_*_debug.txt. The
                    // two prefixes differ after border-, so one mode's search never matches the
                    // other's files. A missing ImagesFolder throws and ends up in the catch below.
                    var debugFiles = Directory
                        .GetFiles(ImagesFolder, context.FilePrefix + "_*.txt", SearchOption.TopDirectoryOnly)
                        .Where(p => p.EndsWith("_debug.txt", StringComparison.OrdinalIgnoreCase))
                        .OrderBy(p => p)
                        .ToList();

                    foreach (string debugFile in debugFiles)
                    {
                        string name = Path.GetFileNameWithoutExtension(debugFile);
                        AppendTextSection(sb, $"Chart Data ({name})", debugFile);
                    }
                }

                File.WriteAllText(promptFilePath, sb.ToString());
            }
            catch (Exception ex)
            {
                Console.WriteLine("Failed to create AI prompt file: " + ex.Message);
                _aiPromptFilePath = string.Empty;
            }
        }

        /// <summary>
        /// Writes name, description, assay type, scale, frame interval and the well list as
        /// Markdown bullets. Wells with a blank name are listed by their input image folder.
        /// </summary>
        private void AppendExperimentMetadata(StringBuilder sb)
        {
            sb.AppendLine("## Experiment Metadata");
            sb.AppendLine($"- Name: {ExperimentSet.Name}");
            sb.AppendLine($"- Description: {ExperimentSet.Description}");
            sb.AppendLine($"- Assay Type: {ExperimentSet.AssayType}");
            sb.AppendLine($"- Microns per Pixel: {ExperimentSet.MicronsPerPixel}");
            sb.AppendLine($"- Seconds per Frame: {ExperimentSet.SecondsPerFrame}");
            sb.AppendLine($"- Wells: {string.Join(", ", ExperimentSet.WellSettings.Select(w => string.IsNullOrWhiteSpace(w.Name) ? w.InputImageFolder : w.Name))}");
            sb.AppendLine();
        }

        /// <summary>
        /// Blank paths and missing files are skipped without a heading, so an absent file simply
        /// drops its section; otherwise the file text is pasted verbatim inside a csv fence.
        /// </summary>
        private static void AppendCsvSection(StringBuilder sb, string heading, string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return;
            }

            sb.AppendLine($"### {heading}");
            sb.AppendLine("```csv");
            sb.AppendLine(File.ReadAllText(filePath));
            sb.AppendLine("```");
            sb.AppendLine();
        }

        /// <summary>
        /// Same as AppendCsvSection, except the content goes inside a text fence.
        /// </summary>
        private static void AppendTextSection(StringBuilder sb, string heading, string filePath)
        {
            if (string.IsNullOrWhiteSpace(filePath) || !File.Exists(filePath))
            {
                return;
            }

            sb.AppendLine($"### {heading}");
            sb.AppendLine("```text");
            sb.AppendLine(File.ReadAllText(filePath));
            sb.AppendLine("```");
            sb.AppendLine();
        }

        /// <summary>
        /// Fixed background text placed after the prompt title in every prompt file; it describes
        /// the image processing and the two measurement modes. The verbatim interpolated string has
        /// no placeholders, so it is used exactly as written.
        /// </summary>
        private static readonly string AiPromptBackground =
$@"## Assay Background
Generated by FastTrack AI (RalmeNex Labs Inc., https://www.metavilabs.example).
This data comes from an in-vitro angiogenesis tube-formation assay. Each image (or frame) is thresholded, skeletonized, and quantified.
Two measurement modes are reported:
- **Border-Excluded**: loops touching the border region are masked before blob detection.
- **Border-Inclusive**: borders are sealed instead, so edge-touching loops remain.

Per frame we compute: loop count, average loop area (µm²), average tube length per loop (µm), total tube length (µm) from the skeleton, and branch count.";

        /// <summary>
        /// Returns no content.
        /// </summary>
        protected override string CreateContent()
        {
            return "";
        }

        /// <summary>
        /// Writes one row per frame: a time point, loop count, average loop area, average and total
        /// tube length, the five whole-tissue columns when enabled, and branch count. The header
        /// and rows follow the same order, with lineExtra carrying the optional columns. The time
        /// is frame × SecondsPerFrame ÷ baseInterval to two decimals, so 600 s per frame and a base
        /// interval of 3600 give 0.50 at frame 3. A null or empty array writes nothing.
        /// </summary>
        void createSceneCSV(FrameDataArray frames, string filePath)
        {
            if (frames == null || frames.Count == 0)
            {
                return;
            }

            double baseInterval = GetBaseIntervalCSV(frames.Count * ExperimentSet.SecondsPerFrame);
            string label = GetBaseIntervalLabelCSV(baseInterval);

            StringBuilder csvOutput = new StringBuilder();

            // The true flag marks the first cell of a row and false marks each following cell, the
            // same convention used by every CSV writer here.
            csvOutput.Append(EncloseStringForCSV(string.Format("Time Point ({0})", label), true));
            csvOutput.Append(EncloseStringForCSV("Loop Count", false));
            csvOutput.Append(EncloseStringForCSV("Average Loop Area (um^2)", false));
            csvOutput.Append(EncloseStringForCSV("Average Tube Length (um)", false));
            csvOutput.Append(EncloseStringForCSV("Total Tube Length (um)", false));

            if (AnalyzerWholeTissue)
            {
                csvOutput.Append(EncloseStringForCSV("Average Vessel Diameter", false));
                csvOutput.Append(EncloseStringForCSV("Min Vessel Diameter", false));
                csvOutput.Append(EncloseStringForCSV("Max Vessel Diameter", false));
                csvOutput.Append(EncloseStringForCSV("Vessel Surface Area Percentage", false));
                csvOutput.Append(EncloseStringForCSV("Total Vessel Surface Area", false));
            }

            csvOutput.Append(EncloseStringForCSV("Branch Count", false));
            csvOutput.Append("\r\n");

            int frame = 0;
            double baseTime = 0.0;
            foreach (FrameData fdata in frames)
            {
                StringBuilder lineExtra = new StringBuilder();
                // Built per row so the optional columns can be slotted between total tube length
                // and branch count in one format call.
                if (AnalyzerWholeTissue)
                {
                    lineExtra.Append(EncloseStringForCSV(Convert.ToString(fdata.AveVesselThicknessUm), false));
                    lineExtra.Append(EncloseStringForCSV(Convert.ToString(fdata.MinVesselThicknessUm), false));
                    lineExtra.Append(EncloseStringForCSV(Convert.ToString(fdata.MaxVesselThicknessUm), false));
                    lineExtra.Append(EncloseStringForCSV(Convert.ToString(fdata.VesselSurfaceAreaAsPercentUm), false));
                    lineExtra.Append(EncloseStringForCSV(Convert.ToString(fdata.TotalEstimatedVesselSurfaceAreaUm), false));
                }

                baseTime = (frame * ExperimentSet.SecondsPerFrame) / baseInterval;
                csvOutput.Append(String.Format("{0}{1}{2}{3}{4}{5}{6}\r\n",
                    EncloseStringForCSV(string.Format("{0:0.00}", baseTime), true),
                    EncloseStringForCSV(Convert.ToString(fdata.LoopCount), false),
                    EncloseStringForCSV(Convert.ToString(fdata.AvgArea), false),
                    EncloseStringForCSV(Convert.ToString(fdata.AvgTubeLength), false),
                    EncloseStringForCSV(Convert.ToString(fdata.TotalTubeLength), false),
                    lineExtra.ToString(),
                    EncloseStringForCSV(Convert.ToString(fdata.BranchesCount), false)));
                frame++;
            }

            // Deleting first means the append-mode writer starts a fresh file, so a rerun replaces
            // the old contents instead of adding to them.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            using (StreamWriter sw = new StreamWriter(filePath, true, System.Text.Encoding.UTF8))
            {
                sw.Write(csvOutput.ToString());
            }
        }

        /// <summary>
        /// Writes one block per metric: a title row, a row of well names and a row of first-frame
        /// values in the same well order, each block followed by a blank line. Whole-tissue blocks
        /// sit between Average Loop Area and Branch Count and appear only when AnalyzerWholeTissue
        /// is set. First() needs every well to hold a scene, which OpenAllTrackFiles provides.
        /// </summary>
        void createReportSinglePointCSV(string filePath, LoopMeasurementMode mode)
        {
            StringBuilder strB = new StringBuilder();
            strB.Append(EncloseStringForCSV("Total Tube Length (um)", true));
            strB.Append(String.Format("\r\n"));
            bool first = true;
            foreach (WellSettings well in ExperimentSet.WellSettings)
            {
                strB.Append(EncloseStringForCSV(String.Format("{0}", well.Name), first));
                first = false;
            }
            strB.Append(String.Format("\r\n"));
            first = true;
            foreach (WellSettings well in ExperimentSet.WellSettings)
            {
                SceneSettings scene = well.Scenes.First();
                FrameDataArray? fdataArray = GetFrameDataArray(scene, mode);
                // A well with no frames contributes only a separator, keeping its place under its
                // name. first stays true, so the next value is still written with the start-of-row
                // flag.
                if (fdataArray == null || fdataArray.Count == 0)
                {
                    strB.Append(CsvSeperator);
                    continue;
                }

                FrameData fdata = fdataArray[0];
                strB.Append(EncloseStringForCSV(String.Format("{0}", fdata.TotalTubeLength), first));
                first = false;
            }
            strB.Append("\r\n");

            strB.Append("\r\n");
            strB.Append(EncloseStringForCSV("Average Tube Length (um)", true));
            strB.Append(String.Format("\r\n"));
            first = true;
            foreach (WellSettings well in ExperimentSet.WellSettings)
            {
                strB.Append(EncloseStringForCSV(String.Format("{0}", well.Name), first));
                first = false;
            }
            strB.Append("\r\n");

            first = true;
            foreach (WellSettings well in ExperimentSet.WellSettings)
            {
                SceneSettings scene = well.Scenes.First();
                FrameDataArray? fdataArray = GetFrameDataArray(scene, mode);
                if (fdataArray == null || fdataArray.Count == 0)
                {
                    strB.Append(CsvSeperator);
                    continue;
                }

                FrameData fdata = fdataArray[0];
                strB.Append(EncloseStringForCSV(String.Format("{0}", fdata.AvgTubeLength), first));
                first = false;
            }
            strB.Append("\r\n");

            strB.Append("\r\n");
            strB.Append(EncloseStringForCSV("Loop Count", true));
            strB.Append("\r\n");
            first = true;
            foreach (WellSettings well in ExperimentSet.WellSettings)
            {
                strB.Append(EncloseStringForCSV(String.Format("{0}", well.Name), first));
                first = false;
            }
            strB.Append("\r\n");

            first = true;
            foreach (WellSettings well in ExperimentSet.WellSettings)
            {
                SceneSettings scene = well.Scenes.First();
                FrameDataArray? fdataArray = GetFrameDataArray(scene, mode);
                if (fdataArray == null || fdataArray.Count == 0)
                {
                    strB.Append(CsvSeperator);
                    continue;
                }

                FrameData fdata = fdataArray[0];
                strB.Append(EncloseStringForCSV(String.Format("{0}", fdata.LoopCount), first));
                first = false;
            }
            strB.Append("\r\n");

            strB.Append("\r\n");
            strB.Append(EncloseStringForCSV("Average Loop Area (um^2)", true));
            strB.Append("\r\n");
            first = true;
            foreach (WellSettings well in ExperimentSet.WellSettings)
            {
                strB.Append(EncloseStringForCSV(String.Format("{0}", well.Name), first));
                first = false;
            }
            strB.Append("\r\n");

            first = true;
            foreach (WellSettings well in ExperimentSet.WellSettings)
            {
                SceneSettings scene = well.Scenes.First();
                FrameDataArray? fdataArray = GetFrameDataArray(scene, mode);
                if (fdataArray == null || fdataArray.Count == 0)
                {
                    strB.Append(CsvSeperator);
                    continue;
                }

                FrameData fdata = fdataArray[0];
                strB.Append(EncloseStringForCSV(String.Format("{0}", fdata.AvgArea), first));
                first = false;
            }
            strB.Append("\r\n");

            strB.Append("\r\n");
            // Five extra blocks for vessel diameter and surface area, in the same order as the
            // scene CSV columns.
            if (AnalyzerWholeTissue)
            {
                strB.Append(EncloseStringForCSV("Average Vessel Diameter (µm)", true));
                strB.Append("\r\n");
                first = true;
                foreach (WellSettings well in ExperimentSet.WellSettings)
                {
                    strB.Append(EncloseStringForCSV(String.Format("{0}", well.Name), first));
                    first = false;
                }
                strB.Append("\r\n");

                first = true;
                foreach (WellSettings well in ExperimentSet.WellSettings)
                {
                    SceneSettings scene = well.Scenes.First();
                    FrameDataArray? fdataArray = GetFrameDataArray(scene, mode);
                    if (fdataArray == null || fdataArray.Count == 0)
                    {
                        strB.Append(CsvSeperator);
                        continue;
                    }

                    FrameData fdata = fdataArray[0];
                    strB.Append(EncloseStringForCSV(String.Format("{0}", fdata.AveVesselThicknessUm), first));
                    first = false;
                }
                strB.Append("\r\n");

                strB.Append("\r\n");
                strB.Append(EncloseStringForCSV("Min Vessel Diameter (µm)", true));
                strB.Append("\r\n");
                first = true;
                foreach (WellSettings well in ExperimentSet.WellSettings)
                {
                    strB.Append(EncloseStringForCSV(String.Format("{0}", well.Name), first));
                    first = false;
                }
                strB.Append("\r\n");

                first = true;
                foreach (WellSettings well in ExperimentSet.WellSettings)
                {
                    SceneSettings scene = well.Scenes.First();
                    FrameDataArray? fdataArray = GetFrameDataArray(scene, mode);
                    if (fdataArray == null || fdataArray.Count == 0)
                    {
                        strB.Append(CsvSeperator);
                        continue;
                    }

                    FrameData fdata = fdataArray[0];
                    strB.Append(EncloseStringForCSV(String.Format("{0}", fdata.MinVesselThicknessUm), first));
                    first = false;
                }
                strB.Append("\r\n");

                strB.Append("\r\n");
                strB.Append(EncloseStringForCSV("Max Vessel Diameter (µm)", true));
                strB.Append("\r\n");
                first = true;
                foreach (WellSettings well in ExperimentSet.WellSettings)
                {
                    strB.Append(EncloseStringForCSV(String.Format("{0}", well.Name), first));
                    first = false;
                }
                strB.Append("\r\n");

                first = true;
                foreach (WellSettings well in ExperimentSet.WellSettings)
                {
                    SceneSettings scene = well.Scenes.First();
                    FrameDataArray? fdataArray = GetFrameDataArray(scene, mode);
                    if (fdataArray == null || fdataArray.Count == 0)
                    {
                        strB.Append(CsvSeperator);
                        continue;
                    }

                    FrameData fdata = fdataArray[0];
                    strB.Append(EncloseStringForCSV(String.Format("{0}", fdata.MaxVesselThicknessUm), first));
                    first = false;
                }
                strB.Append("\r\n");

                strB.Append("\r\n");
                strB.Append(EncloseStringForCSV("Vessel Surface Area Percent (%)", true));
                strB.Append("\r\n");
                first = true;
                foreach (WellSettings well in ExperimentSet.WellSettings)
                {
                    strB.Append(EncloseStringForCSV(String.Format("{0}", well.Name), first));
                    first = false;
                }
                strB.Append("\r\n");

                first = true;
                foreach (WellSettings well in ExperimentSet.WellSettings)
                {
                    SceneSettings scene = well.Scenes.First();
                    FrameDataArray? fdataArray = GetFrameDataArray(scene, mode);
                    if (fdataArray == null || fdataArray.Count == 0)
                    {
                        strB.Append(CsvSeperator);
                        continue;
                    }

                    FrameData fdata = fdataArray[0];
                    strB.Append(EncloseStringForCSV(String.Format("{0}", fdata.VesselSurfaceAreaAsPercentUm), first));
                    first = false;
                }
                strB.Append("\r\n");

                strB.Append("\r\n");
                strB.Append(EncloseStringForCSV("Total Vessel Surface Area (µm)", true));
                strB.Append("\r\n");
                first = true;
                foreach (WellSettings well in ExperimentSet.WellSettings)
                {
                    strB.Append(EncloseStringForCSV(String.Format("{0}", well.Name), first));
                    first = false;
                }
                strB.Append("\r\n");

                first = true;
                foreach (WellSettings well in ExperimentSet.WellSettings)
                {
                    SceneSettings scene = well.Scenes.First();
                    FrameDataArray? fdataArray = GetFrameDataArray(scene, mode);
                    if (fdataArray == null || fdataArray.Count == 0)
                    {
                        strB.Append(CsvSeperator);
                        continue;
                    }

                    FrameData fdata = fdataArray[0];
                    strB.Append(EncloseStringForCSV(String.Format("{0}", fdata.TotalEstimatedVesselSurfaceAreaUm), first));
                    first = false;
                }

                strB.Append("\r\n");
                strB.Append("\r\n");
            }

            // Branch Count is always the last block, with or without the whole-tissue blocks.
            strB.Append(EncloseStringForCSV("Branch Count", true));
            strB.Append("\r\n");
            first = true;
            foreach (WellSettings well in ExperimentSet.WellSettings)
            {
                strB.Append(EncloseStringForCSV(String.Format("{0}", well.Name), first));
                first = false;
            }
            strB.Append("\r\n");

            first = true;
            foreach (WellSettings well in ExperimentSet.WellSettings)
            {
                SceneSettings scene = well.Scenes.First();
                FrameDataArray? fdataArray = GetFrameDataArray(scene, mode);
                if (fdataArray == null || fdataArray.Count == 0)
                {
                    strB.Append(CsvSeperator);
                    continue;
                }

                FrameData fdata = fdataArray[0];
                strB.Append(EncloseStringForCSV(String.Format("{0}", fdata.BranchesCount), first));
                first = false;
            }
            strB.Append("\r\n");

            strB.Append("\r\n");

            // Same delete-then-append write as createSceneCSV, so the file holds only this run's
            // output.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            using (StreamWriter sw = new StreamWriter(filePath, true, System.Text.Encoding.UTF8))
            {
                sw.Write(strB.ToString());
            }
        }

        /// <summary>
        /// Writes a wide table with one row per frame up to the longest well. The first column is
        /// time, followed by one group of columns per metric, each group holding one column per
        /// well in ExperimentSet order. Example: 3 wells give 1 + 3 × 5 = 16 columns, or 1 + 3 × 10
        /// = 31 with whole-tissue columns. Shorter wells get empty cells past their last frame.
        /// </summary>
        void createReportTimeLapseCSV(string filePath, LoopMeasurementMode mode)
        {
            StringBuilder strB = new StringBuilder();

            // The time axis uses the largest base interval and frame count over wells with data.
            // Wells without frames are left out here but still get their columns.
            double maxBaseInterval = 0.0;
            int maxFrameCount = 0;
            foreach (WellSettings well in ExperimentSet.WellSettings)
            {
                SceneSettings scene = well.Scenes.First();
                FrameDataArray? fdataArray = GetFrameDataArray(scene, mode);
                if (fdataArray == null || fdataArray.Count == 0)
                {
                    continue;
                }

                maxBaseInterval = Math.Max(maxBaseInterval, GetBaseIntervalCSV(fdataArray.Count * ExperimentSet.SecondsPerFrame));
                maxFrameCount = Math.Max(maxFrameCount, fdataArray.Count);
            }

            // With no data in any well, maxFrameCount stays 0 and only the header row is written.
            string label = GetBaseIntervalLabelCSV(maxBaseInterval);
            strB.Append(EncloseStringForCSV(String.Format("Time Point ({0})", label), true));
            foreach (WellSettings well in ExperimentSet.WellSettings)
            {
                strB.Append(EncloseStringForCSV(String.Format("Loop Count {0}", well.Name), false));
            }
            foreach (WellSettings well in ExperimentSet.WellSettings)
            {
                strB.Append(EncloseStringForCSV(String.Format("Average Loop Area (um^2) {0}", well.Name), false));
            }
            foreach (WellSettings well in ExperimentSet.WellSettings)
            {
                strB.Append(EncloseStringForCSV(String.Format("Average Tube Length (um) {0}", well.Name), false));
            }
            foreach (WellSettings well in ExperimentSet.WellSettings)
            {
                strB.Append(EncloseStringForCSV(String.Format("Total Tube Length (um) {0}", well.Name), false));
            }

            // The header groups must match the row groups below one for one; a new metric has to
            // be added in both places, at the same position.
            if (AnalyzerWholeTissue)
            {
                foreach (WellSettings well in ExperimentSet.WellSettings)
                {
                    strB.Append(EncloseStringForCSV(String.Format("Average Vessel Diameter (µm) {0}", well.Name), false));
                }
                foreach (WellSettings well in ExperimentSet.WellSettings)
                {
                    strB.Append(EncloseStringForCSV(String.Format("Min Vessel Diameter (µm) {0}", well.Name), false));
                }
                foreach (WellSettings well in ExperimentSet.WellSettings)
                {
                    strB.Append(EncloseStringForCSV(String.Format("Max Vessel Diameter (µm) {0}", well.Name), false));
                }
                foreach (WellSettings well in ExperimentSet.WellSettings)
                {
                    strB.Append(EncloseStringForCSV(String.Format("Total Vessel Surface Percentage (%) {0}", well.Name), false));
                }
                foreach (WellSettings well in ExperimentSet.WellSettings)
                {
                    strB.Append(EncloseStringForCSV(String.Format("Total Vessel Surface Area (µm) {0}", well.Name), false));
                }
            }

            foreach (WellSettings well in ExperimentSet.WellSettings)
            {
                strB.Append(EncloseStringForCSV(String.Format("Branch Count {0}", well.Name), false));
            }
            strB.Append("\r\n");

            double baseTime = 0.0;
            for (int frame = 0; frame < maxFrameCount; frame++)
            {
                // Every well shares this time column; for example, 300 s per frame with a base
                // interval of 60 labels frame 4 as 20.00.
                baseTime = (frame * ExperimentSet.SecondsPerFrame) / maxBaseInterval;
                strB.Append(EncloseStringForCSV(String.Format("{0:0.00}", baseTime), true));

                foreach (WellSettings well in ExperimentSet.WellSettings)
                {
                    SceneSettings scene = well.Scenes.First();
                    FrameDataArray? fdataArray = GetFrameDataArray(scene, mode);
                    // Past a well's last frame, or when it has no data, only the separator is
                    // written so later columns stay aligned.
                    if (fdataArray != null && frame < fdataArray.Count)
                    {
                        FrameData fdata = fdataArray[frame];
                        strB.Append(EncloseStringForCSV(String.Format("{0}", fdata.LoopCount), false));
                    }
                    else
                    {
                        strB.Append(CsvSeperator);
                    }
                }

                foreach (WellSettings well in ExperimentSet.WellSettings)
                {
                    SceneSettings scene = well.Scenes.First();
                    FrameDataArray? fdataArray = GetFrameDataArray(scene, mode);
                    if (fdataArray != null && frame < fdataArray.Count)
                    {
                        FrameData fdata = fdataArray[frame];
                        strB.Append(EncloseStringForCSV(String.Format("{0}", fdata.AvgArea), false));
                    }
                    else
                    {
                        strB.Append(CsvSeperator);
                    }
                }

                foreach (WellSettings well in ExperimentSet.WellSettings)
                {
                    SceneSettings scene = well.Scenes.First();
                    FrameDataArray? fdataArray = GetFrameDataArray(scene, mode);
                    if (fdataArray != null && frame < fdataArray.Count)
                    {
                        FrameData fdata = fdataArray[frame];
                        strB.Append(EncloseStringForCSV(String.Format("{0}", fdata.AvgTubeLength), false));
                    }
                    else
                    {
                        strB.Append(CsvSeperator);
                    }
                }

                foreach (WellSettings well in ExperimentSet.WellSettings)
                {
                    SceneSettings scene = well.Scenes.First();
                    FrameDataArray? fdataArray = GetFrameDataArray(scene, mode);
                    if (fdataArray != null && frame < fdataArray.Count)
                    {
                        FrameData fdata = fdataArray[frame];
                        strB.Append(EncloseStringForCSV(String.Format("{0}", fdata.TotalTubeLength), false));
                    }
                    else
                    {
                        strB.Append(CsvSeperator);
                    }
                }

                // Same five groups, in the same order, as the whole-tissue header.
                if (AnalyzerWholeTissue)
                {
                    foreach (WellSettings well in ExperimentSet.WellSettings)
                    {
                        SceneSettings scene = well.Scenes.First();
                        FrameDataArray? fdataArray = GetFrameDataArray(scene, mode);
                        if (fdataArray != null && frame < fdataArray.Count)
                        {
                            FrameData fdata = fdataArray[frame];
                            strB.Append(EncloseStringForCSV(String.Format("{0}", fdata.AveVesselThicknessUm), false));
                        }
                        else
                        {
                            strB.Append(CsvSeperator);
                        }
                    }
                    foreach (WellSettings well in ExperimentSet.WellSettings)
                    {
                        SceneSettings scene = well.Scenes.First();
                        FrameDataArray? fdataArray = GetFrameDataArray(scene, mode);
                        if (fdataArray != null && frame < fdataArray.Count)
                        {
                            FrameData fdata = fdataArray[frame];
                            strB.Append(EncloseStringForCSV(String.Format("{0}", fdata.MinVesselThicknessUm), false));
                        }
                        else
                        {
                            strB.Append(CsvSeperator);
                        }
                    }
                    foreach (WellSettings well in ExperimentSet.WellSettings)
                    {
                        SceneSettings scene = well.Scenes.First();
                        FrameDataArray? fdataArray = GetFrameDataArray(scene, mode);
                        if (fdataArray != null && frame < fdataArray.Count)
                        {
                            FrameData fdata = fdataArray[frame];
                            strB.Append(EncloseStringForCSV(String.Format("{0}", fdata.MaxVesselThicknessUm), false));
                        }
                        else
                        {
                            strB.Append(CsvSeperator);
                        }
                    }
                    foreach (WellSettings well in ExperimentSet.WellSettings)
                    {
                        SceneSettings scene = well.Scenes.First();
                        FrameDataArray? fdataArray = GetFrameDataArray(scene, mode);
                        if (fdataArray != null && frame < fdataArray.Count)
                        {
                            FrameData fdata = fdataArray[frame];
                            strB.Append(EncloseStringForCSV(String.Format("{0}", fdata.VesselSurfaceAreaAsPercentUm), false));
                        }
                        else
                        {
                            strB.Append(CsvSeperator);
                        }
                    }
                    foreach (WellSettings well in ExperimentSet.WellSettings)
                    {
                        SceneSettings scene = well.Scenes.First();
                        FrameDataArray? fdataArray = GetFrameDataArray(scene, mode);
                        if (fdataArray != null && frame < fdataArray.Count)
                        {
                            FrameData fdata = fdataArray[frame];
                            strB.Append(EncloseStringForCSV(String.Format("{0}", fdata.TotalEstimatedVesselSurfaceAreaUm), false));
                        }
                        else
                        {
                            strB.Append(CsvSeperator);
                        }
                    }
                }

                // Branch Count is the last group, matching the header.
                foreach (WellSettings well in ExperimentSet.WellSettings)
                {
                    SceneSettings scene = well.Scenes.First();
                    FrameDataArray? fdataArray = GetFrameDataArray(scene, mode);
                    if (fdataArray != null && frame < fdataArray.Count)
                    {
                        FrameData fdata = fdataArray[frame];
                        strB.Append(EncloseStringForCSV(String.Format("{0}", fdata.BranchesCount), false));
                    }
                    else
                    {
                        strB.Append(CsvSeperator);
                    }
                }

                strB.Append("\r\n");
            }

            // Delete-then-append again, so the file holds only this run's table.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            using (StreamWriter sw = new StreamWriter(filePath, true, System.Text.Encoding.UTF8))
            {
                sw.Write(strB.ToString());
            }
        }
    }
}
