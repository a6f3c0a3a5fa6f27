using System.Xml.Linq;
using OpenCvSharp;
using WpfApp1.Services;
using Xunit;

namespace vellefen.Tests;

/// <summary>
/// The start of an analysis as MainWindow.StartAnalyzingButton_Click builds it: the assay from the
/// ComboBox item's tag, the wells found by discovery, the plan, the analysers it sets up (with the
/// models under the program's folder) and ReportTool's report folder.
/// </summary>
public class AnalysisStartTests
{
    /// <summary>The assay the window parses (Enum.TryParse) from the tag of the item showing <paramref name="content"/>.</summary>
    private static AssayType AssayOfItem(string content)
    {
        var xaml = XDocument.Load(Path.Combine(TestImages.RepoRoot, "src", "WpfApp1", "MainWindow.xaml"));
        var item = xaml.Descendants().Single(e => e.Name.LocalName == "ComboBoxItem" && (string?)e.Attribute("Content") == content);
        var tag = (string?)item.Attribute("Tag");
        Assert.True(Enum.TryParse(tag, out AssayType assay), tag);
        return assay;
    }

    /// <summary>From the Start button to the report: AnalysisPlanBuilder, ProcessWellsAsync's analysers, GenerateFinalReportAsync's ReportTool call.</summary>
    private static (ExperimentSettings Spec, string ReportFolder) Start(AssayType assay, PositionDiscoveryResult discovery, double secondsPerFrame)
    {
        var plan = new AnalysisPlanBuilder().Build(new AnalysisPlanContext
        {
            AssayType = assay,
            MicronsPerPixel = 1.0,
            SecondsPerFrame = secondsPerFrame,
            OutputRoot = TestImages.NewFolder("start-out"),
            // The program's folder, which holds models/ copied from stubs/models.
            ModelBaseDirectory = Path.Combine(TestImages.RepoRoot, "stubs"),
            WellMap = discovery.WellMap,
            PositionsSummary = discovery.Positions.ToList(),
            ChemoattractantLocation = ReservoirLocation.Bottom,
        });
        var spec = plan.ExperimentSettings;

        foreach (var settings in spec.ImageAnalyzerSettings)
        {
            if (settings is AnalyzeAngiogenesis.AnalyzeAngiogenesisSetting angiogenesis)
                new AnalyzeAngiogenesis(angiogenesis).AnalyzeFolder();
            else if (settings is AnalyzeCellMigration.AnalyzeCellMigrationSetting migration)
                new AnalyzeCellMigration(migration, true).AnalyzeFolder();
        }
        CellMigrationInference.DisposeShared();

        spec.ConvertAnalyzerOutputToWellSettings();
        var reportFolder = Path.Combine(plan.TimestampedRoot, "report_out");
        if (spec.AssayType == AssayType.AngiogenesisTubeFormation)
            ReportTool.RunAngiogenesisReport(spec, reportFolder);
        else if (spec.AssayType == AssayType.CellMigration || spec.AssayType == AssayType.Chemotaxis)
            ReportTool.RunCellMigrationReport(spec, reportFolder);
        return (spec, reportFolder);
    }

    [Fact]
    public void StartAngiogenesisTubeFormation_AnalysesThePlannedWellAndWritesTheReportFolder()
    {
        var input = TestImages.NewFolder("start-angio");
        for (var f = 0; f < 2; f++)
            TestImages.WriteTubeNetwork(Path.Combine(input, $"well_t{f}.png"), shift: f * 4);
        // Time-Lapse, single well, folder of images.
        var discovery = new PositionDiscoveryService().DiscoverFromFolder(input, isSingleWell: true, "FolderOfImages", isEndPointMode: false);

        var (spec, report) = Start(AssayOfItem("Angiogenesis Tube Formation"), discovery, secondsPerFrame: 1);

        // The window makes a report only when the analysers took input images.
        Assert.Equal(2, spec.ImageAnalyzerSettings.Single().InputImagePaths.Count);
        Assert.True(File.Exists(Path.Combine(report, "Angiogenesis Assay Report.pdf")));
        Assert.True(File.Exists(Path.Combine(report, "images", "Well_A", "well_t1.png")));
        Assert.True(File.Exists(Path.Combine(report, "images", "Well_A", "well_t1_infer_binarized.png")));
    }

    [Fact]
    public void StartCellMigrationAnalysis_AnalysesEachPlannedWellAndCopiesItsMetricsIntoTheReportFolder()
    {
        var input = TestImages.NewFolder("start-cells");
        TestImages.WriteCellFrames(input, frames: 2, cells: 4, (c, f) => new Point(50 + c * 50, 60 + f * 4));
        // The window turns this assay to End-Point (frame time 0), where each image is a well, and
        // Question 11 starts on Chemotaxis, which replaces the tag's CellMigration.
        Assert.Equal(AssayType.CellMigration, AssayOfItem("Cell Migration Analysis"));
        var discovery = new PositionDiscoveryService().DiscoverFromFolder(input, isSingleWell: true, "FolderOfImages", isEndPointMode: true);

        var (spec, report) = Start(AssayType.Chemotaxis, discovery, secondsPerFrame: 0);

        Assert.Equal(2, spec.ImageAnalyzerSettings.Sum(s => s.InputImagePaths.Count));
        Assert.Single(Directory.GetFiles(report, "*.pdf"));
        foreach (var well in new[] { "frame_000", "frame_001" })
        {
            Assert.True(File.Exists(Path.Combine(report, "images", well, "chemotaxis_summary.txt")), well);
            Assert.True(File.Exists(Path.Combine(report, "images", well, "migration_summary.txt")), well);
        }
    }
}
