/*
 * Loads a chemotaxis tracking XML file into TrackCell tracks and carries the many public result
 * fields that analysis of those tracks fills in. OpenXMLDoc builds Cells, where each track stores
 * per-frame positions and fluorescence at offsets from its StartFrame, and TrackCell converts
 * between those offsets and global frame indexes. The recording's own helpers map global frames to
 * and from evaluation intervals using SecondsBetweenFrames. SpeedCounter gathers speed and
 * distance samples per cell and per interval through AddSpeed, then turns them into averages and
 * spread in a single Calculate call. IntervalStatisticsContainer keeps per-cell, per-interval
 * mean, deviation and error values.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Xml.Serialization;
using vellefen;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using static vellefen.ChemotaxisTrackRecording;
using Point = OpenCvSharp.Point;
using Rect = OpenCvSharp.Rect;
using Size = OpenCvSharp.Size;

namespace vellefen
{
    /// <summary>
    /// Apart from what OpenXMLDoc and the copy constructor set, the public fields below are plain
    /// storage that this class does not compute; the result arrays and lists start null.
    /// </summary>
    public class ChemotaxisTrackRecording : TrackRecording
    {
        public int NumEndFramesToIgnore = 1;
        public int ImageWidth;
        public int ImageHeight;
        public int TotalFrames;
        public double MinDistanceMicrons = 2; // default minimum distance between cells in microns

        public int MinFramesAllRecordings;
        public int AttackMovieCount;
        public int TotalValidCellTracks;

        public bool PathogenTrendIsDown;
        public int TotalTracks;
        /// <summary>
        /// Filled by OpenXMLDoc with one entry per kept cell in file order; its length is the
        /// declared TotalCells, so slots after the last kept cell stay null when cells are skipped
        /// or fewer are listed.
        /// </summary>
        public TrackCell[] Cells;
        public List<TrackCell> TCellsTracks;
        public double NumberOfActiveTCells;
        public double PercentOfTCellsActive;
        public bool isOnlyTcells;
        public bool isOnlyPathogenCells;
        public int MaxPathogenCells;
        public int GlobalFrameIndexAtPeakPathogens;
        public int MaxTCells;
        public int MinTCells;
        public double TCellRateOfExpansion;
        public double AveTCells;
        public double AveActiveTCells;
        public int TotalTCellTracks;
        public int[] CellsTracksEndingInInterval;          // cell track count where the cell ends in interval i
        public int[] CellsTracksStartingInInterval;        // cell track count where the cell starts in interval i
        public int[] CellsTrackedPerIntervalIncludingNonMovingCells; // what cells are being tracked (existing at)
        public int[] TCellsPerInterval;                // instantaneous T-cell count (active only)

        public double[] TCellsPerIntervalSmoothed;
        public double[] PathogensPerIntervalSmoothed;
        public double[] TCellsNormalizedPerInterval;       // T-cell count divided by Max T-cell count
        public double[] TargetCellsLostsInErrorPerInterval;
        public double TargetTrackLostErrorRate;

        public List<DeathEvent> DeathEvents;
        public double[] CellDeathNormalizedRateInInterval; // array of Dead Pathogens Prevelance
        public double[] AccumulatedCellDeathNormalizedInInterval;
        public int TotalSynapses;
        public int TotalSynapsesResultingInDeath;
        public double[] AccumulatedCellDeathNormalizedByTCellRatioInInterval;
        public int[] SynapsesInInterval;
        public double[] SynapsesNormalizedInInterval;

        public int[] TCellToPathogenContactDurationHistogram;
        public double[] TCellToPathogenContactDurationHistogramBinValues;
        public int[] TimeToCellDeathHistogram;
        public double[] TimeToCellDeathBinValues;
        public int[] NumberOfAttacksHistogram;
        public int[] NumberOfEffectiveAttacksHistogram;

        public double[] NumberOfAttacksNormalizedHistogram;
        public double[] NumberOfAttacksBinValues;

        public double[] NumberOfEffectiveAttacksNormalizedHistogram;
        public double[] NumberOfEffectiveAttacksBinValues;
        /// <summary>
        /// Unlike the other result containers, this one is created at construction, so it is
        /// non-null on a fresh recording.
        /// </summary>
        public ApoptoticAnalysisData ApoptoticAnalysisDataFullDuration = new ApoptoticAnalysisData();

        public SpeedCounter VelocitiesExcludingNonMovingCells;
        public SpeedCounter VelocitiesIncludingNonMovingCells;
        public SpeedCounter SpeedsExcludingNonMovingCells;
        public SpeedCounter SpeedsIncludingNonMovingCells;
        public IntervalStatisticsContainer SquareDisplacement;

        /// <summary>
        /// Returned as is by getIntervalCount; neither constructor nor OpenXMLDoc sets it, so it
        /// stays 0 until assigned.
        /// </summary>
        public int IntervalCount;
        public double CellMinVelocity;
        public double CellMaxVelocity;
        public double CellMinTrackLength;
        public double CellMaxTrackLength;
        public Dictionary<double, int> CellTrackLengthHistogram;
        public Dictionary<double, int> CellVelocityHistogram;
        public double MeanVelocityMovingAndNonMovingCells;
        public double StdVelocity;
        public double MeanVelocityMovingOnlyMovingCells;

        public double[] DistAccumMicrons;
        public double DistAccumForAllCellsInPositionMicrons;
        public double AveDistAccumForAllCellsInPositionMicrons;

        public double[] EuclidDXMicrons;
        public double[] EuclidDYMicrons;
        public double[] EuclidDistMicrons;
        public double EuclideanDistanceForAllTracksMicrons_MEAN;
        public double EuclideanDistanceForAllTracksMicrons_STD;
        public double EuclideanDistanceForAllTracksMicrons_SEM;
        public double EuclidDistForAllCellsInPositionMicrons;

        public double FMIX;                 // Forward Migration Index for X
        public double FMIY;                 // Forward Migration Index for Y
        public double FMIX_STD, FMIX_SEM, FMIY_STD, FMIY_SEM;
        public double AvgCenterOfMassDispX, AvgCenterOfMassDispX_STD, AvgCenterOfMassDispX_SEM;
        public double AvgCenterOfMassDispY, AvgCenterOfMassDispY_STD, AvgCenterOfMassDispY_SEM;
        public double Directness, Directness_STD, Directness_SEM;
        public double Rayleigh;

        public string TrajectoryPlotFileName;
        public string TrajectoryPlotFilePath;
        public string EndpointTrackFilePath;
        public string EndpointTrackFileName;

        public string CellTrackLenHistogramPlotFileName;
        public string CellTrackLenHistogramPlotFilePath;

        public string VelocityHistogramPlotFileName;
        public string VelocityHistogramFilePath;

        public string VelocityHistogramPercentPlotFileName;
        public string VelocityHistogramPercentFilePath;

        public string TCellPathogenContactHistoPlotFileName;
        public string TCellPathogenContactHistoFilePath;

        public string TimeToCellDeathHistoPlotFileName;
        public string TimeToCellDeathHistoFilePath;

        public string NumberOfAttacksHistoPlotFileName;
        public string NumberOfAttacksHistoFilePath;

        public string NumberOfKillsPlotFileName;
        public string NumberOfKillsFilePath;

        public string MeanSquareDisplacementFilePath;
        public string MeanSquareDisplacementFileName;

        public List<GridAcitivtyPerFrame> GridActivityByFrame;
        public string GridActivityByRowByFrameFileName;
        public string GridCellsByRowByFrameFileName;

        public string GridImageFileName;
        public int TotalReversalsCount;
        public double AveReversalsPerCellsCount;
        public double AveReversalsPerTrackLength;

        /// <summary>
        /// Groups the per-interval apoptosis and killing measures; every array starts null and only
        /// the linear-fit list is created up front.
        /// </summary>
        public class ApoptoticAnalysisData
        {
            public double AveNumPathogenKilledPerAllTCells;
            public double AveNumPathogenKilledPerActiveTCells;
            public int[] NetTargetCellDeathPerInterval;
            public int NetTargetCellDeath;
            public int[] PathogenTrackExistsButIsMarkedDeadPerInterval;
            public int AccumulatedPathogenTrackExistsButIsMarkedDeadPerInterval;
            public double[] PercentOfPathogensAreApoptotic;
            public int[] PathogenCellsLivingPerInterval;
            public int[] EffectorCellsLivingPerInterval;
            public int[] EffectorTrackExistsButIsMarkedDeadPerInterval;
            public double[] PathogenLivingCellsNormalizedPerInterval;
            public List<PointF> PathogenApoptoicCellsNormalizedPerIntervalLinFit = new List<PointF>();
            public double[] CytotoxicityPerInterval;
            public double[] RatioOfTcellsToPathogensInterval;
            public int[] PathogenDeathEventsPerInterval;
            public List<KillingEfficiancy> KEs;
        }

        public class KillingEfficiancy
        {
            public double killingDuration = 4.5; // minutes to kill a target cell
            public double TargetToEffectorRatio;
            /// <summary>
            /// Reciprocal of TargetToEffectorRatio, so a ratio of 4 gives 0.25; a zero ratio
            /// returns double.MaxValue instead of dividing by zero.
            /// </summary>
            public double EffectorToTargetRatio
            {
                get
                {
                    if (TargetToEffectorRatio != 0)
                    {
                        return 1.0 / TargetToEffectorRatio;
                    }

                    return double.MaxValue;
                }
            }

            public double MaxDead;
            public double KE;
            public double KEmin;
            public double KEmax;
            public int IntervalAtPeak;
            public bool ReachedPeak;
        }

        /// <summary>
        /// Pairs a target track with the global frame index of its death.
        /// </summary>
        public class DeathEvent
        {
            public int EventFrame;
            public TrackCell TargetCell;
        }

        /// <summary>
        /// One tracked point in pixel coordinates; Z stays 0 unless the three-argument constructor
        /// or an initializer sets it.
        /// </summary>
        public class TrackPointF
        {
            public double X;
            public double Y;
            public double Z;

            public bool IsDead;
            /// <summary>
            /// Scale used only by AsPointFUm; OpenXMLDoc leaves it at 1, so converted points equal
            /// the pixel values until it is changed.
            /// </summary>
            public double MicronsPerPixel = 1;

            public TrackPointF() { }
            /// <summary>
            /// Copies all five fields, so a copied track keeps its scale and dead flags; passing
            /// null throws on the first field read.
            /// </summary>
            public TrackPointF(TrackPointF other)
            {
                X = other.X;
                Y = other.Y;
                Z = other.Z;
                MicronsPerPixel = other.MicronsPerPixel;
                IsDead = other.IsDead;
            }

            /// <summary>
            /// This and the three-argument constructor leave MicronsPerPixel at 1 and IsDead false.
            /// </summary>
            public TrackPointF(double xx, double yy)
            {
                X = xx; Y = yy;
            }

            public TrackPointF(double xx, double yy, double zz)
            {
                X = xx; Y = yy; Z = zz;
            }

            /// <summary>
            /// Multiplies each coordinate by MicronsPerPixel in single precision; for example X 100
            /// at 0.65 microns per pixel gives about 65.
            /// </summary>
            public PointF AsPointFUm()
            {
                return new PointF((float)X * (float)MicronsPerPixel, (float)Y * (float)MicronsPerPixel);
            }
        }

        /// <summary>
        /// One cell track, with Positions and PercentFluoresced indexed by frame offset from
        /// StartFrame, so global frame f sits at f - StartFrame. OpenXMLDoc fills the identity,
        /// frame range and those two arrays; the lists and per-frame analysis arrays start null.
        /// </summary>
        public class TrackCell
        {
            public string CellType;
            public bool WasKilled;       // this pathogen cell was killed by a T-cell
            public int Id;
            public int StartFrame;
            /// <summary>
            /// Number of frames the track spans as read from the file; it bounds
            /// CellExistsAtGlobalFrameIndex and can differ from Positions.Length, which is the
            /// number of frame entries.
            /// </summary>
            public int TotalFrames;
            public TrackPointF[] Positions;
            public double[] PercentFluoresced;
            public double[] firstDerivative;
            public double[] contact;
            public double[] correlation;
            /// <summary>
            /// Links a track to its copy: the copy constructor sets it on both sides, and
            /// SpeedCounter.CombineSpeeds follows it to find the id to merge samples under.
            /// </summary>
            public TrackCell CorrespondingCell;
            public double Velocity;
            public int MovedCount;  // how many frames moved more than 1 pixel
            public List<TrackCell> PotentialAttackers;
            public bool HasBeenAttacked;
            public double MaxAttackDistance;
            public List<AttackEvent> AttackEvents;
            public int NumberDistinctPathogensAttacked;
            public int NumberDistinctPathogensKilled;
            public List<AttackEvent> ContactEvents;
            public List<InRangeEvent> InRangeEvents; // within attack distance or within attack distance and being attacked

            /// <summary>
            /// Describes contact with one target between a start and a stop frame, with the
            /// measured distance and the time to the target's death.
            /// </summary>
            public class AttackEvent
            {
                public int StartFrameGT;
                public int StopFrameGT;
                public TrackCell TargetCell;
                public double TimeToTargetDeathSeconds;
                public double DistanceToTargetPixels;
                public bool HasTimeOverlap;          // target and attacker co-existed at same time
                public bool FluorscenceOverThreshold; // target and attacker had fluorescense beyond threshold
            }

            public class InRangeEvent
            {
                public TrackCell TargetCell;
                public int StartFrameGT;
                public int StopFrameGT;
            }

            public TrackCell()
            {
            }

            /// <summary>
            /// Deep-copies Positions point by point and PercentFluoresced, but not the attack,
            /// contact or per-frame analysis members, which stay null. A null slot inside Positions
            /// makes the copy throw.
            /// </summary>
            public TrackCell(TrackCell other)
            {
                this.CellType = other.CellType;
                this.Id = other.Id;
                this.StartFrame = other.StartFrame;
                this.TotalFrames = other.TotalFrames;
                if (other.PercentFluoresced != null)
                {
                    this.PercentFluoresced = new double[other.PercentFluoresced.Length];
                    Array.Copy(other.PercentFluoresced, 0, this.PercentFluoresced, 0, other.PercentFluoresced.Length);
                }
                else
                {
                    this.PercentFluoresced = null;
                }

                if (other.Positions != null)
                {
                    this.Positions = new TrackPointF[other.Positions.Length];
                    for (var i = 0; i < other.Positions.Length; i++)
                    {
                        var p = new TrackPointF(other.Positions[i]);
                        this.Positions[i] = p;
                    }
                }
                else
                {
                    this.Positions = null;
                }

                // Both tracks end up pointing at each other, so a later copy of the same source
                // replaces the source's link to the earlier copy.
                this.CorrespondingCell = other;
                other.CorrespondingCell = this;
            }
            public bool CellExistsBetweenGlobalFrameIndexes(double time1, double time2)
            {
                // The frame one past the last stored frame, exclusive. Each test below treats the
                // range time1 to time2 as half-open, so the track's last frame lies in the range
                // when lastCellFrame is above time1 and at most time2.
                var lastCellFrame = this.StartFrame + this.TotalFrames;
                // Example: StartFrame 5 and TotalFrames 10 give lastCellFrame 15; for the range 10
                // to 20 this first test passes, while for 15 to 20 none of the four tests pass
                // because the track ended before frame 15.
                if (lastCellFrame > time1 && lastCellFrame <= time2)
                {
                    return true;
                }
                // The track starts inside the range, which covers tracks that begin late.
                if (this.StartFrame >= time1 && this.StartFrame < time2)
                {
                    return true;
                }
                // The track covers the whole range, from at or before time1 to at least time2.
                if (this.StartFrame <= time1 && lastCellFrame >= time2)
                {
                    return true;
                }
                if (this.StartFrame >= time1 && lastCellFrame < time2)
                {
                    return true;
                }

                return false;
            }
            /// <summary>
            /// Get whether or not this track timing range covers an interval of timeInSeconds assuming that 
            /// each cell has a different time start and time end
            /// </summary>
            /// <param name="time"></param>
            /// <returns></returns>
            public bool CellExistsAtGlobalFrameIndex(double time)
            {
                // The time is truncated to an int, so 7.9 is treated as frame 7.
                var frameIndex = GetCellFrameIndexFromGlobalFrameIndex((int)(time));
                if (frameIndex < 0)
                {
                    return false;
                }
                // Valid offsets run from 0 to TotalFrames - 1: with StartFrame 5 and TotalFrames
                // 10, global frames 5 through 14 exist and 15 does not.
                if (frameIndex >= TotalFrames)
                {
                    return false;
                }


                return true;
            }

            /// <summary>
            /// Convert from a global frame index to a frame index in the positions array
            /// Accounts for cells that start at a nonzero frame index or die early.
            /// </summary>
            /// <param name="globalTime"></param>
            /// <returns></returns>
            public int GetCellFrameIndexFromGlobalFrameIndex(int globalTime)
            {
                // No bounds check here: a frame before StartFrame gives a negative offset, and
                // CellExistsAtGlobalFrameIndex tests the range before relying on it.
                return globalTime - StartFrame;
            }


            /// <summary>
            /// Gets the last living a point in the track. If the cell was killed,
            /// the number will be less than TotalFrames.
            /// </summary>
            /// <returns>-1 if the cell was already dead at index zero</returns>
            public int GetLastLivingGlobalFrameIndex()
            {
                // A track with no positions reports -1, the same value as a track dead at every
                // stored frame.
                if (this.Positions == null)
                {
                    return -1;
                }

                if (this.Positions.Length == 0)
                {
                    return -1;
                }

                // Scans backward and returns the global frame of the latest position not flagged dead.
                // A null slot in Positions would throw here.
                for (int i = Positions.Length - 1; i >= 0; i--)
                {
                    TrackPointF pt = Positions[i];
                    if (!pt.IsDead)
                    {
                        // Example: StartFrame 10 with four positions whose last two are dead
                        // returns 10 + 1 = 11.
                        return GetGlobalTimeFromFrameIndex(i);
                    }
                }

                return -1;
            }

            /// <summary>
            /// Convert from a frame in the positions list to the time (frame) from the global recording data.
            /// </summary>
            /// <param name="frameIndex"></param>
            /// <returns></returns>
            public int GetGlobalTimeFromFrameIndex(int frameIndex)
            {
                // Inverse of GetCellFrameIndexFromGlobalFrameIndex: offset 3 on a track starting
                // at frame 10 is global frame 13.
                return StartFrame + frameIndex;
            }
        }

        /// <summary>
        /// Collects speed and distance samples keyed by cell id and by interval. AddSpeed only
        /// accumulates, and AveSpeedPerInterval holds running sums until Calculate turns them into
        /// averages and fills AveSpeedPerCell, AveForRecording, StandardDeviation and
        /// StandardErrorOfMean.
        /// </summary>
        public class SpeedCounter
        {
            public string Name { get; private set; }
            public double AveForRecording;

            public int CellCount
            {
                // Counts the entries of AveSpeedPerCell, which only Calculate fills, so it reads 0
                // before Calculate runs.
                get { return AveSpeedPerCell.Where(s => 1 == 1).Count(); }
            }

            public int IntervalCount
            {
                // Number of distinct intervals that received at least one sample.
                get { return AveSpeedPerInterval.Where(s => 1 == 1).Count(); }
            }
            public double StandardDeviation;
            public double StandardErrorOfMean;
            /// <summary>
            /// Per cell id, the sum of every distance passed to AddSpeed.
            /// </summary>
            Dictionary<int, double> AccumulatedDistance;
            /// <summary>
            /// Per cell id, speed samples in call order; AllDistanceSamples keeps the distances in
            /// the same order, so index i in both lists comes from the same AddSpeed call.
            /// </summary>
            Dictionary<int, List<double>> AllSpeedSamples;
            Dictionary<int, List<double>> AllDistanceSamples;
            Dictionary<int, double> AveSpeedPerCell;
            Dictionary<int, double> AveSpeedPerInterval;
            /// <summary>
            /// Per interval, the distinct cell ids that contributed, used as the divisor in
            /// Calculate.
            /// </summary>
            Dictionary<int, List<int>> NumberOfCellsInInterval;

            public SpeedCounter(string name)
            {
                Name = name;
                AccumulatedDistance = new Dictionary<int, double>();
                AllSpeedSamples = new Dictionary<int, List<double>>();
                AllDistanceSamples = new Dictionary<int, List<double>>();

                AveSpeedPerCell = new Dictionary<int, double>();
                AveSpeedPerInterval = new Dictionary<int, double>();
                NumberOfCellsInInterval = new Dictionary<int, List<int>>();
            }

            /// <summary>
            /// Merges another counter's samples into this one under new cell ids: each id in other
            /// is looked up in mapCellIdsToWellCells and its CorrespondingCell's Id becomes the key
            /// here. Ids with no mapping, a null entry or a null CorrespondingCell are dropped. Run
            /// Calculate on this counter afterwards, since other's interval sums are not carried
            /// over.
            /// </summary>
            public void CombineSpeeds(Dictionary<int, TrackCell> mapCellIdsToWellCells, SpeedCounter other)
            {
                foreach (var kx in other.AllSpeedSamples.Keys)
                {
                    TrackCell corrCell;
                    if (mapCellIdsToWellCells.TryGetValue(kx, out corrCell))
                    {
                        if (corrCell != null)
                        {
                            if (corrCell.CorrespondingCell != null)
                            {
                                var totalCellId = corrCell.CorrespondingCell.Id;
                                // Each sample is re-added with its position in the cell's sample
                                // list as the interval number, not the interval it first came
                                // from; the third sample of a cell lands in interval 2.
                                for (var i = 0; i < other.AllSpeedSamples[kx].Count; i++)
                                {
                                    var averageDist = other.AllDistanceSamples[kx][i];
                                    var sp = other.AllSpeedSamples[kx][i];
                                    AddSpeed(totalCellId, i, sp, averageDist);
                                }
                            }
                        }
                    }
                }
            }

            /// <summary>
            /// Values come in dictionary enumeration order, not sorted by interval key, and
            /// intervals with no samples have no entry; before Calculate they are sums, not
            /// averages.
            /// </summary>
            public double[] AveSpeedInIntervalArray()
            {
                return AveSpeedPerInterval.Values.ToArray();
            }

            /// <summary>
            /// Missing intervals read as 0; before Calculate the value is the sum of that
            /// interval's speeds.
            /// </summary>
            public double AveSpeedInInterval(int index)
            {
                if (!AveSpeedPerInterval.ContainsKey(index))
                {
                    return 0;
                }

                return AveSpeedPerInterval[index];
            }

            /// <summary>
            /// Mean over cells of each cell's total distance: cells at 10 and 30 give 20, and no
            /// samples at all give 0.
            /// </summary>
            public double GetAveDistancePerCell()
            {
                double d = 0;
                foreach (var dd in AccumulatedDistance.Values)
                {
                    d += dd;
                }

                if (AccumulatedDistance.Values.Count() == 0)
                {
                    return 0;
                }

                return d / AccumulatedDistance.Values.Count();
            }

            public double GetTotalDistance()
            {
                double d = 0;
                foreach (var dd in AccumulatedDistance.Values)
                {
                    d += dd;
                }

                return d;
            }

            /// <summary>
            /// Records one sample: appends the speed and distance to the cell's lists, adds the
            /// distance to the cell's total, adds the speed to the interval's running sum and notes
            /// the cell as a contributor to that interval, listing each cell once per interval.
            /// </summary>
            public void AddSpeed(int cellId, int interval, double sp, double distance)
            {
                if (!AllSpeedSamples.ContainsKey(cellId))
                {
                    AllSpeedSamples.Add(cellId, new List<double>());
                }
                AllSpeedSamples[cellId].Add(sp);

                if (!AccumulatedDistance.ContainsKey(cellId))
                {
                    AccumulatedDistance.Add(cellId, 0);
                }
                AccumulatedDistance[cellId] += distance;

                if (!AllDistanceSamples.ContainsKey(cellId))
                {
                    AllDistanceSamples.Add(cellId, new List<double>());
                }
                AllDistanceSamples[cellId].Add(distance);

                if (!AveSpeedPerInterval.ContainsKey(interval))
                {
                    AveSpeedPerInterval.Add(interval, sp);
                }
                else
                {
                    var sp2 = AveSpeedPerInterval[interval];
                    sp2 += sp;
                    AveSpeedPerInterval[interval] = sp2;
                }

                if (!NumberOfCellsInInterval.ContainsKey(interval))
                {
                    NumberOfCellsInInterval.Add(interval, new List<int>());
                }

                var indexes = NumberOfCellsInInterval[interval];
                if (!indexes.Contains(cellId))
                {
                    indexes.Add(cellId);
                }
            }

            /// <summary>
            /// Must run once, after all AddSpeed or CombineSpeeds calls: a second call would divide
            /// the interval values again, and AveSpeedPerCell.Add throws on cell ids it already
            /// holds.
            /// </summary>
            public void Calculate()
            {
                double ave1 = 0, ave2 = 0, cnt = 0;

                // Turns each interval sum into a mean over its contributing cells; speeds 2 and 6
                // from two cells in interval 0 give 4.
                foreach (var i in NumberOfCellsInInterval.Keys.ToList())
                {
                    var v = AveSpeedPerInterval[i];
                    var vv = NumberOfCellsInInterval[i].Count();
                    double v2;
                    if (vv > 0)
                    {
                        v2 = v / vv;
                    }
                    else
                    {
                        v2 = 0;
                    }
                    AveSpeedPerInterval[i] = v2;
                }

                // Computes per-cell means, while ave1 and cnt sum every sample across cells, so
                // AveForRecording weights each sample equally rather than each cell.
                foreach (var cellId in AllSpeedSamples.Keys)
                {
                    var spx = AllSpeedSamples[cellId];
                    double ave = 0, c = 0;

                    foreach (var s in spx)
                    {
                        ave1 += s;
                        ave += s;
                        cnt++;
                        c++;
                    }

                    if (c == 0)
                    {
                        ave = 0;
                    }
                    else
                    {
                        ave = ave / c;
                    }
                    AveSpeedPerCell.Add(cellId, ave);
                    ave = 0;
                    c = 0;
                }

                if (cnt == 0)
                {
                    ave1 = 0;
                }
                else
                {
                    ave1 = ave1 / cnt;
                }

                AveForRecording = ave1;
                // Population spread of the per-cell means around the sample-weighted
                // AveForRecording, divided by the cell count. Example: cell A speeds 2 and 4 (mean
                // 3) and cell B speed 6 give AveForRecording 4, squared deviations 1 and 4,
                // variance 2.5, deviation about 1.58 and, over two cells, an error of the mean
                // about 1.12.
                foreach (var d in AveSpeedPerCell.Values)
                {
                    ave2 += Math.Pow(ave1 - d, 2);
                }

                if (AveSpeedPerCell.Where(s => 1 == 1).Count() > 0)
                {
                    ave2 /= AveSpeedPerCell.Where(s => 1 == 1).Count();
                }

                StandardDeviation = Math.Sqrt(ave2);
                // With no cells, StandardDeviation is 0 and StandardErrorOfMean keeps its previous
                // value.
                if (AveSpeedPerCell.Where(s => 1 == 1).Count() > 0)
                {
                    StandardErrorOfMean = StandardDeviation / Math.Sqrt(AveSpeedPerCell.Where(s => 1 == 1).Count());
                }
            }
        }

        /// <summary>
        /// Stores mean, deviation and error values per cell id, each as a list indexed by interval
        /// number.
        /// </summary>
        public class IntervalStatisticsContainer
        {
            public string Name { get; private set; }
            Dictionary<int, List<double>> Mean; // Cell ID -> interval static value
            Dictionary<int, List<double>> Std;
            Dictionary<int, List<double>> Sem;

            public IntervalStatisticsContainer(string name)
            {
                Name = name;
                Mean = new Dictionary<int, List<double>>();
                Std = new Dictionary<int, List<double>>();
                Sem = new Dictionary<int, List<double>>();
            }

            /// <summary>
            /// Grows each of the three lists with zeros up to the interval before writing, so
            /// adding interval 2 for a new cell gives [0, 0, mean] and intervals not yet written
            /// read as 0. A negative interval throws on the list index.
            /// </summary>
            public void AddIntervalData(int cellId, int interval, double mean, double std, double sem)
            {
                if (!Mean.ContainsKey(cellId))
                {
                    Mean[cellId] = new List<double>();
                }

                while (interval >= Mean[cellId].Count)
                {
                    Mean[cellId].Add(0);
                }
                Mean[cellId][interval] = mean;

                if (!Std.ContainsKey(cellId))
                {
                    Std[cellId] = new List<double>();
                }

                while (interval >= Std[cellId].Count)
                {
                    Std[cellId].Add(0);
                }
                Std[cellId][interval] = std;

                if (!Sem.ContainsKey(cellId))
                {
                    Sem[cellId] = new List<double>();
                }

                while (interval >= Sem[cellId].Count)
                {
                    Sem[cellId].Add(0);
                }
                Sem[cellId][interval] = sem;
            }

            /// <summary>
            /// Reports -1 for all three values when the cell id was never added, and 0 for an
            /// interval past the end of a known cell's lists, so an unknown cell can be told apart
            /// from an unfilled interval.
            /// </summary>
            public void IntervalData(int cellId, int interval, out double mean, out double std, out double sem)
            {
                if (Mean.ContainsKey(cellId))
                {
                    mean = interval >= Mean[cellId].Count ? 0 : Mean[cellId][interval];
                }
                else { mean = -1; }

                if (Std.ContainsKey(cellId))
                {
                    std = interval >= Std[cellId].Count ? 0 : Std[cellId][interval];
                }
                else { std = -1; }

                if (Sem.ContainsKey(cellId))
                {
                    sem = interval >= Sem[cellId].Count ? 0 : Sem[cellId][interval];
                }
                else { sem = -1; }
            }
        }

        /// <summary>
        /// Activity values and cell counts for one entry of GridActivityByFrame, as lists by grid
        /// row and by grid column.
        /// </summary>
        public class GridAcitivtyPerFrame
        {
            public List<double> GridActivityByRow;
            public List<double> GridCellCountByRow;
            public List<double> GridActivityByCol;
            public List<double> GridCellCountByCol;
        }

        /// <summary>
        /// A new recording has no tracks or results until OpenXMLDoc or other code assigns them.
        /// </summary>
        public ChemotaxisTrackRecording()
        {
            Cells = null;
            TCellsTracks = null;
            DeathEvents = null;
            CellsTracksEndingInInterval = null;
            CellsTracksStartingInInterval = null;
            CellsTrackedPerIntervalIncludingNonMovingCells = null;
            TCellsPerInterval = null;
            TCellsPerIntervalSmoothed = null;
            PathogensPerIntervalSmoothed = null;
            TCellsNormalizedPerInterval = null;
            TargetCellsLostsInErrorPerInterval = null;
            CellDeathNormalizedRateInInterval = null;
            AccumulatedCellDeathNormalizedInInterval = null;

            AccumulatedCellDeathNormalizedByTCellRatioInInterval = null;

            SynapsesInInterval = null;
            SynapsesNormalizedInInterval = null;
            TCellToPathogenContactDurationHistogram = null;
            TCellToPathogenContactDurationHistogramBinValues = null;
            TimeToCellDeathHistogram = null;
            TimeToCellDeathBinValues = null;
            NumberOfAttacksHistogram = null;
            NumberOfAttacksNormalizedHistogram = null;
            NumberOfAttacksBinValues = null;
            NumberOfEffectiveAttacksHistogram = null;
            NumberOfEffectiveAttacksNormalizedHistogram = null;
            NumberOfEffectiveAttacksBinValues = null;


            DistAccumMicrons = null;
            EuclidDXMicrons = null;
            EuclidDYMicrons = null;
            EuclidDistMicrons = null;
        }

        /// <summary>
        /// Beyond what the base copy takes, copies only image size, TotalFrames and
        /// MinDistanceMicrons; tracks, IntervalCount and every computed result start empty, so
        /// nothing computed on rhs carries over.
        /// </summary>
        public ChemotaxisTrackRecording(ChemotaxisTrackRecording rhs) : base(rhs)
        {
            this.ImageWidth = rhs.ImageWidth;
            this.ImageHeight = rhs.ImageHeight;
            this.TotalFrames = rhs.TotalFrames;
            this.MinDistanceMicrons = rhs.MinDistanceMicrons;

            Cells = null;
            TCellsTracks = null;
            DeathEvents = null;
            CellsTracksEndingInInterval = null;
            CellsTracksStartingInInterval = null;
            CellsTrackedPerIntervalIncludingNonMovingCells = null;
            TCellsPerInterval = null;
            TCellsPerIntervalSmoothed = null;
            PathogensPerIntervalSmoothed = null;
            TCellsNormalizedPerInterval = null;
            TargetCellsLostsInErrorPerInterval = null;
            CellDeathNormalizedRateInInterval = null;
            AccumulatedCellDeathNormalizedInInterval = null;

            AccumulatedCellDeathNormalizedByTCellRatioInInterval = null;

            SynapsesInInterval = null;
            SynapsesNormalizedInInterval = null;
            TCellToPathogenContactDurationHistogram = null;
            TCellToPathogenContactDurationHistogramBinValues = null;
            TimeToCellDeathHistogram = null;
            TimeToCellDeathBinValues = null;
            NumberOfAttacksHistogram = null;
            NumberOfAttacksNormalizedHistogram = null;
            NumberOfAttacksBinValues = null;
            NumberOfEffectiveAttacksHistogram = null;
            NumberOfEffectiveAttacksNormalizedHistogram = null;
            NumberOfEffectiveAttacksBinValues = null;

            DistAccumMicrons = null;
            EuclidDXMicrons = null;
            EuclidDYMicrons = null;
            EuclidDistMicrons = null;
        }

        /// <summary>
        /// The base class reads the path first, then Data is replaced by the chemotaxis parse and
        /// tracks are built from it. Any exception, such as a cell or frame index outside the
        /// arrays sized here, is caught, Data becomes null and a console message is written; fields
        /// already assigned by then keep their values.
        /// </summary>
        public override void OpenXMLDoc(string path)
        {
            base.OpenXMLDoc(path);
            try
            {
                this.Data = XMLChemotaxisTrackingFile.Load(path);
                var cells = this.Data as XMLChemotaxisTrackingFile;
                if (cells != null && cells.cellTracks != null)
                {
                    this.Errors = cells.ErrorMessage;
                    this.ImageHeight = cells.cellTracks.ImageResolutionH;
                    this.ImageWidth = cells.cellTracks.ImageResolutionW;
                    this.SecondsBetweenFrames = cells.cellTracks.SecondsBetweenFrames;
                    // A zero frame interval would make the frame and interval helpers divide by
                    // zero, so it is treated as one second.
                    if (this.SecondsBetweenFrames == 0) { this.SecondsBetweenFrames = 1; }
                    this.TotalFrames = cells.cellTracks.TotalFrames;
                    this.TotalTracks = cells.cellTracks.TotalCells;

                    // Sized from the declared TotalCells, not the number of cell entries: if more
                    // entries than that are kept, the next write throws and the catch below
                    // handles it.
                    this.Cells = new TrackCell[this.TotalTracks];
                    if (cells.cellTracks.Cells == null)
                    {
                        // An absent cell list becomes empty, so the loop runs zero times and every
                        // Cells slot stays null.
                        cells.cellTracks.Cells = new XMLChemotaxisTrackingFile.Cell[0];
                    }

                    // Advances only for kept cells, so tracks are packed at the front in file
                    // order.
                    int ii = 0;
                    foreach (var cell in cells.cellTracks.Cells)
                    {
                        if (cell == null)
                        {
                            continue;
                        }

                        if (cell.Frames == null)
                        {
                            continue;
                        }

                        // Arrays are sized by the number of frame entries, not TotalFrames;
                        // entries skipped below leave a null position and a fluorescence of 0 in
                        // their slot.
                        var track = new TrackCell()
                        {
                            Id = cell.CellID,
                            CellType = cell.cellType,
                            StartFrame = cell.StartFrame,
                            TotalFrames = cell.TotalFrames,

                            Positions = new TrackPointF[cell.Frames.Count()],
                            PercentFluoresced = new double[cell.Frames.Count()]
                        };

                        this.Cells[ii++] = track;

                        foreach (var cellFrame in cell.Frames)
                        {
                            if (cellFrame == null)
                            {
                                continue;
                            }

                            if (cellFrame.Position == null)
                            {
                                continue;
                            }

                            var position = cellFrame.FrameIndex;

                            // The frame's global index minus StartFrame gives its slot, so a cell
                            // starting at frame 20 stores frame 23 at index 3; an index outside
                            // the array throws and ends the load through the catch.
                            track.Positions[position - track.StartFrame] = new TrackPointF()
                                {
                                    X = cellFrame.Position.X,
                                    Y = cellFrame.Position.Y,
                            };

                            track.Positions[position - track.StartFrame].IsDead = cellFrame.isDead;
                            track.PercentFluoresced[position - track.StartFrame] = cellFrame.percentFluoresced;
                        }
                    }
                }
                else
                {
                    // Missing cell data leaves no tracks instead of throwing, and the message is
                    // kept in Errors.
                    this.Errors = "Invalid or incomplete chemotaxis XML data.";
                    this.Cells = null;
                    this.TotalTracks = 0;
                }
            }
            catch
            {
                this.Data = null;
                Console.WriteLine("Error opening chemotaxis track recording file: " + path);
            }
        }

        /// <summary>
        /// Global frame where an interval begins, truncated: with 60-second intervals and 20
        /// seconds between frames, interval 2 starts at frame 120 / 20 = 6.
        /// </summary>
        public int getStartFrame(int interval, double EvaluationIntervalSeconds)
        {
            var f = (int)((interval * (double)EvaluationIntervalSeconds) / SecondsBetweenFrames);
            return f;
        }

        /// <summary>
        /// The last frame is the one before the next interval's start, so interval 2 above ends at
        /// frame 8. When intervals are shorter than a frame, the next start can equal this one; for
        /// 10-second intervals at 20 seconds per frame, interval 0 would end at -1 and is clamped
        /// to frame 0.
        /// </summary>
        public int getEndFrame(int interval, double EvaluationIntervalSeconds)
        {
            int startFrame = this.getStartFrame(interval, EvaluationIntervalSeconds);
            var endFrame = this.getStartFrame(interval + 1, EvaluationIntervalSeconds) - 1;

            if (endFrame < startFrame)
            {
                endFrame = startFrame;
            }

            return endFrame;
        }

        /// <summary>
        /// Same computation as getStartFrame.
        /// </summary>
        public int getFrameIndexFromInterval(int interval, double EvaluationIntervalSeconds)
        {
            var frameIndex = (int)((interval * (double)EvaluationIntervalSeconds) / this.SecondsBetweenFrames);
            return frameIndex;
        }

        /// <summary>
        /// Inverse mapping, truncated: frame 7 at 20 seconds per frame with 60-second intervals is
        /// 140 / 60, interval 2.
        /// </summary>
        public int getInterval(int frameIndexGlobalTime, double EvaluationIntervalSeconds)
        {
            int interval = (int)((frameIndexGlobalTime * this.SecondsBetweenFrames) / (double)EvaluationIntervalSeconds);
            return interval;
        }

        /// <summary>
        /// Depends only on the interval and its length: interval 3 at 60 seconds is 180 seconds.
        /// </summary>
        public double getTimeInSecondsFromInterval(ChemotaxisTrackRecording rec, int interval, double EvaluationIntervalSeconds)
        {
            var timeInSeconds = interval * (double)EvaluationIntervalSeconds;
            return timeInSeconds;
        }

        public int getIntervalCount(ChemotaxisTrackRecording rec)
        {
            return this.IntervalCount;
        }
    }
}
