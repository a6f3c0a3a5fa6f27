/*
 * Turns per-well cell-tracking recordings into a migration report. Wells in WellAnalysisData can
 * be pooled into one combined recording per treatment group, a metrics tool computes speeds,
 * indexes and displacements for both, and the results are written out as chart definitions, static
 * chart images and delimited text files. ExtractAllMetrics picks the group designators, runs the
 * tool on the wells, calls combineTreatmentGroups to rebuild TreatmentGroupAnalysisData, and then
 * runs the tool again on the pooled groups. CreateCharts and CreateCSV send the wells, and the
 * groups whenever TreatmentGroupAnalysisData is set, through the same chart builders and file
 * writers, telling them apart only by titles and file-name prefixes. Two keywords in the
 * experiment description switch on reversal counting and mean square displacement charts, and
 * every output reads values already stored on each recording.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace vellefen
{
    /// <summary>
    /// Report subclass that fills GenericReport's pipeline hooks with chemotaxis-specific metric,
    /// chart and file steps. It works only on ChemotaxisTrackRecording instances, and most of its
    /// loops skip any other TrackRecording found in a list.
    /// </summary>
    public class GenericChemotaxisReport : GenericReport
    {
        /// <summary>
        /// Has a protected setter and starts as an empty map, so callers that read it get an empty
        /// dictionary rather than null.
        /// </summary>
        public Dictionary<string, List<string>> WellTrajectoryMovies { get; protected set; } = new Dictionary<string, List<string>>();

        /// <summary>
        /// Read only in ExtractAllMetrics, where true sets a boolean switch on the metrics tool
        /// before any tool method is called. Nothing in this class assigns it, so it stays false
        /// unless a subclass sets it.
        /// </summary>
        protected bool isPrirovoLab;
        /// <summary>
        /// Passed to the metrics tool and copied into the IntervalCount of every combined group, so
        /// all pooled groups report the same number of intervals however long their source wells
        /// ran. It is zero unless set before ExtractAllMetrics runs.
        /// </summary>
        protected int MinimumIntervalCountInAllRecordings;
        /// <summary>
        /// getIntervalCount multiplies this by the frame spacing, so it needs a real frame count
        /// before that method is called. Left at int.MaxValue, the product would give a huge
        /// interval count.
        /// </summary>
        protected int MinimumFramesInAllRecordings = int.MaxValue;
        /// <summary>
        /// Created anew on every ExtractAllMetrics call from the current wells and settings, and
        /// every later metric step in that call goes through this one instance.
        /// </summary>
        protected ExtractMetricsMovingCells ExtractMetricsTool;

        /// <summary>
        /// Set from the experiment description. It gates both the reversal calculation in
        /// ExtractAllMetrics and the extra reversal row in the summary CSV, so that row appears
        /// only when the numbers were computed.
        /// </summary>
        public bool CalcTrajectoryRecersals;
        /// <summary>
        /// Set from the experiment description and checked by createMeanSquareDisplacementCharts.
        /// The square displacement CSV files are written whatever its value.
        /// </summary>
        public bool CreateMeanSquareDisplacementChart;

        /// <summary>
        /// Base file names. CreateCSV puts the images folder and "Wells_" or "Conditions_" in front
        /// of each, so each name yields two files when treatment groups exist.
        /// </summary>
        protected readonly string CsvSummaryTableFileName = @"summary.csv";
        protected readonly string CsvFMIFileName = @"forward_migration_index.csv";
        protected readonly string CsvCoM = @"center_of_mass_displacement.csv";
        protected readonly string CsvAveCellSpeed = @"mean_cell_velocity.csv";
        protected readonly string CsvDirectness = @"cell_paths_average_directness.csv";
        protected readonly string CsvAccumDistance = @"accumulated_distance.csv";
        protected readonly string CsvEuclidAccumDistance = @"accumulated_euclidian_distance.csv";
        protected readonly string CsvSpeedOverTime = @"mean_cell_speed.csv";
        /// <summary>
        /// Holds a {0} placeholder that createSquareDisplacementCSV fills with mean, std and sem,
        /// giving three files such as Wells_square_displacement_mean.csv.
        /// </summary>
        protected readonly string CsvSquareDisplacementFormat = @"square_displacement_{0}.csv";

        /// <summary>
        /// Sets only the report title. Every setting comes from the ExperimentSettings passed to
        /// the base class.
        /// </summary>
        public GenericChemotaxisReport(ExperimentSettings spec) : base(spec)
        {
            Name = "Chemotaxis Report";
        }

        /// <summary>
        /// Runs the base parameter handling first, then derives the two option flags from the
        /// experiment description.
        /// </summary>
        protected override void ProcessExperimentParameters()
        {
            base.ProcessExperimentParameters();
            // Upper-casing makes the keyword match case-insensitive, and Contains lets the keyword
            // sit anywhere in the description. A description that holds both keywords enables both
            // options.
            CalcTrajectoryRecersals = ExperimentSet.Description.ToUpper().Contains("REPORT-CALC-TRAJECTORY-REVERSALS");
            CreateMeanSquareDisplacementChart = ExperimentSet.Description.ToUpper().Contains("REPORT-CREATE-MEAN-SQUARE-DISPLACEMENT-CHART");
        }

        /// <summary>
        /// Turns an interval number into the first frame of that interval: it converts the interval
        /// to elapsed seconds, divides by the recording's frame spacing and truncates toward zero.
        /// With 60-second intervals and 10 seconds per frame, interval 3 starts at 180 s, which is
        /// frame 18.
        /// </summary>
        protected int getStartFrame(ChemotaxisTrackRecording rec, int interval)
        {
            return (int)((interval * ExperimentSet.EvaluationIntervalSeconds) / rec.SecondsBetweenFrames);
        }
        /// <summary>
        /// Exclusive end, computed as the start frame of the next interval, so consecutive
        /// intervals cover the frames without overlap. With the same numbers, interval 3 covers
        /// frames 18 through 23 and this returns 24.
        /// </summary>
        protected int getEndFrame(ChemotaxisTrackRecording rec, int interval)
        {
            return getStartFrame(rec, interval + 1);
        }

        /// <summary>
        /// Uses the same formula as getStartFrame, so both return the same frame for the same
        /// recording and interval.
        /// </summary>
        protected int getFrameIndexFromInterval(ChemotaxisTrackRecording rec, int interval) {
            return (int)(interval * ExperimentSet.EvaluationIntervalSeconds / rec.SecondsBetweenFrames);
        }

        /// <summary>
        /// Inverse of getStartFrame: the frame's elapsed seconds divided by the interval length.
        /// The double cast forces a fractional quotient before truncation. Frame 25 at 10 seconds
        /// per frame is 250 s, and 250 / 60 = 4.17 gives interval 4.
        /// </summary>
        protected int getInterval(ChemotaxisTrackRecording rec, int frameIndexGlobalTime)
        {
            return (int)(frameIndexGlobalTime * rec.SecondsBetweenFrames / (double)ExperimentSet.EvaluationIntervalSeconds);
        }

        /// <summary>
        /// Ignores the recording and returns the start time of the interval, so every recording
        /// shares the same interval clock. Interval 3 with 60-second intervals gives 180.
        /// </summary>
        protected double getTimeInSecondsFromInterval(ChemotaxisTrackRecording rec, int interval) {
            return interval * ExperimentSet.EvaluationIntervalSeconds;
        }
        
        /// <summary>
        /// Counts the intervals that cover the shortest recording, using
        /// MinimumFramesInAllRecordings rather than the length of any single recording. The
        /// parameter named EvaluationIntervalSeconds hides the setting of the same name, so the
        /// caller chooses the divisor.
        /// </summary>
        protected int getIntervalCount(double secondsBetweenFrames, double EvaluationIntervalSeconds)
        {
            // For this assay type one is always added. With 95 frames at 10 seconds and 60-second
            // intervals, 950 / 60 truncates to 15 and the result is 16. With only 5 frames, 50 /
            // 60 truncates to 0 and the result is 1.
            if (ExperimentSet.AssayType == AssayType.Prirovo3DCollagenMatrixCellMigration)
            {
                return 1 + (int)((MinimumFramesInAllRecordings * secondsBetweenFrames) / EvaluationIntervalSeconds);
            }

            // Same truncated quotient as above. On this path a result of 0 or 1 is returned
            // unchanged.
            int intervalCount = (int)((MinimumFramesInAllRecordings * secondsBetweenFrames) / EvaluationIntervalSeconds);

            // Accommodate for partial intervals:
            if (intervalCount > 1)
            {
                // The increment does not look at the remainder: 95 frames (15.8 intervals) and 90
                // frames (exactly 15) both return 16.
                intervalCount++;
            }

            return intervalCount;
        }

        /// <summary>
        /// Returns the count already stored on the recording. For combined groups that count is
        /// MinimumIntervalCountInAllRecordings, forced in combineTreatmentGroups.
        /// </summary>
        protected int getIntervalCount(ChemotaxisTrackRecording rec)
        {
            return rec.IntervalCount;
        }

        /// <summary>
        /// Empty override that does not call the base version, so no track files are opened at this
        /// step for this report.
        /// </summary>
        protected override void OpenAllTrackFiles() {
        }

        /// <summary>
        /// Pools wells into one recording per treatment group and stores the groups in a new
        /// TreatmentGroupAnalysisData, dropping any earlier groups. The first pass collects the
        /// matching wells and the total cell count for each designator. The second pass clones the
        /// first matching well as a template, sizes its cell array to the pooled count and copies
        /// every well's cells into it. A designator that matches no well gets no entry, so the
        /// dictionary can hold fewer groups than there are designators.
        /// </summary>
        public virtual void combineTreatmentGroups()
        {
            TreatmentGroupAnalysisData = new Dictionary<string, TrackRecording>();

            // Maps each designator to its matching wells in WellAnalysisData order. That order
            // decides which well becomes the template and the order of the pooled cells.
            Dictionary<string, List<ChemotaxisTrackRecording>> workingDict = new Dictionary<string, List<ChemotaxisTrackRecording>>(); 
            // Running total of cells per designator, used to size the combined cell array before
            // any copying. A well with a null Cells array adds zero.
            Dictionary<string, int> nCells = new Dictionary<string, int>(); 
            foreach (string treatmentGroup in TreatmentGroupDesignators)
            {
                // The outer loop runs over designators, so a well that matches two designators is
                // added to both groups, and a designator listed twice adds each of its wells
                // twice.
                for (int i = 0; i < WellAnalysisData.Count; ++i)
                {
                    if (WellAnalysisData[i] is ChemotaxisTrackRecording rec)
                    {
                        // A null well name becomes empty and can then match only through the
                        // Treatment test, or through an empty designator, since every string
                        // contains the empty string.
                        string wellName = (rec.WellName ?? string.Empty).ToUpper();
                        // A well joins a group when its Treatment equals the designator exactly or
                        // its upper-cased name contains the designator. The designator itself is
                        // not upper-cased, so the name test matches only designators already
                        // written in capitals: "HEAT" matches a well named "a1-heat", but "heat"
                        // does not.
                        if (rec.Treatment == treatmentGroup || wellName.Contains(treatmentGroup))
                        {
                            if (!workingDict.ContainsKey(treatmentGroup))
                            {
                                workingDict[treatmentGroup] = new List<ChemotaxisTrackRecording>();
                                nCells[treatmentGroup] = 0;
                            }
                            workingDict[treatmentGroup].Add(rec);

                            // Calculate total cell count
                            nCells[treatmentGroup] += rec.Cells?.Length ?? 0;
                        }
                    }
                }
            }
            // Second pass: one combined recording for each designator that matched at least one
            // well, so kvp.Value always has a first element.
            foreach (KeyValuePair<string, List< ChemotaxisTrackRecording >> kvp in workingDict)
            {
                // TreatmentGroupAnalysisData was recreated at the start of the method and the keys
                // of workingDict are unique, so this branch runs exactly once per group.
                if (!TreatmentGroupAnalysisData.ContainsKey(kvp.Key)) // start first treatment group
                {
                    // The first matching well, copied through the recording's copy constructor,
                    // serves as the template, and only the four listed members are overridden.
                    // WellId is the first 8 characters of a new GUID string, so it changes on
                    // every run.
                    var tgdata = new ChemotaxisTrackRecording(kvp.Value[0])
                    {
                        WellName = kvp.Key,
                        WellId = Guid.NewGuid().ToString().Substring(0, 8),
                        Cells = new ChemotaxisTrackRecording.TrackCell[nCells[kvp.Key]],
                        
                        // Force it to the minimum in all recordings
                        IntervalCount = MinimumIntervalCountInAllRecordings
                    };

                    TreatmentGroupAnalysisData[kvp.Key] = tgdata;
                    
                    // To keep track of the wells that were combined
                    if (TreatmentGroupAnalysisData[kvp.Key].CombinedWells == null)
                    {
                        TreatmentGroupAnalysisData[kvp.Key].CombinedWells = new List<string>();
                    }
                    // Records every source well by name, including the template well. Unnamed
                    // wells are stored as empty strings.
                    foreach (ChemotaxisTrackRecording rec in kvp.Value)
                    {
                        TreatmentGroupAnalysisData[kvp.Key].CombinedWells.Add(rec.WellName ?? string.Empty);
                    }
                }
                // always do the following:
                if (TreatmentGroupAnalysisData[kvp.Key] is ChemotaxisTrackRecording rec2)
                {
                    // add to the current combined treatment group
                    int cellIndex = 0;
                    // Cells are appended well by well in workingDict order, with Id renumbered
                    // from 0. For wells holding 3 and 2 cells, the pooled array has 5 slots and
                    // the second well's first cell becomes Id 3.
                    foreach (ChemotaxisTrackRecording rec in kvp.Value)
                    {
                        // Track totals are summed across the group's wells onto the combined
                        // recording.
                        rec2.TotalTracks += rec.TotalTracks;
                        rec2.TotalValidCellTracks += rec.TotalValidCellTracks;
                        for (int i=0, n = rec.Cells?.Length ?? 0; i<n; ++i) {
                            var cellRec = rec.Cells[i];
                            // The bound check keeps every write inside the array sized from
                            // nCells. That size is the sum of the same Cells lengths, so every
                            // cell fits.
                            if (rec2.Cells != null && cellIndex < rec2.Cells.Length)
                            {
                                // A new TrackCell is built from each source cell and only its Id
                                // is changed in the initializer, so the well's own cell object
                                // keeps its original Id.
                                ChemotaxisTrackRecording.TrackCell newCell = new ChemotaxisTrackRecording.TrackCell(cellRec)
                                {
                                    // reset the Id to be consecutive across multiple wells:
                                    Id = cellIndex
                                };
                                rec2.Cells[cellIndex++] = newCell;
                            }
                        }
                    }
                }
            }
        }
        /// <summary>
        /// Runs the metric pipeline in a fixed order. It decides the group designators, builds the
        /// tool on the wells, runs its track filtering and pools the groups. Then it computes
        /// interval speeds, the per-recording metrics and optional reversals for the wells, and
        /// finally repeats the speed and per-recording metrics for each pooled group.
        /// </summary>
        protected override void ExtractAllMetrics() {
            // Allow the app to derive the group names from the expt desc if not supplied by the GUI as an Acq Param:
            if (TreatmentGroupDesignators.Count() == 0)
            {
                // Use the Experiment nameing convention to extract the conditions the user wants analyzed:
                TreatmentGroupDesignators = ExpDescriptionParser.TreatmentGroups(ExperimentSet.Description);
            }
            
            // The tool receives the well list, the unit and threshold settings, and the minimum
            // interval count. The group recordings reach it through SetTreatmentGroupAnalysisData
            // and through the explicit calls further down.
            ExtractMetricsTool = new ExtractMetricsMovingCells(WellAnalysisData, ExperimentSet.MinTrackDurationSeconds, ExperimentSet.EvaluationIntervalSeconds, ExperimentSet.MicronsPerPixel, ExperimentSet.MovementThreshold, MinimumIntervalCountInAllRecordings, TreatmentGroupDesignators);
            // The switch is set before any tool method runs.
            if (isPrirovoLab)
            {
                ExtractMetricsTool.IsGunzerChemotaxis = true; 
            }
            // Passes the dictionary as it stands before pooling. The pooled groups are later
            // passed to the tool directly, as a list and then one recording at a time.
            ExtractMetricsTool.SetTreatmentGroupAnalysisData(TreatmentGroupAnalysisData);
            // Runs on the wells before pooling, so combineTreatmentGroups copies cells from the
            // well recordings in the state this call leaves them.
            ExtractMetricsTool.getValidCellTracks();

            // Pooling happens only when designators exist. Otherwise TreatmentGroupAnalysisData
            // keeps whatever it held before, and the group sections of CreateCharts and CreateCSV
            // run only if it is non-null.
            if (TreatmentGroupDesignators.Count() > 0)
            {
                combineTreatmentGroups();
            }

            // This gives us the speed in each interval:
            ExtractMetricsTool.calculateAveSpeedInInterval();
            // Per-recording metrics for the wells. The overload that takes a recording handles
            // each pooled group below.
            ExtractMetricsTool.calcIbidiMetrics();


            // Computed only when the description asks for it. The summary CSV adds its reversal
            // row under the same flag.
            if (CalcTrajectoryRecersals)
            {
                ExtractMetricsTool.calcTrajectoryRecersals();
            }

            // Uses the same designator test as above, so group metrics run only after
            // combineTreatmentGroups has just rebuilt TreatmentGroupAnalysisData.
            if (TreatmentGroupDesignators.Count() > 0)
            {
                // If there are treatment groups, then calculate the average speed in interval for 
                // each of them:
                ExtractMetricsTool.calculateAveSpeedInInterval(TreatmentGroupAnalysisData.Values.ToList());
                // Each group is handled by key, one recording at a time, after the interval speeds
                // for all groups have been computed in one batch.
                foreach (string treatmentGroupKey in TreatmentGroupAnalysisData.Keys)
                {
                    TrackRecording data = TreatmentGroupAnalysisData[treatmentGroupKey];
                    ExtractMetricsTool.calcIbidiMetrics(data);
                }
            }
        }

        /// <summary>
        /// Rebuilds all eight chart collections on each call, so repeated runs do not pile up old
        /// charts. Wells are charted first under the title "Wells" with no file prefix. Groups
        /// follow under "Conditions", with the "treatment_groups_" prefix passed on to the chart
        /// builder.
        /// </summary>
        protected override void CreateCharts()
        {
            ReportStaticChartFiles = new List<string>();
            ReportDynamicCharts = new List<ChartInfo>();
            WellMetricStaticChartFiles = new Dictionary<string, List<string>>();
            WellMetricDynamicCharts = new Dictionary<string, List<ChartInfo>>();
            CreateChemotaxisGeneralReportCharts(WellAnalysisData, "Wells", ReportDynamicCharts, ReportStaticChartFiles, WellMetricDynamicCharts, WellMetricStaticChartFiles, "");

            // Null when no pooling has happened. In that case no group charts are built, and the
            // four group collections keep whatever they held before.
            if (TreatmentGroupAnalysisData != null)
            {
                ReportTreatmentGroupStaticChartFiles = new List<string>();
                ReportTreatmentGroupDynamicCharts = new List<ChartInfo>();
                TreatmentGroupMetricStaticChartFiles = new Dictionary<string, List<string>>();
                TreatmentGroupMetricDynamicCharts = new Dictionary<string, List<ChartInfo>>();

                // Convert Treatment Groups to TrackRecordings for charts:
                var recordings = new List<TrackRecording>();
                // foreach casts each value to ChemotaxisTrackRecording, so a group of any other
                // TrackRecording type throws InvalidCastException here instead of being skipped.
                foreach (ChemotaxisTrackRecording grp in TreatmentGroupAnalysisData.Values) 
                {
                    // An upcast only: rec and grp are the same object, so the list holds the
                    // stored group recordings themselves.
                    TrackRecording rec = grp;
                    rec.Data = grp.Data;
                    recordings.Add(rec);
                }
                CreateChemotaxisGeneralReportCharts(recordings, "Conditions", ReportTreatmentGroupDynamicCharts, ReportTreatmentGroupStaticChartFiles, TreatmentGroupMetricDynamicCharts, TreatmentGroupMetricStaticChartFiles, "treatment_groups_");
            }
        }

        /// <summary>
        /// Virtual hook that lets subclasses change the square displacement charts. By default it
        /// charts only when the description keyword has set CreateMeanSquareDisplacementChart.
        /// </summary>
        protected virtual void createMeanSquareDisplacementCharts(MakeReportCharts charting, List<TrackRecording> recordings)
        {
            if (CreateMeanSquareDisplacementChart)
            {
                charting.CreateMeanSquareDisplacementCharts(recordings);
            }
        }
        /// <summary>
        /// Builds every chart for one list of recordings and adds them to the caller's collections.
        /// Dynamic summary charts go to summaryCharts, static image paths go to summaryChartFiles,
        /// and per-recording charts and images are keyed by WellId. The same method serves wells
        /// and groups: seriesTitle labels the axes and becomes each ChartInfo's FileNamePrefix,
        /// while prefix goes to the MakeReportCharts instance.
        /// </summary>
        protected virtual void CreateChemotaxisGeneralReportCharts(
            List<TrackRecording> wellAnalysisData, 
            string seriesTitle, 
            List<ChartInfo> summaryCharts, 
            List<string> summaryChartFiles, 
            Dictionary<string, List<ChartInfo>> wellCharts, 
            Dictionary<string, List<string>> wellChartFiles,
            string prefix)
        {
            List<string> wellNames = new List<string>();
            // Sum of the lengths of all well names, passed on as the legend height estimate. Names
            // "A1" and "B12" give 5.
            int nameLen = 0;
            int maxFrames = 0;
            foreach (var well in wellAnalysisData)
            {
                if (well is ChemotaxisTrackRecording rec)
                {
                    if (rec.TotalFrames > maxFrames) {
                        maxFrames = rec.TotalFrames;
                    }
                    string wname = rec.WellName ?? string.Empty;
                    wellNames.Add(wname);
                    nameLen += wname.Length;
                }
            }
            // One chart builder per call. Its file prefix, legend height and colours apply to
            // every static chart it creates below.
            var charting = new MakeReportCharts(ExperimentSet, ImagesFolder, 0);
            charting.SetFileNamePrefix(prefix);
            // Estimate custom legend height:
            charting.SetCustomLegendHeight((nameLen));
            charting.SetCustomColors(CustomChartColors);

            ChartInfo chart;

            // Object dynamic charts:
            chart = new ChartInfo(new ChartData(ConvertNumberTracksInIntervalToSeries(wellAnalysisData), null), "Tracks In Interval")
            {
                // One line per recording, showing the tracks present in each interval, with X in
                // minutes at the end of each interval.
                Type = ChartInfo.ChartType.Line,
                XAxisTitle = "Minutes",
                YAxisTitle = "Tracks",
                LegendVisible = true,
                SeriesColors = CustomChartColors,
                Width = 900,
                Height = 600,
                FileNamePrefix = seriesTitle
            };
            summaryCharts.Add(chart);

            // Same layout as the previous chart, fed from each recording's counts of tracks
            // starting in each interval.
            chart = new ChartInfo(new ChartData(ConvertNumberTracksStartingInIntervalToSeries(wellAnalysisData), null), "Tracks Starting In Interval")
            {
                Type = ChartInfo.ChartType.Line,
                XAxisTitle = "Minutes",
                YAxisTitle = "Tracks",
                LegendVisible = true,
                SeriesColors = CustomChartColors,
                Width = 900,
                Height = 600,
                FileNamePrefix = seriesTitle
            };
            summaryCharts.Add(chart);

            // Same layout again, fed from the counts of tracks ending in each interval.
            chart = new ChartInfo(new ChartData(ConvertNumberTracksEndingInIntervalToSeries(wellAnalysisData), null), "Tracks Ending In Interval")
            {
                Type = ChartInfo.ChartType.Line,
                XAxisTitle = "Minutes",
                YAxisTitle = "Tracks",
                LegendVisible = true,
                SeriesColors = CustomChartColors,
                Width = 900,
                Height = 600,
                FileNamePrefix = seriesTitle
            };
            summaryCharts.Add(chart);

            // Object dynamic charts:
            chart = new ChartInfo(new ChartData(ConvertFMIToSeries(wellAnalysisData), new List<string> { "X-index", "Y-index" }), "Forward Migration Index")
            {
                // Column chart with two series, X-index and Y-index, each holding one point per
                // recording. The label list passed to ChartData matches those two series names.
                Type = ChartInfo.ChartType.Column,
                XAxisTitle = seriesTitle,
                YAxisTitle = "FMI",
                LegendVisible = true,
                SeriesColors = CustomChartColors,
                Width = 900,
                Height = 600,
                FileNamePrefix = seriesTitle
            };
            summaryCharts.Add(chart);

            // The returned string is stored in summaryChartFiles as the static centre-of-mass
            // image for this list of recordings.
            summaryChartFiles.Add(charting.createComDisplacementTrackChart(wellAnalysisData, true));

            // Object dynamic charts:
            chart = new ChartInfo(new ChartData(ConvertCenterOfMassDisplacementMagnitudesToSeries(wellAnalysisData), null), "CoM Displacement Magnitudes, µm")
            {
                // One single-point series per recording, holding the length of its mean
                // centre-of-mass displacement vector.
                Type = ChartInfo.ChartType.Column,
                XAxisTitle = seriesTitle,
                YAxisTitle = "Micrometers",
                LegendVisible = true,                
                SeriesColors = CustomChartColors,
                Width = 900,
                Height = 600,
                FileNamePrefix = seriesTitle
            };
            summaryCharts.Add(chart);

            // Bullet charts. The last argument names the speed record that
            // MakeReportCharts.fetchSpeedValue reads, so the four speed and velocity charts differ
            // only in that string and in their titles.
            chart = new ChartInfo(new ChartData(ConvertSpeedDataToSeries(wellAnalysisData, "Speed", "SpeedsExcludingNonMovingCells"), null), "Mean Cell Speed Excluding Non-Moving, µm/min")
            {
                Type = ChartInfo.ChartType.Bullet,
                XAxisTitle = seriesTitle,
                YAxisTitle = "Speed",
                LegendVisible = true,
                SeriesColors = CustomChartColors,
                Width = 900,
                Height = 600,
                FileNamePrefix = seriesTitle
            };
            summaryCharts.Add(chart);

            // Differs from the previous chart only in the record name, which here selects speeds
            // that include non-moving cells.
            chart = new ChartInfo(new ChartData(ConvertSpeedDataToSeries(wellAnalysisData, "Speed", "SpeedsIncludingNonMovingCells"), null), "Mean Cell Speed Including Non-Moving, µm/min")
            {
                Type = ChartInfo.ChartType.Bullet,
                XAxisTitle = seriesTitle,
                YAxisTitle = "Speed",
                LegendVisible = true,
                SeriesColors = CustomChartColors,
                Width = 900,
                Height = 600,
                FileNamePrefix = seriesTitle
            };
            summaryCharts.Add(chart);

            // Velocities:
            chart = new ChartInfo(new ChartData(ConvertSpeedDataToSeries(wellAnalysisData, "Speed", "VelocitiesExcludingNonMovingCells"), null), "Mean Cell Velocity Excluding Non-Moving, µm/min")
            {
                Type = ChartInfo.ChartType.Bullet,
                XAxisTitle = seriesTitle,
                YAxisTitle = "Speed",
                LegendVisible = true,
                SeriesColors = CustomChartColors,
                Width = 900,
                Height = 600,
                FileNamePrefix = seriesTitle
            };
            summaryCharts.Add(chart);

            // Velocity including non-moving cells. With the three charts before it, this covers
            // speed and velocity both with and without non-moving cells.
            chart = new ChartInfo(new ChartData(ConvertSpeedDataToSeries(wellAnalysisData, "Speed", "VelocitiesIncludingNonMovingCells"), null), "Mean Cell Velocity Including Non-Moving, µm/min")
            {
                Type = ChartInfo.ChartType.Bullet,
                XAxisTitle = seriesTitle,
                YAxisTitle = "Speed",
                LegendVisible = true,
                SeriesColors = CustomChartColors,
                Width = 900,
                Height = 600,
                FileNamePrefix = seriesTitle
            };
            summaryCharts.Add(chart);


            // ConvertValueArrayToSeries reads the named member by reflection, so each string here
            // must match a public field or property name on the recording type exactly. A name
            // that matches nothing makes GetMember return an empty array, and the indexing there
            // throws.
            chart = new ChartInfo(new ChartData(ConvertValueArrayToSeries(wellAnalysisData, "Directness"), null), "Average Tracks Directness")
            {
                Type = ChartInfo.ChartType.Column,
                XAxisTitle = seriesTitle,
                YAxisTitle = "Directness",
                LegendVisible = true,
                SeriesColors = CustomChartColors,
                Width = 900,
                Height = 600,
                FileNamePrefix = seriesTitle
            };
            summaryCharts.Add(chart);

            // Mean Euclidean distance per recording, read by reflection from the member named in
            // the string. The chart title carries the unit.
            chart = new ChartInfo(new ChartData(ConvertValueArrayToSeries(wellAnalysisData, "EuclideanDistanceForAllTracksMicrons_MEAN"), null), "Mean Euclidean Distance, µm")
            {
                Type = ChartInfo.ChartType.Column,
                XAxisTitle = seriesTitle,
                YAxisTitle = "Micrometers",
                LegendVisible = true,
                SeriesColors = CustomChartColors,
                Width = 900,
                Height = 600,
                FileNamePrefix = seriesTitle
            };
            summaryCharts.Add(chart);

            // Accumulated path distance per recording. It reads the same member that the
            // accumulated distance CSV writes.
            chart = new ChartInfo(new ChartData(ConvertValueArrayToSeries(wellAnalysisData, "DistAccumForAllCellsInPositionMicrons"), null), "Accumulated Distance, µm")
            {
                Type = ChartInfo.ChartType.Column,
                XAxisTitle = seriesTitle,
                YAxisTitle = "Micrometers",
                LegendVisible = true,
                SeriesColors = CustomChartColors,
                Width = 900,
                Height = 600,
                FileNamePrefix = seriesTitle
            };
            summaryCharts.Add(chart);

            // Accumulated Euclidean distance per recording. It matches the value in the
            // accumulated Euclidean distance CSV and in the summary table.
            chart = new ChartInfo(new ChartData(ConvertValueArrayToSeries(wellAnalysisData, "EuclidDistForAllCellsInPositionMicrons"), null), "Accumulated Euclidean Distance, µm")
            {
                Type = ChartInfo.ChartType.Column,
                XAxisTitle = seriesTitle,
                YAxisTitle = "Micrometers",
                LegendVisible = true,
                SeriesColors = CustomChartColors,
                Width = 900,
                Height = 600,
                FileNamePrefix = seriesTitle
            };
            summaryCharts.Add(chart);

            // Line chart of the per-interval mean speed, built only from recordings whose
            // SpeedsIncludingNonMovingCells is set.
            chart = new ChartInfo(new ChartData(ConvertMeanCellSpeedInIntervalToSeries(wellAnalysisData), null), "Mean Cell Speed in Interval, µm/min")
            {
                Type = ChartInfo.ChartType.Line,
                XAxisTitle = seriesTitle,
                YAxisTitle = "Speed",
                LegendVisible = true,
                SeriesColors = CustomChartColors,
                Width = 900,
                Height = 600,
                FileNamePrefix = seriesTitle
            };
            summaryCharts.Add(chart);


            // Plots TotalValidCellTracks, the count that combineTreatmentGroups sums for groups.
            chart = new ChartInfo(new ChartData(ConvertValueArrayToSeries(wellAnalysisData, "TotalValidCellTracks"), null), "Total Tracks")
            {
                Type = ChartInfo.ChartType.Column,
                XAxisTitle = seriesTitle,
                YAxisTitle = "Tracks",
                LegendVisible = true,
                SeriesColors = CustomChartColors,
                Width = 900,
                Height = 600,
                FileNamePrefix = seriesTitle
            };
            summaryCharts.Add(chart);


            // Now create static path charts and png images:
            charting.createPathTrackCharts(wellAnalysisData);
            // The per-recording loop below reads the trajectory, endpoint and mean square
            // displacement paths from each recording after these calls have run.
            charting.createEndpointTrackCharts(wellAnalysisData);

            // Goes through the virtual hook, so the description flag or a subclass decides whether
            // these charts are made.
            createMeanSquareDisplacementCharts(charting, wellAnalysisData);

            // Create chart data series for each of the wells to base their individual charts on:
            for (int w = 0; w < wellAnalysisData.Count; ++w)
            {
                // Per-recording charts. Entries that are not ChemotaxisTrackRecording are skipped,
                // and invalid recordings are reported on the console and get no charts or image
                // lists.
                if (wellAnalysisData[w] is ChemotaxisTrackRecording rec)
                {
                    // skip empty recordings:
                    if (!rec.IsValid())
                    {
                        Console.WriteLine("Skipping invalid recording " + rec.FilePath);
                        continue;
                    }
                        // create well object charts:
                    if (rec.WellId != null && !wellCharts.ContainsKey(rec.WellId))
                    {
                        wellCharts[rec.WellId] = new List<ChartInfo>();
                    }

                    // Donut chart of the track length histogram, with one slice per bin.
                    chart = new ChartInfo(new ChartData(ConvertTrackDistanceHistogramToSeries(rec), new List<string> { "Tracks" }), String.Format("Tracks Length - {0}", rec.WellName))
                    {
                        Type = ChartInfo.ChartType.Donut,
                        XAxisTitle = "Micrometers",
                        YAxisTitle = "Tracks",
                        LegendVisible = true,
                        SeriesColors = CustomChartColors,
                        Width = 800,
                        Height = 600,
                        FileNamePrefix = seriesTitle
                    };
                    if (rec.WellId != null)
                    {
                        wellCharts[rec.WellId].Add(chart);
                    }

                    // The title carries the recording's mean and standard deviation rounded to at
                    // most three decimals, with trailing zeros dropped, for example "Tracks
                    // Velocity - A1, mean: 1.234 stddev: 0.5".
                    chart = new ChartInfo(new ChartData(ConvertVelocityHistogramToSeries(rec), new List<string> { "Tracks" }), String.Format("Tracks Velocity - {0}, mean: {1:0.###} stddev: {2:0.###}", rec.WellName, rec.MeanVelocityMovingAndNonMovingCells, rec.StdVelocity))
                    {
                        Type = ChartInfo.ChartType.Donut,
                        XAxisTitle = "Micrometers / Min",
                        YAxisTitle = "Tracks",
                        LegendVisible = true,
                        SeriesColors = CustomChartColors,
                        Width = 800,
                        Height = 600,
                        FileNamePrefix = seriesTitle
                    };
                    
                    if (rec.WellId != null)
                    {
                        wellCharts[rec.WellId].Add(chart);
                    }

                    // Add static chart files:
                    if (rec.WellId != null)
                    {
                        // Assigned rather than merged, so a later recording with the same WellId
                        // replaces the earlier one's image list. Missing trajectory or endpoint
                        // paths are kept as empty strings, so the list always starts with those
                        // two entries in that order.
                        wellChartFiles[rec.WellId] = new List<string>
                        {
                            rec.TrajectoryPlotFilePath ?? string.Empty,
                            rec.EndpointTrackFilePath ?? string.Empty
                        };
                        // The mean square displacement image is listed only when a path exists,
                        // making it an optional third entry.
                        if (!string.IsNullOrEmpty(rec.MeanSquareDisplacementFilePath))
                        {
                            wellChartFiles[rec.WellId].Add(rec.MeanSquareDisplacementFilePath);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Builds one line series per recording from its per-interval counts of tracked cells. Each
        /// point sits at the end of its interval in minutes: with 120-second intervals, interval 0
        /// plots at 2 minutes and interval 4 at 10.
        /// </summary>
        protected List<ChartData.ChartDataSeries> ConvertNumberTracksInIntervalToSeries(List<TrackRecording> analysisData)
        {
            List<ChartData.ChartDataSeries> series = new List<ChartData.ChartDataSeries>();

            // Create a series for each well:
            foreach (var rec in analysisData)
            {
                if (rec is ChemotaxisTrackRecording well)
                {
                    ChartData.ChartDataSeries lineData = new ChartData.ChartDataSeries()
                    {
                        Name = well.WellName ?? string.Empty,
                        DataPoints = new ChartData.ChartDataPoint[well.CellsTrackedPerIntervalIncludingNonMovingCells?.Length ?? 0]
                    };
                    // The series is added even when the count array is null, leaving a zero-length
                    // series, so the list keeps one entry per chemotaxis recording.
                    series.Add(lineData);

                    if (well.CellsTrackedPerIntervalIncludingNonMovingCells != null)
                    {
                        for (var interval = 0; interval < well.CellsTrackedPerIntervalIncludingNonMovingCells.Length; ++interval)
                        {
                            // Counts become Y as stored. X uses interval + 1, so the first point
                            // sits at one interval length rather than at zero.
                            lineData.DataPoints[interval] = new ChartData.ChartDataPoint
                            {
                                Y = well.CellsTrackedPerIntervalIncludingNonMovingCells[interval],
                                X = (interval + 1) * ExperimentSet.EvaluationIntervalSeconds / 60.0
                            };
                        }
                    }
                }
            }
            return series;
        }

        /// <summary>
        /// Same shape as ConvertNumberTracksInIntervalToSeries, fed from the per-interval counts of
        /// tracks starting in each interval. A null array yields an empty series.
        /// </summary>
        private List<ChartData.ChartDataSeries> ConvertNumberTracksStartingInIntervalToSeries(List<TrackRecording> analysisData)
        {
            List<ChartData.ChartDataSeries> series = new List<ChartData.ChartDataSeries>();

            // Create a series for each well:
            foreach (var rec in analysisData)
            {
                if (rec is ChemotaxisTrackRecording well)
                {
                    ChartData.ChartDataSeries lineData = new ChartData.ChartDataSeries()
                    {
                        Name = well.WellName ?? string.Empty,
                        DataPoints = new ChartData.ChartDataPoint[well.CellsTracksStartingInInterval?.Length ?? 0]
                    };
                    series.Add(lineData);

                    if (well.CellsTracksStartingInInterval != null) {
                        for (var interval = 0; interval < well.CellsTracksStartingInInterval.Length; ++interval)
                        {
                            lineData.DataPoints[interval] = new ChartData.ChartDataPoint
                            {
                                Y = well.CellsTracksStartingInInterval[interval],
                                X = (interval + 1) * ExperimentSet.EvaluationIntervalSeconds / 60.0
                            };
                        }
                    }
                }
            }
            return series;
        }

        /// <summary>
        /// Same shape again, fed from the per-interval counts of tracks ending in each interval. A
        /// null array yields an empty series.
        /// </summary>
        private List<ChartData.ChartDataSeries> ConvertNumberTracksEndingInIntervalToSeries(List<TrackRecording> analysisData)
        {
            List<ChartData.ChartDataSeries> series = new List<ChartData.ChartDataSeries>();

            // Create a series for each well:
            foreach (var rec in analysisData)
            {
                if (rec is ChemotaxisTrackRecording well)
                {
                    ChartData.ChartDataSeries lineData = new ChartData.ChartDataSeries()
                    {
                        Name = well.WellName ?? string.Empty,
                        DataPoints = new ChartData.ChartDataPoint[well.CellsTracksEndingInInterval?.Length ?? 0]
                    };
                    series.Add(lineData);

                    if (well.CellsTracksEndingInInterval != null)
                    {
                        for (var interval = 0; interval < well.CellsTracksEndingInInterval.Length; ++interval)
                        {
                            lineData.DataPoints[interval] = new ChartData.ChartDataPoint
                            {
                                Y = well.CellsTracksEndingInInterval[interval],
                                X = (interval + 1) * ExperimentSet.EvaluationIntervalSeconds / 60.0
                            };
                        }
                    }
                }
            }
            return series;
        }

        /// <summary>
        /// Builds two series, X-index and Y-index, each with one slot per list entry. Point i of
        /// both series belongs to the same recording, and X is that recording's position among the
        /// chemotaxis recordings.
        /// </summary>
        private List<ChartData.ChartDataSeries> ConvertFMIToSeries(List<TrackRecording> analysisData)
        {
            // Create two series, one for each index:
            List<ChartData.ChartDataSeries> series = new List<ChartData.ChartDataSeries>();
            
            ChartData.ChartDataSeries seriesDataX = new ChartData.ChartDataSeries() 
            { 
                Name = "X-index" , 
                DataPoints = new ChartData.ChartDataPoint[analysisData.Count]
            };
            series.Add(seriesDataX);

            ChartData.ChartDataSeries seriesDataY = new ChartData.ChartDataSeries() 
            { 
                Name = "Y-index",
                DataPoints = new ChartData.ChartDataPoint[analysisData.Count]
            };
            series.Add(seriesDataY);

            // Advances only for chemotaxis recordings, so if the list holds other types, the
            // trailing slots of both arrays stay null.
            int i = 0;
            foreach (var well in analysisData)
            {
                if (well is ChemotaxisTrackRecording rec)
                {
                    string wellName = rec.WellName ?? string.Empty;
                    seriesDataX.DataPoints[i] = new ChartData.ChartDataPoint()
                    {
                        Name = wellName,
                        Y = rec.FMIX,
                        X = i
                    };
                    seriesDataY.DataPoints[i] = new ChartData.ChartDataPoint()
                    {
                        Name = wellName,
                        Y = rec.FMIY,
                        X = i
                    };
                    i++;
                }
            }
            return series;
        }

        /// <summary>
        /// One single-point series per recording. Y is the magnitude of the mean centre-of-mass
        /// displacement, sqrt(x² + y²), so a mean displacement of (3, -4) µm plots as 5 and the
        /// direction is lost.
        /// </summary>
        private List<ChartData.ChartDataSeries> ConvertCenterOfMassDisplacementMagnitudesToSeries(List<TrackRecording> analysisData)
        {
            List<ChartData.ChartDataSeries> series = new List<ChartData.ChartDataSeries>();
            int i = 0;
            foreach (var rec in analysisData)
            {
                if (rec is ChemotaxisTrackRecording data)
                {
                    string wellName = data.WellName ?? string.Empty;
                    ChartData.ChartDataSeries seriesData = new ChartData.ChartDataSeries()
                    {
                        Name = wellName,
                        DataPoints = new ChartData.ChartDataPoint[1]
                    };
                    series.Add(seriesData);
                    seriesData.DataPoints[0] = new ChartData.ChartDataPoint()
                    {
                        Y = Math.Sqrt((data.AvgCenterOfMassDispX* data.AvgCenterOfMassDispX) + (data.AvgCenterOfMassDispY*data.AvgCenterOfMassDispY)),
                        X = i,
                        Name = wellName
                    };
                    i++;
                }
            }
            return series;
        }
        /// <summary>
        /// Per-interval mean speeds including non-moving cells, one line per recording. A recording
        /// without that speed record produces no series at all, unlike the track count charts,
        /// which add an empty one.
        /// </summary>
        private List<ChartData.ChartDataSeries> ConvertMeanCellSpeedInIntervalToSeries(List<TrackRecording> analysisData)
        {
            List<ChartData.ChartDataSeries> series = new List<ChartData.ChartDataSeries>();

            // Create a series for each well:
            foreach (var rec in analysisData)
            {
                if (rec is ChemotaxisTrackRecording well && well.SpeedsIncludingNonMovingCells != null)
                {
                    // The interval averages come back as an array whose length sets the number of
                    // points. X uses the same end-of-interval minutes as the track charts.
                    var data = well.SpeedsIncludingNonMovingCells.AveSpeedInIntervalArray();
                    string wellName = well.WellName ?? string.Empty;
                    ChartData.ChartDataSeries seriesData = new ChartData.ChartDataSeries() 
                    { 
                        Name = wellName,
                        DataPoints = new ChartData.ChartDataPoint[data.Length]
                    };
                    series.Add(seriesData);
                    for (int i = 0; i < data.Length; ++i)
                    {
                        seriesData.DataPoints[i] = new ChartData.ChartDataPoint()
                        {
                            Y = data[i],
                            X = (i + 1) * ExperimentSet.EvaluationIntervalSeconds / 60.0
                        };
                    }
                }
            }
            return series;
        }

        /// <summary>
        /// Computes, for each recording, the mean number of positions per track as a percentage of
        /// the recording's frame count. Tracks of 30 and 50 positions in a 100-frame recording
        /// average 40 positions, which gives 40%.
        /// </summary>
        private List<ChartData.ChartDataSeries> ConvertAvgTrackLengthToSeries(List<TrackRecording> analysisData)
        {
            List<ChartData.ChartDataSeries> series = new List<ChartData.ChartDataSeries>();
            // Create a series for each well:
            
            int i = 0;
            foreach (var rec in analysisData)
            {
                if (rec is ChemotaxisTrackRecording well)
                {
                    string wellName = well.WellName ?? string.Empty;
                    ChartData.ChartDataSeries seriesData = new ChartData.ChartDataSeries()
                    {
                        Name = wellName,
                        DataPoints = new ChartData.ChartDataPoint[1]
                    };
                    series.Add(seriesData);

                    // Calculate mean track length (number of positions in track):
                    double ptCount = 0;
                    double trackCount = 0;
                    if (well.Cells != null)
                    {
                        // Only the first TotalValidCellTracks cells are read, capped by the array
                        // length so a larger total cannot index past the end. Null cells and null
                        // position lists are left out of both sums.
                        int totalValidTracks = Math.Min(well.TotalValidCellTracks, well.Cells.Length);
                        for (int cellIndex = 0; cellIndex < totalValidTracks; ++cellIndex)
                        {
                            var posList = well.Cells[cellIndex]?.Positions;
                            if (posList != null)
                            {
                                ptCount += posList.Count();
                                trackCount++;
                            }
                        }
                    }
                    // Zero tracks or a zero frame count yields 0 instead of dividing by zero.
                    double results = (trackCount > 0 && well.TotalFrames > 0) ? (100.0 * (ptCount / trackCount)) / well.TotalFrames : 0.0;

                    seriesData.DataPoints[0] = new ChartData.ChartDataPoint()
                    {
                        Y = results,
                        X = i,
                        Name = wellName
                    };
                    i++;
                }
            }
            return series;
        }
        /// <summary>
        /// Builds a single series, named by title, with one point per recording. Y is the mean of
        /// the named speed record, and YError is the mean plus its standard error, an absolute
        /// upper value rather than a half-width. A mean of 2.5 with standard error 0.4 gives YError
        /// 2.9, and a mean of 0 or below gives YError 0.
        /// </summary>
        private List<ChartData.ChartDataSeries> ConvertSpeedDataToSeries(List<TrackRecording> analysisData, string title, string property)
        {
            List<ChartData.ChartDataSeries> series = new List<ChartData.ChartDataSeries>();
            ChartData.ChartDataSeries seriesData = new ChartData.ChartDataSeries()
            {
                DataPoints = new ChartData.ChartDataPoint[analysisData.Count],
                Name = title
            };
            series.Add(seriesData);

            // Create a series for each well:
            int i = 0;
            foreach (var rec in analysisData)
            {
                if (rec is ChemotaxisTrackRecording well)
                {
                    // The property string selects which speed record fetchSpeedValue reads. The
                    // mean and standard error come back through out parameters.
                    MakeReportCharts.fetchSpeedValue(property, well, out var mean, out var std_err);
                    double std = mean <= 0 ? 0.0 : mean + std_err;
                    seriesData.DataPoints[i] = new ChartData.ChartDataPoint()
                    {
                        Name = well.WellName ?? string.Empty,
                        Y = mean,
                        YError = std,
                        X = i
                    };
                    // i counts only chemotaxis recordings, so any other entry leaves a null slot
                    // at the end of the point array.
                    i++;
                }
            }
            return series;
        }

        /// <summary>
        /// Reads a numeric member by name through reflection and plots it as one single-point
        /// series per recording. Fields and properties of type int, short, double and float are
        /// converted to double. Any other type, a null value, or a member that is neither a field
        /// nor a property yields 0.
        /// </summary>
        private List<ChartData.ChartDataSeries> ConvertValueArrayToSeries(List<TrackRecording> analysisData, string dataMember)
        {
            List<ChartData.ChartDataSeries> series = new List<ChartData.ChartDataSeries>();
            int i = 0;
            foreach (var rec in analysisData)
            {
                // Reset for every entry, so a recording whose member cannot be read plots 0 rather
                // than the previous recording's value.
                double members = 0;
                if (rec is ChemotaxisTrackRecording well)
                {
                    // GetMember finds public members only and can return several entries for an
                    // overloaded name, in which case the first one decides the branch. An empty
                    // result makes the indexing below throw IndexOutOfRangeException.
                    var data = well.GetType().GetMember(dataMember);
                    var type = data[0].MemberType;
                    switch (type)
                    {
                        case System.Reflection.MemberTypes.Field:
                            var field = well.GetType().GetField(dataMember);
                            if (field != null)
                            {
                                var value = field.GetValue(well);
                                if (value != null)
                                {
                                    // Each cast unboxes, and unboxing must name the exact stored
                                    // type, so the type is checked before casting. A boxed short
                                    // cast straight to int would throw InvalidCastException.
                                    if (field.FieldType == typeof(int))
                                    {
                                        members = (int)value;
                                    }
                                    else
                                    if (field.FieldType == typeof(short))
                                    {
                                        members = (short)value;
                                    }
                                    else
                                    if (field.FieldType == typeof(double))
                                    {
                                        members = (double)value;
                                    }
                                    else
                                    if (field.FieldType == typeof(float))
                                    {
                                        members = (float)value;
                                    }
                                }
                            }
                            break;
                        case System.Reflection.MemberTypes.Property:
                            // GetProperty throws AmbiguousMatchException when more than one public
                            // property has this name.
                            var propInfo = well.GetType().GetProperty(dataMember);
                            if (propInfo != null)
                            {
                                var value = propInfo.GetValue(well);
                                if (value != null)
                                {
                                    if (propInfo.PropertyType == typeof(int))
                                    {
                                        members = (int)value;
                                    }
                                    else
                                    if (propInfo.PropertyType == typeof(short))
                                    {
                                        members = (short)value;
                                    }
                                    else
                                    if (propInfo.PropertyType == typeof(double))
                                    {
                                        members = (double)value;
                                    }
                                    else
                                    if (propInfo.PropertyType == typeof(float))
                                    {
                                        members = (float)value;
                                    }
                                }
                            }
                            break;
                        default:
                            members = 0;
                            break;
                    }

                    ChartData.ChartDataSeries seriesData = new ChartData.ChartDataSeries()
                    {
                        Name = well.WellName ?? string.Empty,
                        DataPoints = new ChartData.ChartDataPoint[1]
                    };
                    series.Add(seriesData);
                    seriesData.DataPoints[0] = new ChartData.ChartDataPoint()
                    {
                        Y = members,
                        X = i,
                        Name = well.WellName ?? string.Empty
                    };
                    i++;
                }
            }
            return series;
        }

        /// <summary>
        /// Turns the track length histogram into one series per bin, each holding a single point
        /// with the bin's count, at X equal to the bin's upper edge. Keys are upper edges, and each
        /// bin starts where the previous one ended, the first at CellMinTrackLength: a minimum of 5
        /// with keys 10 and 20 gives bins "5 - 10" and "10 - 20". The ranges are contiguous only if
        /// the keys enumerate in ascending order.
        /// </summary>
        private List<ChartData.ChartDataSeries> ConvertTrackDistanceHistogramToSeries(ChemotaxisTrackRecording rec)
        { 
            List<ChartData.ChartDataSeries> series = new List<ChartData.ChartDataSeries>();
            double binStart = rec.CellMinTrackLength;
            // A recording without a histogram returns an empty list, which leaves its donut chart
            // with no slices.
            if (rec.CellTrackLengthHistogram == null) {
                return series;
            }
            // binStart carries the previous upper edge from one bin to the next, so each label
            // covers the range between neighbouring keys.
            foreach (var binEnd in rec.CellTrackLengthHistogram.Keys)
            {
                ChartData.ChartDataSeries seriesData = new ChartData.ChartDataSeries()
                {
                    Name = String.Format("{0:0.###} - {1:0.###}", binStart, binEnd),
                    DataPoints = new ChartData.ChartDataPoint[1]
                };
                series.Add(seriesData);
                seriesData.DataPoints[0] = new ChartData.ChartDataPoint()
                {
                    Y = rec.CellTrackLengthHistogram != null ? rec.CellTrackLengthHistogram[binEnd] : 0,
                    X = binEnd,
                    Name = String.Format("{0:0.###} - {1:0.###}", binStart, binEnd)
                };
                binStart = binEnd;
            }

            return series;
        }

        /// <summary>
        /// Same binning as the track length histogram, applied to the velocity histogram and
        /// starting from CellMinVelocity.
        /// </summary>
        private List<ChartData.ChartDataSeries> ConvertVelocityHistogramToSeries(ChemotaxisTrackRecording rec)
        {
            List<ChartData.ChartDataSeries> series = new List<ChartData.ChartDataSeries>();
            double binStart = rec.CellMinVelocity;
            if (rec.CellVelocityHistogram == null) {
                return series;
            }
            foreach (var binEnd in rec.CellVelocityHistogram.Keys)
            {
                ChartData.ChartDataSeries seriesData = new ChartData.ChartDataSeries()
                {
                    Name = String.Format("{0:0.###} - {1:0.###}", binStart, binEnd),
                    DataPoints = new ChartData.ChartDataPoint[1]
                };
                series.Add(seriesData);
                seriesData.DataPoints[0] = new ChartData.ChartDataPoint()
                {
                    Y = rec.CellVelocityHistogram != null ? rec.CellVelocityHistogram[binEnd] : 0,
                    X = binEnd,
                    Name = String.Format("{0:0.###} - {1:0.###}", binStart, binEnd)
                };
                binStart = binEnd;
            }
            return series;
        }

        /// <summary>
        /// Empty override that does not call the base version, so no movies are produced.
        /// </summary>
        protected override void CreateMovies()
        {
        }

        /// <summary>
        /// Writes every table twice when groups exist: once for the wells with a "Wells_" prefix
        /// and once for TreatmentGroupAnalysisData with "Conditions_", using the same writers and
        /// base names. Every writer deletes any existing file first, so a rerun replaces earlier
        /// output.
        /// </summary>
        protected override void CreateCSV()
        {
            string filePath;

            // Paths here are joined with a forward slash, whereas createTracksCSV joins them with
            // a backslash.
            filePath = ImagesFolder + "/Wells_" + CsvSummaryTableFileName;
            createSummaryTableCSV(WellAnalysisData, filePath);

            filePath = ImagesFolder + "/Wells_" + CsvFMIFileName;
            createFMICSV(WellAnalysisData, filePath);

            filePath = ImagesFolder + "/Wells_" + CsvCoM;
            createCoMCSV(WellAnalysisData, filePath);

            filePath = ImagesFolder + "/Wells_" + CsvAveCellSpeed;
            createCellSpeedAveAllCellsInRecordingExcludingNonMovingCSV(WellAnalysisData, filePath);

            filePath = ImagesFolder + "/Wells_" + CsvDirectness;
            createDirectnessCSV(WellAnalysisData, filePath);

            filePath = ImagesFolder + "/Wells_" + CsvAccumDistance;
            createAccumDistanceCSV(WellAnalysisData, filePath);

            filePath = ImagesFolder + "/Wells_" + CsvEuclidAccumDistance;
            createAccumEuclidDistanceCSV(WellAnalysisData, filePath);

            filePath = ImagesFolder + "/Wells_" + CsvSpeedOverTime;
            createSpeedOverTimeCSV(WellAnalysisData, filePath);

            // The format string is passed with its {0} placeholder still in place.
            // createSquareDisplacementCSV fills it once per statistic.
            filePath = ImagesFolder + "/Wells_" + CsvSquareDisplacementFormat;
            createSquareDisplacementCSV(WellAnalysisData, filePath);

            // Track files are named from each recording's well name and id, with an empty prefix
            // for both wells and groups.
            createTracksCSV(WellAnalysisData, ImagesFolder, "");
            
            if (TreatmentGroupAnalysisData != null) // Example, "HEAT" vs "Standard":
            {
                // The groups are passed as a list in dictionary value order, which sets the column
                // and row order in the group files.
                List<TrackRecording> tg = TreatmentGroupAnalysisData.Values.ToList();
                
                filePath = ImagesFolder + "/Conditions_" + CsvSummaryTableFileName;
                createSummaryTableCSV(tg, filePath);

                filePath = ImagesFolder + "/Conditions_" + CsvFMIFileName;
                createFMICSV(tg, filePath);

                filePath = ImagesFolder + "/Conditions_" + CsvCoM;
                createCoMCSV(tg, filePath);

                filePath = ImagesFolder + "/Conditions_" + CsvAveCellSpeed;
                createCellSpeedAveAllCellsInRecordingExcludingNonMovingCSV(tg, filePath);

                filePath = ImagesFolder + "/Conditions_" + CsvDirectness;
                createDirectnessCSV(tg, filePath);

                filePath = ImagesFolder + "/Conditions_" + CsvAccumDistance;
                createAccumDistanceCSV(tg, filePath);

                filePath = ImagesFolder + "/Conditions_" + CsvEuclidAccumDistance;
                createAccumEuclidDistanceCSV(tg, filePath);

                filePath = ImagesFolder + "/Conditions_" + CsvSpeedOverTime;
                createSpeedOverTimeCSV(tg, filePath);

                filePath = ImagesFolder + "/Conditions_" + CsvSquareDisplacementFormat;
                createSquareDisplacementCSV(tg, filePath);
                
                // For groups, CleanForFileName receives the group name and the random WellId
                // assigned in combineTreatmentGroups.
                createTracksCSV(tg, ImagesFolder, "");
            }
        }

        /// <summary>
        /// Writes a time-by-recording table of mean speeds excluding non-moving cells. It starts
        /// with two title cells, then a header row of well names, then one row per interval whose
        /// first cell is the interval's start time in seconds.
        /// </summary>
        protected void createSpeedOverTimeCSV(List<TrackRecording> analysisData, string filePath)
        {
            var str = new System.Text.StringBuilder();
            str.Append(EncloseStringForCSV("Speed over time (um/min)", true));
            str.Append(EncloseStringForCSV("one column per well", false));
            str.Append("\r\n");
            str.Append(EncloseStringForCSV("elapse seconds", true));
            // The header names every chemotaxis recording, so it is built before any validity
            // check.
            for (int r = 0, rn = analysisData.Count; r < rn; ++r)
            {
                if (analysisData[r] is ChemotaxisTrackRecording rec)
                {
                    str.Append(String.Format("{0}", EncloseStringForCSV(rec.WellName ?? string.Empty)));
                }
            }
            str.Append("\r\n");

            // The row count is the largest IntervalCount among valid recordings that have the
            // speed record. A null record makes the lifted comparison false, so it is ignored.
            int nTimeIntervals = 0;
            double timeInterval = 0.0;
            foreach (var data in analysisData)
            {
                if (data is ChemotaxisTrackRecording rec && rec.IsValid())
                {
                    // Assigned inside the loop but always from the same setting. It stays 0 only
                    // when no recording is valid, and in that case there are no rows either.
                    timeInterval = ExperimentSet.EvaluationIntervalSeconds;
                    if (rec.SpeedsExcludingNonMovingCells?.IntervalCount > nTimeIntervals) {
                        nTimeIntervals = rec.SpeedsExcludingNonMovingCells.IntervalCount;
                    }
                }
            }
            for (int ti = 0; ti < nTimeIntervals; ++ti)
            {
                // Rows start at 0 seconds: with 60-second intervals they read 0, 60, 120, whereas
                // the speed chart plots the same intervals at 1, 2 and 3 minutes.
                str.Append(String.Format("{0}", EncloseStringForCSV(Convert.ToString(timeInterval * ti) ?? string.Empty, true)));
                foreach (var data in analysisData)
                {
                    // Only valid recordings contribute cells to the data rows.
                    if (data is ChemotaxisTrackRecording rec && rec.IsValid())
                    {
                        // Recordings with fewer intervals, or without the speed record, are padded
                        // with "0", so every row has one cell per valid recording.
                        if (rec.SpeedsExcludingNonMovingCells != null && ti < rec.SpeedsExcludingNonMovingCells.IntervalCount) {
                            str.Append(String.Format("{0}", EncloseStringForCSV(Convert.ToString(rec.SpeedsExcludingNonMovingCells.AveSpeedInInterval(ti)) ?? string.Empty)));
                        } else {
                            str.Append(String.Format("{0}", EncloseStringForCSV("0")));
                        }
                    }
                }
                str.Append("\r\n");
            }

            // Deleting first means the append-mode StreamWriter below always starts a new file.
            // Encoding.UTF8 makes it write a byte order mark at the start.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            using (StreamWriter file = new StreamWriter(filePath, true, System.Text.Encoding.UTF8))
            {
                file.Write(str.ToString());
            }
        }

        protected void createAccumEuclidDistanceCSV(List<TrackRecording> analysisData, string filePath)
        {
            var str = new System.Text.StringBuilder();
            // Two-column table with a header row and one row per chemotaxis recording.
            str.Append(String.Format("{0}{1}\r\n", EncloseStringForCSV("Well", true), EncloseStringForCSV("Accumulated Euclidean Distance (um)")));
            int nData = analysisData.Count;
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    // Convert.ToString formats the double with the current culture, so decimal
                    // separators follow the machine's locale.
                    str.Append(String.Format("{0}{1}\r\n", EncloseStringForCSV(data.WellName ?? string.Empty, true), EncloseStringForCSV(Convert.ToString(data.EuclidDistForAllCellsInPositionMicrons) ?? string.Empty)));
                }
            }
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            using (StreamWriter file = new StreamWriter(filePath, true, System.Text.Encoding.UTF8))
            {
                file.Write(str.ToString());
            }
        }

        /// <summary>
        /// Same layout as createAccumEuclidDistanceCSV, holding the accumulated path distance
        /// instead.
        /// </summary>
        protected void createAccumDistanceCSV(List<TrackRecording> analysisData, string filePath)
        {
            var str = new System.Text.StringBuilder();
            str.Append(String.Format("{0}{1}\r\n", EncloseStringForCSV("Well", true), EncloseStringForCSV("Accumulated Distance (um)")));
            int nData = analysisData.Count;
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0}{1}\r\n", EncloseStringForCSV(data.WellName ?? string.Empty, true), EncloseStringForCSV(Convert.ToString(data.DistAccumForAllCellsInPositionMicrons) ?? string.Empty)));
                }
            }
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            using (StreamWriter file = new StreamWriter(filePath, true, System.Text.Encoding.UTF8))
            {
                file.Write(str.ToString());
            }
        }

        /// <summary>
        /// Same two-column layout, holding each recording's Directness value under a header that
        /// labels it as a percentage.
        /// </summary>
        protected void createDirectnessCSV(List<TrackRecording> analysisData, string filePath)
        {
            var str = new System.Text.StringBuilder();
            str.Append(String.Format("{0}{1}\r\n", EncloseStringForCSV("Well", true), EncloseStringForCSV("Directness (%)")));
            int nData = analysisData.Count;
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0}{1}\r\n", EncloseStringForCSV(data.WellName ?? string.Empty, true), EncloseStringForCSV(Convert.ToString(data.Directness) ?? string.Empty)));
                }
            }
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            using (StreamWriter file = new StreamWriter(filePath, true, System.Text.Encoding.UTF8))
            {
                file.Write(str.ToString());
            }
        }
        /// <summary>
        /// Four-column table per recording: mean speed excluding non-moving cells, its standard
        /// deviation and its standard error.
        /// </summary>
        protected void createCellSpeedAveAllCellsInRecordingExcludingNonMovingCSV(List<TrackRecording> analysisData, string filePath)
        {
            var str = new System.Text.StringBuilder();
            str.Append(String.Format("{0}{1}{2}{3}\r\n", EncloseStringForCSV("Well", true), EncloseStringForCSV("Average Speed (um/min)"), EncloseStringForCSV("StdDev"), EncloseStringForCSV("SEM")));
            int nData = analysisData.Count;
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    // A recording without the speed record still gets a row with three empty value
                    // cells, so the row count matches the chemotaxis recordings.
                    if (data.SpeedsExcludingNonMovingCells != null) {
                        str.Append(String.Format("{0}{1}{2}{3}\r\n", EncloseStringForCSV(data.WellName ?? string.Empty, true), EncloseStringForCSV(Convert.ToString(data.SpeedsExcludingNonMovingCells.AveForRecording) ?? string.Empty), EncloseStringForCSV(Convert.ToString(data.SpeedsExcludingNonMovingCells.StandardDeviation) ?? string.Empty), EncloseStringForCSV(Convert.ToString(data.SpeedsExcludingNonMovingCells.StandardErrorOfMean) ?? string.Empty)));
                    } else {
                        str.Append(String.Format("{0}{1}{2}{3}\r\n", EncloseStringForCSV(data.WellName ?? string.Empty, true), EncloseStringForCSV(string.Empty), EncloseStringForCSV(string.Empty), EncloseStringForCSV(string.Empty)));
                    }
                }
            }
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            using (StreamWriter file = new StreamWriter(filePath, true, System.Text.Encoding.UTF8))
            {
                file.Write(str.ToString());
            }
        }

        /// <summary>
        /// Three-column table of each recording's mean centre-of-mass displacement in X and Y. The
        /// values keep their sign, unlike the magnitude chart.
        /// </summary>
        protected void createCoMCSV(List<TrackRecording> analysisData, string filePath)
        {
            var str = new System.Text.StringBuilder();
            str.Append(String.Format("{0}{1}{2}\r\n", EncloseStringForCSV("Well", true), EncloseStringForCSV("CoM-X (um)"), EncloseStringForCSV("CoM-Y (um)")));
            int nData = analysisData.Count;
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0}{1}{2}\r\n", EncloseStringForCSV(data.WellName ?? string.Empty, true), EncloseStringForCSV(Convert.ToString(data.AvgCenterOfMassDispX)), EncloseStringForCSV(Convert.ToString(data.AvgCenterOfMassDispY))));
                }
            }
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            using (StreamWriter file = new StreamWriter(filePath, true, System.Text.Encoding.UTF8))
            {
                file.Write(str.ToString());
            }
        }
        /// <summary>
        /// Recreates the ibidi format for track data for manual import to ibidi's Chemotaxis and Migration Tool
        /// </summary>
        /// <param name="analysisData"></param>
        /// <param name="directory"></param>
        /// <param name="prefix"></param>
        protected virtual void createTracksCSV(List<TrackRecording> analysisData, string directory, string prefix = "")
        {
            // Writes one tab-separated text file per chemotaxis recording that has a non-null
            // Cells array. Each file has a header row, then one row per position with a running
            // line number, the 1-based track number, the 1-based frame number and the position
            // relative to the track's first point.
            string tsv = "\t"; // Single tab used for tab separation per the file format specification.
            System.Globalization.CultureInfo invariant = System.Globalization.CultureInfo.InvariantCulture;
            // For each well:
            for (var recordingIndex = 0; recordingIndex < analysisData.Count; ++recordingIndex)
            {
                var rec = analysisData[recordingIndex];
                if (rec is ChemotaxisTrackRecording data)
                {
                    List<string> lines = new List<string>();
                    // The header ends with a tab after Y, which the data rows do not.
                    lines.Add(String.Format(invariant, "Line{0}Track N{0}Slice N{0}X{0}Y{0}", tsv));
                    // Line numbers run across all tracks in the file, not separately per track.
                    int lineNum = 1;

                    // for each cellDataIndex (we treat each of these as a cell (aka Track)):
                    if (data.Cells != null)
                    {
                        // The track number written is the array position plus one, not the cell's
                        // Id.
                        for (int cellDataIndex = 0; cellDataIndex < data.Cells.Length; ++cellDataIndex)
                        {
                            var cell = data.Cells[cellDataIndex];
                            // A null cell is skipped without using up a track number, which leaves
                            // a gap in the numbering.
                            if (cell != null) {
                                // Frames run from the cell's StartFrame for as many frames as it
                                // has positions, so position k is written as frame StartFrame + k
                                // + 1.
                                int ft = cell.StartFrame;
                                int n = ft + (cell.Positions?.Count() ?? 0);
                                float offsetX0 = 0f, offsetY0 = 0f;

                                // all points are relative to the original/ first point:
                                if (cell.Positions != null && cell.Positions.Count() > 0) {
                                    var p = cell.Positions[0];
                                    offsetX0 = (float)p.X;
                                    offsetY0 = (float)p.Y;
                                }

                                for (int f = ft; f < n; ++f)
                                {
                                    // Keeps the index f - ft inside Positions. Because n was
                                    // computed from the same count, every frame in the loop
                                    // passes.
                                    if (cell.Positions != null && (f - ft) < cell.Positions.Count())
                                    {
                                        var p = cell.Positions[f - ft];
                                        float x = (float)p.X - offsetX0;
                                        // Y is negated, so a point with a smaller Y than the first
                                        // gets a positive offset. A first point of (100.7, 200.2)
                                        // and a later point of (103.9, 195.0) give x = 3.2 and y =
                                        // 5.2.
                                        float y = -(float)p.Y + offsetY0;
                                        // Coordinates are truncated toward zero, so the example
                                        // offsets are written as 3 and 5, and offsets within one
                                        // unit of the origin print as 0.
                                        lines.Add(String.Format(invariant, "{0}{5}{1}{5}{2}{5}{3}{5}{4}", lineNum, cellDataIndex + 1, f + 1, (int)x, (int)y, tsv));
                                        lineNum++;
                                    }
                                }
                            }
                        }
                        // A recording whose Cells is null writes no file, while one holding only
                        // null cells still writes a file with just the header.
                        var fileName = CleanForFileName(rec.WellName ?? string.Empty, rec.WellId ?? string.Empty);
                        // The path is built with a backslash, and File.WriteAllLines replaces any
                        // existing file of that name.
                        File.WriteAllLines(directory + "\\" + prefix + fileName + "_ibiditracks.txt", lines.ToArray());
                    }
                }
            }
        }

        /// <summary>
        /// Three-column table of each recording's FMIX and FMIY values, with the same
        /// delete-then-write step as the other tables.
        /// </summary>
        protected void createFMICSV(List<TrackRecording> analysisData, string filePath)
        {
            var str = new System.Text.StringBuilder();
            str.Append(String.Format("{0}{1}{2}\r\n", EncloseStringForCSV("Well", true), EncloseStringForCSV("FMI-X"), EncloseStringForCSV("FMI-Y")));
            int nData = analysisData.Count;
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0}{1}{2}\r\n", EncloseStringForCSV(data.WellName ?? string.Empty, true), EncloseStringForCSV(Convert.ToString(data.FMIX)), EncloseStringForCSV(Convert.ToString(data.FMIY))));
                }
            }
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            using (StreamWriter file = new StreamWriter(filePath, true, System.Text.Encoding.UTF8))
            {
                file.Write(str.ToString());
            }
        }

        /// <summary>
        /// Writes three parallel tables, for the mean, standard deviation and standard error of
        /// square displacement, with one row per valid track and one column per step. The longest
        /// track across all recordings sets the column count: if it has 5 positions, columns t1 to
        /// t4 follow Well and Track, and shorter tracks leave their extra columns blank.
        /// </summary>
        protected virtual void createSquareDisplacementCSV(List<TrackRecording> analysisData, string filePathFormat)
        {
            // Create a separate CSV for each of mean, std, and sem, analogous to what q-space
            // does for group comparison:
            Dictionary<string, System.Text.StringBuilder> stats = new Dictionary<string, System.Text.StringBuilder>
            {
                { "mean", new System.Text.StringBuilder() },
                { "std", new System.Text.StringBuilder() },
                { "sem", new System.Text.StringBuilder() }
            };

            // Get max number of time intervals:
            int maxIntervals = 0;
            // Only the first TotalValidCellTracks cells of each recording are considered, capped
            // by the array length. The same limit applies when the rows are written.
            for (int i = 0; i < analysisData.Count; i++)
            {
                if (analysisData[i] is ChemotaxisTrackRecording dataRec)
                {
                    for (int t = 0; t < dataRec.TotalValidCellTracks; t++)
                    {
                        if (dataRec.Cells != null && t < dataRec.Cells.Length)
                        {
                            var cell = dataRec.Cells[t];
                            if (cell != null && cell.Positions != null)
                            {
                                maxIntervals = Math.Max(maxIntervals, cell.Positions.Count());
                            }
                        }
                    }
                }
            }

            // Write header to each stat:
            var str = "";
            str += EncloseStringForCSV("Well", true);
            str += EncloseStringForCSV("Track");
            // Columns start at t1 and stop one short of maxIntervals, because n positions give n -
            // 1 steps. With zero or one position, no step columns are added.
            for (int i = 1; i < maxIntervals; i++)
            {
                str += EncloseStringForCSV(String.Format("t{0}", i));
            }
            str += "\r\n";

            // All three tables share this header.
            stats["mean"].Append(str);
            stats["std"].Append(str);
            stats["sem"].Append(str);

            for (int i = 0; i < analysisData.Count; i++)
            {
                if (analysisData[i] is ChemotaxisTrackRecording dataRec)
                {
                    for (int t = 0; t < dataRec.TotalValidCellTracks; t++)
                    {
                        if (dataRec.Cells != null && t < dataRec.Cells.Length)
                        {
                            var cell = dataRec.Cells[t];
                            if (cell != null)
                            {
                                // Each row is labelled with the recording name and the cell's Id.
                                // For pooled groups that Id is the consecutive number assigned in
                                // combineTreatmentGroups.
                                str = EncloseStringForCSV(dataRec.WellName ?? string.Empty, true);
                                str += EncloseStringForCSV(Convert.ToString(cell.Id));
                                var meanStr = str;
                                var stdStr = str;
                                var semStr = str;

                                // For each interval, add the mean, std, and sem:
                                for (int j = 0; j < maxIntervals - 1; j++)
                                {
                                    // -1 marks a missing value: any statistic left negative,
                                    // whether never set or returned negative, is written as an
                                    // empty cell.
                                    Double mean = -1;
                                    Double std = -1;
                                    Double sem = -1;
                                    // Only the steps the track actually has are requested, so a
                                    // 3-position track fills j = 0 and 1 and leaves the rest
                                    // blank. The track is addressed by its index t in Cells, not
                                    // by its Id.
                                    if (cell.Positions != null && j < cell.Positions.Count() - 1 && dataRec.SquareDisplacement != null)
                                    {
                                        // IntervalData fills mean, std and sem for track t at step
                                        // j through out parameters, replacing the -1 defaults.
                                        dataRec.SquareDisplacement.IntervalData(t, j, out mean, out std, out sem);
                                    }

                                    meanStr += EncloseStringForCSV(mean >= 0 ? Convert.ToString(mean) : "");
                                    stdStr += EncloseStringForCSV(std >= 0 ? Convert.ToString(std) : "");
                                    semStr += EncloseStringForCSV(sem >= 0 ? Convert.ToString(sem) : "");
                                }
                                meanStr += "\r\n";
                                stdStr += "\r\n";
                                semStr += "\r\n";
                                stats["mean"].Append(meanStr);
                                stats["std"].Append(stdStr);
                                stats["sem"].Append(semStr);
                            }
                        }
                    }
                }
            }

            // Each statistic goes to its own file, with the key filling the {0} of the path
            // format.
            foreach (var stat in stats)
            {
                // For the wells this gives Wells_square_displacement_mean.csv, _std.csv and
                // _sem.csv in the images folder.
                var filePath = String.Format(filePathFormat, stat.Key);
                if (File.Exists(filePath))
                {
                    File.Delete(filePath);
                }
                using (StreamWriter file = new StreamWriter(filePath, true, System.Text.Encoding.UTF8))
                {
                    file.Write(stat.Value.ToString());
                }
            }
        }

        /// <summary>
        /// Writes a transposed summary table. The first row names the recordings, and each
        /// following row is one metric, labelled in its first cell, with one value per chemotaxis
        /// recording in the same column order.
        /// </summary>
        protected virtual void createSummaryTableCSV(List<TrackRecording> analysisData, string filePath)
        {
            var str = new System.Text.StringBuilder();
            // The first header cell reads Wells even in the treatment group table.
            str.Append(EncloseStringForCSV("Wells", true));
            int nData = analysisData.Count;
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0}", EncloseStringForCSV(data.WellName ?? string.Empty)));
                }
            }
            str.Append("\r\n");

            str.Append(EncloseStringForCSV("Total tracks", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    // For groups, total tracks are the sums built in combineTreatmentGroups.
                    str.Append(String.Format("{0:000000}", EncloseStringForCSV(Convert.ToString(data.TotalTracks) ?? string.Empty)));
                }
            }
            str.Append("\r\n");

            str.Append(EncloseStringForCSV("Total valid tracks", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0:000000}", EncloseStringForCSV(Convert.ToString(data.TotalValidCellTracks) ?? string.Empty)));
                }
            }
            str.Append("\r\n");

            str.Append(EncloseStringForCSV("Moving cells", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    // A recording without the speed record gives a null count, which
                    // Convert.ToString turns into an empty cell.
                    str.Append(String.Format("{0:000000}", EncloseStringForCSV(Convert.ToString(data.SpeedsExcludingNonMovingCells?.CellCount) ?? string.Empty)));
                }
            }
            str.Append("\r\n");

            str.Append(EncloseStringForCSV("Non-Moving cells", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    // The non-moving count is the difference between the two records: 120 cells
                    // including non-moving and 90 excluding give 30.
                    if (data.SpeedsIncludingNonMovingCells != null && data.SpeedsExcludingNonMovingCells != null)
                    {
                        str.Append(String.Format("{0:000000}", EncloseStringForCSV(Convert.ToString(data.SpeedsIncludingNonMovingCells.CellCount - data.SpeedsExcludingNonMovingCells.CellCount) ?? string.Empty)));
                    }
                    else
                    {
                        str.Append(String.Format("{0:000000}", EncloseStringForCSV(string.Empty)));
                    }
                }
            }
            str.Append("\r\n");

            str.Append(EncloseStringForCSV("Moving cells (%)", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    // Percentage of moving cells, guarded against a zero total: 90 of 120 gives
                    // 75. Missing records or a zero total leave the cell empty.
                    if (data.SpeedsIncludingNonMovingCells != null && data.SpeedsExcludingNonMovingCells != null && data.SpeedsIncludingNonMovingCells.CellCount != 0)
                    {
                        str.Append(String.Format("{0:G4}", EncloseStringForCSV(Convert.ToString(100.0 * data.SpeedsExcludingNonMovingCells.CellCount / data.SpeedsIncludingNonMovingCells.CellCount) ?? string.Empty)));
                    }
                    else
                    {
                        str.Append(String.Format("{0:G4}", EncloseStringForCSV(string.Empty)));
                    }
                }
            }
            str.Append("\r\n");

            // FMI rows come in value, standard deviation and standard error order for X, followed
            // by the same three for Y.
            str.Append(EncloseStringForCSV("FMIx:", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0:F6}", EncloseStringForCSV(Convert.ToString(data.FMIX) ?? string.Empty)));
                }
            }
            str.Append("\r\n");
            str.Append(EncloseStringForCSV("FMIx STD:", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0:F6}", EncloseStringForCSV(Convert.ToString(data.FMIX_STD) ?? string.Empty)));
                }
            }
            str.Append("\r\n");
            str.Append(EncloseStringForCSV("FMIx SEM:", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0:F6}", EncloseStringForCSV(Convert.ToString(data.FMIX_SEM) ?? string.Empty)));
                }
            }
            str.Append("\r\n");
            str.Append(EncloseStringForCSV("FMIy:", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0:F6}", EncloseStringForCSV(Convert.ToString(data.FMIY) ?? string.Empty)));
                }
            }
            str.Append("\r\n");
            str.Append(EncloseStringForCSV("FMIy STD:", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0:F6}", EncloseStringForCSV(Convert.ToString(data.FMIY_STD) ?? string.Empty)));
                }
            }
            str.Append("\r\n");
            str.Append(EncloseStringForCSV("FMIy SEM:", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0:F6}", EncloseStringForCSV(Convert.ToString(data.FMIY_SEM) ?? string.Empty)));
                }
            }
            str.Append("\r\n");
            // Centre-of-mass displacement rows follow the same value, STD and SEM pattern, first
            // for X and then for Y, in micrometres.
            str.Append(EncloseStringForCSV("CoMx (um)", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0:F4}", EncloseStringForCSV(Convert.ToString(data.AvgCenterOfMassDispX) ?? string.Empty)));
                }
            }
            str.Append("\r\n");
            str.Append(EncloseStringForCSV("CoMx STD (um)", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0:F4}", EncloseStringForCSV(Convert.ToString(data.AvgCenterOfMassDispX_STD) ?? string.Empty)));
                }
            }
            str.Append("\r\n");
            str.Append(EncloseStringForCSV("CoMx SEM (um)", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0:F4}", EncloseStringForCSV(Convert.ToString(data.AvgCenterOfMassDispX_SEM) ?? string.Empty)));
                }
            }
            str.Append("\r\n");
            str.Append(EncloseStringForCSV("CoMy (um)", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0:F4}", EncloseStringForCSV(Convert.ToString(data.AvgCenterOfMassDispY) ?? string.Empty)));
                }
            }
            str.Append("\r\n");
            str.Append(EncloseStringForCSV("CoMy STD (um)", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0:F4}", EncloseStringForCSV(Convert.ToString(data.AvgCenterOfMassDispY_STD) ?? string.Empty)));
                }
            }
            str.Append("\r\n");
            str.Append(EncloseStringForCSV("CoMy SEM (um)", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0:F4}", EncloseStringForCSV(Convert.ToString(data.AvgCenterOfMassDispY_SEM) ?? string.Empty)));
                }
            }
            str.Append("\r\n");
            // Speed rows: mean, STD and SEM excluding non-moving cells, then the same three
            // including them. A missing record leaves empty cells.
            str.Append(EncloseStringForCSV("Speed excluding non moving cells MEAN(um/min):", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0:F4}", EncloseStringForCSV(Convert.ToString(data.SpeedsExcludingNonMovingCells?.AveForRecording) ?? string.Empty)));
                }
            }
            str.Append("\r\n");
            str.Append(EncloseStringForCSV("Speed excluding non moving cells STD (um/min):", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0:F4}", EncloseStringForCSV(Convert.ToString(data.SpeedsExcludingNonMovingCells?.StandardDeviation) ?? string.Empty)));
                }
            }
            str.Append("\r\n");
            str.Append(EncloseStringForCSV("Speed excluding non moving cells SEM (um/min):", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0:F4}", EncloseStringForCSV(Convert.ToString(data.SpeedsExcludingNonMovingCells?.StandardErrorOfMean) ?? string.Empty)));
                }
            }
            str.Append("\r\n");
            str.Append(EncloseStringForCSV("Speed including non moving cells MEAN (um/min):", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0:F4}", EncloseStringForCSV(Convert.ToString(data.SpeedsIncludingNonMovingCells?.AveForRecording) ?? string.Empty)));
                }
            }
            str.Append("\r\n");
            str.Append(EncloseStringForCSV("Speed including non moving cells STD (um/min):", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0:F4}", EncloseStringForCSV(Convert.ToString(data.SpeedsIncludingNonMovingCells?.StandardDeviation) ?? string.Empty)));
                }
            }
            str.Append("\r\n");
            str.Append(EncloseStringForCSV("Speed including non moving cells SEM (um/min):", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0:F4}", EncloseStringForCSV(Convert.ToString(data.SpeedsIncludingNonMovingCells?.StandardErrorOfMean) ?? string.Empty)));
                }
            }
            str.Append("\r\n");

            // The velocity rows mirror the speed rows but read the two velocity records instead.
            str.Append(EncloseStringForCSV("Velocity excluding non moving cells MEAN (um/min):", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0:F4}", EncloseStringForCSV(Convert.ToString(data.VelocitiesExcludingNonMovingCells?.AveForRecording) ?? string.Empty)));
                }
            }
            str.Append("\r\n");
            str.Append(EncloseStringForCSV("Velocity excluding non moving cells STD (um/min):", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0:F4}", EncloseStringForCSV(Convert.ToString(data.VelocitiesExcludingNonMovingCells?.StandardDeviation) ?? string.Empty)));
                }
            }
            str.Append("\r\n");
            str.Append(EncloseStringForCSV("Velocity excluding non moving cells SEM (um/min):", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0:F4}", EncloseStringForCSV(Convert.ToString(data.VelocitiesExcludingNonMovingCells?.StandardErrorOfMean) ?? string.Empty)));
                }
            }
            str.Append("\r\n");
            str.Append(EncloseStringForCSV("Velocity including non moving cells MEAN (um/min):", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0:F4}", EncloseStringForCSV(Convert.ToString(data.VelocitiesIncludingNonMovingCells?.AveForRecording) ?? string.Empty)));
                }
            }
            str.Append("\r\n");
            str.Append(EncloseStringForCSV("Velocity including non moving cells STD (um/min):", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0:F4}", EncloseStringForCSV(Convert.ToString(data.VelocitiesIncludingNonMovingCells?.StandardDeviation) ?? string.Empty)));
                }
            }
            str.Append("\r\n");
            str.Append(EncloseStringForCSV("Velocity including non moving cells SEM (um/min):", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0:F4}", EncloseStringForCSV(Convert.ToString(data.VelocitiesIncludingNonMovingCells?.StandardErrorOfMean) ?? string.Empty)));
                }
            }
            str.Append("\r\n");

            // Directness with its STD and SEM, followed by the two accumulated distance totals and
            // the Rayleigh value.
            str.Append(EncloseStringForCSV("Directness:", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0:F4}", EncloseStringForCSV(Convert.ToString(data.Directness) ?? string.Empty)));
                }
            }
            str.Append("\r\n");
            str.Append(EncloseStringForCSV("Directness STD:", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0:F4}", EncloseStringForCSV(Convert.ToString(data.Directness_STD) ?? string.Empty)));
                }
            }
            str.Append("\r\n");
            str.Append(EncloseStringForCSV("Directness SEM:", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0:F4}", EncloseStringForCSV(Convert.ToString(data.Directness_SEM) ?? string.Empty)));
                }
            }
            str.Append("\r\n");

            str.Append(EncloseStringForCSV("Total Distance accumulated (um):", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0:F4}", EncloseStringForCSV(Convert.ToString(data.DistAccumForAllCellsInPositionMicrons) ?? string.Empty)));
                }
            }
            str.Append("\r\n");

            str.Append(EncloseStringForCSV("Euclidean distance accumulated (um)", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0:F4}", EncloseStringForCSV(Convert.ToString(data.EuclidDistForAllCellsInPositionMicrons) ?? string.Empty)));
                }
            }
            str.Append("\r\n");

            str.Append(EncloseStringForCSV("Rayleigh mean:", true));
            for (int i = 0; i < nData; ++i)
            {
                if (analysisData[i] is ChemotaxisTrackRecording data)
                {
                    str.Append(String.Format("{0:F3}", EncloseStringForCSV(Convert.ToString(data.Rayleigh) ?? string.Empty)));
                }
            }
            str.Append("\r\n");

            // Present only when reversals were calculated, so the number of rows in this table
            // depends on the description keyword.
            if (CalcTrajectoryRecersals)
            {
                str.Append(EncloseStringForCSV("Total number of course reversals:", true));
                for (int i = 0; i < nData; ++i)
                {
                    if (analysisData[i] is ChemotaxisTrackRecording data)
                    {
                        str.Append(String.Format("{0:F3}", EncloseStringForCSV(Convert.ToString(data.TotalReversalsCount) ?? string.Empty)));
                    }
                }
                str.Append("\r\n");
            }

            // As in the other writers, the old file is removed before the new one is written.
            if (File.Exists(filePath))
            {
                File.Delete(filePath);
            }
            using (StreamWriter file = new StreamWriter(filePath, true, System.Text.Encoding.UTF8))
            {
                file.Write(str.ToString());
            }
        }
    }
}
