// Stand-in for System.Windows.Forms.DataVisualization.Charting (not served for .NET) that draws
// with System.Drawing. The chart elements: areas, axes, series, points, titles and legends.

using System.Collections.Generic;
using System.Drawing;

namespace System.Windows.Forms.DataVisualization.Charting
{
    /// <summary>An element that a chart collection can look up by name.</summary>
    public abstract class ChartNamedElement
    {
        public string Name { get; set; } = string.Empty;
    }

    /// <summary>A chart area: the plot rectangle with its two axes.</summary>
    public class ChartArea : ChartNamedElement
    {
        public ChartArea() { }
        public ChartArea(string name) { Name = name; }

        public Axis AxisX { get; } = new Axis();
        public Axis AxisY { get; } = new Axis();
        /// <summary>Fill of the plot rectangle; Empty leaves the chart background showing.</summary>
        public Color BackColor { get; set; } = Color.Empty;
        /// <summary>Frame of the plot rectangle; Empty draws none.</summary>
        public Color BorderColor { get; set; } = Color.Empty;
    }

    public class Axis
    {
        private Font? titleFont;

        public string Title { get; set; } = string.Empty;
        public Font TitleFont { get => titleFont ??= ChartFonts.Create(8f); set => titleFont = value; }
        public Color TitleForeColor { get; set; } = Color.Black;
        public Color LineColor { get; set; } = Color.Black;
        /// <summary>double.NaN (the default) means "from the data".</summary>
        public double Minimum { get; set; } = double.NaN;
        /// <summary>double.NaN (the default) means "from the data".</summary>
        public double Maximum { get; set; } = double.NaN;
        /// <summary>Distance between grid lines and ticks; 0 (the default) means automatic.</summary>
        public double Interval { get; set; }
        /// <summary>Shifts the grid lines and ticks away from the multiples of Interval.</summary>
        public double IntervalOffset { get; set; }
        /// <summary>When true, an automatic range leaves room around column and bar series.</summary>
        public bool IsMarginVisible { get; set; } = true;
        public Grid MajorGrid { get; set; } = new Grid();
        public LabelStyle LabelStyle { get; set; } = new LabelStyle();
        public TickMark MajorTickMark { get; set; } = new TickMark();
        public AxisScrollBar ScrollBar { get; set; } = new AxisScrollBar();
    }

    public class Grid
    {
        public bool Enabled { get; set; } = true;
        public Color LineColor { get; set; } = Color.Black;
        public ChartDashStyle LineDashStyle { get; set; } = ChartDashStyle.Solid;
        public int LineWidth { get; set; } = 1;
    }

    public class TickMark { public bool Enabled { get; set; } = true; }

    public class LabelStyle
    {
        private Font? font;

        public bool Enabled { get; set; } = true;
        public Color ForeColor { get; set; } = Color.Black;
        public Font Font { get => font ??= ChartFonts.Create(8f); set => font = value; }
        /// <summary>Distance between numeric labels; 0 (the default) uses the axis Interval.</summary>
        public double Interval { get; set; }
        /// <summary>Used together with a non-zero Interval of the label style.</summary>
        public double IntervalOffset { get; set; }
    }

    /// <summary>Kept for the callers; the stand-in never draws a scroll bar.</summary>
    public class AxisScrollBar { public bool Enabled { get; set; } = true; }

    /// <summary>Free-form "custom properties" (e.g. "PointWidth", "LabelStyle") keyed by name.</summary>
    internal sealed class CustomProperties
    {
        private readonly Dictionary<string, string> values = new(StringComparer.OrdinalIgnoreCase);

        public string Get(string name) => values.TryGetValue(name, out var v) ? v : string.Empty;
        public void Set(string name, string? value) => values[name] = value ?? string.Empty;
    }

    public class Series : ChartNamedElement
    {
        internal readonly CustomProperties Custom = new();

        public Series() { }
        public Series(string name) { Name = name; }

        public SeriesChartType ChartType { get; set; } = SeriesChartType.Column;
        /// <summary>Empty (the default) takes a colour from the chart's palette.</summary>
        public Color Color { get; set; } = Color.Empty;
        public int BorderWidth { get; set; } = 1;
        /// <summary>Dash pattern of a line series.</summary>
        public ChartDashStyle BorderDashStyle { get; set; } = ChartDashStyle.Solid;
        /// <summary>Text of the legend entry; empty uses Name.</summary>
        public string LegendText { get; set; } = string.Empty;
        public MarkerStyle MarkerStyle { get; set; } = MarkerStyle.None;
        public int MarkerSize { get; set; } = 5;
        public bool IsValueShownAsLabel { get; set; }
        public bool IsVisibleInLegend { get; set; } = true;
        public DataPointCollection Points { get; } = new DataPointCollection();

        /// <summary>Custom property by name; unset ones read as "".</summary>
        public string this[string name] { get => Custom.Get(name); set => Custom.Set(name, value); }
    }

    public class DataPoint
    {
        internal readonly CustomProperties Custom = new();

        public DataPoint() { }
        public DataPoint(double xValue, double yValue)
        {
            XValue = xValue;
            YValues = new[] { yValue };
        }

        public double XValue { get; set; }
        public double[] YValues { get; set; } = new[] { 0d };
        /// <summary>Category text shown on the X axis at this point's position.</summary>
        public string AxisLabel { get; set; } = string.Empty;
        /// <summary>Text drawn beside the point; takes the place of the value label.</summary>
        public string Label { get; set; } = string.Empty;
        public Color LabelForeColor { get; set; } = Color.Black;
        public Color LabelBackColor { get; set; } = Color.Empty;
        public int LabelAngle { get; set; }

        /// <summary>Custom property by name; unset ones read as "".</summary>
        public string this[string name] { get => Custom.Get(name); set => Custom.Set(name, value); }
    }

    public class Title : ChartNamedElement
    {
        private Font? font;

        public string Text { get; set; } = string.Empty;
        public Font Font { get => font ??= ChartFonts.Create(8f); set => font = value; }
        public Color ForeColor { get; set; } = Color.Black;
        /// <summary>Only the horizontal part (left, centre, right) is used; titles stack at the top.</summary>
        public ContentAlignment Alignment { get; set; } = ContentAlignment.MiddleCenter;
    }

    public class Legend : ChartNamedElement
    {
        private Font? font;

        public bool Enabled { get; set; } = true;
        public Docking Docking { get; set; } = Docking.Right;
        /// <summary>Placement along the docked side.</summary>
        public StringAlignment Alignment { get; set; } = StringAlignment.Near;
        /// <summary>Kept for the callers; the legend is always drawn outside the chart area.</summary>
        public bool IsDockedInsideChartArea { get; set; } = true;
        public LegendStyle LegendStyle { get; set; } = LegendStyle.Table;
        /// <summary>Kept for the callers; it does not change the layout.</summary>
        public LegendTableStyle TableStyle { get; set; } = LegendTableStyle.Auto;
        /// <summary>Largest share of the chart (percent of its height or width) the legend takes.</summary>
        public float MaximumAutoSize { get; set; } = 50f;
        public Color BackColor { get; set; } = Color.Empty;
        public Font Font { get => font ??= ChartFonts.Create(8f); set => font = value; }
        public Color ForeColor { get; set; } = Color.Black;
        /// <summary>Kept for the callers; the position is always automatic.</summary>
        public ElementPosition Position { get; } = new ElementPosition();
        /// <summary>Extra gap between entries side by side, in percent of the font height.</summary>
        public int ItemColumnSpacing { get; set; } = 50;
    }

    public class ElementPosition { public bool Auto { get; set; } = true; }

    internal static class ChartFonts
    {
        public static Font Create(float size, FontStyle style = FontStyle.Regular) =>
            new Font(FontFamily.GenericSansSerif, size, style);
    }
}
