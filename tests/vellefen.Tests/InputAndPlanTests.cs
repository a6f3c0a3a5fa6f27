/*
 * Tests that turn user-chosen folders or files into wells, and then into an analysis plan.
 * PositionDiscoveryService runs on real folders of generated tube-network images, on a small
 * generated movie, or on bare path strings. The tests check its positions, well map and error
 * messages. AnalysisPlanBuilder is fed a hand-built context with two wells and fixed calibration,
 * and the tests check the folders it creates and each well's analyser settings.
 */
using OpenCvSharp;
using vellefen;
using WpfApp1.Services;
using Xunit;

namespace vellefen.Tests;

public class InputDiscoveryTests
{
    /// <summary>
    /// xUnit makes a new class instance for each test, so each test gets its own service.
    /// </summary>
    private readonly PositionDiscoveryService _service = new();

    /// <summary>
    /// The name formula gives a permutation of 0 to count-1 only when count shares no factor with
    /// 5; for 3 it writes 0, 2, 1. A multiple of 5 would repeat names and leave fewer files than
    /// asked for.
    /// </summary>
    private static string FolderOfImages(string parent, string name, int count)
    {
        var folder = Path.Combine(parent, name);
        Directory.CreateDirectory(folder);
        // Written out of name order (img_3, img_0, img_5, ... for eight), so the folder's listing order is not the name order.
        for (var i = 0; i < count; i++)
            TestImages.WriteTubeNetwork(Path.Combine(folder, $"img_{(i * 5 + 3) % count}.png"));
        return folder;
    }

    [Fact]
    public void DiscoverFromFolder_SingleWellFolderOfImagesIsOneWellWithItsImagesInNameOrder()
    {
        var folder = FolderOfImages(TestImages.NewFolder("discover"), "run1", 8);

        // Single-well mode takes the whole folder as one well; the expected file list is in name
        // order, the reverse of the scrambled write order.
        var result = _service.DiscoverFromFolder(folder, isSingleWell: true, "FolderOfImages", isEndPointMode: false);

        var position = Assert.Single(result.Positions);
        // The single well gets the fixed name Well_A and ID 0, whatever the folder is called.
        Assert.Equal(("Well_A", 8, "Image", 0), (position.PositionName, position.ImageCount, position.SourceType, position.WellID));
        Assert.Equal(Enumerable.Range(0, 8).Select(i => Path.Combine(folder, $"img_{i}.png")), result.WellMap["Well_A"].Files);
        // The output root defaults to a VelleFen folder in Documents named after the input folder,
        // here run1.
        Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyDocuments), "VelleFen", "run1"), result.DefaultOutputRoot);
    }

    [Fact]
    public void DiscoverFromFolder_MultiWellTakesEachSubfolderButReportAsAWell_ItsImagesInNameOrder()
    {
        var root = TestImages.NewFolder("discover");
        var a1 = FolderOfImages(root, "A1", 8);
        FolderOfImages(root, "B1", 1);
        // report holds an image too, so it is left out by its name, not for being empty.
        FolderOfImages(root, "report", 1);

        var result = _service.DiscoverFromFolder(root, isSingleWell: false, "FolderOfImages", isEndPointMode: false);

        // Positions and IDs are sorted before comparing, so the test fixes which names and IDs
        // appear but not the order they come in.
        Assert.Equal(new[] { ("A1", 8), ("B1", 1) }, result.Positions.Select(p => (p.PositionName, p.ImageCount)).OrderBy(p => p.Item1));
        Assert.Equal(new[] { 0, 1 }, result.Positions.Select(p => p.WellID).OrderBy(id => id));
        Assert.Equal(Enumerable.Range(0, 8).Select(i => Path.Combine(a1, $"img_{i}.png")), result.WellMap["A1"].Files);
    }

    [Fact]
    public void DiscoverFromFolder_MovieCountsItsFrames()
    {
        var folder = TestImages.NewFolder("discover-movie");
        // Seven uniform frames at 5 fps, 64 × 64, MP4V; the block disposes the writer, so the file
        // is complete before discovery opens it.
        using (var writer = new VideoWriter(Path.Combine(folder, "well.mp4"), FourCC.MP4V, 5, new OpenCvSharp.Size(64, 64)))
        {
            for (var f = 0; f < 7; f++)
            {
                using var frame = new Mat(64, 64, MatType.CV_8UC3, Scalar.All(f * 30));
                writer.Write(frame);
            }
        }

        var result = _service.DiscoverFromFolder(folder, isSingleWell: true, "MovieFile", isEndPointMode: false);

        var position = Assert.Single(result.Positions);
        // The image count comes from the movie's frames, as the folder holds only one file.
        Assert.Equal(("Movie", 7), (position.SourceType, position.ImageCount));
    }

    [Fact]
    public void DiscoverFromFolder_EndPointModeMakesAWellOfEachImageAndWantsOneImageASubfolder()
    {
        var flat = FolderOfImages(TestImages.NewFolder("discover-ep"), "plate", 3);
        // In end-point mode each image in a flat folder becomes its own well, named after the file
        // without its extension; three files are written as 0, 2, 1, so name order is checked too.
        var result = _service.DiscoverFromFolder(flat, isSingleWell: true, "FolderOfImages", isEndPointMode: true);
        Assert.Equal(new[] { "img_0", "img_1", "img_2" }, result.Positions.Select(p => p.PositionName));

        var nested = TestImages.NewFolder("discover-ep");
        FolderOfImages(nested, "A1", 2);
        // A subfolder holding two images breaks the one-image-per-subfolder rule and stops
        // discovery with this exact message.
        var error = Assert.Throws<InvalidOperationException>(() => _service.DiscoverFromFolder(nested, true, "FolderOfImages", true));
        Assert.Equal("Subfolder 'A1' must contain exactly one image when using End-Point mode.", error.Message);
    }

    [Fact]
    public void DiscoverFromFiles_MultiWellMakesAWellOfEachFileAndSingleWellRefusesSeveralMovies()
    {
        // These paths are never created. a.png and A.png clash by name, so the second one gets the
        // suffix _2.
        var files = new[] { "/data/x/a.png", "/data/y/A.png", "/data/x/b.png" };
        var result = _service.DiscoverFromFiles(files, isSingleWell: false, isEndPointMode: false);
        Assert.Equal(new[] { "a", "A_2", "b" }, result.Positions.Select(p => p.PositionName));
        // The input root is /data/x, which holds two of the three files; the third lies in
        // /data/y.
        Assert.Equal("/data/x", result.InputRoot);

        // Two movies in single-well mode are refused; only the start of the message is fixed.
        var error = Assert.Throws<InvalidOperationException>(() => _service.DiscoverFromFiles(new[] { "/m/1.mp4", "/m/2.mp4" }, true, false));
        Assert.StartsWith("You selected 2 movie files, but 'Single Well/Position' mode is enabled.", error.Message);
    }

    [Fact]
    public void DiscoverFromFolder_RefusesAMissingFolderAndAFolderWithoutImages()
    {
        // A missing path surfaces as DirectoryNotFoundException, while a folder holding only a
        // text file gives InvalidOperationException.
        Assert.Throws<DirectoryNotFoundException>(() => _service.DiscoverFromFolder("/no/such/folder", true, "FolderOfImages", false));
        var empty = TestImages.NewFolder("discover-empty");
        File.WriteAllText(Path.Combine(empty, "notes.txt"), "x");
        var error = Assert.Throws<InvalidOperationException>(() => _service.DiscoverFromFolder(empty, true, "FolderOfImages", false));
        Assert.Equal("The folder does not contain any valid image files.", error.Message);
    }
}

public class AnalysisPlanTests
{
    /// <summary>
    /// Fixed context: 0.65 µm per pixel, 30 s per frame, A1 with two files (ID 0) and B1 with one
    /// (ID 1), summaries with matching counts, and models under /opt/app. Passing wells replaces
    /// the default map, and an empty map exercises the no-wells check.
    /// </summary>
    private static AnalysisPlanContext Context(AssayType assay, string outputRoot, Dictionary<string, (List<string> Files, int WellId)>? wells = null) => new()
    {
        AssayType = assay,
        MicronsPerPixel = 0.65,
        SecondsPerFrame = 30,
        WellMap = wells ?? new Dictionary<string, (List<string> Files, int WellId)>
        {
            ["A1"] = (new List<string> { "/in/A1/t0.png", "/in/A1/t1.png" }, 0),
            ["B1"] = (new List<string> { "/in/B1/t0.png" }, 1),
        },
        PositionsSummary = new List<PositionSummary> { new() { WellID = 0, ImageCount = 2 }, new() { WellID = 1, ImageCount = 1 } },
        ChemoattractantLocation = ReservoirLocation.Top,
        OutputRoot = outputRoot,
        ModelBaseDirectory = "/opt/app",
    };

    [Fact]
    public void Build_AngiogenesisMakesTheFoldersAndOneAnalyserSettingPerWell()
    {
        var output = TestImages.NewFolder("plan");

        var plan = new AnalysisPlanBuilder().Build(Context(AssayType.AngiogenesisTubeFormation, output));

        // The plan makes a new folder under the output root whose name starts with vellefen-; the
        // analysis and report folders are created on disk by Build.
        Assert.StartsWith(Path.Combine(output, "vellefen-"), plan.TimestampedRoot);
        Assert.True(Directory.Exists(Path.Combine(plan.AnalysisOutputFolder, "A1")));
        Assert.True(Directory.Exists(plan.ReportOutputFolder));
        Assert.Equal(plan.ReportOutputFolder, plan.ExperimentSettings.ReportFolder);
        var settings = plan.ExperimentSettings.ImageAnalyzerSettings.Cast<AnalyzeAngiogenesis.AnalyzeAngiogenesisSetting>().OrderBy(s => s.WellName).ToList();
        Assert.Equal(new[] { "A1", "B1" }, settings.Select(s => s.WellName));
        // The model path is ModelBaseDirectory joined with models and the tube model's file name.
        Assert.Equal("/opt/app/models/painting-model-tube.onnx", settings[0].ModelPath);
        Assert.Equal(Path.Combine(plan.AnalysisOutputFolder, "A1", "angiogenesis.xml"), settings[0].OutputXmlPath);
        Assert.Equal(new[] { "/in/A1/t0.png", "/in/A1/t1.png" }, settings[0].ExplicitInputFiles);
        // The input folder is the folder of A1's files, and the calibration values pass through
        // unchanged.
        Assert.Equal(("/in/A1", 0.65, 30.0), (settings[0].InputImageFolder, settings[0].MicronsPerPixel, settings[0].SecondsPerFrame));
    }

    [Fact]
    public void Build_CellMigrationTakesTheCellModelAndFrameCountAndPlotsTrajectoriesOnlyForChemotaxis()
    {
        // Each Build gets its own new output folder, so the two plans' folders stay apart.
        var migration = new AnalysisPlanBuilder().Build(Context(AssayType.CellMigration, TestImages.NewFolder("plan")));
        var chemotaxis = new AnalysisPlanBuilder().Build(Context(AssayType.Chemotaxis, TestImages.NewFolder("plan")));

        var a1 = migration.ExperimentSettings.ImageAnalyzerSettings.Cast<AnalyzeCellMigration.AnalyzeCellMigrationSetting>().Single(s => s.WellName == "A1");
        Assert.Equal("/opt/app/models/cells-prirovo-lab.onnx", a1.ModelPath);
        // A1's frame count of 2 matches both its two files and its summary's ImageCount; plain
        // migration makes no Ibidi plots.
        Assert.Equal((2, ReservoirLocation.Top, false), (a1.TotalFrameCount, a1.ChemoattractantLocation, a1.GenerateIbidiPlots));
        var chemoA1 = chemotaxis.ExperimentSettings.ImageAnalyzerSettings.Cast<AnalyzeCellMigration.AnalyzeCellMigrationSetting>().Single(s => s.WellName == "A1");
        // Chemotaxis turns on both the Ibidi plots and the MP4 video for the same well.
        Assert.True(chemoA1.GenerateIbidiPlots && chemoA1.ComposeIbidiVideoMP4);
    }

    [Fact]
    public void Build_RefusesNoWellsNoOutputFolderAndAnUnsupportedAssay()
    {
        var builder = new AnalysisPlanBuilder();
        var output = TestImages.NewFolder("plan");

        // Each call fails a different check: an empty well map with a valid output, then a blank
        // output path with the default wells, then an assay the builder does not handle.
        var noWells = Assert.Throws<InvalidOperationException>(() => builder.Build(Context(AssayType.CellMigration, output, new())));
        Assert.Equal("At least one well must be discovered before building the analysis plan.", noWells.Message);
        var noOutput = Assert.Throws<InvalidOperationException>(() => builder.Build(Context(AssayType.CellMigration, " ")));
        Assert.Equal("Output folder must be selected before building the plan.", noOutput.Message);
        var woundHealing = Assert.Throws<NotSupportedException>(() => builder.Build(Context(AssayType.WoundHealing, output)));
        Assert.Equal("Assay type 'WoundHealing' is not supported by the analysis plan builder yet.", woundHealing.Message);
    }
}
