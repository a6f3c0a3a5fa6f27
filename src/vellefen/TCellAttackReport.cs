using MathNet.Numerics;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading;
using static vellefen.ChemotaxisTrackRecording;
using static vellefen.ChemotaxisTrackRecording.TrackCell;

namespace vellefen
{
    /// <summary>
    /// Killing-assay report built on FullChemotaxisReport. It turns off several base outputs with
    /// empty overrides, adds the effector/target analysis pipeline, and exposes virtual hooks for
    /// the contact range, required contact time, chart toggles, control target counts and
    /// cytotoxicity. Subclasses override these hooks to change thresholds or the charts that
    /// appear.
    /// </summary>
    public class TCellAttackReport : FullChemotaxisReport
    {
        /// <summary>
        /// Chart titles double as lookup keys: getKESummaryCharts picks summary charts by comparing
        /// ChartInfo.Title with these constants. Changing the text of a title therefore changes
        /// which charts reach the KE summary. KE_Chart_Title is used for both the column and the
        /// bubble KE chart, so both of them match.
        /// </summary>
        protected const string AvePathogensKilledPerAllTCell_Chart_Title = "Average Number Targets Killed per All Visible Effector Cells";
        protected const string AvePathogensKilledPerActiveTCell_Chart_Title = "Average Number Targets Killed per Visible Active Effector Cells";
        protected const string Effective_Attacks_Ratio_Total_T_Cells_Chart_Title = "Histogram of Effective Visible Serial Synapse - Percent of Effectors vs Kill Count";
        protected const string Attacks_Ratio_Total_T_Cells_Chart_Title = "Histogram of All Visible Serial Synapse - Percent of Effectors vs Attack Count";
        protected const string Histogram_of_Time_to_Cell_Death_Chart_Title = "Histogram Synapse Time to Cell Death";
        protected const string Living_Pathogen_Cells_Normalized_in_Interval_Chart_Title = "Living Target Cells Normalized over Time";
        protected const string KE_Chart_Title = "Killing Efficiency";
        protected const string KE_Bubble_Chart_Title = "Killing Efficiency";
        protected const string Cytotoxicity_Chart_Title = "Cytotoxicity - Percent of Targets Apoptotic";

        private enum KE_DURATION
        {
            FULL_DURATION,
            SHORT_DURATION
        }
        /// <summary>
        /// Contact threshold in micrometres. findActualContactAttacks divides it by
        /// ExperimentSet.MicronsPerPixel so it can be compared with pixel distances between
        /// positions. For example, 20 µm at 0.5 µm per pixel gives 40 pixels. The value is
        /// reassigned by InitializeContactRange at the start of every findActualContactAttacks
        /// call, so a value set from outside is replaced unless a subclass overrides the
        /// initializer.
        /// </summary>
        public double ContactRangeUm
        {
            get;
            set;
        }
        /// <summary>
        /// Virtual hook called at the start of findActualContactAttacks. The default puts the
        /// contact range at 20 µm; subclasses override it to change the threshold before contacts
        /// are searched.
        /// </summary>
        protected virtual void InitializeContactRange()
        {
            ContactRangeUm = 20.0f;
        }
        /// <summary>
        /// Time in seconds an effector must stay within ContactRangeUm of a target before a contact
        /// is promoted to an attack event. The accumulated contact time must strictly exceed this
        /// value. Like ContactRangeUm, it is reset by its initializer on every
        /// findActualContactAttacks call.
        /// </summary>
        public float NumSecondTCellMustBeInContactWithPathogen
        {
            get;
            set;
        }
        /// <summary>
        /// Default contact time is 30 minutes (1800 s). With 60 s between frames, the 31st
        /// consecutive in-range frame brings the contact total to 1860 s and is the first to
        /// qualify.
        /// </summary>
        protected virtual void InitializeNumSecondTCellMustBeInContactWithPathogen()
        {
            NumSecondTCellMustBeInContactWithPathogen = 30.0f * 60.0f;
        }
        /// <summary>
        /// When false, CreateCharts skips base.CreateCharts and only makes sure the chart
        /// collections exist, so only the killing charts built here are produced.
        /// </summary>
        protected bool ChemotaxisChartsIncluded = false;

        public List<string> KESummaryTreatmentGroupChartFiles
        {
            get;
            protected set;
        } = new List<string>();
        /// <summary>
        /// Filled by getKESummaryCharts with the charts whose titles match the KE summary titles.
        /// It is appended to, never cleared here.
        /// </summary>
        public List<ChartInfo> KESummaryTreatmentGroupCharts
        {
            get;
            protected set;
        } = new List<ChartInfo>();

        /// <summary>
        /// Every chart created by this class is appended here. CreateCSV writes one CSV per entry
        /// before calling the base CSV step.
        /// </summary>
        protected List<ChartInfo> ChartsToCSV
        {
            get;
            set;
        } = new List<ChartInfo>();

        /// <summary>
        /// Threshold used by checkIfOnlyOneTypeOfCell. A well is treated as single-type when one
        /// peak cell count divided by the other exceeds this value; for example, 120 targets
        /// against 10 effectors gives 12, which exceeds 10.
        /// </summary>
        protected double RatioForSingleCultureWell = 10;

        /// <summary>
        /// Radius in micrometres within which associateAttackersAndTargets opens an in-range event
        /// between an effector and a target. It is also written into each target's
        /// MaxAttackDistance, which CreateCharts passes to the radar chart.
        /// </summary>
        private readonly float MaxRadarRangeUm = 80f;

        /// <summary>
        /// Set only by ExperimentSet.Description containing "PATHOGEN_TETHERED" in
        /// ExtractAllMetrics, and never reset to false afterwards. When true,
        /// getApoptoticBodiesInterval stops counting dead-marked targets as living, and the
        /// net-death figure adds the dead-marked count.
        /// </summary>
        private bool PathogenTethered = false;
        public TCellAttackReport(ExperimentSettings spec) : base(spec) {
            Name = "Killing Efficiency Assay Report";
        }

        /// <summary>
        /// Recomputes MinimumFramesInAllRecordings from a time limit in hours. The default limit is
        /// taken from the frame count of the first recording, rounded to whole evaluation intervals
        /// minus one. For example, 360 s frames, 100 frames and a 3600 s interval give 36000/3600 =
        /// 10 intervals, minus 1 is 9, so 9 h. A "TIME_LIMIT_HOURS=value" token in the description
        /// overrides this default.
        /// </summary>
        protected override void AdjustMininumFrames()
        {
            // Nothing to adjust without recordings.
            if (WellAnalysisData == null || WellAnalysisData.Count() == 0)
                return;

            // With fewer than 3 frames the recordings are left as they are.
            if (MinimumFramesInAllRecordings < 3)
                return;

            double maxTime = (WellAnalysisData[0].SecondsBetweenFrames * MinimumFramesInAllRecordings/this.ExperimentSet.EvaluationIntervalSeconds - 1) * this.ExperimentSet.EvaluationIntervalSeconds / 3600;

            // The description is upper-cased and split on '#'. A piece such as
            // "TIME_LIMIT_HOURS=6" splits on '=' into exactly two parts and sets the limit to 6 h.
            // A piece with more or fewer '=' parts is ignored, and a non-numeric right side makes
            // double.Parse throw.
            var delimitedByHash = ExperimentSet.Description.ToUpper().Split('#');
            foreach( var s in delimitedByHash)
            {
                if (s.Contains("TIME_LIMIT_HOURS"))
                {
                    var t =  s.Split('=');
                    if( t.Length == 2)
                    {
                        maxTime= double.Parse(t[1]);
                    }
                }
            }
            // A limit of zero or less leaves the frame counts unchanged.
            if (maxTime > 0)
            {
                foreach (var rec in WellAnalysisData)
                {
                    var recording = rec as ChemotaxisTrackRecording;
                    // The frame count is derived from each recording's own frame spacing, so after
                    // the loop MinimumFramesInAllRecordings reflects the last recording. With a 9
                    // h limit and 360 s frames this gives 9 / 0.1, roughly 90 frames.
                    MinimumFramesInAllRecordings = (int)(maxTime / (rec.SecondsBetweenFrames / 3600.0) );
                    if( recording != null)
                    {
                        // Chemotaxis recordings also get the new frame count, and end-frame
                        // trimming is switched off (NumEndFramesToIgnore = 0), so the tail-copy
                        // steps in later methods do nothing for them.
                        recording.MinFramesAllRecordings = MinimumFramesInAllRecordings;
                        recording.NumEndFramesToIgnore = 0;
                    }
                }
                
            }
        }

        //excludes the kill rate because this is the base class.
        protected override string CreateContent()
        {
            // Returns an empty body, so this report contributes no text content.
            string content = "";

            return content;
        }

        /// <summary>
        /// Stores the minimum track duration directly on the experiment settings. ExtractAllMetrics
        /// passes 0, so removeShortCellTracks keeps every track whose computed duration is not
        /// negative.
        /// </summary>
        protected override void SetMinimumTrackDurationSeconds(int seconds)
        {
            this.ExperimentSet.MinTrackDurationSeconds = seconds;
            return;
        }
        /// <summary>
        /// The track CSV, square-displacement CSV and mean-square-displacement chart overrides have
        /// empty bodies, so those base outputs are not produced for this report.
        /// </summary>
        protected override void createTracksCSV(List<TrackRecording> analysisData, String directory, string prefix = "")
        {
        }
        protected  override void createSquareDisplacementCSV(List<TrackRecording> analysisData, String filePathFormat)
        {
        }
        protected override void createMeanSquareDisplacementCharts(MakeReportCharts charting, List<TrackRecording> recordings)
        {
        }

        //Fill the array of target cells in the ApoptoticAnalysisData of each recording
        protected void getApoptoticBodiesInterval(ChemotaxisTrackRecording rec)
        {

            // Resets the per-interval arrays to IntervalCount zeros, so counts from an earlier run
            // do not carry over. Only the pathogen analysis arrays are cleared here;
            // MaxPathogenCells and GlobalFrameIndexAtPeakPathogens on the recording are compared
            // against below without being reset.
            rec.ApoptoticAnalysisDataFullDuration.PathogenCellsLivingPerInterval = Enumerable.Repeat(0, rec.IntervalCount).ToArray();
            rec.ApoptoticAnalysisDataFullDuration.PathogenCellsLivingPerInterval = Enumerable.Repeat(0, rec.IntervalCount).ToArray();
            rec.ApoptoticAnalysisDataFullDuration.RatioOfTcellsToPathogensInterval = Enumerable.Repeat(0.0, rec.IntervalCount).ToArray();
            rec.ApoptoticAnalysisDataFullDuration.NetTargetCellDeathPerInterval = Enumerable.Repeat(0, rec.IntervalCount).ToArray();
            rec.ApoptoticAnalysisDataFullDuration.PathogenTrackExistsButIsMarkedDeadPerInterval = Enumerable.Repeat(0, rec.IntervalCount).ToArray();
            int maxPathogenCellCounts = 0;

            ChemotaxisTrackRecording.TrackCell[] cellArray = rec.Cells;
            if (cellArray != null)
            {
                int cellCount = cellArray.Length;
                for (int interval = 0; interval < rec.IntervalCount; interval++)
                {
                    int startFrame = this.getFrameIndexFromInterval(rec, interval);
                    int pathogenTally = 0;

                    for (int i = 0; i < cellCount; i++)
                    {
                        ChemotaxisTrackRecording.TrackCell tc = cellArray[i];
                        if (tc != null)
                        {
                            if (tc.CellExistsAtGlobalFrameIndex(startFrame))
                            {
                                if (tc.CellType?.ToUpper() == "PATHOGEN")
                                {
                                    pathogenTally++;
                                    if (pathogenTally > maxPathogenCellCounts)
                                    {
                                        maxPathogenCellCounts = pathogenTally;
                                    }
                                }
                            }
                        }
                    }
                }
            }
            if (cellArray != null)
            {
                // For each target track, and each interval in which the track exists at the
                // interval's start frame, the loop walks that interval's frames. The first frame
                // that maps to a valid position decides the counts for that track in that
                // interval; every branch below ends with break, so a track adds at most one to
                // each per-interval counter.
                for (int i = 0, sz = cellArray.Length; i < sz; i++)
                {
                    ChemotaxisTrackRecording.TrackCell tc = cellArray[i];
                    if (tc != null)
                    {
                        string cellType = tc.CellType?.ToUpper().Trim();
                        for (int interval = 0; interval < rec.IntervalCount; interval++)
                        {
                            int startFrame = this.getFrameIndexFromInterval(rec, interval);

                            if (tc.CellExistsAtGlobalFrameIndex(startFrame))
                            {
                                if (cellType == "PATHOGEN")
                                {
                                    int firstFrame = startFrame;
                                    // The window is from the interval's start frame up to one
                                    // frame before the next interval's start. nextFrame is the
                                    // following interval's start, used to see whether the track
                                    // continues.
                                    int lastFrame = this.getFrameIndexFromInterval(rec, interval + 1) - 1;
                                    int nextFrame = this.getFrameIndexFromInterval(rec, interval + 1);
                                    TrackPointF[] pointArray = tc.Positions;
                                    if (pointArray != null)
                                    {
                                        for (int globalFrameIndex = firstFrame; globalFrameIndex <= lastFrame; globalFrameIndex++)
                                        {
                                            int frameIndex = tc.GetCellFrameIndexFromGlobalFrameIndex(globalFrameIndex);
                                            if (frameIndex >= 0 && frameIndex < pointArray.Length)
                                            {
                                                // if a cell doesn't exist in the frame after lastFrame, mark it as dead, as cell has left the field of view.
                                                if ((interval < rec.IntervalCount - 1) && !tc.CellExistsAtGlobalFrameIndex(nextFrame))
                                                {
                                                    pointArray[frameIndex].IsDead = true;
                                                }
                                                // A dead-marked position sets WasKilled on the track
                                                // and adds one to the dead count for this interval.
                                                if( pointArray[frameIndex].IsDead)
                                                {
                                                    tc.WasKilled = true;
                                                    rec.ApoptoticAnalysisDataFullDuration.PathogenTrackExistsButIsMarkedDeadPerInterval[interval]++;
                                                }
                                                // When targets are tethered, only positions not
                                                // marked dead count as living. Without tethering,
                                                // the final else counts the track as living whether
                                                // or not the position is marked dead, so the living
                                                // count equals the number of target tracks present.
                                                if (!pointArray[frameIndex].IsDead && PathogenTethered)
                                                {
                                                    rec.ApoptoticAnalysisDataFullDuration.PathogenCellsLivingPerInterval[interval]++;
                                                    break; // if track not dead, and one cell is tethered, assume all cell are tethered
                                                }
                                                else if (PathogenTethered)
                                                {
                                                    break;
                                                }
                                                else
                                                {
                                                    rec.ApoptoticAnalysisDataFullDuration.PathogenCellsLivingPerInterval[interval]++;
                                                    break;
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
            if (cellArray != null)
            {
                
                // Counts target tracks whose WasKilled flag is set. Despite the per-interval
                // wording of its name, AccumulatedPathogenTrackExistsButIsMarkedDeadPerInterval is
                // a single running total. It is incremented on top of whatever value it already
                // had, and CreateKEs copies it into each KE record's MaxDead.
                for (int i = 0; i < cellArray.Length; i++)
                {
                    ChemotaxisTrackRecording.TrackCell tc = cellArray[i];
                    if (tc != null)
                    {
                        if (tc.CellType?.ToUpper().Trim() == "PATHOGEN")
                        {
                            if( tc.WasKilled)
                            {
                                rec.ApoptoticAnalysisDataFullDuration.AccumulatedPathogenTrackExistsButIsMarkedDeadPerInterval++;
                            }
                        }

                    }
                }

            }

            // Finds the interval with the most living targets and records its start frame. The
            // strict > keeps the earliest interval on a tie. If no interval exceeds the value
            // MaxPathogenCells already holds, neither field changes.
            for (int interval = 0; interval < rec.IntervalCount; interval++)
            {
                int startFrame = this.getFrameIndexFromInterval(rec, interval);
                if (rec.ApoptoticAnalysisDataFullDuration.PathogenCellsLivingPerInterval[interval] > rec.MaxPathogenCells)
                {
                    rec.MaxPathogenCells = rec.ApoptoticAnalysisDataFullDuration.PathogenCellsLivingPerInterval[interval];
                    rec.GlobalFrameIndexAtPeakPathogens = startFrame;
                }
            }
            // determine if Pathogen Count is decreasing. (often when T-cells are absent, the pathogen count increases.)
            if (rec.IntervalCount >= 2 && rec.IntervalCount > rec.NumEndFramesToIgnore)
            {
                var xdata = new double[rec.IntervalCount - rec.NumEndFramesToIgnore];
                var ydata = new double[rec.IntervalCount - rec.NumEndFramesToIgnore];

                for (int i = 0; i < xdata.Count(); i++)
                {
                    xdata[i] = i;
                    ydata[i] = rec.ApoptoticAnalysisDataFullDuration.PathogenCellsLivingPerInterval[i];
                }
                var fit = MathNet.Numerics.Fit.Line(xdata, ydata);
                if (fit.Item2 < 0) // only if slope < 0)
                {
                    rec.PathogenTrendIsDown = true;
                }
                else
                {
                    rec.PathogenTrendIsDown = false;
                }
            }

            // Net target death per interval is the peak living count minus the interval's living
            // count, clamped at 0. The frame loop only checks whether any frame of the interval
            // lies at or after the peak frame, and then breaks after one write. Intervals that end
            // before the peak stay at 0. For example, a peak of 50 and 40 living gives 10, or 10
            // plus the dead-marked count when tethered.
            for (int interval = 0; interval < rec.IntervalCount; interval++)
            {
                int startTimeSeconds = (int)this.getTimeInSecondsFromInterval(rec, interval);
                int startFrame = this.getFrameIndexFromInterval(rec, interval);
                int frameCount = this.getFrameIndexFromInterval(rec, interval + 1) - 1;

                for (int globalFrameIndex = startFrame; globalFrameIndex <= frameCount; globalFrameIndex++)
                {
                    if (globalFrameIndex >= rec.GlobalFrameIndexAtPeakPathogens)
                    {
                        if( PathogenTethered)
                        {
                            var d = rec.MaxPathogenCells - rec.ApoptoticAnalysisDataFullDuration.PathogenCellsLivingPerInterval[interval];
                            if (d < 0) d = 0;
                            rec.ApoptoticAnalysisDataFullDuration.NetTargetCellDeathPerInterval[interval] = d+ rec.ApoptoticAnalysisDataFullDuration.PathogenTrackExistsButIsMarkedDeadPerInterval[interval];
                            break;

                        }
                        else
                        {
                            var d = rec.MaxPathogenCells - rec.ApoptoticAnalysisDataFullDuration.PathogenCellsLivingPerInterval[interval];
                            if (d < 0) d = 0;
                            rec.ApoptoticAnalysisDataFullDuration.NetTargetCellDeathPerInterval[interval] = d;
                        }

                        break;
                    }
                }
            }

            // remove annomalies in data caused by saturated cells at the end of the toggle video.
            var xcount = rec.IntervalCount;
            // Overwrites the last NumEndFramesToIgnore intervals with the values of the last kept
            // interval, and sets their net death to 0. For example, with 20 intervals and 2 to
            // ignore, indexes 19 and 18 copy index 17.
            if ( rec.IntervalCount > rec.NumEndFramesToIgnore)
            {
                for (int i = 0; i < rec.NumEndFramesToIgnore; i++)
                {
                    rec.ApoptoticAnalysisDataFullDuration.PathogenCellsLivingPerInterval[xcount - 1 - i] = rec.ApoptoticAnalysisDataFullDuration.PathogenCellsLivingPerInterval[xcount - 1 - rec.NumEndFramesToIgnore];
                    rec.ApoptoticAnalysisDataFullDuration.NetTargetCellDeathPerInterval[xcount - 1 - i] = 0;
                    rec.ApoptoticAnalysisDataFullDuration.PathogenTrackExistsButIsMarkedDeadPerInterval[xcount - 1 - i] = rec.ApoptoticAnalysisDataFullDuration.PathogenTrackExistsButIsMarkedDeadPerInterval[xcount - 1 - rec.NumEndFramesToIgnore];
                    rec.ApoptoticAnalysisDataFullDuration.PathogenCellsLivingPerInterval[xcount - 1 - i] = rec.ApoptoticAnalysisDataFullDuration.PathogenCellsLivingPerInterval[xcount - 1 - rec.NumEndFramesToIgnore];
                }
            }
            
        }


        /// <summary>
        /// Counts, per interval, the effector tracks present in the frame window that starts at the
        /// interval's start frame and spans interval seconds divided by frame seconds (at least one
        /// frame). It also tracks the peak count, the average count, the minimum count, and a rate
        /// of change between the peak and the minimum. It reads TCellsTracks, so countTCellTracks
        /// must run first.
        /// </summary>
        protected virtual void countTCellsInIntervals(ChemotaxisTrackRecording rec)
        {
            int minInterval = 0;
            int maxInterval = 0;
            rec.TCellsPerInterval = Enumerable.Repeat(0, rec.IntervalCount).ToArray();
            var cells = rec.TCellsTracks;
            for (int interval = 0; interval < rec.IntervalCount; interval++)
            {
                if (cells != null)
                {
                    for (int i = 0; i < cells.Count; i++)
                    {
                        int startFrame = this.getFrameIndexFromInterval(rec, interval);
                        int interval_frame_count = (int)(this.ExperimentSet.EvaluationIntervalSeconds / rec.SecondsBetweenFrames);
                        if (interval_frame_count < 1)
                        {
                            interval_frame_count = 1;
                        }
                        int startFrameGT = startFrame;
                        int endFrameGT = startFrameGT + interval_frame_count;
                        TrackCell tc = cells[i];
                        if (tc != null)
                        {
                            if (tc.CellExistsBetweenGlobalFrameIndexes(startFrameGT, endFrameGT))
                            {
                                rec.TCellsPerInterval[interval]++;
                                // MaxTCells is not reset here, so maxInterval only moves when a
                                // count exceeds the value MaxTCells already holds. The strict >
                                // keeps the first interval that reaches the peak.
                                if (rec.TCellsPerInterval[interval] > rec.MaxTCells)
                                {
                                    rec.MaxTCells = rec.TCellsPerInterval[interval];
                                    maxInterval = interval;
                                }
                            }
                        }
                    }
                    // AveTCells is summed onto its current value and then divided by
                    // IntervalCount, giving the mean count per interval when it starts at zero.
                    rec.AveTCells += rec.TCellsPerInterval[interval];
                }
            }
            rec.AveTCells = rec.AveTCells / rec.IntervalCount;

            // remove annomalies in data caused by saturated cells at the end of the toggle video.
            var xcount = rec.IntervalCount;
            // The same end trimming as for target counts: the last NumEndFramesToIgnore intervals
            // copy the last kept interval. This runs before the minimum is taken, so the copied
            // tail can be the minimum.
            if (rec.IntervalCount > rec.NumEndFramesToIgnore)
            {
                for (int i = 0; i < rec.NumEndFramesToIgnore; i++)
                {
                    rec.TCellsPerInterval[xcount - 1 - i] = rec.TCellsPerInterval[xcount - 1 - rec.NumEndFramesToIgnore];
                }
            }
            // The minimum is searched from int.MaxValue, so the first interval always sets it. The
            // strict < keeps the earliest minimum.
            rec.MinTCells = int.MaxValue;
            for (int interval = 0; interval < rec.IntervalCount; interval++)
            {
                if (rec.TCellsPerInterval[interval] < rec.MinTCells)
                {
                    rec.MinTCells = rec.TCellsPerInterval[interval];
                    minInterval = interval;
                }
            }

            // Hours between the peak and the minimum interval. For example, a peak of 30 at
            // interval 10, a minimum of 10 at interval 2 and 1800 s intervals give 8 × 0.5 = 4 h,
            // so the rate is 20 / 4 = 5 cells per hour. When both fall in the same interval, n is
            // 0 and the double division yields infinity or NaN instead of throwing. If the minimum
            // comes after the peak, n and the rate are negative.
            double n = (maxInterval - minInterval) * (double)this.ExperimentSet.EvaluationIntervalSeconds / 3600.0;
            rec.TCellRateOfExpansion = (rec.MaxTCells - rec.MinTCells)/n;
        }

        /// <summary>
        /// Sums the per-frame fluorescence area (in µm²) from the interval's start frame up to, but
        /// not including, its end frame. Frames past the end of the list are skipped. It returns 0
        /// when the recording's Data is not an XMLChemotaxisTrackingFile.
        /// </summary>
        private double getRedSurfaceAreaInInterval(ChemotaxisTrackRecording rec, int interval)
        {
            XMLChemotaxisTrackingFile xmlChemotaxisTrackingFile = rec.Data as XMLChemotaxisTrackingFile;
            if( xmlChemotaxisTrackingFile == null)
            {
                return 0;
            }
            int startFrame = getStartFrame(rec, interval);
            int endFrame = getEndFrame(rec, interval);
            double totalArea = 0;
            for(int i = startFrame; i < endFrame; i++)
            { 
                if( i < xmlChemotaxisTrackingFile.totalfluorescenceAreaPerFrameUm.Count())
                   totalArea += xmlChemotaxisTrackingFile.totalfluorescenceAreaPerFrameUm[i];
            }
            return totalArea;

        }
        /// <summary>
        /// Builds one KillingEfficiancy record from the last point of the fitted cytotoxicity line
        /// and appends it to data.KEs. If the fit list is empty, no record is added, and the KE
        /// chart builders later skip this recording with a "missing KE" message.
        /// </summary>
        private void CreateKEs(ChemotaxisTrackRecording rec, ChemotaxisTrackRecording.ApoptoticAnalysisData data)
        {   
            int count = data.PathogenApoptoicCellsNormalizedPerIntervalLinFit.Count();
            if( count < 1)
            {
                return;
            }
            int maxPathogenCellCounts = rec.MaxPathogenCells;

            // refine the final KE calculation by using the linear fit of the normalized pathogen cell counts, and calculating the duration from the start to the end of the linear fit.
            // KE duration in h, data.PathogenApoptoicCellsNormalizedPerInterval[count-1].X is in seconds, so convert to hours
            // KE dead cell count is the Y value of the last point in the linear fit, multiplied by the peak pathogen cell count in this well.
            double coefficentDelayTime = 12.0;
            // The multiplier in the KE formula is 12, or 5 for this assay type. The values are
            // used as given.
            if (this.ExperimentSet.AssayType == AssayType.RELIANCE_2023_MP4_CHEMOTAXIS_NEW)
            {
                coefficentDelayTime = 5.0;
            }
            // The fit's X values are seconds from the first interval, so the last X over 3600 is
            // the fitted duration in hours. Its Y is a cytotoxicity fraction; multiplying by the
            // peak living-target count turns it into a number of dead targets. For example, X =
            // 14400 s gives 4 h, and Y = 0.5 with a peak of 100 gives 50 dead.
            double KEdurationInHours = data.PathogenApoptoicCellsNormalizedPerIntervalLinFit[count - 1].X /3600.0f;
            double KEdeadCellCount = data.PathogenApoptoicCellsNormalizedPerIntervalLinFit[count - 1].Y * maxPathogenCellCounts;

            ChemotaxisTrackRecording.KillingEfficiancy k = new ChemotaxisTrackRecording.KillingEfficiancy();
            k.killingDuration = KEdurationInHours;
            if (data.KEs == null)
            {
                data.KEs = new List<ChemotaxisTrackRecording.KillingEfficiancy>();
            }
            data.KEs.Add(k);
            // The outer loop repeats the same assignments for each fit point. The values left
            // after the loop come from the last point, so IntervalAtPeak is the last X divided by
            // the evaluation interval: for example, 14400 / 3600 = 4.
            for (int i = 0; i < count; i++)
            {
                foreach (var ke in data.KEs)
                {
                    ke.MaxDead = data.AccumulatedPathogenTrackExistsButIsMarkedDeadPerInterval;
                    ke.IntervalAtPeak = (int)((float)data.PathogenApoptoicCellsNormalizedPerIntervalLinFit[i].X / (float)ExperimentSet.EvaluationIntervalSeconds);
                }
            }

            foreach (var ke in data.KEs)
            {
                // Wells with only one cell type, no effectors in the first interval, or a zero
                // duration get placeholder values: duration 0.001 h, ratio 1000, KE 0. These
                // placeholders keep charts and the division below away from zero denominators.
                if (rec.isOnlyTcells || rec.isOnlyPathogenCells || rec.TCellsPerInterval == null || rec.TCellsPerInterval.Length == 0 || rec.TCellsPerInterval[0] == 0 || ke.killingDuration == 0.0)
                {
                    ke.killingDuration = 0.001;
                    ke.TargetToEffectorRatio =  1000;
                    ke.KE = 0;
                }
                else
                {
                    // The ratio is fitted dead targets per effector in interval 0, and KE =
                    // multiplier / hours × ratio. For example, 50 dead, 25 effectors, 4 h and a
                    // multiplier of 12 give a ratio of 2 and KE = 12 / 4 × 2 = 6.
                    ke.TargetToEffectorRatio = (double)KEdeadCellCount / rec.TCellsPerInterval[0];
                    ke.KE = (double)coefficentDelayTime / ke.killingDuration * ke.TargetToEffectorRatio;
                }
                // Min and max are both set to the single KE value; the charts use KEmin as the
                // error value.
                ke.KEmin = ke.KE;
                ke.KEmax = ke.KE;
            }
        }
        /// <summary>
        /// Fills the per-well averages of targets killed per effector, the fraction of effectors
        /// counted as active, and the per-interval fraction of targets that are apoptotic. It reads
        /// the fitted line from calculateCellDeathRates and AveActiveTCells from
        /// calculateAttacksPerTCell, so it runs after both in OrderedKECalculationsPart2. It also
        /// starts a fresh KEs list, which CreateKEs appends to later.
        /// </summary>
        protected virtual void calculateKillingEfficiancy(ChemotaxisTrackRecording rec)
        {
            // set up the KEs list, will contain the KEs for each cell death interval
            var apop = rec.ApoptoticAnalysisDataFullDuration;
            if( apop == null)
            {
                return;
            }
            apop.KEs = new List<ChemotaxisTrackRecording.KillingEfficiancy>();
            
            // if no Tcell or pathogen cells in this well, skip the calculation, just a waste of time.
            if (rec.isOnlyPathogenCells || rec.isOnlyTcells)
            {
                return;
            }

            // normalizedPathogenCellsLivingAtInterval[intervals] represents the number of pathogen cells at any interval of time
            // normalized to the peak number of pathogen cells in this well.
            
            //check for null
            var normalizedPathogenCellsLivingAtInterval = rec.ApoptoticAnalysisDataFullDuration?.PathogenApoptoicCellsNormalizedPerIntervalLinFit;
            // Without a fitted line, all three summary values are set to 0 and the per-interval
            // percentages are not computed.
            if (normalizedPathogenCellsLivingAtInterval == null || normalizedPathogenCellsLivingAtInterval.Count == 0)
            {
                apop.AveNumPathogenKilledPerAllTCells = 0;
                apop.AveNumPathogenKilledPerActiveTCells = 0;
                rec.PercentOfTCellsActive = 0;
                return;
            }

            //protect against out-of-range index 
            int lastIndex = normalizedPathogenCellsLivingAtInterval.Count - 1;
            double pathogens_killed_at_end_of_fit = 0.0;
            if (lastIndex >= 0 && lastIndex < normalizedPathogenCellsLivingAtInterval.Count)
            {
                // The killed count at the end of the fit: the fit Y
                // times the peak pathogen count.
                pathogens_killed_at_end_of_fit =
                    normalizedPathogenCellsLivingAtInterval[lastIndex].Y * rec.MaxPathogenCells;
            }


            var ltCell = rec.TCellsTracks;
            if (ltCell != null && ltCell.Count > 0 && rec.AveTCells > 0)
            {
                // Averages use the mean effector count over intervals. For example, 20 killed with
                // an average of 8 effectors gives 2.5 per effector, and with 4 active effectors on
                // average it gives 5 per active effector.
                apop.AveNumPathogenKilledPerAllTCells = pathogens_killed_at_end_of_fit / rec.AveTCells;
            }
            else
            {
                apop.AveNumPathogenKilledPerAllTCells = 0;
            }

            if (rec.NumberOfActiveTCells > 0 && rec.AveActiveTCells > 0 )
            {
                apop.AveNumPathogenKilledPerActiveTCells = pathogens_killed_at_end_of_fit / rec.AveActiveTCells;
            }
            else
            {
                apop.AveNumPathogenKilledPerActiveTCells = 0;
            }
            //perhaps a better name would be percent of tcells susceptible to killing (T-cells that touch a pathogen).
            if (ltCell != null && ltCell.Count > 0 )
            {
                // The result is a fraction between 0 and 1: the average active count over the
                // total number of effector tracks, not over the per-interval average. For example,
                // 4 active against 16 tracks gives 0.25, and the chart converter later multiplies
                // it by 100.
                rec.PercentOfTCellsActive = rec.AveActiveTCells / ltCell.Count;
            }
            else
            {
                rec.PercentOfTCellsActive = 0;
            }

            int intervals = this.getIntervalCount(rec);
            apop.PercentOfPathogensAreApoptotic = Enumerable.Repeat(0.0, intervals).ToArray();
            // Intervals in the trimmed tail are not visited and stay 0.
            for (int interval = 0; interval < (intervals - rec.NumEndFramesToIgnore); interval++)
            {
                var ad = rec.ApoptoticAnalysisDataFullDuration;
                if( ad == null) break;

                int[] living = ad.PathogenCellsLivingPerInterval;
                int[] deadMarked = ad.PathogenTrackExistsButIsMarkedDeadPerInterval;

                // basic guards
                if (living == null || deadMarked == null || interval >= living.Length || interval >= deadMarked.Length)
                {
                    ad.PercentOfPathogensAreApoptotic[interval] = 0.0;
                    continue;
                }

                // if there is a decreasing number pathogens in the well, the ratio of apoptotic pathogen bodies to living pathogens is calculated.
                // if there is an increasing number of pathogens in the well, the ratio of apoptotic pathogen bodies to living pathogens is not meaningful, set to 0.
                if ( !rec.PathogenTrendIsDown || living[interval] == 0 || rec.MaxPathogenCells == 0)
                {
                    ad.PercentOfPathogensAreApoptotic[interval] = 0.0;
                    continue;
                }

                // Despite their names, these locals hold the dead-marked count and the living
                // count. The stored value is dead / (living + dead); for example, 10 dead and 30
                // living give 0.25.
                double apoptoticToTargetRatio = deadMarked[interval];
                double percentOfPathogenThatareApoptotic = living[interval];

                // ratio = apoptotic / (living + apoptotic)
                var denom = percentOfPathogenThatareApoptotic + apoptoticToTargetRatio;
                ad.PercentOfPathogensAreApoptotic[interval] = denom == 0.0 ? 0.0 : (apoptoticToTargetRatio / denom);
            }
        }

        /// <summary>
        /// Returns the interval with the highest four-interval trailing average of net target
        /// deaths. It ignores the trimmed tail and the first four intervals, and returns 0 when no
        /// average is positive.
        /// </summary>
        private int findTimeDurationAtMaxKilling(ChemotaxisTrackRecording rec )
        {
            var intervals = this.getIntervalCount(rec) - rec.NumEndFramesToIgnore;

            var avgNetTargetCellDeath = new int[intervals];

            var TIMERANGE = 4;
            // Each average sums the current interval and the three before it, then uses integer
            // division by 4. For example, net deaths of 2, 4, 6, 8 over intervals 1 to 4 give 20 /
            // 4 = 5 at interval 4.
            for (int interval = TIMERANGE; interval < intervals; interval++)
            {
                for (int t = 0; t < TIMERANGE; t++)
                {
                    if (rec.ApoptoticAnalysisDataFullDuration?.NetTargetCellDeathPerInterval != null &&
                interval - t >= 0 &&
                interval - t < rec.ApoptoticAnalysisDataFullDuration.NetTargetCellDeathPerInterval.Length)
                    { 
                        avgNetTargetCellDeath[interval] += rec.ApoptoticAnalysisDataFullDuration.NetTargetCellDeathPerInterval[interval - t];
                    }
                }
                avgNetTargetCellDeath[interval] /= TIMERANGE;
            }

            int peakDeathCellCount = 0;
            int peakDeathCellCountInterval = 0;
            for (int interval = TIMERANGE; interval < intervals; interval++)
            {
                // The strict > keeps the earliest interval on a tie.
                if (avgNetTargetCellDeath[interval] > peakDeathCellCount)
                {
                    peakDeathCellCount = avgNetTargetCellDeath[interval];
                    peakDeathCellCountInterval = interval;
                }
            }
            return peakDeathCellCountInterval;
        }
        
        /// <summary>
        /// Virtual hook with no work in this class.
        /// </summary>
        protected virtual void CalciumRespAnalysis(ChemotaxisTrackRecording r)
        {
            return;
        }

        /// <summary>
        /// Steps that build per-recording links and counts; the order is required. countTCellTracks
        /// fills TCellsTracks, which the next three steps read. getApoptoticBodiesInterval sets
        /// IsDead and WasKilled, which findActualContactAttacks and calculateAttacksPerTCell read.
        /// The attack and contact statistics need the AttackEvents and ContactEvents that
        /// findActualContactAttacks creates.
        /// </summary>
        protected virtual void OrderedKECalculationsPart1(ChemotaxisTrackRecording rec)
        {
            countTCellTracks(rec);
            countTCellsInIntervals(rec);
            associateAttackersAndTargets(rec);
            getApoptoticBodiesInterval(rec);
            findActualContactAttacks(rec);
            calculateAttacksPerInterval(rec);
            calculateAttacksPerTCell(rec);
            calculateContactHistogram(rec);
        }

        /// <summary>
        /// Runs after every Part1 thread has joined and the control-count hooks have run.
        /// calculateCellDeathRates produces the normalized curves, cytotoxicity and fitted line
        /// that calculateKillingEfficiancy reads.
        /// </summary>
        protected virtual void OrderedKECalculationsPart2(ChemotaxisTrackRecording rec)
        {
            calculateCellDeathRates(rec);
            adjustAttacksPerTCellsBasedOnCytotoxicity(rec);
            calculateKillingEfficiancy(rec);
        }
        /// <summary>
        /// Hooks with no work in this class: the cytotoxicity-based attack adjustment and the
        /// calcium-signal averaging are left to subclasses.
        /// </summary>
        protected virtual void adjustAttacksPerTCellsBasedOnCytotoxicity(ChemotaxisTrackRecording rec)
        {}
        protected virtual void getAveCalciumSignal(ChemotaxisTrackRecording r)
        {}
        /// <summary>
        /// Hook called once after findControlTargetCellCount has run for every valid recording and
        /// before any Part2 thread starts. It does nothing in this class.
        /// </summary>
        protected virtual void FinalizeControlTargetCellCounts()
        {
            return;

        }
        
        /// <summary>
        /// Runs the KE pipeline over the given recordings in phases separated by Thread.Join. The
        /// phases are: Part1 in parallel, control counts serially, Part2 in parallel,
        /// time-to-peak-killing serially, then CreateKEs in parallel. Each thread gets its own
        /// recording, because rec is declared inside the loop body and each lambda captures a
        /// separate variable.
        /// </summary>
        private void CalculateKillingEfficiencyAllWells(List<TrackRecording> WellAnalysisData)
        {
            List<Thread> threadList = new List<Thread>();
            int[] timeDurations = new int[WellAnalysisData.Count()];
            for (int w = 0; w < WellAnalysisData.Count(); w++)
            {
                TrackRecording wad = WellAnalysisData[w];
                var rec = wad as ChemotaxisTrackRecording;
                if (rec != null)
                {
                    // Recordings that fail IsValid get an error message appended and take no part
                    // in this phase. Later phases check again and append the message again.
                    if( rec.IsValid() == false)
                    {
                        rec.Errors += $"Error (position: {rec.WellName}) skipping invalide recording: "; // skip if no cells in the recording
                        continue;
                    }
                    Thread thread = new Thread(() =>
                    {
                        OrderedKECalculationsPart1(rec);
                    });
                    threadList.Add(thread);
                    thread.Start();
                }
            }
            // wait for all threads to finish
            foreach (Thread thread in threadList)
            {
                // Joining makes every Part1 result visible before the serial control-count step
                // reads it.
                thread.Join();
            }

            for (int w = 0; w < WellAnalysisData.Count(); w++)
            {
                var rec = WellAnalysisData[w] as ChemotaxisTrackRecording;
                if (rec != null)
                {
                    if( rec.IsValid() == false)
                    {
                        rec.Errors += $"Error (position: {rec.WellName}) skipping invalide recording: "; // skip if no cells in the recording
                        continue;
                    }
                    // Runs on the calling thread after all Part1 threads have finished, so the
                    // hook can read any recording's Part1 results.
                    findControlTargetCellCount(rec);
                }
            }
            FinalizeControlTargetCellCounts();

                for (int w = 0; w < WellAnalysisData.Count(); w++)
            {
                TrackRecording wad = WellAnalysisData[w];
                var rec = wad as ChemotaxisTrackRecording;
                if (rec != null)
                {
                    if( rec.IsValid() == false)
                    {
                        rec.Errors += $"Error (position: {rec.WellName}) skipping invalide recording: "; // skip if no cells in the recording
                        continue;
                    }
                    Thread thread = new Thread(() =>
                    {
                        OrderedKECalculationsPart2(rec);
                    });
                    // threadList still holds the finished Part1 threads. Joining a thread that has
                    // already finished returns at once, so only the new Part2 threads cause
                    // waiting.
                    threadList.Add(thread);
                    thread.Start();
                }
            }
            // wait for all threads to finish
            foreach (Thread thread in threadList)
            {
                thread.Join();
            }

            for (int w = 0; w < WellAnalysisData.Count(); w++)
            {
                var rec = WellAnalysisData[w] as ChemotaxisTrackRecording;
                if (rec != null)
                {
                    // This loop has no IsValid check, so timeDurations gets an entry for every
                    // chemotaxis recording. Entries for other recording types stay 0.
                    timeDurations[w] = findTimeDurationAtMaxKilling(rec);
                }
            }

            // The smallest peak-killing interval across recordings, found by a plain minimum scan.
            int shortestTimeDuration = int.MaxValue;
            for (int w = 0; w < WellAnalysisData.Count(); w++)
            {
                if (timeDurations[w] < shortestTimeDuration)
                {
                    shortestTimeDuration = timeDurations[w];
                }
            }

            // The list is cleared here, so the last join only waits on the CreateKEs threads.
            threadList.Clear();

            for (int w = 0; w < WellAnalysisData.Count(); w++)
            {
                TrackRecording wad = WellAnalysisData[w];
                var rec = wad as ChemotaxisTrackRecording;
                if (rec != null)
                {
                    if( rec.IsValid() == false)
                    {
                        rec.Errors += $"Error (position: {rec.WellName}) skipping invalide recording: "; // skip if no cells in the recording
                        continue;
                    }
                    Thread thread = new Thread(() =>
                    {
                        // CreateKEs reads the fit built in Part2, so it must come after that
                        // phase's joins.
                        CreateKEs(rec, rec.ApoptoticAnalysisDataFullDuration);
                    });
                    threadList.Add(thread);
                    thread.Start();
                }
            }
            // wait for all threads to finish
            foreach (Thread thread in threadList)
            {
                thread.Join();
            }

        }

        /// <summary>
        /// Main metric entry point: it sets the tethered flag, relaxes the track-duration filter,
        /// runs the base extraction, then the KE pipeline for wells and for treatment groups.
        /// </summary>
        protected override void ExtractAllMetrics()
        {
            // based on the description set in thesettings pannel, if it contains "Pathogen_Tethered", set the PathogenTethered flag to true.
            if( ExperimentSet.Description.ToUpper().Contains("PATHOGEN_TETHERED") )
            {
                PathogenTethered = true;
            }
            // A minimum track duration of 0 is set before the base extraction, so
            // removeShortCellTracks drops no track by duration.
            SetMinimumTrackDurationSeconds(0);
            base.ExtractAllMetrics();
            CalculateKillingEfficiencyAllWells(WellAnalysisData);
            // Treatment-group recordings go through the same pipeline, but only when
            // treatment-group designators exist.
            if (TreatmentGroupDesignators.Count() > 0)
            {
                CalculateKillingEfficiencyAllWells(TreatmentGroupAnalysisData.Values.ToList<TrackRecording>());
            }
        }

        /// <summary>
        /// Radar charts are off by default. When a subclass returns true, CreateCharts draws one
        /// radar chart per qualifying target.
        /// </summary>
        protected virtual bool includeRadarCharts()
        {
            return false;
        }
        /// <summary>
        /// Chart toggles read by CreateKillingGeneralReportCharts. Each defaults to true, and a
        /// subclass can return false to leave that chart out.
        /// </summary>
        protected virtual bool CreateLivingTargetCellsOverTime()
        {
            return true;
        }
        protected virtual bool CreateDeadOrDisappeardTargetCells()
        {
            return true;
        }
        protected virtual bool CreateLivingTargetCellsNormalizedOverTime()
        {
            return true;
        }
        protected virtual bool CreatePercentActiveEffectorCellsChart()
        {
            return true;
        }

        /// <summary>
        /// Builds the fixed set of killing charts from the given recordings. Each chart goes into
        /// both ChartsToCSV and summaryCharts, so it is rendered and also exported. The line charts
        /// use hours on X, the histograms are scatter charts, and the per-well averages are column
        /// charts with one point per recording. seriesTitle becomes the file-name prefix and, for
        /// column charts, the X-axis title.
        /// </summary>
        private void CreateKillingGeneralReportCharts(List<TrackRecording> wellAnalysisData, string seriesTitle, List<ChartInfo> summaryCharts, Dictionary<string, List<ChartInfo>> wellCharts, string prefix)
        {
            if (ChartsToCSV == null)
            {
                ChartsToCSV = new List<ChartInfo>();
            }
            //Killing Assay Over Time
            //A curve that plots the number of T-cells over time.
            //A curve that plots the number of cells observed to undergo apoptosis during a certain interval, over the duration of the assay.
            //
            //Pathogen cell kill efficiency distribution from T cells
            //A histogram showing the number of serial killing events, and the eventual number of cells killed per sustained effector T-cell attack


            {
                // Effectors counted per interval (from countTCellsInIntervals) over time.
                // SetDataSeriesVisible with FIRST_ELEMENT is applied to every chart that holds one
                // series per well.
                ChartData ct = new ChartData(convert_TCellsPerInterval_ToSeries(wellAnalysisData), null);
                ct.SetDataSeriesVisible(ChartData.MAKE_VISIBLE.FIRST_ELEMENT);
                var chartInfo = new ChartInfo(ct, "Visible Effector Cells over Time")
                {
                    Type = ChartInfo.ChartType.Line,
                    XAxisTitle = "Hours",
                    YAxisTitle = "Cells",
                    LegendVisible = true,
                    SeriesColors = CustomChartColors,
                    Width = 900,
                    Height = 600,
                    FileNamePrefix = seriesTitle
                };
                ChartsToCSV.Add(chartInfo);
                summaryCharts.Add(chartInfo);
            }
            if (CreateLivingTargetCellsOverTime())
            {
                // Living-target counts per interval from getApoptoticBodiesInterval. It is left
                // out when CreateLivingTargetCellsOverTime returns false.
                ChartData ct = new ChartData(convert_PathogenLivingCellsPerInterval_ToSeries(wellAnalysisData), null);
                ct.SetDataSeriesVisible(ChartData.MAKE_VISIBLE.FIRST_ELEMENT);
                var chartInfo = new ChartInfo(ct, "Visible Living Target Cells over Time")
                {
                    Type = ChartInfo.ChartType.Line,
                    XAxisTitle = "Hours",
                    YAxisTitle = "Cells",
                    LegendVisible = true,
                    SeriesColors = CustomChartColors,
                    Width = 900,
                    Height = 600,
                    FileNamePrefix = seriesTitle
                };
                ChartsToCSV.Add(chartInfo);
                summaryCharts.Add(chartInfo);
            }
            {
                // Cytotoxicity from calculateCellDeathRates, plotted as a percentage. The
                // converter multiplies the 0 to 1 fraction by 100.
                ChartData ct = new ChartData(convert_PathogenApoptoicCellsNormalizedPerInterval_ToSeries(wellAnalysisData), null);
                ct.SetDataSeriesVisible(ChartData.MAKE_VISIBLE.FIRST_ELEMENT);
                var chartInfo = new ChartInfo(ct, Cytotoxicity_Chart_Title)
                {
                    Type = ChartInfo.ChartType.Line,
                    XAxisTitle = "Hours",
                    YAxisTitle = "Percent of Targets",
                    LegendVisible = true,
                    SeriesColors = CustomChartColors,
                    Width = 900,
                    Height = 600,
                    FileNamePrefix = seriesTitle
                };
                ChartsToCSV.Add(chartInfo);
                summaryCharts.Add(chartInfo);
            }
            if (CreateLivingTargetCellsNormalizedOverTime())
            {
                // Living-target counts divided by the peak count, between 0 and 1.
                ChartData ct = new ChartData(convert_PathogenLivingCellsNormalizedPerInterval_ToSeries(wellAnalysisData), null);
                ct.SetDataSeriesVisible(ChartData.MAKE_VISIBLE.FIRST_ELEMENT);
                var chartInfo = new ChartInfo(ct, "Living Target Cells Normalized over Time")
                {
                    Type = ChartInfo.ChartType.Line,
                    XAxisTitle = "Hours",
                    YAxisTitle = "Cells",
                    LegendVisible = true,
                    SeriesColors = CustomChartColors,
                    Width = 900,
                    Height = 600,
                    FileNamePrefix = seriesTitle
                };
                ChartsToCSV.Add(chartInfo);
                summaryCharts.Add(chartInfo);
            }
            if (CreateDeadOrDisappeardTargetCells())
            {
                // Dead-marked target tracks per interval, where targets that left the field of
                // view are included by getApoptoticBodiesInterval.
                ChartData ct = new ChartData(convert_ApoptoticBodiesPerInterval_ToSeries(wellAnalysisData), null);
                ct.SetDataSeriesVisible(ChartData.MAKE_VISIBLE.FIRST_ELEMENT);
                var chartInfo = new ChartInfo(ct, "Dead or Disappeared Target Cells")
                {
                    Type = ChartInfo.ChartType.Line,
                    XAxisTitle = "Hours",
                    YAxisTitle = "Cells",
                    LegendVisible = true,
                    SeriesColors = CustomChartColors,
                    Width = 900,
                    Height = 600,
                    FileNamePrefix = seriesTitle
                };
                ChartsToCSV.Add(chartInfo);
                summaryCharts.Add(chartInfo);
            }

            {
                // A factor of 1 plots the whole ratio array; a smaller factor would shorten each
                // series proportionally.
                ChartData ct = new ChartData(getTcellPathogenRatioAsSeries(wellAnalysisData, 1), null);
                ct.SetDataSeriesVisible(ChartData.MAKE_VISIBLE.FIRST_ELEMENT);
                var chartInfo = new ChartInfo(ct, "Effector to Target Cell Ratio")
                {
                    Type = ChartInfo.ChartType.Line,
                    XAxisTitle = "Hours",
                    YAxisTitle = "Ratio",
                    LegendVisible = true,
                    SeriesColors = CustomChartColors,
                    Width = 900,
                    Height = 600,
                    FileNamePrefix = seriesTitle
                };
                ChartsToCSV.Add(chartInfo);
                summaryCharts.Add(chartInfo);
            }
            {
                // Raw synapse counts per interval from calculateAttacksPerInterval.
                ChartData ct = new ChartData(convert_SynapsesInInterval_ToSeries(wellAnalysisData), null);
                ct.SetDataSeriesVisible(ChartData.MAKE_VISIBLE.FIRST_ELEMENT);
                var chartInfo = new ChartInfo(ct, "Absolute Synapse Count over Time")
                {
                    Type = ChartInfo.ChartType.Line,
                    XAxisTitle = "Hours",
                    YAxisTitle = "Synapses",
                    LegendVisible = true,
                    SeriesColors = CustomChartColors,
                    Width = 900,
                    Height = 600,
                    FileNamePrefix = seriesTitle
                };
                ChartsToCSV.Add(chartInfo);
                summaryCharts.Add(chartInfo);
            }
            {

                // Synapses per interval divided by the interval's effector count, shown as a
                // percentage. The X values mark interval ends rather than starts.
                ChartData ct = new ChartData(convertSynapseNormalizedToDoubles(wellAnalysisData), null);
                ct.SetDataSeriesVisible(ChartData.MAKE_VISIBLE.FIRST_ELEMENT);
                var chartInfo = new ChartInfo(ct, "Percent of Effector Cells in Synapse over Time")
                {
                    Type = ChartInfo.ChartType.Line,
                    XAxisTitle = "Hours",
                    YAxisTitle = "Percent of Effectors",
                    LegendVisible = true,
                    SeriesColors = CustomChartColors,
                    Width = 900,
                    Height = 600,
                    FileNamePrefix = seriesTitle
                };
                ChartsToCSV.Add(chartInfo);
                summaryCharts.Add(chartInfo);
            }
            
            {
                // Histogram of distinct targets attacked per effector: the X bins run from 0 to 10
                // attacks, and Y is the percentage of effector tracks in each bin.
                ChartData ct = new ChartData(convertNormalizedAttacksToSeries(wellAnalysisData), null);
                ct.SetDataSeriesVisible(ChartData.MAKE_VISIBLE.FIRST_ELEMENT);
                var chartInfo = new ChartInfo(ct, Attacks_Ratio_Total_T_Cells_Chart_Title)
                {
                    Type = ChartInfo.ChartType.Scatter,
                    XAxisTitle = "Attack Count",
                    YAxisTitle = "Percent of Effectors",
                    LegendVisible = true,
                    SeriesColors = CustomChartColors,
                    Width = 900,
                    Height = 600,
                    FileNamePrefix = seriesTitle
                };
                ChartsToCSV.Add(chartInfo);
                summaryCharts.Add(chartInfo);
            }
            {
                // Histogram of distinct targets killed per effector, plotted the same way. Here
                // visibility is set on the points of the first series rather than on the series
                // list.
                ChartData ct = new ChartData(convertNormalizedEffectiveAttacksToSeries(wellAnalysisData), null);
                ct.Series[0].SetDataPointsVisible(ChartData.MAKE_VISIBLE.FIRST_ELEMENT);
                var chartInfo = new ChartInfo(ct, Effective_Attacks_Ratio_Total_T_Cells_Chart_Title)
                {
                    Type = ChartInfo.ChartType.Scatter,
                    XAxisTitle = "Kill Count",
                    YAxisTitle = "Percent of Effectors",
                    LegendVisible = true,
                    SeriesColors = CustomChartColors,
                    Width = 900,
                    Height = 600,
                    FileNamePrefix = seriesTitle
                };
                ChartsToCSV.Add(chartInfo);
                summaryCharts.Add(chartInfo);
            }
            {
                // Histogram of attack-to-death times in minutes. The X values are the upper bin
                // edges from calculateAttacksPerTCell.
                ChartData ct = new ChartData(convertCellDeathHistogramToSeries(wellAnalysisData), null);
                ct.SetDataSeriesVisible(ChartData.MAKE_VISIBLE.FIRST_ELEMENT);
                var chartInfo = new ChartInfo(ct, Histogram_of_Time_to_Cell_Death_Chart_Title)
                {
                    Type = ChartInfo.ChartType.Scatter,
                    XAxisTitle = "Time (minutes)",
                    YAxisTitle = "Number of Synapses",
                    LegendVisible = true,
                    SeriesColors = CustomChartColors,
                    Width = 900,
                    Height = 600,
                    FileNamePrefix = seriesTitle
                };
                ChartsToCSV.Add(chartInfo);
                summaryCharts.Add(chartInfo);
            }


            {

                // The column charts hold a single series with one point per recording, so
                // visibility is applied to the points of Series[0].
                var title = AvePathogensKilledPerAllTCell_Chart_Title;
                ChartData ct = new ChartData(convertAveNumPathogenKilledPerAllTCellsToSeries(wellAnalysisData, title), null);
                ct.Series[0].SetDataPointsVisible(ChartData.MAKE_VISIBLE.FIRST_ELEMENT);
                var chartInfo = new ChartInfo(ct, title)
                {
                    Type = ChartInfo.ChartType.Column,
                    XAxisTitle = seriesTitle,
                    YAxisTitle = "Average Num. Killed",
                    LegendVisible = true,
                    SeriesColors = CustomChartColors,
                    Width = 900,
                    Height = 600,
                    FileNamePrefix = seriesTitle
                };
                ChartsToCSV.Add(chartInfo);
                summaryCharts.Add(chartInfo);
            }
            {
                var title = AvePathogensKilledPerActiveTCell_Chart_Title;
                ChartData ct = new ChartData(convertAveNumPathogenKilledPerActiveTCellsToSeries(wellAnalysisData, title), null);
                ct.Series[0].SetDataPointsVisible(ChartData.MAKE_VISIBLE.FIRST_ELEMENT);
                var chartInfo = new ChartInfo(ct, title)
                {
                    Type = ChartInfo.ChartType.Column,
                    XAxisTitle = seriesTitle,
                    YAxisTitle = "Average Num. Killed",
                    LegendVisible = true,
                    SeriesColors = CustomChartColors,
                    Width = 900,
                    Height = 600,
                    FileNamePrefix = seriesTitle
                };
                ChartsToCSV.Add(chartInfo);
                summaryCharts.Add(chartInfo);
            }
            if (CreatePercentActiveEffectorCellsChart())
            {
                // PercentOfTCellsActive is a fraction, and the converter multiplies it by 100 for
                // the % axis.
                var title = "Percent Active Effector Cells";
                ChartData ct = new ChartData(convertPercentOfTCellsActiveToSeries(wellAnalysisData, title), null);
                ct.Series[0].SetDataPointsVisible(ChartData.MAKE_VISIBLE.FIRST_ELEMENT);
                var chartInfo = new ChartInfo(ct, title)
                {
                    Type = ChartInfo.ChartType.Column,
                    XAxisTitle = seriesTitle,
                    YAxisTitle = "%",
                    LegendVisible = true,
                    SeriesColors = CustomChartColors,
                    Width = 900,
                    Height = 600,
                    FileNamePrefix = seriesTitle
                };
                ChartsToCSV.Add(chartInfo);
                summaryCharts.Add(chartInfo);
            }
            

            // Ensures each valid recording with a WellId has an entry in wellCharts. The lists are
            // created empty; no per-well chart is added here.
            for (int i = 0; i < wellAnalysisData.Count; i++)
            {
                var trkrec = wellAnalysisData[i] as ChemotaxisTrackRecording;
                if (trkrec != null)
                {
                    if( trkrec.IsValid() == false)
                    {
                        continue; // skip if no cells in the recording
                    }
                    if (trkrec.WellId is not null && !wellCharts.ContainsKey(trkrec.WellId))
                    {
                        wellCharts[trkrec.WellId] = new List<ChartInfo>();
                    }
                }
            }
            return;
        }

        /// <summary>
        /// Makes sure the chart collections exist, or delegates to the base when chemotaxis charts
        /// are wanted. It then builds the well charts, optional radar charts, the well KE charts,
        /// the treatment-group charts when groups exist, and the KE summary selection. The summary
        /// selection runs last, so it sees every KE and cytotoxicity chart already added.
        /// </summary>
        protected override void CreateCharts()
        {
            if (!ChemotaxisChartsIncluded)
            {
                // Ensure the static chart lists are initialized before CreateCharts()
                if (ReportStaticChartFiles == null)
                    ReportStaticChartFiles = new List<string>();

                if (ReportDynamicCharts == null)
                    ReportDynamicCharts = new List<ChartInfo>();

                if (WellMetricStaticChartFiles == null)
                    WellMetricStaticChartFiles = new Dictionary<string, List<string>>();

                if (WellMetricDynamicCharts == null)
                    WellMetricDynamicCharts = new Dictionary<string, List<ChartInfo>>();
            }
            else
                base.CreateCharts();

            // The well charts go to ReportDynamicCharts and use "Wells" for file names and axis
            // titles.
            CreateKillingGeneralReportCharts(WellAnalysisData, "Wells", ReportDynamicCharts, WellMetricDynamicCharts, "");

            var cmc = new MakeReportCharts(this.ExperimentSet, ImagesFolder, 0);
            if (this.includeRadarCharts())
            {
                foreach (var w in this.ExperimentSet.WellSettings)
                {
                    // Only the first scene's recording of each well is examined, and First()
                    // throws if a well has no scenes.
                    var rec = w.Scenes.First().Recording as ChemotaxisTrackRecording;
                    if (rec != null)
                    {
                        List<RadarChartInfo> radarChartList = new List<RadarChartInfo>();
                        if (rec.Cells != null)
                        {
                            foreach (var tc in rec.Cells)
                            {
                                // The exact-case comparison here only accepts "PATHOGEN" written
                                // in capitals, unlike the case-insensitive checks elsewhere.
                                // Targets present for less than 20% of the recording's frames are
                                // skipped; for example, with 200 frames a target needs at least
                                // 40.
                                if (tc.CellType != "PATHOGEN")
                                    continue;
                                if (tc.TotalFrames < (int)(rec.TotalFrames * .2f))
                                    continue;
                                // The attacker list comes from associateAttackersAndTargets. A
                                // target without one gets an empty array, so its chart has no
                                // attackers.
                                ChemotaxisTrackRecording.TrackCell[] atkArray = tc.PotentialAttackers != null ? tc.PotentialAttackers.ToArray() : new ChemotaxisTrackRecording.TrackCell[0];
                                string radarChartFile = cmc.CreateRadarChart(rec, tc, atkArray, tc.Id, tc.MaxAttackDistance, ImagesFolder);
                                RadarChartInfo radarChartInfo = new RadarChartInfo()
                                {
                                    ChartFileName = radarChartFile,
                                    CellID = string.Format("pc-{0}", tc.Id)
                                };
                                radarChartList.Add(radarChartInfo);
                            }
                            // Replaces any earlier radar list for this well id.
                            this.TargetRadarChartFilesPerWell[w.Id] = radarChartList;
                        }
                    }
                }
            }

            makeKEChartWells();

            if (TreatmentGroupAnalysisData != null && TreatmentGroupAnalysisData.Count > 0)
            {
                if (ReportTreatmentGroupStaticChartFiles == null)
                    ReportTreatmentGroupStaticChartFiles = new List<string>();

                if (ReportTreatmentGroupDynamicCharts == null)
                    ReportTreatmentGroupDynamicCharts = new List<ChartInfo>();

                if (TreatmentGroupMetricStaticChartFiles == null)
                    TreatmentGroupMetricStaticChartFiles = new Dictionary<string, List<string>>();

                if (TreatmentGroupMetricDynamicCharts == null)
                    TreatmentGroupMetricDynamicCharts = new Dictionary<string, List<ChartInfo>>();

                // The list receives the same recording instances, not copies, so the
                // treatment-group charts read the values computed during extraction.
                List<TrackRecording> cloneds = new List<TrackRecording>();
                foreach (var analysisData in TreatmentGroupAnalysisData.Values)
                {
                    TrackRecording cloned = analysisData;
                    cloned.Data = analysisData.Data;
                    cloneds.Add(cloned);
                }

                // Treatment-group charts go to the treatment-group collections and use
                // "Conditions" in file names and axis titles.
                CreateKillingGeneralReportCharts(cloneds,
                    "Conditions", ReportTreatmentGroupDynamicCharts, TreatmentGroupMetricDynamicCharts, "treatment_groups_");

                makeKEChartTreatmentGroups();
            }

            getKESummaryCharts();
        }

        /// <summary>
        /// Collects the effective-attack histogram, the per-active-effector average, the KE charts
        /// and the cytotoxicity chart into KESummaryTreatmentGroupCharts. It reads the
        /// treatment-group list whenever that list is non-null, even if empty; otherwise it reads
        /// the well list. It only appends, so running CreateCharts twice adds the same charts
        /// again.
        /// </summary>
        private void getKESummaryCharts()
        {
            List<ChartInfo> charts = null;
            if (ReportTreatmentGroupDynamicCharts != null)
            {
                charts = ReportTreatmentGroupDynamicCharts;
            }
            else
            {
                charts = ReportDynamicCharts;
            }
            if (this.KESummaryTreatmentGroupChartFiles == null)
            {
                this.KESummaryTreatmentGroupChartFiles = new List<string>();
            }

            if( this.KESummaryTreatmentGroupCharts == null)
            {
                this.KESummaryTreatmentGroupCharts = new List<ChartInfo>();
            }
            foreach (var chart in charts)
            {
                if( chart.Title == Effective_Attacks_Ratio_Total_T_Cells_Chart_Title)
                {
                    this.KESummaryTreatmentGroupCharts.Add(chart);
                }
                if( chart.Title == AvePathogensKilledPerActiveTCell_Chart_Title)
                {
                    this.KESummaryTreatmentGroupCharts.Add(chart);
                }
                // KE_Chart_Title matches both the column chart and the bubble chart, so both are
                // selected.
                if (chart.Title == KE_Chart_Title)
                {
                    this.KESummaryTreatmentGroupCharts.Add(chart);
                }
                if( chart.Title == Cytotoxicity_Chart_Title)
                {
                    this.KESummaryTreatmentGroupCharts.Add(chart);
                }
            }
        }

        /// <summary>
        /// Builds a column chart of KE per treatment group and a bubble chart of duration, effector
        /// ratio and KE, both titled KE_Chart_Title. The first pass counts recordings that have KE
        /// records so the point array can be sized. The second pass must skip exactly the same
        /// recordings, or the indexes would not line up.
        /// </summary>
        private void makeKEChartTreatmentGroups()
        {
            if (TreatmentGroupAnalysisData == null || TreatmentGroupAnalysisData.Values == null)
            {
                return;
            }

            var keDataList = TreatmentGroupAnalysisData.Values.ToList<TrackRecording>();
            int rowsOfData = 0;
            foreach (var recording in keDataList)
            {
                var atcN = recording as ChemotaxisTrackRecording;
                if (atcN != null)
                {
                    var apoptoticData = atcN.ApoptoticAnalysisDataFullDuration;
                    if (apoptoticData.KEs == null || apoptoticData.KEs.Count == 0)
                    {   
                        System.Console.WriteLine("missing KE for rec: " + atcN.WellName);
                        continue;
                    }
                    rowsOfData++;
                }
            }
            // One series with one point per counted recording, named by the chart title so the
            // column chart shows conditions along X.
            var kEDataPoints = new ChartData.ChartDataSeries()
            {
                DataPoints = new ChartData.ChartDataPoint[rowsOfData],
                Name = KE_Chart_Title,
                Stddev = null
            };
            List<ChartData.ChartDataSeries> KEBubbleData = new List<ChartData.ChartDataSeries>();
            int kEDataIndex = 0;
            int rowIndex = 0;
            foreach (var recording in keDataList)
            {
                var atcN = recording as ChemotaxisTrackRecording;
                if (atcN != null)
                {
                    var apoptoticData = atcN.ApoptoticAnalysisDataFullDuration;
                    if (apoptoticData.KEs == null || apoptoticData.KEs.Count == 0)
                    {
                        System.Console.WriteLine("missing KE for rec: " + atcN.WellName);
                        continue;
                    }
                    // rowIndex stays 0, so the first KE record of each recording is used;
                    // CreateKEs adds one record per call. The local y replaces a zero KE with
                    // 0.001 and is only used as the bubble size Z. The column point's Y takes the
                    // KE unchanged.
                    double y = atcN.ApoptoticAnalysisDataFullDuration.KEs[rowIndex].KE;
                    if (y == 0.0)
                    {
                        y = 0.001;
                    }
                    var dataPoint = new ChartData.ChartDataPoint()
                    {
                        Name = atcN.WellName??string.Empty,
                        Y = atcN.ApoptoticAnalysisDataFullDuration.KEs[rowIndex].KE,
                        YError = atcN.ApoptoticAnalysisDataFullDuration.KEs[rowIndex].KEmin
                    };

                    kEDataPoints.DataPoints[kEDataIndex] = dataPoint;

                    // Each recording gets its own bubble series holding a single point, so the
                    // legend lists one entry per condition.
                    var bubbleDataPoints = new ChartData.ChartDataSeries()
                    {
                        DataPoints = new ChartData.ChartDataPoint[1],
                        Name = atcN.WellName??string.Empty,
                        Stddev = null
                    };
                    var bubbleDataPoint = new ChartData.ChartDataPoint()
                    {
                        Name = "E:T Ratio",
                        X = atcN.ApoptoticAnalysisDataFullDuration.KEs[rowIndex].killingDuration,
                        Y = atcN.ApoptoticAnalysisDataFullDuration.KEs[rowIndex].EffectorToTargetRatio,
                        Z = y
                    };
                    bubbleDataPoints.DataPoints[0] = bubbleDataPoint;
                    KEBubbleData.Add(bubbleDataPoints);

                    kEDataIndex++;
                }
            }
            List<ChartData.ChartDataSeries> KEData = new List<ChartData.ChartDataSeries>();
            KEData.Add(kEDataPoints);
            {
                var ci = new ChartInfo(new ChartData(KEData, null), KE_Chart_Title)
                {
                    Type = ChartInfo.ChartType.Column,
                    XAxisTitle = "Conditions",
                    YAxisTitle = "Killing Efficiency",
                    LegendVisible = true,
                    SeriesColors = CustomChartColors,
                    Width = 900,
                    Height = 600,
                    FileNamePrefix = "Conditions"
                };
                this.ChartsToCSV.Add(ci);
                this.ReportTreatmentGroupDynamicCharts.Add(ci);
            }

            ChartInfo chartInfo = new ChartInfo(new ChartData(KEBubbleData, null), KE_Chart_Title)
            {
                Type = ChartInfo.ChartType.Bubble,
                XAxisTitle = "Hours",
                YAxisTitle = "Effector : Dead Target Ratio",
                LegendVisible = true,
                SeriesColors = CustomChartColors,
                Width = 900,
                Height = 600,
                FileNamePrefix = "Conditions"
            };
            this.ChartsToCSV.Add(chartInfo);
            this.ReportTreatmentGroupDynamicCharts.Add(chartInfo);
        }
        /// <summary>
        /// The well version of makeKEChartTreatmentGroups. It iterates ExperimentSet.WellSettings
        /// and each well's first-scene recording instead of the treatment-group data. The column
        /// points are named by the well name, and the bubble series by the recording's WellName.
        /// Bubble size Z uses the raw KE with no 0.001 floor.
        /// </summary>
        private void makeKEChartWells()
        {
            int rowsOfData = 0;
            foreach (var w in ExperimentSet.WellSettings)
            {
                var rec = w.Scenes.First().Recording as ChemotaxisTrackRecording;
                if (rec != null)
                {
                    var apopData = rec.ApoptoticAnalysisDataFullDuration;
                    if (apopData.KEs == null || apopData.KEs.Count == 0)
                    {
                        System.Console.WriteLine("missing KE for rec: " + rec.WellName);
                        continue;
                    }
                    rowsOfData++;
                }
            }

            var kEDataPoints = new ChartData.ChartDataSeries()
            {
                Name = KE_Chart_Title,
                DataPoints = new ChartData.ChartDataPoint[rowsOfData],
                Stddev = null
            };
            List<ChartData.ChartDataSeries> KEBubbleData = new List<ChartData.ChartDataSeries>();
            int kEDataIndex = 0;
            int rowIndex = 0;
            foreach (var w in ExperimentSet.WellSettings)
            {
                var rec = w.Scenes.First().Recording as ChemotaxisTrackRecording;
                if (rec != null)
                {
                    var apopData = rec.ApoptoticAnalysisDataFullDuration;
                    if (apopData.KEs == null || apopData.KEs.Count == 0)
                    {
                        System.Console.WriteLine("missing KE for rec: " + rec.WellName);
                        continue;
                    }

                    var dataPoint = new ChartData.ChartDataPoint()
                    {
                        Name = w.Name,
                        Y = rec.ApoptoticAnalysisDataFullDuration.KEs[rowIndex].KE,
                        YError = rec.ApoptoticAnalysisDataFullDuration.KEs[rowIndex].KEmin
                    };

                    // The post-increment keeps kEDataIndex equal to the number of points written,
                    // which matches rowsOfData because both passes skip the same wells.
                    kEDataPoints.DataPoints[kEDataIndex++] = dataPoint;

                    {
                        var bubbleDataPoints = new ChartData.ChartDataSeries()
                        {
                            DataPoints = new ChartData.ChartDataPoint[1],
                            Name = rec.WellName??string.Empty,
                            Stddev = null
                        };
                        var bubbleDataPoint = new ChartData.ChartDataPoint()
                        {
                            Name = "E:T Ratio",
                            X = rec.ApoptoticAnalysisDataFullDuration.KEs[rowIndex].killingDuration,
                            Y = rec.ApoptoticAnalysisDataFullDuration.KEs[rowIndex].EffectorToTargetRatio,
                            Z = rec.ApoptoticAnalysisDataFullDuration.KEs[rowIndex].KE
                        };
                        bubbleDataPoints.DataPoints[0] = bubbleDataPoint;
                        KEBubbleData.Add(bubbleDataPoints);
                    }
                }
            }
            List<ChartData.ChartDataSeries> KEData = new List<ChartData.ChartDataSeries>();
            KEData.Add(kEDataPoints);
            ChartInfo ci = new ChartInfo(new ChartData(KEData, null), KE_Chart_Title)
            {
                Type = ChartInfo.ChartType.Column,
                XAxisTitle = "Wells",
                YAxisTitle = "Killing Efficiency",
                LegendVisible = true,
                SeriesColors = CustomChartColors,
                Width = 900,
                Height = 600,
                FileNamePrefix = "Wells"
            };
            this.ChartsToCSV.Add(ci);
            this.ReportDynamicCharts.Add(ci);

            ChartInfo chartInfo = new ChartInfo(new ChartData(KEBubbleData, null), KE_Chart_Title)
            {
                Type = ChartInfo.ChartType.Bubble,
                XAxisTitle = "Hours",
                YAxisTitle = "Effector : Dead Target Ratio",
                LegendVisible = true,
                SeriesColors = CustomChartColors,
                Width = 900,
                Height = 600,
                FileNamePrefix = "Wells"
            };
            ChartsToCSV.Add(chartInfo);
            ReportDynamicCharts.Add(chartInfo);
        }
        /// <summary>
        /// Hook returning false; nothing in this class reads it.
        /// </summary>
        protected virtual bool DoCreateAttackMovies()
        {
            return false;
        }
        protected override void CreateMovies()
        {
            // Empty override, so the base class creates no movies for this report.
            return; // do nothing, dont want super class to create movies.
        }

        protected override void CreateCSV()
        {
            // Writes one CSV per collected chart; the returned file path is not used here.
            foreach (var charting in ChartsToCSV)
            {
                var csvFile = CreateChartCSV(charting);
            }
            base.CreateCSV();
        }
         
        /// <summary>
        /// Marks a well as single-type when one cell type is missing, or when one peak count
        /// divided by the other exceeds RatioForSingleCultureWell. Both flags can end up true when
        /// both peaks are 0. The flags are only ever set to true, never cleared, and it runs from
        /// both calculateAttacksPerTCell and calculateCellDeathRates.
        /// </summary>
        protected virtual void checkIfOnlyOneTypeOfCell(ChemotaxisTrackRecording rec)
        {
            // if there are no Tcells, or the ratio of the cell actual  is 10x to 1 of the seed rate of the minority cell, set the other cell to "not-present"

            if (rec.MaxTCells == 0 || (rec.MaxPathogenCells / rec.MaxTCells > RatioForSingleCultureWell))
            {
                rec.isOnlyPathogenCells = true; // set pathogen to not present
            }
            if (rec.MaxPathogenCells == 0 || (rec.MaxTCells / rec.MaxPathogenCells > RatioForSingleCultureWell))
            {
                rec.isOnlyTcells = true; // set t-cell to not present
            }

        }

        /// <summary>
        /// Cytotoxicity for one interval is 1 minus the normalized living-target count; for
        /// example, 0.75 living gives 0.25. Intervals outside the array, or a missing array, return
        /// 0. calculateCellDeathRates fills the normalized array before it calls this.
        /// </summary>
        protected virtual double ComputeCytotoxicity(ChemotaxisTrackRecording rec, int interval)
        {
            var apd = rec.ApoptoticAnalysisDataFullDuration;
            if (apd?.PathogenLivingCellsNormalizedPerInterval == null ||
                interval < 0 || interval >= apd.PathogenLivingCellsNormalizedPerInterval.Length)
            {
                return 0.0;
            }

            return 1.0 - apd.PathogenLivingCellsNormalizedPerInterval[interval];
        }
    /// <summary>
    /// Hook with no work in this class; it runs once per valid recording between the Part1 and
    /// Part2 phases.
    /// </summary>
    protected virtual void findControlTargetCellCount(ChemotaxisTrackRecording rec)
        {
        }
        /// <summary>
        /// Turns the raw living, effector and net-death counts into normalized curves, then builds
        /// the cytotoxicity series and a fitted straight line. The line's points go into
        /// PathogenApoptoicCellsNormalizedPerIntervalLinFit, which calculateKillingEfficiancy and
        /// CreateKEs read. It must run after getApoptoticBodiesInterval and countTCellsInIntervals,
        /// whose arrays and peak counts it uses.
        /// </summary>
        protected  void calculateCellDeathRates(ChemotaxisTrackRecording rec)
        {
            // The single-type flags are set first because nearly every branch below reads them.
            checkIfOnlyOneTypeOfCell(rec);

            // Fresh zero arrays per call, so missing data leaves zeros rather than stale values.
            rec.CellDeathNormalizedRateInInterval = Enumerable.Repeat(0.0, rec.IntervalCount).ToArray();
            rec.AccumulatedCellDeathNormalizedInInterval = Enumerable.Repeat(0.0, rec.IntervalCount).ToArray();
            var apd = rec.ApoptoticAnalysisDataFullDuration;
            apd.PathogenLivingCellsNormalizedPerInterval = Enumerable.Repeat(0.0, rec.IntervalCount).ToArray();
            apd.CytotoxicityPerInterval = Enumerable.Repeat(0.0, rec.IntervalCount).ToArray();
            rec.AccumulatedCellDeathNormalizedByTCellRatioInInterval = Enumerable.Repeat(0.0, rec.IntervalCount).ToArray();
            rec.TCellsNormalizedPerInterval = Enumerable.Repeat(0.0, rec.IntervalCount).ToArray();
            // A local array, allocated for each recording.
            double[] MaxTCellToPathogenRatio = Enumerable.Repeat(0.0, rec.IntervalCount).ToArray();
            // Without living counts or a ratio array, the method stops here and leaves every new
            // array at zero.
            if (rec.ApoptoticAnalysisDataFullDuration?.PathogenCellsLivingPerInterval == null ||
                rec.ApoptoticAnalysisDataFullDuration.RatioOfTcellsToPathogensInterval == null)
            {
                return;
            }
            for (int i = 0; i < rec.ApoptoticAnalysisDataFullDuration.PathogenCellsLivingPerInterval.Length; i++)
            {
                if (rec.MaxPathogenCells == 0 )
                {
                    rec.ApoptoticAnalysisDataFullDuration.PathogenLivingCellsNormalizedPerInterval[i] = 0;
                }
                else if (rec.isOnlyTcells)
                {
                    rec.ApoptoticAnalysisDataFullDuration.PathogenLivingCellsNormalizedPerInterval[i] = 0;
                }
                else
                {
                    // Living targets divided by the peak; for example, 40 of a peak of 50 gives
                    // 0.8.
                    rec.ApoptoticAnalysisDataFullDuration.PathogenLivingCellsNormalizedPerInterval[i] =
                        (double)rec.ApoptoticAnalysisDataFullDuration.PathogenCellsLivingPerInterval[i] / rec.MaxPathogenCells;
                }
                if( rec.MaxTCells == 0 )
                {
                    rec.TCellsNormalizedPerInterval[i] = 0;
                }
                else if (rec.isOnlyPathogenCells)
                {
                    rec.TCellsNormalizedPerInterval[i] = 0;
                }
                else
                {
                    if (rec.TCellsPerInterval != null && i < rec.TCellsPerInterval.Length)
                    {
                        // Effectors divided by the effector peak. Intervals beyond the effector
                        // array get 0.
                        rec.TCellsNormalizedPerInterval[i] = (double)rec.TCellsPerInterval[i] / rec.MaxTCells;
                    }
                    else
                    {
                        rec.TCellsNormalizedPerInterval[i] = 0.0;
                    }
                }
                if (((rec.WellName ?? string.Empty).ToLower().Contains("1:4"))) System.Console.WriteLine("break");

                //ratio has no meaning if no t-cell or no pathogen  or none present at start
                if (rec.ApoptoticAnalysisDataFullDuration.PathogenCellsLivingPerInterval[i] == 0 ||
                    rec.isOnlyPathogenCells ||
                    rec.isOnlyTcells ||
                    rec.TCellsPerInterval == null || i >= rec.TCellsPerInterval.Length)
                {
                    rec.ApoptoticAnalysisDataFullDuration.RatioOfTcellsToPathogensInterval[i] = 0;
                }
                else
                {
                    // Effectors per living target, so 20 effectors and 40 targets give 0.5. It is
                    // 0 when no targets are living or the well is single-type.
                    rec.ApoptoticAnalysisDataFullDuration.RatioOfTcellsToPathogensInterval[i] =
                        (double)rec.TCellsPerInterval[i] / rec.ApoptoticAnalysisDataFullDuration.PathogenCellsLivingPerInterval[i];
                }
                // Each slot starts at 0 and is written once, so it ends up equal to the interval's
                // ratio and never negative.
                MaxTCellToPathogenRatio[i] = Math.Max(MaxTCellToPathogenRatio[i], rec.ApoptoticAnalysisDataFullDuration.RatioOfTcellsToPathogensInterval[i]);
            }

            //Convert to a nomalized accumulated cell death rate

            if (rec.ApoptoticAnalysisDataFullDuration.NetTargetCellDeathPerInterval == null)
            {
                return;
            }
            // The death rate is the absolute change in normalized net deaths from the previous
            // interval, and index 0 stays 0. For example, 10 then 15 net deaths with a peak of 50
            // give 0.1. checkIfOnlyOneTypeOfCell sets isOnlyTcells when the target peak is 0, so
            // the else branch only divides by a non-zero peak.
            for (int i = 1; i < rec.ApoptoticAnalysisDataFullDuration.NetTargetCellDeathPerInterval.Length; i++)
            {
                if( rec.isOnlyTcells || rec.isOnlyPathogenCells) 
                {
                    rec.CellDeathNormalizedRateInInterval[i] = 0.0;
                }
                else
                {
                    var t = (double)rec.ApoptoticAnalysisDataFullDuration.NetTargetCellDeathPerInterval[i];
                    var y = (double)rec.ApoptoticAnalysisDataFullDuration.NetTargetCellDeathPerInterval[i - 1];
                    var tOverMax = t / rec.MaxPathogenCells;
                    var yOverMax = y / rec.MaxPathogenCells;
            
                    double diff = Math.Abs(tOverMax - yOverMax);
                    rec.CellDeathNormalizedRateInInterval[i] = diff;
                }
            }
            // The accumulated curve is a running sum of net deaths over the peak: net deaths of 5,
            // 10 and 15 with a peak of 50 give 0.1, 0.3 and 0.6.
            rec.AccumulatedCellDeathNormalizedInInterval[0] = (double)rec.ApoptoticAnalysisDataFullDuration.NetTargetCellDeathPerInterval[0] / rec.MaxPathogenCells;
            for (int i = 1; i < rec.AccumulatedCellDeathNormalizedInInterval.Count<double>(); i++)
            {
                if (rec.MaxPathogenCells == 0 || rec.isOnlyPathogenCells || rec.isOnlyTcells)
                {
                    rec.AccumulatedCellDeathNormalizedInInterval[i] = 0;
                }
                else
                {
                    rec.AccumulatedCellDeathNormalizedInInterval[i] = rec.AccumulatedCellDeathNormalizedInInterval[i - 1] +(double)rec.ApoptoticAnalysisDataFullDuration.NetTargetCellDeathPerInterval[i] / rec.MaxPathogenCells;
                }

                if (rec.ApoptoticAnalysisDataFullDuration.RatioOfTcellsToPathogensInterval[i] == 0 || rec.isOnlyPathogenCells || rec.isOnlyTcells)
                {
                    rec.AccumulatedCellDeathNormalizedByTCellRatioInInterval[i] = 0;
                }else
                {
                    //compenstate for t-cells absent at this interval, by scaling the max ratio by the current ratio.
                    var cellRatioIntervalFactor = MaxTCellToPathogenRatio[i]/rec.ApoptoticAnalysisDataFullDuration.RatioOfTcellsToPathogensInterval[i];
                    rec.AccumulatedCellDeathNormalizedByTCellRatioInInterval[i] = cellRatioIntervalFactor * rec.AccumulatedCellDeathNormalizedInInterval[i];
                }
            }

            // remove annomalies in data caused by saturated cells at the end of the toggle video.
            var xcount = rec.IntervalCount;
            // End trimming for the derived curves: the last NumEndFramesToIgnore entries copy the
            // last kept interval.
            if (rec.IntervalCount > rec.NumEndFramesToIgnore)
            {
                for (int i = 0; i < rec.NumEndFramesToIgnore; i++)
                {
                    rec.CellDeathNormalizedRateInInterval[xcount - 1 - i] = rec.CellDeathNormalizedRateInInterval[xcount - 1 - rec.NumEndFramesToIgnore];
                    rec.AccumulatedCellDeathNormalizedByTCellRatioInInterval[xcount - 1 - i] = rec.AccumulatedCellDeathNormalizedByTCellRatioInInterval[xcount - 1 - rec.NumEndFramesToIgnore];
                    rec.ApoptoticAnalysisDataFullDuration.PathogenLivingCellsNormalizedPerInterval[xcount - 1 - i] = rec.ApoptoticAnalysisDataFullDuration.PathogenLivingCellsNormalizedPerInterval[xcount - 1 - rec.NumEndFramesToIgnore];
                    rec.TCellsNormalizedPerInterval[xcount - 1 - i] = rec.TCellsNormalizedPerInterval[xcount - 1 - rec.NumEndFramesToIgnore];
                }
            }

            // Calc minimum and max values of living pathogen cell counts to get the net target cell death.
            int minPathogenCellCounts = int.MaxValue;
            // NetTargetCellDeath is the largest living count minus the smallest, over every
            // interval including the trimmed tail. For example, counts from 50 down to 35 give 15.
            int maxPathogenCellCounts = int.MinValue;
            for (int i = 0; i < rec.ApoptoticAnalysisDataFullDuration.PathogenLivingCellsNormalizedPerInterval.Count<double>(); i++)
            {
                if (rec.ApoptoticAnalysisDataFullDuration.PathogenCellsLivingPerInterval[i] < minPathogenCellCounts)
                {
                    minPathogenCellCounts = rec.ApoptoticAnalysisDataFullDuration.PathogenCellsLivingPerInterval[i];
                }
                if (rec.ApoptoticAnalysisDataFullDuration.PathogenCellsLivingPerInterval[i] > maxPathogenCellCounts)
                {
                    maxPathogenCellCounts = rec.ApoptoticAnalysisDataFullDuration.PathogenCellsLivingPerInterval[i];
                }
            }
            var netCellDeathCount = maxPathogenCellCounts - minPathogenCellCounts;
            if (netCellDeathCount < 0)
            {
                netCellDeathCount = 0;
            }
            rec.ApoptoticAnalysisDataFullDuration.NetTargetCellDeath = netCellDeathCount;


            //find the interval that has the peak number of apoptotic cell bodies, zero the cytoxicity for all intervals before the peak
            // for the subsequent intervals that have the peak number, calculate the cytotoxicity and find the highest value
            // exclude all additional intervals that have a cytoxicity value that is 80% or less of the peak cytotoxicity value.
            int peakApoptoticCountIndex = 0;
            // Despite its name, this scans the normalized living curve. Values are compared with
            // an int that only becomes 1 when a value reaches 1.0, so the index moves to each
            // positive value until the first 1.0. For example, 0.5, 0.7, 1.0, 0.8 give index 2,
            // the first interval at the peak living count.
            int peakApoptoticCount = 0;
            for (int i = 0; i < rec.ApoptoticAnalysisDataFullDuration.PathogenLivingCellsNormalizedPerInterval.Count(); i++)
            {
                if (rec.ApoptoticAnalysisDataFullDuration.PathogenLivingCellsNormalizedPerInterval[i] > peakApoptoticCount)
                {
                    peakApoptoticCount = (int)rec.ApoptoticAnalysisDataFullDuration.PathogenLivingCellsNormalizedPerInterval[i];
                    peakApoptoticCountIndex = i;
                }
            }

            //set to zero the cytotoxicity for all intervals before the peak
            for (int i = 0; i < peakApoptoticCountIndex; i++)
            {
                // Intervals before the peak keep zero cytotoxicity, which they already have from
                // the allocation above.
                rec.ApoptoticAnalysisDataFullDuration.CytotoxicityPerInterval[i] = 0.0; //cytotoixcity is reversed from the accumulated cell death rate
            }

            if (!rec.isOnlyPathogenCells && !rec.isOnlyTcells)
            {
                int intervalWithPeakCytoxicity = peakApoptoticCountIndex;
                double peakCytotoxicity = 0;
                double acceptableRangeOfPeakCytotoxicity = 0;
                // From the peak onward, cytotoxicity comes from ComputeCytotoxicity. The highest
                // value and its interval are tracked, and the acceptance threshold is set to 80%
                // of that highest value.
                for (int i = peakApoptoticCountIndex; i < rec.ApoptoticAnalysisDataFullDuration.PathogenLivingCellsNormalizedPerInterval.Count(); i++)
                {
                    rec.ApoptoticAnalysisDataFullDuration.CytotoxicityPerInterval[i] =  ComputeCytotoxicity(rec, i);
                    if (rec.ApoptoticAnalysisDataFullDuration.CytotoxicityPerInterval[i] > peakCytotoxicity)
                    {
                        intervalWithPeakCytoxicity = i;
                        peakCytotoxicity = rec.ApoptoticAnalysisDataFullDuration.CytotoxicityPerInterval[i];
                        acceptableRangeOfPeakCytotoxicity = peakCytotoxicity * 0.8;
                    }
                }

                // The cutoff is one past the first interval from the peak onward whose
                // cytotoxicity reaches the 80% threshold. For example, with the peak at index 2
                // and values 0, 0.1, 0.3, 0.45, 0.5 at indexes 2 to 6, the threshold is 0.4, index
                // 5 qualifies, and the cutoff is 6. Without any positive cytotoxicity the cutoff
                // stays 0 and the fallback line is used.
                int cutOffIndex = 0;
                if (acceptableRangeOfPeakCytotoxicity > 0)
                {
                    cutOffIndex = intervalWithPeakCytoxicity + 1;
                    for (int i = peakApoptoticCountIndex; i < cutOffIndex; i++)
                    {
                        if (rec.ApoptoticAnalysisDataFullDuration.CytotoxicityPerInterval[i] >= acceptableRangeOfPeakCytotoxicity)
                        {
                            cutOffIndex = i + 1;
                            break;
                        }
                    }
                }

                if (cutOffIndex > 1) 
                    // greater than 1, because we need to have at least 2 intervals to calculate the linear fit
                    // otherwise fall back to default values
                {
                    // The fit data covers intervals 0 up to the cutoff, including the zeros before
                    // the peak. X is in seconds from the start and Y is the cytotoxicity fraction.
                    double[] x = new double[cutOffIndex];
                    double[] y = new double[cutOffIndex];
                    for (int i = 0; i < cutOffIndex; i++)
                    {
                        x[i] = i * this.ExperimentSet.EvaluationIntervalSeconds;
                        y[i] = rec.ApoptoticAnalysisDataFullDuration.CytotoxicityPerInterval[i];
                    }


                    // perform adjusting the curve to a linear fit
                    var dataX = MathNet.Numerics.LinearAlgebra.Double.DenseVector.OfArray(x);
                    var dataY = MathNet.Numerics.LinearAlgebra.Double.DenseVector.OfArray(y);

                    // Create a cubic spline interpolation
                    var spline = MathNet.Numerics.Interpolation.CubicSpline.InterpolateNatural(dataX, dataY);

                    // Calculate the 1st derivative of the spline
                    var dataYPrime = new MathNet.Numerics.LinearAlgebra.Double.DenseVector(dataX.Count);
                    for (int i = 0; i < dataX.Count; i++)
                    {
                        dataYPrime[i] = spline.Differentiate(dataX[i]);
                    }
                    // The derivatives are sorted into descending order in a copy. The cutoff is
                    // the twelfth largest, or the smallest when there are fewer than 12 points.
                    var sortedy = MathNet.Numerics.LinearAlgebra.Double.DenseVector.OfVector(dataYPrime);
                    // Sort the list in descending order
                    MathNet.Numerics.Sorting.Sort(sortedy, Comparer<double>.Create((x, y) => x > y ? -1 : x < y ? 1 : 0));

                    int maxSlopeCount = Math.Min(12, dataYPrime.Count());
                    double maxSlopeCutOff = sortedy[maxSlopeCount - 1];

                    // Keeps the interval indexes, not the slopes, whose slope reaches the cutoff.
                    // There are up to 12 of them, with ties adding more, and they stay in
                    // ascending order. With 6 points all six indexes 0 to 5 are kept.
                    var itemsAsListNoNoise = new List<double>();
                    for (int i = 0; i < dataYPrime.Count(); i++)
                    {
                        if (dataYPrime[i] >= maxSlopeCutOff)
                        {
                            itemsAsListNoNoise.Add(i);
                        }
                    }

                    // Inserts the rounded-down median index just before the first index above the
                    // median. For indexes 0 to 5 the median is 2.5, so 2 is inserted before 3,
                    // giving 0, 1, 2, 2, 3, 4, 5.
                    var initialMedian = MathNet.Numerics.Statistics.Statistics.Median(itemsAsListNoNoise);
                    for (int i = 0; i < itemsAsListNoNoise.Count; i++)
                    {
                        if (itemsAsListNoNoise[i] > initialMedian)
                        {
                            itemsAsListNoNoise.Insert(i, Math.Floor(initialMedian));
                            break;
                        }
                    }
                    // A second spline runs through the kept indexes against their position in the
                    // list. Its derivative shows where the index sequence jumps.
                    var dataX2 = MathNet.Numerics.LinearAlgebra.Double.DenseVector.OfArray(Enumerable.Range(0, itemsAsListNoNoise.Count()).Select(System.Convert.ToDouble).ToArray());
                    var dataY2 = MathNet.Numerics.LinearAlgebra.Double.DenseVector.OfArray(itemsAsListNoNoise.ToArray());

                    // Create a cubic spline interpolation
                    var spline2 = MathNet.Numerics.Interpolation.CubicSpline.InterpolateNatural(dataX2, dataY2);
                    var yprime2 = new MathNet.Numerics.LinearAlgebra.Double.DenseVector(dataX2.Count);
                    for (int i = 0; i < dataX2.Count; i++)
                    {
                        yprime2[i] = spline2.Differentiate(dataX2[i]);
                    }

                    // Entries where the index sequence climbs by 6 or more per step are removed. j
                    // tracks the position in the shrinking list, while yprime2 is read at the
                    // original position i.
                    var cuttoffSlopeValue = 6.0;
                    var j = 0;
                    for (int i = 0; i < itemsAsListNoNoise.Count; i++)
                    {
                        if (yprime2[i] >= cuttoffSlopeValue) // noise in original data series
                        {
                            itemsAsListNoNoise.RemoveAt(j);
                        }
                        else
                        {
                            j++;
                        }
                    }

                    // Builds a vector twice as long: the kept indexes, plus each index + 1.
                    // Indexes at or past the last x entry are first clamped to x.Length - 2. Then
                    // it sorts, so each kept interval contributes both its start and its next
                    // point. For example, with 6 points, index 5 becomes 4 and then 5.
                    var itemsAsDenseVector = MathNet.Numerics.LinearAlgebra.Double.DenseVector.Create(itemsAsListNoNoise.Count() * 2, 0);
                    itemsAsDenseVector.SetSubVector(0, itemsAsListNoNoise.Count(), MathNet.Numerics.LinearAlgebra.Double.DenseVector.OfArray(itemsAsListNoNoise.ToArray()));
                    itemsAsDenseVector.SetSubVector(itemsAsListNoNoise.Count(), itemsAsListNoNoise.Count(), MathNet.Numerics.LinearAlgebra.Double.DenseVector.OfArray(itemsAsListNoNoise.Select<double, double>(item => ((item < x.Length - 1) ? item : x.Length - 2)).ToArray()).Add(1) );
                    MathNet.Numerics.Sorting.Sort(itemsAsDenseVector);


                    double[] doubleArray1 = new double[itemsAsDenseVector.Count];
                    double[] doubleArray2 = new double[itemsAsDenseVector.Count];
                    for (int i = 0; i < itemsAsDenseVector.Count; i++)
                    {
                        // Indexes are mapped back to seconds and cytotoxicity. Repeated indexes
                        // appear more than once and so weigh more in the fit.
                        int index = Convert.ToInt32(itemsAsDenseVector[i]);
                        doubleArray1[i] = x[index];
                        doubleArray2[i] = y[index];
                    }

                    // Perform linear regression on best fit range.
                    var fitAligned = MathNet.Numerics.Fit.Line(doubleArray1, doubleArray2);
                    var intercept = fitAligned.Item1;
                    var slope = fitAligned.Item2;
                    for (int i = 0; i < itemsAsDenseVector.Count; i++)
                    {
                        rec.ApoptoticAnalysisDataFullDuration.PathogenApoptoicCellsNormalizedPerIntervalLinFit.Add(new PointF((float)doubleArray1[i], (float)(intercept + slope * doubleArray1[i])));
                    }
                }
                else
                {
                    // Fallback line from (0, 0) to (full duration in seconds, 0). CreateKEs then
                    // gets a positive duration and zero dead targets, so KE is 0 whenever
                    // effectors were present at the start.
                    rec.ApoptoticAnalysisDataFullDuration.PathogenApoptoicCellsNormalizedPerIntervalLinFit.Add(new PointF(0, 0));
                    rec.ApoptoticAnalysisDataFullDuration.PathogenApoptoicCellsNormalizedPerIntervalLinFit.Add(new PointF(rec.IntervalCount * (float)this.ExperimentSet.EvaluationIntervalSeconds, 0));
                }
            }
            else
            {
                // Single-type wells get the same flat fallback line.
                rec.ApoptoticAnalysisDataFullDuration.PathogenApoptoicCellsNormalizedPerIntervalLinFit.Add(new PointF(0, 0));
                rec.ApoptoticAnalysisDataFullDuration.PathogenApoptoicCellsNormalizedPerIntervalLinFit.Add(new PointF(rec.IntervalCount * (float)this.ExperimentSet.EvaluationIntervalSeconds, 0));
            }

        }

        /// <summary>
        /// Keeps tracks whose duration, TotalFrames times SecondsPerFrame, is at least
        /// MinTrackDurationSeconds; for example, 10 frames at 30 s give 300 s and pass a 300 s
        /// minimum. A null Cells array becomes an empty array.
        /// </summary>
        protected override void removeShortCellTracks(ChemotaxisTrackRecording rec)
        {
            List<TrackCell> newList = new List<TrackCell>();

            var items = rec.Cells ?? System.Array.Empty<ChemotaxisTrackRecording.TrackCell>();
            foreach (var item in items)
            {
                var minTrackDur = this.ExperimentSet.MinTrackDurationSeconds;

                var trackDurationSeconds = item.TotalFrames * this.ExperimentSet.SecondsPerFrame;

                if (trackDurationSeconds < minTrackDur ) continue;

                newList.Add(item);
            }
            rec.Cells = newList.ToArray();
        }

        /// <summary>
        /// Virtual gate called before an attack event is stored; it always accepts in this class.
        /// </summary>
        protected virtual bool isTrueAttack(ChemotaxisTrackRecording.TrackCell tcell, ChemotaxisTrackRecording.TrackCell.AttackEvent attackEvent, ChemotaxisTrackRecording rec)
        {
            return true;
        }
        /// <summary>
        /// Counts distinct targets attacked and killed per effector, total synapses, and the number
        /// of effectors with at least one kill. It builds attack, kill and time-to-death histograms
        /// and sets AveActiveTCells. It reads AttackEvents from findActualContactAttacks and
        /// WasKilled from getApoptoticBodiesInterval and findActualContactAttacks.
        /// </summary>
        protected void calculateAttacksPerTCell(ChemotaxisTrackRecording rec)
        {
            checkIfOnlyOneTypeOfCell(rec);

            // within a given interval, calculate the number of attacks per T-cell
            var inter = getIntervalCount(rec);
            var startFrame = 0;
            var intervalCount = (int)( this.ExperimentSet.EvaluationIntervalSeconds / rec.SecondsBetweenFrames);
            // n = 10 gives 11 bins for counts 0 to 10. An effector with more than 10 distinct
            // targets falls outside the histogram and is not binned.
            int n = 10;
            rec.NumberOfAttacksHistogram = Enumerable.Repeat(0, n + 1).ToArray();
            rec.NumberOfAttacksNormalizedHistogram = Enumerable.Repeat(0.0, n + 1).ToArray();
            rec.NumberOfAttacksBinValues = Enumerable.Repeat(0.0, n + 1).ToArray();
            rec.NumberOfEffectiveAttacksHistogram = Enumerable.Repeat(0, n + 1).ToArray();
            rec.NumberOfEffectiveAttacksBinValues = Enumerable.Repeat(0.0, n + 1).ToArray();
            rec.NumberOfEffectiveAttacksNormalizedHistogram = Enumerable.Repeat(0.0, n + 1).ToArray();

            // Time-to-death bins are 8 frames wide in minutes and cover up to 12 hours. With 60 s
            // frames the bins are 8 minutes wide starting at 1 minute, n2 = (int)(719 / 8) + 1 =
            // 90, so the arrays hold 91 entries.
            double maxTimeMinutes = 12 * 60;
            
            double minTimeMinutes = rec.SecondsBetweenFrames / 60.0;
            double bin_size = rec.SecondsBetweenFrames * 8.0 / 60.0; 
            int n2 = (int)((maxTimeMinutes - minTimeMinutes) / bin_size) + 1;

            rec.TimeToCellDeathHistogram = Enumerable.Repeat(0, n2 + 1).ToArray();
            rec.TimeToCellDeathBinValues = Enumerable.Repeat(0.0, n2 + 1).ToArray();
            // Single-type wells return after allocation, leaving every histogram at zero.
            if (rec.isOnlyTcells || rec.isOnlyPathogenCells)
            {
                return;
            }
            double maxAttacks = double.MinValue;
            double minAttacks = double.MaxValue;
            double maxKills = double.MinValue;
            double minKills = double.MaxValue;

            // The synapse totals are reset, but NumberOfActiveTCells and each effector's
            // NumberDistinctPathogensKilled are incremented on top of their current values.
            rec.TotalSynapses = 0;
            rec.TotalSynapsesResultingInDeath = 0;
            if (rec.TCellsTracks == null)
                return;
            foreach (var tcell in rec.TCellsTracks)
            {
                if( tcell != null)
                {
                    var list = new System.Collections.Generic.List<ChemotaxisTrackRecording.TrackCell>();

                    if( tcell.AttackEvents != null)
                    {
                        bool atLeastOneKill = false;
                        foreach( var attackEvent in tcell.AttackEvents )
                        {
                            var target = attackEvent.TargetCell;
                            // A target is counted once per effector however many attack events
                            // point to it. Each distinct target adds a synapse, and a killed one
                            // adds a kill.
                            if (target != null && !list.Contains(target))
                            {
                                rec.TotalSynapses++;
                                list.Add(target);
                                if (target.WasKilled)
                                {
                                    rec.TotalSynapsesResultingInDeath++;
                                    atLeastOneKill = true;
                                    tcell.NumberDistinctPathogensKilled++;
                                }
                            }
                        }
                        if( atLeastOneKill)
                        {
                            rec.NumberOfActiveTCells++;
                        }
                    }
                    tcell.NumberDistinctPathogensAttacked = list.Count();
                    if (tcell.NumberDistinctPathogensAttacked > maxAttacks)
                    {
                        maxAttacks = tcell.NumberDistinctPathogensAttacked;
                    }
                    if ( tcell.NumberDistinctPathogensAttacked <  minAttacks)
                    {
                        minAttacks =  tcell.NumberDistinctPathogensAttacked;
                    }
                }
            }
            for (int i = 0; i < rec.TimeToCellDeathBinValues.Count<double>(); i++)
            {
                // Bin values are upper edges: with 8-minute bins they are 8, 16, 24 and so on.
                rec.TimeToCellDeathBinValues[i] = i * bin_size + bin_size;
            }

            double attackBinSize = 1d;
            for (int i = 0; i < rec.NumberOfAttacksBinValues.Count<double>(); i++)
            {
                rec.NumberOfAttacksBinValues[i] =  (i*attackBinSize);
            }
            if (rec.TCellsTracks == null)
                return;
            foreach (var tcell in rec.TCellsTracks)
            {
                if( tcell != null)
                {
                    int attackIndex = (int)(tcell.NumberDistinctPathogensAttacked / attackBinSize);
                    if (attackIndex < 0) attackIndex = 0;
                    if (attackIndex <= rec.NumberOfAttacksHistogram.Length - 1)
                    {
                        rec.NumberOfAttacksHistogram[attackIndex]++;

                        if (tcell.AttackEvents != null)
                        {
                            foreach( var attackEvent in tcell.AttackEvents)
                            {
                                if (attackEvent.TargetCell is not null && attackEvent.TargetCell.WasKilled && attackEvent.TimeToTargetDeathSeconds > 0)
                                {
                                    // Times to death are binned only for effectors whose attack
                                    // count fit in the attack histogram. Bins are found by
                                    // subtracting the one-frame minimum: 1800 s is 30 minutes, and
                                    // (30 - 1) / 8 = 3.6 gives bin 3. Times past the last bin are
                                    // dropped.
                                    int timeToCellDeathIndex = (int)((attackEvent.TimeToTargetDeathSeconds / 60.0 - minTimeMinutes) / bin_size);
                                    if (timeToCellDeathIndex < 0) timeToCellDeathIndex = 0;
                                    if (timeToCellDeathIndex <= rec.TimeToCellDeathHistogram.Length - 1)
                                    {
                                        rec.TimeToCellDeathHistogram[timeToCellDeathIndex]++;
                                    }
                                }
                            }
                        }
                        if (tcell.NumberDistinctPathogensKilled > maxKills)
                        {
                            maxKills = tcell.NumberDistinctPathogensKilled;
                        }
                        if ( tcell.NumberDistinctPathogensKilled < minKills)
                        {
                            minKills =  tcell.NumberDistinctPathogensKilled;
                        }
                    }
                }
            }
            for (int i = 0; i < rec.NumberOfAttacksNormalizedHistogram.Count(); i++)
            {
                if( rec.TCellsTracks.Count() == 0)
                {
                    rec.NumberOfAttacksNormalizedHistogram[i] = 0.0;
                }
                else
                {
                    // Each bin is divided by the number of effector tracks, giving a fraction of
                    // effectors.
                    rec.NumberOfAttacksNormalizedHistogram[i] = (double)rec.NumberOfAttacksHistogram[i] / rec.TCellsTracks.Count();
                }
            }

            // Effectors with at least one attack: the average effector count times the fraction
            // not in the zero-attack bin. For example, 20 with 25% at zero gives 15. This
            // attack-based figure differs from NumberOfActiveTCells, which counts effectors with
            // at least one kill.
            rec.AveActiveTCells = rec.AveTCells * (1.0f - rec.NumberOfAttacksNormalizedHistogram[0]);

            //calculation of histogram of number of targets killed and percent of effectors that kill from 0 to 10 (NO_CELLS_KILLED, 1,2,3,4,5,6,7,8,9 and >=10)
            double binSize = 1;
            for (int i = 0; i < rec.NumberOfEffectiveAttacksBinValues.Count<double>(); i++)
            {
                rec.NumberOfEffectiveAttacksBinValues[i] =  (i*binSize);
            }

            foreach (var tcell in rec.TCellsTracks)
            {
                if( tcell != null)
                {
                    // Kill counts are binned the same way, and counts above 10 are dropped. The
                    // normalized value is recomputed on every increment, so it ends as the bin
                    // count divided by the number of effector tracks.
                    int attackIndex = (int)(tcell.NumberDistinctPathogensKilled / binSize);
                    if (attackIndex < 0) attackIndex = 0;
                    if (attackIndex <= rec.NumberOfEffectiveAttacksHistogram.Length - 1)
                    {
                        rec.NumberOfEffectiveAttacksHistogram[attackIndex]++;
                        if (rec.TCellsTracks.Count() == 0)
                        {
                            rec.NumberOfEffectiveAttacksHistogram[attackIndex] = 0;
                        }
                        if (rec.TCellsTracks.Count() == 0)
                        {
                            rec.NumberOfEffectiveAttacksNormalizedHistogram[attackIndex] = 0.0;
                        }
                        else
                        {
                            rec.NumberOfEffectiveAttacksNormalizedHistogram[attackIndex] = (double)rec.NumberOfEffectiveAttacksHistogram[attackIndex] / rec.TCellsTracks.Count();
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Counts, per interval, the attack events that touch it, and divides by that interval's
        /// effector count. Windows are frame ranges j × k to j × k + k, with k the frames per
        /// interval and at least 1.
        /// </summary>
        protected void calculateAttacksPerInterval(ChemotaxisTrackRecording rec)
        {
            var intervals = getIntervalCount(rec);
            var startFrame = 0;
            var intervalCount = (int)(this.ExperimentSet.EvaluationIntervalSeconds / rec.SecondsBetweenFrames);
            if (intervalCount < 1)
            {
                intervalCount = 1;
            }

            rec.SynapsesInInterval = Enumerable.Repeat(0, rec.IntervalCount).ToArray();
            rec.SynapsesNormalizedInInterval = Enumerable.Repeat(0.0, rec.IntervalCount).ToArray();
            if (rec.TCellsTracks == null)
                return;
            foreach (var tcell in rec.TCellsTracks)
            {
                if( tcell != null)
                {
                    var attackEvents = tcell.AttackEvents;
                    if (attackEvents != null)
                    {
                        for (int i = 0; i < attackEvents.Count(); i++)
                        {
                            var attackEvent = attackEvents[i];
                            // map each attackEvent Start and Stop frames to a corresponding interval
                            for (int j = 0; j < intervals - 1; j++)
                            {
                                var firstFrame = j * intervalCount;
                                var lastFrame = firstFrame + intervalCount;
                                if (rec.isOnlyTcells || rec.isOnlyPathogenCells)
                                {
                                    rec.SynapsesInInterval[j] = 0;
                                    rec.SynapsesNormalizedInInterval[j] = 0.0;
                                }
                                else if ((attackEvent.StopFrameGT >= firstFrame && attackEvent.StopFrameGT <= lastFrame) ||
                                    (attackEvent.StartFrameGT >= firstFrame && attackEvent.StartFrameGT <= lastFrame) ||
                                        (attackEvent.StartFrameGT <= firstFrame && attackEvent.StopFrameGT >= lastFrame))
                                {
                                    rec.SynapsesInInterval[j]++;
                                    if (rec.TCellsPerInterval == null || j >= rec.TCellsPerInterval.Length || rec.TCellsPerInterval[j] == 0)
                                    {
                                        rec.SynapsesNormalizedInInterval[j] = 0;
                                    }
                                    else
                                    {
                                        rec.SynapsesNormalizedInInterval[j] =  (double)rec.SynapsesInInterval[j]/rec.TCellsPerInterval[j];
                                    }
                                }
                            }
                            // After each event the last interval copies the second-to-last, since
                            // the loop above stops one interval early.
                            rec.SynapsesInInterval[intervals - 1] = rec.SynapsesInInterval[intervals - 2];
                            rec.SynapsesNormalizedInInterval[intervals - 1] =  rec.SynapsesNormalizedInInterval[intervals - 2];
                        }
                    }
                }
            }
        }


        protected void calculateContactHistogram(ChemotaxisTrackRecording rec)
        {
            int n = 20;
            double maxTime = double.MinValue;
            double minTime = double.MaxValue;
            if( rec.Cells == null)
                return;
            foreach (var cell in rec.Cells)
            {
                if (string.Equals(cell.CellType, "PATHOGEN", StringComparison.OrdinalIgnoreCase) && cell.PotentialAttackers != null)
                {
                    foreach (var tcell in cell.PotentialAttackers)
                    {
                        if (tcell?.ContactEvents != null)
                        {
                            foreach (var attackEvent in tcell.ContactEvents)
                            {
                                var time = (attackEvent.StopFrameGT - attackEvent.StartFrameGT) * rec.SecondsBetweenFrames/60.0;
                                if (time > maxTime)
                                {
                                    maxTime = time;
                                }
                                if (time < minTime)
                                {
                                    minTime = time;
                                }
                            }
                        }
                    }
                }
            }


            // The contact histogram uses fixed bounds: up to 360 minutes, a minimum of one frame
            // in minutes, and bins 8 frames wide. With 60 s frames this gives 8-minute bins, n =
            // (int)(359 / 8) + 1 = 45 and 46 bins. Bin values are upper edges converted to hours,
            // so 8 minutes becomes about 0.133 h.
            maxTime = 360;
            minTime = rec.SecondsBetweenFrames/60.0;
            double bin_size = rec.SecondsBetweenFrames * 8.0 / 60.0;
            n = (int)((maxTime - minTime) / bin_size) + 1;
            rec.TCellToPathogenContactDurationHistogram = Enumerable.Repeat(0, n + 1).ToArray();
            rec.TCellToPathogenContactDurationHistogramBinValues = Enumerable.Repeat(0.0, n + 1).ToArray();
            for (int i = 0; i < rec.TCellToPathogenContactDurationHistogramBinValues.Count<double>(); i++)
            {
                rec.TCellToPathogenContactDurationHistogramBinValues[i] = (double)(i * bin_size +bin_size)/60;
            }

            foreach (var cell in rec.Cells)
            {
                if (string.Equals(cell.CellType, "PATHOGEN", StringComparison.OrdinalIgnoreCase) && cell.PotentialAttackers != null)
                {
                    foreach (var tcell in cell.PotentialAttackers)
                    {
                        if (tcell?.ContactEvents != null)
                        {
                            foreach (var attackEvent in tcell.ContactEvents)
                            {
                                // Each contact event's duration in minutes, minus the minimum,
                                // divided by the bin width gives the bin index: a 30-minute
                                // contact goes to bin 3. Longer contacts fall outside and are
                                // dropped. Every contact event of an attacker is counted, whatever
                                // its target, once for each target that lists that attacker.
                                int index = (int)(((attackEvent.StopFrameGT - attackEvent.StartFrameGT)* rec.SecondsBetweenFrames/60.0 - minTime) / bin_size);
                                if (index < 0) index = 0;
                                if (index <= rec.TCellToPathogenContactDurationHistogram.Length - 1)
                                {
                                    try
                                    {
                                        rec.TCellToPathogenContactDurationHistogram[index]++;
                                    }
                                    catch (Exception ex)
                                    {
                                       System.Console.WriteLine("Error in TCellToPathogenContactDurationHistogram: " + ex.Message);
                                    }
                                }
                            }
                        }
                    }
                }
            }

        }


        /// <summary>
        /// Effector tracks (matched case-insensitively) enter TCellsTracks when
        /// CellExistsBetweenGlobalFrameIndexes(0, MinFramesAllRecordings) is true and they last at
        /// least two evaluation intervals. For example, with 1800 s intervals and 60 s frames a
        /// track needs 60 frames. The list is rebuilt from scratch on each call.
        /// </summary>
        protected virtual void countTCellTracks(ChemotaxisTrackRecording rec)
        {
            rec.TCellsTracks = new System.Collections.Generic.List<ChemotaxisTrackRecording.TrackCell>();
            if (rec.Cells == null)
                return;
            foreach (var cell in rec.Cells)
            {
                if (string.Equals(cell.CellType, "TCELL", StringComparison.OrdinalIgnoreCase))
                {
                    if (cell.CellExistsBetweenGlobalFrameIndexes(0, rec.MinFramesAllRecordings) && cell.TotalFrames * rec.SecondsBetweenFrames >= (2.0 * ExperimentSet.EvaluationIntervalSeconds))
                    {
                        rec.TCellsTracks.Add(cell);
                    }
                }
            }
            rec.TotalTCellTracks = rec.TCellsTracks.Count();
        }

        /// <summary>
        /// Returns true when the given contact event overlaps, with inclusive ends, any other
        /// contact event already stored on the same attacker, whatever its target. For example, an
        /// existing 10 to 20 and a new event starting at 20 overlap.
        /// </summary>
        private  bool isOverLapEvent( ChemotaxisTrackRecording.TrackCell attacker, ChemotaxisTrackRecording.TrackCell.AttackEvent contactEvent)
        {
            bool rc = false;
            if( attacker.ContactEvents == null)
            {
                return rc;
            }
            foreach (var ce in attacker.ContactEvents)
            {
                if( contactEvent != ce)
                {
                    if( contactEvent.StartFrameGT >= ce.StartFrameGT && contactEvent.StartFrameGT <= ce.StopFrameGT)
                    {
                        rc = true;
                    }else if( contactEvent.StopFrameGT >= ce.StartFrameGT && contactEvent.StartFrameGT <= ce.StopFrameGT)
                    {
                        rc = true;
                    }
                }
            }
            return rc;
        }
        /// <summary>
        /// Scans each effector/target pair with an in-range event and opens a contact event when
        /// the effector comes within ContactRangeUm. After the contact lasts longer than the
        /// required time, it opens an attack event and marks the target killed if the target's last
        /// position is dead. A second pass then resolves attack events of one effector that overlap
        /// in time.
        /// </summary>
        protected void findActualContactAttacks(ChemotaxisTrackRecording rec)
        {
            // The thresholds are reset from the virtual hooks on every call, so the values below
            // always come from them.
            InitializeContactRange();
            InitializeNumSecondTCellMustBeInContactWithPathogen();

            if( rec.Cells == null)
                return;
            foreach (var cell in rec.Cells)
            {
                if (cell.CellType?.ToUpper() != "PATHOGEN")
                    continue;
                if (cell.PotentialAttackers != null)
                {
                    foreach (var trackCell in cell.PotentialAttackers)
                    {
                        if (trackCell.InRangeEvents != null)
                        {
                            foreach (var inRangeEvent in trackCell.InRangeEvents)
                            {
                                // Only in-range events for this target start a scan. Each such
                                // event rescans the whole overlap of the two tracks; contacts
                                // found again overlap the ones already stored, are rejected by
                                // isOverLapEvent, and therefore open no attack.
                                if (!ReferenceEquals(inRangeEvent.TargetCell,cell))
                                {
                                    continue;
                                }
                                var endFrameGT = inRangeEvent.StopFrameGT;
                                // Positions are compared in pixels, so the micrometre range is
                                // converted; for example, 20 µm at 0.5 µm per pixel gives 40
                                // pixels.
                                double contactRange = ContactRangeUm / this.ExperimentSet.MicronsPerPixel;
                                double contactDuration = 0;
                                float n = this.NumSecondTCellMustBeInContactWithPathogen/(float)rec.SecondsBetweenFrames;
                                ChemotaxisTrackRecording.TrackCell.AttackEvent ae = null;
                                ChemotaxisTrackRecording.TrackCell.AttackEvent ce = null;
                                for (int i = 0; i < trackCell.TotalFrames; i++)
                                {
                                    var globalTimeIndex = trackCell.GetGlobalTimeFromFrameIndex(i);

                                    // Frames before the target appears are skipped, and the scan
                                    // stops at the end of the recording or of the target's track.
                                    if (globalTimeIndex < cell.StartFrame)
                                    {
                                        continue;
                                    }
                        
                                    if (globalTimeIndex >= rec.TotalFrames)
                                    {
                                        System.Console.WriteLine("Error in TCellToPathogenContactDurationHistogram: GlobalTimeIndex >= rec.totalFrames");
                                        break;
                                    }
                                    if (globalTimeIndex >= cell.StartFrame + cell.TotalFrames)
                                    {
                                        break;
                                    }

                                    bool therapyActive = true;
                                    // calculateCellDeathRates, which assigns
                                    // CytotoxicityPerInterval, runs later in
                                    // OrderedKECalculationsPart2. This check therefore sees
                                    // whatever the array held before this pass, and a null array
                                    // leaves therapyActive true.
                                    if( rec.ApoptoticAnalysisDataFullDuration.CytotoxicityPerInterval != null &&
                                        globalTimeIndex >= 0 &&
                                        globalTimeIndex < rec.ApoptoticAnalysisDataFullDuration.CytotoxicityPerInterval.Length
                                        )
                                    {
                                        if (rec.ApoptoticAnalysisDataFullDuration.CytotoxicityPerInterval[globalTimeIndex] == 0.0)
                                        {
                                            therapyActive = false;
                                        }
                                    }

                                    var pathogenFrameIndex = cell.GetCellFrameIndexFromGlobalFrameIndex(globalTimeIndex);

                                    var posArr = cell.Positions;
                                    int posLen = posArr != null ? posArr.Length : 0;

                                    var ticArr = trackCell.Positions;
                                    int ticLen = ticArr != null ? ticArr.Length : 0;

                                    if (posArr is not null && ticArr is not null &&
                                        pathogenFrameIndex >= 0 && pathogenFrameIndex < posLen &&
                                        i >= 0 && i < ticLen &&
                                        trackCell.Positions is not null &&
                                        cell.Positions is not null)
                                    {
                                        double distance = Distance(trackCell.Positions[i], cell.Positions[pathogenFrameIndex]);
                                        if (distance < contactRange)
                                        {

                                            // A contact event opens on the first in-range frame
                                            // unless it would overlap another contact of the same
                                            // attacker. In that case ce stays null, and no attack
                                            // can open during this stretch of contact.
                                            if (ce == null)
                                            {
                                                ChemotaxisTrackRecording.TrackCell.AttackEvent attackEvent = new ChemotaxisTrackRecording.TrackCell.AttackEvent();
                                                attackEvent.StartFrameGT = globalTimeIndex;
                                                attackEvent.StopFrameGT = globalTimeIndex;
                                                attackEvent.TargetCell = cell;
                                                if (trackCell.ContactEvents == null)
                                                {
                                                    trackCell.ContactEvents = new System.Collections.Generic.List<ChemotaxisTrackRecording.TrackCell.AttackEvent>();
                                                }
                                                attackEvent.DistanceToTargetPixels = distance;
                                                if (!isOverLapEvent(trackCell, attackEvent))
                                                {
                                                    trackCell.ContactEvents.Add(attackEvent);
                                                    ce = attackEvent;
                                                }
                                                else
                                                {
                                                    ce = null;
                                                }
                                            }
                                            // Contact time adds one frame interval per in-range
                                            // frame and is reset to 0 when the effector leaves
                                            // range.
                                            contactDuration += rec.SecondsBetweenFrames;
                                            if (ce != null && contactDuration > NumSecondTCellMustBeInContactWithPathogen)
                                            {

                                                if (ae == null)
                                                {
                                                    // The attack starts at the frame where the required
                                                    // contact time is first exceeded, not where the
                                                    // contact began, so TimeToTargetDeathSeconds is
                                                    // measured from this later frame.
                                                    ChemotaxisTrackRecording.TrackCell.AttackEvent attackEvent = new ChemotaxisTrackRecording.TrackCell.AttackEvent();
                                                    attackEvent.TargetCell = cell;
                                                    attackEvent.StartFrameGT = trackCell.GetGlobalTimeFromFrameIndex(i);
                                                    attackEvent.DistanceToTargetPixels = distance;
                                                    if (trackCell.AttackEvents == null)
                                                    {
                                                        trackCell.AttackEvents = new System.Collections.Generic.List<ChemotaxisTrackRecording.TrackCell.AttackEvent>();
                                                    }
                                                    // The open contact is checked again for overlap
                                                    // before the attack is stored. If it overlaps, the
                                                    // contact is dropped from tracking but stays in
                                                    // ContactEvents.
                                                    if ( ce != null && isOverLapEvent(trackCell, ce))
                                                    {
                                                        ce = null;
                                                    }
                                                    else
                                                    {
                                                        if (isTrueAttack(trackCell, attackEvent, rec))
                                                        {
                                                            trackCell.AttackEvents.Add(attackEvent);
                                                            cell.HasBeenAttacked = true;
                                                            ae = attackEvent;
                                                        }
                                                    }
                                                }
                                                if (ae != null)
                                                {
                                                    // While contact lasts, StopFrameGT holds the current
                                                    // global frame index.
                                                    ae.StopFrameGT = globalTimeIndex;
                                                }
                                                // check for death.
                                                if (cell.Positions != null && cell.TotalFrames > 0 && cell.Positions[cell.TotalFrames - 1].IsDead && therapyActive)
                                                {
                                                    cell.WasKilled = true;
                                                    if( ae != null)
                                                    {
                                                        ae.TimeToTargetDeathSeconds = (ae.StopFrameGT - ae.StartFrameGT) * rec.SecondsBetweenFrames;
                                                    }
                                                }
                                            }
                                        }
                                        else
                                        {
                                            // Leaving range closes the open contact and attack at
                                            // the first out-of-range frame, so a later return
                                            // starts new events.
                                            contactDuration = 0;
                                            if (ce != null)
                                            {
                                                ce.StopFrameGT = globalTimeIndex;
                                                ce = null;
                                            }
                                            if (ae != null)
                                            {
                                                ae.StopFrameGT = globalTimeIndex;
                                                ae = null;
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            //IF TWO OVERLAPPING EVENTS IN TIME, NEED TO KEEP ONLY THE ONE THAT IS CLOSEST IN DISTANCE,
            if( rec.Cells == null)
                return;
            foreach (var cell in rec.Cells)
            {
                if (String.Equals(cell.CellType, "TCELL", StringComparison.OrdinalIgnoreCase) &&
                    cell.AttackEvents != null)
                {
                    // Only the first event is compared with the others. Events for a different
                    // target that overlap it in time are flagged, and the closest of them,
                    // starting from the first event's own distance, is kept. For example, a first
                    // event at 15 pixels, B at 10 and C at 12 keeps B and removes the first event
                    // and C.
                    var dups = new List<ChemotaxisTrackRecording.TrackCell.AttackEvent>();
                    var pos = new List<ChemotaxisTrackRecording.TrackCell.AttackEvent>();
                    foreach (var attackEvent in cell.AttackEvents)
                    {
                        if (!dups.Contains(attackEvent))
                        {
                            dups.Add(attackEvent);
                        }
                    }
                    if (dups.Count() > 1)
                    {
                        double dmin = double.MaxValue;
                        ChemotaxisTrackRecording.TrackCell.AttackEvent spared = null;
                        ChemotaxisTrackRecording.TrackCell.AttackEvent minAttackEvent = dups[0];
                        dmin = minAttackEvent.DistanceToTargetPixels;
                        spared = minAttackEvent;
                        var nOverlapCasesFound = false;
                        foreach (var d in dups)
                        {
                            if (minAttackEvent.TargetCell != d.TargetCell && overLapInTime(minAttackEvent, d))
                            {
                                minAttackEvent.HasTimeOverlap = true;
                                d.HasTimeOverlap = true;
                                nOverlapCasesFound = true;
                                if (d.DistanceToTargetPixels < dmin)
                                {
                                    dmin = d.DistanceToTargetPixels;
                                    spared = d;
                                }

                            }
                        }
                        if (nOverlapCasesFound)
                        {
                            foreach (var d in dups)
                            {
                                if (d.HasTimeOverlap && d != spared)
                                {
                                    pos.Add(d);
                                }
                            }
                            foreach (var d in pos)
                            {
                                if (cell.AttackEvents.Contains(d))
                                {
                                    cell.AttackEvents.Remove(d);
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Inclusive time overlap: true when either event starts within the other's span. Frames 10
        /// to 20 and 20 to 30 overlap; 10 to 20 and 21 to 30 do not.
        /// </summary>
        private bool overLapInTime(ChemotaxisTrackRecording.TrackCell.AttackEvent t1, ChemotaxisTrackRecording.TrackCell.AttackEvent t2)
        {
            if( t1.StartFrameGT >= t2.StartFrameGT && t1.StartFrameGT <= t2.StopFrameGT)
            {
                return true;
            }else if( t2.StartFrameGT >= t1.StartFrameGT && t2.StartFrameGT <= t1.StopFrameGT)
            {
                return true;
            }
            return false;
        }
        /// <summary>
        /// For each target (matched case-insensitively), builds a fresh PotentialAttackers list
        /// from the effectors in TCellsTracks that come within MaxRadarRangeUm. It records
        /// InRangeEvents on those effectors for findActualContactAttacks to scan. Only effectors
        /// whose track starts within the target's lifetime are considered, so an effector already
        /// present before the target appears is not linked.
        /// </summary>
        protected void associateAttackersAndTargets(ChemotaxisTrackRecording rec)
        {
            if( rec.Cells == null)
                return;
            foreach (var cell in rec.Cells)
            {
                // add array of attackers to the cell
                if (string.Equals(cell.CellType, "PATHOGEN", StringComparison.OrdinalIgnoreCase))
                {
                    cell.PotentialAttackers = new System.Collections.Generic.List<ChemotaxisTrackRecording.TrackCell>();
                    if (rec.TCellsTracks != null)
                    {
                        foreach (var otherCell in rec.TCellsTracks)
                        {
                            if (otherCell != null)
                            {
                                ChemotaxisTrackRecording.TrackCell.InRangeEvent inRangeEvent = null;
                                if (string.Equals(otherCell.CellType, "TCELL", StringComparison.OrdinalIgnoreCase))
                                {
                                    int cell_end_frame = cell.StartFrame + cell.TotalFrames - 1;
                                    if (otherCell.StartFrame >= cell.StartFrame && otherCell.StartFrame <= cell_end_frame)
                                    {
                                        // The scan walks the effector's frames from the target's
                                        // first frame and stops once past the target's last frame.
                                        for (int i = 0; i < otherCell.TotalFrames; i++)
                                        {
                                            var globalTimeIndex = otherCell.GetGlobalTimeFromFrameIndex(i);
                                            if (globalTimeIndex >= cell.StartFrame)
                                            {
                                                if (globalTimeIndex >= cell.StartFrame + cell.TotalFrames)
                                                {
                                                    break;
                                                }
                                                var frameIndex = cell.GetCellFrameIndexFromGlobalFrameIndex(globalTimeIndex);

                                                try
                                                {
                                                    var otherPositions = otherCell.Positions;
                                                    var cellPositions = cell.Positions;

                                                    // Frames without a mapped position on either track
                                                    // are skipped without closing an open event.
                                                    if (otherPositions == null || cellPositions == null ||
                                                        frameIndex < 0 || frameIndex >= cellPositions.Length ||
                                                        i < 0 || i >= otherPositions.Length)
                                                    {
                                                        continue; // skip invalid frame mapping / missing data
                                                    }
                                                    // Distances here use micrometre positions
                                                    // (AsPointFUm), unlike the pixel comparison in
                                                    // findActualContactAttacks.
                                                    if (Distance(otherPositions[i].AsPointFUm(), cellPositions[frameIndex].AsPointFUm()) < MaxRadarRangeUm)
                                                    {
                                                        if (inRangeEvent == null)
                                                        {
                                                            inRangeEvent = new ChemotaxisTrackRecording.TrackCell.InRangeEvent();
                                                            inRangeEvent.TargetCell = cell;
                                                            inRangeEvent.StartFrameGT = otherCell.GetGlobalTimeFromFrameIndex(i);
                                                            // A new in-range event first gets its stop frame at
                                                            // the earlier of the two tracks' last frames. If the
                                                            // effector leaves range first, the stop is moved to
                                                            // that frame.
                                                            var endFramePathogenCellTrack = cell.GetGlobalTimeFromFrameIndex(cell.TotalFrames - 1);
                                                            var endFrameOtherCellTrack = otherCell.GetGlobalTimeFromFrameIndex(otherCell.TotalFrames - 1);
                                                            if (endFrameOtherCellTrack > endFramePathogenCellTrack)
                                                            {
                                                                inRangeEvent.StopFrameGT = endFramePathogenCellTrack;
                                                            }
                                                            else
                                                            {
                                                                inRangeEvent.StopFrameGT = endFrameOtherCellTrack;
                                                            }

                                                            if (otherCell.InRangeEvents == null)
                                                            {
                                                                otherCell.InRangeEvents = new System.Collections.Generic.List<ChemotaxisTrackRecording.TrackCell.InRangeEvent>();
                                                            }
                                                            otherCell.InRangeEvents.Add(inRangeEvent);
                                                            // An effector is added to a target's attacker list
                                                            // once, even if it enters range several times.
                                                            if (!cell.PotentialAttackers.Contains(otherCell))
                                                            {
                                                                cell.PotentialAttackers.Add(otherCell);
                                                                cell.MaxAttackDistance = MaxRadarRangeUm;
                                                            }
                                                        }
                                                    }
                                                    else
                                                    {
                                                        if (inRangeEvent != null)
                                                        {
                                                            // Leaving range closes the event at this frame, so
                                                            // re-entering opens a new InRangeEvent.
                                                            inRangeEvent.StopFrameGT = otherCell.GetGlobalTimeFromFrameIndex(i);
                                                            inRangeEvent = null;
                                                        }
                                                    }
                                                }
                                                catch (Exception ex)
                                                {
                                                    // An exception at a frame is written to the console,
                                                    // and the scan goes on with the next frame.
                                                    System.Console.WriteLine("Error in TCellToPathogenContactDurationHistogram: " + ex.Message);
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// One series per chemotaxis recording, named by well. X is the upper edge of the
        /// time-to-death bin in minutes and Y is the count. A recording without histogram arrays
        /// still adds a series with no points.
        /// </summary>
        private System.Collections.Generic.List<ChartData.ChartDataSeries> convertCellDeathHistogramToSeries(List<TrackRecording> analysisData)
        {
            System.Collections.Generic.List<ChartData.ChartDataSeries> seriesList = new System.Collections.Generic.List<ChartData.ChartDataSeries>();
            foreach (var a in analysisData )
            {
                ChemotaxisTrackRecording rec = a as ChemotaxisTrackRecording;
                ChartData.ChartDataSeries series = new ChartData.ChartDataSeries();
                if (rec != null)
                {
                    seriesList.Add(series);
                    series.Name = rec.WellName ?? string.Empty;
                    if (rec.TimeToCellDeathHistogram != null && rec.TimeToCellDeathBinValues != null)
                    {
                        series.DataPoints = new ChartData.ChartDataPoint[rec.TimeToCellDeathHistogram.Length];
                        for (int i = 0; i < rec.TimeToCellDeathHistogram.Length; ++i)
                        {
                            ChartData.ChartDataPoint dataPoint = new ChartData.ChartDataPoint()
                            {
                                Y = rec.TimeToCellDeathHistogram[i],
                                X = (rec.TimeToCellDeathBinValues.Length > i) ? rec.TimeToCellDeathBinValues[i] : 0
                            };

                            series.DataPoints[i] = dataPoint;
                        }
                    }
                }
            }
            return seriesList;
        }

        /// <summary>
        /// One series per chemotaxis recording. X is the attack count (0 to 10) and Y is the
        /// percentage of effector tracks with that count. The series is added before the null
        /// check, so a recording without arrays appears with no points.
        /// </summary>
        private System.Collections.Generic.List<ChartData.ChartDataSeries> convertNormalizedAttacksToSeries(List<TrackRecording> analysisData)
        {
            var seriesList = new System.Collections.Generic.List<ChartData.ChartDataSeries>();

            foreach (var trackRecording in analysisData)
            {
                if (trackRecording is not ChemotaxisTrackRecording rec)
                    continue;

                var series = new ChartData.ChartDataSeries();
                seriesList.Add(series);
                series.Name = rec.WellName ?? string.Empty;

                var histo = rec.NumberOfAttacksNormalizedHistogram;
                var bins  = rec.NumberOfAttacksBinValues;

                if (histo == null || bins == null)
                    continue;

                series.DataPoints = new ChartData.ChartDataPoint[histo.Length];

                for (int i = 0; i < histo.Length; ++i)
                {
                    double xVal = (bins.Length > i) ? bins[i] : 0.0;
                    series.DataPoints[i] = new ChartData.ChartDataPoint
                    {
                        Y = histo[i] * 100.0,
                        X = xVal
                    };
                }
            }

            return seriesList;
        }

        /// <summary>
        /// One series per chemotaxis recording of effector counts. X is each interval's start in
        /// hours: with 1800 s intervals the X values are 0, 0.5, 1.0 and so on.
        /// </summary>
        protected virtual System.Collections.Generic.List<ChartData.ChartDataSeries> convert_TCellsPerInterval_ToSeries(List<TrackRecording> analysisData)
        {
            System.Collections.Generic.List<ChartData.ChartDataSeries> seriesList = new System.Collections.Generic.List<ChartData.ChartDataSeries>();
            foreach (var a in analysisData )
            {
                ChemotaxisTrackRecording rec = a as ChemotaxisTrackRecording;
                ChartData.ChartDataSeries series = new ChartData.ChartDataSeries();
                if (rec != null)
                {
                    seriesList.Add(series);
                    series.Name = rec.WellName ?? string.Empty;
                    if (rec.TCellsPerInterval != null)
                    {
                        series.DataPoints = new ChartData.ChartDataPoint[rec.TCellsPerInterval.Length];
                        for (int i = 0; i < rec.TCellsPerInterval.Length; ++i)
                        {
                            ChartData.ChartDataPoint dataPoint = new ChartData.ChartDataPoint()
                            {
                                Y = rec.TCellsPerInterval[i],
                                X = (float)(this.ExperimentSet.EvaluationIntervalSeconds*i) /3600.0f
                            };
                            series.DataPoints[i] = dataPoint;
                        }
                    }
                }
            }
            return seriesList;
        }
        /// <summary>
        /// Cytotoxicity per interval as a percentage. Unlike the other line converters, a recording
        /// without the cytotoxicity array adds no series.
        /// </summary>
        private System.Collections.Generic.List<ChartData.ChartDataSeries> convert_PathogenApoptoicCellsNormalizedPerInterval_ToSeries(List<TrackRecording> analysisData)
        {
            System.Collections.Generic.List<ChartData.ChartDataSeries> seriesList = new System.Collections.Generic.List<ChartData.ChartDataSeries>();
            foreach (var a in analysisData )
            {
                ChemotaxisTrackRecording rec = a as ChemotaxisTrackRecording;
                if (rec == null)
                    continue;
                ChartData.ChartDataSeries series = new ChartData.ChartDataSeries()
                {
                    Name = rec.WellName ?? string.Empty,
                    DataPoints = new ChartData.ChartDataPoint[rec.ApoptoticAnalysisDataFullDuration.CytotoxicityPerInterval?.Length ?? 0]
                };

                if (rec.ApoptoticAnalysisDataFullDuration.CytotoxicityPerInterval != null)
                {
                    seriesList.Add(series);
                    for (int i = 0; i < rec.ApoptoticAnalysisDataFullDuration.CytotoxicityPerInterval.Length; ++i)
                    {
                        ChartData.ChartDataPoint dataPoint = new ChartData.ChartDataPoint()
                        {
                            Y = rec.ApoptoticAnalysisDataFullDuration.CytotoxicityPerInterval[i]* 100.0,
                            X = (float)(this.ExperimentSet.EvaluationIntervalSeconds * i) / 3600.0f
                        };
                        series.DataPoints[i] = dataPoint;
                    }
                }
            }
            return seriesList;
        }


        /// <summary>
        /// Normalized living-target fraction per interval, with X at interval starts in hours.
        /// </summary>
        private System.Collections.Generic.List<ChartData.ChartDataSeries> convert_PathogenLivingCellsNormalizedPerInterval_ToSeries(List<TrackRecording> analysisData)
        {
            System.Collections.Generic.List<ChartData.ChartDataSeries> seriesList = new System.Collections.Generic.List<ChartData.ChartDataSeries>();
            foreach (var a in analysisData )
            {
                ChemotaxisTrackRecording rec = a as ChemotaxisTrackRecording;
                ChartData.ChartDataSeries series = new ChartData.ChartDataSeries();
                
                if (rec != null)
                {
                    seriesList.Add(series);
                    series.Name = rec.WellName ?? string.Empty;

                    var apd = rec.ApoptoticAnalysisDataFullDuration;
                    if (apd?.PathogenLivingCellsNormalizedPerInterval != null)
                    {
                        series.DataPoints = new ChartData.ChartDataPoint[apd.PathogenLivingCellsNormalizedPerInterval.Length];
                        for (int i = 0; i < apd.PathogenLivingCellsNormalizedPerInterval.Length; ++i)
                        {
                            ChartData.ChartDataPoint dataPoint = new ChartData.ChartDataPoint()
                            {
                                Y = apd.PathogenLivingCellsNormalizedPerInterval[i],
                                X = (float)(ExperimentSet.EvaluationIntervalSeconds * i) / 3600.0f
                            };
                            series.DataPoints[i] = dataPoint;
                        }
                    }
                }
            }
            return seriesList;
        }
        /// <summary>
        /// Living-target counts per interval, with X at interval starts in hours.
        /// </summary>
        protected virtual System.Collections.Generic.List<ChartData.ChartDataSeries> convert_PathogenLivingCellsPerInterval_ToSeries(List<TrackRecording> analysisData)
        {
            System.Collections.Generic.List<ChartData.ChartDataSeries> seriesList = new System.Collections.Generic.List<ChartData.ChartDataSeries>();
            foreach (var a in analysisData )
            {
                ChemotaxisTrackRecording rec = a as ChemotaxisTrackRecording;
                ChartData.ChartDataSeries series = new ChartData.ChartDataSeries();
                if (rec != null)
                {
                    seriesList.Add(series);
                    series.Name = rec.WellName ?? string.Empty;
                    if (rec.ApoptoticAnalysisDataFullDuration.PathogenCellsLivingPerInterval != null)
                    {
                        series.DataPoints = new ChartData.ChartDataPoint[rec.ApoptoticAnalysisDataFullDuration.PathogenCellsLivingPerInterval.Length];
                        for (int i = 0; i < rec.ApoptoticAnalysisDataFullDuration.PathogenCellsLivingPerInterval.Length; ++i)
                        {
                            ChartData.ChartDataPoint dataPoint = new ChartData.ChartDataPoint()
                            {
                                Y = rec.ApoptoticAnalysisDataFullDuration.PathogenCellsLivingPerInterval[i],
                                X = (float)(this.ExperimentSet.EvaluationIntervalSeconds*i)/3600.0f
                            };
                            series.DataPoints[i] = dataPoint;
                        }
                    }
                }
            }
            return seriesList;
        }
        /// <summary>
        /// Synapse counts per interval from calculateAttacksPerInterval, with X at interval starts
        /// in hours.
        /// </summary>
        private System.Collections.Generic.List<ChartData.ChartDataSeries> convert_SynapsesInInterval_ToSeries(List<TrackRecording> analysisData)
        {
            System.Collections.Generic.List<ChartData.ChartDataSeries> seriesList = new System.Collections.Generic.List<ChartData.ChartDataSeries>();
            foreach (var a in analysisData)
            {
                ChemotaxisTrackRecording rec = a as ChemotaxisTrackRecording;
                ChartData.ChartDataSeries series = new ChartData.ChartDataSeries();
                if (rec != null)
                {
                    seriesList.Add(series);
                    series.Name = rec.WellName ?? string.Empty;
                    if (rec.SynapsesInInterval != null)
                    {
                        series.DataPoints = new ChartData.ChartDataPoint[rec.SynapsesInInterval.Length];
                        for (int i = 0; i < rec.SynapsesInInterval.Length; ++i)
                        {
                            ChartData.ChartDataPoint dataPoint = new ChartData.ChartDataPoint()
                            {
                                Y = rec.SynapsesInInterval[i],
                                X = (float)(this.ExperimentSet.EvaluationIntervalSeconds*i)/3600.0f
                            };
                            series.DataPoints[i] = dataPoint;
                        }
                    }
                }
            }
            return seriesList;
        }
        /// <summary>
        /// Dead-marked target counts per interval from getApoptoticBodiesInterval.
        /// </summary>
        private System.Collections.Generic.List<ChartData.ChartDataSeries> convert_ApoptoticBodiesPerInterval_ToSeries(List<TrackRecording> analysisData)
        {
            System.Collections.Generic.List<ChartData.ChartDataSeries> seriesList = new System.Collections.Generic.List<ChartData.ChartDataSeries>();
            foreach (var a in analysisData)
            {
                ChemotaxisTrackRecording rec = a as ChemotaxisTrackRecording;
                ChartData.ChartDataSeries series = new ChartData.ChartDataSeries();
                if (rec != null)
                {
                    seriesList.Add(series);
                    series.Name = rec.WellName ?? string.Empty;
                    if (rec.ApoptoticAnalysisDataFullDuration.PathogenTrackExistsButIsMarkedDeadPerInterval != null)
                    {
                        series.DataPoints = new ChartData.ChartDataPoint[rec.ApoptoticAnalysisDataFullDuration.PathogenTrackExistsButIsMarkedDeadPerInterval.Length];
                        for (int i = 0; i < rec.ApoptoticAnalysisDataFullDuration.PathogenTrackExistsButIsMarkedDeadPerInterval.Length; ++i)
                        {
                            ChartData.ChartDataPoint dataPoint = new ChartData.ChartDataPoint()
                            {
                                Y = rec.ApoptoticAnalysisDataFullDuration.PathogenTrackExistsButIsMarkedDeadPerInterval[i],
                                X = (float)(this.ExperimentSet.EvaluationIntervalSeconds * i) / 3600.0f
                            };
                            series.DataPoints[i] = dataPoint;
                        }
                    }
                }
            }
            return seriesList;
        }
        /// <summary>
        /// A single series with one point per chemotaxis recording, named by well, with no error
        /// bars. The point array is sized to every recording, so slots after the last chemotaxis
        /// recording stay null.
        /// </summary>
        private System.Collections.Generic.List<ChartData.ChartDataSeries> convertAveNumPathogenKilledPerActiveTCellsToSeries(List<TrackRecording> analysisData, string chartTitle)
        {
            var seriesList = new List<ChartData.ChartDataSeries>();
            var series = new ChartData.ChartDataSeries()
            {
                Name = chartTitle,
                DataPoints = new ChartData.ChartDataPoint[analysisData.Count()]
            };
            int i = 0;
            foreach (var a in analysisData)
            {
                ChemotaxisTrackRecording rec = a as ChemotaxisTrackRecording;
                if (rec != null)
                {
                    var dataPoint = new ChartData.ChartDataPoint()
                    {
                        Name = rec.WellName ?? string.Empty,
                        Y = rec.ApoptoticAnalysisDataFullDuration.AveNumPathogenKilledPerActiveTCells,
                        YError = 0
                    };
                    series.DataPoints[i] = dataPoint;
                    i++;
                }
            }
            seriesList.Add(series);
            return seriesList;
        }
        /// <summary>
        /// The same single-series layout for the active-effector fraction, multiplied by 100 into a
        /// percentage.
        /// </summary>
        private System.Collections.Generic.List<ChartData.ChartDataSeries> convertPercentOfTCellsActiveToSeries(List<TrackRecording> analysisData, string chartTitle)
        {
            var seriesList = new List<ChartData.ChartDataSeries>();
            var series = new ChartData.ChartDataSeries()
            {
                Name = chartTitle,
                DataPoints = new ChartData.ChartDataPoint[analysisData.Count()]
            };
            int i = 0;
            foreach (var a in analysisData)
            {
                ChemotaxisTrackRecording rec = a as ChemotaxisTrackRecording;
                if (rec != null)
                {
                    var dataPoint = new ChartData.ChartDataPoint()
                    {
                        Name = rec.WellName ?? string.Empty,
                        Y = rec.PercentOfTCellsActive*100,
                        YError = 0
                    };
                    series.DataPoints[i] = dataPoint;
                    i++;
                }
            }
            seriesList.Add(series);
            return seriesList;
        }
        /// <summary>
        /// Returns a single series of active-effector counts, with one point per chemotaxis
        /// recording, rather than a list.
        /// </summary>
        private ChartData.ChartDataSeries convertNumberOfActiveTCellsToSeries(List<TrackRecording> analysisData, string chartTitle)
        {
            var series = new ChartData.ChartDataSeries()
            {
                Name = chartTitle,
                DataPoints = new ChartData.ChartDataPoint[analysisData.Count()]
            };
            int i = 0;
            foreach (var a in analysisData)
            {
                ChemotaxisTrackRecording rec = a as ChemotaxisTrackRecording;
                if (rec != null)
                {
                    var dataPoint = new ChartData.ChartDataPoint()
                    {
                        Name = rec.WellName ?? string.Empty,
                        Y = rec.NumberOfActiveTCells,
                        YError = 0
                    };
                    series.DataPoints[i] = dataPoint;
                    i++;
                }
            }
            return series;
        }
        /// <summary>
        /// The single-series layout for the average targets killed per effector, using the mean
        /// effector count as divisor.
        /// </summary>
        private System.Collections.Generic.List<ChartData.ChartDataSeries> convertAveNumPathogenKilledPerAllTCellsToSeries(List<TrackRecording> analysisData,string chartTitle)
        {
            var seriesList = new List<ChartData.ChartDataSeries>();
            var series = new ChartData.ChartDataSeries()
            {
                Name = chartTitle,
                DataPoints = new ChartData.ChartDataPoint[analysisData.Count()]
            };
            int i = 0;
            foreach (var a in analysisData)
            {
                ChemotaxisTrackRecording rec = a as ChemotaxisTrackRecording;
                if (rec != null)
                {
                    var dataPoint = new ChartData.ChartDataPoint()
                    {
                        Name = rec.WellName ?? string.Empty,
                        Y = rec.ApoptoticAnalysisDataFullDuration.AveNumPathogenKilledPerAllTCells,
                        YError = 0
                    };
                    series.DataPoints[i] = dataPoint;
                    i++;
                }
            }
            seriesList.Add(series);
            return seriesList;
        }
        /// <summary>
        /// One series per recording that has both effective-attack arrays. X is the kill count and
        /// Y is the percentage of effector tracks.
        /// </summary>
        private System.Collections.Generic.List<ChartData.ChartDataSeries> convertNormalizedEffectiveAttacksToSeries(List<TrackRecording> analysisData)
        {
            var seriesList = new System.Collections.Generic.List<ChartData.ChartDataSeries>();

            foreach (var trackRecording in analysisData)
            {
                if (trackRecording is ChemotaxisTrackRecording rec &&
                    rec.NumberOfEffectiveAttacksNormalizedHistogram != null &&
                    rec.NumberOfEffectiveAttacksBinValues != null)
                {
                    var series = new ChartData.ChartDataSeries
                    {
                        Name = rec.WellName ?? string.Empty,
                        DataPoints = new ChartData.ChartDataPoint[rec.NumberOfEffectiveAttacksNormalizedHistogram.Length]
                    };

                    seriesList.Add(series);

                    for (int i = 0; i < rec.NumberOfEffectiveAttacksNormalizedHistogram.Length; ++i)
                    {
                        series.DataPoints[i] = new ChartData.ChartDataPoint
                        {
                            Y = rec.NumberOfEffectiveAttacksNormalizedHistogram[i] * 100.0,
                            X = rec.NumberOfEffectiveAttacksBinValues.Length > i
                                ? rec.NumberOfEffectiveAttacksBinValues[i]
                                : 0.0
                        };
                    }
                }
            }

            return seriesList;
        }

        /// <summary>
        /// The fraction of effectors in synapse, as a percentage. X marks interval ends, (i + 1) ×
        /// interval / 3600, so with 1800 s intervals the first point is at 0.5 h. Recordings with
        /// no data add no series.
        /// </summary>
        private System.Collections.Generic.List<ChartData.ChartDataSeries> convertSynapseNormalizedToDoubles(List<TrackRecording> analysisData)
        {
            var seriesList = new List<ChartData.ChartDataSeries>();

            foreach (var trackRecording in analysisData)
            {
                if (trackRecording is not ChemotaxisTrackRecording rec)
                    continue;

                var srcArr = rec.SynapsesNormalizedInInterval;
                if (srcArr is null || srcArr.Length == 0)
                    continue;

                var series = new ChartData.ChartDataSeries
                {
                    Name = rec.WellName ?? string.Empty,
                    DataPoints = new ChartData.ChartDataPoint[srcArr.Length]
                };

                seriesList.Add(series);

                for (int i = 0; i < srcArr.Length; ++i)
                {
                    var dataPoint = new ChartData.ChartDataPoint
                    {
                        Y = srcArr[i] * 100.0,
                        X = (i + 1) * ExperimentSet.EvaluationIntervalSeconds / 3600.0
                    };
                    series.DataPoints[i] = dataPoint;
                }
            }

            return seriesList;
        }

        /// <summary>
        /// Per-well fluorescence area smoothed by a 10-sample trailing average. The first average,
        /// ending at sample 9, goes into slot 0, and the last m - 1 slots repeat the final average.
        /// With 12 samples, slots 0 to 2 hold averages and slots 3 to 11 copy slot 2. X steps one
        /// evaluation interval per sample.
        /// </summary>
        private System.Collections.Generic.List<ChartData.ChartDataSeries> getTotalFluorescenceAsSeries()
        {
            var seriesList = new System.Collections.Generic.List<ChartData.ChartDataSeries>();
            foreach (var a in WellAnalysisData)
            {
                ChemotaxisTrackRecording rec = a as ChemotaxisTrackRecording;
                if (rec != null)
                {
                    XMLChemotaxisTrackingFile xmlTrackingFile = rec.Data as XMLChemotaxisTrackingFile;
                    if (xmlTrackingFile is not null && xmlTrackingFile.totalfluorescenceAreaPerFrameUm.Count() != 0)
                    {
                        var series = new ChartData.ChartDataSeries()
                        {
                            Name = rec.WellName ?? string.Empty,
                            DataPoints = new ChartData.ChartDataPoint[xmlTrackingFile.totalfluorescenceAreaPerFrameUm.Count()]
                        };
                        seriesList.Add(series);
                        double[] smoothedList = new double[xmlTrackingFile.totalfluorescenceAreaPerFrameUm.Count()];
                        int m = 10;
                        int n = 0;
                        for (int i = m - 1; i < xmlTrackingFile.totalfluorescenceAreaPerFrameUm.Count(); i++)
                        {
                            double ave = 0.0f;
                            for (int j = 0; j < m; j++)
                            {
                                ave += xmlTrackingFile.totalfluorescenceAreaPerFrameUm[i - j];
                            }
                            ave = ave / m;
                            smoothedList[n++] = ave;
                        }
                        for (int i = n; i < smoothedList.Length; i++)
                        {
                            smoothedList[i] = n > 0 ? smoothedList[n - 1] : 0.0;
                        }
                        for (int k = 0; k < smoothedList.Length; ++k)
                        {
                            ChartData.ChartDataPoint dataPoint = new ChartData.ChartDataPoint()
                            {
                                Y = smoothedList[k],
                                X = (k + 1) * ExperimentSet.EvaluationIntervalSeconds / 3600.0
                            };
                            series.DataPoints[k] = dataPoint;
                        }
                    }
                }
            }
            return seriesList;
        }

        /// <summary>
        /// Normalized effector counts per interval, with X at interval ends in hours.
        /// </summary>
        private System.Collections.Generic.List<ChartData.ChartDataSeries> getTCellsNormalizedAsSeries(List<TrackRecording> analysisData)
        {
            var seriesList = new System.Collections.Generic.List<ChartData.ChartDataSeries>();

            foreach (var trackRecording in analysisData)
            {
                if (trackRecording is not ChemotaxisTrackRecording rec)
                    continue;

                var values = rec.TCellsNormalizedPerInterval;
                if (values is null) continue;

                var series = new ChartData.ChartDataSeries
                {
                    Name = rec.WellName ?? string.Empty,
                    DataPoints = new ChartData.ChartDataPoint[values.Length]
                };

                seriesList.Add(series);

                for (int i = 0; i < values.Length; ++i)
                {
                    var dataPoint = new ChartData.ChartDataPoint
                    {
                        Y = values[i],
                        X = (i + 1) * ExperimentSet.EvaluationIntervalSeconds / 3600.0
                    };
                    series.DataPoints[i] = dataPoint;
                }
            }

            return seriesList;
        }

        /// <summary>
        /// Effector-to-target ratios per interval. displayCount scales the number of points: a
        /// factor of 1 plots them all, 0.5 of 20 plots 10, and a factor above 1 pads with zeros.
        /// </summary>
        private System.Collections.Generic.List<ChartData.ChartDataSeries> getTcellPathogenRatioAsSeries(List<TrackRecording> analysisData, double maxTimeFactor)
        {
            var seriesList = new System.Collections.Generic.List<ChartData.ChartDataSeries>();

            foreach (var tr in analysisData)
            {
                if (tr is not ChemotaxisTrackRecording rec)
                    continue;

                var ratios = rec.ApoptoticAnalysisDataFullDuration.RatioOfTcellsToPathogensInterval;
                if (ratios is null)
                    continue;

                int displayCount = (int)(maxTimeFactor * ratios.Length);

                var series = new ChartData.ChartDataSeries
                {
                    Name       = rec.WellName ?? string.Empty,
                    DataPoints = new ChartData.ChartDataPoint[displayCount]
                };
                seriesList.Add(series);

                for (int i = 0; i < displayCount; ++i)
                {
                    series.DataPoints[i] = new ChartData.ChartDataPoint
                    {
                        Y = ratios.Length > i ? ratios[i] : 0.0,
                        X = (i + 1) * ExperimentSet.EvaluationIntervalSeconds / 3600.0
                    };
                }
            }

            return seriesList;
        }

        /// <summary>
        /// The accumulated normalized death curve scaled by the ratio factor from
        /// calculateCellDeathRates, with X at interval ends in hours.
        /// </summary>
        private System.Collections.Generic.List<ChartData.ChartDataSeries> getAccumulatedDeathsNormalizedByMaxTCellRatioAsSeries(List<TrackRecording> analysisData)
        {
            System.Collections.Generic.List<ChartData.ChartDataSeries> seriesList = new System.Collections.Generic.List<ChartData.ChartDataSeries>();
            foreach (var a in analysisData)
            {
                ChemotaxisTrackRecording rec = a as ChemotaxisTrackRecording;
                if (rec != null)
                {
                    double[] data = rec.AccumulatedCellDeathNormalizedByTCellRatioInInterval;
                    if (data != null)
                    {
                        var series = new ChartData.ChartDataSeries()
                        {
                            Name = rec.WellName ?? string.Empty,
                            DataPoints = new ChartData.ChartDataPoint[data.Length]
                        };
                        seriesList.Add(series);
                        for (int i = 0; i < data.Length; ++i)
                        {
                            ChartData.ChartDataPoint dataPoint = new ChartData.ChartDataPoint()
                            {
                                Y = data[i],
                                X = (i + 1) * ExperimentSet.EvaluationIntervalSeconds / 3600.0
                            };
                            series.DataPoints[i] = dataPoint;
                        }
                    }
                }
            }
            return seriesList;
        }


        /// <summary>
        /// Euclidean distance, in the same units as the inputs; the power 0.5 is a square root.
        /// (0,0) to (3,4) gives 5. The PointF and Point overloads compute the same formula.
        /// </summary>
        public static float Distance(ChemotaxisTrackRecording.TrackPointF p1, ChemotaxisTrackRecording.TrackPointF p2)
        {
            return (float)System.Math.Pow(System.Math.Pow((p1.X - p2.X), 2) + System.Math.Pow((p1.Y - p2.Y), 2), 0.5);
        }
        public static float Distance(System.Drawing.PointF p1, System.Drawing.PointF p2)
        {
            return (float)System.Math.Pow(System.Math.Pow((p1.X - p2.X), 2) + System.Math.Pow((p1.Y - p2.Y), 2), 0.5);
        }
        public static float Distance(System.Drawing.Point p1, System.Drawing.Point p2)
        {
            return (float)System.Math.Pow(System.Math.Pow((p1.X - p2.X), 2) + System.Math.Pow((p1.Y - p2.Y), 2), 0.5);
        }


    }
}
