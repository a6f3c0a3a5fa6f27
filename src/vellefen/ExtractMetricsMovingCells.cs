/*
 * Computes per-well cell-migration metrics from tracked cell positions in each chemotaxis
 * recording and writes the results back onto that recording. getValidCellTracks drops short tracks
 * and renumbers the rest. calculateAveSpeedInInterval then bins each track into fixed-length
 * evaluation intervals and records per-interval speeds and start/end counts. calcIbidiMetrics then
 * derives whole-track displacement, accumulated distance, velocity, histograms, forward migration
 * indices, directness, square displacement and a Rayleigh directionality score. It depends on
 * TotalValidCellTracks from the first step and on the velocity counters created in the second.
 * Both of those passes start one thread per recording and join them all. calcTrajectoryRecersals
 * counts sharp turns in smoothed tracks, and calcGridActivityMetrics turns per-frame grid data
 * into row and column profiles.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Policy;
using static vellefen.TrackRecording;
using System.Threading; //for multithreading


namespace vellefen
{
    public class ExtractMetricsMovingCells
    {
        /// <summary>
        /// The caller's list is kept by reference, so every metric below is written into the
        /// recordings the caller already holds.
        /// </summary>
        List<TrackRecording> WellAnalysisData;
        Dictionary<string, TrackRecording> TreatmentGroupAnalysisData;
        List<string> TreatmentGroupDesignators;

        /// <summary>
        /// Minimum track duration, turned into a minimum position count in getValidCellTracks by
        /// dividing by the recording's frame spacing.
        /// </summary>
        double MinTrackDurationSeconds;
        /// <summary>
        /// Length of one evaluation interval; dividing it by SecondsBetweenFrames gives the frames
        /// per interval used by the speed and accumulated-distance passes.
        /// </summary>
        double EvaluationIntervalSeconds;
        /// <summary>
        /// Number of evaluation intervals; it sizes the per-interval count arrays and bounds every
        /// interval loop.
        /// </summary>
        int IntervalCount;

        /// <summary>
        /// Switches the interval rules: when set, an interval must end strictly inside the track
        /// and whole-track duration counts steps instead of positions.
        /// </summary>
        public bool IsGunzerChemotaxis { get; set; } = false;
        /// <summary>
        /// When set, getValidCellTracks leaves the cell list unfiltered and does not set
        /// TotalValidCellTracks.
        /// </summary>
        public bool IsCellCountingAssay { get; set; } = false;
        /// <summary>
        /// Scale applied to every pixel difference, so all distances here are in microns and speeds
        /// in microns per minute.
        /// </summary>
        double MicronsPerPixel;

        /// <summary>
        /// Pushes movementThreshold into every chemotaxis recording as MinDistanceMicrons. That
        /// threshold later decides whether a cell counts as moving for the "excluding non-moving"
        /// speed and velocity sets.
        /// </summary>
        public ExtractMetricsMovingCells(List<TrackRecording> recs, double MinTrackDurationSeconds, double EvaluationIntervalSeconds, double micronsPerPixel, double movementThreshold, int intervalCnt, List<string>? treatmentDesignators = null)
        {
            this.MicronsPerPixel = micronsPerPixel;
            this.IntervalCount = intervalCnt;
            this.TreatmentGroupDesignators = treatmentDesignators;
            foreach (TrackRecording rec in recs)
            {
                // Recordings of other TrackRecording types are kept in the list but get no
                // threshold; the metric passes skip them.
                if (rec as ChemotaxisTrackRecording != null)
                    ((ChemotaxisTrackRecording)rec).MinDistanceMicrons = movementThreshold;
            }
            this.WellAnalysisData = recs;
            this.MinTrackDurationSeconds = MinTrackDurationSeconds;
            this.EvaluationIntervalSeconds = EvaluationIntervalSeconds;
        }

        public void SetTreatmentGroupAnalysisData(Dictionary<string, TrackRecording> tg)
        {
            this.TreatmentGroupAnalysisData = tg;
        }

        /// <summary>
        /// Per-recording speed pass: resets the four counters, checks the recording, sizes the
        /// per-interval arrays, runs calculateSpeedInEachInterval for each cell, then patches the
        /// ignored trailing intervals. It only finalises the speed counters; the two velocity
        /// counters are filled and calculated later by calcIbidiMetrics.
        /// </summary>
        private void calculateAveSpeedInInterval(ChemotaxisTrackRecording rec)
        {
            double minDistanceMicrons = rec.MinDistanceMicrons;
            rec.SpeedsExcludingNonMovingCells = new ChemotaxisTrackRecording.SpeedCounter("SpeedsExcludingNonMovingCells");
            rec.SpeedsIncludingNonMovingCells = new ChemotaxisTrackRecording.SpeedCounter("SpeedsIncludingNonMovingCells");
            rec.VelocitiesExcludingNonMovingCells = new ChemotaxisTrackRecording.SpeedCounter("VelocitiesExcludingNonMovingCells");
            rec.VelocitiesIncludingNonMovingCells = new ChemotaxisTrackRecording.SpeedCounter("VelocitiesIncludingNonMovingCells");

            Console.WriteLine("starting Ave-Velocity-In-Interval on recording: " + rec.WellName);
            // On an invalid recording or a non-positive frame spacing, the error is appended and
            // the method returns with freshly reset but empty counters and without sizing the
            // interval arrays.
            if (!rec.IsValid())
            {
                Console.WriteLine("skipping invalide recording: " + rec.FilePath);
                rec.Errors += String.Format("Error (position: {0}) skipping invalide recording: ", rec.WellName);
                return;
            }

            if (rec.SecondsBetweenFrames <= 0)
            {
                Console.WriteLine("rec->secondsBetweenFrames <= 0");
                rec.Errors += String.Format("Error (position: {0}) :intervalCount == 0, rec->secondsBetweenFrames <= {1}", rec.WellName, rec.SecondsBetweenFrames);
                return;
            }


            // Integer division truncates: 60 s intervals at 30 s per frame give 2 frames, while 20
            // s intervals give 0. That case is forced to 1 frame, and the recording still carries
            // an error note.
            int framesPerInterval = (int)(this.EvaluationIntervalSeconds / rec.SecondsBetweenFrames);
            if (framesPerInterval < 1)
            {
                framesPerInterval = 1;
                Console.WriteLine("framesPerInterval < 1");
                rec.Errors += String.Format("Error (position: {0}) : evaluation interval is less than seconds between frames. Please correct then generate new report job", rec.WellName);
            }

            // Each array holds one zeroed slot per evaluation interval and is indexed by interval
            // number in calculateSpeedInEachInterval.
            rec.CellsTrackedPerIntervalIncludingNonMovingCells = Enumerable.Repeat(0, this.IntervalCount).ToArray();
            rec.CellsTracksEndingInInterval = Enumerable.Repeat(0, this.IntervalCount).ToArray();
            rec.CellsTracksStartingInInterval = Enumerable.Repeat(0, this.IntervalCount).ToArray();


            //for every cell
            if (rec.Cells == null || rec.Cells.Length == 0)
            {
                // With no cells the counters are never calculated and the per-interval arrays stay
                // all zero.
                Console.WriteLine("no cells for Ave-Velocity-In-Interval: " + rec.FilePath);
                return;
            }
            int cellsCount = rec.Cells.Length;
            int numOfPathogensFoundInvalid = 0;
            for (int cellIndex = 0; cellIndex < cellsCount; cellIndex++)
            {
                ChemotaxisTrackRecording.TrackCell cell = rec.Cells[cellIndex];

                if (cell.Positions != null && cell.Positions.Length != 0)
                {
                    // Only cells with positions are binned; each call also updates that cell's
                    // MovedCount, which decides whether its speeds enter the "excluding" set.
                    calculateSpeedInEachInterval(cell, framesPerInterval, this.IntervalCount, rec, minDistanceMicrons);
                    if (cell.CellType == "PATHOGEN")
                        numOfPathogensFoundInvalid++;
                }
            }

            //adjust the trailing intervals to be ignored
            int totalIntervals = rec.CellsTrackedPerIntervalIncludingNonMovingCells.Count();//calc number of elements in the array
            // Trailing intervals were not evaluated per cell. With 10 intervals and
            // NumEndFramesToIgnore 2, slots 9 and 8 take the tracked count of slot 7, and their
            // start/end counts are zeroed.
            if (rec.IntervalCount > rec.NumEndFramesToIgnore)
            {
                for (int i = 0; i < rec.NumEndFramesToIgnore; i++)
                {
                    rec.CellsTrackedPerIntervalIncludingNonMovingCells[totalIntervals - 1 - i] = rec.CellsTrackedPerIntervalIncludingNonMovingCells[totalIntervals - 1 - rec.NumEndFramesToIgnore];
                    rec.CellsTracksEndingInInterval[totalIntervals - 1 - i] = 0;
                    rec.CellsTracksStartingInInterval[totalIntervals - 1 - i] = 0;
                }
            }

            // Finalises both speed counters only after every cell has added its interval speeds.
            rec.SpeedsIncludingNonMovingCells.Calculate();
            rec.SpeedsExcludingNonMovingCells.Calculate();

            Console.WriteLine("completed Ave-Velocity-In-Interval on recording: " + rec.FilePath);
        }

        /// <summary>
        /// Runs the per-recording pass on one thread per chemotaxis recording and blocks until all
        /// have joined. Each thread writes only to its own recording and its cells and reads
        /// settings fixed in the constructor. Indexing element 0 of an empty list throws, and if
        /// the first element is not a chemotaxis recording, nothing is processed.
        /// </summary>
        public void calculateAveSpeedInInterval(List<TrackRecording> analysisData)
        {
            int analysisDataCount = analysisData.Count();
            ChemotaxisTrackRecording? tt = analysisData[0] as ChemotaxisTrackRecording;
            if (tt == null)
                return;
            double minDistanceMicrons = tt.MinDistanceMicrons;
            List<Thread> threadList = new List<Thread>();
            for (int x = 0; x < analysisDataCount; x++)
            {
                TrackRecording r = analysisData[x];
                ChemotaxisTrackRecording? rec = r as ChemotaxisTrackRecording;
                if (rec == null)
                    continue;

                // The lambda captures rec, which is declared inside the loop body, so each thread
                // gets its own recording.
                Thread thread = new Thread(() => calculateAveSpeedInInterval(rec));
                threadList.Add(thread);
                thread.Start();
            }
            foreach (Thread thread in threadList) //wait for all the threads to complete
            {
                thread.Join();
            }
        }
        /// <summary>
        /// Convenience entry point over the recordings given to the constructor.
        /// </summary>
        public void calculateAveSpeedInInterval()
        {
            calculateAveSpeedInInterval(this.WellAnalysisData);
        }
        /// <summary>
        /// Bins one cell's track into evaluation intervals that are aligned to the recording's
        /// frame numbering, using StartFrame to map recording frames to indexes in the cell's own
        /// position array.
        /// </summary>
        private void calculateSpeedInEachInterval(ChemotaxisTrackRecording.TrackCell cell, int framesPerInterval, int intervalCount, ChemotaxisTrackRecording rec, double minDistanceMicrons)
        {
            // Tracks shorter than one interval contribute nothing: no speeds, no tracked, start or
            // end counts, and no MovedCount update.
            if (cell.Positions == null || cell.Positions.Length < framesPerInterval)
                return;

            if (cell.Positions.Length != 0)
            {
                ChemotaxisTrackRecording.TrackPointF firstPosition = cell.Positions[0];
                ChemotaxisTrackRecording.TrackPointF lastPosition = cell.Positions[cell.Positions.Length - 1];

                // Net displacement from the first to the last position decides movement. Above
                // MinDistanceMicrons, MovedCount becomes positive; otherwise it is reset to 0,
                // which keeps the cell out of the "excluding non-moving" speeds.
                double actualCellDisplacementMicrons = Math.Pow((Math.Pow((firstPosition.X - lastPosition.X), 2) + Math.Pow((firstPosition.Y - lastPosition.Y), 2)), 0.5) * MicronsPerPixel;
                if (actualCellDisplacementMicrons > rec.MinDistanceMicrons)
                    cell.MovedCount++;
                else
                    cell.MovedCount = 0;
            }

            // Trailing ignored intervals are skipped here and patched by the caller; if ignoring
            // would leave no intervals, all of them are evaluated.
            int intervalsToCalc = intervalCount - rec.NumEndFramesToIgnore;
            if (intervalsToCalc <= 0)
                intervalsToCalc = intervalCount;

            for (int current_interval = 0; current_interval < intervalsToCalc; current_interval++) //new intervalCount - framesToIgnore
            {
                // Example with framesPerInterval 10 and StartFrame 15: interval 1 maps to start -5
                // and is skipped because the track had not begun. Interval 2 maps to positions 5
                // through 15.
                int framePositionStart = current_interval * framesPerInterval - cell.StartFrame;
                if (framePositionStart < 0 || framePositionStart >= cell.Positions.Length)
                    continue;

                int framePositionEnd = (current_interval + 1) * framesPerInterval - cell.StartFrame;
                
                // For a 15-position track, end 15 is rejected under Gunzer rules. Otherwise it is
                // accepted, because the track may end exactly where the interval ends.
                if (this.IsGunzerChemotaxis)
                {
                    if (framePositionEnd >= cell.Positions.Length)
                        continue;
                }
                else
                {
                    //the track may end exactly at the end of the last interval
                    if (framePositionEnd > cell.Positions.Length)
                        continue;
                }

                // An end equal to the length is pulled back to the last valid index, 14 in the
                // example above.
                if (framePositionEnd == cell.Positions.Length)
                    framePositionEnd = cell.Positions.Length - 1;


                ChemotaxisTrackRecording.TrackPointF firstPositionForInterval = cell.Positions[framePositionStart];
                // An interval whose start lies within the track's first framesPerInterval
                // positions is counted as the interval in which the track started.
                if (framePositionStart < framesPerInterval) //cell track started in current_interval of interest
                    rec.CellsTracksStartingInInterval[current_interval]++;

                ChemotaxisTrackRecording.TrackPointF lastPositionForInterval = cell.Positions[framePositionEnd];
                // A track is counted as ending here when the interval reaches its last position,
                // except in the final interval, where reaching the end is expected.
                if (current_interval < intervalCount - 1 && framePositionEnd == cell.Positions.Count() - 1) //cell ended in current interval
                    rec.CellsTracksEndingInInterval[current_interval]++;


                double speedMicrons = 0, distanceForCurrentIntervalMicrons = 0;
                // If start and end coincide, speed and distance stay 0, but the cell is still
                // counted as tracked in this interval.
                if (framePositionEnd - framePositionStart > 0)
                {
                    if (this.IsGunzerChemotaxis)
                    {
                        double elapsedTimeSeconds = rec.SecondsBetweenFrames * (framePositionEnd - framePositionStart);
                        distanceForCurrentIntervalMicrons = Math.Pow((Math.Pow((firstPositionForInterval.X - lastPositionForInterval.X), 2) + Math.Pow((firstPositionForInterval.Y - lastPositionForInterval.Y), 2)), 0.5) * MicronsPerPixel;
                        speedMicrons = distanceForCurrentIntervalMicrons / (elapsedTimeSeconds / 60); // microns / min
                    }
                    else
                    {
                        double elapsedTimeSeconds = rec.SecondsBetweenFrames * (framePositionEnd - framePositionStart);
                        // When the interval reaches the track's last position, one extra frame of
                        // time is added. Example: start 5, clamped end 14, 30 s frames gives 270 +
                        // 30 = 300 s. A 50 µm chord then yields 50 / 5 = 10 µm/min.
                        if (framePositionEnd == cell.Positions.Count() - 1)
                            elapsedTimeSeconds += rec.SecondsBetweenFrames;
                        distanceForCurrentIntervalMicrons = Math.Pow((Math.Pow((firstPositionForInterval.X - lastPositionForInterval.X), 2) + Math.Pow((firstPositionForInterval.Y - lastPositionForInterval.Y), 2)), 0.5) * MicronsPerPixel;
                        speedMicrons = distanceForCurrentIntervalMicrons / (elapsedTimeSeconds / 60); // microns / min
                    }
                }
                // Every binned interval goes into the "including" set, but only cells marked as
                // moving also go into the "excluding" set.
                if (cell.MovedCount > 0)
                {
                    rec.SpeedsExcludingNonMovingCells.AddSpeed(cell.Id, current_interval, speedMicrons, distanceForCurrentIntervalMicrons);
                }
                rec.SpeedsIncludingNonMovingCells.AddSpeed(cell.Id, current_interval, speedMicrons, distanceForCurrentIntervalMicrons);
                rec.CellsTrackedPerIntervalIncludingNonMovingCells[current_interval]++;

            }
        }


        /// <summary>
        /// Population statistics: variance divides by n, not n-1, and SEM is std / sqrt(n). For {2,
        /// 4}: mean 3, std 1, SEM ≈ 0.707. An empty array leaves all three at 0.
        /// </summary>
        private void getStatistics(double[] inArray, out double std, out double mean, out double sem)
        {
            std = 0;
            mean = 0;
            sem = 0;
            if (Enumerable.Count(inArray) == 0)
                return;

            for (int i = 0; i < Enumerable.Count(inArray); i++)
            {
                mean += inArray[i];
            }
            mean /= Enumerable.Count(inArray);
            double u = 0;
            for (int i = 0; i < Enumerable.Count(inArray); i++)
            {
                u += Math.Pow(mean - inArray[i], 2);
            }
            u /= Enumerable.Count(inArray);
            std = Math.Sqrt(u);
            sem = std / Math.Sqrt(Enumerable.Count(inArray));
        }

        /// <summary>
        /// Builds, per frame of the XML chemotaxis data, row and column profiles of pixel-change
        /// activity and of estimated cell counts. Each frame's grid is stored row-major, so cell
        /// (r, c) sits at index c + r * numCols.
        /// </summary>
        public void calcGridActivityMetrics()
        {
            for (int x = 0; x < this.WellAnalysisData.Count(); x++)
            {
                ChemotaxisTrackRecording? rec = this.WellAnalysisData.ElementAt(x) as ChemotaxisTrackRecording;
                if (rec == null)
                    continue;

                rec.GridActivityByFrame = new List<ChemotaxisTrackRecording.GridAcitivtyPerFrame>();

                // Recordings whose data is not XML chemotaxis tracking keep an empty
                // GridActivityByFrame list.
                XMLChemotaxisTrackingFile? xml = rec.Data as XMLChemotaxisTrackingFile;
                if (xml == null)
                    continue;

                foreach (XMLChemotaxisTrackingFile.ChemotaxisFrameData frame in xml.ChemoRecording.ChemotaxisFrames)
                {
                    ChemotaxisTrackRecording.GridAcitivtyPerFrame frameActivity = new ChemotaxisTrackRecording.GridAcitivtyPerFrame();
                    rec.GridActivityByFrame.Add(frameActivity);
                    // Activity sums are divided by the largest row sum, giving a 0..1 profile; an
                    // all-zero frame keeps its zero sums.
                    double max = System.Double.MinValue;
                    frameActivity.GridActivityByRow = new List<double>();
                    for (int r = 0; r < frame.numRows; r++)
                    {
                        frameActivity.GridActivityByRow.Add(0);
                        for (int c = 0; c < frame.numCols; c++)
                        {
                            // Example: row sums 2 and 8 become 0.25 and 1.0 after division by the
                            // largest row sum.
                            frameActivity.GridActivityByRow[r] += frame.grid[(c) + r * frame.numCols].numPixelsChangedAccumulated;
                            max = Math.Max(max, frameActivity.GridActivityByRow[r]);
                        }
                    }
                    for (int r = 0; r < frame.numRows; r++)
                    {
                        if (max > 0)
                            frameActivity.GridActivityByRow[r] /= max;
                    }


                    // Cell-count row sums are raw totals and are not normalised.
                    frameActivity.GridCellCountByRow = new List<double>();
                    for (int r = 0; r < frame.numRows; r++)
                    {
                        frameActivity.GridCellCountByRow.Add(0);
                        for (int c = 0; c < frame.numCols; c++)
                        {
                            frameActivity.GridCellCountByRow[r] += frame.grid[(c) + r * frame.numCols].estimatedNumberOfCells;
                            max = Math.Max(max, frameActivity.GridActivityByRow[r]);
                        }
                    }


                    // The maximum is reset so that columns are scaled by their own largest column
                    // sum, independent of the rows.
                    max = Double.MinValue;
                    frameActivity.GridActivityByCol = new List<double>();
                    for (int c = 0; c < frame.numCols; c++)
                    {
                        frameActivity.GridActivityByCol.Add(0);
                        for (int r = 0; r < frame.numRows; r++)
                        {
                            frameActivity.GridActivityByCol[c] += frame.grid[(c) + r * frame.numCols].numPixelsChangedAccumulated;
                            max = Math.Max(max, frameActivity.GridActivityByCol[c]);
                        }
                    }
                    for (int c = 0; c < frame.numCols; c++)
                    {
                        if (max > 0)
                            frameActivity.GridActivityByCol[c] /= max;
                    }

                    // Column cell counts are raw totals like the row counts.
                    frameActivity.GridCellCountByCol = new List<double>();
                    for (int c = 0; c < frame.numCols; c++)
                    {
                        frameActivity.GridCellCountByCol.Add(0);
                        for (int r = 0; r < frame.numRows; r++)
                        {
                            frameActivity.GridCellCountByCol[c] += frame.grid[(c) + r * frame.numCols].estimatedNumberOfCells;
                        }
                    }

                }
            }
        }
        /// <summary>
        /// Turns the minimum duration into a position count per recording, drops shorter tracks and
        /// renumbers the survivors. The resulting TotalValidCellTracks bounds every loop in
        /// calcIbidiMetrics and calcTrajectoryRecersals.
        /// </summary>
        public void getValidCellTracks()
        {
            for (int x = 0; x < this.WellAnalysisData.Count(); x++)
            {
                ChemotaxisTrackRecording? rec = this.WellAnalysisData[x] as ChemotaxisTrackRecording;
                if (rec == null)
                    continue;

                // Example: 300 s at 30 s per frame requires 10 positions; a result of 0 after
                // truncation is raised to 1 so that empty tracks are still dropped.
                int minFramesThreshold = (int)(this.MinTrackDurationSeconds / rec.SecondsBetweenFrames);
                if (minFramesThreshold == 0)
                    minFramesThreshold = 1;

                //define # of frames per evalutaion interval, i.e. how many frames do we need to evaluate to create one interval
                int framesPerInterval = (int)(this.EvaluationIntervalSeconds / rec.SecondsBetweenFrames);

                if (rec.Cells == null)
                {
                    Console.WriteLine("no cells found in recording: " + rec.FilePath);
                    continue;
                }

                if (this.IsCellCountingAssay == false)
                {
                    // Tracks with null positions are dropped together with the short ones.
                    List<ChemotaxisTrackRecording.TrackCell> tmp = new List<ChemotaxisTrackRecording.TrackCell>();
                    for (int i = 0; i < rec.Cells.Count(); i++)
                    {
                        ChemotaxisTrackRecording.TrackCell cell = rec.Cells[i];
                        //remove tracks have too few position
                        if (cell.Positions != null && cell.Positions.Count() >= minFramesThreshold)
                            tmp.Add(cell);
                    }
                    //the track Id must be increamental from 0, otherwise it will cause index out of boundary when indexed.
                    for (int i = 0; i < tmp.Count; i++)
                        tmp[i].Id = i;

                    // From here on, Cells holds only tracks with at least the minimum number of
                    // positions, numbered 0 to n-1 in their original order.
                    rec.Cells = tmp.ToArray();
                    rec.TotalValidCellTracks = rec.Cells.Count();
                }



            }
        }

        /// <summary>
        /// Maps an interval index to start and end indexes in a cell's position array and returns
        /// true when the interval should be skipped. Cells without positions are always skipped,
        /// and the intervalCount argument does not affect the result.
        /// </summary>
        public bool getNextEvaluationInterval(int intervalIndex, ref int framePositionStart, ref int framePositionEnd, int intervalCount, int framesPerInterval, ChemotaxisTrackRecording.TrackCell cell)
        {
            if (cell.Positions == null)
                return true;

            // Gunzer rules skip any interval whose end is not strictly inside the track.
            if (this.IsGunzerChemotaxis)
            {
                framePositionStart = intervalIndex * framesPerInterval - cell.StartFrame; //the current_interval  
                if (framePositionStart < 0 || framePositionStart >= cell.Positions.Count())
                    return true;

                framePositionEnd = (intervalIndex + 1) * framesPerInterval - cell.StartFrame;
                if (framePositionEnd >= cell.Positions.Count())
                    return true;

                return false;
            }
            else
            {
                // Other rules skip only intervals starting before or after the track; an end past
                // the track is clamped to the last position, so a partial final interval still
                // counts.
                framePositionStart = intervalIndex * framesPerInterval - cell.StartFrame; //the first frame in current current_interval
                if (framePositionStart < 0)
                    return true;
                if (framePositionStart >= cell.Positions.Count())
                    return true;
                framePositionEnd = (intervalIndex + 1) * framesPerInterval - cell.StartFrame;
                if (framePositionEnd >= cell.Positions.Count())
                    framePositionEnd = cell.Positions.Count() - 1;

                return false;
            }
        }
        /// <summary>
        /// One thread per recording, joined before returning. Recordings that are not chemotaxis
        /// recordings return at once inside their thread.
        /// </summary>
        public void calcIbidiMetrics()
        {
            var threadList = new List<Thread>();
            for (int i = 0; i < this.WellAnalysisData.Count; i++)
            {
                TrackRecording r = this.WellAnalysisData[i];
                Thread thread = new Thread(() => calcIbidiMetrics(r));
                threadList.Add(thread);
                thread.Start();
            }

            foreach (Thread thread in threadList) //wait for all the threads to complete
                thread.Join();
        }
        /// <summary>
        /// Whole-track metrics for one recording. All outputs are reset first, so a recording with
        /// no valid tracks ends with zeros and empty histograms. It relies on TotalValidCellTracks
        /// from getValidCellTracks, and it adds to the velocity counters that
        /// calculateAveSpeedInInterval creates.
        /// </summary>
        public void calcIbidiMetrics(TrackRecording r)
        {
            ChemotaxisTrackRecording? rec = r as ChemotaxisTrackRecording;
            if (rec == null)
                return;

            // Per-track arrays are indexed by the cell's position in Cells, which
            // getValidCellTracks aligned with the cell Id.
            rec.EuclidDistMicrons = new double[rec.TotalValidCellTracks];
            rec.EuclidDXMicrons = new double[rec.TotalValidCellTracks];
            rec.EuclidDYMicrons = new double[rec.TotalValidCellTracks];
            rec.EuclideanDistanceForAllTracksMicrons_MEAN = 0;
            rec.EuclidDistForAllCellsInPositionMicrons = 0;
            rec.DistAccumMicrons = new double[rec.TotalValidCellTracks];
            rec.DistAccumForAllCellsInPositionMicrons = 0;

            rec.MeanVelocityMovingAndNonMovingCells = 0;
            rec.StdVelocity = 0;
            rec.Rayleigh = 0;
            rec.FMIX = 0;
            rec.FMIY = 0;
            rec.SquareDisplacement = new ChemotaxisTrackRecording.IntervalStatisticsContainer("SquareDisplacementAll");
            rec.CellTrackLengthHistogram = new Dictionary<double, int>();
            rec.CellVelocityHistogram = new Dictionary<double, int>();

            if (rec.TotalValidCellTracks <= 0)
                return;

            Console.WriteLine("starting distance calculations well:" + rec.WellName);
            double indivMin = Double.MaxValue, indivMax = System.Double.MinValue;
            double spanMin = Double.MaxValue, spanMax = System.Double.MinValue;

            //========== DISPLACEMENTS
            for (int index = 0; index < rec.TotalValidCellTracks; index++)
            {
                ChemotaxisTrackRecording.TrackCell cell = rec.Cells[index];

                if (cell.Positions != null)
                {
                    ChemotaxisTrackRecording.TrackPointF[] positions = cell.Positions;
                    for (int p = 0; p < positions.Length; p++)
                        positions[p].MicronsPerPixel = MicronsPerPixel;

                    ChemotaxisTrackRecording.TrackPointF first = cell.Positions[0];

                    ChemotaxisTrackRecording.TrackPointF last = new ChemotaxisTrackRecording.TrackPointF();
                    int lastPositionIndex = Enumerable.Count(positions) - 1;
                    // The displacement end point is limited to the recording's evaluated end
                    // frame. Example: StartFrame 10 and 40 frames reach frame 50; with endFrame
                    // 45, the last index moves from 39 back to 34, and never below 0.
                    int endFrame = rec.getEndFrame(this.IntervalCount, this.EvaluationIntervalSeconds);
                    int TotalFrames = cell.TotalFrames + cell.StartFrame;
                    if (TotalFrames > endFrame)
                    {
                        lastPositionIndex -= TotalFrames - endFrame;
                        if (lastPositionIndex < 0)
                            lastPositionIndex = 0;
                    }
                    // If the index is still out of range, the message is printed and last keeps
                    // the newly constructed point.
                    try { last = positions[lastPositionIndex]; }
                    catch (Exception e) { Console.WriteLine(e.Message); }

                    //center of mass displacement uses start and end frames
                    rec.EuclidDXMicrons[index] = (MicronsPerPixel * (last.X - first.X));
                    rec.EuclidDYMicrons[index] = (MicronsPerPixel * (last.Y - first.Y));
                    rec.EuclidDistMicrons[index] = Math.Sqrt(Math.Pow(rec.EuclidDXMicrons[index], 2) + Math.Pow(rec.EuclidDYMicrons[index], 2));
                    rec.EuclidDistForAllCellsInPositionMicrons += rec.EuclidDistMicrons[index];
                    rec.EuclideanDistanceForAllTracksMicrons_MEAN += rec.EuclidDistMicrons[index];

                    //================= accumulated path displacements
                    //DistAccumMicrons
                    double distAccummulatedMicrons = 0;
                    // Accumulated distance sums the straight-line chord of each evaluation
                    // interval, not every frame step. Two 10 µm chords give 20 µm, however winding
                    // the path inside each interval.
                    int framesPerInterval = Math.Max(1, (int)(this.EvaluationIntervalSeconds / rec.SecondsBetweenFrames));
                    int framePositionStart = 0, framePositionEnd = 0;
                    for (int current_interval = 0; current_interval < this.IntervalCount; current_interval++)
                    {
                        if (this.getNextEvaluationInterval(current_interval, ref framePositionStart, ref framePositionEnd, positions.Count(), framesPerInterval, cell))
                            continue;

                        ChemotaxisTrackRecording.TrackPointF firstPositionForInterval  = positions[framePositionStart];
                        ChemotaxisTrackRecording.TrackPointF lastPositionForInterval = positions[framePositionEnd];

                        distAccummulatedMicrons += (MicronsPerPixel * Math.Sqrt(Math.Pow((firstPositionForInterval.X - lastPositionForInterval.X), 2) + Math.Pow((firstPositionForInterval.Y - lastPositionForInterval.Y), 2)));
                    }

                    rec.DistAccumForAllCellsInPositionMicrons += distAccummulatedMicrons;
                    rec.DistAccumMicrons[index] = distAccummulatedMicrons;

                    if (rec.DistAccumMicrons[index] > spanMax)
                        spanMax = rec.DistAccumMicrons[index];
                    if (rec.DistAccumMicrons[index] < spanMin)
                        spanMin = rec.DistAccumMicrons[index];

                    //========= velocity of each cell for the entire length of the track
                    int frameOffset = 0;
                    // Gunzer rules divide by the number of steps instead of the number of
                    // positions. With 11 positions, 30 s frames and 50 µm displacement: 5 min
                    // gives 10 µm/min versus 5.5 min giving about 9.09 µm/min.
                    if (this.IsGunzerChemotaxis)
                        frameOffset = 1;

                    if (Enumerable.Count(positions) > 1)
                        cell.Velocity = rec.EuclidDistMicrons[index] / ((Enumerable.Count(positions) - frameOffset) * rec.SecondsBetweenFrames / 60);
                    else
                        cell.Velocity = 0;

                    if (cell.Velocity < indivMin)
                        indivMin = cell.Velocity;

                    if (cell.Velocity > indivMax)
                        indivMax = cell.Velocity;
                    // Only whole-track displacements above the movement threshold enter the
                    // "excluding non-moving" velocity set; all tracks enter the other, at interval
                    // slot 0.
                    if (rec.EuclidDistMicrons[index] > rec.MinDistanceMicrons)
                        rec.VelocitiesExcludingNonMovingCells.AddSpeed(cell.Id, 0, cell.Velocity, rec.EuclidDistMicrons[index]);
                    rec.VelocitiesIncludingNonMovingCells.AddSpeed(cell.Id, 0, cell.Velocity, rec.EuclidDistMicrons[index]);
                }
            }
            rec.CellMinVelocity = indivMin;
            rec.CellMaxVelocity = indivMax;
            rec.CellMinTrackLength = spanMin;
            rec.CellMaxTrackLength = spanMax;
            // The mean returned here is discarded because the MEAN field is accumulated separately
            // and divided just below.
            getStatistics(rec.EuclidDistMicrons, out rec.EuclideanDistanceForAllTracksMicrons_STD, out double temp, out rec.EuclideanDistanceForAllTracksMicrons_SEM);

            // These averages divide by the number of cells, which equals TotalValidCellTracks
            // after getValidCellTracks has filtered the list.
            rec.AveDistAccumForAllCellsInPositionMicrons = rec.DistAccumForAllCellsInPositionMicrons / Enumerable.Count(rec.Cells);
            rec.EuclideanDistanceForAllTracksMicrons_MEAN /= Enumerable.Count(rec.Cells);


            Console.WriteLine("starting track length calculations well:" + rec.WellName);

            Dictionary<double, int> distances = new Dictionary<double, int>();
            // Twenty buckets span the range, each at least 1 µm wide, and each bucket is keyed by
            // its upper bound. Example: lengths 10 to 50 give width 2 and keys 12 through 52.
            // Because the loop includes the maximum, a 21st bucket holds the top value.
            double intervalSize = (rec.CellMaxTrackLength - rec.CellMinTrackLength) / 20;
            if (intervalSize < 1)
                intervalSize = 1;
            for (double i = rec.CellMinTrackLength; i <= rec.CellMaxTrackLength; i += intervalSize)
            {
                double bucketEnd = i + intervalSize;
                distances[bucketEnd] = 0;
                for (int x = 0; x < rec.TotalValidCellTracks; x++)
                {
                    if (rec.DistAccumMicrons[x] >= i && rec.DistAccumMicrons[x] < bucketEnd)
                        distances[bucketEnd]++;
                }
            }
            // Buckets are copied while the running count stays at or below 95% of the tracks.
            // Counts from later buckets are summed into one entry keyed by the last such bucket
            // visited, so the long tail does not stretch the histogram.
            double ninetyfivePercent = 0;
            int cntTracksGreaterThanNinetyfivePercentOfNumTracks = 0;
            double ninetyfivePercentValue = 0;
            foreach (double distanceKey in distances.Keys)
            {
                ninetyfivePercent += distances[distanceKey];
                if ((ninetyfivePercent / rec.TotalValidCellTracks) <= .95)
                {
                    rec.CellTrackLengthHistogram[distanceKey] = distances[distanceKey];
                }
                else
                {
                    cntTracksGreaterThanNinetyfivePercentOfNumTracks += distances[distanceKey];
                    ninetyfivePercentValue = distanceKey;
                }
            }
            if (cntTracksGreaterThanNinetyfivePercentOfNumTracks > 0)
                rec.CellTrackLengthHistogram[ninetyfivePercentValue] = cntTracksGreaterThanNinetyfivePercentOfNumTracks;


            Console.WriteLine("starting velocity histogram calculations well:" + rec.WellName);

            // The velocity histogram uses the same bucketing and 95% cutoff. The velocities array
            // is rewritten with the same values on every bucket pass and feeds the velocity mean
            // and standard deviation.
            double[] velocities = new double[rec.TotalValidCellTracks];
            distances = new Dictionary<double, int>();
            intervalSize = (rec.CellMaxVelocity - rec.CellMinVelocity) / 20;
            if (intervalSize < 1)
                intervalSize = 1;
            for (double i = rec.CellMinVelocity; i <= rec.CellMaxVelocity; i += intervalSize)
            {
                double bucketEnd = i + intervalSize;
                distances[bucketEnd] = 0;
                for (int x = 0; x < rec.TotalValidCellTracks; x++)
                {
                    ChemotaxisTrackRecording.TrackCell cell = rec.Cells[x];
                    velocities[x] = cell.Velocity;

                    if (cell.Velocity >= i && cell.Velocity < bucketEnd)
                        distances[bucketEnd]++;
                }
            }
            ninetyfivePercent = 0;
            ninetyfivePercentValue = 0;
            cntTracksGreaterThanNinetyfivePercentOfNumTracks = 0;
            foreach (double distanceKey in distances.Keys)
            {
                ninetyfivePercent += distances[distanceKey];
                if ((ninetyfivePercent / rec.TotalValidCellTracks) <= .95)
                {
                    rec.CellVelocityHistogram[distanceKey] = distances[distanceKey];
                }
                else
                {
                    cntTracksGreaterThanNinetyfivePercentOfNumTracks += distances[distanceKey];
                    ninetyfivePercentValue = distanceKey;
                }
            }
            if (cntTracksGreaterThanNinetyfivePercentOfNumTracks > 0)
                rec.CellVelocityHistogram[ninetyfivePercentValue] = cntTracksGreaterThanNinetyfivePercentOfNumTracks;

            //========== std Velocity
            getStatistics(velocities, out rec.StdVelocity, out rec.MeanVelocityMovingAndNonMovingCells, out var dummy);

            Console.WriteLine("starting FMI calculations well:" + rec.WellName);

            //for entire track, calc metrics
            double[] fmiX = new double[rec.TotalValidCellTracks];
            double[] fmiY = new double[rec.TotalValidCellTracks];

            // Forward migration index per track is net displacement along an axis divided by
            // accumulated distance: dx 30 µm over 60 µm gives 0.5. Tracks with zero accumulated
            // distance contribute 0 but still count in the divisor.
            for (int x = 0; x < rec.TotalValidCellTracks; x++)
            {
                if (rec.DistAccumMicrons[x] > 0)
                {
                    fmiX[x] = rec.EuclidDXMicrons[x] / rec.DistAccumMicrons[x];
                    rec.FMIX += fmiX[x];
                    fmiY[x] = rec.EuclidDYMicrons[x] / rec.DistAccumMicrons[x];
                    rec.FMIY += fmiY[x];
                }
            }
            rec.FMIX /= rec.TotalValidCellTracks;
            rec.FMIY /= rec.TotalValidCellTracks;

            getStatistics(fmiX, out rec.FMIX_STD, out temp, out rec.FMIX_SEM);
            getStatistics(fmiY, out rec.FMIY_STD, out temp, out rec.FMIY_SEM);

            // Center-of-mass displacement is the mean of the per-track net X and Y displacements,
            // with their spread.
            getStatistics(rec.EuclidDXMicrons, out rec.AvgCenterOfMassDispX_STD, out rec.AvgCenterOfMassDispX, out rec.AvgCenterOfMassDispX_SEM);
            getStatistics(rec.EuclidDYMicrons, out rec.AvgCenterOfMassDispY_STD, out rec.AvgCenterOfMassDispY, out rec.AvgCenterOfMassDispY_SEM);
            
            // calculate Directness (0-1, min-max) based on (euclidian distance between last and first position) / (distance traveled)
            double[] directness = new double[rec.TotalValidCellTracks];
            for (int cellIndex = 0; cellIndex < rec.TotalValidCellTracks; cellIndex++)
            {
                double euclid = rec.EuclidDistMicrons[cellIndex];
                double distAccum = rec.DistAccumMicrons[cellIndex];
                // Tracks that never moved get directness 0 and still count in the mean.
                directness[cellIndex] = distAccum == 0 ? 0 : euclid / distAccum;
            }
            getStatistics(directness, out rec.Directness_STD, out rec.Directness, out rec.Directness_SEM);

            // Square displacement
            for (int cellIndex = 0; cellIndex < rec.TotalValidCellTracks; cellIndex++)
            {
                ChemotaxisTrackRecording.TrackCell cell = rec.Cells[cellIndex];
                if (cell.Positions != null)
                {
                    // dist[k] holds squared displacements at a lag of k+1 frames, one per possible
                    // start position. With 4 positions, dist[0] has 3 entries, dist[1] has 2 and
                    // dist[2] has 1.
                    List<double[]> dist = new List<double[]>();
                    for (int i = 0; i < Enumerable.Count(cell.Positions) - 1; i++)
                        dist.Add(new double[Enumerable.Count(cell.Positions) - i - 1]);
                    for (int i = 0; i < Enumerable.Count(cell.Positions) - 1; i++)
                    {
                        ChemotaxisTrackRecording.TrackPointF iPosition = cell.Positions[i];
                        int stride = 0;
                        // stride equals j - i - 1, so each pair lands in the array for its lag at
                        // the index of its starting position.
                        for (int j = i + 1; j < Enumerable.Count(cell.Positions); j++)
                        {
                            ChemotaxisTrackRecording.TrackPointF jPosition = cell.Positions[j];
                            dist[stride][i] = Math.Pow(MicronsPerPixel * (jPosition.X - iPosition.X), 2) + Math.Pow(MicronsPerPixel * (jPosition.Y - iPosition.Y), 2);
                            stride++;
                        }
                    }
                    // Statistics per lag go into SquareDisplacement: std lands in indivMin, mean
                    // in indivMax, SEM in spanMin. Those variables are reused only after their
                    // earlier values were stored on the recording.
                    for (int i = dist.Count - 1; i >= 0; i--)
                    {
                        dynamic row = dist[i];
                        getStatistics(row, out indivMin, out indivMax, out spanMin);
                        rec.SquareDisplacement.AddIntervalData(cellIndex, i, indivMax, indivMin, spanMin);
                    }
                }
            }

            //========== RAYLEIGH alpha
            double accumX = 0;
            double accumY = 0;
            int trackCount = 0;
            // Rayleigh test of direction uses the unit vector of each track's full first-to-last
            // displacement, not limited to the end frame, and skips tracks with zero displacement.
            for (int cellIndex = 0; cellIndex < rec.TotalValidCellTracks; cellIndex++)
            {
                ChemotaxisTrackRecording.TrackCell cell = rec.Cells[cellIndex];

                if (cell.Positions != null)
                {
                    ChemotaxisTrackRecording.TrackPointF first = cell.Positions[0];
                    ChemotaxisTrackRecording.TrackPointF last = cell.Positions[cell.Positions.Count() - 1];
                    double x = MicronsPerPixel * (last.X - first.X);
                    double y = MicronsPerPixel * (last.Y - first.Y);
                    double total3 = Math.Sqrt(Math.Pow(x, 2) + Math.Pow(y, 2));
                    if (total3 != 0)
                    {
                        accumX += x / total3;
                        accumY += y / total3;
                        trackCount++;
                    }
                }
            }
            accumX /= trackCount;
            accumY /= trackCount;

            // R is the mean resultant length, from 0 for scattered directions to 1 for one shared
            // direction, and x1 is the Rayleigh Z = n * R².
            double R = Math.Sqrt(Math.Pow(accumX, 2) + Math.Pow(accumY, 2));
            double x1 = trackCount * Math.Pow(R, 2);
            double LOWz = Math.Exp(-x1);
            double UP = 1;

            // For fewer than 50 tracks, a small-sample correction scales exp(-Z). Example: 4
            // tracks all pointing +X give Z = 4, exp(-4) ≈ 0.0183 and a correction ≈ 0.382, so
            // Rayleigh ≈ 0.0070.
            if (trackCount < 50)
            {
                UP = 1 + (2 * x1 - Math.Pow(x1, 2)) / (4 * trackCount) - (24 * x1 - 132 * Math.Pow(x1, 2) + 76 * Math.Pow(x1, 3) - 9 * Math.Pow(x1, 4)) / (288 * Math.Pow(trackCount, 2));
            }
            rec.Rayleigh = UP * LOWz;

            // Both velocity counters are finalised only after every track has added its
            // whole-track velocity above.
            rec.VelocitiesIncludingNonMovingCells.Calculate();
            rec.VelocitiesExcludingNonMovingCells.Calculate();
        }

        /// <summary>
        /// Counts sharp turns per recording by thinning each valid track, smoothing it with a
        /// three-point average and checking the angle at every interior smoothed point.
        /// TotalReversalsCount is only incremented here and is not reset by this method.
        /// </summary>
        public void calcTrajectoryRecersals()
        {
            for (int x = 0; x < this.WellAnalysisData.Count(); x++)
            {
                ChemotaxisTrackRecording? rec = this.WellAnalysisData[x] as ChemotaxisTrackRecording;
                if (rec == null || rec.Cells == null)
                    continue;

                for (int cellIndex = 0; cellIndex < rec.TotalValidCellTracks && cellIndex < rec.Cells.Length; cellIndex++)
                {
                    ChemotaxisTrackRecording.TrackCell? cell = rec.Cells[cellIndex];
                    if (cell?.Positions == null || cell.Positions.Length == 0)
                        continue;

                    //Filter POSITIONS to trim some of the jerkyness
                    List<ChemotaxisTrackRecording.TrackPointF> removeRedundantPosition = new List<ChemotaxisTrackRecording.TrackPointF>();
                    for (int pos = 0; pos < cell.Positions.Count(); pos++)
                    {
                        ChemotaxisTrackRecording.TrackPointF p = cell.Positions[pos];
                        if (removeRedundantPosition.Count == 0)
                            removeRedundantPosition.Add(p);
                        else
                        {
                            ChemotaxisTrackRecording.TrackPointF lastTrackPointF = removeRedundantPosition.Last();
                            // A point is kept only if both its X and its Y differ from the last
                            // kept point; a point sharing either coordinate is dropped.
                            if (lastTrackPointF.X != p.X && lastTrackPointF.Y != p.Y)
                            {
                                removeRedundantPosition.Add(p);
                            }
                        }
                    }

                    //apply a filter to get points closest to the average of every 3 points (i-1, i, i+1)
                    List<ChemotaxisTrackRecording.TrackPointF> averageEveryThreePoints = new List<ChemotaxisTrackRecording.TrackPointF>();
                    // Each smoothed point is the centroid of three consecutive kept points, so n
                    // kept points yield n-2 smoothed points, and at least 5 kept points are needed
                    // before any angle is measured.
                    for (int pos = 1; pos < removeRedundantPosition.Count() - 1; pos++)
                    {
                        ChemotaxisTrackRecording.TrackPointF point1 = removeRedundantPosition[pos - 1];
                        ChemotaxisTrackRecording.TrackPointF point2 = removeRedundantPosition[pos];
                        ChemotaxisTrackRecording.TrackPointF point3 = removeRedundantPosition[pos + 1];
                        try
                        {
                            ChemotaxisTrackRecording.TrackPointF avgPointOf3 = new ChemotaxisTrackRecording.TrackPointF((point1.X + point2.X + point3.X) / 3, (point1.Y + point2.Y + point3.Y) / 3);
                            averageEveryThreePoints.Add(avgPointOf3);
                        }
                        catch (Exception)
                        {
                            //nothing
                        }
                    }

                    for (int pos = 1; pos < averageEveryThreePoints.Count - 1; pos++)
                    {
                        ChemotaxisTrackRecording.TrackPointF point1 = averageEveryThreePoints[pos - 1];
                        ChemotaxisTrackRecording.TrackPointF point2 = averageEveryThreePoints[pos];
                        ChemotaxisTrackRecording.TrackPointF point3 = averageEveryThreePoints[pos + 1];

                        double B_X = point2.X;
                        double B_Y = point2.Y;

                        double A_X = point1.X - B_X;
                        double C_X = point3.X - B_X;

                        double A_Y = point1.Y - B_Y;
                        double C_Y = point3.Y - B_Y;

                        double AB = Math.Sqrt(A_X * A_X + A_Y * A_Y);
                        double BC = Math.Sqrt(C_X * C_X + C_Y * C_Y);

                        if (AB != 0 && BC != 0)
                        {
                            // Angle at the middle point between the vectors to its neighbours: a
                            // straight line gives 180°. For (0,0), (1,0), (0,0.1) it is about
                            // 5.7°, a near reversal.
                            double angle = Math.Acos((A_X * C_X + A_Y * C_Y) / (AB * BC)) * 180 / Math.PI;

                            // Any turn sharper than a right angle counts as one reversal.
                            if (angle < 90)
                            {
                                rec.TotalReversalsCount++;
                            }
                        }
                    }
                }
            }
        }
    }
}
