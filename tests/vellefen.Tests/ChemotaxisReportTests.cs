using System.Globalization;
using System.IO.Compression;
using OpenCvSharp;
using Xunit;
using static vellefen.ChemotaxisTrackRecording;

namespace vellefen.Tests;

/// <summary>
/// The chemotaxis-family reports (full chemotaxis, T-cell attack, CRN1, grid fluorescence) run
/// through GenericReport.Create on tracking files written by XMLChemotaxisTrackingFile, and the
/// rules of MakeReportCharts they draw with. Positions are in pixels at 2 µm per pixel.
/// </summary>
public class ChemotaxisReportTests
{
    /// <summary>One cell's track: its positions from its start frame on, in pixels.</summary>
    private sealed record Track(int Id, int Start, (float X, float Y)[] At, string Type = "UNDEFINED", int DeadFrom = int.MaxValue);

    /// <summary>Writes folder/well/tracks.xml through the library's XMLChemotaxisTrackingFile and returns its path.</summary>
    private static string WriteTracks(string folder, string well, int frames, params Track[] tracks)
    {
        var file = new XMLChemotaxisTrackingFile();
        file.cellTracks.Version = "2.0";
        file.cellTracks.ImageResolutionW = file.cellTracks.ImageResolutionH = 256;
        file.cellTracks.MicronsPerPixel = 2;
        file.cellTracks.SecondsBetweenFrames = 60;
        file.cellTracks.TotalFrames = frames;
        file.cellTracks.TotalCells = tracks.Length;
        file.cellTracks.Cells = tracks.Select(t => new XMLChemotaxisTrackingFile.Cell
        {
            CellID = t.Id, cellType = t.Type, StartFrame = t.Start, TotalFrames = t.At.Length,
            Frames = t.At.Select((p, k) => new XMLChemotaxisTrackingFile.CellFrame
            {
                FrameIndex = t.Start + k, Position = new Point3D(p.X, p.Y, 0), isDead = t.Start + k >= t.DeadFrom,
            }).ToArray(),
        }).ToArray();
        for (int f = 0; f < frames; f++) file.ChemoRecording.ChemotaxisFrames.Add(new XMLChemotaxisTrackingFile.ChemotaxisFrameData { frameIndex = f });
        Directory.CreateDirectory(Path.Combine(folder, well));
        var path = Path.Combine(folder, well, "tracks.xml");
        file.Save(path);
        return path;
    }

    /// <summary>A start position and the steps taken from it, one per frame.</summary>
    private static (float, float)[] Steps(float x, float y, params (float Dx, float Dy)[] steps)
    {
        var list = new List<(float, float)> { (x, y) };
        foreach (var (dx, dy) in steps) list.Add((x += dx, y += dy));
        return list.ToArray();
    }

    private static (float, float)[] Still(float x, float y, int frames) => Enumerable.Repeat((x, y), frames).ToArray();

    private static ExperimentSettings Experiment(AssayType assay, string description, double secondsPerFrame, double intervalSeconds, params string[] xmlPaths) => new()
    {
        AssayType = assay, Description = description, MicronsPerPixel = 2, SecondsPerFrame = secondsPerFrame, EvaluationIntervalSeconds = intervalSeconds,
        WellSettings = xmlPaths.Select((p, i) => new WellSettings { Id = $"w{i}", Name = Path.GetFileName(Path.GetDirectoryName(p))!, OutputXmlPath = p }).ToList(),
    };

    /// <summary>
    /// Runs the report through GenericReport.Create into folder/report and returns its images
    /// folder. The report's "\\" paths make that folder "report\images" beside "report" here.
    /// </summary>
    private static string Run(GenericReport report, ExperimentSettings experiment, string folder)
    {
        Directory.CreateDirectory(Path.Combine(folder, "report"));
        report.Create(experiment, Path.Combine(folder, "download"), Path.Combine(folder, "report"), "report");
        return Path.Combine(folder, "report") + "\\images";
    }

    /// <summary>The entries of the report's csv_data.zip (written as "images\csv_data.zip"), by name.</summary>
    private static Dictionary<string, string> CsvZip(string images)
    {
        using var zip = ZipFile.OpenRead(images + "\\csv_data.zip");
        return zip.Entries.ToDictionary(e => e.Name, e => new StreamReader(e.Open()).ReadToEnd());
    }

    /// <summary>A CSV table's cells, quotes removed.</summary>
    private static string[][] Rows(string csv) =>
        csv.TrimStart('\uFEFF').Split("\r\n", StringSplitOptions.RemoveEmptyEntries).Select(l => l.Split(',').Select(c => c.Trim('"')).ToArray()).ToArray();

    /// <summary>The numbers of one row (by its first cell) of a table written with the current culture.</summary>
    private static double[] Row(string csv, string label) =>
        Rows(csv).Single(r => r[0] == label).Skip(1).Select(c => double.Parse(c, CultureInfo.CurrentCulture)).ToArray();

    /// <summary>One well's column of a table: the numbers under the first row that names the well.</summary>
    private static double[] Column(string csv, string well)
    {
        var rows = Rows(csv);
        int header = Array.FindIndex(rows, r => r.Contains(well)), column = Array.IndexOf(rows[header], well);
        return rows.Skip(header + 1).Select(r => double.Parse(r[column], CultureInfo.CurrentCulture)).ToArray();
    }

    private static void AssertNumbers(double[] expected, double[] actual)
    {
        Assert.Equal(expected.Length, actual.Length);
        for (int i = 0; i < expected.Length; i++) Assert.Equal(expected[i], actual[i], 6);
    }

    private static void AssertPng(string path, int width, int height)
    {
        using var image = Cv2.ImRead(path);
        Assert.False(image.Empty(), path);
        Assert.Equal((width, height), (image.Width, image.Height));
    }

    [Fact]
    public void FullChemotaxisReport_Create_WritesMigrationIndicesSpeedsDirectnessOfTheTracks_IbidiFilesChartsAndCsvZip()
    {
        // 5 frames, 60 s apart, 60 s intervals. Well A: a straight mover (4 steps of 3,4 px = 10 µm),
        // a zig-zag mover (4 steps of 10 µm, net 12 px = 24 µm along x) and a still cell. Well B: one
        // cell moving 5 px (10 µm) left per frame. Treatment group WELLA pools well A.
        var folder = TestImages.NewFolder("full-chemotaxis");
        var a = WriteTracks(folder, "wellA", 5,
            new Track(0, 0, Steps(10, 10, (3, 4), (3, 4), (3, 4), (3, 4))),
            new Track(1, 0, Steps(50, 50, (3, 4), (3, -4), (3, 4), (3, -4))),
            new Track(2, 0, Still(100, 100, 5)));
        var b = WriteTracks(folder, "wellB", 5, new Track(0, 0, Steps(80, 80, (-5, 0), (-5, 0), (-5, 0), (-5, 0))));
        var experiment = Experiment(AssayType.Chemotaxis, "TREATMENT_GROUP1=WELLA#REPORT-CREATE-MEAN-SQUARE-DISPLACEMENT-CHART", 60, 60, a, b);

        var images = Run(new FullChemotaxisReport(experiment), experiment, folder);

        var csv = CsvZip(images);
        Assert.Empty(Directory.GetFiles(images, "*.csv"));
        var summary = csv["Wells_summary.csv"];
        Assert.Equal(new[] { "Wells", "wellA", "wellB" }, Rows(summary)[0]);
        // FMI = net displacement / path: x (24/40 + 24/40 + 0)/3, y (32/40 + 0 + 0)/3; well B -40/40.
        AssertNumbers(new[] { 0.4, -1 }, Row(summary, "FMIx:"));
        AssertNumbers(new[] { 0.8 / 3, 0 }, Row(summary, "FMIy:"));
        // Centre of mass: mean end displacement, x (24 + 24 + 0)/3 µm, y (32 + 0 + 0)/3 µm.
        AssertNumbers(new[] { 16.0, -40 }, Row(summary, "CoMx (um)"));
        AssertNumbers(new[] { 32 / 3.0, 0 }, Row(summary, "CoMy (um)"));
        // Interval speeds of a mover: 10, 10, 10, 5 (the last step's time counts one frame more), 0
        // µm/min, mean 7; the still cell only counts with the non-moving cells: 70/15 µm/min.
        AssertNumbers(new[] { 7.0, 7 }, Row(summary, "Speed excluding non moving cells MEAN(um/min):"));
        AssertNumbers(new[] { 70 / 15.0, 7 }, Row(summary, "Speed including non moving cells MEAN (um/min):"));
        // Velocity: net distance over the track's 5 minutes: 40/5 and 24/5 µm/min.
        AssertNumbers(new[] { 6.4, 8 }, Row(summary, "Velocity excluding non moving cells MEAN (um/min):"));
        // Directness: net / path = 1, 0.6, 0 (still).
        AssertNumbers(new[] { 1.6 / 3, 1 }, Row(summary, "Directness:"));
        AssertNumbers(new[] { 10.0, 10, 10, 5, 0 }, Column(csv["Wells_mean_cell_speed.csv"], "wellA"));
        // The condition pools well A's cells, so it has well A's indices.
        var condition = Rows(csv["Conditions_forward_migration_index.csv"])[1];
        Assert.Equal("WELLA", condition[0]);
        Assert.Equal(0.4, double.Parse(condition[1], CultureInfo.CurrentCulture), 6);

        // ibidi tracks: 1-based track and slice, pixels from the first position, y turned upward.
        var ibidi = File.ReadAllLines(Path.Combine(folder, "report\\images\\wellA_ibiditracks.txt"));
        Assert.Equal(16, ibidi.Length);
        Assert.Equal("5\t1\t5\t12\t-16", ibidi[5]);
        Assert.Equal("8\t2\t3\t6\t0", ibidi[8]);

        // MakeReportCharts' PNGs: wells and, with the treatment_groups_ prefix, the condition.
        foreach (var name in new[] { "trajectories_wellA", "endpoints_wellA", "trajectories_wellB", "center_of_mass_displacement", "treatment_groups_trajectories_WELLA", "treatment_groups_center_of_mass_displacement" })
            AssertPng(Path.Combine(images, name + ".png"), 700, 700);
        AssertPng(Path.Combine(images, "mean_square_displacement_wellA.png"), 900, 600);
        Assert.True(new FileInfo(Path.Combine(folder, "download\\to_upload\\report.zip")).Length > 0);
    }

    /// <summary>
    /// A killing well over 8 frames 15 min apart (30 min intervals start at frames 0, 2, 4, 6):
    /// target 0 stays, target 1 leaves after frame 3, target 2 dies at frame 4 and leaves after
    /// frame 5; effector 3 runs all along, effector 4 from frame 2 on.
    /// </summary>
    private static string KillingWell(string folder, string well) => WriteTracks(folder, well, 8,
        new Track(0, 0, Steps(20, 20, (1, 0), (1, 0), (1, 0), (1, 0), (1, 0), (1, 0), (1, 0)), "PATHOGEN"),
        new Track(1, 0, Still(60, 20, 4), "PATHOGEN"),
        new Track(2, 0, Still(100, 20, 6), "PATHOGEN", DeadFrom: 4),
        new Track(3, 0, Steps(30, 25, (1, 0), (1, 0), (1, 0), (1, 0), (1, 0), (1, 0), (1, 0)), "TCELL"),
        new Track(4, 2, Still(65, 25, 6), "TCELL"),
        new Track(5, 0, Still(200, 200, 4), "TCELL"));

    [Fact]
    public void TCellAttackReport_Create_ChartsLivingDeadAndEffectorCountsPerInterval_IntoTheCsvZip()
    {
        var folder = TestImages.NewFolder("tcell-attack");
        var experiment = Experiment(AssayType.Chemotaxis, "", 900, 1800, KillingWell(folder, "wellA"));

        var images = Run(new TCellAttackReport(experiment), experiment, folder);

        var csv = CsvZip(images);
        Assert.Empty(Directory.GetFiles(images, "*.csv"));
        // Hours of the interval starts.
        AssertNumbers(new[] { 0, 0.5, 1, 1.5 }, Column(csv["Wells_Visible Living Target Cells over Time.csv"], "X - Axis"));
        // Targets present at each interval start.
        AssertNumbers(new[] { 3.0, 3, 2, 1 }, Column(csv["Wells_Visible Living Target Cells over Time.csv"], "wellA"));
        // Target 1 is marked dead in interval 1 (gone by the next start), target 2 in interval 2.
        AssertNumbers(new[] { 0.0, 1, 1, 0 }, Column(csv["Wells_Dead or Disappeared Target Cells.csv"], "wellA"));
        // 1 - living / peak living, in percent.
        AssertNumbers(new[] { 0, 0, 100 / 3.0, 200 / 3.0 }, Column(csv["Wells_Cytotoxicity - Percent of Targets Apoptotic.csv"], "wellA"));
        // Effectors seen in each interval's frames: one that ends with the last frame counts in the last interval, one that ends before an interval does not.
        AssertNumbers(new[] { 2.0, 3, 2, 2 }, Column(csv["Wells_Visible Effector Cells over Time.csv"], "wellA"));
        Assert.Contains("Wells_Killing Efficiency.csv", csv.Keys);
    }

    [Fact]
    public void TCellAttackReport_Create_TimesASynapseThatOpensLateInTheRecordingToItsTargetsDeath()
    {
        // The effector sits on the target from frame 3; past 30 min of contact (frame 5) the synapse opens, and the target dies at frame 6.
        var folder = TestImages.NewFolder("tcell-death");
        var experiment = Experiment(AssayType.Chemotaxis, "", 900, 1800, WriteTracks(folder, "wellD", 8,
            new Track(0, 0, Still(100, 20, 8), "PATHOGEN", DeadFrom: 6),
            new Track(1, 3, Still(102, 22, 5), "TCELL")));

        var csv = CsvZip(Run(new TCellAttackReport(experiment), experiment, folder));

        // 30 min from synapse to the last frame in contact with the dead target: the first bin.
        AssertNumbers(new[] { 1.0, 0, 0, 0, 0, 0, 0 }, Column(csv["Wells_Histogram Synapse Time to Cell Death.csv"], "wellD"));
    }

    [Fact]
    public void CRN1Report_Create_MeasuresCytotoxicityAgainstAControlWellsTargets_AndAddsCalciumCharts()
    {
        var folder = TestImages.NewFolder("crn1");
        var controls = new[] { "ctl", "ctl2" }.Select(well => WriteTracks(folder, well, 8, Enumerable.Range(0, 4).Select(i => new Track(i, 0, Still(20 + 40 * i, 100, 8), "PATHOGEN")).ToArray()));
        var experiment = Experiment(AssayType.CR_N1, "", 900, 1800, controls.Prepend(KillingWell(folder, "wellA")).ToArray());

        var images = Run(new CRN1Report(experiment), experiment, folder);

        var csv = CsvZip(images);
        // Cytotoxicity is 1 - living / the 4 targets of a control well (their mean over both), not the well's own peak.
        var cytotoxicity = csv["Wells_Cytotoxicity - Percent of Targets Apoptotic.csv"];
        AssertNumbers(new[] { 25.0, 25, 50, 75 }, Column(cytotoxicity, "wellA"));
        AssertNumbers(new[] { 0.0, 0, 0, 0 }, Column(cytotoxicity, "ctl"));
        Assert.Contains("Wells_Histogram of Calcium Intensity.csv", csv.Keys);
        Assert.Contains("Wells_Total Calcium Signal Over Time, Normalized.csv", csv.Keys);
    }

    [Fact]
    public void GridFluoro_Create_OpensNoTrackFiles_SoItsCsvZipIsEmpty()
    {
        var folder = TestImages.NewFolder("grid-fluoro");
        var experiment = Experiment(AssayType.Chemotaxis, "", 60, 60, KillingWell(folder, "wellA"));

        var images = Run(new GridFluoro(experiment), experiment, folder);

        // GridFluoro keeps GenericChemotaxisReport's empty OpenAllTrackFiles, so no well is read.
        Assert.Empty(CsvZip(images));
        Assert.Empty(Directory.GetFiles(folder, "*fluorescence_values.csv"));
        Assert.True(File.Exists(Path.Combine(folder, "download\\to_upload\\report.zip")));
    }

    /// <summary>A well with one cell that moved 3, 4 px and its square displacement, as the metrics leave them.</summary>
    private static ChemotaxisTrackRecording MovedCell()
    {
        var rec = new ChemotaxisTrackRecording
        {
            WellName = "B2", WellId = "B2", SecondsBetweenFrames = 60, TotalValidCellTracks = 1, AvgCenterOfMassDispX = 6, AvgCenterOfMassDispY = 8,
            Cells = new[] { new TrackCell { Id = 0, TotalFrames = 2, Positions = new[] { new TrackPointF(10, 10), new TrackPointF(13, 14) } } },
            SquareDisplacement = new IntervalStatisticsContainer("SquareDisplacementAll"),
        };
        rec.SquareDisplacement.AddIntervalData(0, 0, 100, 0, 0);
        return rec;
    }

    [Theory]
    [InlineData("'#12AB34','#FF0000'", "#12AB34")]
    [InlineData("\"#12AB34\", \"#FF0000\"", "#12AB34")]
    [InlineData("", "#0000FF")]
    [InlineData("#12AB34", "#0000FF")]
    public void MakeReportCharts_CustomColors_QuotedHexListIsThePalette_ElseTheDefaultBlueFirst(string colors, string firstSeriesColor)
    {
        var folder = TestImages.NewFolder("chart-colors");
        var charts = new MakeReportCharts(new ExperimentSettings { MicronsPerPixel = 2 }, folder, 0);
        charts.SetCustomColors(colors);

        var path = charts.createComDisplacementTrackChart(new List<TrackRecording> { MovedCell() }, false);

        // The well's marker and legend entry are drawn in the palette's first colour.
        var c = System.Drawing.ColorTranslator.FromHtml(firstSeriesColor);
        using var image = Cv2.ImRead(path);
        using var mask = new Mat();
        Cv2.InRange(image, new Scalar(c.B, c.G, c.R), new Scalar(c.B, c.G, c.R), mask);
        Assert.True(Cv2.CountNonZero(mask) > 50);
    }

    [Fact]
    public void MakeReportCharts_FileNamePrefix_StartsEveryChartFileName_SoConditionChartsKeepWellCharts()
    {
        var folder = TestImages.NewFolder("chart-prefix");
        var wells = new MakeReportCharts(new ExperimentSettings { MicronsPerPixel = 2 }, folder, 0);
        var conditions = new MakeReportCharts(new ExperimentSettings { MicronsPerPixel = 2 }, folder, 0);
        conditions.SetFileNamePrefix("treatment_groups_");
        var well = MovedCell();
        var condition = MovedCell();
        var line = new List<ChartData.ChartDataSeries> { new() { Name = "B2", DataPoints = new[] { new ChartData.ChartDataPoint { X = 0, Y = 1 }, new ChartData.ChartDataPoint { X = 1, Y = 2 } } } };

        var files = new List<string>();
        foreach (var (charts, rec) in new[] { (wells, well), (conditions, condition) })
        {
            var list = new List<TrackRecording> { rec };
            files.Add(charts.createComDisplacementTrackChart(list, true));
            charts.createPathTrackCharts(list);
            charts.createEndpointTrackCharts(list);
            charts.CreateMeanSquareDisplacementCharts(list);
            files.AddRange(new[] { rec.TrajectoryPlotFilePath, rec.EndpointTrackFilePath, rec.MeanSquareDisplacementFilePath });
            files.Add(charts.createGenericLineChartWithStdDev(false, "Signal", "hours", "", line, "signal.png"));
        }

        Assert.Equal(new[] { "center_of_mass_displacement.png", "trajectories_B2.png", "endpoints_B2.png", "mean_square_displacement_B2.png", "signal.png" },
            files.Take(5).Select(Path.GetFileName));
        Assert.Equal(files.Take(5).Select(f => "treatment_groups_" + Path.GetFileName(f)), files.Skip(5).Select(Path.GetFileName));
        Assert.All(files, f => Assert.True(File.Exists(f), f));
        Assert.Equal("treatment_groups_trajectories_B2.png", condition.TrajectoryPlotFileName);
        Assert.Equal(Path.Combine(folder, "treatment_groups_endpoints_B2.png"), condition.EndpointTrackFilePath);
    }

    [Fact]
    public void MakeReportCharts_FetchSpeedValue_ReadsTheNamedSpeedCountersMeanAndError_ZeroWhenNotComputed()
    {
        // Two cells with interval speeds 2, 4 and 6: recording mean 4, per-cell means 3 and 6.
        var counter = new SpeedCounter("SpeedsIncludingNonMovingCells");
        counter.AddSpeed(0, 0, 2, 2);
        counter.AddSpeed(0, 1, 4, 4);
        counter.AddSpeed(1, 0, 6, 6);
        counter.Calculate();
        var rec = new ChemotaxisTrackRecording { SpeedsIncludingNonMovingCells = counter };

        MakeReportCharts.fetchSpeedValue("SpeedsIncludingNonMovingCells", rec, out var mean, out var stdErr);
        Assert.Equal(4, mean, 9);
        // Per-cell means 3 and 6 about 4: sqrt((1 + 4) / 2) / sqrt(2).
        Assert.Equal(Math.Sqrt(2.5) / Math.Sqrt(2), stdErr, 9);

        MakeReportCharts.fetchSpeedValue("VelocitiesExcludingNonMovingCells", rec, out mean, out stdErr);
        Assert.Equal((0.0, 0.0), (mean, stdErr));
        Assert.Throws<ArgumentException>(() => MakeReportCharts.fetchSpeedValue("Directness", rec, out _, out _));
    }
}
