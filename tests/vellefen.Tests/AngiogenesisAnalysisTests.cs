/*
 * Runs the angiogenesis analyser end to end on made images. The helper writes shifted tube-network
 * frames into a new input folder and runs AnalyzeFolder for one well. It returns the settings, so
 * each test can read the XML, image files and metadata the run left behind. The tests check
 * per-frame counts and output files, image sizes in whole-tissue mode, and that a denying manifest
 * gate stops the well.
 */
using Xunit;

namespace vellefen.Tests;

public class AngiogenesisAnalysisTests
{
    /// <summary>Runs the angiogenesis analyser on made frames of a 3 x 3 loop tube network, as one well.</summary>
    public static AnalyzeAngiogenesis.AnalyzeAngiogenesisSetting RunOnTubeNetwork(
        int frames = 2, Func<AnalyzerInputManifest, Task<AnalyzerManifestGateResponse>>? gate = null, List<string>? status = null,
        bool wholeTissue = false)
    {
        var input = TestImages.NewFolder("angio-in");
        // The shift grows by 4 per frame (0, 4, ...), so each frame is a moved copy of the same
        // network.
        for (var f = 0; f < frames; f++)
            TestImages.WriteTubeNetwork(Path.Combine(input, $"well_t{f}.png"), shift: f * 4);
        var output = TestImages.NewFolder("angio-out");
        var settings = new AnalyzeAngiogenesis.AnalyzeAngiogenesisSetting
        {
            WellID = 1,
            WellName = "A1",
            AnalysisType = AssayType.AngiogenesisTubeFormation,
            ModelPath = TestImages.TubeModel,
            InputImageFolder = input,
            OutputImageAnalysisFolder = output,
            OutputXmlPath = Path.Combine(output, "A1_angiogenesis.xml"),
            AnalyzeWholeTissue = wholeTissue,
        };
        // A null gate runs the well without asking; a set gate is given the manifest before any
        // inference.
        var analyzer = new AnalyzeAngiogenesis(settings) { ManifestGate = gate };
        // Subscribed before AnalyzeFolder so every status message is caught; with no list the
        // messages are dropped.
        analyzer.StatusUpdate += (s, _) => status?.Add(s);
        analyzer.AnalyzeFolder();
        return settings;
    }

    [Fact]
    public void AnalyzeFolder_CountsLoopsTubesAndBranchesOfATubeNetwork()
    {
        var settings = RunOnTubeNetwork();

        var result = XMLAngiogenesisTrackingFile.Load(settings.OutputXmlPath);
        Assert.Equal(2, result.Recording.Frames.Count);
        foreach (var frame in result.Recording.Frames)
        {
            // The 3 x 3 network gives nine loops in every frame.
            Assert.Equal(9, frame.Loops.Count);
            Assert.All(frame.Loops, loop => Assert.InRange(loop.Area, 6000, 8100));
            Assert.InRange(frame.Branches.Count, 9, 16);
            Assert.True(frame.Tubes.Count >= 12);
        }
        // Only the last of the two frames, well_t1, is checked for each image and JSON output.
        foreach (var suffix in new[] { "_infer", "_infer_binarized", "_skeleton", "_composite_border-excluded", "_composite_border-inclusive" })
        {
            Assert.True(File.Exists(Path.Combine(settings.OutputImageAnalysisFolder, "well_t1" + suffix + ".png")), suffix);
            Assert.True(File.Exists(Path.Combine(settings.OutputImageAnalysisFolder, "well_t1" + suffix + ".json")), suffix);
        }
    }

    [Fact]
    public void AnalyzeFolder_WholeTissue_InfersOnAndDrawsOverTheHalvedImageItRecords()
    {
        var settings = RunOnTubeNetwork(frames: 1, wholeTissue: true);

        using var inferred = OpenCvSharp.Cv2.ImRead(Path.Combine(settings.OutputImageAnalysisFolder, "well_t0_infer.png"));
        using var composite = OpenCvSharp.Cv2.ImRead(Path.Combine(settings.OutputImageAnalysisFolder, "well_t0_composite_border-excluded.png"));
        // The composite must be drawn at the inferred image's width, 192 here.
        Assert.Equal((192, 192), (inferred.Width, composite.Width));
        var recorded = settings.OutputImagesMeta.Single(m => m.FullFilePath.EndsWith("well_t0_infer.png"));
        Assert.Equal((inferred.Width, inferred.Height), (recorded.ImageWidth, recorded.ImageHeight));
    }

    [Fact]
    public void AnalyzeFolder_StopsTheWellWithTheReasonWhenTheGateDenies()
    {
        var status = new List<string>();
        AnalyzerInputManifest? seen = null;
        var settings = RunOnTubeNetwork(gate: m => { seen = m; return Task.FromResult(AnalyzerManifestGateResponse.Deny("No positions left")); }, status: status);

        // The gate saw a manifest of both frames before it denied.
        Assert.Equal(2, seen!.ImageCount);
        Assert.Contains("No positions left", status);
        // A denial leaves no XML and no inferred image.
        Assert.False(File.Exists(settings.OutputXmlPath));
        Assert.Empty(Directory.GetFiles(settings.OutputImageAnalysisFolder, "*_infer.png"));
    }
}
