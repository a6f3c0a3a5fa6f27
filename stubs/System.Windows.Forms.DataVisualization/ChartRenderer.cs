// Stand-in for System.Windows.Forms.DataVisualization.Charting (not served for .NET) that draws
// with System.Drawing. Layout of a chart: background, titles, legend, then the first chart area
// with its grid, axes, tick labels and axis titles. Series are drawn in ChartRenderer.Series.cs.

using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Text;
using System.Globalization;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    internal sealed partial class ChartRenderer
    {
        private const float Padding = 8f, TickLength = 5f, Gap = 4f;
        private const StringAlignment Near = StringAlignment.Near, Center = StringAlignment.Center, Far = StringAlignment.Far;

        /// <summary>
        /// Series with no Color of their own take these colors by their index in chart.Series (see
        /// ColorOf), and the eleventh series wraps back to the first. The library's Chart instead
        /// picks from its Palette setting, which is BrightPastel by default.
        /// </summary>
        private static readonly Color[] Palette =
        {
            Color.RoyalBlue, Color.DarkOrange, Color.SeaGreen, Color.Crimson, Color.MediumPurple,
            Color.Sienna, Color.Teal, Color.Goldenrod, Color.SlateGray, Color.DeepPink,
        };

        private readonly Chart chart;
        private readonly Graphics g;

        public ChartRenderer(Chart chart, Graphics graphics)
        {
            this.chart = chart;
            g = graphics;
        }

        public void Draw(Rectangle bounds)
        {
            g.SmoothingMode = SmoothingMode.AntiAlias;
            g.TextRenderingHint = TextRenderingHint.AntiAlias;
            Fill(chart.BackColor, bounds);
            RectangleF rest = DrawTitles(RectangleF.Inflate(bounds, -Padding, -Padding));
            // Only the first enabled legend is laid out, and DrawLegend puts every series shown in
            // legends into it. The library's Chart draws each enabled Legend with the series whose
            // Legend property names it.
            var legend = chart.Legends.FirstOrDefault(l => l.Enabled);
            if (legend != null) rest = DrawLegend(legend, rest);
            // Only ChartAreas[0] is drawn, and DrawArea puts every series that has points into it.
            // The library's Chart draws each ChartArea with the series whose ChartArea property
            // names it.
            if (chart.ChartAreas.Count > 0 && rest.Width > 1 && rest.Height > 1) DrawArea(chart.ChartAreas[0], rest);
        }

        private Color ColorOf(Series series) =>
            series.Color.IsEmpty ? Palette[chart.Series.IndexOf(series) % Palette.Length] : series.Color;

        // ----- drawing helpers -----

        private void Fill(Color color, RectangleF rect)
        {
            if (color.IsEmpty || color.A == 0) return;
            using var brush = new SolidBrush(color);
            g.FillRectangle(brush, rect);
        }

        private static Pen MakePen(Color color, float width, ChartDashStyle dash = ChartDashStyle.Solid) => new Pen(color, width)
        {
            DashStyle = dash switch { ChartDashStyle.Dash => DashStyle.Dash, ChartDashStyle.Dot => DashStyle.Dot, _ => DashStyle.Solid },
            LineJoin = LineJoin.Round,
        };

        /// <summary>
        /// Draws one line of text whose box is placed at the anchor by h and v (Near = the box starts
        /// there), turned by angle degrees about the anchor, on an optional background.
        /// </summary>
        private void Text(string text, Font font, Color color, PointF at, StringAlignment h, StringAlignment v, float angle = 0, Color back = default)
        {
            SizeF size = g.MeasureString(text, font);
            float Start(StringAlignment a, float length) => a == Near ? 0 : a == Center ? -length / 2 : -length;
            var box = new RectangleF(Start(h, size.Width), Start(v, size.Height), size.Width, size.Height);
            var state = g.Save();
            g.TranslateTransform(at.X, at.Y);
            g.RotateTransform(angle);
            Fill(back, box);
            using var brush = new SolidBrush(color);
            g.DrawString(text, font, brush, box.Location);
            g.Restore(state);
        }

        internal static string FormatNumber(double value) =>
            Math.Round(value, 9).ToString("G12", CultureInfo.CurrentCulture);

        // ----- titles and legend -----

        private RectangleF DrawTitles(RectangleF rect)
        {
            // Every title is stacked at the top, one under another, whatever its Docking; in the
            // library a Title can also dock to the bottom, left or right.
            foreach (var title in chart.Titles.Where(t => !string.IsNullOrEmpty(t.Text)))
            {
                var h = title.Alignment switch
                {
                    ContentAlignment.TopLeft or ContentAlignment.MiddleLeft or ContentAlignment.BottomLeft => Near,
                    ContentAlignment.TopRight or ContentAlignment.MiddleRight or ContentAlignment.BottomRight => Far,
                    _ => Center,
                };
                float x = h == Near ? rect.Left : h == Far ? rect.Right : rect.Left + rect.Width / 2;
                Text(title.Text, title.Font, title.ForeColor, new PointF(x, rect.Top), h, Near);
                rect = RectangleF.FromLTRB(rect.Left, rect.Top + g.MeasureString(title.Text, title.Font).Height + Gap, rect.Right, rect.Bottom);
            }
            return rect;
        }

        /// <summary>
        /// Draws the legend on its docked side of rect and returns what is left. Entries flow in rows
        /// (LegendStyle Row, or Table docked top or bottom) or stand one under another.
        /// </summary>
        private RectangleF DrawLegend(Legend legend, RectangleF rect)
        {
            var entries = chart.Series.Where(s => s.IsVisibleInLegend)
                .Select(s => (Series: s, Text: string.IsNullOrEmpty(s.LegendText) ? s.Name : s.LegendText)).ToList();
            if (entries.Count == 0) return rect;

            float fontHeight = legend.Font.GetHeight(g), rowHeight = fontHeight * 1.3f, symbolWidth = rowHeight * 1.2f;
            float itemGap = fontHeight * (0.6f + legend.ItemColumnSpacing / 100f);
            var widths = entries.Select(e => symbolWidth + Gap + g.MeasureString(e.Text, legend.Font).Width).ToList();
            bool sideways = legend.Docking is Docking.Left or Docking.Right;
            bool inRows = legend.LegendStyle == LegendStyle.Row || (legend.LegendStyle == LegendStyle.Table && !sideways);
            float share = Math.Clamp(legend.MaximumAutoSize, 0f, 100f) / 100f;

            // Each entry's place relative to the legend's inner top left corner.
            var places = new List<PointF>();
            float x = 0, y = 0, widest = 0, maxLine = (sideways ? rect.Width * share : rect.Width) - 2 * Padding;
            for (int i = 0; i < entries.Count; i++)
            {
                if (i > 0 && (!inRows || x + widths[i] > maxLine))
                {
                    x = 0;
                    y += rowHeight;
                }
                places.Add(new PointF(x, y));
                widest = Math.Max(widest, x + widths[i]);
                x += widths[i] + itemGap;
            }
            float boxWidth = Math.Min(widest + 2 * Padding, sideways ? rect.Width * share : rect.Width);
            float boxHeight = Math.Min(y + rowHeight + 2 * Padding, sideways ? rect.Height : rect.Height * share);

            float Along(float room, float size) => legend.Alignment == Center ? (room - size) / 2 : legend.Alignment == Far ? room - size : 0;
            RectangleF box = legend.Docking switch
            {
                Docking.Top => new RectangleF(rect.X + Along(rect.Width, boxWidth), rect.Y, boxWidth, boxHeight),
                Docking.Bottom => new RectangleF(rect.X + Along(rect.Width, boxWidth), rect.Bottom - boxHeight, boxWidth, boxHeight),
                Docking.Left => new RectangleF(rect.X, rect.Y + Along(rect.Height, boxHeight), boxWidth, boxHeight),
                _ => new RectangleF(rect.Right - boxWidth, rect.Y + Along(rect.Height, boxHeight), boxWidth, boxHeight),
            };

            Fill(legend.BackColor, box);
            var oldClip = g.Clip;
            g.SetClip(box);
            for (int i = 0; i < entries.Count; i++)
            {
                float left = box.X + Padding + places[i].X, top = box.Y + Padding + places[i].Y;
                DrawLegendSymbol(entries[i].Series, new RectangleF(left, top, symbolWidth, rowHeight));
                Text(entries[i].Text, legend.Font, legend.ForeColor, new PointF(left + symbolWidth + Gap, top + rowHeight / 2), Near, Center);
            }
            g.Clip = oldClip;

            return legend.Docking switch
            {
                Docking.Top => RectangleF.FromLTRB(rect.Left, box.Bottom + Gap, rect.Right, rect.Bottom),
                Docking.Bottom => RectangleF.FromLTRB(rect.Left, rect.Top, rect.Right, box.Top - Gap),
                Docking.Left => RectangleF.FromLTRB(box.Right + Gap, rect.Top, rect.Right, rect.Bottom),
                _ => RectangleF.FromLTRB(rect.Left, rect.Top, box.Left - Gap, rect.Bottom),
            };
        }

        // ----- chart area and axes -----

        /// <summary>
        /// The "side" axis runs up the left of the plot, the "base" axis along its bottom: AxisY and
        /// AxisX, or the other way round when a bar series lays the X values upwards.
        /// </summary>
        private void DrawArea(ChartArea area, RectangleF rect)
        {
            var series = chart.Series.Where(s => s.Points.Count > 0).ToList();
            if (chart.Series.Any(s => Kind(s) == SeriesKind.Polar))
            {
                DrawPolarArea(area, rect, series);
                return;
            }
            var points = series.SelectMany(Values).ToList();
            bool slotted = series.Any(s => Kind(s) is SeriesKind.Column or SeriesKind.Bar);
            var frame = new PlotFrame
            {
                X = AxisScale.Create(area.AxisX, points.Select(p => p.Point.XValue), slotted, fromZero: false),
                Y = AxisScale.Create(area.AxisY, points.Select(p => p.Y), slotted: false, fromZero: true),
                Horizontal = series.Any(s => Kind(s) == SeriesKind.Bar),
            };
            frame.X.Categories = points.Select(p => p.Point).Where(p => !string.IsNullOrEmpty(p.AxisLabel))
                .GroupBy(p => p.XValue).ToDictionary(grp => grp.Key, grp => grp.First().AxisLabel);

            Axis side = frame.Horizontal ? area.AxisX : area.AxisY, bottom = frame.Horizontal ? area.AxisY : area.AxisX;
            AxisScale sideScale = frame.Horizontal ? frame.X : frame.Y, bottomScale = frame.Horizontal ? frame.Y : frame.X;
            var sideLabels = side.LabelStyle.Enabled ? sideScale.Labels(side) : new();
            var bottomLabels = bottom.LabelStyle.Enabled ? bottomScale.Labels(bottom) : new();
            var bottomSizes = bottomLabels.Select(l => g.MeasureString(l.Text, bottom.LabelStyle.Font)).ToList();
            float sideLabelWidth = sideLabels.Select(l => g.MeasureString(l.Text, side.LabelStyle.Font).Width).DefaultIfEmpty(0).Max();
            float sideTitleHeight = TitleHeight(side), bottomTitleHeight = TitleHeight(bottom);

            RectangleF plot = frame.Plot = RectangleF.FromLTRB(
                rect.Left + sideTitleHeight + sideLabelWidth + TickLength + Gap,
                rect.Top + side.LabelStyle.Font.GetHeight(g) / 2,
                rect.Right - Math.Max(Gap, bottomSizes.Select(s => s.Width / 2).LastOrDefault()),
                rect.Bottom - bottomTitleHeight - bottomSizes.Select(s => s.Height).DefaultIfEmpty(0).Max() - TickLength - Gap);
            if (plot.Width < 1 || plot.Height < 1) return;

            Fill(area.BackColor, plot);
            DrawGrid(side.MajorGrid, sideScale.Ticks().Select(frame.MapSide), (p, pen) => g.DrawLine(pen, plot.Left, p, plot.Right, p));
            DrawGrid(bottom.MajorGrid, bottomScale.Ticks().Select(frame.MapBase), (p, pen) => g.DrawLine(pen, p, plot.Top, p, plot.Bottom));

            var oldClip = g.Clip;
            g.SetClip(RectangleF.Inflate(plot, 1, 1));
            foreach (var s in series) DrawSeries(s, frame, series);
            g.Clip = oldClip;

            // A border is drawn whenever BorderColor is set. In the library a chart area's border
            // also needs a BorderDashStyle other than NotSet, which is its default.
            if (!area.BorderColor.IsEmpty)
            {
                using var border = MakePen(area.BorderColor, 1);
                g.DrawRectangle(border, plot.X, plot.Y, plot.Width, plot.Height);
            }
            using (var pen = MakePen(side.LineColor, 1))
            {
                g.DrawLine(pen, plot.Left, plot.Top, plot.Left, plot.Bottom);
                if (side.MajorTickMark.Enabled) foreach (float p in sideScale.Ticks().Select(frame.MapSide)) g.DrawLine(pen, plot.Left - TickLength, p, plot.Left, p);
            }
            using (var pen = MakePen(bottom.LineColor, 1))
            {
                g.DrawLine(pen, plot.Left, plot.Bottom, plot.Right, plot.Bottom);
                if (bottom.MajorTickMark.Enabled) foreach (float p in bottomScale.Ticks().Select(frame.MapBase)) g.DrawLine(pen, p, plot.Bottom, p, plot.Bottom + TickLength);
            }
            foreach (var (value, text) in sideLabels)
            {
                Text(text, side.LabelStyle.Font, side.LabelStyle.ForeColor, new PointF(plot.Left - TickLength - 1, frame.MapSide(value)), Far, Center);
            }
            foreach (var (value, text) in bottomLabels)
            {
                Text(text, bottom.LabelStyle.Font, bottom.LabelStyle.ForeColor, new PointF(frame.MapBase(value), plot.Bottom + TickLength + 1), Center, Near);
            }
            if (bottomTitleHeight > 0)
            {
                Text(bottom.Title, bottom.TitleFont, bottom.TitleForeColor, new PointF(plot.Left + plot.Width / 2, rect.Bottom), Center, Far);
            }
            if (sideTitleHeight > 0)
            {
                Text(side.Title, side.TitleFont, side.TitleForeColor, new PointF(rect.Left, plot.Top + plot.Height / 2), Center, Near, -90);
            }

            foreach (var s in series) DrawPointLabels(s, frame, series);
        }

        private float TitleHeight(Axis axis) =>
            string.IsNullOrEmpty(axis.Title) ? 0 : g.MeasureString(axis.Title, axis.TitleFont).Height + Gap;

        private static void DrawGrid(Grid grid, IEnumerable<float> positions, Action<float, Pen> line)
        {
            if (!grid.Enabled || grid.LineWidth <= 0) return;
            using var pen = MakePen(grid.LineColor, grid.LineWidth, grid.LineDashStyle);
            foreach (float p in positions) line(p, pen);
        }
    }

    /// <summary>The plot rectangle and the two scales, mapping data values to pixels.</summary>
    internal sealed class PlotFrame
    {
        public AxisScale X = null!, Y = null!;
        /// <summary>True for bar charts: X runs up the left side, Y along the bottom.</summary>
        public bool Horizontal;
        public RectangleF Plot;

        public float MapSide(double v) => Plot.Bottom - (float)((Horizontal ? X : Y).Fraction(v) * Plot.Height);
        public float MapBase(double v) => Plot.Left + (float)((Horizontal ? Y : X).Fraction(v) * Plot.Width);
        public PointF Map(double x, double y) => Horizontal ? new PointF(MapBase(y), MapSide(x)) : new PointF(MapBase(x), MapSide(y));
    }

    /// <summary>The range, interval and labels of one axis, resolved from its settings and the data.</summary>
    internal sealed class AxisScale
    {
        private const int MaxTicks = 200;

        public double Min, Max, Interval, Offset;
        /// <summary>Smallest distance between distinct values (1 when there are fewer than two).</summary>
        public double Spacing = 1;
        public Dictionary<double, string> Categories = new();

        public double Fraction(double v) => (v - Min) / (Max - Min);

        /// <summary>
        /// Minimum and Maximum when set, else the data range: with 0 in it when fromZero, a slot of
        /// room at each end when slotted (columns, bars), else a little headroom, rounded out to the
        /// interval. The interval is Interval when set, else 1, 2 or 5 times a power of ten.
        /// </summary>
        public static AxisScale Create(Axis axis, IEnumerable<double> values, bool slotted, bool fromZero)
        {
            var scale = new AxisScale { Offset = axis.IntervalOffset };
            var distinct = values.Distinct().OrderBy(v => v).ToList();
            if (distinct.Count > 1) scale.Spacing = distinct.Zip(distinct.Skip(1), (a, b) => b - a).Min();
            double lo = distinct.Count > 0 ? distinct[0] : 0, hi = distinct.Count > 0 ? distinct[^1] : 1;
            if (fromZero)
            {
                lo = Math.Min(lo, 0);
                hi = Math.Max(hi, 0);
            }
            bool autoMin = double.IsNaN(axis.Minimum), autoMax = double.IsNaN(axis.Maximum);
            double margin = slotted ? (axis.IsMarginVisible ? scale.Spacing : scale.Spacing / 2) : axis.IsMarginVisible ? (hi - lo) * 0.04 : 0;
            if (autoMin && (slotted || lo != 0)) lo -= margin;
            if (autoMax && (slotted || hi != 0)) hi += margin;
            if (!autoMin) lo = axis.Minimum;
            if (!autoMax) hi = axis.Maximum;
            if (hi <= lo)
            {
                double pad = lo == 0 ? 1 : Math.Abs(lo) * 0.1;
                if (autoMax) hi = lo + pad; else lo = hi - pad;
            }

            scale.Interval = axis.Interval > 0 ? axis.Interval : NiceInterval((hi - lo) / 6);
            if (slotted && axis.Interval <= 0) scale.Interval = Math.Max(scale.Interval, scale.Spacing);
            if (!slotted && autoMin) lo = Math.Floor(lo / scale.Interval) * scale.Interval;
            if (!slotted && autoMax) hi = Math.Ceiling(hi / scale.Interval) * scale.Interval;
            scale.Min = lo;
            scale.Max = hi;
            return scale;
        }

        private static double NiceInterval(double raw)
        {
            if (!(raw > 0) || !double.IsFinite(raw)) return 1;
            double power = Math.Pow(10, Math.Floor(Math.Log10(raw))), unit = raw / power;
            return (unit < 1.5 ? 1 : unit < 3 ? 2 : unit < 7 ? 5 : 10) * power;
        }

        /// <summary>Positions of grid lines and ticks: the multiples of Interval shifted by IntervalOffset.</summary>
        public IEnumerable<double> Ticks() => Steps(Interval, Offset);

        private IEnumerable<double> Steps(double interval, double offset)
        {
            double eps = interval * 1e-9, first = Math.Ceiling((Min - offset) / interval - 1e-9) * interval + offset;
            for (int i = 0; i < MaxTicks; i++)
            {
                double v = first + i * interval;
                if (v > Max + eps) yield break;
                yield return Math.Abs(v) < eps ? 0 : v;
            }
        }

        /// <summary>Category names where points carry an AxisLabel; else numbers, spaced by the label style's Interval when set.</summary>
        public List<(double Value, string Text)> Labels(Axis axis)
        {
            if (Categories.Count > 0)
            {
                return Categories.Where(c => c.Key >= Min && c.Key <= Max).OrderBy(c => c.Key).Select(c => (c.Key, c.Value)).ToList();
            }
            var positions = axis.LabelStyle.Interval > 0 ? Steps(axis.LabelStyle.Interval, axis.LabelStyle.IntervalOffset) : Ticks();
            // Numeric labels always go through FormatNumber, with up to twelve significant digits
            // in the current culture. The axis label style's Format is not applied, as it is in
            // the library.
            return positions.Select(v => (v, ChartRenderer.FormatNumber(v))).ToList();
        }
    }
}
