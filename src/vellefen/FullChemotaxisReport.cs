/*
 * Builds a chemotaxis assay report by loading one tracking XML file per well, trimming and
 * filtering the cell tracks, and then aligning frame and interval counts across all wells.
 * OpenAllTrackFiles creates a recording for each well, calls removeShortCellTracks on it, and then
 * writes settings back into the shared ExperimentSet, such as the evaluation interval and the
 * minimum track duration. removeShortCellTracks reads its options from ExperimentSet.Description.
 * The description is split on '#' into segments, and a value is read from a segment only when it
 * holds exactly one '=' as KEY=value. CreateCSV bundles the CSV and track text files in
 * ImagesFolder into one zip file and then deletes the loose files.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Text.Json.Serialization;
using System.Windows;
using OpenCvSharp;

namespace vellefen
{
    public class FullChemotaxisReport : GenericChemotaxisReport
    {
        /// <summary>
        /// Both maps start empty, and no method in this class writes to them; the values pair a
        /// cell ID with a radar chart file name.
        /// </summary>
        public Dictionary<string, List<RadarChartInfo>> TargetRadarChartFilesPerWell = new Dictionary<string, List<RadarChartInfo>>();
        public Dictionary<string, List<ChartInfo>> TargetRadarChartsPerWell = new Dictionary<string, List<ChartInfo>>();

        /// <summary>
        /// Gives the report its title and fresh, empty per-well chart, CSV and image file maps, so
        /// nothing carries over from the base class.
        /// </summary>
        public FullChemotaxisReport(ExperimentSettings spec) : base(spec)
        {
            Name = "Chemotaxis Assay Report";
            WellMetricStaticChartFiles = new System.Collections.Generic.Dictionary<string, List<string>>();
            WellCSVFiles = new Dictionary<string, Dictionary<string, string>>();
            WellImagesFiles = new Dictionary<string, string>();
        }

        /// <summary>
        /// Keeps only cells whose straight-line move from the first to the last recorded position,
        /// converted to microns, is strictly above MovementThreshold. For example, (0,0) to (3,4)
        /// is 5 px, which at 2 µm/px is 10 µm and is kept when the threshold is 8.
        /// </summary>
        private void ExcludeCellsOnMovementThreshold(ChemotaxisTrackRecording rec)
        {
            var newCells = new List<ChemotaxisTrackRecording.TrackCell>();
            foreach (var tc in rec.Cells)
            {
                // Cells with no frames or no position array are dropped rather than kept.
                if (tc.TotalFrames >= 1 && tc.Positions != null)
                {
                    //find the distance between the first and last position of the tracked cell
                    double maxDistance = double.MinValue;
                    // Uses the net displacement between index 0 and index TotalFrames-1, not the
                    // path length, so a cell that wanders and comes back to its start scores near
                    // zero.
                    double newDistance = Math.Pow((Math.Pow(tc.Positions[tc.TotalFrames - 1].X - tc.Positions[0].X, 2.0) + Math.Pow(tc.Positions[tc.TotalFrames - 1].Y - tc.Positions[0].Y, 2.0)), 0.5);
                    if (newDistance > maxDistance)
                    {
                        maxDistance = newDistance;
                    }

                    //convert to microns
                    if (maxDistance * ExperimentSet.MicronsPerPixel > ExperimentSet.MovementThreshold)
                    {
                        newCells.Add(tc);
                    }
                }
            }
            // The recording's track count is reset to match the filtered array.
            rec.Cells = newCells.ToArray();
            rec.TotalTracks = rec.Cells.Length;
        }

        private void ExcludeMinTrackDuration(ChemotaxisTrackRecording rec)
        {
            // The minimum is truncated to whole frames, so 60 s at 25 s per frame gives 2. It is
            // raised to at least 1 so that every kept cell has one position.
            int minimumFrames = (int)(ExperimentSet.MinTrackDurationSeconds / rec.SecondsBetweenFrames);
            if (minimumFrames == 0) minimumFrames = 1;
            var newCells = new List<ChemotaxisTrackRecording.TrackCell>();
            foreach (var tc in rec.Cells)
            {
                // The length of the Positions array is counted here, not TotalFrames.
                if (tc.TotalFrames >= 1 && tc.Positions != null && tc.Positions.Count() >= minimumFrames)
                {
                    newCells.Add(tc);
                }
            }
            rec.Cells = newCells.ToArray();
            rec.TotalTracks = rec.Cells.Length;
        }

        /// <summary>
        /// Applies the options found in the description, in a fixed order: cut to a maximum
        /// duration, drop short tracks, drop cells that barely move, drop cells that start inside
        /// an ROI, then rotate. A return in any stage ends the whole method, so the stages after it
        /// do not run for this recording.
        /// </summary>
        protected virtual void removeShortCellTracks(ChemotaxisTrackRecording rec)
        {
            if (ExperimentSet.Description.ToUpper().Contains("MAX_DURATION_MINUTES"))
            {
                double maxHours = 0.0;
                // A zero SecondsPerFrame is replaced with 1.0 on the shared settings, which every
                // later well then sees.
                if (ExperimentSet.SecondsPerFrame == 0) ExperimentSet.SecondsPerFrame = 1.0;

                String[] descriptionLines = ExperimentSet.Description.ToUpper().Split('#');
                try
                {
                    foreach (string descriptionLine in descriptionLines)
                    {
                        if (descriptionLine.Contains("MAX_DURATION_MINUTES"))
                        {
                            float max = 0;
                            String[] tokens = descriptionLine.Split('=');
                            // A segment without exactly one '=' leaves the value at 0 minutes. If
                            // several segments match, the last one wins.
                            if (tokens.Length == 2)
                                max = float.Parse(tokens[1].Trim());
                            maxHours = max / 60;
                        }
                    }
                }
                catch (Exception)
                {
                    rec.Errors += " Error parsing MAX_DURATION_MINUTES. ";
                    return;
                }

                // Converts the limit to a frame count. For example, 30 minutes at 10 s per frame
                // gives 0.5 h × 3600 / 10 = 180 frames.
                int newFrameCount = (int)((maxHours * 3600) / rec.SecondsBetweenFrames);
                // When the recording is already no longer than the limit, this returns from the
                // method, and the filters and rotation below are skipped as well.
                if (newFrameCount >= rec.TotalFrames) return;
                
                var newCells = new List<ChemotaxisTrackRecording.TrackCell>();
                foreach (var tc in rec.Cells)
                {
                    // A cell that ends on or before the cutoff is kept whole. A cell that starts
                    // before the cutoff and runs past it is cut down. A cell that starts at or
                    // after the cutoff is dropped.
                    if (tc.StartFrame + tc.TotalFrames <= newFrameCount)
                    {
                        newCells.Add(tc);
                    }
                    else if (tc.StartFrame < newFrameCount && tc.StartFrame + tc.TotalFrames > newFrameCount)
                    {
                        // The cut copy keeps CellType, StartFrame and Id plus the leading
                        // positions and fluorescence values. For example, StartFrame 150 with 50
                        // frames and a cutoff of 180 keeps 30 frames. Other fields take their
                        // default values.
                        ChemotaxisTrackRecording.TrackCell temp = new ChemotaxisTrackRecording.TrackCell();
                        temp.CellType = tc.CellType;

                        int tempTotalframes = newFrameCount - tc.StartFrame;
                        temp.Positions = new ChemotaxisTrackRecording.TrackPointF[tempTotalframes];
                        temp.PercentFluoresced = new double[tempTotalframes];
                        temp.StartFrame = tc.StartFrame;
                        temp.TotalFrames = tempTotalframes;
                        temp.Id = tc.Id;
                        for (int i = 0; i < temp.TotalFrames; i++)
                        {
                            temp.Positions[i] = tc.Positions[i];
                            temp.PercentFluoresced[i] = tc.PercentFluoresced[i];
                        }

                        newCells.Add(temp);
                    }
                }
                rec.Cells = newCells.ToArray();
                // The recording's frame count becomes the cutoff; TotalTracks is not changed in
                // this stage.
                rec.TotalFrames = newFrameCount;
            }

            //exclude those cells below the set track duration
            if (ExperimentSet.Description.ToUpper().Contains("EXCLUDE_MIN_TRACK_DURATION"))
            {
                // This uses the MinTrackDurationSeconds value as it stands now, before
                // OpenAllTrackFiles applies its 60-second default.
                ExcludeMinTrackDuration(rec);
            }

            //exclude those cells below the set movement threshold
            if (ExperimentSet.Description.ToUpper().Contains("EXCLUDE_MOVEMENT_THRESHOLD"))
            {
                ExcludeCellsOnMovementThreshold(rec);
            }

            //exclude cells that we define in the roi so that we can avoid errors
            if (ExperimentSet.Description.Contains("EXCLUDE_ROI"))
            {
                //initital vars
                int x_start = 0;
                int x_end = 0;
                int y_start = 0;
                int y_end = 0;

                // The EXCLUDE_ROI check above is case-sensitive, unlike the other options. The
                // bound keys are then read from the uppercased text, and any bound left unset
                // stays 0.
                string[] descriptionLines = ExperimentSet.Description.ToUpper().Split('#');
                try
                {
                    foreach (string descriptionLine in descriptionLines)
                    {
                        // The else-if chain tests X-START first, so a segment that names more than
                        // one bound only sets the first key it matches.
                        if (descriptionLine.Contains("X-START"))
                        {
                            String[] tokens = descriptionLine.Split('=');
                            if (tokens.Length == 2)
                                x_start = int.Parse(tokens[1]);
                        }
                        else if (descriptionLine.Contains("X-END"))
                        {
                            String[] tokens = descriptionLine.Split('=');
                            if (tokens.Length == 2)
                                x_end = int.Parse(tokens[1]);
                        }
                        else if (descriptionLine.Contains("Y-START"))
                        {
                            String[] tokens = descriptionLine.Split('=');
                            if (tokens.Length == 2)
                                y_start = int.Parse(tokens[1]);
                        }
                        else if (descriptionLine.Contains("Y-END"))
                        {
                            String[] tokens = descriptionLine.Split('=');
                            if (tokens.Length == 2)
                                y_end = int.Parse(tokens[1]);
                        }
                    }

                    //exclude cells that are in the original excluded roi
                    var newCells = new List<ChemotaxisTrackRecording.TrackCell>();
                    // A cell is dropped when its first position lies inside the inclusive
                    // rectangle. For example, with X 0–100 and Y 0–50, a start at (40,20) is
                    // dropped and a start at (120,20) is kept. Cells without positions are dropped
                    // too.
                    foreach (ChemotaxisTrackRecording.TrackCell tc in rec.Cells)
                    {
                        if (tc.Positions != null)
                        {
                            ChemotaxisTrackRecording.TrackPointF tc_coordinates = tc.Positions[0];
                            if (!(tc_coordinates.X >= x_start && tc_coordinates.X <= x_end && tc_coordinates.Y >= y_start && tc_coordinates.Y <= y_end))
                            {
                                newCells.Add(tc);
                            }
                        }
                    }
                    rec.Cells = newCells.ToArray();
                    rec.TotalTracks = rec.Cells.Length;
                }
                catch (Exception ex)
                {
                    // On a parse error the cells are left as they were and processing goes on,
                    // unlike the other options, which record the error in rec.Errors.
                    Console.WriteLine("Error parsing EXCLUDE_ROI: " + ex.Message);
                }
            } //end exclude_roi check

            //rotate the tracks by the amount provided - only in 90, 180, and 270
            if (ExperimentSet.Description.ToUpper().Contains("ROTATION_DEGREES"))
            {
                // Any value other than 90, 180 or 270 leaves the positions unchanged.
                int rotation_degrees = 0;
                if (ExperimentSet.SecondsPerFrame == 0) ExperimentSet.SecondsPerFrame = 1.0;

                String[] descriptionLines = ExperimentSet.Description.ToUpper().Split('#');
                try
                {
                    foreach (string descriptionLine in descriptionLines)
                    {
                        if (descriptionLine.Contains("ROTATION_DEGREES"))
                        {
                            String[] tokens = descriptionLine.Split('=');
                            if (tokens.Length == 2)
                                rotation_degrees = int.Parse(tokens[1].Trim());
                        }
                    }
                }
                catch (Exception)
                {
                    rec.Errors += " Error parsing ROTATION_DEGREES. ";
                    // A parse failure here ends the method with the error noted on the recording.
                    return;
                }

                // Positions are rewritten in place and rotated about the origin (0,0), not about
                // the image centre.
                foreach (var tc in rec.Cells)
                {
                    if (tc.Positions != null)
                    {
                        for (int i = 0; i < tc.Positions.Length; i++)
                        {
                            double current_x = tc.Positions[i].X;
                            double current_y = tc.Positions[i].Y;

                            //        [cos  sin]
                            //        [-sin cos]
                            //90 degree rotation
                            if (rotation_degrees == 90)
                            {
                                // At 90 degrees (x,y) becomes (y,−x), so (3,4) goes to (4,−3). At
                                // 180 degrees it goes to (−3,−4), and at 270 degrees to (−4,3).
                                tc.Positions[i].X = current_y;
                                tc.Positions[i].Y = -1 * current_x;
                            }

                            //180 degree rotation
                            else if (rotation_degrees == 180)
                            {
                                tc.Positions[i].X = -1 * current_x;
                                tc.Positions[i].Y = -1 * current_y;

                            }

                            //270 degree rotation
                            else if (rotation_degrees == 270)
                            {
                                tc.Positions[i].X = -1 * current_y;
                                tc.Positions[i].Y = current_x;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Must run before anything that reads WellAnalysisData or the minimum frame and interval
        /// counts, because all of them are rebuilt here.
        /// </summary>
        protected override void OpenAllTrackFiles()
        {
            if (ExperimentSet == null) return;

            WellAnalysisData = new System.Collections.Generic.List<TrackRecording>();

            // isPrirovoLab is only ever set to true here, never cleared.
            if (ExperimentSet.AssayType == AssayType.PrirovoLab)
            {
                isPrirovoLab = true;
            }
            else if (ExperimentSet.AssayType == AssayType.ThreeDMigration && ExperimentSet.Description.ToLower().Contains("prirovo lab"))
            {
                isPrirovoLab = true;
            }

            foreach (WellSettings well in ExperimentSet.WellSettings)
            {
                string xmlfile = well.OutputXmlPath;
                ChemotaxisTrackRecording tr;
                // CR_N1 assays use the CRN1Recording subtype; every other assay uses the base
                // recording.
                if (ExperimentSet.AssayType == AssayType.CR_N1) tr = new CRN1Recording();
                else tr = new ChemotaxisTrackRecording();

                // The well name is the name of the folder that holds the XML file, so
                // ".../A1/tracks.xml" gives "A1".
                var well2 = Path.GetFileName(Path.GetDirectoryName(xmlfile)) ?? string.Empty;
                string wellname = well2;
                string wellId = well2;
                string id = "0";
                // A duplicate name gets the number of wells already loaded appended, so a second
                // "A1" after one earlier well becomes "A1_1".
                if (IsDuplicateName(wellname, id))
                {
                    tr.WellName = wellname + "_" + WellAnalysisData.Count;
                }
                else
                {
                    tr.WellName = wellname;
                }

                tr.WellId = wellId ?? tr.WellName;
                tr.OpenXMLDoc(xmlfile);
                // This is set after the XML is loaded, so the experiment-wide frame spacing
                // overrides anything the file supplied.
                tr.SecondsBetweenFrames = ExperimentSet?.SecondsPerFrame ?? 1.0;

                // Filtering happens before the frame counts below are read, so truncation by
                // MAX_DURATION_MINUTES affects the cross-well minimum.
                removeShortCellTracks(tr);

                if (TreatmentGroupDesignators == null) TreatmentGroupDesignators = new List<string>();
                // Each distinct, non-empty treatment is recorded once, in the order the wells are
                // loaded.
                if (!string.IsNullOrEmpty(tr.Treatment) && !TreatmentGroupDesignators.Contains(tr.Treatment))
                {
                    TreatmentGroupDesignators.Add(tr.Treatment);
                }

                if (tr.TotalFrames < MinimumFramesInAllRecordings)
                {
                    MinimumFramesInAllRecordings = tr.TotalFrames;
                }

                WellAnalysisData.Add(tr);
                SceneSettings sceneSetting = new SceneSettings();
                // Each well gets a new scene linked to its recording, so calling this again adds
                // further scenes.
                well.Scenes.Add(sceneSetting);
                sceneSetting.Recording = tr;
            }

            // The minimum is recomputed from scratch over every loaded recording. With no wells it
            // stays Int32.MaxValue.
            MinimumFramesInAllRecordings = Int32.MaxValue;
            foreach (var tr in WellAnalysisData)
            {
                ChemotaxisTrackRecording cr = tr as ChemotaxisTrackRecording;
                if (cr != null && cr.TotalFrames < MinimumFramesInAllRecordings)
                {
                    MinimumFramesInAllRecordings = cr.TotalFrames;
                }
            }

            foreach (var tr in WellAnalysisData)
            {
                ChemotaxisTrackRecording cr = tr as ChemotaxisTrackRecording;
                if (cr != null)
                {
                    cr.MinFramesAllRecordings = MinimumFramesInAllRecordings;
                }
            }

            AdjustMininumFrames();

            //set the evaluation interval to the total seconds if it is higher than that
            double totalSeconds = MinimumFramesInAllRecordings * ExperimentSet.SecondsPerFrame;
            // A zero evaluation interval defaults to 60 s and is capped at the shortest
            // recording's length. For example, 100 frames at 2 s is 200 s, so an interval of 300 s
            // becomes 200 s.
            if (ExperimentSet.EvaluationIntervalSeconds == 0) ExperimentSet.EvaluationIntervalSeconds = 60;
            if (ExperimentSet.EvaluationIntervalSeconds > totalSeconds) ExperimentSet.EvaluationIntervalSeconds = totalSeconds;
            MinimumIntervalCountInAllRecordings = getIntervalCount(ExperimentSet.SecondsPerFrame, ExperimentSet.EvaluationIntervalSeconds);

            // These defaults and floors are written back to the shared settings after the per-well
            // filtering has already run.
            if (ExperimentSet.MinTrackDurationSeconds == 0) ExperimentSet.MinTrackDurationSeconds = 60;

            if (ExperimentSet.MinTrackDurationSeconds < ExperimentSet.SecondsPerFrame)
            {
                ExperimentSet.MinTrackDurationSeconds = ExperimentSet.SecondsPerFrame;
            }
            if (ExperimentSet.EvaluationIntervalSeconds < ExperimentSet.SecondsPerFrame) ExperimentSet.EvaluationIntervalSeconds = ExperimentSet.SecondsPerFrame;

            //ensure interval count added to each recording for consistent interval count
            foreach (var tr in WellAnalysisData)
            {
                ChemotaxisTrackRecording cr = tr as ChemotaxisTrackRecording;
                if (cr != null)
                {
                    // Every recording gets the same interval count, so results line up across
                    // wells.
                    cr.IntervalCount = getIntervalCount(ExperimentSet.SecondsPerFrame, ExperimentSet.EvaluationIntervalSeconds);

                    //ensure that we don't remove intervals from the start of the data due to the end frames ignoring all of the intervals
                    if (cr.IntervalCount - cr.NumEndFramesToIgnore < 1)
                    {
                        // If ignoring end frames would leave fewer than one interval, nothing is
                        // ignored. For example, 3 intervals with 3 to ignore gives 0, so the
                        // ignore count is reset.
                        cr.NumEndFramesToIgnore = 0;
                    }
                }
            }
            MinimumIntervalCountInAllRecordings = getIntervalCount(ExperimentSet.SecondsPerFrame, ExperimentSet.EvaluationIntervalSeconds);

            //for the radar chart in the prirovo lab, it is dependent upon # of consecutive frames in order to be an accurate representation
            //if the min frames in all recordings is not greater than the evaluation seconds per frame, we need to take that count
            if (isPrirovoLab)
            {
                foreach (var tr in WellAnalysisData)
                {
                    if (tr is ChemotaxisTrackRecording cr)
                    {
                        // Here SecondsPerFrame is truncated to an int before the count is taken.
                        MinimumIntervalCountInAllRecordings = getIntervalCount((int)ExperimentSet.SecondsPerFrame, ExperimentSet.EvaluationIntervalSeconds);

                        // When a recording is shorter than the count times the interval, its frame
                        // count is used instead. For example, 50 frames at 2 s is 100 s, which is
                        // less than 5 × 60 s, so the count becomes 50. The shared minimum is
                        // overwritten on each pass, so it ends up reflecting the last recording.
                        if (ExperimentSet.SecondsPerFrame * cr.TotalFrames < MinimumIntervalCountInAllRecordings * ExperimentSet.EvaluationIntervalSeconds)
                            MinimumIntervalCountInAllRecordings = cr.TotalFrames;

                        cr.IntervalCount = MinimumIntervalCountInAllRecordings;
                    }
                }
            }
        }

        #region CSV File Functions

        protected override void CreateCSV()
        {
            // The base class runs first; this override then clears each well's CSV file map and
            // archives whatever matching files are in the folder.
            base.CreateCSV();
            if (WellCSVFiles == null) WellCSVFiles = new Dictionary<string, Dictionary<string, string>>();
            foreach (WellSettings settings in ExperimentSet.WellSettings)
            {
                // Any CSV entries already stored for a well are replaced with an empty map.
                WellCSVFiles[settings.Id] = new Dictionary<string, string>();
            }

            var files = new List<string>();

            string[] file = Directory.GetFiles(ImagesFolder, "*.csv");
            files.AddRange(file);

            file = Directory.GetFiles(ImagesFolder, "*_ibiditracks.txt");
            files.AddRange(file);

            // Create a name for archive file
            string entryCSV = "csv_data.zip";
            //set archive full path
            string archive = ImagesFolder + "\\" + entryCSV;
            // The archive path is built with a backslash separator inside ImagesFolder.
            CreateZipArchive(archive, files);

            // Only the archive's file name is stored, relative to ImagesFolder.
            ReportCSVFile = entryCSV;
            //remove files not in the zip folder
            foreach (var f in Directory.GetFiles(ImagesFolder, "*.csv"))
            {
                // The folder is listed again before deleting, so any file matching the patterns is
                // removed, including one added after the zip was made.
                File.Delete(f);
            }

            foreach (var f in Directory.GetFiles(ImagesFolder, "*_ibiditracks.txt"))
            {
                File.Delete(f);
            }
        }

        #endregion

        // This report type uses the HTML templated body - it doesn't directly render the HTML body
        protected override string CreateContent()
        {
            return "";
        }

        /// <summary>
        /// Pairs a cell ID with the file name of that cell's radar chart; it is the value type of
        /// TargetRadarChartFilesPerWell.
        /// </summary>
        public class RadarChartInfo
        {
            public string CellID;
            public string ChartFileName;
        }
    }
}
