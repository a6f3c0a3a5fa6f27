// Stand-in for System.Windows.Forms.DataVisualization.Charting (not served for .NET) that draws
// with System.Drawing. Series drawing: each SeriesChartType maps to a SeriesKind and each kind to a
// drawing method, so a new kind (e.g. polar) needs a case in Kind and DrawSeries and a method here.

using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    internal enum SeriesKind { Point, Line, Column, Bar, Polar }

    internal sealed partial class ChartRenderer
    {
        private const double DefaultPointWidth = 0.8;

        private static SeriesKind Kind(Series series) => series.ChartType switch
        {
            SeriesChartType.Point or SeriesChartType.Bubble => SeriesKind.Point,
            SeriesChartType.Column => SeriesKind.Column,
            SeriesChartType.Bar or SeriesChartType.RangeBar => SeriesKind.Bar,
            SeriesChartType.Polar => SeriesKind.Polar,
            _ => SeriesKind.Line,
        };

        /// <summary>The points that can be drawn: finite X and a finite first Y value.</summary>
        private static IEnumerable<(DataPoint Point, double Y)> Values(Series series) =>
            series.Points.Where(p => p.YValues.Length > 0 && double.IsFinite(p.YValues[0]) && double.IsFinite(p.XValue))
                .Select(p => (p, p.YValues[0]));

        private void DrawSeries(Series series, PlotFrame frame, List<Series> all)
        {
            switch (Kind(series))
            {
                case SeriesKind.Column:
                case SeriesKind.Bar:
                    DrawSlots(series, frame, all);
                    break;
                case SeriesKind.Line:
                    DrawLine(series, frame);
                    DrawMarkers(series, frame, series.MarkerStyle);
                    break;
                case SeriesKind.Point:
                    DrawMarkers(series, frame, series.MarkerStyle == MarkerStyle.None ? MarkerStyle.Circle : series.MarkerStyle);
                    break;
            }
        }

        private void DrawLine(Series series, PlotFrame frame)
        {
            var points = Values(series).Select(v => frame.Map(v.Point.XValue, v.Y)).ToArray();
            if (points.Length < 2 || series.BorderWidth <= 0) return;
            using var pen = MakePen(ColorOf(series), series.BorderWidth, series.BorderDashStyle);
            g.DrawLines(pen, points);
        }

        private void DrawMarkers(Series series, PlotFrame frame, MarkerStyle style)
        {
            if (series.MarkerSize <= 0) return;
            foreach (var (point, y) in Values(series)) DrawMarker(style, frame.Map(point.XValue, y), series.MarkerSize, ColorOf(series));
        }

        /// <summary>Columns stand up from 0, bars lie along it; both fill their share of the X slot.</summary>
        private void DrawSlots(Series series, PlotFrame frame, List<Series> all)
        {
            double baseline = Math.Clamp(0, frame.Y.Min, frame.Y.Max);
            foreach (var (point, y) in Values(series))
            {
                var (from, to) = Slot(series, point, frame, all);
                PointF a = frame.Map(from, baseline), b = frame.Map(to, y);
                Fill(ColorOf(series), RectangleF.FromLTRB(Math.Min(a.X, b.X), Math.Min(a.Y, b.Y), Math.Max(a.X, b.X), Math.Max(a.Y, b.Y)));
            }
        }

        /// <summary>
        /// A point's X range: the slot is the "PointWidth" custom property (default 0.8) times the X
        /// spacing wide, split evenly between the series of the same kind, in the order added.
        /// </summary>
        private static (double From, double To) Slot(Series series, DataPoint point, PlotFrame frame, List<Series> all)
        {
            var group = all.Where(s => Kind(s) == Kind(series)).ToList();
            double width = double.TryParse(series["PointWidth"], NumberStyles.Float, CultureInfo.InvariantCulture, out var w) && w > 0 ? w : DefaultPointWidth;
            double slot = frame.X.Spacing * width, each = slot / group.Count;
            double from = point.XValue - slot / 2 + each * group.IndexOf(series);
            return (from, from + each);
        }

        /// <summary>
        /// Draws DataPoint.Label, or the Y value when IsValueShownAsLabel, beside each point: above it
        /// (below for negative values) or beyond a bar's end. The point's "LabelStyle" custom property
        /// (Top, Bottom, Left, Right, Center) picks the side instead.
        /// </summary>
        private void DrawPointLabels(Series series, PlotFrame frame, List<Series> all)
        {
            var kind = Kind(series);
            using Font font = ChartFonts.Create(8f);
            foreach (var (point, y) in Values(series))
            {
                string text = point.Label.Length > 0 ? point.Label : series.IsValueShownAsLabel ? FormatNumber(y) : string.Empty;
                if (text.Length == 0) continue;

                var (from, to) = kind is SeriesKind.Column or SeriesKind.Bar ? Slot(series, point, frame, all) : (point.XValue, point.XValue);
                PointF at = frame.Map((from + to) / 2, y);
                string side = point["LabelStyle"];
                if (side.Length == 0) side = kind == SeriesKind.Bar ? (y < 0 ? "Left" : "Right") : (y < 0 ? "Bottom" : "Top");

                // The label's box, turned by LabelAngle, keeps clear of the point on the chosen side.
                SizeF size = g.MeasureString(text, font);
                double turn = point.LabelAngle * Math.PI / 180, cos = Math.Abs(Math.Cos(turn)), sin = Math.Abs(Math.Sin(turn));
                float halfW = (float)(size.Width * cos + size.Height * sin) / 2, halfH = (float)(size.Width * sin + size.Height * cos) / 2;
                float away = (kind is SeriesKind.Line or SeriesKind.Point ? series.MarkerSize / 2f : 0) + 2;
                PointF center = side switch
                {
                    "Bottom" => new PointF(at.X, at.Y + away + halfH),
                    "Left" => new PointF(at.X - away - halfW, at.Y),
                    "Right" => new PointF(at.X + away + halfW, at.Y),
                    "Center" => at,
                    _ => new PointF(at.X, at.Y - away - halfH),
                };
                Text(text, font, point.LabelForeColor, center, Center, Center, point.LabelAngle, point.LabelBackColor);
            }
        }

        /// <summary>
        /// A marker when the series is a point series, has a marker, or its "LegendDrawingStyle" custom
        /// property is "Marker" (then "LegendMarkerStyle", "LegendMarkerSize" and "LegendMarkerColor"
        /// apply); a short line for lines; else a filled box.
        /// </summary>
        private void DrawLegendSymbol(Series series, RectangleF cell)
        {
            Color color = ColorOf(series);
            var kind = Kind(series);
            var center = new PointF(cell.X + cell.Width / 2, cell.Y + cell.Height / 2);
            bool marker = series["LegendDrawingStyle"].Equals("Marker", StringComparison.OrdinalIgnoreCase) || kind == SeriesKind.Point;

            if (kind == SeriesKind.Line && !marker)
            {
                using var pen = MakePen(color, Math.Max(1, series.BorderWidth));
                g.DrawLine(pen, cell.Left, center.Y, cell.Right, center.Y);
            }
            if (marker || (kind == SeriesKind.Line && series.MarkerStyle != MarkerStyle.None))
            {
                var style = Enum.TryParse(series["LegendMarkerStyle"], true, out MarkerStyle s) ? s : series.MarkerStyle;
                float size = float.TryParse(series["LegendMarkerSize"], NumberStyles.Float, CultureInfo.InvariantCulture, out var z) && z > 0 ? z : Math.Max(series.MarkerSize, 7);
                string html = series["LegendMarkerColor"];
                DrawMarker(style == MarkerStyle.None ? MarkerStyle.Square : style, center, Math.Min(size, cell.Height), html.Length > 0 ? ColorTranslator.FromHtml(html) : color);
            }
            else if (kind != SeriesKind.Line)
            {
                Fill(color, new RectangleF(cell.X, center.Y - cell.Height * 0.3f, cell.Width, cell.Height * 0.6f));
            }
        }

        private void DrawMarker(MarkerStyle style, PointF c, float size, Color color)
        {
            float r = size / 2;
            using var brush = new SolidBrush(color);
            switch (style)
            {
                case MarkerStyle.None: break;
                case MarkerStyle.Circle: g.FillEllipse(brush, c.X - r, c.Y - r, size, size); break;
                case MarkerStyle.Square: g.FillRectangle(brush, c.X - r, c.Y - r, size, size); break;
                case MarkerStyle.Diamond: g.FillPolygon(brush, Star(c, 4, r * 1.2f, r * 0.85f)); break;
                case MarkerStyle.Triangle: g.FillPolygon(brush, Star(c, 3, r * 1.2f, r * 0.6f)); break;
                case MarkerStyle.Cross: g.FillPolygon(brush, Cross(c, r)); break;
                case MarkerStyle.Star4: g.FillPolygon(brush, Star(c, 4, r * 1.25f, r * 0.5f)); break;
                case MarkerStyle.Star5: g.FillPolygon(brush, Star(c, 5, r * 1.25f, r * 0.5f)); break;
                case MarkerStyle.Star6: g.FillPolygon(brush, Star(c, 6, r * 1.25f, r * 0.5f)); break;
                default: g.FillPolygon(brush, Star(c, 10, r * 1.25f, r * 0.7f)); break;
            }
        }

        /// <summary>Corners alternately outer and inner, the first outer one straight up.</summary>
        private static PointF[] Star(PointF c, int tips, float outer, float inner) =>
            Enumerable.Range(0, tips * 2).Select(i =>
            {
                double a = Math.PI / 2 - i * Math.PI / tips;
                float radius = i % 2 == 0 ? outer : inner;
                return new PointF(c.X + radius * (float)Math.Cos(a), c.Y - radius * (float)Math.Sin(a));
            }).ToArray();

        /// <summary>An upright cross ("+") with arms a third of the marker wide.</summary>
        private static PointF[] Cross(PointF c, float r)
        {
            float t = r / 3;
            return new[]
            {
                new PointF(c.X - t, c.Y - r), new PointF(c.X + t, c.Y - r), new PointF(c.X + t, c.Y - t),
                new PointF(c.X + r, c.Y - t), new PointF(c.X + r, c.Y + t), new PointF(c.X + t, c.Y + t),
                new PointF(c.X + t, c.Y + r), new PointF(c.X - t, c.Y + r), new PointF(c.X - t, c.Y + t),
                new PointF(c.X - r, c.Y + t), new PointF(c.X - r, c.Y - t), new PointF(c.X - t, c.Y - t),
            };
        }
    }
}
