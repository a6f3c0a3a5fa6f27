/*
 * Keeps one tracked object's history as paired lists of positions and frame indices, with counters
 * for misses, detections and age.
 */
using System.Collections.Generic;
using OpenCvSharp;

namespace vellefen
{
    /// <summary>
    /// Holding and Starting share the value 0, so Active is 1 and Ended is 2, and a track set to
    /// Starting reads back as Holding.
    /// </summary>
    public enum TrackState
    {
        Holding,
        Starting = Holding,
        Active,
        Ended
    }

    public class Track
    {
        public int Id { get; private set; }                        
        public List<Point> Points { get; private set; } = new List<Point>();
        public List<int> FrameIndices { get; private set; } = new List<int>();
        public TrackState State { get; set; }
        public int MissedFrames { get; set; } = 0;
        public int TotalDetections { get; set; } = 0;
        public int Age { get; set; } = 0;

        public Point LastPosition => Points.Count > 0 ? Points[^1] : new Point(0, 0);

        public Track(int id, Point startPoint, int frameIndex)
        {
            Id = id;
            // Records the first detection, so a new track already has one point and a
            // TotalDetections of 1.
            AddDetection(startPoint, frameIndex);
        }

        public void AddDetection(Point point, int frameIndex)
        {
            Points.Add(point);
            FrameIndices.Add(frameIndex);
            TotalDetections++;
            MissedFrames = 0;
        }

        public void IncrementGap() => MissedFrames++;
        public void IncrementAge() => Age++;
    }
}
