/*
 * Computes population chemotaxis statistics from a list of tracks, with distances in microns and
 * time in minutes. Update drops tracks with too few detections and normalises the gradient
 * direction. It then turns each remaining track into a per-track record and runs every aggregate
 * calculation over those records, overwriting all public results. The settable properties
 * (gradient, scale, frame interval, detection threshold) must be set before Update, since they are
 * read only during that call. The summary and CSV methods only read the stored results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using OpenCvSharp;

namespace vellefen
{
    public class ChemotaxisMetrics
    {
        public double FMI_Perpendicular { get; private set; }
        public double FMI_Parallel { get; private set; }
        public double CenterOfMassX { get; private set; }
        public double CenterOfMassY { get; private set; }
        public double CenterOfMassLength { get; private set; }
        public double MeanDirectness { get; private set; }
        public double MeanEuclideanDistance { get; private set; }
        public double MeanAccumulatedDistance { get; private set; }
        public double MeanVelocity { get; private set; }
        public double RayleighTestPValue { get; private set; }
        public int ValidTrackCount { get; private set; }

        /// <summary>
        /// Any non-zero length works because Update normalises it; the default points along +Y, so
        /// the parallel axis is Y and the perpendicular axis is X.
        /// </summary>
        public Point2d GradientDirection { get; set; } = new Point2d(0.0, 1.0);
        /// <summary>
        /// Pixel differences are divided by this value, so with 2.0 a 10 px step becomes 5 µm.
        /// </summary>
        public double PixelsPerMicron { get; set; } = 1.0;
        public double SecondsPerFrame { get; set; } = 1.0;
        /// <summary>
        /// Tracks whose TotalDetections is below this are excluded before any metric is computed
        /// and are not counted in ValidTrackCount.
        /// </summary>
        public int MinDetectionsForMetrics { get; set; } = 3;

        /// <summary>
        /// Holds one track's values in microns and minutes; every field stays zero when the track
        /// has fewer than two points.
        /// </summary>
        private class TrackMetrics
        {
            public double EndpointX { get; set; }
            public double EndpointY { get; set; }
            public double EuclideanDistance { get; set; }
            public double AccumulatedDistance { get; set; }
            public double Directness { get; set; }
            public double DisplacementParallel { get; set; }
            public double DisplacementPerpendicular { get; set; }
            public double TimeSpan { get; set; }
            public double Velocity { get; set; }
        }

        /// <summary>
        /// Recomputes every result from scratch on each call; nothing from a previous call survives
        /// except the settable properties. The Calculate steps each read only the per-track list,
        /// so their order does not matter.
        /// </summary>
        public void Update(List<Track> tracks, int currentFrame)
        {
            List<Track> validTracks = tracks.Where(t => t.TotalDetections >= MinDetectionsForMetrics).ToList();
            ValidTrackCount = validTracks.Count;
            
            // With no qualifying tracks, all results go to zero and the p-value to 1.
            if (validTracks.Count == 0)
            {
                ResetMetrics();
                return;
            }

            double gradLength = Math.Sqrt(GradientDirection.X * GradientDirection.X + GradientDirection.Y * GradientDirection.Y);
            
            Point2d gradNorm = new Point2d(
                GradientDirection.X / gradLength,
                GradientDirection.Y / gradLength
            );
            
            // The gradient rotated a quarter turn: the default (0,1) gives (1,0), so perpendicular
            // displacement is then simply the X displacement.
            Point2d perpNorm = new Point2d(gradNorm.Y, -gradNorm.X);

            List<TrackMetrics> trackMetrics = new List<TrackMetrics>();

            foreach (var track in validTracks)
            {
                TrackMetrics tm = CalculateTrackMetrics(track, gradNorm, perpNorm);
                trackMetrics.Add(tm);
            }

            CalculateForwardMigrationIndex(trackMetrics);
            CalculateCenterOfMass(trackMetrics);
            CalculateMeanDirectness(trackMetrics);
            CalculateMeanDistances(trackMetrics);
            CalculateMeanVelocity(trackMetrics, currentFrame);
            CalculateRayleighTest(trackMetrics);
        }

        private TrackMetrics CalculateTrackMetrics(Track track, Point2d gradNorm, Point2d perpNorm)
        {
            TrackMetrics tm = new TrackMetrics();

            // Such a track is still added to the list with all-zero values, so it lowers the
            // averages and raises n in the Rayleigh test.
            if (track.Points.Count < 2)
                return tm;

            Point first = track.Points[0];
            Point last = track.Points[track.Points.Count - 1];

            double conversionFactor = 1.0 / PixelsPerMicron;

            // Net displacement from the first to the last point, not an absolute position.
            tm.EndpointX = (last.X - first.X) * conversionFactor;
            tm.EndpointY = (last.Y - first.Y) * conversionFactor;

            tm.EuclideanDistance = Math.Sqrt(tm.EndpointX * tm.EndpointX + tm.EndpointY * tm.EndpointY);

            tm.AccumulatedDistance = 0;
            // Path length is the sum of the step lengths between consecutive points.
            for (int i = 1; i < track.Points.Count; i++)
            {
                double dx = (track.Points[i].X - track.Points[i - 1].X) * conversionFactor;
                double dy = (track.Points[i].Y - track.Points[i - 1].Y) * conversionFactor;
                tm.AccumulatedDistance += Math.Sqrt(dx * dx + dy * dy);
            }

            // Example: (0,0)→(3,0)→(3,4) has a path of 3+4=7 and a net distance of 5, so
            // directness is 5/7≈0.714; a straight path gives 1.
            tm.Directness = tm.AccumulatedDistance > 0 ? tm.EuclideanDistance / tm.AccumulatedDistance : 0;

            // Dot products with the unit axes split the net displacement into its components along
            // and across the gradient.
            tm.DisplacementParallel = tm.EndpointX * gradNorm.X + tm.EndpointY * gradNorm.Y;
            tm.DisplacementPerpendicular = tm.EndpointX * perpNorm.X + tm.EndpointY * perpNorm.Y;

            int frameSpan = track.FrameIndices[track.FrameIndices.Count - 1] - track.FrameIndices[0];
            // Converted to minutes: frames 10 to 70 at 0.5 s/frame give 60×0.5/60 = 0.5 min.
            tm.TimeSpan = frameSpan * SecondsPerFrame / 60.0;

            // Path length per minute gives µm/min; a zero time span gives 0 rather than dividing.
            tm.Velocity = tm.TimeSpan > 0 ? tm.AccumulatedDistance / tm.TimeSpan : 0;

            return tm;
        }

        /// <summary>
        /// The index is pooled: sums are divided, not ratios averaged. Parallel displacements of 30
        /// and 10 over paths of 100 each give 40/200 = 0.2.
        /// </summary>
        private void CalculateForwardMigrationIndex(List<TrackMetrics> trackMetrics)
        {
            double sumDisplacementParallel = trackMetrics.Sum(m => m.DisplacementParallel);
            double sumDisplacementPerpendicular = trackMetrics.Sum(m => m.DisplacementPerpendicular);
            double sumAccumulatedDistance = trackMetrics.Sum(m => m.AccumulatedDistance);

            FMI_Parallel = sumAccumulatedDistance > 0 ? sumDisplacementParallel / sumAccumulatedDistance : 0;
            FMI_Perpendicular = sumAccumulatedDistance > 0 ? sumDisplacementPerpendicular / sumAccumulatedDistance : 0;
        }

        /// <summary>
        /// The mean of the net endpoint displacements, so every track is treated as starting at the
        /// origin.
        /// </summary>
        private void CalculateCenterOfMass(List<TrackMetrics> trackMetrics)
        {
            if (trackMetrics.Count == 0)
            {
                CenterOfMassX = 0;
                CenterOfMassY = 0;
                CenterOfMassLength = 0;
                return;
            }

            CenterOfMassX = trackMetrics.Average(m => m.EndpointX);
            CenterOfMassY = trackMetrics.Average(m => m.EndpointY);
            CenterOfMassLength = Math.Sqrt(CenterOfMassX * CenterOfMassX + CenterOfMassY * CenterOfMassY);
        }

        private void CalculateMeanDirectness(List<TrackMetrics> trackMetrics)
        {
            MeanDirectness = trackMetrics.Count > 0 ? trackMetrics.Average(m => m.Directness) : 0;
        }

        private void CalculateMeanDistances(List<TrackMetrics> trackMetrics)
        {
            MeanEuclideanDistance = trackMetrics.Count > 0 ? trackMetrics.Average(m => m.EuclideanDistance) : 0;
            MeanAccumulatedDistance = trackMetrics.Count > 0 ? trackMetrics.Average(m => m.AccumulatedDistance) : 0;
        }

        private void CalculateMeanVelocity(List<TrackMetrics> trackMetrics, int currentFrame)
        {
            MeanVelocity = trackMetrics.Count > 0 ? trackMetrics.Average(m => m.Velocity) : 0;
        }

        /// <summary>
        /// The Rayleigh test asks whether movement directions cluster. r is the length of the mean
        /// unit vector of the net displacements: 1 when all point the same way, near 0 when they
        /// cancel. z = n·r².
        /// </summary>
        private void CalculateRayleighTest(List<TrackMetrics> trackMetrics)
        {
            int n = trackMetrics.Count;
            if (n < 2)
            {
                // One or zero tracks give no evidence of direction, so the p-value is 1.
                RayleighTestPValue = 1.0;
                return;
            }

            double sumCosTheta = 0;
            double sumSinTheta = 0;

            foreach (var tm in trackMetrics)
            {
                // A zero-length track adds nothing to the sums but is still counted in n, which
                // pulls r toward 0.
                if (tm.EuclideanDistance > 0)
                {
                    double cosTheta = tm.EndpointX / tm.EuclideanDistance;
                    double sinTheta = tm.EndpointY / tm.EuclideanDistance;
                    sumCosTheta += cosTheta;
                    sumSinTheta += sinTheta;
                }
            }

            double meanCos = sumCosTheta / n;
            double meanSin = sumSinTheta / n;

            double r = Math.Sqrt(meanCos * meanCos + meanSin * meanSin);

            double z = n * r * r;

            // Large samples use exp(-z) alone. Smaller ones multiply it by a correction series.
            // Example: n=4 with all tracks aligned gives r=1, z=4, p1=-8, p2=544, a factor of
            // about 0.382, and p≈0.0070.
            if (n > 50)
            {
                RayleighTestPValue = Math.Exp(-z);
            }
            else
            {
                double p1 = 2.0 * z - z * z;
                double p2 = 24.0 * z - 132.0 * z * z + 76.0 * z * z * z - 9.0 * z * z * z * z;
                double expTerm = 1.0 + p1 / (4.0 * n) - p2 / (288.0 * n * n);
                RayleighTestPValue = Math.Exp(-z) * expTerm;
            }

            // The series can fall outside [0,1] for some z and n, so the result is clamped.
            RayleighTestPValue = Math.Max(0, Math.Min(1, RayleighTestPValue));
        }

        /// <summary>
        /// Values match an empty population, with p=1 meaning no directional evidence.
        /// </summary>
        private void ResetMetrics()
        {
            FMI_Perpendicular = 0;
            FMI_Parallel = 0;
            CenterOfMassX = 0;
            CenterOfMassY = 0;
            CenterOfMassLength = 0;
            MeanDirectness = 0;
            MeanEuclideanDistance = 0;
            MeanAccumulatedDistance = 0;
            MeanVelocity = 0;
            RayleighTestPValue = 1.0;
            ValidTrackCount = 0;
        }

        public string GetMetricsSummary()
        {
            // Human-readable text with µm for distances and µm/min for velocity.
            return $"Chemotaxis Metrics (n={ValidTrackCount}):\n" +
                   $"  FMI Parallel (yFMI):        {FMI_Parallel:F3}\n" +
                   $"  FMI Perpendicular (xFMI):   {FMI_Perpendicular:F3}\n" +
                   $"  Center of Mass X:           {CenterOfMassX:F2} µm\n" +
                   $"  Center of Mass Y:           {CenterOfMassY:F2} µm\n" +
                   $"  Center of Mass Length:      {CenterOfMassLength:F2} µm\n" +
                   $"  Mean Directness:            {MeanDirectness:F3}\n" +
                   $"  Mean Euclidean Distance:    {MeanEuclideanDistance:F2} µm\n" +
                   $"  Mean Accumulated Distance:  {MeanAccumulatedDistance:F2} µm\n" +
                   $"  Mean Velocity:              {MeanVelocity:F2} µm/min\n" +
                   $"  Rayleigh Test p-value:      {RayleighTestPValue:F4}";
        }

        public static string GetCsvHeader()
        {
            // Static, so it can be written before any instance exists; its column order must match
            // GetCsvRow.
            return "ValidTracks,FMI_Parallel,FMI_Perpendicular,CenterOfMassX,CenterOfMassY,CenterOfMassLength," +
                   "MeanDirectness,MeanEuclideanDistance,MeanAccumulatedDistance,MeanVelocity,RayleighTestPValue";
        }

        /// <summary>
        /// Column order must match GetCsvHeader. Numbers use the invariant culture, so the decimal
        /// separator is always a period.
        /// </summary>
        public string GetCsvRow()
        {
            return $"{ValidTrackCount}," +
                   FormattableString.Invariant($"{FMI_Parallel:F6},") +
                   FormattableString.Invariant($"{FMI_Perpendicular:F6},") +
                   FormattableString.Invariant($"{CenterOfMassX:F2},") +
                   FormattableString.Invariant($"{CenterOfMassY:F2},") +
                   FormattableString.Invariant($"{CenterOfMassLength:F2},") +
                   FormattableString.Invariant($"{MeanDirectness:F6},") +
                   FormattableString.Invariant($"{MeanEuclideanDistance:F2},") +
                   FormattableString.Invariant($"{MeanAccumulatedDistance:F2},") +
                   FormattableString.Invariant($"{MeanVelocity:F2},") +
                   FormattableString.Invariant($"{RayleighTestPValue:F6}");
        }
    }
}
