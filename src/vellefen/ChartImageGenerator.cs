/*
 * Renders each ChartInfo in a list to a PNG image with the WinForms chart control, writes a
 * plain-text dump of the built chart beside it, and returns the PNG paths. For each chart it
 * builds one chart area, a title and an optional legend, then adds one series per visible series,
 * cycling colors and marker shapes. Column and Bar charts with any non-blank category or point
 * name use a discrete X axis. In that case a dictionary from X value to label collects category
 * labels while points are added, and afterwards drives the axis range and the on-bar labels that
 * replace the hidden axis labels.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms.DataVisualization.Charting;
using System.Drawing;

namespace vellefen
{
    public static class ChartImageGenerator
    {
        /// <summary>
        /// Returns an empty list without creating the folder when the input is null or empty; null
        /// entries are skipped and produce no file. Charts with the same sanitized name overwrite
        /// each other's image and debug file, yet each path is still added, so the list can hold
        /// duplicates.
        /// </summary>
        public static List<string> RenderCharts(List<ChartInfo> chartInfos, string outputFolder)
        {
            List<string> renderedFilePaths = new List<string>();

            if (chartInfos == null || chartInfos.Count == 0)
            {
                return renderedFilePaths;
            }

            Directory.CreateDirectory(outputFolder);

            // Series take color and marker from their position among visible series, wrapping with
            // modulo: the 13th visible series reuses Blue and the 10th reuses Circle, so a color
            // and marker pairing repeats only every 36 series.
            Color[] colors = new Color[] { Color.Blue, Color.Red, Color.Green, Color.Orange, Color.Purple, Color.Brown, Color.Cyan, Color.Magenta, Color.Yellow, Color.Black, Color.DarkGray, Color.Teal };
            MarkerStyle[] markerStyles = new MarkerStyle[] { MarkerStyle.Circle, MarkerStyle.Square, MarkerStyle.Triangle, MarkerStyle.Cross, MarkerStyle.Star4, MarkerStyle.Diamond, MarkerStyle.Star5, MarkerStyle.Star6, MarkerStyle.Star10 };

            foreach (var chartInfo in chartInfos)
            {
                if (chartInfo == null)
                {
                    continue;
                }

                // Zero or negative sizes fall back to 800 by 600 pixels.
                int width = chartInfo.Width > 0 ? chartInfo.Width : 800;
                int height = chartInfo.Height > 0 ? chartInfo.Height : 600;

                using (var chart = new System.Windows.Forms.DataVisualization.Charting.Chart
                {
                    Width = width,
                    Height = height
                })
                {
                    var chartArea = new ChartArea("Default");
                    ConfigureAxes(chartArea, chartInfo);
                    chart.ChartAreas.Add(chartArea);

                    // Non-null only when ShouldUseDiscreteAxis holds; this dictionary both records
                    // the first label seen for each X value and signals discrete mode to the later
                    // steps.
                    Dictionary<double, string>? categoryLabels = ShouldUseDiscreteAxis(chartInfo) ? new Dictionary<double, string>() : null;
                    // Counts the distinct X values labelled so far, so the n-th new category can
                    // fall back to the n-th entry of Data.Categories.
                    int fallbackCategoryIndex = 0;
                    // True exactly when categoryLabels is non-null, since both checks accept only
                    // Column and Bar.
                    bool overlayCategoryLabels = ShouldOverlayCategoryLabels(chartInfo, categoryLabels);

                    string titleText = string.IsNullOrWhiteSpace(chartInfo.Title) ? "Chart" : chartInfo.Title;
                    var titleElement = new System.Windows.Forms.DataVisualization.Charting.Title
                    {
                        Text = titleText,
                        Font = new Font("Arial", 16, FontStyle.Bold),
                        Alignment = ContentAlignment.TopCenter
                    };
                    chart.Titles.Add(titleElement);

                    System.Windows.Forms.DataVisualization.Charting.Legend? legend = null;
                    if (chartInfo.LegendVisible)
                    {
                        legend = new System.Windows.Forms.DataVisualization.Charting.Legend();
                        ConfigureLegendStyle(legend);
                        chart.Legends.Add(legend);
                    }

                    int colorIndex = 0;

                    // A chart with no Data or no series still gets an image with its title, axes
                    // and an empty plot.
                    if (chartInfo.Data?.Series != null)
                    {
                        foreach (var seriesInfo in chartInfo.Data.Series)
                        {
                            if (seriesInfo == null || !seriesInfo.Visible)
                            {
                                continue;
                            }

                            var markerStyle = markerStyles[colorIndex % markerStyles.Length];
                            // Column and Bar series get no markers and show their values as point
                            // labels; every other type draws markers of size 8.
                            bool isMarkerChart = chartInfo.Type != ChartInfo.ChartType.Column && chartInfo.Type != ChartInfo.ChartType.Bar;

                            var series = new Series(seriesInfo.Name ?? $"Series{colorIndex}")
                            {
                                ChartType = ConvertChartType(chartInfo.Type),
                                BorderWidth = 2,
                                Color = colors[colorIndex % colors.Length],
                                LegendText = seriesInfo.Name ?? $"Series{colorIndex}",
                                MarkerStyle = isMarkerChart ? markerStyle : MarkerStyle.None,
                                MarkerSize = isMarkerChart ? 8 : 0,
                                IsValueShownAsLabel = chartInfo.Type == ChartInfo.ChartType.Column || chartInfo.Type == ChartInfo.ChartType.Bar
                            };

                            // These custom properties are set as strings, and the legend marker
                            // repeats the style chosen for the series, even for Column and Bar,
                            // whose points carry no markers.
                            if (chartInfo.LegendVisible)
                            {
                                series.IsVisibleInLegend = true;
                                series["LegendDrawingStyle"] = "Marker";
                                series["LegendMarkerStyle"] = markerStyle.ToString();
                                series["LegendMarkerSize"] = "10";
                                series["LegendMarkerColor"] = ColorTranslator.ToHtml(series.Color);
                            }
                            else
                            {
                                series.IsVisibleInLegend = false;
                            }

                            if (seriesInfo.DataPoints != null)
                            {
                                foreach (var point in seriesInfo.DataPoints.Where(p => p != null && p.Visible))
                                {
                                    if (categoryLabels != null)
                                    {
                                        var dataPoint = new DataPoint(point.X, point.Y);

                                        // An unnamed point reuses the label already stored for its
                                        // X value, so later series share the first series'
                                        // category text; otherwise ResolveCategoryLabel decides,
                                        // preferring the point's own name. Example: series A names
                                        // X=1 "North", so series B's unnamed point at X=1 also
                                        // gets "North".
                                        string? resolvedLabel = string.IsNullOrWhiteSpace(point.Name) && categoryLabels.TryGetValue(dataPoint.XValue, out var mappedLabel)
                                            ? mappedLabel
                                            : ResolveCategoryLabel(point, chartInfo, dataPoint.XValue, fallbackCategoryIndex);
                                        if (!string.IsNullOrWhiteSpace(resolvedLabel))
                                        {
                                            string effectiveLabel = resolvedLabel;
                                            if (overlayCategoryLabels)
                                            {
                                                ApplyCategoryLabelOverlay(dataPoint, effectiveLabel, chartInfo.Type);
                                            }
                                            else
                                            {
                                                dataPoint.AxisLabel = effectiveLabel;
                                            }

                                            // Only the first label per X value is stored, and only
                                            // a new X value advances fallbackCategoryIndex. A
                                            // later named point at the same X shows its own name
                                            // but doesn't replace the stored one. Points whose
                                            // label resolves to blank are still plotted but never
                                            // enter the dictionary.
                                            if (!categoryLabels.ContainsKey(dataPoint.XValue))
                                            {
                                                categoryLabels.Add(dataPoint.XValue, effectiveLabel);
                                                fallbackCategoryIndex++;
                                            }
                                        }

                                        series.Points.Add(dataPoint);
                                    }
                                    else
                                    {
                                        // Outside discrete mode, points are added as plain X/Y
                                        // pairs with no labels.
                                        series.Points.AddXY(point.X, point.Y);
                                    }
                                }
                            }

                            chart.Series.Add(series);
                            colorIndex++;
                        }
                    }

                    // Must run after all points are added, because the axis range comes from the
                    // collected X values.
                    ApplyDiscreteAxisFormatting(chart, chartInfo, categoryLabels);

                    if (overlayCategoryLabels)
                    {
                        SuppressAxisLabelsForOverlay(chart);
                    }

                    // The base name is the title with spaces turned into underscores, or "chart"
                    // when the title is blank, preceded by FileNamePrefix and an underscore when a
                    // prefix is given.
                    string baseFileName = string.IsNullOrWhiteSpace(chartInfo.Title) ? "chart" : chartInfo.Title.Replace(" ", "_");
                    if (!string.IsNullOrWhiteSpace(chartInfo.FileNamePrefix))
                    {
                        baseFileName = chartInfo.FileNamePrefix.Replace(" ", "_") + "_" + baseFileName;
                    }
                    // Every character that is invalid in a file name becomes an underscore, after
                    // spaces have already become underscores; e.g. prefix "Q1 Sales" and title
                    // "Rev/Cost" give "Q1_Sales_Rev_Cost".
                    string safeName = string.Concat(baseFileName.Select(ch => Path.GetInvalidFileNameChars().Contains(ch) ? '_' : ch));

                    // The debug text is written before the image is saved, and any failure while
                    // writing it is swallowed, so it never stops the PNG.
                    WriteChartDebugFile(chartInfo, chart, outputFolder, safeName);

                    string filePath = Path.Combine(outputFolder, safeName + ".png");

                    chart.SaveImage(filePath, ChartImageFormat.Png);

                    renderedFilePaths.Add(filePath);
                }
            }

            return renderedFilePaths;
        }

        /// <summary>
        /// Blank axis titles default to "X Axis" and "Value"; both axes get bold 12-point Arial
        /// titles and dotted light-gray major grid lines.
        /// </summary>
        private static void ConfigureAxes(ChartArea chartArea, ChartInfo chartInfo)
        {
            chartArea.AxisX.Title = string.IsNullOrWhiteSpace(chartInfo.XAxisTitle) ? "X Axis" : chartInfo.XAxisTitle;
            chartArea.AxisY.Title = string.IsNullOrWhiteSpace(chartInfo.YAxisTitle) ? "Value" : chartInfo.YAxisTitle;
            chartArea.AxisX.TitleFont = new Font("Arial", 12, FontStyle.Bold);
            chartArea.AxisY.TitleFont = new Font("Arial", 12, FontStyle.Bold);

            // Add grid lines for better readability and visual structure
            chartArea.AxisX.MajorGrid.LineColor = System.Drawing.Color.LightGray;
            chartArea.AxisX.MajorGrid.LineDashStyle = ChartDashStyle.Dot;
            chartArea.AxisY.MajorGrid.LineColor = System.Drawing.Color.LightGray;
            chartArea.AxisY.MajorGrid.LineDashStyle = ChartDashStyle.Dot;
        }

        /// <summary>
        /// Gives each integer-spaced category a one-unit slot. With X values 1, 2 and 5 the axis
        /// runs from 0.5 to 5.5, so the empty slots for 3 and 4 still take space. Does nothing
        /// outside discrete mode or when no label was collected.
        /// </summary>
        private static void ApplyDiscreteAxisFormatting(Chart chart, ChartInfo chartInfo, Dictionary<double, string>? categoryLabels)
        {
            if (chart == null || chartInfo == null || categoryLabels == null || categoryLabels.Count == 0)
            {
                return;
            }

            var orderedPositions = categoryLabels.Keys.OrderBy(x => x).ToList();
            if (orderedPositions.Count == 0)
            {
                return;
            }

            // For Bar the categories run along the vertical side of the image, but the category
            // axis is still AxisX, matching the overlay suppression below.
            var axis = chart.ChartAreas[0].AxisX;

            double minPosition = orderedPositions.First();
            double maxPosition = orderedPositions.Last();

            // Sets a one-unit interval and turns off the axis margin, so the range ends exactly
            // half a unit beyond the outer categories.
            axis.Interval = 1;
            axis.IntervalOffset = 0.5;
            axis.Minimum = minPosition - 0.5;
            axis.Maximum = maxPosition + 0.5;
            axis.IsMarginVisible = false;
            axis.LabelStyle.Interval = 1;
            axis.LabelStyle.IntervalOffset = 0;
        }

        /// <summary>
        /// Discrete mode needs a Column or Bar chart plus at least one non-blank category name, or
        /// a non-blank point name in any series; hidden series and points count too, since this
        /// check ignores Visible.
        /// </summary>
        private static bool ShouldUseDiscreteAxis(ChartInfo chartInfo)
        {
            if (chartInfo == null)
            {
                return false;
            }

            bool supportsCategoryMapping = chartInfo.Type == ChartInfo.ChartType.Column || chartInfo.Type == ChartInfo.ChartType.Bar;
            if (!supportsCategoryMapping)
            {
                return false;
            }

            if (chartInfo.Data?.Categories?.Any(c => !string.IsNullOrWhiteSpace(c)) == true)
            {
                return true;
            }

            return chartInfo.Data?.Series?.Any(series => series?.DataPoints?.Any(pt => !string.IsNullOrWhiteSpace(pt?.Name)) == true) == true;
        }

        /// <summary>
        /// Picks a label in this order: the point's own name, then the category at the fallback
        /// index (the count of distinct X values already labelled), then the category at the X
        /// value rounded to an integer. Returns null if none is non-blank. Example: with categories
        /// ["A","B"], a first new X=7 that is unnamed gets "A". A third new X value of 1.4 finds
        /// index 2 out of range, so it uses index 1, "B". Math.Round rounds halves to even, so 2.5
        /// maps to index 2.
        /// </summary>
        private static string? ResolveCategoryLabel(ChartData.ChartDataPoint? point, ChartInfo chartInfo, double xValue, int fallbackIndex)
        {
            if (point != null)
            {
                if (!string.IsNullOrWhiteSpace(point.Name))
                {
                    return point.Name;
                }
            }

            var categories = chartInfo.Data?.Categories;
            if (categories == null || categories.Count == 0)
            {
                return null;
            }

            if (fallbackIndex >= 0 && fallbackIndex < categories.Count)
            {
                var labelAtIndex = categories[fallbackIndex];
                if (!string.IsNullOrWhiteSpace(labelAtIndex))
                {
                    return labelAtIndex;
                }
            }

            int categoryIndex = (int)Math.Round(xValue);
            if (categoryIndex >= 0 && categoryIndex < categories.Count)
            {
                var labelAtXValue = categories[categoryIndex];
                if (!string.IsNullOrWhiteSpace(labelAtXValue))
                {
                    return labelAtXValue;
                }
            }

            return null;
        }

        /// <summary>
        /// Maps the model's chart types to control types: Scatter becomes Point, Bullet becomes
        /// RangeBar, and any unlisted value falls back to Line.
        /// </summary>
        private static SeriesChartType ConvertChartType(ChartInfo.ChartType chartType)
        {
            return chartType switch
            {
                ChartInfo.ChartType.Column => SeriesChartType.Column,
                ChartInfo.ChartType.Bar => SeriesChartType.Bar,
                ChartInfo.ChartType.Bubble => SeriesChartType.Bubble,
                ChartInfo.ChartType.Donut => SeriesChartType.Doughnut,
                ChartInfo.ChartType.Radar => SeriesChartType.Radar,
                ChartInfo.ChartType.Scatter => SeriesChartType.Point,
                ChartInfo.ChartType.Bullet => SeriesChartType.RangeBar,
                ChartInfo.ChartType.Line => SeriesChartType.Line,
                _ => SeriesChartType.Line
            };
        }

        private static bool ShouldOverlayCategoryLabels(ChartInfo chartInfo, Dictionary<double, string>? categoryLabels)
        {
            if (chartInfo == null || categoryLabels == null)
            {
                return false;
            }

            return chartInfo.Type == ChartInfo.ChartType.Column || chartInfo.Type == ChartInfo.ChartType.Bar;
        }

        /// <summary>
        /// Moves the category text off the axis and onto the bar itself as a black, unrotated label
        /// on a transparent background. The LabelStyle custom property places it at Right for Bar
        /// and Top for Column.
        /// </summary>
        private static void ApplyCategoryLabelOverlay(DataPoint dataPoint, string labelText, ChartInfo.ChartType chartType)
        {
            dataPoint.AxisLabel = string.Empty;
            dataPoint.Label = labelText;
            dataPoint.LabelForeColor = Color.Black;
            dataPoint.LabelBackColor = Color.Transparent;
            dataPoint.LabelAngle = 0;

            string alignment = chartType == ChartInfo.ChartType.Bar ? "Right" : "Top";

            dataPoint["LabelStyle"] = alignment;
        }

        /// <summary>
        /// Hides the AxisX labels and tick marks, which for Bar charts sit on the vertical side,
        /// because the category names are drawn on the points instead.
        /// </summary>
        private static void SuppressAxisLabelsForOverlay(Chart chart)
        {
            if (chart.ChartAreas.Count == 0)
            {
                return;
            }

            var axis = chart.ChartAreas[0].AxisX;
            axis.LabelStyle.Enabled = false;
            axis.MajorTickMark.Enabled = false;
        }

        /// <summary>
        /// Docks the legend below the chart area, centered, in a wide row layout capped by
        /// MaximumAutoSize at 65 percent of the chart, with a transparent background and 10-point
        /// Arial text.
        /// </summary>
        private static void ConfigureLegendStyle(System.Windows.Forms.DataVisualization.Charting.Legend legend)
        {
            legend.Docking = System.Windows.Forms.DataVisualization.Charting.Docking.Bottom;
            legend.Alignment = System.Drawing.StringAlignment.Center;
            legend.IsDockedInsideChartArea = false;
            legend.LegendStyle = System.Windows.Forms.DataVisualization.Charting.LegendStyle.Row;
            legend.TableStyle = System.Windows.Forms.DataVisualization.Charting.LegendTableStyle.Wide;
            legend.MaximumAutoSize = 65f;
            legend.BackColor = Color.Transparent;
            legend.Font = new Font("Arial", 10f);
            legend.Position.Auto = true;
            legend.ItemColumnSpacing = 8;
            legend.Enabled = true;
        }

        /// <summary>
        /// Writes the title, type, legend flag, the first area's axis settings and every point's X
        /// value, first Y value, axis label and label to a "_debug.txt" file next to the image.
        /// </summary>
        private static void WriteChartDebugFile(ChartInfo chartInfo, Chart chart, string outputFolder, string safeName)
        {
            try
            {
                var lines = new StringBuilder();
                lines.AppendLine($"Title: {chartInfo.Title}");
                lines.AppendLine($"ChartType: {chartInfo.Type}");
                lines.AppendLine($"LegendVisible: {chartInfo.LegendVisible}");
                if (chart.ChartAreas.Count > 0)
                {
                    var area = chart.ChartAreas[0];
                    lines.AppendLine($"AxisX Title: {area.AxisX.Title}, Min: {area.AxisX.Minimum}, Max: {area.AxisX.Maximum}, Interval: {area.AxisX.Interval}");
                    lines.AppendLine($"AxisY Title: {area.AxisY.Title}, Min: {area.AxisY.Minimum}, Max: {area.AxisY.Maximum}, Interval: {area.AxisY.Interval}");
                }

                foreach (Series series in chart.Series)
                {
                    lines.AppendLine($"Series: {series.Name}, ChartType: {series.ChartType}, Color: {series.Color}, Legend: {series.LegendText}");
                    int index = 0;
                    foreach (DataPoint point in series.Points)
                    {
                        // A point without Y values is reported as NaN rather than throwing.
                        double axisValue = point.YValues.Length > 0 ? point.YValues[0] : double.NaN;
                        lines.AppendLine($"  Point {index}: X={point.XValue}, Y={axisValue}, AxisLabel={point.AxisLabel}, Label={point.Label}");
                        index++;
                    }
                }

                var debugPath = Path.Combine(outputFolder, safeName + "_debug.txt");
                File.WriteAllText(debugPath, lines.ToString());
            }
            catch
            {
                // Ignore debug write errors; chart rendering is primary.
            }
        }
    }
}
