/*
 * Turns wound-healing tracking data into confluence report output: per-frame cell counts and
 * covered-area percentages, charts, and zipped CSV tables. ExtractAllMetrics fills each well's
 * report recording from its tracking file and, when treatment group designators exist, sums
 * matching wells into one synthetic recording per group held in TreatmentGroupAnalysisData.
 * CreateCharts builds one covered-percent line chart per well plus a combined chart for time-lapse
 * runs. CreateCSV writes per-recording and per-metric CSV files through createCSVFiles, zips them
 * and deletes the loose CSVs. CreateCharts reads IsTimeLapse and CreateCSV reads
 * TreatmentGroupAnalysisData, both set by ExtractAllMetrics, so that method has to run before
 * them.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using OpenCvSharp;

namespace vellefen
{
    class ConfluenceReport : WoundHealingReport
    {
        /// <summary>
        /// Declaration order matters: createRecordingCharts walks Enum.GetValues, which yields
        /// these members in this order, so reordering them changes the order of the overview
        /// charts.
        /// </summary>
        private enum MetricType
        {
            COVERED_AREA,
            COVERED_AREA_PERCENT,
            UNCOVERED_AREA,
            UNCOVERED_AREA_PERCENT,
            CELL_COUNT
        };

        /// <summary>
        /// Display titles for each metric, used both as chart titles and as CSV column headers;
        /// every MetricType needs an entry, since lookups use the indexer and a missing key throws
        /// KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<MetricType, string> ChartSpec = new()
        {
            {MetricType.COVERED_AREA, "Covered Area (µm²)" },
            {MetricType.COVERED_AREA_PERCENT, "Covered Area (%)" },
            {MetricType.UNCOVERED_AREA, "Uncovered Area (µm²)" },
            {MetricType.UNCOVERED_AREA_PERCENT, "Uncovered Area (%)" },
            {MetricType.CELL_COUNT, "Cell Count" },
        };


        public ConfluenceReport(ExperimentSettings expSet): base(expSet)
        {
            Name = "Confluence Assay Report";
        }

      
        protected override void ExtractAllMetrics()
        {
            // Reset before scanning, so if no well has a tracking file with frames the report
            // stays non-time-lapse.
            IsTimeLapse = false;
            foreach (WellSettings wellS in ExperimentSet.WellSettings)
            {
                var xmlData = wellS.Scenes[0].Recording?.Data as XMLWoundHealingTrackingFile;
                if (xmlData == null) continue;
                if (xmlData.Recording.Frames.Count() == 0) continue;

                // Each well with at least one frame overwrites the flag, so its final value comes
                // from the last such well in WellSettings order.
                IsTimeLapse = xmlData.Recording.Frames.Count() > 1;

            }


            foreach ( WellSettings wellS in ExperimentSet.WellSettings)
            {
                // This pass reads ReportData from the first scene rather than Recording as above;
                // wells whose report data is not a wound-healing recording with an XML tracking
                // file are skipped.
                var sceneData = wellS.Scenes[0].ReportData as WoundHealingTrackRecording;
                if (sceneData == null) continue;
                var xmlData = sceneData.Data as XMLWoundHealingTrackingFile;
                if (xmlData == null) continue;

                for (int i = 0; i < xmlData.Recording.Frames.Count(); i++)
                {
                    // CellCount is added to, not assigned, so the result includes whatever the
                    // frame already held; the report frame array must be at least as long as the
                    // tracking file's frame list.
                    sceneData.Frames[i].CellCount += xmlData.Recording.Frames[i].cellCount;
                    // Frames with zero total area keep their previous PercentConfluent instead of
                    // dividing by zero.
                    if (xmlData.Recording.Frames[i].totalArea > 0)
                    {
                        sceneData.Frames[i].PercentConfluent = 100 * xmlData.Recording.Frames[i].totalCoveredArea / xmlData.Recording.Frames[i].totalArea;
                    }
                }

            }

            // Grouping runs only when designators exist; otherwise TreatmentGroupAnalysisData is
            // left as it was, and CreateCSV writes no group files while it is null.
            if (TreatmentGroupDesignators.Count() > 0)
            {
                TreatmentGroupAnalysisData = new Dictionary<string,TrackRecording>();
                Dictionary<string, List<WoundHealingTrackRecording>> treatmentGroups = new Dictionary<string, List<WoundHealingTrackRecording>>();
                Dictionary<string, int> maxRecordingFrames = new Dictionary<string, int>();
                foreach (var d in TreatmentGroupDesignators)
                {
                    for (int i = 0; i < WellAnalysisData.Count; i++)
                    {
                        var recording = WellAnalysisData[i];
                        var woundRecording = recording as WoundHealingTrackRecording;
                        if (woundRecording == null) continue;
                        var xmlData = recording.Data as XMLWoundHealingTrackingFile;
                        if (xmlData == null) continue;
                        // A well joins group d when its Treatment equals d exactly or its
                        // upper-cased name contains d; only the name is upper-cased, so a
                        // designator with lower-case letters can match only through Treatment. A
                        // well may join several groups, e.g. a well named B12 matches both B and
                        // 12.
                        if(woundRecording.Treatment == d || woundRecording.WellName.ToUpper().Contains(d))
                        {
                            if (!treatmentGroups.ContainsKey(d))
                            {
                                treatmentGroups[d] = new List<WoundHealingTrackRecording>();
                                maxRecordingFrames[d] = 0;
                            }
                            treatmentGroups[d].Add(woundRecording);
                            // Tracks the longest member so the group's frame arrays can hold every
                            // member's frames.
                            maxRecordingFrames[d] = Math.Max(maxRecordingFrames[d], xmlData.Recording.Frames.Count());
                        }
                    }

                }

                foreach (var d in treatmentGroups)
                {
                    WoundHealingTrackRecording groupRecording;
                    if (!TreatmentGroupAnalysisData.ContainsKey(d.Key))
                    {
                        // The group recording is constructed from the first member, then takes the
                        // designator as its name, the first eight characters of a new Guid as its
                        // id, and freshly constructed frame arrays sized to the longest member.
                        groupRecording = new WoundHealingTrackRecording(d.Value[0]);
                        groupRecording.WellName = d.Key;
                        groupRecording.WellId = Guid.NewGuid().ToString().Substring(0, 8);
                        groupRecording.Frames = new WoundHealingTrackRecording.FrameInfo[maxRecordingFrames[d.Key]].Select(f => new WoundHealingTrackRecording.FrameInfo()).ToArray();
                        groupRecording.Data = new XMLWoundHealingTrackingFile { Recording = { Frames = new XMLWoundHealingTrackingFile.Frame[maxRecordingFrames[d.Key]].Select(f => new XMLWoundHealingTrackingFile.Frame()).ToArray() } };

                        TreatmentGroupAnalysisData[d.Key] = groupRecording;
                    }

                    // Re-read through the dictionary so one path handles the group whether or not
                    // it was just created; the cast yields null if the stored value is another
                    // TrackRecording type.
                    groupRecording = TreatmentGroupAnalysisData[d.Key] as WoundHealingTrackRecording;
                    if (groupRecording == null) continue;
                    var groupData = (XMLWoundHealingTrackingFile)groupRecording.Data;
                    foreach (var recording in d.Value)
                    {
                        var xmlData = recording.Data as XMLWoundHealingTrackingFile;
                        if (xmlData == null) continue;
                        // Members are summed index by index, so frame i of every member adds into
                        // frame i of the group regardless of each member's own length.
                        for (int i = 0; i < xmlData.Recording.TotalFrames; i++)
                        {
                            groupRecording.Frames[i].CellCount += xmlData.Recording.Frames[i].cellCount;
                            groupData.Recording.Frames[i].FrameIndex = i;
                            // micronsPerPix is overwritten, not summed, so each group frame keeps
                            // the value from the last member that reached that frame.
                            groupData.Recording.Frames[i].micronsPerPix = xmlData.Recording.Frames[i].micronsPerPix;
                            groupData.Recording.Frames[i].totalArea += xmlData.Recording.Frames[i].totalArea;
                            groupData.Recording.Frames[i].totalCoveredArea += xmlData.Recording.Frames[i].totalCoveredArea;
                            groupData.Recording.Frames[i].totalUnCoveredArea += xmlData.Recording.Frames[i].totalUnCoveredArea;

                            // The percentage is recomputed after every member from the running
                            // sums, so the final value is area-weighted: members at 10 of 100
                            // (10%) and 150 of 300 (50%) give 160 of 400, i.e. 40%, not the 30%
                            // mean of their percentages.
                            if (groupData.Recording.Frames[i].totalArea > 0)
                            {
                                groupRecording.Frames[i].PercentConfluent = 100 * groupData.Recording.Frames[i].totalCoveredArea / groupData.Recording.Frames[i].totalArea;

                            }

                        }
                    }
                }
            }

        }

        /// <summary>
        /// Builds one series per tracking file with covered area as a percentage of total area per
        /// frame, and returns through timeIntervalLabel the time unit label for the X axis; empty
        /// input gives an empty list and an empty label.
        /// </summary>
        private List<ChartData.ChartDataSeries> ConvertPercentCoveredAreaOverTimeToSeries(List<XMLWoundHealingTrackingFile> analysisData, out string timeIntervalLabel)
        {
            timeIntervalLabel = "";
            List<ChartData.ChartDataSeries> chartSeries = new List<ChartData.ChartDataSeries>();
            if (analysisData.Count() == 0)
            {
                return chartSeries;
            }

            // Every series uses the first file's frame spacing, and the time unit is the largest
            // base interval over all files' durations (frame count times that spacing), so all
            // series share one X scale.
            var sec = analysisData[0].Recording.SecondsBetweenFrames;
            double baseInterval = 0;
            for (int i = 0; i < analysisData.Count; i++)
            {
                baseInterval = Math.Max(baseInterval, GetBaseInterval(analysisData[i].Recording.Frames.Length * sec));
            }
            timeIntervalLabel = GetBaseIntervalLabel(baseInterval);

            foreach (var dataEntry in analysisData)
            {
                ChartData.ChartDataSeries chartSeriesEntry = new ChartData.ChartDataSeries()
                {
                    Name = dataEntry.WellName,
                    DataPoints = new ChartData.ChartDataPoint[dataEntry.Recording.Frames.Length]
                };
                chartSeries.Add(chartSeriesEntry);
                for (int j = 0; j < dataEntry.Recording.Frames.Length; j++)
                {
                    // X is elapsed time in base-interval units, starting at zero for the first
                    // frame; frames with no total area plot as 0%.
                    chartSeriesEntry.DataPoints[j] = new ChartData.ChartDataPoint()
                    {
                        Y = dataEntry.Recording.Frames[j].totalArea > 0 ? 100*dataEntry.Recording.Frames[j].totalCoveredArea / dataEntry.Recording.Frames[j].totalArea : 0,
                        X = (j * sec / baseInterval)
                    };
                }
            }

            return chartSeries;
        }

        /// <summary>
        /// Same time axis as the percentage builder, but Y is the raw uncovered area in whatever
        /// units the tracking file stores.
        /// </summary>
        private List<ChartData.ChartDataSeries> ConvertUncoveredAreaOverTimeToSeries(List<XMLWoundHealingTrackingFile> analysisData, out string timeIntervalLabel)
        {
            timeIntervalLabel = "";
            List<ChartData.ChartDataSeries> chartSeries = new List<ChartData.ChartDataSeries>();
            if (analysisData.Count() == 0)
            {
                return chartSeries;
            }

            var sec = analysisData[0].Recording.SecondsBetweenFrames;
            double baseInterval = 0;
            for (int i = 0; i < analysisData.Count; i++)
            {
                baseInterval = Math.Max(baseInterval, GetBaseInterval(analysisData[i].Recording.Frames.Length * sec));
            }
            timeIntervalLabel = GetBaseIntervalLabel(baseInterval);


            foreach (var dataEntry in analysisData)
            {
                ChartData.ChartDataSeries chartSeriesEntry = new ChartData.ChartDataSeries()
                {
                    Name = dataEntry.WellName,
                    DataPoints = new ChartData.ChartDataPoint[dataEntry.Recording.Frames.Length]
                };
                chartSeries.Add(chartSeriesEntry);
                for (int j = 0; j < dataEntry.Recording.Frames.Length; j++)
                {
                    chartSeriesEntry.DataPoints[j] = new ChartData.ChartDataPoint()
                    {
                        Y = dataEntry.Recording.Frames[j].totalUnCoveredArea,
                        X = (j * sec/baseInterval)
                    };
                }
            }

            return chartSeries;
        }

        /// <summary>
        /// Produces the same points as ConvertPercentCoveredAreaOverTimeToSeries; CreateCharts uses
        /// this one for the combined chart and that one for the per-well charts.
        /// </summary>
        private List<ChartData.ChartDataSeries> ConvertCoveredAreaPercentOverTimeToSeries(List<XMLWoundHealingTrackingFile> analysisData, out string timeIntervalLabel)
        {
            timeIntervalLabel = "";
            List<ChartData.ChartDataSeries> chartSeries = new List<ChartData.ChartDataSeries>();
            if (analysisData.Count() == 0)
            {
                return chartSeries;
            }

            var sec = analysisData[0].Recording.SecondsBetweenFrames;
            double baseInterval = 0;
            for (int i = 0; i < analysisData.Count; i++)
            {
                baseInterval = Math.Max(baseInterval, GetBaseInterval(analysisData[i].Recording.Frames.Length * sec));
            }
            timeIntervalLabel = GetBaseIntervalLabel(baseInterval);


            foreach (var dataEntry in analysisData)
            {
                ChartData.ChartDataSeries chartSeriesEntry = new ChartData.ChartDataSeries()
                {
                    Name = dataEntry.WellName,
                    DataPoints = new ChartData.ChartDataPoint[dataEntry.Recording.Frames.Length]
                };
                chartSeries.Add(chartSeriesEntry);
                for (int j = 0; j < dataEntry.Recording.Frames.Length; j++)
                {
                    chartSeriesEntry.DataPoints[j] = new ChartData.ChartDataPoint()
                    {
                        Y = dataEntry.Recording.Frames[j].totalArea > 0 ? 100 * dataEntry.Recording.Frames[j].totalCoveredArea / dataEntry.Recording.Frames[j].totalArea : 0,
                        X = (j * sec / baseInterval)
                    };
                }
            }

            return chartSeries;
        }

        /// <summary>
        /// Replaces every chart collection on each call, so charts from an earlier run are dropped.
        /// </summary>
        protected override void CreateCharts()
        {
            // overview charts
            ReportStaticChartFiles = new List<string>();
            ReportDynamicCharts = new List<ChartInfo>();

            // individual charts
            WellMetricStaticChartFiles = new Dictionary<string, List<string>>();
            WellMetricDynamicCharts = new Dictionary<string, List<ChartInfo>>();

            int wellIndex = 0;
            var analysisData = new List<XMLWoundHealingTrackingFile>();
            // The foreach cast requires every WellAnalysisData entry to be a
            // WoundHealingTrackRecording; any other type throws InvalidCastException.
            foreach (WoundHealingTrackRecording recording in WellAnalysisData)
            {
                var xml = recording.Data as XMLWoundHealingTrackingFile;
                // wellIndex pairs this recording with ExperimentSet.WellSettings by position, so
                // it advances even for skipped wells; the two lists must share order and
                // WellSettings must be at least as long.
                if (xml == null) { wellIndex++; continue; }
                analysisData.Add(xml);
                // Stamping the well name onto the tracking file makes it the series name in both
                // the per-well and the combined chart.
                xml.WellName = recording.WellName;

                var currWell = ExperimentSet.WellSettings[wellIndex];
                if (!WellMetricDynamicCharts.ContainsKey(currWell.Id))
                {
                    WellMetricDynamicCharts[currWell.Id] = new List<ChartInfo>();
                }

                var recordingList = new List<XMLWoundHealingTrackingFile>();
                recordingList.Add(xml);
                string timeIntervalLabel;
                // Each well gets its own single-series chart, so the time unit here reflects only
                // that well's duration and can differ between wells.
                ChartInfo chartEntry = new ChartInfo(new ChartData(ConvertPercentCoveredAreaOverTimeToSeries(recordingList, out timeIntervalLabel), null), string.Format("Covered Area % - {0}", xml.WellName))
                {
                    Type = ChartInfo.ChartType.Line,
                    XAxisTitle = timeIntervalLabel,
                    YAxisTitle = "Open Area",
                    LegendVisible = true,
                    SeriesColors = CustomChartColors,
                    Width = 800,
                    Height = 600,
                };
                WellMetricDynamicCharts[currWell.Id].Add(chartEntry);
                wellIndex++;
            }


            //Area Percent Covered vs Time
            if (IsTimeLapse)
            {
                // Built only when IsTimeLapse is set; otherwise ReportDynamicCharts stays empty.
                // The series include every well with tracking data, in WellAnalysisData order.
                string timeIntervalLabel;
                ChartInfo chartEntry = new ChartInfo(new ChartData(ConvertCoveredAreaPercentOverTimeToSeries(analysisData, out timeIntervalLabel), null), "Covered Area %")
                {
                    Type = ChartInfo.ChartType.Line,
                    XAxisTitle = timeIntervalLabel,
                    YAxisTitle = "%",
                    LegendVisible = true,
                    SeriesColors = CustomChartColors,
                    Width = 900,
                    Height = 600,
                };
                ReportDynamicCharts.Add(chartEntry);
            }


        }

        protected override void CreateCSV()
        {
            // well csv

            WellCSVFiles = new Dictionary<string, Dictionary<string, string>>();
            // Well files use the well_ prefix; createCSVFiles deletes every CSV in ImagesFolder
            // after zipping, so the group call below starts with no loose CSVs left from this one.
            ReportCSVFile = createCSVFiles(WellAnalysisData, WellCSVFiles, "well_");

            // group csv
            if (TreatmentGroupAnalysisData != null)
            {
                // Group CSVs are written only when ExtractAllMetrics created
                // TreatmentGroupAnalysisData, and the conditions_ prefix keeps their zip names
                // apart from the well zips.
                TreatmentGroupCSVFiles = new Dictionary<string, Dictionary<string, string>>();
                List<TrackRecording> recordings = new List<TrackRecording>();
                // The cast holds because ExtractAllMetrics stores only WoundHealingTrackRecording
                // values in this dictionary.
                foreach (WoundHealingTrackRecording groupRecording in TreatmentGroupAnalysisData.Values)
                {
                    recordings.Add(groupRecording);
                }
                ReportTreatmentGroupCSVFile = createCSVFiles(recordings, TreatmentGroupCSVFiles, "conditions_");
            }

        }

        protected override string CreateContent()
        {
            return ""; // not used in report, but to satisfy abstract class
        }

        /// <summary>
        /// For each recording, draws one chart per metric from the series of every recording
        /// sharing its WellName and stores them under its WellId, then draws one overview chart per
        /// metric holding every recording's series.
        /// </summary>
        private void createRecordingCharts(MakeReportCharts charting, List<TrackRecording> recordings, List<string> overviewCharts, Dictionary<string, List<string>> individualCharts)
        {

            foreach (WoundHealingTrackRecording recording in recordings)
            {
                List<string> charts = new List<string>();
                // Filtering by name means a recording whose WellName is shared gets charts for
                // every recording with that name.
                foreach (var metrics in metricsToChartSeries(recordings, recording.WellName))
                {
                    foreach (MetricType metric in metrics.Keys)
                    {
                        List<ChartData.ChartDataSeries> chartDataSeries = new List<ChartData.ChartDataSeries> { metrics[metric] };
                        // File names join the lower-cased metric name and the well id, e.g.
                        // covered_area_percent_ followed by the id and .png.
                        charts.Add(charting.createGenericLineChartWithStdDev(false, ChartSpec[metric], "hours", "", chartDataSeries, string.Format("{0}_{1}.png", metric.ToString().ToLower(), recording.WellId)));
                    }
                }
                individualCharts[recording.WellId] = charts;
            }

            // Unfiltered call: one series map per recording that has XML tracking data, in list
            // order.
            var metricsSeries = metricsToChartSeries(recordings);
            foreach (MetricType metricType in Enum.GetValues(typeof(MetricType)))
            {
                List<ChartData.ChartDataSeries> chartDataSeries = new List<ChartData.ChartDataSeries>();
                foreach (var metrics in metricsSeries)
                {
                    chartDataSeries.Add(metrics[metricType]);
                }
                string chart = charting.createGenericLineChartWithStdDev(false, ChartSpec[metricType], "hours", "", chartDataSeries, string.Format("{0}_all_wells.png", metricType.ToString().ToLower()));
                overviewCharts.Add(chart);
            }

        }


        /// <summary>
        /// Returns one map per matching recording, from metric to a series of TotalFrames points;
        /// an empty wellName keeps every recording, and recordings without wound-healing XML data
        /// are skipped.
        /// </summary>
        private List<Dictionary<MetricType, ChartData.ChartDataSeries>> metricsToChartSeries(List<TrackRecording> recordings, string wellName = "")
        {
            List<Dictionary<MetricType, ChartData.ChartDataSeries>> chartData = new List<Dictionary<MetricType, ChartData.ChartDataSeries>>();
            foreach (TrackRecording recording in recordings)
            {
                if (wellName != "" && recording.WellName != wellName) continue;
                var woundRecording = recording as WoundHealingTrackRecording;
                if (woundRecording == null) continue;
                var data = woundRecording.Data as XMLWoundHealingTrackingFile;
                if (data == null) continue;
                Dictionary<MetricType, ChartData.ChartDataSeries> seriesMap = new Dictionary<MetricType, ChartData.ChartDataSeries>{
                    {MetricType.COVERED_AREA, new ChartData.ChartDataSeries() {Name = recording.WellName, DataPoints= new ChartData.ChartDataPoint[woundRecording.TotalFrames]} },
                    {MetricType.COVERED_AREA_PERCENT, new ChartData.ChartDataSeries() {Name = recording.WellName, DataPoints= new ChartData.ChartDataPoint[woundRecording.TotalFrames]} },
                    {MetricType.UNCOVERED_AREA, new ChartData.ChartDataSeries() {Name = recording.WellName, DataPoints= new ChartData.ChartDataPoint[woundRecording.TotalFrames]} },
                    {MetricType.UNCOVERED_AREA_PERCENT, new ChartData.ChartDataSeries() {Name = recording.WellName, DataPoints= new ChartData.ChartDataPoint[woundRecording.TotalFrames]} },
                    {MetricType.CELL_COUNT, new ChartData.ChartDataSeries() {Name = recording.WellName, DataPoints= new ChartData.ChartDataPoint[woundRecording.TotalFrames]} }
                };

                for (int i = 0; i < woundRecording.TotalFrames; i++)
                {
                    foreach (MetricType metricType in seriesMap.Keys)
                    {
                        ChartData.ChartDataSeries series = seriesMap[metricType];
                        // X is in hours and starts one frame interval in, not at zero: with 1800
                        // seconds between frames, frame 0 plots at 0.5 and frame 1 at 1.0.
                        ChartData.ChartDataPoint dataPoint = new ChartData.ChartDataPoint() { X = (i + 1) * woundRecording.SecondsBetweenFrames / 3600 };
                        switch (metricType)
                        {
                            case MetricType.COVERED_AREA:
                                dataPoint.Y = data.Recording.Frames[i].totalCoveredArea;
                                break;
                            case MetricType.COVERED_AREA_PERCENT:
                                // Percentages are relative to the frame's total area, so covered
                                // and uncovered percent sum to 100 only when the tracking file's
                                // areas do.
                                dataPoint.Y = 100 * data.Recording.Frames[i].totalCoveredArea / data.Recording.Frames[i].totalArea;
                                break;
                            case MetricType.UNCOVERED_AREA:
                                dataPoint.Y = data.Recording.Frames[i].totalUnCoveredArea;
                                break;
                            case MetricType.UNCOVERED_AREA_PERCENT:
                                dataPoint.Y = 100 * data.Recording.Frames[i].totalUnCoveredArea / data.Recording.Frames[i].totalArea;
                                break;
                            case MetricType.CELL_COUNT:
                                dataPoint.Y = woundRecording.Frames[i].CellCount;
                                break;
                        }
                        series.DataPoints[i] = dataPoint;
                    }
                }
                chartData.Add(seriesMap);

            }
            return chartData;
        }

        /// <summary>
        /// For each recording with frames, writes a zip of its over-time and summary CSVs and
        /// records it in individualFiles under its WellId; then writes five all-recordings CSVs,
        /// one per metric, zipped together, and returns that combined zip's file name, not its
        /// path.
        /// </summary>
        private string createCSVFiles(List<TrackRecording> recordings, Dictionary<string, Dictionary<string, string>> individualFiles, string filePreffix)
        {
            foreach (WoundHealingTrackRecording recording in recordings)
            {
                // Zero-frame recordings get an error message and no zip of their own, but still
                // appear as empty columns in the combined CSVs below.
                if (recording.TotalFrames <= 0)
                {
                    recording.Errors = "recording had zero frames";
                    continue;
                }
                Dictionary<string, string> files = new Dictionary<string, string>();

                // Every file goes straight into ImagesFolder joined with a backslash; names are
                // prefix, kind and WellId, e.g. well_csv_data_ then the id and .zip.
                var zipFileName = string.Format("{0}csv_data_{1}{2}", filePreffix, recording.WellId, ".zip");
                var zipFilePath = ImagesFolder + "\\" + zipFileName;
                List<string> csvFiles = new List<string>();

                string filePath = ImagesFolder + "\\" + string.Format("{0}metrics_over_time_{1}{2}", filePreffix, recording.WellId, ".csv");
                createRecordingOverTimeCSV(recording, filePath);
                csvFiles.Add(filePath);

                filePath = ImagesFolder + "\\" + string.Format("{0}summary_{1}{2}", filePreffix, recording.WellId, ".csv");
                createRecordingSummaryCSV(recording, filePath);
                csvFiles.Add(filePath);

                CreateZipArchive(zipFilePath, csvFiles);

                // Only the zip's file name, not its folder, is stored.
                files["csv"] = zipFileName;
                individualFiles[recording.WellId]=files;

            }

            // The combined files are named by prefix alone, so wells and groups each get one set.
            var allZipFileName = string.Format("{0}csv_data.zip", filePreffix);
            var allZipFilePath = ImagesFolder + "\\" + allZipFileName;
            List<string> allCsvFiles = new List<string>();
            string path;
            path = ImagesFolder + "\\" + string.Format("{0}covered_area_all.csv", filePreffix);
            createAllRecordingsOverTimeCSV(MetricType.COVERED_AREA, recordings, path);
            allCsvFiles.Add(path);

            path = ImagesFolder + "\\" + string.Format("{0}covered_area_percent_all.csv", filePreffix);
            createAllRecordingsOverTimeCSV(MetricType.COVERED_AREA_PERCENT, recordings, path);
            allCsvFiles.Add(path);

            path = ImagesFolder + "\\" + string.Format("{0}uncovered_area_all.csv", filePreffix);
            createAllRecordingsOverTimeCSV(MetricType.UNCOVERED_AREA, recordings, path);
            allCsvFiles.Add(path);

            path = ImagesFolder + "\\" + string.Format("{0}uncovered_area_percent_all.csv", filePreffix);
            createAllRecordingsOverTimeCSV(MetricType.UNCOVERED_AREA_PERCENT, recordings, path);
            allCsvFiles.Add(path);

            path = ImagesFolder + "\\" + string.Format("{0}cell_count_all.csv", filePreffix);
            createAllRecordingsOverTimeCSV(MetricType.CELL_COUNT, recordings, path);
            allCsvFiles.Add(path);

            CreateZipArchive(allZipFilePath, allCsvFiles);
            // cleanup files
            foreach (var file in Directory.GetFiles(ImagesFolder, "*.csv"))
            {
                // Removes every .csv in ImagesFolder, including any not written here, so it has to
                // follow both CreateZipArchive calls.
                File.Delete(file);
            }

            return allZipFileName;
        }


        /// <summary>
        /// Writes one row per report frame: time, covered area and percent, uncovered area and
        /// percent, and cell count; areas come from the XML tracking frames while cell count comes
        /// from the report frames.
        /// </summary>
        private void createRecordingOverTimeCSV(WoundHealingTrackRecording recording, string filePath)
        {

            var data = recording.Data as XMLWoundHealingTrackingFile;
            // Time uses ExperimentSet.SecondsPerFrame, not the recording's own spacing; the unit
            // comes from GetBaseIntervalCSV on the recording's total duration, and each row's time
            // is i times SecondsPerFrame over that unit, so the first row is 0.
            double baseInterval = GetBaseIntervalCSV(recording.Frames.Count() * ExperimentSet.SecondsPerFrame);
            var baseIntervalStr = GetBaseIntervalLabelCSV(baseInterval);

            StringBuilder sb = new StringBuilder();
            sb.Append(EncloseStringForCSV(string.Format("Time Point ({0})", baseIntervalStr), true));
            sb.Append(EncloseStringForCSV(ChartSpec[MetricType.COVERED_AREA], false));
            sb.Append(EncloseStringForCSV(ChartSpec[MetricType.COVERED_AREA_PERCENT], false));
            sb.Append(EncloseStringForCSV(ChartSpec[MetricType.UNCOVERED_AREA], false));
            sb.Append(EncloseStringForCSV(ChartSpec[MetricType.UNCOVERED_AREA_PERCENT], false));
            sb.Append(EncloseStringForCSV(ChartSpec[MetricType.CELL_COUNT], false));
            sb.Append("\r\n");

            for (int i = 0; i < recording.Frames.Count(); i++)
            {
                // The first cell of each row is passed true and the rest false, matching the
                // header row above.
                sb.Append(string.Format("{0}{1}{2}{3}{4}{5}\r\n",
                    EncloseStringForCSV(Convert.ToString(i * ExperimentSet.SecondsPerFrame / baseInterval), true),
                    EncloseStringForCSV(Convert.ToString(data.Recording.Frames[i].totalCoveredArea), false),
                    EncloseStringForCSV(Convert.ToString(100 * data.Recording.Frames[i].totalCoveredArea / data.Recording.Frames[i].totalArea), false),
                    EncloseStringForCSV(Convert.ToString(data.Recording.Frames[i].totalUnCoveredArea), false),
                    EncloseStringForCSV(Convert.ToString(100 * data.Recording.Frames[i].totalUnCoveredArea / data.Recording.Frames[i].totalArea), false),
                    EncloseStringForCSV(Convert.ToString(recording.Frames[i].CellCount), false)));
            }
            
            // The old file is deleted because the writer opens in append mode; without this, a
            // rerun would add rows after the previous contents.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            using (StreamWriter outputFile = new StreamWriter(filePath, true, System.Text.Encoding.UTF8))
            {
                outputFile.Write(sb.ToString());
            }

        }

        /// <summary>
        /// Writes label and value rows comparing the first and last report frames, plus total area
        /// in view taken from the first frame only, then a blank line.
        /// </summary>
        private void createRecordingSummaryCSV(WoundHealingTrackRecording recording, string filePath)
        {

            var data = recording.Data as XMLWoundHealingTrackingFile;
            // Holds the frame count, so the last frame is FINAL_FRAME_INDEX-1; with one frame,
            // start and end rows show the same values.
            int FINAL_FRAME_INDEX = recording.Frames.Count();
            StringBuilder sb = new StringBuilder();
            sb.Append(EncloseStringForCSV(string.Format("Total Area Covered By Cells Start (um^2)"), true));
            sb.Append(string.Format("{0}\r\n", EncloseStringForCSV(Convert.ToString(data.Recording.Frames[0].totalCoveredArea), false)));
            sb.Append(EncloseStringForCSV(string.Format("Total Area Covered By Cells End (um^2)"), true));
            sb.Append(string.Format("{0}\r\n", EncloseStringForCSV(Convert.ToString(data.Recording.Frames[FINAL_FRAME_INDEX-1].totalCoveredArea), false)));

            sb.Append(EncloseStringForCSV(string.Format("Total Uncovered Area Start (um^2)"), true));
            sb.Append(string.Format("{0}\r\n", EncloseStringForCSV(Convert.ToString(data.Recording.Frames[0].totalUnCoveredArea), false)));
            sb.Append(EncloseStringForCSV(string.Format("Total Uncovered Area End (um^2)"), true));
            sb.Append(string.Format("{0}\r\n", EncloseStringForCSV(Convert.ToString(data.Recording.Frames[FINAL_FRAME_INDEX-1].totalUnCoveredArea), false)));

            sb.Append(EncloseStringForCSV(string.Format("Total Area In View (um^2)"), true));
            sb.Append(string.Format("{0}\r\n", EncloseStringForCSV(Convert.ToString(data.Recording.Frames[0].totalArea), false)));

            sb.Append(EncloseStringForCSV(string.Format("Total Cell Count Start"), true));
            sb.Append(string.Format("{0}\r\n", EncloseStringForCSV(Convert.ToString(recording.Frames[0].CellCount), false)));
            sb.Append(EncloseStringForCSV(string.Format("Total Cell Count End"), true));
            sb.Append(string.Format("{0}\r\n", EncloseStringForCSV(Convert.ToString(recording.Frames[FINAL_FRAME_INDEX-1].CellCount), false)));

            sb.Append("\r\n");

            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            using (StreamWriter outputFile = new StreamWriter(filePath, true, System.Text.Encoding.UTF8))
            {
                outputFile.Write(sb.ToString());
            }

        }

        /// <summary>
        /// Writes one metric as a table: a time column, then one column per recording, with as many
        /// rows as the longest recording has frames.
        /// </summary>
        private void createAllRecordingsOverTimeCSV(MetricType metricType, List<TrackRecording> recordings, string filePath)
        {
            StringBuilder sb = new StringBuilder();

            double maxTimeInterval = 0;
            int maxFrames = 0;
            foreach (WoundHealingTrackRecording recording in recordings)
            {
                // Null Frames count as zero frames; the time unit comes from the longest duration
                // so one axis fits every column.
                maxTimeInterval = Math.Max(maxTimeInterval, GetBaseIntervalCSV((recording.Frames?.Count() ?? 0) * ExperimentSet.SecondsPerFrame));
                maxFrames = Math.Max(maxFrames, (recording.Frames?.Count() ?? 0));
            }
            string timeIntervalLabel = GetBaseIntervalLabelCSV(maxTimeInterval);

            sb.Append(EncloseStringForCSV(string.Format("Time Point ({0})", timeIntervalLabel), true));
            foreach (TrackRecording recording in recordings)
            {
                // A well's column is headed by its well's name, a treatment group's by the group.
                var well = ExperimentSet.WellSettings.FirstOrDefault(w => w.Id == recording.WellId);
                sb.Append(EncloseStringForCSV(string.Format("{0} {1}", ChartSpec[metricType], well?.Name ?? recording.WellName), false));
            }

            sb.Append("\r\n");

            // If every recording has zero frames, maxFrames stays 0 and no data rows are written,
            // so the zero maxTimeInterval is never divided by.
            for (int i = 0; i < maxFrames; i++)
            {
                // Time is rounded to two decimals; e.g. with 600 seconds per frame and a unit of
                // 3600, row 3 shows 0.50.
                double time = i * ExperimentSet.SecondsPerFrame / maxTimeInterval;
                sb.Append(EncloseStringForCSV(string.Format("{0:0.00}", time), true));
                foreach (WoundHealingTrackRecording recording in recordings)
                {
                    var data = recording.Data as XMLWoundHealingTrackingFile;
                    if (i < (recording.Frames?.Count() ?? 0))
                    {
                        double value = 0;
                        switch (metricType)
                        {
                            case MetricType.COVERED_AREA:
                                value = data.Recording.Frames[i].totalCoveredArea;
                                break;
                            case MetricType.COVERED_AREA_PERCENT:
                                value = 100 * data.Recording.Frames[i].totalCoveredArea / data.Recording.Frames[i].totalArea;
                                break;
                            case MetricType.UNCOVERED_AREA:
                                value = data.Recording.Frames[i].totalUnCoveredArea;
                                break;
                            case MetricType.UNCOVERED_AREA_PERCENT:
                                value = 100 * data.Recording.Frames[i].totalUnCoveredArea / data.Recording.Frames[i].totalArea;
                                break;
                            case MetricType.CELL_COUNT:
                                value = recording.Frames[i].CellCount;
                                break;
                        }
                        // Values use default formatting, unrounded, unlike the time column.
                        sb.Append(EncloseStringForCSV(string.Format("{0}", value), false));
                    }
                    else
                    {
                        // A recording shorter than maxFrames gets a bare separator, keeping later
                        // columns aligned; with 3 and 5 frames, rows 3 and 4 leave the first
                        // recording's cell empty.
                        sb.Append(CsvSeperator);
                    }
                }
                sb.Append("\r\n");
            }

            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }

            using (StreamWriter outputFile = new StreamWriter(filePath, true, System.Text.Encoding.UTF8))
            {
                outputFile.Write(sb.ToString());
            }

        }

    }
}
