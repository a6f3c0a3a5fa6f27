using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Windows.Forms.DataVisualization.Charting;

namespace vellefen
{
    /// <summary>
    /// Static PNG charts of the chemotaxis-family reports: centre-of-mass displacement, cell paths,
    /// end points, mean square displacement, generic lines and attacker radar charts. Each method
    /// writes into the images folder and returns (or stores on the recording) the file's path.
    /// Track charts are in µm with the image's y axis turned upward, like the ibidi track files.
    /// </summary>
    public class MakeReportCharts
    {
        private static readonly Color[] DefaultColors = { Color.Blue, Color.Red, Color.Green, Color.Orange, Color.Purple, Color.Brown, Color.Cyan, Color.Magenta, Color.Black, Color.DarkGray, Color.Teal, Color.Olive };

        private readonly ExperimentSettings ExperimentSet;
        private readonly string ImagesFolder;
        private readonly int FirstColorIndex;
        private string FileNamePrefix = "";
        private int CustomLegendHeight;
        internal Color[] SeriesColors { get; private set; } = DefaultColors;

        /// <summary>firstColorIndex is the palette entry the first series takes.</summary>
        public MakeReportCharts(ExperimentSettings experimentSet, string imagesFolder, int firstColorIndex)
        {
            ExperimentSet = experimentSet;
            ImagesFolder = imagesFolder;
            FirstColorIndex = Math.Max(0, firstColorIndex);
        }

        /// <summary>Put in front of every file name, so condition charts don't overwrite well charts.</summary>
        public void SetFileNamePrefix(string prefix) { FileNamePrefix = prefix ?? ""; }

        /// <summary>The length of the legend's text (e.g. all well names); charts with a legend grow by a row per 90 characters.</summary>
        public void SetCustomLegendHeight(int legendTextLength) { CustomLegendHeight = Math.Max(0, legendTextLength); }

        /// <summary>
        /// A list of quoted #RRGGBB colours ('#FF0000',"#00FF00",...) becomes the series palette; an
        /// empty string, or one without such colours, keeps the default palette.
        /// </summary>
        public void SetCustomColors(string colors)
        {
            var parsed = Regex.Matches(colors ?? "", "[\"'](#[0-9A-Fa-f]{6})[\"']").Select(m => ColorTranslator.FromHtml(m.Groups[1].Value)).ToArray();
            SeriesColors = parsed.Length > 0 ? parsed : DefaultColors;
        }

        /// <summary>
        /// The recording average and standard error of the SpeedCounter field named by property
        /// (e.g. "SpeedsExcludingNonMovingCells"); 0 and 0 when the counter was not computed. A name
        /// that is not a SpeedCounter field throws.
        /// </summary>
        public static void fetchSpeedValue(string property, ChemotaxisTrackRecording rec, out double mean, out double stdErr)
        {
            FieldInfo? field = typeof(ChemotaxisTrackRecording).GetField(property ?? "");
            if (field == null || field.FieldType != typeof(ChemotaxisTrackRecording.SpeedCounter))
            {
                throw new ArgumentException($"'{property}' is not a speed member of ChemotaxisTrackRecording.", nameof(property));
            }
            var counter = field.GetValue(rec) as ChemotaxisTrackRecording.SpeedCounter;
            mean = counter?.AveForRecording ?? 0;
            stdErr = counter?.StandardErrorOfMean ?? 0;
        }

        /// <summary>Each well's mean centre-of-mass displacement (µm), with its standard error as a cross when showErrors.</summary>
        public string createComDisplacementTrackChart(List<TrackRecording> recordings, bool showErrors)
        {
            using var chart = NewChart("Center of Mass Displacement, µm", "x (µm)", "y (µm)", 700, 700, true);
            double extent = 1;
            int i = 0;
            foreach (var rec in recordings.OfType<ChemotaxisTrackRecording>())
            {
                Color color = ColorAt(i++);
                double x = rec.AvgCenterOfMassDispX, y = -rec.AvgCenterOfMassDispY;
                var point = AddSeries(chart, rec.WellName ?? rec.WellId ?? $"Well {i}", SeriesChartType.Point, color, true);
                point.MarkerSize = 10;
                point.Points.AddXY(x, y);
                double ex = showErrors ? rec.AvgCenterOfMassDispX_SEM : 0, ey = showErrors ? rec.AvgCenterOfMassDispY_SEM : 0;
                if (showErrors)
                {
                    AddSegment(chart, color, x - ex, y, x + ex, y);
                    AddSegment(chart, color, x, y - ey, x, y + ey);
                }
                extent = Math.Max(extent, Math.Max(Math.Abs(x) + ex, Math.Abs(y) + ey));
            }
            SetSquareRange(chart, extent);
            return Save(chart, "center_of_mass_displacement.png");
        }

        /// <summary>Per recording, every cell's track moved to start at the origin (µm); sets TrajectoryPlotFilePath/FileName.</summary>
        public void createPathTrackCharts(List<TrackRecording> recordings)
        {
            foreach (var rec in recordings.OfType<ChemotaxisTrackRecording>())
            {
                using var chart = NewChart($"Trajectories - {rec.WellName}", "x (µm)", "y (µm)", 700, 700, false);
                double extent = 1;
                int i = 0;
                foreach (var cell in ValidCells(rec))
                {
                    var line = AddSeries(chart, $"Cell {cell.Id}", SeriesChartType.Line, ColorAt(i++), false);
                    foreach (var p in cell.Positions.Where(p => p != null))
                    {
                        var (x, y) = FromStart(cell, p);
                        line.Points.AddXY(x, y);
                        extent = Math.Max(extent, Math.Max(Math.Abs(x), Math.Abs(y)));
                    }
                }
                SetSquareRange(chart, extent);
                rec.TrajectoryPlotFileName = FileName("trajectories_" + WellFileName(rec) + ".png");
                rec.TrajectoryPlotFilePath = Save(chart, "trajectories_" + WellFileName(rec) + ".png");
            }
        }

        /// <summary>Per recording, each track's last position relative to its first (µm); sets EndpointTrackFilePath/FileName.</summary>
        public void createEndpointTrackCharts(List<TrackRecording> recordings)
        {
            foreach (var rec in recordings.OfType<ChemotaxisTrackRecording>())
            {
                using var chart = NewChart($"Track End Points - {rec.WellName}", "x (µm)", "y (µm)", 700, 700, false);
                double extent = 1;
                int i = 0;
                foreach (var cell in ValidCells(rec))
                {
                    var last = cell.Positions.LastOrDefault(p => p != null);
                    if (last == null) continue;
                    var (x, y) = FromStart(cell, last);
                    AddSeries(chart, $"Cell {cell.Id}", SeriesChartType.Point, ColorAt(i++), false).Points.AddXY(x, y);
                    extent = Math.Max(extent, Math.Max(Math.Abs(x), Math.Abs(y)));
                }
                SetSquareRange(chart, extent);
                rec.EndpointTrackFileName = FileName("endpoints_" + WellFileName(rec) + ".png");
                rec.EndpointTrackFilePath = Save(chart, "endpoints_" + WellFileName(rec) + ".png");
            }
        }

        /// <summary>
        /// Per recording, the mean over tracks of each track's mean square displacement (µm²)
        /// against the lag in minutes, from SquareDisplacement; sets MeanSquareDisplacementFilePath/FileName.
        /// </summary>
        public void CreateMeanSquareDisplacementCharts(List<TrackRecording> recordings)
        {
            foreach (var rec in recordings.OfType<ChemotaxisTrackRecording>())
            {
                if (rec.SquareDisplacement == null || rec.Cells == null) continue;
                using var chart = NewChart($"Mean Square Displacement - {rec.WellName}", "lag (minutes)", "MSD (µm²)", 900, 600, false);
                var line = AddSeries(chart, "MSD", SeriesChartType.Line, ColorAt(0), false);
                line.MarkerStyle = MarkerStyle.Circle;
                int tracks = Math.Min(rec.TotalValidCellTracks, rec.Cells.Length);
                int maxLag = rec.Cells.Take(tracks).Where(c => c?.Positions != null).Select(c => c.Positions.Length - 1).DefaultIfEmpty(0).Max();
                for (int lag = 0; lag < maxLag; lag++)
                {
                    var means = new List<double>();
                    for (int t = 0; t < tracks; t++)
                    {
                        // As in the square displacement CSV: the track is looked up by its index.
                        if (rec.Cells[t]?.Positions == null || lag >= rec.Cells[t].Positions.Length - 1) continue;
                        rec.SquareDisplacement.IntervalData(t, lag, out double mean, out _, out _);
                        if (mean >= 0) means.Add(mean);
                    }
                    if (means.Count > 0) line.Points.AddXY((lag + 1) * rec.SecondsBetweenFrames / 60.0, means.Average());
                }
                rec.MeanSquareDisplacementFileName = FileName("mean_square_displacement_" + WellFileName(rec) + ".png");
                rec.MeanSquareDisplacementFilePath = Save(chart, "mean_square_displacement_" + WellFileName(rec) + ".png");
            }
        }

        /// <summary>
        /// One line per series, with dashed lines at ± its Stddev values where it has them.
        /// yAxisInMinutes is taken for the callers; no caller's values need converting, so it does
        /// not change the chart.
        /// </summary>
        public string createGenericLineChartWithStdDev(bool yAxisInMinutes, string title, string xAxisTitle, string? yAxisTitle, List<ChartData.ChartDataSeries> seriesList, string fileName)
        {
            using var chart = NewChart(title, xAxisTitle, yAxisTitle ?? "", 900, 600, true);
            int i = 0;
            foreach (var data in seriesList.Where(s => s?.DataPoints != null && s.Visible))
            {
                Color color = ColorAt(i++);
                var points = data.DataPoints.Where(p => p != null && p.Visible).ToList();
                var line = AddSeries(chart, data.Name ?? $"Series{i}", SeriesChartType.Line, color, true);
                foreach (var p in points) line.Points.AddXY(p.X, p.Y);
                if (data.Stddev == null) continue;
                foreach (int sign in new[] { 1, -1 })
                {
                    var band = AddSeries(chart, $"{line.Name} {(sign > 0 ? "+" : "-")}std", SeriesChartType.Line, Color.FromArgb(140, color), false);
                    band.BorderWidth = 1;
                    band.BorderDashStyle = ChartDashStyle.Dash;
                    for (int k = 0; k < points.Count && k < data.Stddev.Length; k++)
                    {
                        if (data.Stddev[k] != null) band.Points.AddXY(points[k].X, points[k].Y + sign * data.Stddev[k].Y);
                    }
                }
            }
            return Save(chart, fileName);
        }

        /// <summary>
        /// The attackers around the target on a polar chart: for every frame both tracks share, the
        /// attacker's bearing (0° up, clockwise) and distance from the target, when within
        /// maxAttackDistance µm.
        /// </summary>
        public string CreateRadarChart(ChemotaxisTrackRecording rec, ChemotaxisTrackRecording.TrackCell target, ChemotaxisTrackRecording.TrackCell[] attackers, int cellId, double maxAttackDistance, string imagesFolder)
        {
            using var chart = NewChart($"Effector Cells around Target {cellId} - {rec.WellName}", "", "µm", 700, 700, true);
            chart.ChartAreas[0].AxisY.Minimum = 0;
            chart.ChartAreas[0].AxisY.Maximum = maxAttackDistance > 0 ? maxAttackDistance : double.NaN;
            chart.ChartAreas[0].AxisX.Interval = 45;
            double mpp = ExperimentSet.MicronsPerPixel;
            int i = 0;
            foreach (var attacker in attackers.Where(a => a?.Positions != null))
            {
                var series = AddSeries(chart, $"Effector {attacker.Id}", SeriesChartType.Polar, ColorAt(i++), true);
                series["PolarDrawingStyle"] = "Marker";
                for (int k = 0; k < attacker.Positions.Length; k++)
                {
                    int f = attacker.StartFrame + k - target.StartFrame;
                    if (attacker.Positions[k] == null || target.Positions == null || f < 0 || f >= target.Positions.Length || target.Positions[f] == null) continue;
                    double dx = (attacker.Positions[k].X - target.Positions[f].X) * mpp, dy = (attacker.Positions[k].Y - target.Positions[f].Y) * mpp;
                    double distance = Math.Sqrt(dx * dx + dy * dy);
                    if (maxAttackDistance > 0 && distance > maxAttackDistance) continue;
                    double bearing = (Math.Atan2(dx, -dy) * 180 / Math.PI + 360) % 360;
                    series.Points.AddXY(bearing, distance);
                }
            }
            return Save(chart, string.Format("radar_target_{0}_{1}.png", cellId, WellFileName(rec)), imagesFolder);
        }

        // ----- helpers -----

        private Color ColorAt(int index) => SeriesColors[(FirstColorIndex + index) % SeriesColors.Length];

        private Chart NewChart(string title, string xAxisTitle, string yAxisTitle, int width, int height, bool legend)
        {
            // One legend row (about 20 px) per 90 characters of legend text.
            var chart = new Chart { Width = width, Height = height + (legend ? 20 * (CustomLegendHeight / 90) : 0) };
            var area = new ChartArea("Default");
            area.AxisX.Title = xAxisTitle;
            area.AxisY.Title = yAxisTitle;
            area.AxisX.TitleFont = area.AxisY.TitleFont = new Font("Arial", 12, FontStyle.Bold);
            area.AxisX.MajorGrid.LineColor = area.AxisY.MajorGrid.LineColor = Color.LightGray;
            area.AxisX.MajorGrid.LineDashStyle = area.AxisY.MajorGrid.LineDashStyle = ChartDashStyle.Dot;
            chart.ChartAreas.Add(area);
            chart.Titles.Add(new Title { Text = title, Font = new Font("Arial", 14, FontStyle.Bold), Alignment = ContentAlignment.TopCenter });
            if (legend)
            {
                chart.Legends.Add(new Legend { Docking = Docking.Bottom, Alignment = StringAlignment.Center, LegendStyle = LegendStyle.Row, Font = new Font("Arial", 10f), MaximumAutoSize = 40f });
            }
            return chart;
        }

        private static Series AddSeries(Chart chart, string name, SeriesChartType type, Color color, bool inLegend)
        {
            // Chart series names must be unique; repeated names get a counter.
            string unique = name;
            for (int n = 2; chart.Series.IndexOf(unique) >= 0; n++) unique = $"{name} ({n})";
            var series = new Series(unique) { ChartType = type, Color = color, BorderWidth = 2, MarkerSize = 8, LegendText = name, IsVisibleInLegend = inLegend };
            if (type == SeriesChartType.Point) series.MarkerStyle = MarkerStyle.Circle;
            chart.Series.Add(series);
            return series;
        }

        private static void AddSegment(Chart chart, Color color, double x1, double y1, double x2, double y2)
        {
            var segment = AddSeries(chart, "error", SeriesChartType.Line, color, false);
            segment.Points.AddXY(x1, y1);
            segment.Points.AddXY(x2, y2);
        }

        /// <summary>Both axes from -extent to +extent, so the origin sits in the middle.</summary>
        private static void SetSquareRange(Chart chart, double extent)
        {
            double power = Math.Pow(10, Math.Floor(Math.Log10(extent)));
            double m = Math.Ceiling(extent * 1.05 / power * 2) * power / 2;
            foreach (var axis in new[] { chart.ChartAreas[0].AxisX, chart.ChartAreas[0].AxisY })
            {
                axis.Minimum = -m;
                axis.Maximum = m;
            }
        }

        private IEnumerable<ChemotaxisTrackRecording.TrackCell> ValidCells(ChemotaxisTrackRecording rec) =>
            (rec.Cells ?? Array.Empty<ChemotaxisTrackRecording.TrackCell>()).Where(c => c?.Positions != null && c.Positions.Length > 0 && c.Positions[0] != null);

        /// <summary>A position relative to the cell's first one, in µm, y upward.</summary>
        private (double X, double Y) FromStart(ChemotaxisTrackRecording.TrackCell cell, ChemotaxisTrackRecording.TrackPointF p) =>
            ((p.X - cell.Positions[0].X) * ExperimentSet.MicronsPerPixel, -(p.Y - cell.Positions[0].Y) * ExperimentSet.MicronsPerPixel);

        private static string WellFileName(TrackRecording rec)
        {
            string name = string.IsNullOrEmpty(rec.WellName) ? rec.WellId ?? "well" : rec.WellName;
            return string.Concat(name.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) || ch == '\\' ? '_' : ch));
        }

        private string FileName(string name) => FileNamePrefix + name;

        private string Save(Chart chart, string name, string? folder = null)
        {
            folder ??= ImagesFolder;
            Directory.CreateDirectory(folder);
            string path = Path.Combine(folder, FileName(name));
            chart.SaveImage(path, ChartImageFormat.Png);
            return path;
        }
    }
}
