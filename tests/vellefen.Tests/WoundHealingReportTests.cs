using System.Globalization;
using System.IO.Compression;
using Xunit;

namespace vellefen.Tests;

public class WoundHealingReportTests
{
    private const double TotalArea = 10000;

    /// <summary>
    /// Writes a well's tracking file through the library's own class: a scratch of <paramref name="gapArea"/> µm² whose
    /// open part is <paramref name="gapOpen"/> per frame (10 min apart), in a view of 10000 µm² of which cells cover
    /// <paramref name="totalCovered"/>.
    /// </summary>
    private static string WriteWell(string folder, string name, double gapArea, double[] gapOpen, double[] totalCovered, int[] cells)
    {
        var file = new XMLWoundHealingTrackingFile { WellName = name };
        file.Recording.MicronsPerPixel = 1;
        file.Recording.SecondsBetweenFrames = 600;
        file.Recording.TotalFrames = gapOpen.Length;
        file.Recording.Frames = gapOpen.Select((open, i) => new XMLWoundHealingTrackingFile.Frame
        {
            FrameIndex = i,
            totalArea = TotalArea,
            totalCoveredArea = totalCovered[i],
            totalUnCoveredArea = TotalArea - totalCovered[i],
            gapFound = true,
            gapFirstBound = 100,
            gapSecondBound = 140,
            gapAreaMicrons = gapArea,
            gapUncoveredAreaMicrons = open,
            gapCoveredAreaMicrons = gapArea - open,
            cellCount = cells[i],
        }).ToArray();
        var path = Path.Combine(folder, name + ".xml");
        file.Save(path);
        return path;
    }

    // A1 closes steadily: 2000 -> 400 µm² open, 0/30/60/80 % closed. B1 peaks at frame 2 and reopens: 0/10/50/40 %.
    internal static string WriteA1(string folder) =>
        WriteWell(folder, "A1", 2000, [2000, 1400, 800, 400], [6000, 6600, 7200, 7600], [50, 60, 70, 80]);

    internal static string WriteB1(string folder) =>
        WriteWell(folder, "B1", 1000, [1000, 900, 500, 600], [5000, 5100, 5500, 5400], [40, 42, 48, 47]);

    /// <summary>Runs a report through GenericReport.Create on the given wells' files, 10 minutes per frame.</summary>
    internal static T RunReport<T>(Func<ExperimentSettings, T> make, string description, Func<string, string>[] wells) where T : GenericReport
    {
        var root = TestImages.NewFolder("wound-report");
        var settings = new ExperimentSettings
        {
            Description = description,
            AssayType = AssayType.WoundHealing,
            SecondsPerFrame = 600,
            MicronsPerPixel = 1,
            WellSettings = wells.Select((write, i) =>
            {
                var xml = write(root);
                var name = Path.GetFileNameWithoutExtension(xml);
                return new WellSettings { Id = (i + 1).ToString(), Name = name, OutputXmlPath = xml };
            }).ToList(),
        };
        var reportFolder = Path.Combine(root, "report");
        Directory.CreateDirectory(reportFolder);
        var report = make(settings);
        report.Create(settings, Path.Combine(root, "download"), reportFolder, "wound_report");
        return report;
    }

    internal static string[][] ReadCsv(string text) =>
        text.Split("\r\n", StringSplitOptions.RemoveEmptyEntries)
            .Select(line => line.Split(',').Select(f => f.Trim('"')).ToArray()).ToArray();

    internal static string[][] ReadCsvFile(string path) => ReadCsv(File.ReadAllText(path));

    internal static double Number(string s) => double.Parse(s, CultureInfo.InvariantCulture);

    /// <summary>The file a report wrote as ImagesFolder + "\\" + name (on Linux one name holding the backslashes).</summary>
    internal static string InImages(GenericReport report, string name) => report.ImagesFolder + "\\" + name;

    /// <summary>Column <paramref name="col"/> of every data row, as numbers.</summary>
    private static double[] Column(string[][] rows, int col) => rows.Skip(1).Select(r => Number(r[col])).ToArray();

    /// <summary>The value of the labelled row of a two-column CSV.</summary>
    private static double Row(string[][] rows, string label) => Number(rows.Single(r => r[0] == label)[1]);

    [Fact]
    public void WoundHealingReport_WritesEachWellsAreasClosureAndSpeedsAndTheAcrossWellsCsvs()
    {
        var report = RunReport(s => new WoundHealingReport(s), "", [WriteA1, WriteB1]);

        // Per well, A1: open area as percent of the starting scratch, closed percent, and the details.
        var open = ReadCsvFile(InImages(report, "scratch_open_area_over_time_A1.xml_well.csv"));
        Assert.Equal(["Time Point (minutes)", "Scratch Open Area (%)"], open[0]);
        Assert.Equal([0, 10, 20, 30], Column(open, 0));
        Assert.Equal([100, 70, 40, 20], Column(open, 1));
        var closed = ReadCsvFile(InImages(report, "scratch_covered_area_over_time_A1.xml_well.csv"));
        Assert.Equal([0, 30, 60, 80], Column(closed, 1));

        var details = ReadCsvFile(InImages(report, "well_details_A1.xml_well.csv"));
        Assert.Equal(40, Row(details, "Scratch Analysis Region Starting Width (um)"));
        Assert.Equal(2000, Row(details, "Scratch Starting Open Area (um^2)"));
        Assert.Equal(400, Row(details, "Scratch Ending Open Area (um^2)"));
        Assert.Equal(0, Row(details, "Scratch Starting Covered Area (um^2)"));
        Assert.Equal(1600, Row(details, "Scratch Ending Covered Area (um^2)"));
        Assert.Equal(6000, Row(details, "Total Area Covered by Cells Start (um^2)"));
        Assert.Equal(7600, Row(details, "Total Area Covered by Cells End (um^2)"));
        Assert.Equal(4000, Row(details, "Total Open Area Start (um^2)"));
        Assert.Equal(2400, Row(details, "Total Open Area End (um^2)"));
        Assert.Equal(TotalArea, Row(details, "Total Area in view (um^2)"));
        // 1600 µm² covered from frame 0 to the peak at frame 3, 30 minutes later.
        Assert.Equal(1600.0 / 30, Row(details, "Average Scratch Closure Speed (um^2/minute)"), 9);

        // Across wells: one column per well, one row per 10-minute frame.
        var percent = ReadCsvFile(InImages(report, "scratch_percent_closed_across__well.csv"));
        Assert.Equal(["Time Point (minutes)", "Scratch Closed (%) A1.xml", "Scratch Closed (%) B1.xml"], percent[0]);
        Assert.Equal([0, 10, 20, 30], Column(percent, 0));
        Assert.Equal([0, 30, 60, 80], Column(percent, 1));
        Assert.Equal([0, 10, 50, 40], Column(percent, 2));
        var openAcross = ReadCsvFile(InImages(report, "scratch_open_area_across__well.csv"));
        Assert.Equal([2000, 1400, 800, 400], Column(openAcross, 1));
        Assert.Equal([1000, 900, 500, 600], Column(openAcross, 2));
        var coveredAcross = ReadCsvFile(InImages(report, "scratch_covered_area_across__well.csv"));
        Assert.Equal([0, 600, 1200, 1600], Column(coveredAcross, 1));
        Assert.Equal([0, 100, 500, 400], Column(coveredAcross, 2));

        // Speeds: zero-to-peak (B1 peaks at frame 2: 500 µm² in 20 min) and over the linear-fit interval,
        // frames 0 to 3 (B1: 400 µm² in 30 min).
        var speed = ReadCsvFile(InImages(report, "scratch_speed_across__well.csv"));
        Assert.Equal(["A1.xml", "B1.xml"], speed.Skip(1).Select(r => r[0]));
        Assert.Equal(1600.0 / 30, Number(speed[1][1]), 9);
        Assert.Equal(1600.0 / 30, Number(speed[1][2]), 9);
        Assert.Equal(25, Number(speed[2][1]), 9);
        Assert.Equal(400.0 / 30, Number(speed[2][2]), 9);
        Assert.Equal(["0", "30"], speed[2][3..]);

        // The csv zip holds the CSVs found in the images folder (none on Linux, where the "\\" paths put them beside it);
        // the upload zip is made from the report folder.
        using (var zip = ZipFile.OpenRead(InImages(report, "csv_data.zip")))
            Assert.Equal(Directory.GetFiles(report.ImagesFolder, "*.csv").Select(Path.GetFileName).Order(), zip.Entries.Select(e => e.Name).Order());
        Assert.True(File.Exists(report.ReportJobPath + "\\to_upload\\wound_report.zip"));
    }

    [Fact]
    public void WoundHealingReport_GapClosureSpeedUntilLast_MeasuresTheSpeedToTheLastFrameNotThePeak()
    {
        var report = RunReport(s => new WoundHealingReport(s), "REPORT-GAP-CLOSURE-SPEED-UNTIL-LAST", [WriteB1]);

        // B1 peaks at 500 µm² covered (frame 2) and ends at 400 µm² (frame 3, 30 min).
        var speed = ReadCsvFile(InImages(report, "scratch_speed_across__well.csv"));
        Assert.Equal(400.0 / 30, Number(speed[1][1]), 9);
        Assert.Equal(400.0 / 30, Row(ReadCsvFile(InImages(report, "well_details_B1.xml_well.csv")), "Average Scratch Closure Speed (um^2/minute)"), 9);
    }

    [Fact]
    public void WoundHealingReport_LinearFitMaxFrames_FitsOnlyAroundTheFastestClosingFrames()
    {
        // 0/5/30/60/75/80 % closed: the three fastest frames are 1-3, so the fit runs from frame 1 to frame 4.
        static string WriteC1(string folder) =>
            WriteWell(folder, "C1", 1000, [1000, 950, 700, 400, 250, 200], [5000, 5050, 5300, 5600, 5750, 5800], [1, 1, 1, 1, 1, 1]);

        var all = ReadCsvFile(InImages(RunReport(s => new WoundHealingReport(s), "", [WriteC1]), "scratch_speed_across__well.csv"));
        var limited = ReadCsvFile(InImages(RunReport(s => new WoundHealingReport(s), "run #REPORT-LINEAR-FIT-MAX-FRAMES=3#", [WriteC1]), "scratch_speed_across__well.csv"));

        // Every frame: 800 µm² covered over 50 min, from minute 0 to 50.
        Assert.Equal(800.0 / 50, Number(all[1][2]), 9);
        Assert.Equal(["0", "50"], all[1][3..]);
        // Frames 1 to 4: 750 - 50 µm² over 30 min, from minute 10 to 40; the zero-to-peak speed is unchanged.
        Assert.Equal(700.0 / 30, Number(limited[1][2]), 9);
        Assert.Equal(["10", "40"], limited[1][3..]);
        Assert.Equal(all[1][1], limited[1][1]);
    }

    [Fact]
    public void WoundHealingReport_SingleFrameWells_WriteTheFirstFramesAreasAcrossWellsAndNoTimeSeries()
    {
        static string WriteA1Once(string folder) => WriteWell(folder, "A1", 2000, [1500], [6500], [50]);
        static string WriteB1Once(string folder) => WriteWell(folder, "B1", 1000, [900], [5100], [42]);

        var report = RunReport(s => new WoundHealingReport(s), "", [WriteA1Once, WriteB1Once]);

        Assert.False(report.IsTimeLapse);
        var metrics = ReadCsvFile(InImages(report, "scratch_metrics_across__well.csv"));
        Assert.Equal(["Well", "Total Area (um^2)", "Total Covered Area (um^2)", "Total Open (um^2)", "Scratch Area (um^2)", "Scratch Covered Area (um^2)", "Scratch Open Area (um^2)"], metrics[0]);
        Assert.Equal(["A1.xml", "10000", "6500", "3500", "2000", "500", "1500"], metrics[1]);
        Assert.Equal(["B1.xml", "10000", "5100", "4900", "1000", "100", "900"], metrics[2]);
        Assert.False(File.Exists(InImages(report, "scratch_percent_closed_across__well.csv")));
        Assert.False(File.Exists(InImages(report, "scratch_speed_across__well.csv")));
    }

    [Fact]
    public void WoundHealingReport_UnreadableWellFile_KeepsItsEmptyColumnAndTheOtherWellUnderItsOwnName()
    {
        static string NoFile(string folder) => Path.Combine(folder, "A0.xml");

        var report = RunReport(s => new WoundHealingReport(s), "", [NoFile, WriteB1]);

        var percent = ReadCsvFile(InImages(report, "scratch_percent_closed_across__well.csv"));
        Assert.Equal(["Time Point (minutes)", "Scratch Closed (%) A0.xml", "Scratch Closed (%) B1.xml"], percent[0]);
        Assert.Equal(["10.00", "", "10"], percent[2]);
        var openAcross = ReadCsvFile(InImages(report, "scratch_open_area_across__well.csv"));
        Assert.Equal(["20.00", "", "500"], openAcross[3]);
        Assert.Equal(["B1.xml"], ReadCsvFile(InImages(report, "scratch_speed_across__well.csv")).Skip(1).Select(r => r[0]));
        Assert.False(File.Exists(InImages(report, "well_details_A0.xml_well.csv")));
        // B1's charts stay with B1's well settings (id 2).
        Assert.Equal(["2"], report.WellMetricDynamicCharts.Keys);
        Assert.All(report.WellMetricDynamicCharts["2"], c => Assert.EndsWith("B1.xml", c.Title));
    }
}

public class ConfluenceReportTests
{
    /// <summary>The CSVs in a zip the report wrote, by file name (entry names keep the code's backslash paths on Linux).</summary>
    private static Dictionary<string, string[][]> ReadZip(string path)
    {
        using var zip = ZipFile.OpenRead(path);
        return zip.Entries.ToDictionary(
            e => e.FullName[(e.FullName.LastIndexOfAny(['\\', '/']) + 1)..],
            e => { using var reader = new StreamReader(e.Open()); return WoundHealingReportTests.ReadCsv(reader.ReadToEnd()); });
    }

    [Fact]
    public void ConfluenceReport_ZipsEachWellsCoveredAreasAndCellCountsAndEachMetricAcrossWells()
    {
        var report = WoundHealingReportTests.RunReport(s => new ConfluenceReport(s), "", [WoundHealingReportTests.WriteA1, WoundHealingReportTests.WriteB1]);

        // Per well: a zip named by the well's id, with its metrics over time and its summary.
        Assert.Equal("well_csv_data_1.zip", report.WellCSVFiles["1"]["csv"]);
        var a1 = ReadZip(WoundHealingReportTests.InImages(report, report.WellCSVFiles["1"]["csv"]));
        Assert.Equal(["well_metrics_over_time_1.csv", "well_summary_1.csv"], a1.Keys.Order());
        var overTime = a1["well_metrics_over_time_1.csv"];
        Assert.Equal(["Time Point (minutes)", "Covered Area (µm²)", "Covered Area (%)", "Uncovered Area (µm²)", "Uncovered Area (%)", "Cell Count"], overTime[0]);
        Assert.Equal(["0", "6000", "60", "4000", "40", "50"], overTime[1]);
        Assert.Equal(["10", "6600", "66", "3400", "34", "60"], overTime[2]);
        Assert.Equal(["30", "7600", "76", "2400", "24", "80"], overTime[4]);
        Assert.Equal(
            [["Total Area Covered By Cells Start (um^2)", "6000"], ["Total Area Covered By Cells End (um^2)", "7600"],
             ["Total Uncovered Area Start (um^2)", "4000"], ["Total Uncovered Area End (um^2)", "2400"],
             ["Total Area In View (um^2)", "10000"], ["Total Cell Count Start", "50"], ["Total Cell Count End", "80"]],
            a1["well_summary_1.csv"]);
        var b1 = ReadZip(WoundHealingReportTests.InImages(report, report.WellCSVFiles["2"]["csv"]));
        Assert.Equal(["20", "5500", "55", "4500", "45", "48"], b1["well_metrics_over_time_2.csv"][3]);

        // Across wells: one CSV per metric, a column per well, a row per 10-minute frame.
        Assert.Equal("well_csv_data.zip", report.ReportCSVFile);
        var all = ReadZip(WoundHealingReportTests.InImages(report, report.ReportCSVFile));
        Assert.Equal(["Time Point (minutes)", "Covered Area (µm²) A1", "Covered Area (µm²) B1"], all["well_covered_area_all.csv"][0]);
        Assert.Equal(["10.00", "6600", "5100"], all["well_covered_area_all.csv"][2]);
        Assert.Equal(["30.00", "76", "54"], all["well_covered_area_percent_all.csv"][4]);
        Assert.Equal(["20.00", "2800", "4500"], all["well_uncovered_area_all.csv"][3]);
        Assert.Equal(["0.00", "40", "50"], all["well_uncovered_area_percent_all.csv"][1]);
        Assert.Equal(["50", "60", "70", "80"], all["well_cell_count_all.csv"].Skip(1).Select(r => r[1]));
        Assert.Equal(["40", "42", "48", "47"], all["well_cell_count_all.csv"].Skip(1).Select(r => r[2]));
        Assert.True(File.Exists(report.ReportJobPath + "\\to_upload\\wound_report.zip"));
    }

    [Fact]
    public void ConfluenceReport_UnreadableWellFile_SkipsItsWellFilesAndStillWritesTheAcrossWellsZip()
    {
        static string NoFile(string folder) => Path.Combine(folder, "A0.xml");

        var report = WoundHealingReportTests.RunReport(s => new ConfluenceReport(s), "", [NoFile, WoundHealingReportTests.WriteB1]);

        Assert.Equal(["2"], report.WellCSVFiles.Keys);
        var all = ReadZip(WoundHealingReportTests.InImages(report, report.ReportCSVFile));
        Assert.Equal(["Time Point (minutes)", "Covered Area (µm²) A0", "Covered Area (µm²) B1"], all["well_covered_area_all.csv"][0]);
        Assert.Equal(["10.00", "", "5100"], all["well_covered_area_all.csv"][2]);
        // B1's charts stay with B1's well settings (id 2).
        Assert.Equal(["2"], report.WellMetricDynamicCharts.Keys);
        Assert.All(report.WellMetricDynamicCharts["2"], c => Assert.EndsWith("B1.xml", c.Title));
    }
}
