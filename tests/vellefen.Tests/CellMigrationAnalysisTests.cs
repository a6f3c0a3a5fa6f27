/*
 * Runs AnalyzeCellMigration end to end on synthetic frames and videos made by TestImages, then
 * checks the files it writes to the output folder. RunOnMovingCells builds settings for well B2,
 * runs AnalyzeFolder and returns the settings so each test can find its outputs. The tests cover
 * chemotaxis metric values, CSV output that does not depend on culture, and separate outputs for
 * each video when the input folder holds several.
 */
using System.Globalization;
using OpenCvSharp;
using Xunit;

namespace vellefen.Tests;

public class CellMigrationAnalysisTests
{
    /// <summary>Runs the cell migration analyser on ten frames of four cells that move 4 px down per frame, or on the given input folder.</summary>
    public static AnalyzeCellMigration.AnalyzeCellMigrationSetting RunOnMovingCells(AssayType assay, string? input = null)
    {
        if (input == null)
        {
            input = TestImages.NewFolder("cells-in");
            // Cell c starts at x = 50 + 50c, y = 60 and moves 4 px per frame, so by frame 9 it is
            // 9 × 4 = 36 px below its start. That is the 36.00 the chemotaxis test expects for
            // centre of mass and accumulated distance.
            TestImages.WriteCellFrames(input, frames: 10, cells: 4, (c, f) => new Point(50 + c * 50, 60 + f * 4));
        }
        var output = TestImages.NewFolder("cells-out");
        var settings = new AnalyzeCellMigration.AnalyzeCellMigrationSetting
        {
            WellID = 1,
            WellName = "B2",
            AnalysisType = assay,
            ModelPath = TestImages.CellModel,
            InputImageFolder = input,
            OutputImageAnalysisFolder = output,
            OutputXmlPath = Path.Combine(output, "B2.xml"),
        };
        new AnalyzeCellMigration(settings, true).AnalyzeFolder();
        return settings;
    }

    [Fact]
    public void AnalyzeFolder_TracksMovingCellsAndWritesChemotaxisMetricsAndPlots()
    {
        var output = RunOnMovingCells(AssayType.Chemotaxis).OutputImageAnalysisFolder;

        // 4 cells x 10 frames, every cell 9 steps of 4 px straight towards the reservoir.
        Assert.Equal(41, File.ReadAllLines(Path.Combine(output, "ibidi_tracks.txt")).Length);
        var summary = File.ReadAllText(Path.Combine(output, "chemotaxis_summary.txt"));
        // yFMI is 1.000 because every step lies straight along y, with no x drift.
        Assert.Contains("FMI Parallel (yFMI):        1.000", summary);
        Assert.Contains("Center of Mass Y:           36.00 µm", summary);
        Assert.Contains("Mean Accumulated Distance: 36.00 µm", File.ReadAllText(Path.Combine(output, "migration_summary.txt")));
        Assert.True(File.Exists(Path.Combine(output, "chemotaxis_metrics.csv")));
        Assert.True(File.Exists(Path.Combine(output, "migration_metrics.csv")));
        Assert.True(new FileInfo(Path.Combine(output, "annotated_tracks.mp4")).Length > 0);
        Assert.Equal(10, Directory.GetFiles(Path.Combine(output, "ibidi_plots"), "*.png").Length);
    }

    [Fact]
    public void AnalyzeFolder_UnderADecimalCommaCulture_WritesMetricsRowsWithTheHeadersColumns()
    {
        var culture = CultureInfo.CurrentCulture;
        // de-DE writes decimals with a comma, so any number formatted with the current culture
        // would split into extra comma-separated fields. The finally block restores the culture so
        // other tests are unaffected.
        CultureInfo.CurrentCulture = new CultureInfo("de-DE");
        try
        {
            var output = RunOnMovingCells(AssayType.Chemotaxis).OutputImageAnalysisFolder;

            foreach (var file in new[] { "chemotaxis_metrics.csv", "migration_metrics.csv" })
            {
                var rows = File.ReadAllLines(Path.Combine(output, file)).Select(line => line.Split(',')).ToList();
                // Every data row must have as many fields as the header row, and every field must
                // parse as an invariant-culture double.
                Assert.All(rows.Skip(1), row => Assert.Equal(rows[0].Length, row.Length));
                Assert.All(rows.Skip(1).SelectMany(row => row), cell => double.Parse(cell, CultureInfo.InvariantCulture));
            }
        }
        finally
        {
            CultureInfo.CurrentCulture = culture;
        }
    }

    [Fact]
    public void AnalyzeFolder_TwoVideos_KeepsEachVideosAnnotatedAndPlotVideo()
    {
        var input = TestImages.NewFolder("videos-in");
        // The two videos have different frame counts (6 and 4), so a plot video that mixed frames
        // from both would fail the FrameCount check.
        var videos = new[] { ("a", 6), ("b", 4) };
        foreach (var (name, frames) in videos)
        {
            var stills = TestImages.NewFolder("video-frames");
            TestImages.WriteCellFrames(stills, frames, cells: 3, (c, f) => new Point(50 + c * 50, 60 + f * 4));
            using var writer = new VideoWriter(Path.Combine(input, name + ".mp4"), FourCC.FromString("mp4v"), 5, new Size(256, 256));
            // Stills are written in sorted filename order at 5 fps, which keeps the frames in
            // sequence inside the video.
            foreach (var still in Directory.GetFiles(stills).Order())
            {
                using var frame = Cv2.ImRead(still);
                writer.Write(frame);
            }
        }

        // Passing the input folder makes RunOnMovingCells skip writing its default frames.
        var output = RunOnMovingCells(AssayType.Chemotaxis, input).OutputImageAnalysisFolder;

        // Each video's plot video holds its own frames only.
        foreach (var (name, frames) in videos)
        {
            Assert.True(new FileInfo(Path.Combine(output, $"annotated_tracks_{name}.mp4")).Length > 0, name);
            using var plots = new VideoCapture(Path.Combine(output, $"ibidi_trajectory_plot_{name}.mp4"));
            Assert.Equal(frames, plots.FrameCount);
        }
    }
}
