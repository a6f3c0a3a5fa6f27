/*
 * Unit tests for the analysis engine's building blocks, each building small inputs in memory or on
 * disk and checking exact outputs. They cover tracking XML files saved and loaded back, the
 * frame-by-frame cell tracker's state changes, and the queue-based flood fill run on an OpenCV
 * image converted to a 32-bit bitmap. They also cover the chemotaxis forward-migration indices
 * over synthetic straight tracks. Files go to fresh folders from TestImages, so tests share
 * nothing on disk.
 */
using System.Drawing.Imaging;
using OpenCvSharp;
using OpenCvSharp.Extensions;
using Xunit;

namespace vellefen.Tests;

public class TrackingXmlTests
{
    /// <summary>
    /// Each call makes a new folder, so every saved file has its own path and a re-save never
    /// overwrites the file it was loaded from.
    /// </summary>
    private static string TempXml() => Path.Combine(TestImages.NewFolder("xml"), "track.xml");

    [Fact]
    public void WoundHealingChemotaxisAndAngiogenesisFiles_LoadBackEqualToWhatWasSaved()
    {
        var wound = new XMLWoundHealingTrackingFile { aveGapCloseSpeedPerWelluM2PerMin = 12.5 };
        wound.Recording.TotalFrames = 2;
        wound.Recording.Frames = new[]
        {
            new XMLWoundHealingTrackingFile.Frame { FrameIndex = 0, gapAreaMicrons = 2000, gapClosedPercent = 0 },
            new XMLWoundHealingTrackingFile.Frame { FrameIndex = 1, gapAreaMicrons = 1400, gapClosedPercent = 30 },
        };
        var woundPath = TempXml();
        wound.Save(woundPath);
        // The two sides are separate instances, so passing needs Load to rebuild a file that ==
        // judges equal, frames included.
        Assert.True(wound == XMLWoundHealingTrackingFile.Load(woundPath));

        var chemotaxis = new XMLChemotaxisTrackingFile();
        chemotaxis.cellTracks.TotalCells = 1;
        chemotaxis.cellTracks.Cells = new[]
        {
            new XMLChemotaxisTrackingFile.Cell
            {
                CellID = 7, StartFrame = 0, TotalFrames = 2,
                Frames = new[]
                {
                    new XMLChemotaxisTrackingFile.CellFrame { FrameIndex = 0, Position = new Point3D(10.5f, 20, 0) },
                    new XMLChemotaxisTrackingFile.CellFrame { FrameIndex = 1, Position = new Point3D(12, 24.25f, 0) },
                },
            },
        };
        var chemotaxisPath = TempXml();
        chemotaxis.Save(chemotaxisPath);
        var loaded = XMLChemotaxisTrackingFile.Load(chemotaxisPath);
        Assert.True(chemotaxis == loaded);
        // Changing one Y in the loaded copy must break equality, which shows == reaches down to
        // each frame's position rather than stopping at counts or references.
        loaded.cellTracks.Cells[0].Frames[1].Position.Y = 25;
        Assert.False(chemotaxis == loaded);

        // The angiogenesis file comes from a real analysis run with one frame on the generated
        // tube network, so the round trip covers what that analysis writes rather than hand-set
        // fields.
        var angiogenesisPath = AngiogenesisAnalysisTests.RunOnTubeNetwork(frames: 1).OutputXmlPath;
        var angiogenesis = XMLAngiogenesisTrackingFile.Load(angiogenesisPath);
        var resaved = TempXml();
        angiogenesis.Save(resaved);
        Assert.True(angiogenesis == XMLAngiogenesisTrackingFile.Load(resaved));
    }

    [Fact]
    public void NucleiFile_LoadsBackTheSameCellsAndFragments()
    {
        var nuclei = new XMLNuclieDetector3D();
        // Frames and Cells are filled with Add and collection initialisers, so a new detector file
        // must start with these lists already created.
        nuclei.Recording.Frames.Add(new XMLNuclieDetector3D.Frame
        {
            FrameIndex = 3,
            Cells = { new XMLNuclieDetector3D.Cell { IsLiving = true, X = 1.5f, Y = 2, Radius = 4, Fragments = { new XMLNuclieDetector3D.Fragment { X = 1, Y = 1, IsMostPopular = true } } } },
        });
        var path = TempXml();
        nuclei.Save(path);

        var cell = XMLNuclieDetector3D.Load(path).Recording.Frames.Single().Cells.Single();
        // The tuple compares all four cell values at once; 1.5 checks that the float X is not
        // rounded on its way through the file.
        Assert.Equal((true, 1.5f, 2f, 4f), (cell.IsLiving, cell.X, cell.Y, cell.Radius));
        Assert.True(cell.Fragments.Single().IsMostPopular);
    }
}

public class CellTrackerTests
{
    /// <summary>
    /// Seed position for the tracker tests; later detections are offset from it.
    /// </summary>
    private static readonly OpenCvSharp.Point Cell = new(100, 100);

    [Fact]
    public void Update_ANewTrackStartsAndBecomesActiveAfterFiveFramesThenEndsAfterMoreThanThreeMissedFrames()
    {
        var tracker = new CellTracker();
        tracker.Update(new List<OpenCvSharp.Point> { Cell }, 0);
        var track = Assert.Single(tracker.Tracks);
        Assert.Equal(TrackState.Starting, track.State);

        // Frames 1 to 4 add detections 3, 6, 9 and 12 px right of the seed, each 3 px from the
        // last, so all join the same track; with five detections it turns Active.
        for (var f = 1; f < 5; f++)
            tracker.Update(new List<OpenCvSharp.Point> { new(100 + f * 3, 100) }, f);
        Assert.Equal(TrackState.Active, track.State);

        // Three empty frames (5, 6, 7) leave the active track alive; the fourth empty frame, at 8,
        // ends it.
        for (var f = 5; f < 8; f++)
            tracker.Update(new List<OpenCvSharp.Point>(), f);
        Assert.Equal(TrackState.Active, track.State);
        tracker.Update(new List<OpenCvSharp.Point>(), 8);
        Assert.Equal(TrackState.Ended, track.State);
    }

    [Fact]
    public void Update_ATrackWithTooFewDetectionsWhenItsHoldEndsIsEndedWithoutBecomingActive()
    {
        var tracker = new CellTracker();
        tracker.Update(new List<OpenCvSharp.Point> { Cell }, 0);
        tracker.Update(new List<OpenCvSharp.Point> { Cell }, 1);
        // Two detections, then three empty frames: the track ends at frame 4, still short of five
        // detections. A starting track does not survive three misses, while an active one does.
        for (var f = 2; f < 5; f++)
            tracker.Update(new List<OpenCvSharp.Point>(), f);

        Assert.Equal(TrackState.Ended, Assert.Single(tracker.Tracks).State);
    }

    [Fact]
    public void Update_ADetectionBeyondTheConnectionDistanceStartsANewTrack()
    {
        var tracker = new CellTracker();
        tracker.Update(new List<OpenCvSharp.Point> { Cell }, 0);
        // A detection 60 px straight below the seed is too far to join the first track, so a
        // second track begins.
        tracker.Update(new List<OpenCvSharp.Point> { new(100, 160) }, 1);

        Assert.Equal(2, tracker.Tracks.Count);
    }
}

public class FloodFillTests
{
    /// <summary>Fills from the seed the way AnalyzeAngiogenesis.blobLoop does: 8-bit Mat, Bitmap, 32bpp editable copy.</summary>
    private static (int count, List<System.Drawing.Point> perimeter, Mat filled) Fill(Mat image, int x, int y)
    {
        using var bitmap = image.ToBitmap();
        // The bitmap is copied into a 32bpp ARGB editable bitmap, which the filler edits in place.
        using var editable = new EditableBitmap(bitmap, PixelFormat.Format32bppArgb);
        // Grey differs from both the black region and the white background, so filled pixels can
        // be told apart afterwards.
        var filler = new QueueLinearFloodFiller(null) { FillColor = System.Drawing.Color.FromArgb(255, 128, 128, 128) };
        filler.Bitmap = editable;
        filler.FloodFill(new System.Drawing.Point(x, y), out var count, out var perimeter);
        // Both bitmaps are disposed on return, so the result is converted to a Mat before that.
        return (count, perimeter, BitmapConverter.ToMat(editable.Bitmap));
    }

    [Fact]
    public void FloodFill_CountsTheRegionAndReportsEachRowsLeftThenRightEnd()
    {
        using var image = new Mat(50, 60, MatType.CV_8UC1, Scalar.All(255));
        // This draws a filled black rectangle over x 10 to 29 and y 10 to 24, 20 wide and 15 tall,
        // on white; the seed (15, 15) lies inside it.
        Cv2.Rectangle(image, new Rect(10, 10, 20, 15), Scalar.All(0), -1);

        var (count, perimeter, filled) = Fill(image, 15, 15);

        // 20 × 15 = 300 pixels; a left end and a right end for each of the 15 rows gives 30
        // perimeter points.
        Assert.Equal(300, count);
        Assert.Equal(30, perimeter.Count);
        for (var i = 0; i < perimeter.Count; i += 2)
        {
            Assert.Equal(perimeter[i].Y, perimeter[i + 1].Y);
            Assert.Equal((10, 29), (perimeter[i].X, perimeter[i + 1].X));
        }
        // At<Vec4b>(row, col) reads BGRA: row 24, the rectangle's last row, turns grey, while row
        // 25 just below stays white.
        Assert.Equal(new Vec4b(128, 128, 128, 255), filled.At<Vec4b>(24, 29));
        Assert.Equal(new Vec4b(255, 255, 255, 255), filled.At<Vec4b>(25, 29));
    }

    [Fact]
    public void FloodFill_StaysInsideFourConnectedPixelsOfTheSeedsColourWithinTheTolerance()
    {
        using var image = new Mat(20, 20, MatType.CV_8UC1, Scalar.All(255));
        Cv2.Rectangle(image, new Rect(0, 0, 5, 5), Scalar.All(0), -1);
        // Set takes (row, col): the square's centre gets exactly the tolerance value and must
        // still be filled, and (1, 5) sits just right of the square with one over the tolerance.
        image.Set(2, 2, (byte)QueueLinearFloodFiller.Tolerance);
        image.Set(5, 5, (byte)0);     // touches the square only at a corner
        image.Set(1, 5, (byte)(QueueLinearFloodFiller.Tolerance + 1));

        var (count, _, filled) = Fill(image, 0, 0);

        // 25 is the whole 5 × 5 square, tolerance pixel included; the diagonal pixel and the
        // over-tolerance pixel keep their original values.
        Assert.Equal(25, count);
        Assert.Equal(0, filled.At<Vec4b>(5, 5).Item0);
        Assert.Equal(QueueLinearFloodFiller.Tolerance + 1, filled.At<Vec4b>(1, 5).Item0);
    }
}

public class ChemotaxisMetricsTests
{
    /// <summary>Three tracks of five detections, each moving (dx, dy) per frame.</summary>
    private static List<Track> Tracks(int dx, int dy)
    {
        var tracks = new List<Track>();
        for (var t = 0; t < 3; t++)
        {
            // Tracks 1 to 3 start 30 px apart in x at y 100 on frame 0; four more detections give
            // each track five.
            var track = new Track(t + 1, new OpenCvSharp.Point(100 + 30 * t, 100), 0);
            for (var f = 1; f < 5; f++)
                track.AddDetection(new OpenCvSharp.Point(100 + 30 * t + f * dx, 100 + f * dy), f);
            tracks.Add(track);
        }
        return tracks;
    }

    [Fact]
    public void Update_MovementTowardsTheGradientIsPositiveParallelAndSidewaysIsPerpendicular()
    {
        var towards = new ChemotaxisMetrics();
        // Each track moves 20 px in +y over frames 0 to 4; with the default gradient that is
        // straight along it, so parallel is 1 and perpendicular is 0.
        towards.Update(Tracks(0, 5), 4);
        Assert.Equal((1.0, 0.0), (towards.FMI_Parallel, towards.FMI_Perpendicular));

        var away = new ChemotaxisMetrics();
        away.Update(Tracks(0, -5), 4);
        Assert.Equal(-1.0, away.FMI_Parallel);
        // -20 equals each track's y displacement, 4 frames × -5 px.
        Assert.Equal(-20.0, away.CenterOfMassY);

        // With the gradient turned to -y, motion along +x lies at right angles to it; the
        // perpendicular index comes out -1, so its sign marks which side the motion lies on.
        var sideways = new ChemotaxisMetrics { GradientDirection = new Point2d(0, -1) };
        sideways.Update(Tracks(5, 0), 4);
        Assert.Equal((0.0, -1.0), (sideways.FMI_Parallel, sideways.FMI_Perpendicular));
    }

    [Fact]
    public void Update_TracksWithFewerDetectionsThanTheMinimumAreLeftOut()
    {
        // Each track has five detections, one short of 6, so none counts and the index stays at 0.
        var metrics = new ChemotaxisMetrics { MinDetectionsForMetrics = 6 };
        metrics.Update(Tracks(0, 5), 4);

        Assert.Equal((0, 0.0), (metrics.ValidTrackCount, metrics.FMI_Parallel));
    }
}
