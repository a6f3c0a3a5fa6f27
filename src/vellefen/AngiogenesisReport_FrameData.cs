/*
 * Holds the per-frame metrics the report computes. FrameData carries one frame's loop, tube,
 * branch and vessel measures plus its loop-area histogram. FrameDataArray is the ordered list of
 * those frames for one scene and mode, tagged with a well-based Id and display name.
 */
using System.Collections.Generic;
using System.Windows;

namespace vellefen
{
    public partial class AngiogenesisReport : GenericReport
    {
        public class FrameData
        {
            /// <summary>
            /// Reads or writes a public property by exact name via reflection. An unknown name
            /// returns null on get and is ignored on set, and the histogramData field cannot be
            /// reached this way.
            /// </summary>
            public object? this[string propertyName]
            {
                get
                {
                    var property = typeof(FrameData).GetProperty(propertyName);
                    return property?.GetValue(this, null);
                }
                set
                {
                    var property = typeof(FrameData).GetProperty(propertyName);
                    property?.SetValue(this, value, null);
                }
            }
            public int LoopCount { get; set; }
            public double AvgArea { get; set; }
            public double AvgTubeLength { get; set; }
            public double TotalTubeLength { get; set; }
            public int BranchesCount { get; set; }
            public double AveVesselThicknessUm { get; set; }
            public double MinVesselThicknessUm { get; set; }
            public double MaxVesselThicknessUm { get; set; }
            public double VesselSurfaceAreaAsPercentUm { get; set; }
            public double TotalEstimatedVesselSurfaceAreaUm { get; set; }
            public class HistogramData
            {
                public int binCount = 0;
                public double binWidth = 0;
                public double[] Histogram = [];
                public double[] HistogramBinValues = [];
                public double lowerQuantile = 0;
            }

            public int Id { get; set; } = -1;
            public HistogramData histogramData = new HistogramData();
        }
        public class FrameDataArray : List<FrameData>
        {
            public string Id = "";
            public string Name = "";
        }
    }
}
