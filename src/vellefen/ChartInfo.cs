using System;
using System.Drawing;

namespace vellefen
{
    /// <summary>
    /// Describes one chart to render: its kind, titles, data, pixel size, legend options and output
    /// file name prefix.
    /// </summary>
    public class ChartInfo
    {
        public enum ChartType
        {
            Bar = 0,
            Bubble = 1,
            Bullet = 2,
            Column = 3,
            Donut = 4,
            Line = 5,
            Radar = 6,
            Scatter = 7
        }

        /// <summary>
        /// Only Column and Bar get category labels and value labels; every other kind draws with
        /// markers.
        /// </summary>
        public ChartType Type { get; set; }
        public string? Title { get; set; }
        public string? XAxisTitle { get; set; } = "";
        public string? YAxisTitle { get; set; } = "";
        public string FileNamePrefix = "";
        /// <summary>
        /// Set by the constructor. The renderer also tolerates null here and then draws a chart
        /// with no series.
        /// </summary>
        public ChartData Data { get; set; } = null!;
        /// <summary>
        /// Zero or negative falls back to 800 when rendering.
        /// </summary>
        public int Width { get; set; } // Optional: width in pixels
        /// <summary>
        /// Zero or negative falls back to 600 when rendering.
        /// </summary>
        public int Height { get; set; } // Optional: height in pixels
        public bool LegendVisible { get; set; } = true; // Optional: control legend visibility
        public float LegendRelativeHeight { get; set; } // Optional: control legend height relative to chart height
        public Color[]? customPalate; // Optional: custom color palette for the chart
        public string SeriesColors { get; set; } = ""; // Optional: series color customization
        public string MetadataKey { get; set; } = string.Empty; // Optional: metadata key to resolve numeric values

        // Constructor to allow easy initialization
        public ChartInfo(ChartData data, string title)
        {
            Data = data;
            Title = title;
        }

    }
}
