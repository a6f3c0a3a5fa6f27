// Stand-in for System.Windows.Forms.DataVisualization.Charting (not served for .NET) that draws
// with System.Drawing. The enumerations, with the members that the callers use.

namespace System.Windows.Forms.DataVisualization.Charting
{
    /// <summary>How a series is drawn. Bubble is drawn as Point, Doughnut and Radar as Line, RangeBar as Bar.
    /// Polar takes XValue as the angle in degrees (0 up, clockwise) and Y as the distance from the centre.</summary>
    public enum SeriesChartType { Point, Line, Column, Bar, Bubble, Doughnut, Radar, RangeBar, Polar }

    public enum MarkerStyle { None, Square, Circle, Diamond, Triangle, Cross, Star4, Star5, Star6, Star10 }

    public enum ChartDashStyle { Solid, Dash, Dot }

    public enum ChartImageFormat { Png }

    /// <summary>The side of the chart a legend is docked to.</summary>
    public enum Docking { Top, Right, Bottom, Left }

    /// <summary>Row lays the legend entries out side by side; Column one under another; Table by docking.</summary>
    public enum LegendStyle { Table, Row, Column }

    public enum LegendTableStyle { Auto, Wide }
}
