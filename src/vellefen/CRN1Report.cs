/*
 * Computes a calcium-signal report for effector-cell tracks, based on each track's
 * PercentFluoresced series and the frames in which it touches a target cell. The calcium baseline
 * is the mean signal of control recordings, which getAveCalciumSignal builds. CalciumRespAnalysis
 * and isTrueAttack compare against that baseline, so ExtractAllMetrics fills it before it starts
 * the analysis threads. Before analysis, removeShortCellTracks can crop a recording to a maximum
 * duration. combineTreatmentGroups merges matching wells into group recordings with renumbered
 * cells. CreateCharts then removes some base-class charts by title and adds calcium charts, first
 * per cell and then compared across wells or groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;

namespace vellefen
{
    public class CRN1Report : TCellAttackReport
    {
        /// <summary>
        /// Running mean of the per-recording control means; getAveCalciumSignal sets it after each
        /// control recording. It stays 0 until the first control is seen, and then every threshold
        /// built from it is 0.
        /// </summary>
        double AverageFluorescenceLevelInControls;
        /// <summary>
        /// Sum of the per-recording mean signals of the controls seen so far; dividing it by
        /// CountOfControls gives the average above.
        /// </summary>
        double SumFluorescenceLevelInControls;
        /// <summary>
        /// Number of control recordings that getAveCalciumSignal has processed, counting those with
        /// no positive samples.
        /// </summary>
        double CountOfControls;
        /// <summary>
        /// Holds the sum of MaxPathogenCells over control wells until
        /// FinalizeControlTargetCellCounts divides it, and from then on the mean per control well.
        /// </summary>
        double ControlTargetCellCount;
        /// <summary>
        /// Number of control wells added into ControlTargetCellCount; the divisor in
        /// FinalizeControlTargetCellCounts.
        /// </summary>
        double ControlWellCount;
        /// <summary>
        /// Multiplier on the control average that marks a calcium sample as elevated. The literal
        /// is a float widened to double, so the stored value is slightly below 1.3. Example: a
        /// control average of 0.20 gives a threshold of about 0.26.
        /// </summary>
        double FluorescenceIsAttackThreshold = 1.3f;

        public CRN1Report(ExperimentSettings expSet) : base(expSet)
        {
            Name = "CRN1 Report";
        }

        protected override void findControlTargetCellCount(ChemotaxisTrackRecording rec)
        {
            // A well is a control when its name contains "NO AB" or "CTL", compared
            // case-insensitively. Target counts from all control wells are summed here and averaged
            // per control well in FinalizeControlTargetCellCounts.
            if (rec.WellName.ToUpper().Contains("NO AB") || rec.WellName.ToUpper().Contains("CTL"))
            {
                // Raw counts are summed here, so reading ControlTargetCellCount before the
                // finalize step gives a total, not a mean.
                ControlTargetCellCount += rec.MaxPathogenCells;
                ControlWellCount += 1.0;
            }
            
        }

        protected override void FinalizeControlTargetCellCounts()
        {
            // With no control wells the sum stays 0. ComputeCytotoxicity then returns 0 for every
            // interval. Example: control wells with 90, 110 and 100 targets give 300 / 3 = 100.
            if (ControlWellCount > 0)
            {
                ControlTargetCellCount /= ControlWellCount;
            }
        }

        protected override double ComputeCytotoxicity(ChemotaxisTrackRecording rec, int interval)
        {
            // Guards the division below; dividing a double by zero would give infinity or NaN
            // rather than an exception. Nothing clamps the result, so a well with more living
            // targets than the control mean gets a negative value, e.g. 120 against 100 gives
            // -0.2.
            if (ControlTargetCellCount == 0)
            {
                return 0;
            }
            // The fraction of targets lost relative to the mean control well's count. Example: 40
            // living at this interval against 100 per control well gives 1 - 0.4 = 0.6.
            return 1.0 - rec.ApoptoticAnalysisDataFullDuration.PathogenCellsLivingPerInterval[interval] / ControlTargetCellCount;
        }

        protected override string CreateContent()
        {
            return "";
        }

        private bool isInDebugLimits(ChemotaxisTrackRecording.TrackCell tcell)
        {
            if (tcell.Positions[0].X < 836 || tcell.Positions[0].X > 1318 || tcell.Positions[0].Y < 853 || tcell.Positions[0].Y > 1085)
            {
                return false;
            }
            return true;
        }


        /// <summary>
        /// Crops a recording to a maximum duration of 3 hours by default. A "#"-separated attribute
        /// of the form MAX_DURATION_MINUTES=value in the experiment description overrides it.
        /// Tracks that start after the cut are dropped, and tracks that cross it are shortened.
        /// </summary>
        protected override void removeShortCellTracks(ChemotaxisTrackRecording rec)
        {
            double HOURS = 3.0;
            string exp = ExperimentSet.Description;
            if (exp.ToUpper().Contains("MAX_DURATION_MINUTES"))
            {
                // Writes 1 into the shared ExperimentSettings whenever SecondsPerFrame is zero, so
                // later readers such as the per-cell chart time axis see 1 instead of 0.
                if (ExperimentSet.SecondsPerFrame == 0)
                {
                    ExperimentSet.SecondsPerFrame = 1;
                }
                // Example: "X#MAX_DURATION_MINUTES=90#Y" splits into three attributes. The middle
                // one gives ["MAX_DURATION_MINUTES", "90"], so HOURS = 90 / 60 = 1.5. If several
                // attributes match, the last one wins.
                string[] attributes = exp.Split('#');
                try
                {
                    foreach (string attr in attributes)
                    {
                        if (attr.Contains("MAX_DURATION_MINUTES"))
                        {
                            float time_min = 0;
                            var nv = attr.Split('=');
                            // Without exactly one '=', time_min stays 0, so HOURS becomes 0 and
                            // framesInRecording becomes 0. Then no track passes any of the tests
                            // below, and the recording ends up with no cells.
                            if (nv.Length == 2)
                            {
                                // float.Parse uses the current culture. A value it can't parse
                                // throws, and the catch below records the error. HOURS keeps
                                // whatever value it had before the failing attribute.
                                time_min = float.Parse(nv[1].Trim());
                            }
                            HOURS = time_min / 60.0;

                        }
                    }

                }
                catch (Exception exc)
                {
                    // Only the recording's error text changes; processing goes on with the
                    // duration in effect when parsing stopped.
                    rec.Errors += " Error parsing MAX_DURATION_MINUTES. ";
                }
            }

            // Converts the duration to a frame count, truncated by the int cast. Example: 3 hours
            // at 30 seconds between frames gives 10800 / 30 = 360 frames.
            var framesInRecording = (int)(HOURS * 3600 / rec.SecondsBetweenFrames);
            // A recording that already fits inside the limit is left untouched, cells and
            // TotalFrames included.
            if (framesInRecording >= rec.TotalFrames)
            {
                return;
            }
            var validCells = new List<ChemotaxisTrackRecording.TrackCell>();
            
            //removing objects than appear after the desired recording period and cropping existing tracks
            foreach (var tcell in rec.Cells)
            {
                // StartFrame + TotalFrames is the frame just past the track's end, so this keeps
                // tracks that end before the cut, as the same object. A track whose end equals
                // framesInRecording passes none of the three tests and is not added.
                if (tcell.StartFrame + tcell.TotalFrames < framesInRecording)  //before intended end frame
                {
                    validCells.Add(tcell);  
                }
                else if (tcell.StartFrame < framesInRecording && tcell.StartFrame + tcell.TotalFrames > framesInRecording)  //straddles the intended end frame
                {
                    // Builds a shortened copy of a track that crosses the cut. Only the fields
                    // assigned below are carried over; anything else on the track starts from the
                    // defaults of a new TrackCell. Example: StartFrame 350 and TotalFrames 20 with
                    // a cut at 360 keep local frames 0 to 9.
                    ChemotaxisTrackRecording.TrackCell tc = new ChemotaxisTrackRecording.TrackCell();
                    tc.CellType = tcell.CellType;
                    var trackFrames = framesInRecording - tcell.StartFrame;
                    tc.Positions = new ChemotaxisTrackRecording.TrackPointF[trackFrames];
                    tc.PercentFluoresced = new double[trackFrames];
                    tc.StartFrame = tcell.StartFrame;
                    tc.TotalFrames = trackFrames;
                    tc.Id = tcell.Id;
                    for (int x = 0; x < tc.TotalFrames; x++)
                    {
                        tc.Positions[x] = tcell.Positions[x];
                        tc.PercentFluoresced[x] = tcell.PercentFluoresced[x];
                    }
                    validCells.Add(tc);
                }
                else if (tcell.StartFrame < framesInRecording && tcell.StartFrame + tcell.TotalFrames < framesInRecording) //starts before the intended end frame
                {
                    validCells.Add(tcell);
                }
            }
            // The recording now holds only the kept or cropped tracks, and its TotalFrames equals
            // the cut, so later per-frame and per-interval work sees the shorter length.
            rec.Cells = validCells.ToArray();
            rec.TotalFrames = framesInRecording;
        }

        protected override void InitializeNumSecondTCellMustBeInContactWithPathogen()
        {
            // A contact needs no minimum duration here, so any overlap within the contact range
            // counts.
            NumSecondTCellMustBeInContactWithPathogen = 0.0f;
        }
        protected override void InitializeContactRange()
        {
            // Sets the distance, in micrometres as the name gives it, within which an effector
            // counts as in contact with a target.
            ContactRangeUm = 8.0f;
        }

        /// <summary>
        /// Runs the base metrics first, then builds the control calcium baseline one recording at a
        /// time. Next it analyses each valid well on its own thread and joins them all, then
        /// analyses each treatment group the same way. The baseline has to be complete before any
        /// CalciumRespAnalysis thread starts, because those threads read
        /// AverageFluorescenceLevelInControls.
        /// </summary>
        protected override void ExtractAllMetrics()
        {

            base.ExtractAllMetrics();

            var threadList = new List<Thread>();
            // With no treatment-group designators no baseline is built, and
            // AverageFluorescenceLevelInControls keeps its previous value, 0 on a new report.
            if (TreatmentGroupDesignators.Count() > 0)
            {
                var analyses = TreatmentGroupAnalysisData.Values.ToList();
                for (int idx = 0; idx < analyses.Count(); idx++)
                {
                    if (analyses[idx] is CRN1Recording rec && rec.IsValid())
                    {
                        // A group counts as a control when its treatment or its well name contains
                        // "NO AB" or "CTL", compared after upper-casing.
                        if (analyses[idx].Treatment.ToUpper().Contains("NO AB") || analyses[idx].Treatment.ToUpper().Contains("CTL")
                            || analyses[idx].WellName.ToUpper().Contains("NO AB") || analyses[idx].WellName.ToUpper().Contains("CTL"))
                        { 
                            // Called on this thread, not in parallel, because it updates the
                            // report-wide sum and count without locking.
                            getAveCalciumSignal(rec);
                        }
                    }
                }
            }

            
            //well analysis

            for (int idx = 0; idx < WellAnalysisData.Count(); idx++)
            {
                if (WellAnalysisData[idx] is CRN1Recording rec && rec.IsValid())
                {
                    // One thread per valid well. Each thread writes the result fields of its own
                    // recording, and all of them read the shared baseline, which does not change
                    // while they run.
                    Thread t = new Thread(() =>
                    {

                        CalciumRespAnalysis(rec);
                    });
                    threadList.Add(t);
                    t.Start();

                }
            }
            
            // All well threads must finish before the list is reused for the group threads.
            foreach (var t in threadList)
            {
                t.Join();
            }
            // Emptied so that the second join loop waits only on the group threads.
            threadList.Clear();
            if (TreatmentGroupDesignators.Count() > 0)
            {
                var analyses = TreatmentGroupAnalysisData.Values.ToList();
                for (int idx = 0; idx < analyses.Count(); idx++)
                {
                    // The as-cast yields null for entries that are not CRN1Recording; they go to
                    // the else branch with an empty path in the message and no error text.
                    var rec = analyses[idx] as CRN1Recording;
                    if (rec != null && rec.IsValid())
                    { 
                        Thread t = new Thread(() =>
                        {

                            CalciumRespAnalysis(rec);
                        });
                        threadList.Add(t);
                        t.Start();

                    }
                    else
                    {
                        Console.WriteLine("Skipping invalid recording: " + rec?.FilePath);
                        if (rec != null)
                        {
                            // Records the skip on the recording itself so that it shows among that
                            // recording's errors.
                            rec.Errors += string.Format("Error (position: {0}) skipping invalide recording: ", rec.WellName);
                        }

                    }

                }
                // Group results are complete once this loop ends, and CreateCharts reads them.
                foreach (var t in threadList)
                {
                    t.Join();
                }
            }
        }

        

        /// <summary>
        /// Replaces TreatmentGroupAnalysisData with one combined recording per designator that
        /// matched at least one well. Designators with no matching well get no entry.
        /// </summary>
        public override void combineTreatmentGroups()
        {
            //create combined metrics
            TreatmentGroupAnalysisData = new Dictionary<string, TrackRecording>();
            var seriesData = new Dictionary<string, List<CRN1Recording>>();
            var seriesCellCount = new Dictionary<string, int>();
            foreach (var designator in TreatmentGroupDesignators)
            {
                for (int idx = 0; idx < WellAnalysisData.Count; idx++)
                {
                    if (WellAnalysisData[idx] is CRN1Recording well)
                    {
                        // A well joins a group when its Treatment equals the designator or its
                        // upper-cased WellName contains the designator. One well can therefore
                        // join several groups and appear in each.
                        if (well.Treatment == designator || well.WellName.ToUpper().Contains(designator))
                        {
                            if (!seriesData.ContainsKey(designator))
                            {
                                seriesData[designator] = new List<CRN1Recording>();
                                seriesCellCount[designator] = 0;
                            }
                            seriesData[designator].Add(well);
                            // The running cell total sizes the combined Cells array below, so
                            // every copied cell has a slot.
                            seriesCellCount[designator] += well.Cells.Count();
                        }
                    }

                }

            }
            foreach (var Entry in seriesData)
            {
                if (!TreatmentGroupAnalysisData.ContainsKey(Entry.Key))
                {
                    // Starts from a copy built on the group's first well, then gives it the group
                    // name, a fresh 8-character id, an empty cell array of the summed size, and
                    // zeroed calcium totals.
                    ChemotaxisTrackRecording r = new CRN1Recording(Entry.Value[0])
                    {
                        WellName = Entry.Key,
                        WellId = Guid.NewGuid().ToString().Substring(0, 8),
                        Cells = new ChemotaxisTrackRecording.TrackCell[seriesCellCount[Entry.Key]],
                        TotalCaliumReponse = 0,
                        Total1stDerivativeCaliumReponse = 0
                    };
                    // Every group uses the smallest interval count among all recordings, so the
                    // per-interval arrays of different groups line up.
                    r.IntervalCount = MinimumIntervalCountInAllRecordings;
                    TreatmentGroupAnalysisData[Entry.Key] = r;
                    if (TreatmentGroupAnalysisData[Entry.Key].CombinedWells == null)
                    {
                        TreatmentGroupAnalysisData[Entry.Key].CombinedWells = new List<string>();
                    }
                    foreach (var rec in Entry.Value)
                    {
                        // Keeps the names of the member wells so the group can be traced back to
                        // them.
                        TreatmentGroupAnalysisData[Entry.Key].CombinedWells.Add(rec.WellName);
                    }
                }

                {
                    var rec = TreatmentGroupAnalysisData[Entry.Key] as CRN1Recording;
                    if (rec != null)
                    {
                        // keyIdx runs across all member wells, so cell Ids become 0 to n-1 in
                        // order. Example: wells with 3 and 2 cells produce Ids 0 to 4.
                        int keyIdx = 0;
                        foreach (CRN1Recording well in Entry.Value)
                        {
                            // Track counters are summed over the member wells.
                            rec.TotalTracks += well.TotalTracks;
                            rec.TotalValidCellTracks += well.TotalValidCellTracks;
                            for (int cell = 0; cell < well.Cells.Count(); cell++)
                            {
                                // Each cell is copied through the TrackCell copy constructor
                                // before its Id is rewritten.
                                rec.Cells[keyIdx] = new ChemotaxisTrackRecording.TrackCell(well.Cells[cell]);
                                rec.Cells[keyIdx].Id = keyIdx++;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Applies the list overload to every list in the dictionary, which edits the lists in
        /// place; the dictionary's keys themselves are not changed.
        /// </summary>
        private void RemoveSomeChartsFromBaseClass(Dictionary<string, List<ChartInfo>> chartsDict)
        {
            foreach (var key in chartsDict.Keys)
            {
                RemoveSomeChartsFromBaseClass(chartsDict[key]);
            }
        }

        /// <summary>
        /// Removes every chart whose title contains one of the listed phrases, compared in lower
        /// case. Matches are collected first, because removing from a List while a foreach runs
        /// over it throws InvalidOperationException.
        /// </summary>
        private void RemoveSomeChartsFromBaseClass(List<ChartInfo> charts)
        {
            var chartsToRemove = new List<ChartInfo>();
            foreach (var chart in charts)
            {
                // A title that matches several phrases is added more than once. The later Remove
                // calls find nothing and return false, which does no harm.
                if (chart.Title.ToLower().Contains("Kill Count".ToLower()))
                {
                    chartsToRemove.Add(chart);
                }
                if (chart.Title.ToLower().Contains("Cell Death".ToLower()))
                {
                    chartsToRemove.Add(chart);
                }
                if (chart.Title.ToLower().Contains("Targets Killed".ToLower()))
                {
                    chartsToRemove.Add(chart);
                }
                if (chart.Title.ToLower().Contains("Visible Effector Cells over Time".ToLower()))
                {
                    chartsToRemove.Add(chart);
                }
                if (chart.Title.ToLower().Contains("Dead of Disappeared Target Cells".ToLower()))
                {
                    chartsToRemove.Add(chart);
                }
                if (chart.Title.ToLower().Contains("Visible Target Cells over time".ToLower()))
                {
                    chartsToRemove.Add(chart);
                }
                if (chart.Title.ToLower().Contains("Effector to Target Cell Ratio".ToLower()))
                {
                    chartsToRemove.Add(chart);
                }
                if (chart.Title.ToLower().Contains("Percent of effector cells in synapse over time".ToLower()))
                {
                    chartsToRemove.Add(chart);
                }
                if (chart.Title.ToLower().Contains("histogram of all visible serial synapse".ToLower()))
                {
                    chartsToRemove.Add(chart);
                }
                if (chart.Title.ToLower().Contains("total calcium signal normalized".ToLower()))
                {
                    chartsToRemove.Add(chart);
                }
                if (chart.Title.ToLower().Contains("percent active effector cells".ToLower()))
                {
                    chartsToRemove.Add(chart);
                }
                if (chart.Title.ToLower().Contains("absolute synapse count over time".ToLower()))
                {
                    chartsToRemove.Add(chart);
                }
                if (chart.Title.ToLower().Contains("visble living target cells over time".ToLower()))
                {
                    chartsToRemove.Add(chart);
                }

                // These two titles come from base-class properties rather than fixed text.
                if (chart.Title.ToLower().Contains(AvePathogensKilledPerAllTCell_Chart_Title.ToLower()))
                {
                    chartsToRemove.Add(chart);
                }
                if (chart.Title.ToLower().Contains(AvePathogensKilledPerActiveTCell_Chart_Title.ToLower()))
                {
                    chartsToRemove.Add(chart);
                }
                if (chart.Title.ToLower().Contains("Killing Efficiency".ToLower()))
                {
                    chartsToRemove.Add(chart);
                }
            }
            // List.Remove takes out the first equal entry, so each matched chart leaves the list.
            foreach (var chart in chartsToRemove)
            {
                charts.Remove(chart);
            }
        }
        /// <summary>
        /// Lets the base class build its charts, makes sure every output collection exists, and
        /// removes the unwanted base charts. It then adds the calcium charts for wells and, when
        /// groups exist, for groups.
        /// </summary>
        protected override void CreateCharts()
        {
            base.CreateCharts();
            // These empty collections keep the Add and Remove calls below from throwing on null.
            if (ChartsToCSV == null)
            {
                ChartsToCSV = new List<ChartInfo>();
            }
            if (ReportStaticChartFiles == null)
            {
                ReportStaticChartFiles = new List<string>();
            }
            if (ReportDynamicCharts == null)
            {
                ReportDynamicCharts = new List<ChartInfo>();
            }
            if (WellMetricStaticChartFiles == null)
            {
                WellMetricStaticChartFiles = new Dictionary<string, List<string>>();
            }
            if (WellMetricDynamicCharts == null)
            {
                WellMetricDynamicCharts = new Dictionary<string, List<ChartInfo>>();
            }
            RemoveSomeChartsFromBaseClass(ReportDynamicCharts);
            RemoveSomeChartsFromBaseClass(WellMetricDynamicCharts);
            // Well charts go to the report's summary list and to the per-well chart dictionary,
            // with no file prefix.
            CreateCalciumRespReportCharts(WellAnalysisData, "Wells", ReportDynamicCharts, WellMetricDynamicCharts, "");
            if (TreatmentGroupAnalysisData != null)
            {
                var data = new List<TrackRecording>();
                // The foreach casts each value to CRN1Recording, so a value of another type would
                // throw InvalidCastException.
                foreach (CRN1Recording r in TreatmentGroupAnalysisData.Values)
                {
                    TrackRecording r2 = r;
                    r2.Data = r.Data;
                    data.Add(r2);
                }
                RemoveSomeChartsFromBaseClass(ReportTreatmentGroupDynamicCharts);
                RemoveSomeChartsFromBaseClass(TreatmentGroupMetricDynamicCharts);

                // Group charts use the "Conditions" axis title and go into the separate
                // treatment-group collections.
                CreateCalciumRespReportCharts(data, "Conditions", ReportTreatmentGroupDynamicCharts, TreatmentGroupMetricDynamicCharts, "treatment_groups_");
            }
        }
        /// <summary>
        /// Produces one series with one point per recording, named after the well, showing
        /// TCellsAboveAverageIntensity as a percentage with zero error.
        /// </summary>
        private List<ChartData.ChartDataSeries> convertTCellsAboveAverageIntensityToSeries(List<TrackRecording> analysisData, string chartTitle)
        {
            var ret = new List<ChartData.ChartDataSeries>();
            var serie = new ChartData.ChartDataSeries();
            serie.Name = chartTitle;
            serie.DataPoints = new ChartData.ChartDataPoint[analysisData.Count()];
            int idx = 0;
            foreach (CRN1Recording res in analysisData)
            {
                serie.DataPoints[idx] = new ChartData.ChartDataPoint();
                serie.DataPoints[idx].Name = res.WellName;
                serie.DataPoints[idx].Y = res.TCellsAboveAverageIntensity * 100;
                serie.DataPoints[idx++].YError = 0;

            }
            ret.Add(serie);
            return ret;
        }

        /// <summary>
        /// Produces one point per recording from CalciumResponseHistogramUpperValueSum, scaled to a
        /// percentage. Example: an upper sum of 0.42 plots as 42.
        /// </summary>
        private List<ChartData.ChartDataSeries> convertSumUpperHistogramToSeries(List<TrackRecording> analysisData, string chartTitle)
        {
            var ret = new List<ChartData.ChartDataSeries>();
            var serie = new ChartData.ChartDataSeries();
            serie.Name = chartTitle;
            serie.DataPoints = new ChartData.ChartDataPoint[analysisData.Count()];
            int idx = 0;
            foreach (CRN1Recording res in analysisData)
            {
                serie.DataPoints[idx] = new ChartData.ChartDataPoint();
                serie.DataPoints[idx].Name = res.WellName;
                serie.DataPoints[idx].Y = res.CalciumResponseHistogramUpperValueSum * 100;
                serie.DataPoints[idx++].YError = 0;

            }
            ret.Add(serie);
            return ret;
        }
        /// <summary>
        /// Produces one series per recording. X is the lower edge of each bin (0, 0.05, ... 0.95),
        /// and Y is that bin's share of contact samples as a percentage. The final bin, index 20,
        /// is not plotted.
        /// </summary>
        private List<ChartData.ChartDataSeries> convertCalciumResponseHistogramToSeries(List<TrackRecording> analysisData)
        {
            var ret = new List<ChartData.ChartDataSeries>();
            foreach (var r in analysisData)
            {
                if (r is CRN1Recording rec)
                {
                    var serie = new ChartData.ChartDataSeries();
                    ret.Add(serie);
                    serie.Name = rec.WellName;
                    serie.DataPoints = new ChartData.ChartDataPoint[rec.CalciumResponseHistogram.Length-1];
                    for (int y = 0; y < rec.CalciumResponseHistogram.Length-1; y++)
                    {
                        serie.DataPoints[y] = new ChartData.ChartDataPoint();
                        serie.DataPoints[y].Y = rec.CalciumResponseHistogram[y] * 100;
                        serie.DataPoints[y].X = rec.CalciumResponseHistogramBinValues[y];

                    }
                }
            }

            return ret;
        }
        /// <summary>
        /// Produces one point per recording from the normalized in-contact calcium total, as a
        /// percentage.
        /// </summary>
        private List<ChartData.ChartDataSeries> convertTotalCalciumResponseInProxcimityToSeries(List<TrackRecording> analysisData, string chartTitle)
        {
            var ret = new List<ChartData.ChartDataSeries>();
            var serie = new ChartData.ChartDataSeries();
            serie.Name = chartTitle;
            serie.DataPoints = new ChartData.ChartDataPoint[analysisData.Count()];
            int idx = 0;
            foreach (CRN1Recording res in analysisData)
            {
                serie.DataPoints[idx] = new ChartData.ChartDataPoint();
                serie.DataPoints[idx].Name = res.WellName;
                serie.DataPoints[idx].Y = res.TotalCaliumReponseInProxcimity * 100;
                serie.DataPoints[idx++].YError = 0;

            }
            ret.Add(serie);
            return ret;
        }

        /// <summary>
        /// Produces one point per recording from the whole-recording calcium total, as a
        /// percentage.
        /// </summary>
        private List<ChartData.ChartDataSeries> convertTotalCalciumResponseToSeries(List<TrackRecording> analysisData, string chartTitle)
        {
            var ret = new List<ChartData.ChartDataSeries>();
            var serie = new ChartData.ChartDataSeries();
            serie.Name = chartTitle;
            serie.DataPoints = new ChartData.ChartDataPoint[analysisData.Count()];
            int idx = 0;
            foreach (CRN1Recording res in analysisData)
            {
                serie.DataPoints[idx] = new ChartData.ChartDataPoint();
                serie.DataPoints[idx].Name = res.WellName;
                serie.DataPoints[idx].Y = res.TotalCaliumReponse*100;
                serie.DataPoints[idx++].YError = 0;

            }
            ret.Add(serie);
            return ret;
        }
        /// <summary>
        /// Produces one series per recording with one point per interval. X is the end of the
        /// interval in hours: with 1800-second intervals, index 0 plots at 0.5 and index 1 at 1.0.
        /// </summary>
        private List<ChartData.ChartDataSeries> convertTotalCaliumReponseInProxcimityTimeToSeries(List<TrackRecording> analysisData)
        {
            var ret = new List<ChartData.ChartDataSeries>();
            foreach (var r in analysisData)
            {
                if (r is CRN1Recording rec)
                {
                    var serie = new ChartData.ChartDataSeries();
                    ret.Add(serie);
                    serie.Name = rec.WellName;
                    serie.DataPoints = new ChartData.ChartDataPoint[rec.TotalCaliumReponseInProxcimityTime.Length];
                    for (int y = 0; y < rec.TotalCaliumReponseInProxcimityTime.Length; y++)
                    {
                        serie.DataPoints[y] = new ChartData.ChartDataPoint();
                        serie.DataPoints[y].Y = rec.TotalCaliumReponseInProxcimityTime[y] * 100;
                        serie.DataPoints[y].X = (y + 1) * ExperimentSet.EvaluationIntervalSeconds / 3600.0;

                    }
                }
            }

            return ret;
        }
        /// <summary>
        /// Same time axis as the in-contact series, plotting the per-interval correlation sum from
        /// CalciumRespAnalysis scaled by 100.
        /// </summary>
        private List<ChartData.ChartDataSeries> convertTotalCorrelationOverTimeToSeries(List<TrackRecording> analysisData)
        {
            var ret = new List<ChartData.ChartDataSeries>();
            foreach (var r in analysisData)
            {
                if (r is CRN1Recording rec)
                {
                    var serie = new ChartData.ChartDataSeries();
                    ret.Add(serie);
                    serie.Name = rec.WellName;
                    serie.DataPoints = new ChartData.ChartDataPoint[rec.ProxcimityCorrelation.Length];
                    for (int y = 0; y < rec.ProxcimityCorrelation.Length; y++)
                    {
                        serie.DataPoints[y] = new ChartData.ChartDataPoint();
                        serie.DataPoints[y].Y = rec.ProxcimityCorrelation[y] * 100;
                        serie.DataPoints[y].X = (y + 1) * ExperimentSet.EvaluationIntervalSeconds / 3600.0;

                    }
                }
            }

            return ret;
        }
        /// <summary>
        /// Same time axis again, plotting per interval the above-threshold signal in contact,
        /// scaled by 100.
        /// </summary>
        private List<ChartData.ChartDataSeries> convertTCellsAboveAverageIntensityTimeToSeries(List<TrackRecording> analysisData)
        {
            var ret = new List<ChartData.ChartDataSeries>();
            foreach (var r in analysisData)
            {
                if (r is CRN1Recording rec)
                {
                    var serie = new ChartData.ChartDataSeries();
                    ret.Add(serie);
                    serie.Name = rec.WellName; 
                    serie.DataPoints = new ChartData.ChartDataPoint[rec.TCellsAboveAverageIntensityTime.Length];
                    for (int y = 0; y < rec.TCellsAboveAverageIntensityTime.Length; y++)
                    {
                        serie.DataPoints[y] = new ChartData.ChartDataPoint();
                        serie.DataPoints[y].Y = rec.TCellsAboveAverageIntensityTime[y]*100;
                        serie.DataPoints[y].X = (y + 1) * ExperimentSet.EvaluationIntervalSeconds / 3600.0;

                    }
                }
            }

            return ret;
        }
        /// <summary>
        /// Adds six comparison charts across recordings, each to both the CSV export list and the
        /// summary list, in this order. The order is the order in which they appear in both lists.
        /// </summary>
        private void CreateCalciumRespComparisonCharts(List<TrackRecording> wellAnalysisData, string seriesTitle, List<ChartInfo> summaryCharts, Dictionary<string, List<ChartInfo>> wellCharts, string prefix)
        {
            string chartTitle = "Total Calcium Signal in Proxcimity, Normalized";
            var series = convertTotalCalciumResponseInProxcimityToSeries(wellAnalysisData, chartTitle);
            var data = new ChartData(series);
            data.Series[0].SetDataPointsVisible(ChartData.MAKE_VISIBLE.FIRST_ELEMENT);

            var chartInfo = new ChartInfo(new ChartData(series), chartTitle)
            {
                Type = ChartInfo.ChartType.Column,
                XAxisTitle = seriesTitle,
                YAxisTitle = "Calcium Signal %",
                LegendVisible = true,
                SeriesColors = CustomChartColors,
                Width = 900,
                Height = 600,
                FileNamePrefix = seriesTitle
            };
            ChartsToCSV.Add(chartInfo);
            summaryCharts.Add(chartInfo);
           
            series = convertTotalCaliumReponseInProxcimityTimeToSeries(wellAnalysisData); 
            data = new ChartData(series);
            data.SetDataSeriesVisible(ChartData.MAKE_VISIBLE.FIRST_ELEMENT);
            chartInfo = new ChartInfo(data, "Total Calcium Signal Over Time, Normalized")
            {
                Type = ChartInfo.ChartType.Line,
                XAxisTitle = "Hours",
                YAxisTitle = "Calcium Signal %",
                LegendVisible = true,
                SeriesColors = CustomChartColors,
                Width = 900,
                Height = 600,
                FileNamePrefix = seriesTitle
            };
            ChartsToCSV.Add(chartInfo);
            summaryCharts.Add(chartInfo);


            series = convertTCellsAboveAverageIntensityTimeToSeries(wellAnalysisData);
            data = new ChartData(series);
            data.SetDataSeriesVisible(ChartData.MAKE_VISIBLE.FIRST_ELEMENT);

            chartInfo = new ChartInfo(data, "Effector Cells Above Average Intensity Over Time, Normalized")
            {
                Type = ChartInfo.ChartType.Line,
                XAxisTitle = "Hours",
                YAxisTitle = "% of effectors",
                LegendVisible = true,
                SeriesColors = CustomChartColors,
                Width = 900,
                Height = 600,
                FileNamePrefix = seriesTitle
            };
            ChartsToCSV.Add(chartInfo);
            summaryCharts.Add(chartInfo);



            series = convertTotalCorrelationOverTimeToSeries(wellAnalysisData);
            data = new ChartData(series);
            data.SetDataSeriesVisible(ChartData.MAKE_VISIBLE.FIRST_ELEMENT);

            chartInfo = new ChartInfo(data, "Total Correlation of Proxcimity and Calcium Activity, Normalized")
            {
                Type = ChartInfo.ChartType.Line,
                XAxisTitle = "Hours",
                YAxisTitle = "Value",
                LegendVisible = true,
                SeriesColors = CustomChartColors,
                Width = 900,
                Height = 600,
                FileNamePrefix = seriesTitle
            };
            ChartsToCSV.Add(chartInfo);
            summaryCharts.Add(chartInfo);
            
            // Scatter of the calcium histogram, with one series per recording.
            series = convertCalciumResponseHistogramToSeries(wellAnalysisData);
            data = new ChartData(series);
            data.SetDataSeriesVisible(ChartData.MAKE_VISIBLE.FIRST_ELEMENT);

            chartInfo = new ChartInfo(data, "Histogram of Calcium Intensity")
            {
                Type = ChartInfo.ChartType.Scatter,
                XAxisTitle = "Calcium Singal",
                YAxisTitle = "Percent of all Samples" ,
                LegendVisible = true,
                SeriesColors = CustomChartColors,
                Width = 900,
                Height = 600,
                FileNamePrefix = seriesTitle
            };
            ChartsToCSV.Add(chartInfo);
            summaryCharts.Add(chartInfo);

            // The plotted value is the sum of histogram bins from index 6 upward, which
            // CalciumRespAnalysis computes.
            chartTitle = "Percent of Effector Samples Above Median Calcium Signal";
            series = convertSumUpperHistogramToSeries(wellAnalysisData, chartTitle);
            data = new ChartData(series);
            data.Series[0].SetDataPointsVisible(ChartData.MAKE_VISIBLE.FIRST_ELEMENT);

            chartInfo = new ChartInfo(data, chartTitle)
            {
                Type = ChartInfo.ChartType.Column,
                XAxisTitle = seriesTitle,
                YAxisTitle = "% Above Median",
                LegendVisible = true,
                SeriesColors = CustomChartColors,
                Width = 900,
                Height = 600,
                FileNamePrefix = seriesTitle
            };
            ChartsToCSV.Add(chartInfo);
            summaryCharts.Add(chartInfo);
        }

        protected override bool DoCreateAttackMovies()
        {
            // Turns off attack-movie creation for this report.
            return false;
        }

        /// <summary>
        /// Converts the event's global start and stop frames into indexes inside the track and
        /// rejects events that fall outside it at either end. It reports an attack when any frame
        /// in the inclusive range reaches the threshold. Example: a track starting at frame 100
        /// with an event over 110 to 115 checks local frames 10 to 15.
        /// </summary>
        protected override bool isTrueAttack(ChemotaxisTrackRecording.TrackCell tcell, ChemotaxisTrackRecording.TrackCell.AttackEvent attackEvent, ChemotaxisTrackRecording rec)
        {
            var startFrame = attackEvent.StartFrameGT - tcell.StartFrame;
            var endFrame = attackEvent.StopFrameGT - tcell.StartFrame;
            if (startFrame < 0 || startFrame >= tcell.TotalFrames)
            {
                return false;
            }
            if (endFrame < 0 || endFrame >= tcell.TotalFrames)
            {
                return false;
            }
            
            for (int i = startFrame; i <= endFrame; i++)
            {
                // Uses greater-or-equal against 1.3 times the control average. Example: a control
                // average of 0.20 makes a sample of 0.27 qualify.
                if (tcell.PercentFluoresced[i]>= FluorescenceIsAttackThreshold * AverageFluorescenceLevelInControls)
                {
                    return true;
                }
            }
            return false;
            
        }

        /// <summary>
        /// Averages a control recording's positive calcium samples across all of its effector
        /// tracks, then adds that mean to the report-wide running mean. Zero and negative samples
        /// are left out. Each control weighs the same however many samples it has. Example: control
        /// means of 0.2 and 0.4 give 0.3.
        /// </summary>
        protected override void getAveCalciumSignal(ChemotaxisTrackRecording r)
        {
            if (!(r is CRN1Recording rec))
            {
                // A recording of another type returns before the control count grows, so it
                // doesn't dilute the average.
                return;
            }
            double ave = 0;
            double sampleCount = 0;
            CountOfControls += 1.0;
            for (int i = 0; i < rec.TCellsTracks.Count; i++)
            {
                var tcell = rec.TCellsTracks[i];

                for (int fr = 0; fr < tcell.PercentFluoresced.Length; fr++)
                {
                    if (tcell.PercentFluoresced[fr] > 0)
                    {
                        ave += tcell.PercentFluoresced[fr];
                        sampleCount += 1;
                    }

                }

                
            }
            // A control with no positive samples adds 0 to the sum while still adding 1 to the
            // count, which pulls the average down.
            if (sampleCount > 0)
            {
                ave /= sampleCount;
            }
            
            SumFluorescenceLevelInControls += ave;
            AverageFluorescenceLevelInControls = SumFluorescenceLevelInControls / CountOfControls;
          
        }

        /// <summary>
        /// For one recording, builds per-track derivative, contact and correlation arrays. It sums
        /// calcium over the whole recording and over contact frames, and bins the contact samples
        /// into a 20-bin histogram. It then normalizes these totals by track and interval counts.
        /// It reads AverageFluorescenceLevelInControls, so the control baseline has to be set
        /// first.
        /// </summary>
        protected override void CalciumRespAnalysis(ChemotaxisTrackRecording r)
        {
            try
            {
                double AttackCount = 0;
                if (!(r is CRN1Recording rec))
                {
                    return;
                }
                rec.TotalCaliumReponse = 0;
                // The per-interval arrays are sized from IntervalCount, which also bounds the
                // frame loop below.
                rec.TCellsAboveAverageIntensityTime = new double[rec.IntervalCount];
                rec.TotalCaliumReponseInProxcimityTime = new double[rec.IntervalCount];
                rec.TotalCaliumReponseInProxcimityTimeCellCount = new double[rec.IntervalCount];
                rec.ProxcimityCorrelation = new double[rec.IntervalCount];
                int numberOfHistogramBins = 20;
                int totalHistogramCounts = 0;
                double histBinRange = (double)1.0 / numberOfHistogramBins;
                // 21 entries: bin edges 0, 0.05, ..., 1.0. The extra last bin takes samples from
                // 1.0 up to just below 1.05.
                rec.CalciumResponseHistogramBinValues = new double[numberOfHistogramBins + 1];
                rec.CalciumResponseHistogram = new double[numberOfHistogramBins + 1];
                for (int idx=0; idx<rec.CalciumResponseHistogramBinValues.Count(); idx++)
                {
                    rec.CalciumResponseHistogramBinValues[idx] = idx * histBinRange;
                }

                for (int i = 0; i < rec.TCellsTracks.Count; i++)
                {
                    var tcell = rec.TCellsTracks[i];
                    
                    //compute sum of calcium response acros cells and frames for whole recording
                    for (int fr = 0; fr < tcell.PercentFluoresced.Length; fr++)
                    {
                        rec.TotalCaliumReponse += tcell.PercentFluoresced[fr];
                        
                    }
                    //compute first derivative
                    tcell.firstDerivative = new double[tcell.PercentFluoresced.Length];
                    tcell.firstDerivative[0] = 0;
                    for (int fr = 1; fr < tcell.PercentFluoresced.Length; fr++)
                    {
                        // Absolute frame-to-frame change, with frame 0 fixed at 0. Example: 0.30
                        // then 0.42 gives 0.12.
                        tcell.firstDerivative[fr] = Math.Abs(tcell.PercentFluoresced[fr] - tcell.PercentFluoresced[fr - 1]);
                    }
                    //identify frames where cell is in contact with a pathogen
                    tcell.contact = new double[tcell.PercentFluoresced.Length];
                    // Marks 1 in the contact mask for each local frame whose global frame lies
                    // inside any contact event, with both ends included. Overlapping events simply
                    // mark the same frames again.
                    if (tcell.ContactEvents != null && tcell.ContactEvents.Count > 0)
                    {
                        for (int c = 0; c < tcell.ContactEvents.Count; c++)
                        {
                            var startFrame = tcell.ContactEvents[c].StartFrameGT;
                            var endFrame = tcell.ContactEvents[c].StopFrameGT;
                            for (int fr = 0; fr < tcell.PercentFluoresced.Length; fr++)
                            {
                                var fgt = fr + tcell.StartFrame;
                                if (fgt >= startFrame && fgt <= endFrame)
                                {
                                    tcell.contact[fr] = 1;
                                }
                            }
                        }
                    }

                    

                    //compute correlation between calcium response and contact
                    tcell.correlation = new double[tcell.PercentFluoresced.Length];
                    bool hasContact = false;
                    for (int fr = 0; fr < tcell.PercentFluoresced.Length; fr++)
                    {
                        var globalFrame = tcell.StartFrame + fr;
                        // Maps the global frame to an evaluation interval. The loop stops at the
                        // first frame whose interval lies past the arrays, and the rest of that
                        // track is skipped.
                        var interv = getInterval(rec, globalFrame);
                        if (interv >= rec.IntervalCount)
                        {
                            break;
                        }

                        // From here on only frames in contact contribute to the contact totals,
                        // the histogram and the movie cell list.
                        if (tcell.contact[fr] == 1)
                        {
                            rec.TotalCaliumReponseInProxcimity += tcell.PercentFluoresced[fr];
                            try
                            {
                                // A failure here is logged with the array sizes and the frame, and
                                // the loop carries on with the next statements.
                                rec.TotalCaliumReponseInProxcimityTime[interv] += tcell.PercentFluoresced[fr];
                            }
                            catch (Exception exc)
                            {
                                Console.WriteLine(exc);
                                Console.WriteLine($"TotalCaliumReponseInProxcimityTime.Len={rec.TotalCaliumReponseInProxcimityTime.Length}," +
                                    $"tcell.PercentFluoresced.Len={tcell.PercentFluoresced.Length}," +
                                    $"globalFrame={globalFrame}, x={fr} ");
                            }
                            // Counts the contact samples per interval.
                            rec.TotalCaliumReponseInProxcimityTimeCellCount[interv]++;
                            hasContact = true;
                            // Uses strictly greater than 1.3 times the control average. Samples
                            // above it add their full value to both the overall and the
                            // per-interval sums.
                            if (tcell.PercentFluoresced[fr] > FluorescenceIsAttackThreshold * AverageFluorescenceLevelInControls)
                            {
                                rec.TCellsAboveAverageIntensity += tcell.PercentFluoresced[fr];
                                rec.TCellsAboveAverageIntensityTime[interv] += tcell.PercentFluoresced[fr];
                            }
                            // The signal above the control average plus the absolute rate of
                            // change, floored at 0. Example: 0.35 - 0.20 + 0.05 = 0.20, while 0.15
                            // - 0.20 + 0.01 gives -0.04, which becomes 0.
                            tcell.correlation[fr] = tcell.PercentFluoresced[fr] - AverageFluorescenceLevelInControls + tcell.firstDerivative[fr];
                            if (tcell.correlation[fr] < 0)
                            {
                                tcell.correlation[fr] = 0;
                            }
                            rec.ProxcimityCorrelation[interv] += tcell.correlation[fr];
                            //save pathogen contact data makeMovieOnThisCell
                            var binIdx = (int)((tcell.PercentFluoresced[fr]) / histBinRange);
                            rec.CalciumResponseHistogram[binIdx]++;
                            totalHistogramCounts++;
                            // Keeps up to 30 distinct contacting tracks.
                            // CreateCalciumRespPerConditionCharts draws one chart for each of
                            // them.
                            if (!rec.makeMovieOnThisCell.Contains(tcell) && rec.makeMovieOnThisCell.Count() < 30)
                            {
                                
                                rec.makeMovieOnThisCell.Add(tcell);
                            }
                            
                        }

                    }
                    // AttackCount is the number of tracks with at least one contact frame before
                    // the interval cutoff.
                    if (hasContact)
                    {
                        AttackCount++;
                    }

                }
                // Turns the counts into fractions that sum to 1. Bins from index 6 upward cover
                // samples of 0.30 and above, and their sum is the upper value plotted in the
                // comparison charts.
                if (totalHistogramCounts > 0)
                {
                    for (int idx = 0; idx < rec.CalciumResponseHistogram.Length; idx++)
                    {
                        rec.CalciumResponseHistogram[idx] /= totalHistogramCounts;
                        

                    }
                    for (int idx = 6; idx < rec.CalciumResponseHistogram.Length; idx++)
                    {
                        rec.CalciumResponseHistogramUpperValueSum += rec.CalciumResponseHistogram[idx];

                    }
                }
                    if (rec.TCellsTracks.Count > 0)
                {
                    // Averages the total over tracks and intervals. Example: a sum of 8 over 10
                    // tracks and 4 intervals gives 0.2. Without any tracks the total is set to 0.
                    rec.TotalCaliumReponse /= rec.TCellsTracks.Count * rec.IntervalCount;
                }
                else
                {
                    rec.TotalCaliumReponse = 0;
                }
                // The overall contact totals are divided by contacting tracks times intervals. The
                // per-interval arrays are divided by contacting tracks only. With no contacting
                // tracks all of them stay as raw sums.
                if (AttackCount > 0)
                {
                    rec.TCellsAboveAverageIntensity /= AttackCount * rec.IntervalCount;
                    rec.TotalCaliumReponseInProxcimity /= AttackCount * rec.IntervalCount;
                    for (int i = 0; i < rec.TotalCaliumReponseInProxcimityTime.Count(); i++)
                    {
                        rec.TotalCaliumReponseInProxcimityTime[i] /= AttackCount;
                        rec.TCellsAboveAverageIntensityTime[i] /= AttackCount;
                        rec.ProxcimityCorrelation[i] /= AttackCount;
                    }
                }
            }
            catch (Exception exc)
            {
                // Any exception ends the analysis of this recording, with only a console message,
                // and leaves whatever values were already written.
                Console.WriteLine(exc);
            }

        }

        /// <summary>
        /// For every track kept in makeMovieOnThisCell, builds one line chart with four series:
        /// signal, rate of change, contact mask and correlation. Each chart is added to the
        /// recording's entry in wellCharts, keyed by WellId and created when missing, and to the
        /// CSV list.
        /// </summary>
        private void CreateCalciumRespPerConditionCharts(TrackRecording wellAnalysisData, string seriesTitle, List<ChartInfo> summaryCharts, Dictionary<string, List<ChartInfo>> wellCharts, string prefix)
        {
            if (!(wellAnalysisData is CRN1Recording rec))
            {
                return;
            }
            
            foreach (ChemotaxisTrackRecording.TrackCell tcell in rec.makeMovieOnThisCell)
            {
                var series1 = new List<ChartData.ChartDataSeries>();

                var innerSeries = new ChartData.ChartDataSeries();
                innerSeries.Visible = true;
                innerSeries.DataPoints = new ChartData.ChartDataPoint[tcell.PercentFluoresced.Length];
                innerSeries.Name = "Calcium Signal %";
                for (int fr = 0; fr < tcell.PercentFluoresced.Length; fr++)
                {
                    innerSeries.DataPoints[fr] = new ChartData.ChartDataPoint();
                    innerSeries.DataPoints[fr].Y = (tcell.PercentFluoresced[fr]);
                    // X is minutes since the track's own first frame, not since the start of the
                    // recording. Example: 30 seconds per frame puts local frame 4 at 2 minutes.
                    innerSeries.DataPoints[fr].X = (float)(ExperimentSet.SecondsPerFrame * fr) / 60;

                }
                series1.Add(innerSeries);
                innerSeries = new ChartData.ChartDataSeries();
                innerSeries.Visible = true;
                innerSeries.DataPoints = new ChartData.ChartDataPoint[tcell.PercentFluoresced.Length];
                innerSeries.Name = "calcium rate of change";
                // Point 0 is written by hand as 0, matching firstDerivative[0], and the loop
                // starts at frame 1.
                innerSeries.DataPoints[0] = new ChartData.ChartDataPoint();
                innerSeries.DataPoints[0].Y = 0;
                innerSeries.DataPoints[0].X = (float)(ExperimentSet.SecondsPerFrame * 0) / 60;
                for (int fr = 1; fr < tcell.PercentFluoresced.Length; fr++)
                {
                    innerSeries.DataPoints[fr] = new ChartData.ChartDataPoint();
                    innerSeries.DataPoints[fr].Y = (tcell.firstDerivative[fr]);
                    innerSeries.DataPoints[fr].X = (float)(ExperimentSet.SecondsPerFrame * fr) / 60;

                }
                series1.Add(innerSeries);
                innerSeries = new ChartData.ChartDataSeries();
                innerSeries.Visible = true;
                innerSeries.DataPoints = new ChartData.ChartDataPoint[tcell.PercentFluoresced.Length];
                innerSeries.Name = "in-contact";
                for (int fr = 0; fr < tcell.PercentFluoresced.Length; fr++)
                {
                    innerSeries.DataPoints[fr] = new ChartData.ChartDataPoint();
                    // The contact series is 0 or 1, so it marks on the same axis when the cell
                    // touched a target.
                    innerSeries.DataPoints[fr].Y = (tcell.contact[fr]);
                    innerSeries.DataPoints[fr].X = (float)(ExperimentSet.SecondsPerFrame * fr) / 60;

                }
                series1.Add(innerSeries);
                innerSeries = new ChartData.ChartDataSeries();
                innerSeries.Visible = true;
                innerSeries.DataPoints = new ChartData.ChartDataPoint[tcell.PercentFluoresced.Length];
                innerSeries.Name = "Correlation";
                for (int fr = 0; fr < tcell.PercentFluoresced.Length; fr++)
                {
                    innerSeries.DataPoints[fr] = new ChartData.ChartDataPoint();
                    innerSeries.DataPoints[fr].Y = (tcell.correlation[fr]);
                    innerSeries.DataPoints[fr].X = (float)(ExperimentSet.SecondsPerFrame * fr) / 60;
                }
                series1.Add(innerSeries);

                var chartInfo1 = new ChartInfo(new ChartData(series1), "Calcium Response over Time" + " cell ID: " + tcell.Id)
                {
                    Type = ChartInfo.ChartType.Line,
                    XAxisTitle = "Minutes",
                    YAxisTitle = "Cells",
                    LegendVisible = true,
                    SeriesColors = CustomChartColors,
                    Width = 900,
                    Height = 600,
                    FileNamePrefix = seriesTitle
                };
                if (!wellCharts.ContainsKey(rec.WellId))
                {
                    wellCharts[rec.WellId] = new List<ChartInfo>();
                }
                wellCharts[rec.WellId].Add(chartInfo1);
                ChartsToCSV.Add(chartInfo1);
            }
        }
        /// <summary>
        /// Draws the per-cell charts for each recording and then the comparison charts across all
        /// of them. Both read the fields that CalciumRespAnalysis filled, so they need that
        /// analysis first.
        /// </summary>
        private void CreateCalciumRespReportCharts(List<TrackRecording> analysisData, string seriesTitle, List<ChartInfo> summaryCharts, Dictionary<string, List<ChartInfo>> wellCharts, string prefix)
        {
            foreach (var wellAnalysisData in analysisData)
            {
                CreateCalciumRespPerConditionCharts(wellAnalysisData, seriesTitle, summaryCharts, wellCharts, prefix);
            }

            //The below charts are summary plots showing comparisons between treatment conditions (wells or treatment groups)
            CreateCalciumRespComparisonCharts(analysisData, seriesTitle, summaryCharts, wellCharts, prefix);
        }
    }
}
