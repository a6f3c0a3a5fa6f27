using OpenCvSharp;
using vellefen;
using static vellefen.AnalyzeCellMigration;

namespace analysis_lib.Analyzers.CellMigration;

/// <summary>
/// Generates scatter plots of cell tracks with origin-centering for the selected reservoir location.
/// </summary>
public class IbidiTrackPlotter
{
    private readonly AnalyzeCellMigrationSetting _settings;
    private readonly ReservoirLocation _reservoirLocation;

    // Plot dimensions
    private const int PlotWidth = 620;
    private const int PlotHeight = 520;
    private const int MarginLeft = 60;
    private const int MarginRight = 40;
    private const int MarginTop = 40;
    private const int MarginBottom = 60;

    // Colors (BGR format for OpenCV)
    private static readonly Scalar ColorBackground = new(255, 255, 255);    // White
    private static readonly Scalar ColorAxes = new(0, 0, 0);                // Black axes
    private static readonly Scalar ColorGrid = new(200, 200, 200);          // Light gray grid
    private static readonly Scalar ColorTrack = new(60, 20, 220);           // Crimson (BGR)
    private static readonly Scalar ColorEndpoint = new(89, 89, 89);         // Gray (BGR)
    private static readonly Scalar ColorCenterMass = new(255, 180, 30);     // Blue (BGR)
    private static readonly Scalar ColorOrigin = new(25, 25, 25);           // Gray-black (BGR)
    private static readonly Scalar ColorText = new(0, 0, 0);                // Black text

    /// <summary>
    /// Initialize the plotter with analysis settings.
    /// </summary>
    public IbidiTrackPlotter(AnalyzeCellMigrationSetting settings)
    {
        _settings = settings;
        // The location is read here once; every point of every track uses this value.
        _reservoirLocation = settings.ChemoattractantLocation;
    }

    /// <summary>
    /// Generate a scatter plot of tracks centered at origin (every track starts at the origin).
    /// </summary>
    /// <param name="tracks">List of tracks to plot</param>
    /// <param name="currentFrame">Current frame number for display</param>
    /// <param name="title">Optional plot title</param>
    /// <returns>BGR Mat image of the plot</returns>
    public Mat GeneratePlot(List<Track> tracks, int currentFrame, string? title = null)
    {
        if (tracks == null || tracks.Count == 0)
        {
            return CreateEmptyPlot("No tracks available");
        }

        // Filter tracks to those with at least 2 points
        var validTracks = tracks.Where(t => t.Points.Count >= 2).ToList();
        // A track needs at least two points to draw a segment and to have an end point distinct
        // from its start.
        if (validTracks.Count == 0)
        {
            return CreateEmptyPlot("No valid tracks (need 2+ points)");
        }

        // Normalize tracks to start at origin (0, 0)
        var normalizedTracks = NormalizeTracks(validTracks);

        // Transform to ibidi coordinate system
        var ibidiTracks = TransformToIbidiCoordinates(normalizedTracks);

        // Create plot canvas
        var plot = new Mat(PlotHeight, PlotWidth, MatType.CV_8UC3, ColorBackground);

        // Collect all points for the bounds (15% padding)
        var allPoints = ibidiTracks.SelectMany(t => t).ToList();

        // Compute center of mass and add to points for bounds calculation
        var centerOfMass = ComputeCenterOfMass(ibidiTracks);
        // The centre of mass and the origin are added so the bounds also contain those markers and
        // the line between them.
        allPoints.Add(centerOfMass);
        allPoints.Add(new Point2d(0, 0));  // Always include origin

        var bounds = ComputeBounds(allPoints, 0.15);  // 15% padding

        // Draw grid and axes
        DrawGrid(plot, bounds);
        // Later drawing covers earlier drawing. Grid and axes go first, then paths, then end
        // points, markers, labels and legend on top.
        DrawAxes(plot, bounds);

        // Draw tracks
        foreach (var track in ibidiTracks)
        {
            DrawTrack(plot, track, bounds);
        }

        // Draw endpoints
        foreach (var track in ibidiTracks)
        {
            // After normalising and rotating, the last point is the cell's displacement from its
            // start.
            var end = track[^1];
            DrawPoint(plot, end, bounds, ColorEndpoint, 4);
        }

        // Draw origin (M_start = center at 0,0)
        DrawMarker(plot, new Point2d(0, 0), bounds, ColorOrigin, MarkerTypes.Cross, 14, 2);

        // Draw center of mass of the track endpoints
        DrawMarker(plot, centerOfMass, bounds, ColorCenterMass, MarkerTypes.TiltedCross, 18, 3);

        // Draw line from M_start (0,0) to M_end (center of mass)
        DrawLine(plot, new Point2d(0, 0), centerOfMass, bounds, ColorCenterMass, 2, LineTypes.Link4);

        // Draw perpendicular lines from center of mass to axes
        DrawLine(plot, new Point2d(centerOfMass.X, 0), centerOfMass, bounds, ColorGrid, 1, LineTypes.Link4);
        // These two lines drop from the centre of mass to the x and y axes to show its components.
        DrawLine(plot, new Point2d(0, centerOfMass.Y), centerOfMass, bounds, ColorGrid, 1, LineTypes.Link4);

        // Draw labels
        DrawLabels(plot, bounds);

        // Draw title if provided
        if (!string.IsNullOrEmpty(title))
        {
            // Centring is approximate and assumes about 12 px per character at this font scale.
            Cv2.PutText(plot, title, new Point(PlotWidth / 2 - (title.Length * 6), 25),
                HersheyFonts.HersheySimplex, 0.7, ColorText, 2);
        }

        // Draw legend
        DrawLegend(plot);

        // Draw frame info
        var frameInfo = $"Frame {currentFrame}";
        Cv2.PutText(plot, frameInfo, new Point(PlotWidth - 120, PlotHeight - 10),
            HersheyFonts.HersheySimplex, 0.5, ColorText, 1);

        return plot;
    }

    /// <summary>
    /// This returns a blank plot of the same size with a message, so callers always get an image of
    /// one size.
    /// </summary>
    private Mat CreateEmptyPlot(string message)
    {
        var plot = new Mat(PlotHeight, PlotWidth, MatType.CV_8UC3, ColorBackground);
        Cv2.PutText(plot, message, new Point(PlotWidth / 2 - (message.Length * 5), PlotHeight / 2),
            HersheyFonts.HersheySimplex, 0.7, ColorText, 2);
        return plot;
    }

    /// <summary>
    /// Subtracting each track's first point makes every path start at (0, 0). Integer pixel
    /// coordinates become doubles here.
    /// </summary>
    private List<List<Point2d>> NormalizeTracks(List<Track> tracks)
    {
        // Normalize each track to start at (0, 0)
        var normalized = new List<List<Point2d>>();

        foreach (Track track in tracks)
        {
            var points = new List<Point2d>();
            // Points[0] exists because only tracks with 2 or more points reach this method.
            OpenCvSharp.Point origin = track.Points[0];

            foreach (OpenCvSharp.Point point in track.Points)
            {
                points.Add(new Point2d(
                    point.X - origin.X,
                    point.Y - origin.Y));
            }

            normalized.Add(points);
        }

        return normalized;
    }

    private List<List<Point2d>> TransformToIbidiCoordinates(List<List<Point2d>> imageTracks)
    {
        // Transform from image coordinates to ibidi coordinates (y axis toward chemotactic source)
        //
        // Transformations:
        // - Bottom: (x, y) -> (x, y)   [no change, since y is already toward source]
        // - Top:    (x, y) -> (-x, -y) [180° rotation]
        // - Right:  (x, y) -> (-y, x)
        // - Left:   (x, y) -> (y, -x)

        var ibidiTracks = new List<List<Point2d>>();

        foreach (List<Point2d> track in imageTracks)
        {
            var ibidiTrack = new List<Point2d>();
            foreach (Point2d point in track)
            {
                ibidiTrack.Add(ImageToIbidi(point));
            }
            ibidiTracks.Add(ibidiTrack);
        }

        return ibidiTracks;
    }

    private Point2d ImageToIbidi(Point2d imagePoint)
    {
        double x = imagePoint.X;
        double y = imagePoint.Y;

        // Each case is a rotation, so distances from the origin are kept. In every case an image
        // step toward the reservoir becomes +y; for Right, (1, 0) maps to (0, 1).
        return _reservoirLocation switch
        {
            ReservoirLocation.Bottom => new Point2d(x, y),      // No change
            ReservoirLocation.Top => new Point2d(-x, -y),       // 180° rotation
            ReservoirLocation.Right => new Point2d(-y, x),
            ReservoirLocation.Left => new Point2d(y, -x),
            _ => throw new ArgumentException($"Unknown reservoir location: {_reservoirLocation}")
        };
    }

    /// <summary>
    /// The tracks list must not be empty. An empty list gives 0/0, which is NaN for doubles and not
    /// an exception. GeneratePlot ensures there is at least one track.
    /// </summary>
    private Point2d ComputeCenterOfMass(List<List<Point2d>> tracks)
    {
        // Compute center of mass from track ENDPOINTS (not starting points)
        // This represents where cells end up relative to the origin at the start
        var endpoints = tracks.Select(t => t[^1]).ToList();
        // Example: end points (10, 20) and (30, -4) give a centre of mass of (20, 8).
        double avgX = endpoints.Sum(p => p.X) / endpoints.Count;
        double avgY = endpoints.Sum(p => p.Y) / endpoints.Count;
        return new Point2d(avgX, avgY);
    }

    /// <summary>
    /// Bounds are a square centred on the origin, so both axes always pass through the middle of
    /// the plot and the x and y data ranges are equal.
    /// </summary>
    private (double xMin, double xMax, double yMin, double yMax) ComputeBounds(
        List<Point2d> points, double padding)
    {
        double maxVal = points.Select(p => Math.Max(Math.Abs(p.X), Math.Abs(p.Y))).Max();
        // With every point at the origin maxVal would be 0. The range would then be 0, which would
        // divide by zero in ToPlotCoordinates and make Log10 return negative infinity in DrawGrid.
        // The floor of 1 keeps limit at 1.15 or more.
        if (maxVal < 1)
            maxVal = 1;

        // Example: farthest coordinate 100 with padding 0.15 gives limit 115, so bounds are
        // -115..115.
        double limit = maxVal * (1.0 + padding);

        return (-limit, limit, -limit, limit);
    }

    private Point ToPlotCoordinates(Point2d dataPoint, (double xMin, double xMax, double yMin, double yMax) bounds)
    {
        // The drawable area is 520 x 420 px (620-60-40 by 520-40-60). Equal data ranges therefore
        // get different pixel scales on x and y.
        int width = PlotWidth - MarginLeft - MarginRight;
        int height = PlotHeight - MarginTop - MarginBottom;

        double xRange = bounds.xMax - bounds.xMin;
        double yRange = bounds.yMax - bounds.yMin;

        int px = MarginLeft + (int)((dataPoint.X - bounds.xMin) / xRange * width);
        // Image rows grow downward, so y is subtracted from the bottom of the drawing area and
        // positive data y is drawn upward. Example: with bounds ±115 the origin maps to (320,
        // 250).
        int py = MarginTop + height - (int)((dataPoint.Y - bounds.yMin) / yRange * height);

        return new Point(px, py);
    }

    private void DrawGrid(Mat plot, (double xMin, double xMax, double yMin, double yMax) bounds)
    {
        // The step is half the largest power of ten not above the range. Example: range 230 gives
        // 10^2 / 2 = 50. Because the range is at least 2.3, the step is at least 0.5, which keeps
        // the loops finite and the line count below about 20 per side.
        double xRange = bounds.xMax - bounds.xMin;
        double yRange = bounds.yMax - bounds.yMin;

        // Vertical grid lines
        double xStep = Math.Pow(10, Math.Floor(Math.Log10(xRange))) / 2;
        // Stepping outward from 0 in both directions puts one grid line exactly on the axis.
        for (double x = 0; x <= bounds.xMax; x += xStep)
        {
            var p1 = ToPlotCoordinates(new Point2d(x, bounds.yMin), bounds);
            var p2 = ToPlotCoordinates(new Point2d(x, bounds.yMax), bounds);
            Cv2.Line(plot, p1, p2, ColorGrid, 1, LineTypes.AntiAlias);
        }
        for (double x = -xStep; x >= bounds.xMin; x -= xStep)
        {
            var p1 = ToPlotCoordinates(new Point2d(x, bounds.yMin), bounds);
            var p2 = ToPlotCoordinates(new Point2d(x, bounds.yMax), bounds);
            Cv2.Line(plot, p1, p2, ColorGrid, 1, LineTypes.AntiAlias);
        }

        // Horizontal grid lines
        double yStep = Math.Pow(10, Math.Floor(Math.Log10(yRange))) / 2;
        for (double y = 0; y <= bounds.yMax; y += yStep)
        {
            var p1 = ToPlotCoordinates(new Point2d(bounds.xMin, y), bounds);
            var p2 = ToPlotCoordinates(new Point2d(bounds.xMax, y), bounds);
            Cv2.Line(plot, p1, p2, ColorGrid, 1, LineTypes.AntiAlias);
        }
        for (double y = -yStep; y >= bounds.yMin; y -= yStep)
        {
            var p1 = ToPlotCoordinates(new Point2d(bounds.xMin, y), bounds);
            var p2 = ToPlotCoordinates(new Point2d(bounds.xMax, y), bounds);
            Cv2.Line(plot, p1, p2, ColorGrid, 1, LineTypes.AntiAlias);
        }
    }

    private void DrawAxes(Mat plot, (double xMin, double xMax, double yMin, double yMax) bounds)
    {
        // X-axis (horizontal)
        var xAxisStart = ToPlotCoordinates(new Point2d(bounds.xMin, 0), bounds);
        var xAxisEnd = ToPlotCoordinates(new Point2d(bounds.xMax, 0), bounds);
        Cv2.Line(plot, xAxisStart, xAxisEnd, ColorAxes, 2, LineTypes.AntiAlias);

        // Y-axis (vertical)
        var yAxisStart = ToPlotCoordinates(new Point2d(0, bounds.yMin), bounds);
        var yAxisEnd = ToPlotCoordinates(new Point2d(0, bounds.yMax), bounds);
        Cv2.Line(plot, yAxisStart, yAxisEnd, ColorAxes, 2, LineTypes.AntiAlias);
    }

    /// <summary>
    /// Track.Count - 1 segments join consecutive points. A single point would draw nothing.
    /// </summary>
    private void DrawTrack(Mat plot, List<Point2d> track, (double xMin, double xMax, double yMin, double yMax) bounds)
    {
        for (int i = 0; i < track.Count - 1; i++)
        {
            var p1 = ToPlotCoordinates(track[i], bounds);
            var p2 = ToPlotCoordinates(track[i + 1], bounds);
            Cv2.Line(plot, p1, p2, ColorTrack, 2, LineTypes.AntiAlias);
        }
    }

    private void DrawPoint(Mat plot, Point2d dataPoint, (double xMin, double xMax, double yMin, double yMax) bounds,
        Scalar color, int radius)
    {
        var plotPoint = ToPlotCoordinates(dataPoint, bounds);
        // A thickness of -1 makes OpenCV fill the circle.
        Cv2.Circle(plot, plotPoint, radius, color, -1, LineTypes.AntiAlias);
    }

    private void DrawMarker(Mat plot, Point2d dataPoint, (double xMin, double xMax, double yMin, double yMax) bounds,
        Scalar color, MarkerTypes markerType, int markerSize, int thickness)
    {
        var plotPoint = ToPlotCoordinates(dataPoint, bounds);
        Cv2.DrawMarker(plot, plotPoint, color, markerType, markerSize, thickness, LineTypes.AntiAlias);
    }

    private void DrawLine(Mat plot, Point2d start, Point2d end,
        (double xMin, double xMax, double yMin, double yMax) bounds, Scalar color, int thickness, LineTypes lineType)
    {
        var p1 = ToPlotCoordinates(start, bounds);
        var p2 = ToPlotCoordinates(end, bounds);
        Cv2.Line(plot, p1, p2, color, thickness, lineType);
    }

    private void DrawLabels(Mat plot, (double xMin, double xMax, double yMin, double yMax) bounds)
    {
        // X-axis label (bottom)
        string xLabel = "X (perpendicular) [µm]";
        Cv2.PutText(plot, xLabel, new Point(PlotWidth / 2 - (xLabel.Length * 4), PlotHeight - 15),
            HersheyFonts.HersheySimplex, 0.5, ColorText, 1);

        // Y-axis label (left side) - rotated 90 degrees is complex in OpenCV, use abbreviated vertical text
        Cv2.PutText(plot, "Y", new Point(10, PlotHeight / 2 - 80),
            HersheyFonts.HersheySimplex, 0.6, ColorText, 1);
        Cv2.PutText(plot, "(toward", new Point(5, PlotHeight / 2 - 40),
            HersheyFonts.HersheySimplex, 0.4, ColorText, 1);
        Cv2.PutText(plot, "chemo-", new Point(5, PlotHeight / 2 - 10),
            HersheyFonts.HersheySimplex, 0.4, ColorText, 1);
        Cv2.PutText(plot, "attract)", new Point(5, PlotHeight / 2 + 20),
            HersheyFonts.HersheySimplex, 0.4, ColorText, 1);
    }

    private void DrawLegend(Mat plot)
    {
        // The legend uses fixed pixel positions, not data coordinates. It stays in the same spot
        // whatever the bounds and is drawn over any data beneath it.
        int x = 70;
        int y = 380;
        int lineHeight = 22;

        // Draw legend items
        // Track path
        Cv2.Line(plot, new Point(x, y), new Point(x + 30, y), ColorTrack, 2, LineTypes.AntiAlias);
        Cv2.PutText(plot, "Cell path", new Point(x + 40, y + 5),
            HersheyFonts.HersheySimplex, 0.4, ColorText, 1);
        y += lineHeight;

        // Dispersion line
        Cv2.Line(plot, new Point(x, y), new Point(x + 30, y), ColorCenterMass, 2, LineTypes.Link4);
        Cv2.PutText(plot, "Euclidean dist", new Point(x + 40, y + 5),
            HersheyFonts.HersheySimplex, 0.4, ColorText, 1);
        y += lineHeight;

        // Endpoint
        Cv2.Circle(plot, new Point(x + 15, y), 4, ColorEndpoint, -1, LineTypes.AntiAlias);
        Cv2.PutText(plot, "Endpoint", new Point(x + 40, y + 5),
            HersheyFonts.HersheySimplex, 0.4, ColorText, 1);
        y += lineHeight;

        // Center of mass
        Cv2.DrawMarker(plot, new Point(x + 15, y), ColorCenterMass, MarkerTypes.TiltedCross, 14, 2, LineTypes.AntiAlias);
        Cv2.PutText(plot, "M_end (CoM)", new Point(x + 40, y + 5),
            HersheyFonts.HersheySimplex, 0.4, ColorText, 1);
        y += lineHeight;

        // Origin
        Cv2.DrawMarker(plot, new Point(x + 15, y), ColorOrigin, MarkerTypes.Cross, 14, 2, LineTypes.AntiAlias);
        Cv2.PutText(plot, "M_start = (0,0)", new Point(x + 40, y + 5),
            HersheyFonts.HersheySimplex, 0.4, ColorText, 1);
    }
}
