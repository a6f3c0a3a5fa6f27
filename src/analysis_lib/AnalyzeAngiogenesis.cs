/*
 * Runs angiogenesis analysis over a series of microscopy images and writes one tracking XML file.
 * Input comes from the host's explicit file list or from the image files in the input folder. Any
 * video is first split into PNG frames under a temporary folder, which is deleted when the run
 * ends. A manifest is raised and an optional async host gate can stop the run before any
 * inference. Each frame is then inferred and binarized, its enclosed regions are flood-filled into
 * loop blobs twice (border-excluded and border-inclusive), and it is skeletonized into tubes and
 * branch points. Composites are drawn from the loops already stored on the frame, so loops must be
 * filled in before the skeleton step.
 */
using OpenCvSharp;
using OpenCvSharp.Extensions;
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Point = System.Drawing.Point;
using Size = OpenCvSharp.Size;

namespace vellefen;

/// <summary>Settings and analysis pipeline for angiogenesis tracking in timelapse microscopy images.</summary>
public class AnalyzeAngiogenesis : ImageAnalyzerGeneric
{
    /// <summary>Controls how timelapse input files are materialized before inference.</summary>
    public class AnalyzeAngiogenesisSetting : ImageAnalyzerSettings
    {
        /// <summary>When <c>true</c>, analyzes the entire tissue (downsizes input images before inference).</summary>
        public bool AnalyzeWholeTissue;

        /// <summary>
        /// When <c>true</c>, draws tracks on a black background instead of the original microscopy image in the composite output.
        /// </summary>
        public bool DrawTracksOnBlack;

        public bool AnalyzeWhole { get; set; }

        public bool DrawDebug { get; set; }

        /// <summary>
        /// Optional host-provided explicit input files. When populated, the analyzer uses this exact snapshot
        /// instead of rediscovering candidate imagery from the inbox folder on disk.
        /// </summary>
        public List<string> ExplicitInputFiles { get; set; } = new();
    }

    /// <summary>
    /// Built with the output folder; it runs the model inference and skeletonization for every
    /// frame.
    /// </summary>
    private readonly ImgProc ImageProcessor;
    /// <summary>
    /// The same object passed to the base constructor, kept with its concrete type so the
    /// angiogenesis-only fields (whole-tissue mode, black background, explicit files) can be read.
    /// </summary>
    private readonly AnalyzeAngiogenesisSetting _angioSettings;

    /// <summary>
    /// Raised after video frame extraction and filtering, before inference begins.
    /// Subscribe to receive the manifest and invoke the host modal prompt.
    /// </summary>
    public event Action<AnalyzerInputManifest>? InputManifestReady;

    /// <summary>
    /// Async callback registered by the host before calling <see cref="AnalyzeFolder"/>.
    /// The analyzer awaits this delegate and aborts cleanly when the host denies analysis.
    /// </summary>
    public Func<AnalyzerInputManifest, Task<AnalyzerManifestGateResponse>>? ManifestGate { get; set; }

    /// <summary>Frame extraction directory for this run.</summary>
    private string? _videoFrameRoot;

    /// <summary>
    /// The comparer ignores case, so ".MP4" and ".mp4" both count as video.
    /// </summary>
    private static readonly HashSet<string> VideoExtensions = new(StringComparer.OrdinalIgnoreCase)
    {
        ".mp4", ".mov", ".avi", ".mkv"
    };

    /// <summary>
    /// The decision rests on the extension alone; a path with no extension is never treated as
    /// video.
    /// </summary>
    private static bool IsVideoFile(string filePath)
    {
        // GetExtension keeps the leading dot, which is why the set entries include it.
        var extension = Path.GetExtension(filePath);
        return !string.IsNullOrEmpty(extension) && VideoExtensions.Contains(extension);
    }

    /// <summary>
    /// Keeps the input order and replaces each video in place with its frame paths, in frame order.
    /// Example: [a.png, clip.mp4 with 3 frames, b.png] becomes [a.png, clip_00000.png,
    /// clip_00001.png, clip_00002.png, b.png]. Still images pass through untouched, and no frame
    /// folder is created unless a video is present.
    /// </summary>
    private List<string> ExpandInputFiles(IEnumerable<string> originalFiles, string outputImageAnalysisFolder)
    {
        var expandedFiles = new List<string>();
        string? videoFrameRoot = null;
        // Cleared first so a run with no videos leaves nothing for CleanupVideoFrameArtifacts to
        // delete.
        _videoFrameRoot = null;

        foreach (var file in originalFiles)
        {
            if (IsVideoFile(file))
            {
                // The root is prepared only once per run; a second video reuses it, because
                // preparing it again would wipe the first video's frames.
                videoFrameRoot ??= PrepareVideoFrameRoot(outputImageAnalysisFolder);
                _videoFrameRoot = videoFrameRoot;
                expandedFiles.AddRange(ExtractVideoFrames(file, videoFrameRoot));
            }
            else
            {
                expandedFiles.Add(file);
            }
        }

        return expandedFiles;
    }

    /// <summary>
    /// Deletes any existing "video_frames" folder and all its contents before recreating it, so
    /// frames left by an earlier run are never mixed into this one.
    /// </summary>
    private static string PrepareVideoFrameRoot(string outputImageAnalysisFolder)
    {
        var root = Path.Combine(outputImageAnalysisFolder, "video_frames");
        if (Directory.Exists(root))
        {
            Directory.Delete(root, true);
        }

        Directory.CreateDirectory(root);
        return root;
    }

    /// <summary>
    /// Writes every decodable frame of one video as a PNG in its own subfolder under the frame root
    /// and returns the paths in decode order. It throws if the video cannot be opened or yields no
    /// frames. The exception leaves AnalyzeFolder, whose finally block still removes the frame
    /// root.
    /// </summary>
    private IEnumerable<string> ExtractVideoFrames(string videoPath, string videoFrameRoot)
    {
        var extractedFiles = new List<string>();
        var safeName = MakeSafeDirectoryName(Path.GetFileNameWithoutExtension(videoPath));
        var destinationDir = Path.Combine(videoFrameRoot, safeName);

        // Two videos whose sanitized names match would share a folder. Example: "run.mp4" and
        // "run.avi" both give "run", so the second one goes to "run_1", or to "run_2" if that is
        // also taken.
        if (Directory.Exists(destinationDir))
        {
            var suffix = 1;
            while (Directory.Exists(destinationDir))
            {
                destinationDir = Path.Combine(videoFrameRoot, $"{safeName}_{suffix++}");
            }
        }

        Directory.CreateDirectory(destinationDir);

        using var capture = new VideoCapture(videoPath);
        if (!capture.IsOpened())
        {
            throw new InvalidOperationException($"Unable to open video file: {videoPath}");
        }

        using var frame = new Mat();
        var frameIndex = 0;

        // Read returns false at the end of the stream; the Empty check also stops on a frame that
        // decodes to nothing.
        while (capture.Read(frame) && !frame.Empty())
        {
            // The five-digit invariant padding makes file names sort in frame order. Example:
            // frame 7 of "run" is written as "run_00007.png".
            var frameName = $"{safeName}_{frameIndex.ToString("D5", CultureInfo.InvariantCulture)}.png";
            var framePath = Path.Combine(destinationDir, frameName);
            Cv2.ImWrite(framePath, frame);
            extractedFiles.Add(framePath);
            frameIndex++;
        }

        capture.Release();

        // Zero frames counts as a failure rather than an empty contribution, so a video cannot
        // quietly vanish from the run.
        if (extractedFiles.Count == 0)
        {
            throw new InvalidOperationException($"Video file produced no readable frames: {videoPath}");
        }

        OnStatusUpdate($"Extracted {extractedFiles.Count} frames from {Path.GetFileName(videoPath)}.", destinationDir);

        return extractedFiles;
    }

    /// <summary>
    /// Returns a name of the same length, with each character that is invalid in a file name
    /// replaced by an underscore. Example: "a:b" becomes "a_b". An empty or whitespace-only name
    /// becomes "video".
    /// </summary>
    private static string MakeSafeDirectoryName(string name)
    {
        if (string.IsNullOrWhiteSpace(name))
        {
            return "video";
        }

        var invalidChars = Path.GetInvalidFileNameChars();
        var sanitized = new char[name.Length];
        for (var i = 0; i < name.Length; i++)
        {
            var ch = name[i];
            sanitized[i] = invalidChars.Contains(ch) ? '_' : ch;
        }

        return new string(sanitized);
    }

    /// <summary>
    /// Wraps the exact list that will be processed, together with the well's ID and name, and
    /// raises the event synchronously. Subscribers therefore see the final post-expansion list
    /// before any inference starts.
    /// </summary>
    private AnalyzerInputManifest NotifyInputFilesExpanded(IReadOnlyList<string> files)
    {
        var manifest = new AnalyzerInputManifest(
            _angioSettings.WellID,
            _angioSettings.WellName,
            files);

        InputManifestReady?.Invoke(manifest);
        return manifest;
    }

    /// <summary>
    /// Returns true when no gate is registered. Otherwise it blocks the calling thread until the
    /// host's task finishes. A gate that throws counts as a denial, and its message is reported
    /// through a status update. A denial with a blank reason reports a default message instead.
    /// </summary>
    private bool AwaitManifestGateApproval(AnalyzerInputManifest manifest)
    {
        if (ManifestGate is null)
        {
            return true;
        }

        AnalyzerManifestGateResponse response;
        try
        {
            response = ManifestGate(manifest).GetAwaiter().GetResult();
        }
        catch (Exception ex)
        {
            OnStatusUpdate($"Manifest gate failed for well {manifest.WellName}: {ex.Message}", string.Empty);
            return false;
        }

        if (response.Approved)
        {
            return true;
        }

        var reason = string.IsNullOrWhiteSpace(response.Reason)
            ? "Analyzer start denied by host."
            : response.Reason;
        OnStatusUpdate(reason, string.Empty);
        return false;
    }

    /// <summary>
    /// Called from the finally block of AnalyzeFolder. A failed delete is reported as a warning and
    /// not rethrown. Clearing the field in the finally block makes a second call do nothing.
    /// </summary>
    private void CleanupVideoFrameArtifacts()
    {
        if (string.IsNullOrWhiteSpace(_videoFrameRoot))
        {
            return;
        }

        try
        {
            if (Directory.Exists(_videoFrameRoot))
            {
                Directory.Delete(_videoFrameRoot, true);
            }
        }
        catch (Exception ex)
        {
            OnStatusUpdate($"Warning: Unable to clean up temporary video frames at {_videoFrameRoot}: {ex.Message}", string.Empty);
        }
        finally
        {
            _videoFrameRoot = null;
        }
    }

    /// <summary>Output XML file path.</summary> 
    public string OutputXmlPath { get; } = string.Empty;

    /// <summary>Optional log output path.</summary>
    public string OutputLogPath { get; } = string.Empty;

    /// <summary>Extra border percentage for exclusion.</summary>
    public float BorderExclusionPercentage = .01f;

    /// <summary>When <c>true</c>, fills each detected loop with a palette color in the composite image.</summary>
    public bool ColorizeTrackingImage = true;

    /// <summary>Sets up a timelapse analyzer. Override with an overloaded constructor or by subclassing.</summary>
    public AnalyzeAngiogenesis(AnalyzeAngiogenesisSetting settings) : base(settings)
    {
        // The settings object is shared with the base class, so later changes made through either
        // reference are seen by both.
        _angioSettings = settings;
        // Inference and skeleton work are tied to the output folder given at construction time.
        ImageProcessor = new ImgProc(settings.OutputImageAnalysisFolder);
    }


    /// <summary>get the closest point from here to list of points.</summary>
    private Point get_closest_point(Point point, List<Point> points)
    {
        // Uses Manhattan distance (|dx| + |dy|). On ties, the first point in list order wins. For
        // an empty list it returns the sentinel (int.MaxValue, int.MaxValue), which callers detect
        // by testing X < int.MaxValue. Example: from (5,5), the candidates (7,5) at distance 2 and
        // (4,3) at distance 3 give (7,5).
        var minDist = int.MaxValue;
        var closestPoint = new Point(int.MaxValue, int.MaxValue);
        foreach (var p in points)
        {
            var dist = Math.Abs(point.X - p.X) + Math.Abs(point.Y - p.Y);
            if (dist < minDist)
            {
                minDist = dist;
                closestPoint = p;
            }
        }

        return closestPoint;
    }

    /// <summary>Gets the line from the starting point argument.</summary>
    private Line get_line_by_start_point(List<Line> lines, Point p)
    {
        // Returns the first line starting exactly at p and throws if none does. Each point in the
        // lefts list was added as the start of a line, so lookups made with those points find a
        // match.
        return lines.Where(ln => ln.start_x == p.X && ln.start_y == p.Y).ToList().ElementAt(0);
    }

    /// <summary>Structure to arrange points into a perimeter.</summary>
    public struct Line
    {
        /// <summary>Index for x coordinate of line start.</summary>
        public int start_x;

        /// <summary>Index for y coordinate of line start.</summary>
        public int start_y;

        /// <summary>Index for x coordinate of line end.</summary>
        public int end_x;

        /// <summary>Index for y coordinate of line end.</summary>
        public int end_y;

        /// <summary>Line constructor.</summary>
        public Line(int x1, int y1, int x2, int y2)
        {
            start_x = x1;
            start_y = y1;
            end_x = x2;
            end_y = y2;
        }
    }

    /// <summary>
    ///     Arrange points into a perimeter.
    /// </summary>
    /// <param name="unsortedPerimeter">List of edge points to be sorted into a contiguous, clockwise loooking list.</param>
    public List<Point> arrangePerimeterPoints(List<Point> unsortedPerimeter)
    {
        // The input is read as consecutive pairs, where a pair whose two points share a Y is taken
        // as one horizontal run with the first point as its left end. Pairs with different Y
        // values are dropped, and with an odd count the last point is ignored. The walk then
        // climbs up the left ends and comes back down the right ends to build one ordered outline.
        // Lists with fewer than four points are returned unchanged, and at least one pair must
        // share a row or the start lookup throws.
        if (unsortedPerimeter.Count() < 4)
        {
            return unsortedPerimeter;
        }

        //Conceptualize the perimeter as numerous, contiguous horizontal lines.
        //Order the points of each line from smallest to largest x-coordinate.
        //Chain the lines together in alternating directions.
        var lines = new List<Line>();
        var lefts = new List<Point>();
        var rights = new List<Point>();
        for (var i = 0; i < unsortedPerimeter.Count - 1; i += 2)
        {
            var p1 = unsortedPerimeter[i];
            var p2 = unsortedPerimeter[i + 1];
            if (p1.Y == p2.Y)
            {
                lefts.Add(p1);
                rights.Add(p2);
                lines.Add(new Line(p1.X, p1.Y, p2.X, p2.Y));
            }
        }

        lefts = lefts.OrderByDescending(p1 => p1.Y).ThenBy(p2 => p2.X).ToList();
        rights = rights.OrderBy(p1 => p1.Y).ThenBy(p2 => p2.X).ToList();
        lines = lines.OrderByDescending(p1 => p1.start_y).ThenBy(p2 => p2.start_x).ToList();

        var arrangedPerimeter = new List<Point>();
        // Each iteration adds at most one point, and iterations that find nothing still count.
        // This caps the walk at twice the number of runs and guarantees it ends, so the output
        // holds at most that many points plus the start point and the closing point.
        var itCount = lines.Count * 2;
        var i1 = 0;

        //start at the uppermost and leftmost point
        var nextLine = lines.ElementAt(0);
        var point = new Point(nextLine.start_x, nextLine.start_y);
        arrangedPerimeter.Add(point);
        var direction_right = true; //direction for searching for next point

        while (i1 < itCount)
        {
            i1++;
            // In this direction the walk moves to Y − 1 along left ends. A left end on the next
            // row within 2 pixels in X is taken directly, choosing the smallest X because of the
            // sort.
            if (direction_right)
            {
                var next_y = point.Y - 1;
                var nextCands = lefts.Where(p => p.Y == next_y && Math.Abs(p.X - point.X) < 3).ToList();
                if (nextCands.Count > 0)
                {
                    point = nextCands.ElementAt(0);
                    lefts.Remove(point);
                    arrangedPerimeter.Add(point);
                }
                else
                {
                    // This is the right end on the current row that lies to the left of the
                    // current point, or the sentinel if there is none. Taking it means the left
                    // side has run out here and the walk turns back.
                    var bestNext = get_closest_point(point,
                        rights.Where(p => p.Y == point.Y && p.X < point.X).ToList());
                    var nextSameSide = lefts.Where(p => p.Y == next_y && p.X < point.X)
                        .ToList(); //look for search points on same side (left)
                    // Left ends whose run finishes left of the current X are discarded, so only
                    // runs that still overlap the current column can continue the left side.
                    nextSameSide.RemoveAll(p => get_line_by_start_point(lines, p).end_x < point.X);
                    if (nextSameSide.Count > 0)
                    {
                        var closest = get_closest_point(point, nextSameSide);
                        // The left end is taken only when it is strictly closer in X than the
                        // turning point; on a tie the walk turns.
                        if (Math.Abs(point.X - closest.X) < Math.Abs(point.X - bestNext.X))
                        {
                            point = closest;
                            lefts.Remove(point);
                            arrangedPerimeter.Add(point);
                            continue;
                        }

                        // The turn to the right side happens only when no left end was closer; the
                        // direction flips so that later steps move down through the right ends.
                        if (bestNext.X < int.MaxValue) // we are at the end of perimeter line, so switch sides.
                        {
                            point = bestNext;
                            rights.Remove(point);
                            arrangedPerimeter.Add(point);
                            direction_right = !direction_right;
                            continue;
                        }
                    }

                    //look for points in next row along right side.
                    var nextPointOppositeSide = get_closest_point(point,
                        rights.Where(p => p.Y == point.Y && !(p.X < point.X)).ToList());

                    var nextCandsOppSide = lefts.Where(p => p.Y == next_y && p.X > point.X).ToList();
                    if (nextCandsOppSide.Count > 0)
                    {
                        var closest = get_closest_point(point, nextCandsOppSide);
                        // Here a tie goes to continuing up the left side, unlike the strict test
                        // above.
                        if (Math.Abs(point.X - closest.X) <= Math.Abs(point.X - nextPointOppositeSide.X))
                        {
                            point = closest;
                            lefts.Remove(point);
                            arrangedPerimeter.Add(point);
                            continue;
                        }
                    }

                    //look for points in this row on same side.
                    var bestNextSamePoint =
                        get_closest_point(point, rights.Where(p => p.Y == point.Y).ToList());
                    if (bestNextSamePoint.X < int.MaxValue)
                    {
                        point = bestNextSamePoint;
                        rights.Remove(point);
                        arrangedPerimeter.Add(point);
                        direction_right = !direction_right;
                    }
                }
            }
            else //last mover was to the right.
            {
                // This mirror case moves to Y + 1 through right ends, using the same rule of
                // taking a point within 2 pixels in X.
                var next_y = point.Y + 1;
                var nextCands = rights.Where(p => p.Y == next_y && Math.Abs(p.X - point.X) < 3).ToList();
                if (nextCands.Count > 0)
                {
                    point = nextCands.ElementAt(0);
                    rights.Remove(point);
                    arrangedPerimeter.Add(point);
                }
                else
                {
                    var bestNext = get_closest_point(point, lefts.Where(p => p.Y == point.Y).ToList());
                    var nextOppSide = rights.Where(p => p.Y == next_y).ToList();
                    if (nextOppSide.Count > 0)
                    {
                        var closest = get_closest_point(point, nextOppSide);
                        // A right end on the next row wins only if it is strictly closer in X than
                        // the nearest left end on the current row; otherwise the walk turns back
                        // to the left side.
                        if (Math.Abs(point.X - closest.X) < Math.Abs(point.X - bestNext.X))
                        {
                            point = closest;
                            rights.Remove(point);
                            arrangedPerimeter.Add(point);
                            continue;
                        }
                    }

                    if (bestNext.X < int.MaxValue)
                    {
                        point = bestNext;
                        lefts.Remove(point);
                        arrangedPerimeter.Add(point);
                        direction_right = !direction_right;
                    }
                }
            }
        }

        //fill in gap at the end with first point
        arrangedPerimeter.Add(arrangedPerimeter.ElementAt(0));
        return arrangedPerimeter;
    }

    /// <summary>Scans for blobbed loops in a binarized image, ignoring image borders.</summary>
    /// <param name="src">A binarized OpenCvSharp Mat image with loops to blob.</param>
    /// <param name="mask">returns the mask OpenCv Mat.</param>
    /// <param name="borderThickness">image border to ignore during analysis.</param>
    /// <returns>Possibly smaller list of blobs in containing blobbed areas from the blobbing of each loop in the originating image.</returns>
    protected List<Blob> blobLoops(Mat src, int frameIndex, out Mat mask, int borderThickness, string srcImageFilePath, bool excludeBorder = true)
    {
        // The returned mask is a zero-filled single-channel float image the size of src; the
        // caller disposes it.
        var Width = src.Width;
        var Height = src.Height;
        mask = new Mat(Height, Width, MatType.CV_32FC1, Scalar.All(0));
        // The scan works on a copy, so src stays untouched and the same binarized Mat can be
        // blobbed again with other settings.
        var imgh = src.Clone();
        var blobCollection = new List<Blob>();

        for (var i = 0; i < Height; i++)
        {
            for (var j = 0; j < Width; j++)
            {
                // Each pixel that still reads 0 seeds a flood fill. The fill repaints its region
                // in a nonzero gray, so the row-major scan does not seed the same region again.
                if (imgh.At<float>(i, j) == 0) //at black, begin a loop search
                {
                    var previousImgh = imgh;
                    // blobLoop returns a new Mat for each fill, so the previous working copy is
                    // released right after it is replaced.
                    var blob = blobLoop(new Point(j, i), src, imgh, out imgh, out _);
                    previousImgh.Dispose();
                    blobCollection.Add(blob);
                }
            }
        }

        // A blob is dropped if any perimeter point lies on or inside the border band. Example:
        // width 1000 at 0.01 gives leftBorder 10 and rightBorder 990, so a point at X = 10 or X =
        // 990 removes the blob.
        if (excludeBorder)
        {
            //remove border blobs 
            var leftBorder = (int)(BorderExclusionPercentage * Width);
            var rightBorder = (int)((1.0f - BorderExclusionPercentage) * Width);
            var topBorder = (int)(BorderExclusionPercentage * Height);
            var bottomBorder = (int)((1.0f - BorderExclusionPercentage) * Height);
            for (var i = blobCollection.Count - 1; i >= 0; i--)
            {
                if (blobCollection[i].Perimeter.Any(p =>
                        p.X <= leftBorder || p.X >= rightBorder || p.Y <= topBorder || p.Y >= bottomBorder))
                {
                    blobCollection.RemoveAt(i);
                }
            }
        }
        //remove large blobs
        for (var i = blobCollection.Count - 1; i >= 0; i--)
        {
            // Removes fills covering 90% or more of the image. Example: a 1000×1000 image drops
            // any blob of 900000 pixels or more.
            if (blobCollection[i].SurfaceArea >= Width * Height * 0.9)
            {
                blobCollection.RemoveAt(i);
            }
        }

        //remove small blobs
        var minBlobSize = 20.0f * 20.0f;
        minBlobSize *= 1.0f;
        if (blobCollection.Count < 12)
        {
            minBlobSize *= 4;
        }

        for (var i = blobCollection.Count - 1; i >= 0; i--)
        {
            if (blobCollection[i].SurfaceArea < minBlobSize)
            {
                blobCollection.RemoveAt(i);
            }
        }

        // Save the final blobbed image
        var outputDir = _settings.OutputImageAnalysisFolder ?? "";
        var borderLabel = excludeBorder ? string.Empty : "_border-inclusive";
        var savedFinalPath = System.IO.Path.Combine(outputDir, System.IO.Path.GetFileNameWithoutExtension(srcImageFilePath) + "_blobbed_final" + borderLabel + ".png");
        var savedFinal = new AnalysisFileSpec(savedFinalPath, "Final blobbed image with loops");
        // Time is the frame index multiplied by SecondsPerFrame. Example: index 3 at 600 seconds
        // per frame gives 30 minutes.
        savedFinal.TimePoint = TimeSpan.FromSeconds(frameIndex * Settings.SecondsPerFrame);
        savedFinal.ImageWidth = src.Width;
        savedFinal.ImageHeight = src.Height;
        savedFinal.ContentType = AnalysisContentType.OutputImage;
        savedFinal.Save(savedFinalPath.Replace(".png", ".json"));
        Settings.OutputImagesMeta.Add(savedFinal);
        Cv2.ImWrite(savedFinalPath, imgh * 255);

        var borderScope = excludeBorder ? "border-excluded" : "border-inclusive";
        OnStatusUpdate($"Found {blobCollection.Count} {borderScope} loops in image {frameIndex + 1}...", savedFinalPath);

        // IDs are renumbered 1..n after filtering, in the order the scan found the seeds, so the
        // surviving loops are numbered without gaps.
        for (var i = 0; i < blobCollection.Count; i++)
        {
            blobCollection[i].Id = i + 1;
        }

        return blobCollection;
    }

    /// <summary>
    /// Replaces the contents of the target with one loop per blob and does nothing when the target
    /// is null. Area goes from a pixel count to square microns. Example: 1600 pixels at 0.25 µm²
    /// per pixel gives 400 µm².
    /// </summary>
    private static void PopulateLoopCollection(
        IEnumerable<Blob> blobs,
        XMLAngiogenesisTrackingFile.AngiogenesisRecording.LoopsFormation? target,
        double pixelAreaInMicrons)
    {
        if (target is null)
        {
            return;
        }

        target.Clear();
        foreach (var blob in blobs)
        {
            var loop = new XMLAngiogenesisTrackingFile.AngiogenesisRecording.Loop
            {
                Area = blob.SurfaceArea * pixelAreaInMicrons,
                Perimeter = blob.Perimeter,
                Center = blob.Center,
                CellID = blob.Id
            };

            target.Add(loop);
        }
    }

    /// <summary>Scans for a blobbed loop in a binarized image.</summary>
    /// <param name="startingPoint">Location in the image to start the blobbing process.</param>
    /// <param name="src">A binarized OpenCvSharp Mat image with loops to blob.</param>
    /// <returns>A list of blob structures containing blobbed areas.</returns>
    protected Blob blobLoop(Point startingPoint, Mat src, Mat markUpIn, out Mat markUpOut, out float markupValue)
    {
        // Width and Height of src are used only for PercentBlackPixels. The fill itself runs on
        // markUpIn, and markUpOut is a new Mat that the caller then owns.
        var Width = src.Width;
        var Height = src.Height;

        // Convert input Mat to a System.Drawing.Bitmap for use with QueueLinearFloodFiller
        using var markUpIn8Bit = new Mat();
        // The Mat is scaled by 255 to map 0..1 float values onto 0..255 bytes for the bitmap flood
        // filler.
        markUpIn.ConvertTo(markUpIn8Bit, MatType.CV_8UC1, 255.0);
        using var inputBitmap = markUpIn8Bit.ToBitmap();
        using var inputEditableBitmap = new EditableBitmap(inputBitmap, PixelFormat.Format32bppArgb);

        // The flood filler gets the repaint colour 128 gray; pixels it fills are counted in
        // ptCount and their run ends are returned as perimeterPoints.
        var filler = new QueueLinearFloodFiller(null)
        {
            FillColor = Color.FromArgb(255, 128, 128, 128)
        };
        filler.Bitmap = inputEditableBitmap;

        filler.FloodFill(startingPoint, out var ptCount, out var perimeterPoints);

        // Convert the modified Bitmap back to a Mat for further processing
        markUpOut = BitmapConverter.ToMat(inputEditableBitmap.Bitmap);
        // Converting back to one-channel float in 0..1 lets the next scan in blobLoops test for
        // exactly 0 again.
        Cv2.CvtColor(markUpOut, markUpOut, ColorConversionCodes.BGRA2GRAY);
        markUpOut.ConvertTo(markUpOut, MatType.CV_32FC1, 1 / 255.0);

        // This is the filled value at the seed, about 128/255 ≈ 0.50 after conversion.
        markupValue = (float)markUpOut.At<float>(startingPoint.Y, startingPoint.X);

        //This will now be a blob after floodfilling a loop, so we need to normalize it.
        Cv2.MinMaxLoc(markUpOut, out double minval, out double maxVal);
        // If the darkest pixel is below half the seed's fill value, the image is stretched
        // linearly so its minimum maps to 0 and its maximum maps to 1. The pre-stretch maximum is
        // still what goes into PeakValue.
        if (minval < .5 * markupValue)
        {
            Cv2.Normalize(markUpOut, markUpOut, 0, 1.0, NormTypes.MinMax); // This will normalize so gray is represented as 255 in local area of the blob.
        }

        var arrangedPerimeterPoints = arrangePerimeterPoints(perimeterPoints);
        var perimeterSmoothed = new List<Point>();
        var approxPolyIfNeeded = new List<Point>();

        // Outlines longer than 12 points are smoothed in two passes. Each pass replaces a point
        // with the integer average of the two points on each side of it, leaving out the point
        // itself. The first two and last two points are kept, so the closing point still matches
        // the start. Example: X values 10, 12, (any), 14, 16 give (10+12+14+16)/4 = 13.
        if (arrangedPerimeterPoints.Count > 12) //approximate large loops
        {
            perimeterSmoothed.Add(arrangedPerimeterPoints[0]);
            perimeterSmoothed.Add(arrangedPerimeterPoints[1]);
            for (var i = 2; i < arrangedPerimeterPoints.Count - 2; i++)
            {
                var x = (arrangedPerimeterPoints[i - 2].X + arrangedPerimeterPoints[i - 1].X +
                         arrangedPerimeterPoints[i + 1].X + arrangedPerimeterPoints[i + 2].X) / 4;
                var y = (arrangedPerimeterPoints[i - 2].Y + arrangedPerimeterPoints[i - 1].Y +
                         arrangedPerimeterPoints[i + 1].Y + arrangedPerimeterPoints[i + 2].Y) / 4;
                perimeterSmoothed.Add(new Point(x, y));
            }

            perimeterSmoothed.Add(arrangedPerimeterPoints[arrangedPerimeterPoints.Count - 2]);
            perimeterSmoothed.Add(arrangedPerimeterPoints[arrangedPerimeterPoints.Count - 1]);

            approxPolyIfNeeded.Add(perimeterSmoothed[0]);
            approxPolyIfNeeded.Add(perimeterSmoothed[1]);
            for (var i = 2; i < perimeterSmoothed.Count - 2; i++)
            {
                var x = (perimeterSmoothed[i - 2].X + perimeterSmoothed[i - 1].X + perimeterSmoothed[i + 1].X +
                         perimeterSmoothed[i + 2].X) / 4;
                var y = (perimeterSmoothed[i - 2].Y + perimeterSmoothed[i - 1].Y + perimeterSmoothed[i + 1].Y +
                         perimeterSmoothed[i + 2].Y) / 4;

                approxPolyIfNeeded.Add(new Point(x, y));
            }

            approxPolyIfNeeded.Add(perimeterSmoothed[perimeterSmoothed.Count - 2]);
            approxPolyIfNeeded.Add(perimeterSmoothed[perimeterSmoothed.Count - 1]);
        }
        else
        {
            // Short outlines are copied unchanged, because the five-point window needs more points
            // than that.
            approxPolyIfNeeded = new List<Point>(arrangedPerimeterPoints);
        }

        var blob = new Blob
        {
            SurfaceArea = ptCount,
            PeakValue = (float)maxVal,
            PercentBlackPixels = Width * Height > 0 ? (float)ptCount / (Width * Height) : 0
        };
        if (approxPolyIfNeeded.Count > 0)
        {
            blob.Perimeter = approxPolyIfNeeded;
        }
        else
        {
            blob.Perimeter = arrangedPerimeterPoints;
        }
        return blob;
    }

    /// <summary>Uses Onnx to infer, then binarize avoiding color-converted gray (setting to black).</summary>
    /// <param name="imagePath">The infernece input</param>
    /// <param name="workDir">Working directory for analysis files</param>
    /// <param name="frameIndex">Current frame index</param>
    /// <returns>The binarized inference</returns>
    public Mat InferAndBinarize(string imagePath, string workDir, int frameIndex)
    {
        // The model path is checked before any file is read, so a missing model fails without
        // leaving output files.
        if (_settings.ModelPath is null)
        {
            throw new InvalidOperationException("ModelPath must be set before running inference.");
        }

        var img = Cv2.ImRead(imagePath);
        if (img.Empty())
        {
            throw new FileNotFoundException($"Image file not found or is empty: {imagePath}");
        }

        // By default inference reads the original file, and only the whole-tissue branch points it
        // at a halved copy.
        var inferenceInputPath = imagePath;
        if (_angioSettings.AnalyzeWholeTissue)
        {
            // With whole-tissue analysis the image is halved before its size is recorded, and
            // inference reads the halved copy written to the working directory.
            Cv2.Resize(img, img, new Size(img.Width / 2, img.Height / 2), 0, 0, InterpolationFlags.Linear);
            // Integer halving: 2048×1536 becomes 1024×768. The copy is named "<name>_half.png" in
            // the working directory, and AnalyzeSkeleton looks for it there when drawing.
            inferenceInputPath = HalvedImagePath(workDir, imagePath);
            Cv2.ImWrite(inferenceInputPath, img);
        }

        //inferenced image will be generated and written to disk by ImgProc
        var outputImagePath = System.IO.Path.Combine(workDir, System.IO.Path.GetFileNameWithoutExtension(imagePath) + "_infer.png");
        var inputImage = new AnalysisFileSpec(imagePath, "inference input", AnalysisContentType.InputImage);
        Settings.InputImagePaths.Add(inputImage);

        ImageProcessor.Infer(_settings.ModelPath, inferenceInputPath, outputImagePath);

        var savedInfer = new AnalysisFileSpec(outputImagePath, "inference output");
        savedInfer.TimePoint = TimeSpan.FromSeconds(frameIndex * Settings.SecondsPerFrame);
        // The recorded size is that of img, which is the halved size in whole-tissue mode.
        savedInfer.ImageWidth = img.Width;
        savedInfer.ImageHeight = img.Height;
        savedInfer.ContentType = AnalysisContentType.OutputImage;
        Settings.OutputImagesMeta.Add(savedInfer);
        savedInfer.Save(outputImagePath.Replace(".png", ".json"));

        OnStatusUpdate("Infered image " + System.IO.Path.GetFileName(imagePath) + "...", outputImagePath);

        //retrieve binarized inference from the output image
        var img2 = Cv2.ImRead(outputImagePath);
        // Only channel index 1 is kept, which is green in OpenCV's BGR order. The other channels
        // are released immediately.
        Cv2.Split(img2, out Mat[] inferenceChannels);
        var binarized = inferenceChannels[1].Clone();
        foreach (var c in inferenceChannels)
        {
            c.Dispose();
        }

        var binarized2 = new Mat();
        // A pixel above 100 becomes 255 and every other pixel becomes 0. Example: 101 becomes 255
        // and 100 becomes 0. The caller owns and disposes the returned Mat.
        Cv2.Threshold(binarized, binarized2, 100, 255, ThresholdTypes.Binary);
        return binarized2;
    }

    /// <summary>Analyzes skeleton for tube structures and branch points.</summary>
    /// <param name="srcImagePath">Source image path used for naming and composite output.</param>
    /// <param name="binarySkeleton">Binarized image containing loop structures to be skeletonized.</param>
    /// <param name="frameIndex">Current frame index for tracking.</param>
    /// <param name="frame">XML Frame to populate with tube data.</param>
    public void AnalyzeSkeleton(string srcImagePath, Mat binarySkeleton, int frameIndex, XMLAngiogenesisTrackingFile.AngiogenesisRecording.Frame frame)
    {
        // The skeleton is saved to disk before measuring, because the composite step later reloads
        // it from that file as a bitmap.
        var skeleton = ImageProcessor.Skeleton(binarySkeleton);

        // Save skeleton image
        var skeletonOutputPath = System.IO.Path.Combine(_settings.OutputImageAnalysisFolder ?? "", System.IO.Path.GetFileNameWithoutExtension(srcImagePath) + "_skeleton.png");
        var savedSkeleton = new AnalysisFileSpec(skeletonOutputPath, "Skeletonized image");
        savedSkeleton.TimePoint = TimeSpan.FromSeconds(frameIndex * Settings.SecondsPerFrame);
        savedSkeleton.ImageWidth = skeleton.Width;
        savedSkeleton.ImageHeight = skeleton.Height;
        savedSkeleton.ContentType = AnalysisContentType.OutputImage;
        savedSkeleton.Save(skeletonOutputPath.Replace(".png", ".json"));
        Settings.OutputImagesMeta.Add(savedSkeleton);
        Cv2.ImWrite(skeletonOutputPath, skeleton);

        OnStatusUpdate($"Skeletonized image {frameIndex}...", skeletonOutputPath);

        var analyzer = new SkeletonAnalyzer(skeleton);
        analyzer.process_tubes();
        // The minimum terminal-tube length is converted from microns to pixels and truncated.
        // Example: 0.65 µm per pixel gives 35/0.65 = 53.8, so 53 pixels.
        int kLengthToGauntlet = (int)(35 / _settings.MicronsPerPixel); //  35 microns
        analyzer.remove_terminal_tubes(kLengthToGauntlet);

        var tubes = analyzer.get_tubes();
        // The threshold expression always evaluates to 0 pixels for any nonzero MicronsPerPixel.
        var branches = analyzer.get_branches((int)(0 / _settings.MicronsPerPixel));

        // Populate XML Frame
        var tubeList = new XMLAngiogenesisTrackingFile.AngiogenesisRecording.TubeList();
        int tubeId = 0;
        foreach (var tubeSegment in tubes)
        {
            // Tube IDs start at 0. Length is the point count times the pixel size. Example: 140
            // points at 0.5 µm per pixel gives 70 µm.
            var points = tubeSegment.Select(p => new Point(p.X, p.Y)).ToList();
            tubeList.Add(new XMLAngiogenesisTrackingFile.AngiogenesisRecording.Tube
            {
                ID = tubeId++,
                Points = points,
                LengthMicrons = (float)(points.Count * _settings.MicronsPerPixel)
            });
        }

        var branchPoints = new XMLAngiogenesisTrackingFile.AngiogenesisRecording.BranchPoints();
        int branchId = 0;
        foreach (var b in branches)
        {
            branchPoints.Add(new XMLAngiogenesisTrackingFile.AngiogenesisRecording.BranchPoint
            {
                ID = branchId++,
                X = b.X,
                Y = b.Y,
                MatchingTubePoint = new Point(b.X, b.Y)
            });
        }

        frame.Tubes = tubeList;
        frame.Branches = branchPoints;
        // This is the sum of all tube point counts times the pixel size, so it equals the sum of
        // the individual LengthMicrons values.
        frame.TotalTubeLengthMicrons = tubes.Sum(t => t.Count) * (float)_settings.MicronsPerPixel;

        // Create composite image
        if (File.Exists(srcImagePath) && File.Exists(skeletonOutputPath))
        {
            // Whole-tissue analysis ran on the halved copy that InferAndBinarize wrote, so that copy is drawn under it.
            using var srcBitmap = new Bitmap(_angioSettings.AnalyzeWholeTissue
                ? HalvedImagePath(_settings.OutputImageAnalysisFolder ?? "", srcImagePath)
                : srcImagePath);
            using var skeletonBitmap = new Bitmap(skeletonOutputPath);

            var branchPointsForDrawing = frame.Branches.Select(b => new Point(b.X, b.Y)).ToList();
            
            // Convert XML Loops back to Blobs for drawing
            var primaryLoops = ConvertLoopsToBlobs(frame.Loops);
            var secondaryLoops = ConvertLoopsToBlobs(frame.LoopsBorderInclusive);
            
            DrawFinalTrackedTubes2(
                primaryLoops,
                branchPointsForDrawing,
                srcBitmap,
                tubes,
                frameIndex,
                skeletonBitmap,
                srcImagePath,
                "border-excluded"
            );

            // The second composite is drawn only when border-inclusive loops were stored. It
            // reuses the same source, tubes and branch points, so only the loop layer differs.
            if (frame.LoopsBorderInclusive is not null)
            {
                DrawFinalTrackedTubes2(
                    secondaryLoops,
                    branchPointsForDrawing,
                    srcBitmap,
                    tubes,
                    frameIndex,
                    skeletonBitmap,
                    srcImagePath,
                    "border-inclusive"
                );
            }
        }
    }

    /// <summary>Where whole-tissue analysis writes the halved copy of <paramref name="imagePath"/> that it infers on.</summary>
    private static string HalvedImagePath(string folder, string imagePath) =>
        System.IO.Path.Combine(folder, System.IO.Path.GetFileNameWithoutExtension(imagePath) + "_half.png");

    /// <summary>
    /// Rebuilds drawable blobs from stored loops; a null input gives an empty list. Area comes back
    /// in square microns truncated to int, not in pixels, so these blobs are meant for drawing by
    /// ID, center and perimeter.
    /// </summary>
    private static List<Blob> ConvertLoopsToBlobs(IEnumerable<XMLAngiogenesisTrackingFile.AngiogenesisRecording.Loop>? loops)
    {
        var blobs = new List<Blob>();
        if (loops is null)
        {
            return blobs;
        }

        foreach (var l in loops)
        {
            var b = new Blob
            {
                Id = l.CellID,
                Center = l.Center,
                Perimeter = l.Perimeter,
                SurfaceArea = (int)l.Area
            };
            blobs.Add(b);
        }
        return blobs;
    }

    /// <summary>
    /// Lists the image files directly inside a folder.
    /// </summary>
    private List<string> GetAllImageFiles(string folder)
    {
        // A missing folder throws instead of giving an empty list.
        if (!Directory.Exists(folder))
        {
            throw new DirectoryNotFoundException("The specified folder does not exist: " + folder);
        }
        var filters = new[] { "*.jpg", "*.png", "*.jpeg", "*.tif", "*.tiff", "*.bmp" };

        var files = new List<string>();

        foreach (var filter in filters)
        {
            // Results are grouped by pattern in the order listed above, with no sorting. Each
            // file's position in this list becomes its frame index, and so its time point.
            files.AddRange(Directory.GetFiles(folder, filter, SearchOption.TopDirectoryOnly));
        }

        return files;
    }

    /// <summary>
    /// This is the main execution loop for angiogenesis analysis.
    /// </summary>
    public void AnalyzeFolder()
    {
        try
        {
            // The output folder is required and created up front, since every later step writes
            // into it.
            var outputDir = _settings.OutputImageAnalysisFolder ?? throw new InvalidOperationException("OutputImageAnalysisFolder not set.");
            Directory.CreateDirectory(outputDir);
            OnStatusUpdate($"Initialized output directories.", string.Empty);

            //prepare to accumulate loop, tube, and branch data via XML.
            var result = new XMLAngiogenesisTrackingFile();

            // Set MicronsPerPixel for XML generation
            result.Recording.MicronsPerPixel = _settings.MicronsPerPixel;

            // The input folder must be set even when explicit files are used, although it is then
            // only named in a status message.
            var folder = _settings.InputImageFolder ?? throw new InvalidOperationException("InputImageFolder not set.");

            List<string> imagesToProcess;
            if (_angioSettings.ExplicitInputFiles is { Count: > 0 })
            {
                // Blank entries are dropped, relative paths are resolved against the current
                // directory, and paths that do not exist are dropped without a message.
                imagesToProcess = _angioSettings.ExplicitInputFiles
                    .Where(path => !string.IsNullOrWhiteSpace(path))
                    .Select(path => Path.GetFullPath(path))
                    .Where(File.Exists)
                    .ToList();
            }
            else
            {
                imagesToProcess = GetAllImageFiles(folder);
            }

            // Folder listing returns only image extensions, so videos can enter the run only
            // through the explicit file list.
            imagesToProcess = ExpandInputFiles(imagesToProcess, outputDir);

            var manifest = NotifyInputFilesExpanded(imagesToProcess.AsReadOnly());
            // On denial the run ends through the completion callback with an abort message, and
            // the finally block still removes any extracted video frames.
            if (!AwaitManifestGateApproval(manifest))
            {
                OnAnalysisComplete($"Analysis aborted for folder: {_settings.OutputImageAnalysisFolder}.");
                return;
            }

            OnStatusUpdate($"Found {imagesToProcess.Count} files to process in folder: {_settings.InputImageFolder}",
                string.Empty);

            for (var i = 0; i < imagesToProcess.Count; i++)
            {
                var filePath = imagesToProcess[i];
                OnStatusUpdate($"Processing file {i + 1} of {imagesToProcess.Count}: {Path.GetFileName(filePath)}",
                    string.Empty);
                // The index i gives both the FrameID and the time point, and a skipped file still
                // uses up its index, so later frames keep their place on the timeline.
                var inferredBinarized = InferAndBinarize(filePath, _settings.OutputImageAnalysisFolder, i);

                if (inferredBinarized is null || inferredBinarized.Empty())
                {
                    OnStatusUpdate("Skipped file " + Path.GetFileName(filePath) + " (empty or invalid).", string.Empty);
                    inferredBinarized?.Dispose();
                    continue;
                }

                try
                {
                    var binarizedOutputImageFile =
                        Path.Combine(outputDir, Path.GetFileNameWithoutExtension(filePath) +
                                                         "_infer_binarized.png");

                    var savedBinInfer =
                        new AnalysisFileSpec(
                            binarizedOutputImageFile,
                            "Binarized image after inference"); //csv line with binary inferred and its analysis files.
                    savedBinInfer.TimePoint = TimeSpan.FromSeconds(i * Settings.SecondsPerFrame);
                    savedBinInfer.ImageWidth = inferredBinarized.Width;
                    savedBinInfer.ImageHeight = inferredBinarized.Height;
                    savedBinInfer.ContentType = AnalysisContentType.OutputImage;
                    Settings.OutputImagesMeta.Add(savedBinInfer);

                    Cv2.ImWrite(binarizedOutputImageFile, inferredBinarized);
                    savedBinInfer.Save(binarizedOutputImageFile.Replace(".png", ".json"));
                    OnStatusUpdate("Saved binarized image for file " + Path.GetFileName(filePath) + ".",
                        binarizedOutputImageFile);

                    //Now blob loop(s) in the inference.
                    var frame = new XMLAngiogenesisTrackingFile.AngiogenesisRecording.Frame
                    {
                        FrameID = i,
                        ImageSurfaceAreaPixels = inferredBinarized.Width * inferredBinarized.Height
                    };
                    // This integer is the pixel width of the border band and is passed as
                    // borderThickness. The named argument excludeBorder: false below binds to the
                    // method's bool parameter, not to this local.
                    var excludeBorder = (int)(BorderExclusionPercentage * inferredBinarized.Width);
                    
                    OnStatusUpdate("Searching for loops in file " + Path.GetFileName(filePath) + ".", string.Empty);
                    Mat? primaryLoopMask = null;
                    Mat? secondaryLoopMask = null;
                    try
                    {
                        // Each pass clones the binarized image, so the two passes do not affect
                        // each other. The second pass keeps loops that touch the border band.
                        var primaryLoops = blobLoops(inferredBinarized, i, out primaryLoopMask, excludeBorder, filePath);
                        var secondaryLoops = blobLoops(inferredBinarized, i, out secondaryLoopMask, excludeBorder, filePath, excludeBorder: false);

                        frame.Loops = new XMLAngiogenesisTrackingFile.AngiogenesisRecording.LoopsFormation();
                        frame.LoopsBorderInclusive = new XMLAngiogenesisTrackingFile.AngiogenesisRecording.LoopsFormation();

                        // Microns per pixel is squared to get the area of one pixel. Example: 0.65
                        // µm per pixel gives 0.4225 µm².
                        var pixelAreaMicrons = _settings.MicronsPerPixel * _settings.MicronsPerPixel;
                        PopulateLoopCollection(primaryLoops, frame.Loops, pixelAreaMicrons);
                        PopulateLoopCollection(secondaryLoops, frame.LoopsBorderInclusive, pixelAreaMicrons);
                    }
                    finally
                    {
                        primaryLoopMask?.Dispose();
                        secondaryLoopMask?.Dispose();
                    }

                    OnStatusUpdate("Analyzing skeleton for file " + Path.GetFileName(filePath) + ".", string.Empty);
                    // This runs after both loop collections are stored on the frame, because the
                    // composites drawn inside it read those loops.
                    AnalyzeSkeleton(filePath, inferredBinarized, i, frame);

                    result.Recording.Frames.Add(frame);

                    // The recording's size comes from the binarized inference of index 0.
                    if (i == 0) {
                        result.Recording.Width = inferredBinarized.Width;
                        result.Recording.Height = inferredBinarized.Height;
                    }
                }
                finally
                {
                    // The binarized image is disposed even when a later step throws.
                    inferredBinarized.Dispose();
                }
            }

            //Save the XML tracking file.
            var xmlPath = _settings.OutputXmlPath ?? throw new InvalidOperationException("OutputXmlPath not set.");
            result.Save(xmlPath);
            OnStatusUpdate("Saved XML tracking file to " + xmlPath + ".", string.Empty);

            OnStatusUpdate("Completed analysis for folder: " + _settings.OutputImageAnalysisFolder + ".",
                string.Empty);
            OnAnalysisComplete("Analysis complete for folder: " + _settings.OutputImageAnalysisFolder + ".");
        }
        finally
        {
            // Runs on success, on a gate denial and after any exception, so extracted frames never
            // outlive the call.
            CleanupVideoFrameArtifacts();
        }
    }

    /// <summary>
    ///     Draw a debug overlay on a copy of the source image.
    /// </summary>
    /// <param name="loops">Copied from the classes loops collection for thread safety. The perimiter in each loop is assumed to be in clockwise order.</param>
    /// <param name="branchPoints">Copied from Cells in the tube analyzer for thread saftey.</param>
    /// <param name="src">The source image.</param>
    /// <param name="tubes">Tube collection for thread safety.</param>
    /// <param name="skeletonImage">Skeleton image for thread safety.</param>
    /// <param name="srcImagePath">We use this to construct a save path for the output image.</param>
    public void DrawFinalTrackedTubes2(List<Blob> loops, List<Point> branchPoints, Bitmap src,
        List<List<Point>> tubes, int frameIndex, Bitmap skeletonImage, string srcImagePath, string measurementLabel)
    {
        // Matrix33 scales the source's alpha channel by 15. Example: an alpha of 10 becomes 150.
        // Fully opaque sources look the same.
        ColorMatrix colorMatrix = new ColorMatrix();
        colorMatrix.Matrix33 = 15f;
        ImageAttributes imageAttributes = new ImageAttributes();
        imageAttributes.SetColorMatrix(colorMatrix, ColorMatrixFlag.Default, ColorAdjustType.Bitmap);

        // Create a new bitmap and copy the original into it so we don't alter the original.
        Bitmap? compositeImage = null;
        Graphics? graph = null;
        try
        {
            // The new bitmap starts with every pixel at zero ARGB. When the source is not drawn,
            // the tracks end up on a transparent black background.
            compositeImage = new Bitmap(src.Width, src.Height);
            graph = Graphics.FromImage(compositeImage);

            // Draw Analysis output
            if (!_angioSettings.DrawTracksOnBlack)
            {
                graph.DrawImage(
                    src,
                    new Rectangle(0, 0, src.Width, src.Height),
                    0,
                    0,
                    src.Width,
                    src.Height,
                    GraphicsUnit.Pixel,
                    imageAttributes);
            }
            

            using (SolidBrush br = new SolidBrush(Color.FromArgb(255, Color.Yellow)))
            using (Font f = new Font("Arial", src.Width > 1200 ? 20 : src.Width > 800 ? 16 : 12))
            {
                // In whole-tissue mode an empty loop list draws no message.
                if (loops.Count == 0 && !_angioSettings.AnalyzeWholeTissue)
                {
                    graph.DrawString("NO LOOPS DETECTED IN THIS IMAGE", f, br, new Point(src.Width / 3, src.Height / 2));
                }

                //draw loops to image
                foreach (var blob in loops)
                {
                    // Each loop gets its ID at the center and a blue cross 10 pixels wide. The
                    // fill is drawn after both, so at alpha 79 (about 31%) it tints them.
                    graph.DrawString(blob.Id.ToString(), f, br, blob.Center);
                    using Pen pen = new Pen(Color.Blue, 2);
                    graph.DrawLine(pen, new Point(blob.Center.X - 5, blob.Center.Y - 5), new Point(blob.Center.X + 5, blob.Center.Y + 5));
                    graph.DrawLine(pen, new Point(blob.Center.X - 5, blob.Center.Y + 5), new Point(blob.Center.X + 5, blob.Center.Y - 5));

                    // Colorize blob interior fill if setting enabled
                    if (ColorizeTrackingImage && blob.Perimeter != null && blob.Perimeter.Count >= 4)
                    {
                        // The palette colour repeats by ID. Example: with 12 colours, ID 13 uses
                        // index 1.
                        var fillColor = MetaViColors.MyPalette[blob.Id % MetaViColors.MyPalette.Count()];
                        using var fillBrush = new SolidBrush(Color.FromArgb(79, fillColor));
                        graph.FillPolygon(fillBrush, blob.Perimeter.ToArray());
                    }
                }

                using (Pen pen = new Pen(Color.Red))
                {
                    //draw nodes to image
                    for (var i = 0; i < skeletonImage.Width - 1; i++)
                    {
                        // Every nonblack skeleton pixel becomes a red diagonal stroke one pixel
                        // long. The loop bounds skip the last column and the last row.
                        for (var j = 0; j < skeletonImage.Height - 1; j++)
                        {
                            var p = skeletonImage.GetPixel(i, j);
                            if (p.R > 0 || p.G > 0 || p.B > 0)
                            {
                                graph.DrawLine(pen, new Point(i, j), new Point(i + 1, j + 1));
                            }
                        }
                    }
                }

                //draw branch points to image
                foreach (var pt in branchPoints)
                {
                    using (Pen pen = new Pen(Color.Yellow, 5))
                    {
                        // Branch crosses have a half-arm of 0.4% of the width, with a minimum of 3
                        // pixels. Example: a width of 2000 gives 8.
                        var lenX = (int)(.004f * src.Width);
                        if (lenX < 3)
                        {
                            lenX = 3;
                        }

                        graph.DrawLine(pen, new Point(pt.X - lenX, pt.Y - lenX), new Point(pt.X + lenX, pt.Y + lenX));
                        graph.DrawLine(pen, new Point(pt.X - lenX, pt.Y + lenX), new Point(pt.X + lenX, pt.Y - lenX));
                    }
                }

                //draw measurement rectangle
                var leftBorder = (int)(BorderExclusionPercentage * src.Width);
                var rightBorder = (int)((1.0f - BorderExclusionPercentage) * src.Width);
                var topBorder = (int)(BorderExclusionPercentage * src.Height);
                var bottomBorder = (int)((1.0f - BorderExclusionPercentage) * src.Height);
                using (var bluePen = new Pen(Color.Blue))
                {
                    bluePen.DashPattern = new float[] { 4, 4 };
                    graph.DrawLine(bluePen, new Point(leftBorder, topBorder), new Point(rightBorder, topBorder));
                    graph.DrawLine(bluePen,
                        new Point(rightBorder, topBorder),
                        new Point(rightBorder, bottomBorder));
                    graph.DrawLine(bluePen,
                        new Point(rightBorder, bottomBorder),
                        new Point(leftBorder, bottomBorder));
                    graph.DrawLine(bluePen,
                        new Point(leftBorder, bottomBorder),
                        new Point(leftBorder, topBorder));
                }

                var time = TimeSpan.FromSeconds(frameIndex * _settings.SecondsPerFrame);
                // The time is formatted as hours:minutes:seconds. Example: index 12 at 300 seconds
                // per frame gives "01:00:00".
                var myText = $"Time point: {time:hh\\:mm\\:ss}";
                using (var fontTime = new Font("Arial", TimePointFontSize(src)))
                {
                    using (var redBrush = new SolidBrush(Color.White))
                    {
                        int x = TimePointFontSize(src);
                        // The X position is half the border span minus a rough half text width,
                        // taking each character as half the font size. Example: span 1980, text of
                        // 19 characters and font 20 give 990 − (9×20)/2 = 900.
                        var textX = ((rightBorder - leftBorder) / 2) - ((myText.Length / 2) * x / 2);
                        // The text sits two font sizes above the bottom border line.
                        var textY = bottomBorder - (x * 2);
                        graph.DrawString(myText, fontTime, redBrush, new Point(textX, textY));
                    }
                }
            }

            //Save modified image to analysis path
            var outputDir = _settings.OutputImageAnalysisFolder ?? "";
            var measurementSuffix = string.IsNullOrWhiteSpace(measurementLabel)
                ? ""
                : "_" + measurementLabel;
            // Names follow the pattern "<name>_composite_border-excluded.png". The label keeps the
            // two composites for one frame from overwriting each other.
            var imageFileName = Path.Combine(outputDir, Path.GetFileNameWithoutExtension(srcImagePath) + "_composite" + measurementSuffix + ".png");
            compositeImage.Save(imageFileName, ImageFormat.Png);
            
            var savedComposite = new AnalysisFileSpec(imageFileName, "Composite image with loops and branches");
            savedComposite.TimePoint = TimeSpan.FromSeconds(frameIndex * Settings.SecondsPerFrame);
            savedComposite.ImageWidth = compositeImage.Width;
            savedComposite.ImageHeight = compositeImage.Height;
            savedComposite.ContentType = AnalysisContentType.OutputImage;
            Settings.OutputImagesMeta.Add(savedComposite);
            savedComposite.Save(imageFileName.Replace(".png", ".json"));

            OnStatusUpdate($"Saved composite image {measurementLabel} {frameIndex}...", imageFileName);
        }
        finally
        {
            // The Graphics is released before the bitmap it draws on.
            graph?.Dispose();
            compositeImage?.Dispose();
        }
    }

    protected int TimePointFontSize(Bitmap frame)
    {
        return TimePointFontSize(frame.Width, frame.Height);
    }

    /// <summary>
    /// The size depends only on height; width is ignored. Example: a height of 1024 gives 10 and
    /// 1500 gives 20.
    /// </summary>
    protected int TimePointFontSize(int width, int height)
    {
        if (height < 800) return 8;
        if (height < 1100) return 10;
        if (height < 1500) return 12;

        return 20;
    }
}
