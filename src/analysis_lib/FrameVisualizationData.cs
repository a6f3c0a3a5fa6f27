/*
 * Bundles what is needed to draw one frame: its index among the total frame count, the source
 * image, active tracks, raw detection points, and the current chemotaxis and migration metrics.
 */
using System.Collections.Generic;
using OpenCvSharp;
using vellefen; // For Track, ChemotaxisMetrics, CellMigrationMetrics

namespace vellefen
{
    public class FrameVisualizationData
    {
        public int FrameIndex { get; set; }
        public Mat SourceFrame { get; set; }
        public List<Track> ActiveTracks { get; set; } = new List<Track>();
        public List<Point2f> CurrentDetections { get; set; } = new List<Point2f>();
        public ChemotaxisMetrics CurrentChemotaxisMetrics { get; set; }
        public CellMigrationMetrics CurrentMigrationMetrics { get; set; }
        public int TotalFrames { get; set; }
    }
}
