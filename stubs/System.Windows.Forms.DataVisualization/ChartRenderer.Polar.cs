// Stand-in for System.Windows.Forms.DataVisualization.Charting (not served for .NET) that draws
// with System.Drawing. A chart area with a polar series: a circle with rings at the AxisY interval
// and spokes every AxisX Interval degrees (30 by default), 0 degrees at the top, clockwise.

using System.Collections.Generic;
using System.Drawing;
using System.Linq;

namespace System.Windows.Forms.DataVisualization.Charting
{
    internal sealed partial class ChartRenderer
    {
        /// <summary>
        /// Draws the polar series of the area: lines through their points, or markers only when the
        /// series' "PolarDrawingStyle" custom property is "Marker".
        /// </summary>
        private void DrawPolarArea(ChartArea area, RectangleF rect, List<Series> series)
        {
            var radial = AxisScale.Create(area.AxisY, series.SelectMany(Values).Select(v => v.Y), slotted: false, fromZero: true);
            double step = area.AxisX.Interval > 0 ? area.AxisX.Interval : 30;
            Font angleFont = area.AxisX.LabelStyle.Font, distanceFont = area.AxisY.LabelStyle.Font;
            float titleHeight = TitleHeight(area.AxisY), labelRoom = g.MeasureString("360°", angleFont).Width + Gap;
            float radius = Math.Min(rect.Width, rect.Height - titleHeight) / 2 - labelRoom;
            if (radius < 1) return;
            var c = new PointF(rect.X + rect.Width / 2, rect.Y + titleHeight + (rect.Height - titleHeight) / 2);
            PointF At(double degrees, float r) => new PointF(c.X + r * (float)Math.Sin(degrees * Math.PI / 180), c.Y - r * (float)Math.Cos(degrees * Math.PI / 180));
            float Radius(double v) => (float)(Math.Max(0, radial.Fraction(v)) * radius);

            Fill(area.BackColor, new RectangleF(c.X - radius, c.Y - radius, 2 * radius, 2 * radius));
            var rings = radial.Ticks().Where(v => v > radial.Min).ToList();
            DrawGrid(area.AxisY.MajorGrid, rings.Select(Radius), (r, pen) => g.DrawEllipse(pen, c.X - r, c.Y - r, 2 * r, 2 * r));
            var spokes = Enumerable.Range(0, (int)Math.Ceiling(360 / step - 1e-9)).Select(i => i * step).ToList();
            DrawGrid(area.AxisX.MajorGrid, spokes.Select(a => (float)a), (a, pen) => g.DrawLine(pen, c, At(a, radius)));
            using (var pen = MakePen(area.AxisX.LineColor, 1)) g.DrawEllipse(pen, c.X - radius, c.Y - radius, 2 * radius, 2 * radius);

            if (area.AxisX.LabelStyle.Enabled)
            {
                foreach (double a in spokes) Text(FormatNumber(a) + "°", angleFont, area.AxisX.LabelStyle.ForeColor, At(a, radius + labelRoom / 2), Center, Center);
            }
            if (area.AxisY.LabelStyle.Enabled)
            {
                foreach (double v in rings) Text(FormatNumber(v), distanceFont, area.AxisY.LabelStyle.ForeColor, new PointF(c.X + 2, c.Y - Radius(v)), Near, Near);
            }
            if (titleHeight > 0) Text(area.AxisY.Title, area.AxisY.TitleFont, area.AxisY.TitleForeColor, new PointF(rect.Left, rect.Top), Near, Near);

            // Series of other chart types in a polar area are skipped here without error, though
            // their Y values still widen the radial scale above; the library's polar chart type
            // cannot be combined with other chart types.
            foreach (var s in series.Where(s => Kind(s) == SeriesKind.Polar))
            {
                var points = Values(s).Select(v => At(v.Point.XValue, Radius(v.Y))).ToArray();
                bool markersOnly = s["PolarDrawingStyle"].Equals("Marker", StringComparison.OrdinalIgnoreCase);
                if (!markersOnly && points.Length > 1 && s.BorderWidth > 0)
                {
                    using var pen = MakePen(ColorOf(s), s.BorderWidth, s.BorderDashStyle);
                    g.DrawLines(pen, points);
                }
                if (markersOnly || s.MarkerStyle != MarkerStyle.None)
                {
                    foreach (var p in points) DrawMarker(s.MarkerStyle == MarkerStyle.None ? MarkerStyle.Circle : s.MarkerStyle, p, Math.Max(1, s.MarkerSize), ColorOf(s));
                }
            }
        }
    }
}
