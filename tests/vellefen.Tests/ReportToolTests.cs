/*
 * Runs ReportTool end to end on analyser output from the angiogenesis and cell-migration analysis
 * tests. It then reads back the PDF, CSV, HTML, prompt and zip files it wrote and checks them
 * against the tracking data and summaries. Each test builds ExperimentSettings through Experiment
 * and writes into a fresh folder from TestImages.NewFolder, so runs never see each other's files.
 * The two Theory tests go through Run, so both report methods face the same input checks.
 */
using System.IO.Compression;
using System.Security;
using System.Text.RegularExpressions;
using Xunit;

namespace vellefen.Tests;

public class ReportToolTests
{
    /// <summary>The settings as MainWindow hands them to ReportTool: the plan's experiment with its analyser run, then ConvertAnalyzerOutputToWellSettings.</summary>
    private static ExperimentSettings Experiment(ImageAnalyzerSettings analysis, string name, params ImageAnalyzerSettings[] moreWells)
    {
        // The experiment-wide assay type, scale and frame interval come from the first well only;
        // those values on moreWells are not read here.
        var experiment = new ExperimentSettings
        {
            Name = name,
            AssayType = analysis.AnalysisType,
            MicronsPerPixel = analysis.MicronsPerPixel,
            SecondsPerFrame = analysis.SecondsPerFrame,
            ImageAnalyzerSettings = { analysis },
        };
        experiment.ImageAnalyzerSettings.AddRange(moreWells);
        // Called last so the conversion sees every well, including the ones appended from
        // moreWells.
        experiment.ConvertAnalyzerOutputToWellSettings();
        return experiment;
    }

    private static void Run(string report, ExperimentSettings experiment, string reportOutFolder)
    {
        // Any name other than the angiogenesis method runs the cell-migration report, so the
        // InlineData names must match exactly.
        if (report == nameof(ReportTool.RunAngiogenesisReport))
            ReportTool.RunAngiogenesisReport(experiment, reportOutFolder);
        else
            ReportTool.RunCellMigrationReport(experiment, reportOutFolder);
    }

    [Fact]
    public void RunAngiogenesisReport_WritesChartsCsvsPromptPdfAndZipWithTheAnalysisFiguresAndCopiesTheImages()
    {
        var analysis = AngiogenesisAnalysisTests.RunOnTubeNetwork();
        var experiment = Experiment(analysis, "Angiogenesis Tube Formation Experiment");
        // Set after Experiment, so only the experiment-level value changes; with one frame a
        // minute the time column counts minutes.
        experiment.SecondsPerFrame = 60;
        var reportOut = Path.Combine(TestImages.NewFolder("angio-report"), "report_out");

        ReportTool.RunAngiogenesisReport(experiment, reportOut);

        // The report's own files go to ReportFolder + "\\images", a Windows path: on Linux a folder beside report_out.
        var images = reportOut + "\\images";
        // Fourteen charts, one on each of PDF pages 1 to 14 below, with border-excluded first and
        // border-inclusive last.
        var charts = Directory.GetFiles(images, "*.png");
        Assert.Equal(14, charts.Length);
        // Each chart has a sibling text file named after it, so x.png pairs with x_debug.txt.
        Assert.All(charts, chart => Assert.True(File.Exists(Path.ChangeExtension(chart, null) + "_debug.txt"), chart));

        var frames = XMLAngiogenesisTrackingFile.Load(analysis.OutputXmlPath).Recording.Frames;
        // Pins the fixture: every frame has nine loops before any border mode filters them.
        Assert.All(frames, frame => Assert.Equal(9, frame.Loops.Count));
        var pdfPath = Path.Combine(reportOut, "Angiogenesis Assay Report.pdf");
        var pages = PdfText.Pages(pdfPath);
        var prompt = File.ReadAllText(Path.Combine(reportOut, "angiogenesis_ai_prompt.txt"));
        foreach (var (mode, prefix) in new[] { (LoopMeasurementMode.BorderExcluded, "border-excluded"), (LoopMeasurementMode.BorderInclusive, "border-inclusive") })
        {
            var wellCsv = File.ReadAllLines(Path.Combine(images, prefix + "_well_1.csv"));
            var overviewCsv = Path.Combine(images, prefix + "_report_overview.csv");
            // One well: the overview's columns are the well's, headed with its name.
            Assert.Equal(wellCsv.Skip(1), File.ReadAllLines(overviewCsv).Skip(1));
            Assert.Contains(File.ReadAllText(overviewCsv), prompt);
            // One row for each tracked frame, plus the header row.
            Assert.Equal(frames.Count + 1, wellCsv.Length);
            foreach (var (frame, row) in frames.Zip(wellCsv.Skip(1)))
            {
                var loops = frame.GetLoops(mode);
                // The average tube length is the total tube length divided by the loop count in
                // this mode, so 900 microns over 9 loops gives 100.
                double avgArea = loops.Average(l => l.Area), avgTube = frame.TotalTubeLengthMicrons / loops.Count;
                // Time in minutes, one frame a minute.
                Assert.Equal(new[] { frame.FrameID, loops.Count, avgArea, avgTube, frame.TotalTubeLengthMicrons, frame.Branches.Count },
                    row.Split(',').Select(cell => double.Parse(cell.Trim('"'))));
                // The PDF table writes frame 3 as 00.00:03 and the other figures to two decimals;
                // the pages are joined so the row may sit on any page.
                Assert.Contains($"00.00:{frame.FrameID:00} {loops.Count} {avgArea:F2} {avgTube:F2} {frame.TotalTubeLengthMicrons:F2} {frame.Branches.Count}",
                    string.Join("\n", pages));
            }
        }

        // The overview page, then one page per chart, each with its image, then the well tables with their images.
        Assert.Contains("Overview", pages[0]);
        Assert.Contains("Border-Excluded - Loop Count", pages[1]);
        Assert.Contains("Border-Inclusive - Histogram of Loop Area", pages[14]);
        var imageCounts = PdfText.ImageCounts(pdfPath);
        // Skips the overview page and the well pages; each chart page carries exactly one image.
        Assert.All(imageCounts.Skip(1).Take(14), count => Assert.Equal(1, count));
        Assert.Contains("Well: A1", pages[15]);
        // Each mode's table is followed by the well's input and output images.
        Assert.Equal(2 * (analysis.InputImagePaths.Count + analysis.OutputImagesMeta.Count), imageCounts.Skip(15).Sum());
        // Every page carries a counter, so the first of twenty pages reads 1 / 20.
        for (var i = 0; i < pages.Count; i++)
            Assert.Contains($"{i + 1} / {pages.Count}", pages[i]);

        // The copies use Path.Combine, so unlike the Windows-style paths above they land in a real
        // images/A1 subfolder.
        var copies = Path.Combine(reportOut, "images", "A1");
        Assert.All(analysis.InputImagePaths.Concat(analysis.OutputImagesMeta),
            spec => Assert.True(File.Exists(Path.Combine(copies, Path.GetFileName(spec.FullFilePath))), spec.FullFilePath));

        // The zip goes to the well's analysis folder + "\\to_upload\\" (Windows path again).
        var uploads = analysis.OutputImageAnalysisFolder + "\\to_upload\\" + "Angiogenesis_Tube_Formation_Experiment_";
        // On Linux the backslashes become part of a file name in the parent of the analysis
        // folder, so the zip is found there by prefix; the end of the name varies, hence
        // StartsWith, EndsWith and Single.
        var zip = Directory.GetFiles(Path.GetDirectoryName(analysis.OutputImageAnalysisFolder)!).Single(f => f.StartsWith(uploads) && f.EndsWith(".zip"));
        using var archive = ZipFile.OpenRead(zip);
        Assert.Contains("Angiogenesis Assay Report.pdf", archive.Entries.Select(e => e.FullName));
    }

    [Fact]
    public void RunAngiogenesisReport_SingleTimePointWithAWellBlockedByTheLicence_StillReportsTheAnalysedWell()
    {
        var analysed = AngiogenesisAnalysisTests.RunOnTubeNetwork(frames: 1);
        // This well's gate denies it, while the first well runs normally.
        var blocked = AngiogenesisAnalysisTests.RunOnTubeNetwork(frames: 1, gate: _ => Task.FromResult(AnalyzerManifestGateResponse.Deny("No positions left")));
        // A distinct ID and name keep the blocked well apart from A1 in the settings and the
        // report.
        blocked.WellID = 2;
        blocked.WellName = "A2";
        var experiment = Experiment(analysed, "Angiogenesis Tube Formation Experiment", blocked);
        var reportOut = Path.Combine(TestImages.NewFolder("angio-report"), "report_out");

        ReportTool.RunAngiogenesisReport(experiment, reportOut);

        var pages = PdfText.Pages(Path.Combine(reportOut, "Angiogenesis Assay Report.pdf"));
        // Only checks that A1 is still reported; nothing is asserted about A2.
        Assert.Contains(pages, page => page.Contains("Well: A1"));
    }

    [Fact]
    public void RunCellMigrationReport_WritesPdfAndHtmlWithTheSummaryFiguresAndCopiesImagesAndDataFiles()
    {
        var analysis = CellMigrationAnalysisTests.RunOnMovingCells(AssayType.CellMigration);
        var experiment = Experiment(analysis, "Cell Migration & Chemotaxis Experiment");
        var reportOut = Path.Combine(TestImages.NewFolder("cells-report"), "report_out");

        ReportTool.RunCellMigrationReport(experiment, reportOut);

        var summaryText = File.ReadAllText(Path.Combine(analysis.OutputImageAnalysisFolder, "migration_summary.txt"));
        // Lines are trimmed, runs of spaces collapsed to one and blank lines dropped, so each
        // summary line can be matched against PDF text whose spacing differs.
        var summary = summaryText.Split('\n').Select(line => Regex.Replace(line.Trim(), " +", " ")).Where(line => line.Length > 0).ToList();
        Assert.Contains(summary, line => line.StartsWith("Mean Accumulated Distance: "));
        var pdf = string.Join("\n", PdfText.Pages(Directory.GetFiles(reportOut, "*.pdf").Single()));
        // B2 is the well name the cell fixture uses, with its ten frames.
        Assert.Contains("B2: 10 frames processed", pdf);
        Assert.All(summary, line => Assert.Contains(line, pdf));
        var html = File.ReadAllText(Directory.GetFiles(reportOut, "*.html").Single());
        Assert.Contains("<p>Frames processed: 10</p>", html);
        // The whole summary appears XML-escaped, so characters such as & or < must be escaped the
        // same way by the HTML writer.
        Assert.Contains(SecurityElement.Escape(summaryText), html);

        var copies = Path.Combine(reportOut, "images", "B2");
        Assert.All(analysis.OutputImagesMeta, spec => Assert.True(File.Exists(Path.Combine(copies, Path.GetFileName(spec.FullFilePath))), spec.FullFilePath));
        // The four data files are copied with identical text.
        foreach (var file in new[] { "ibidi_tracks.txt", "migration_metrics.csv", "migration_summary.txt", "raw_detections.csv" })
            Assert.Equal(File.ReadAllText(Path.Combine(analysis.OutputImageAnalysisFolder, file)), File.ReadAllText(Path.Combine(copies, file)));
        // The HTML links the copied data files, relative to the report folder it lies in.
        var links = Regex.Matches(html, "href='([^']+)'").Select(m => m.Groups[1].Value).ToList();
        // Three links, one fewer than the four copied data files.
        Assert.Equal(3, links.Count);
        // Each link is resolved against reportOut, which holds only if the hrefs are relative to
        // the report folder.
        Assert.All(links, link => Assert.True(File.Exists(Path.Combine(reportOut, link)), link));
    }

    [Theory]
    [InlineData(nameof(ReportTool.RunAngiogenesisReport))]
    [InlineData(nameof(ReportTool.RunCellMigrationReport))]
    public void ReportTool_RefusesAnEmptySettingsList(string report)
    {
        var reportOut = Path.Combine(TestImages.NewFolder("report-rules"), "report_out");

        // Settings with no wells at all; no conversion is needed to reach the check.
        var error = Assert.Throws<ArgumentException>(() => Run(report, new ExperimentSettings { Name = "Empty" }, reportOut));

        Assert.StartsWith("Settings list is empty.", error.Message);
        Assert.Equal("ImageAnalyzerSettings", error.ParamName);
        // The check fails before the report folder is created.
        Assert.False(Directory.Exists(reportOut));
    }

    [Theory]
    [InlineData(nameof(ReportTool.RunAngiogenesisReport))]
    [InlineData(nameof(ReportTool.RunCellMigrationReport))]
    public void ReportTool_RefusesAnalyserSettingsWithoutAnOutputFolder(string report)
    {
        // A well with a name but no OutputImageAnalysisFolder.
        var experiment = new ExperimentSettings { Name = "No output", ImageAnalyzerSettings = { new ImageAnalyzerSettings { WellName = "A1" } } };
        experiment.ConvertAnalyzerOutputToWellSettings();
        var reportOut = Path.Combine(TestImages.NewFolder("report-rules"), "report_out");

        var error = Assert.Throws<ArgumentException>(() => Run(report, experiment, reportOut));

        Assert.StartsWith("OutputImageAnalysisFolder is null or empty.", error.Message);
        // The report folder exists, since GetFileSystemEntries would throw otherwise, but the
        // check failed before anything was written into it.
        Assert.Empty(Directory.GetFileSystemEntries(reportOut));
    }
}
