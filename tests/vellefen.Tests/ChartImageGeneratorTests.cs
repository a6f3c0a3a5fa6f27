/*
 * Renders a line chart and a column chart with ChartImageGenerator.RenderCharts into a fresh
 * folder, then checks the returned PNG paths, the image sizes, how many pixels carry each series
 * colour and the debug text files written beside each image. In both charts the first series is
 * expected in blue and the second in red.
 */
using System.Drawing;
using Xunit;

namespace vellefen.Tests;

public class ChartImageGeneratorTests
{
    /// <summary>
    /// Each tuple becomes one point; a null Name is passed on as null, so the line chart's points
    /// have no names while each column point is named after its well.
    /// </summary>
    private static ChartData.ChartDataSeries Series(string name, params (double X, double Y, string? Name)[] points) =>
        new() { Name = name, DataPoints = points.Select(p => new ChartData.ChartDataPoint { X = p.X, Y = p.Y, Name = p.Name! }).ToArray() };

    /// <summary>
    /// Counts only exact ARGB matches, so anti-aliased edge pixels of a line or bar are not
    /// counted.
    /// </summary>
    private static int PixelsOf(Bitmap bitmap, Color color)
    {
        int count = 0;
        for (int y = 0; y < bitmap.Height; y++)
            for (int x = 0; x < bitmap.Width; x++)
                if (bitmap.GetPixel(x, y).ToArgb() == color.ToArgb()) count++;
        return count;
    }

    [Fact]
    public void RenderCharts_DrawsALineAndAColumnChartWithTheirSeriesColoursAndWritesTheirDebugFiles()
    {
        var folder = TestImages.NewFolder("charts");
        var line = new ChartInfo(new ChartData(new List<ChartData.ChartDataSeries>
        {
            Series("A1", (0, 3, null), (1, 5, null), (2, 4, null)),
            Series("B1", (0, 1, null), (1, 2, null), (2, 6, null)),
        }), "Loops over time") { Type = ChartInfo.ChartType.Line, XAxisTitle = "minutes", YAxisTitle = "Loops", LegendVisible = false, Width = 400, Height = 300 };
        var column = new ChartInfo(new ChartData(new List<ChartData.ChartDataSeries>
        {
            Series("A1", (0, 9, "A1")),
            Series("B1", (1, 7, "B1")),
        }), "Loop Count") { Type = ChartInfo.ChartType.Column, XAxisTitle = "Wells", YAxisTitle = "Loops", LegendVisible = false, FileNamePrefix = "border-excluded" };

        var paths = ChartImageGenerator.RenderCharts(new List<ChartInfo> { line, column }, folder);

        // File names are the chart title with spaces turned to underscores, and FileNamePrefix
        // joined by an underscore when set: "Loop Count" with "border-excluded" gives
        // "border-excluded_Loop_Count.png".
        Assert.Equal(new[] { Path.Combine(folder, "Loops_over_time.png"), Path.Combine(folder, "border-excluded_Loop_Count.png") }, paths);
        using (var lineImage = new Bitmap(paths[0]))
        {
            Assert.Equal((400, 300), (lineImage.Width, lineImage.Height));
            Assert.True(PixelsOf(lineImage, Color.Blue) > 100);
            Assert.True(PixelsOf(lineImage, Color.Red) > 100);
        }
        using (var columnImage = new Bitmap(paths[1]))
        {
            // The column chart sets no Width or Height, so 800 by 600 is the size it gets without
            // them.
            Assert.Equal((800, 600), (columnImage.Width, columnImage.Height));
            // Two bars, each a solid block of its series colour.
            Assert.True(PixelsOf(columnImage, Color.Blue) > 5000);
            Assert.True(PixelsOf(columnImage, Color.Red) > 5000);
        }

        var lineDebug = File.ReadAllText(Path.Combine(folder, "Loops_over_time_debug.txt"));
        // The line chart sets no axis range, so its X axis reports NaN bounds and a zero
        // (automatic) interval.
        Assert.Contains("AxisX Title: minutes, Min: NaN, Max: NaN, Interval: 0", lineDebug);
        Assert.Contains("Series: B1, ChartType: Line, Color: Color [Red], Legend: B1", lineDebug);
        Assert.Contains("Point 2: X=2, Y=6", lineDebug);
        // Named columns stand on a category axis, one slot per well, and carry the name as their label.
        var columnDebug = File.ReadAllText(Path.Combine(folder, "border-excluded_Loop_Count_debug.txt"));
        // Two named columns at X 0 and 1 get one slot each with half a slot of margin on both
        // sides: -0.5 to 1.5, interval 1.
        Assert.Contains("AxisX Title: Wells, Min: -0.5, Max: 1.5, Interval: 1", columnDebug);
        Assert.Contains("Point 0: X=1, Y=7, AxisLabel=, Label=B1", columnDebug);
    }
}
