using OpenCvSharp;
using System;
using System.Collections.Generic;
using System.Linq;

namespace vellefen;

/// <summary>
/// Handles calculation of cell migration metrics from tracking data.
/// </summary>
public class CellMigrationMetrics
{
    /// <summary>
    /// Gets the movement threshold in microns.
    /// </summary>
    public double MovementThreshold { get; set; } = 2.0;
    
    /// <summary>
    /// Gets the minimum track duration in seconds.
    /// </summary>
    public double MinimumTrackDuration { get; set; }
    
    /// <summary>
    /// Gets the evaluation interval in seconds.
    /// </summary>
    public double EvaluationInterval { get; set; } = 60.0;
    
    /// <summary>
    /// Gets the conversion factor from pixels to microns.
    /// </summary>
    public double MicronsPerPixel { get; set; } = 1.0;
    
    /// <summary>
    /// Gets the time conversion factor (seconds per frame).
    /// </summary>
    public double SecondsPerFrame { get; set; } = 1.0;
    
    /// <summary>
    /// Total number of tracks.
    /// </summary>
    public int TotalTracks { get; private set; }
    
    /// <summary>
    /// Total number of valid tracks (meeting criteria).
    /// </summary>
    public int TotalValidTracks { get; private set; }
    
    /// <summary>
    /// Number of moving cells.
    /// </summary>
    public int MovingCells { get; private set; }
    
    /// <summary>
    /// Number of non-moving cells.
    /// </summary>
    public int NonMovingCells { get; private set; }
    
    /// <summary>
    /// Percentage of moving cells.
    /// </summary>
    public double MovingCellsPercentage => TotalTracks > 0 ? (MovingCells * 100.0 / TotalTracks) : 0;
    
    /// <summary>
    /// Mean speed of moving cells (microns per minute).
    /// </summary>
    public double MeanSpeedMovingCells { get; private set; }
    
    /// <summary>
    /// Mean speed of all cells (microns per minute).
    /// </summary>
    public double MeanSpeedAllCells { get; private set; }
    
    /// <summary>
    /// Mean velocity of moving cells (microns per minute).
    /// </summary>
    public double MeanVelocityMovingCells { get; private set; }
    
    /// <summary>
    /// Mean velocity of all cells (microns per minute).
    /// </summary>
    public double MeanVelocityAllCells { get; private set; }
    
    /// <summary>
    /// Total accumulated distance (microns).
    /// </summary>
    public double TotalAccumulatedDistance { get; private set; }
    
    /// <summary>
    /// Mean accumulated distance per track (microns).
    /// </summary>
    public double MeanAccumulatedDistance { get; private set; }
    
    /// <summary>
    /// Total euclidean distance (microns).
    /// </summary>
    public double TotalEuclideanDistance { get; private set; }
    
    /// <summary>
    /// Mean euclidean distance per track (microns).
    /// </summary>
    public double MeanEuclideanDistance { get; private set; }
    
    /// <summary>
    /// Mean directness (euclidean/accumulated).
    /// </summary>
    public double MeanDirectness { get; private set; }
    
    /// <summary>
    /// Mean squared displacement by time interval.
    /// </summary>
    public Dictionary<int, double> MeanSquareDisplacementByInterval { get; private set; } = new Dictionary<int, double>();
    
    // Store squared displacements per time interval
    private Dictionary<int, List<double>> _msdByTimeInterval = new Dictionary<int, List<double>>();
    
    // Class for storing interval statistics
    private class TrackInterval
    {
        public int FrameIndex { get; set; }
        public int TracksActive { get; set; }
        public int TracksStarting { get; set; }
        public int TracksEnding { get; set; }
    }
    
    // Dictionary to store statistics by time interval
    private Dictionary<int, TrackInterval> _intervalStats = new Dictionary<int, TrackInterval>();
    
    /// <summary>
    /// Updates metrics based on current tracking data.
    /// </summary>
    public void Update(List<Track> tracks, int currentFrame)
    {
        // A null or empty input returns early and leaves every metric from the previous call
        // unchanged.
        if (tracks == null || tracks.Count == 0)
            return;
        
        // Only consider ended and active tracks
        var endedTracks = tracks.Where(t => t.State == TrackState.Ended).ToList();
        var activeTracks = tracks.Where(t => t.State == TrackState.Active).ToList();
        // Starting tracks are excluded entirely. Ended and Active tracks are evaluated together,
        // so totals cover every track that has ever been confirmed or finished.
        var evaluatedTracks = endedTracks.Concat(activeTracks).ToList();
        
        // With only Starting tracks, the metrics also keep their previous values.
        if (evaluatedTracks.Count == 0)
            return;
        
        // Update track classification
        UpdateTrackClassification(evaluatedTracks);
        
        // Calculate distance metrics
        CalculateDistanceMetrics(evaluatedTracks);
        
        // Calculate speed and velocity
        CalculateSpeedAndVelocity(evaluatedTracks);
        
        // Calculate directness
        CalculateDirectness(evaluatedTracks);
        
        // Update mean square displacement
        UpdateMeanSquareDisplacement(evaluatedTracks);
    }
    
    /// <summary>
    /// Updates classification of tracks as moving/non-moving.
    /// </summary>
    private void UpdateTrackClassification(List<Track> tracks)
    {
        TotalTracks = tracks.Count;
        // With the default MinimumTrackDuration of 0, every track is valid, including single-point
        // tracks whose duration is 0.
        var validTracks = tracks.Where(t => GetTrackDuration(t) >= MinimumTrackDuration).ToList();
        TotalValidTracks = validTracks.Count;
        
        MovingCells = 0;
        NonMovingCells = 0;
        
        foreach (var track in validTracks)
        {
            // Calculate total accumulated distance
            double accDist = CalculateAccumulatedDistance(track);
            
            // Moving means the total path length in microns reaches the threshold. With the
            // default 2.0 µm and 1 µm per pixel, a path of two 1-pixel steps counts as moving.
            if (accDist >= MovementThreshold)
                MovingCells++;
            else
                NonMovingCells++;
        }
    }
    
    /// <summary>
    /// Calculates distance metrics for all valid tracks.
    /// </summary>
    private void CalculateDistanceMetrics(List<Track> tracks)
    {
        var validTracks = tracks.Where(t => GetTrackDuration(t) >= MinimumTrackDuration).ToList();
        
        if (validTracks.Count == 0)
        {
            TotalAccumulatedDistance = 0;
            MeanAccumulatedDistance = 0;
            TotalEuclideanDistance = 0;
            MeanEuclideanDistance = 0;
            return;
        }
        
        double totalAccDist = 0;
        double totalEucDist = 0;
        
        foreach (var track in validTracks)
        {
            double accDist = CalculateAccumulatedDistance(track);
            double eucDist = CalculateEuclideanDistance(track);
            
            totalAccDist += accDist;
            totalEucDist += eucDist;
        }
        
        TotalAccumulatedDistance = totalAccDist;
        MeanAccumulatedDistance = totalAccDist / validTracks.Count;
        TotalEuclideanDistance = totalEucDist;
        MeanEuclideanDistance = totalEucDist / validTracks.Count;
    }
    
    /// <summary>
    /// Calculates speed and velocity for all valid tracks.
    /// </summary>
    private void CalculateSpeedAndVelocity(List<Track> tracks)
    {
        // Moving is decided by accumulated path length, the same rule as
        // UpdateTrackClassification, so the counts there match this subset.
        var validTracks = tracks.Where(t => GetTrackDuration(t) >= MinimumTrackDuration).ToList();
        var movingTracks = validTracks.Where(t => CalculateAccumulatedDistance(t) >= MovementThreshold).ToList();
        
        if (validTracks.Count == 0)
        {
            MeanSpeedAllCells = 0;
            MeanSpeedMovingCells = 0;
            MeanVelocityAllCells = 0;
            MeanVelocityMovingCells = 0;
            return;
        }
        
        double totalSpeedAll = 0;
        double totalSpeedMoving = 0;
        
        // Velocity per track (Euclidean Distance / Track Duration in minutes)
        foreach (var track in validTracks)
        {
            double eucDist = CalculateEuclideanDistance(track);
            double durationMinutes = GetTrackDuration(track) / 60.0;
            // Tracks of zero duration still count in the denominator, contributing 0 and pulling
            // the mean down.
            double velocity = durationMinutes > 0 ? eucDist / durationMinutes : 0;
            totalSpeedAll += velocity;
        }
        
        foreach (var track in movingTracks)
        {
            double eucDist = CalculateEuclideanDistance(track);
            double durationMinutes = GetTrackDuration(track) / 60.0;
            double velocity = durationMinutes > 0 ? eucDist / durationMinutes : 0;
            totalSpeedMoving += velocity;
        }
        
        MeanVelocityAllCells = validTracks.Count > 0 ? totalSpeedAll / validTracks.Count : 0;
        MeanVelocityMovingCells = movingTracks.Count > 0 ? totalSpeedMoving / movingTracks.Count : 0;
        
        // Speed per track (Accumulated Distance / Track Duration in minutes)
        double totalSpeedAllAcc = 0;
        double totalSpeedMovingAcc = 0;
        
        foreach (var track in validTracks)
        {
            double accDist = CalculateAccumulatedDistance(track);
            double durationMinutes = GetTrackDuration(track) / 60.0;
            double speed = durationMinutes > 0 ? accDist / durationMinutes : 0;
            totalSpeedAllAcc += speed;
        }
        
        foreach (var track in movingTracks)
        {
            double accDist = CalculateAccumulatedDistance(track);
            double durationMinutes = GetTrackDuration(track) / 60.0;
            double speed = durationMinutes > 0 ? accDist / durationMinutes : 0;
            totalSpeedMovingAcc += speed;
        }
        
        MeanSpeedAllCells = validTracks.Count > 0 ? totalSpeedAllAcc / validTracks.Count : 0;
        MeanSpeedMovingCells = movingTracks.Count > 0 ? totalSpeedMovingAcc / movingTracks.Count : 0;
    }
    
    /// <summary>
    /// Calculates directness for all valid tracks.
    /// </summary>
    private void CalculateDirectness(List<Track> tracks)
    {
        var validTracks = tracks.Where(t => GetTrackDuration(t) >= MinimumTrackDuration).ToList();
        
        if (validTracks.Count == 0)
        {
            MeanDirectness = 0;
            return;
        }
        
        double totalDirectness = 0;
        int validCount = 0;
        
        foreach (var track in validTracks)
        {
            double eucDist = CalculateEuclideanDistance(track);
            double accDist = CalculateAccumulatedDistance(track);
            
            // Stationary tracks are left out of both the sum and the count, so they do not drag
            // directness toward 0.
            if (accDist > 0)
            {
                // Directness lies in 0..1. For example, 6 µm net over a 10 µm path gives 0.6.
                totalDirectness += eucDist / accDist;
                validCount++;
            }
        }
        
        MeanDirectness = validCount > 0 ? totalDirectness / validCount : 0;
    }
    
    /// <summary>
    /// Updates mean square displacement.
    /// </summary>
    private void UpdateMeanSquareDisplacement(List<Track> tracks)
    {
        // Clear previous data
        _msdByTimeInterval.Clear();
        
        var validTracks = tracks.Where(t => GetTrackDuration(t) >= MinimumTrackDuration).ToList();
        
        // For each track, calculate squared displacement from first point to each subsequent point
        foreach (var track in validTracks)
        {
            if (track.Points.Count < 2)
                continue;
                
            var startPoint = new Point2d(
                track.Points[0].X * MicronsPerPixel, 
                track.Points[0].Y * MicronsPerPixel
            );
            
            for (int i = 1; i < track.Points.Count; i++)
            {
                // Calculate time interval in frames
                int timeIntervalFrames = track.FrameIndices[i] - track.FrameIndices[0];
                
                var currentPoint = new Point2d(
                    track.Points[i].X * MicronsPerPixel, 
                    track.Points[i].Y * MicronsPerPixel
                );
                
                double dx = currentPoint.X - startPoint.X;
                double dy = currentPoint.Y - startPoint.Y;
                // Squared displacement is in µm². For example, a 3 µm by 4 µm offset gives 25.
                double squaredDist = dx * dx + dy * dy;
                
                // Add to appropriate time interval bucket
                if (!_msdByTimeInterval.ContainsKey(timeIntervalFrames))
                    _msdByTimeInterval[timeIntervalFrames] = new List<double>();
                    
                _msdByTimeInterval[timeIntervalFrames].Add(squaredDist);
            }
        }
        
        // Calculate mean squared displacement for each time interval
        MeanSquareDisplacementByInterval.Clear();
        foreach (var pair in _msdByTimeInterval)
        {
            // Each bucket holds at least one value because it is created only when a sample is
            // added.
            double meanSquaredDisplacement = pair.Value.Average();
            MeanSquareDisplacementByInterval[pair.Key] = meanSquaredDisplacement;
        }
    }
    
    /// <summary>
    /// Gets the duration of a track in seconds.
    /// </summary>
    private double GetTrackDuration(Track track)
    {
        if (track.FrameIndices.Count < 2)
            return 0;
        
        int firstFrame = track.FrameIndices[0];
        int lastFrame = track.FrameIndices[track.FrameIndices.Count - 1];
        
        // Convert frame difference to seconds using the provided conversion factor
        double secondsPerFrame = SecondsPerFrame > 0 ? SecondsPerFrame : 1.0;
        // For example, frames 10 through 70 at 0.5 s per frame give 30 s.
        return (lastFrame - firstFrame) * secondsPerFrame;
    }
    
    /// <summary>
    /// Calculates the accumulated distance for a track.
    /// </summary>
    private double CalculateAccumulatedDistance(Track track)
    {
        if (track.Points.Count < 2)
            return 0;
        
        double totalDist = 0;
        // Distance is summed between consecutive detections. Frames skipped in a gap contribute a
        // single straight step.
        for (int i = 1; i < track.Points.Count; i++)
        {
            double dx = (track.Points[i].X - track.Points[i - 1].X) * MicronsPerPixel;
            double dy = (track.Points[i].Y - track.Points[i - 1].Y) * MicronsPerPixel;
            totalDist += Math.Sqrt(dx * dx + dy * dy);
        }
        
        return totalDist;
    }
    
    /// <summary>
    /// Calculates the euclidean distance between track start and end.
    /// </summary>
    private double CalculateEuclideanDistance(Track track)
    {
        if (track.Points.Count < 2)
            return 0;
        
        double dx = (track.Points[track.Points.Count - 1].X - track.Points[0].X) * MicronsPerPixel;
        double dy = (track.Points[track.Points.Count - 1].Y - track.Points[0].Y) * MicronsPerPixel;
        
        return Math.Sqrt(dx * dx + dy * dy);
    }
    
    /// <summary>
    /// Gets a summary of key metrics as a formatted string.
    /// </summary>
    public string GetMetricsSummary()
    {
        var sb = new System.Text.StringBuilder();
        
        sb.AppendLine("=== CELL MIGRATION METRICS ===");
        sb.AppendLine();
        
        sb.AppendLine("Track Classification:");
        sb.AppendLine($"  Total Tracks: {TotalTracks}");
        sb.AppendLine($"  Total Valid Tracks: {TotalValidTracks}");
        sb.AppendLine($"  Moving Cells: {MovingCells}");
        sb.AppendLine($"  Non-Moving Cells: {NonMovingCells}");
        sb.AppendLine($"  Moving Cells %: {MovingCellsPercentage:F2}%");
        sb.AppendLine();
        
        sb.AppendLine("Speed Metrics (µm/min):");
        sb.AppendLine($"  Mean Speed (all cells): {MeanSpeedAllCells:F2}");
        sb.AppendLine($"  Mean Speed (moving cells): {MeanSpeedMovingCells:F2}");
        sb.AppendLine();
        
        sb.AppendLine("Velocity Metrics (µm/min):");
        sb.AppendLine($"  Mean Velocity (all cells): {MeanVelocityAllCells:F2}");
        sb.AppendLine($"  Mean Velocity (moving cells): {MeanVelocityMovingCells:F2}");
        sb.AppendLine();
        
        sb.AppendLine("Distance Metrics:");
        sb.AppendLine($"  Total Accumulated Distance: {TotalAccumulatedDistance:F2} µm");
        sb.AppendLine($"  Mean Accumulated Distance: {MeanAccumulatedDistance:F2} µm");
        sb.AppendLine($"  Total Euclidean Distance: {TotalEuclideanDistance:F2} µm");
        sb.AppendLine($"  Mean Euclidean Distance: {MeanEuclideanDistance:F2} µm");
        sb.AppendLine();
        
        sb.AppendLine($"Mean Directness: {MeanDirectness:F2}");
        sb.AppendLine();
        
        sb.AppendLine("Configuration:");
        sb.AppendLine($"  Movement Threshold: {MovementThreshold} µm");
        sb.AppendLine($"  Minimum Track Duration: {MinimumTrackDuration} seconds");
        sb.AppendLine($"  Evaluation Interval: {EvaluationInterval} seconds");
        
        return sb.ToString();
    }
    
    /// <summary>
    /// Gets CSV header for metrics.
    /// </summary>
    public string GetCsvHeader()
    {
        return "TotalTracks,ValidTracks,MovingCells,NonMovingCells,MovingCellsPercent,MeanSpeedAll,MeanSpeedMoving,MeanVelocityAll,MeanVelocityMoving,TotalAccumulatedDist,MeanAccumulatedDist,TotalEuclideanDist,MeanEuclideanDist,MeanDirectness";
    }
    
    /// <summary>
    /// Gets CSV row for current metrics.
    /// </summary>
    public string GetCsvRow()
    {
        // Uses the invariant culture's number format, so decimal points never collide
        // with the comma separators.
        return FormattableString.Invariant($"{TotalTracks},{TotalValidTracks},{MovingCells},{NonMovingCells},{MovingCellsPercentage:F2},{MeanSpeedAllCells:F4},{MeanSpeedMovingCells:F4},{MeanVelocityAllCells:F4},{MeanVelocityMovingCells:F4},{TotalAccumulatedDistance:F2},{MeanAccumulatedDistance:F2},{TotalEuclideanDistance:F2},{MeanEuclideanDistance:F2},{MeanDirectness:F4}");
    }
}
