using System;
using System.Collections.Generic;
using System.Drawing;

namespace vellefen;

/// <summary>
/// Scan-line flood filler over an <see cref="EditableBitmap"/>: fills the 4-connected region of the seed's colour
/// (within <see cref="Tolerance"/> on each channel) with <see cref="FillColor"/>, one horizontal run at a time.
/// </summary>
public class QueueLinearFloodFiller
{
    /// <summary>Largest difference on any of B, G, R from the seed's colour that still counts as that colour.</summary>
    public const int Tolerance = 8;

    public Color FillColor { get; set; }
    public EditableBitmap? Bitmap { get; set; }

    private FloodFillRangeQueue _ranges = new();
    private bool[] _visited = Array.Empty<bool>();
    private byte[] _startColor = new byte[3];

    /// <summary>Takes the fill colour of <paramref name="configSource"/> when one is given.</summary>
    public QueueLinearFloodFiller(QueueLinearFloodFiller? configSource)
    {
        if (configSource != null)
        {
            FillColor = configSource.FillColor;
        }
    }

    /// <summary>
    /// Fills from <paramref name="pt"/>. <paramref name="pointCount"/> is the number of pixels filled;
    /// <paramref name="perimeter"/> holds, for every horizontal run, its left end then its right end.
    /// </summary>
    public void FloodFill(Point pt, out int pointCount, out List<Point> perimeter)
    {
        if (Bitmap is null)
            throw new InvalidOperationException("Bitmap must be set before FloodFill.");

        pointCount = 0;
        perimeter = new List<Point>();
        var width = Bitmap.Width;
        var height = Bitmap.Height;
        if (pt.X < 0 || pt.Y < 0 || pt.X >= width || pt.Y >= height)
            return;

        _visited = new bool[width * height];
        _ranges = new FloodFillRangeQueue();
        Array.Copy(Bitmap.Bits, pt.Y * Bitmap.Stride + pt.X * 4, _startColor, 0, 3);

        pointCount += LinearFill(pt.X, pt.Y, width, perimeter);
        while (_ranges.Count > 0)
        {
            var range = _ranges.Dequeue();
            foreach (var y in new[] { range.Y - 1, range.Y + 1 })
            {
                if (y < 0 || y >= height)
                    continue;
                for (var x = range.StartX; x <= range.EndX; x++)
                {
                    if (CanFill(x, y, width))
                    {
                        pointCount += LinearFill(x, y, width, perimeter);
                    }
                }
            }
        }
    }

    /// <summary>Fills the run through (x, y) as far as it reaches left and right, queues it and returns its length.</summary>
    private int LinearFill(int x, int y, int width, List<Point> perimeter)
    {
        var left = x;
        while (left > 0 && CanFill(left - 1, y, width))
            left--;
        var right = x;
        while (right < width - 1 && CanFill(right + 1, y, width))
            right++;

        for (var i = left; i <= right; i++)
        {
            _visited[y * width + i] = true;
            var offset = y * Bitmap!.Stride + i * 4;
            Bitmap.Bits[offset] = FillColor.B;
            Bitmap.Bits[offset + 1] = FillColor.G;
            Bitmap.Bits[offset + 2] = FillColor.R;
            Bitmap.Bits[offset + 3] = FillColor.A;
        }

        var range = new FloodFillRange(left, right, y);
        _ranges.Enqueue(ref range);
        perimeter.Add(new Point(left, y));
        perimeter.Add(new Point(right, y));
        return right - left + 1;
    }

    private bool CanFill(int x, int y, int width)
    {
        if (_visited[y * width + x])
            return false;
        var offset = y * Bitmap!.Stride + x * 4;
        for (var c = 0; c < 3; c++)
        {
            if (Math.Abs(Bitmap.Bits[offset + c] - _startColor[c]) > Tolerance)
                return false;
        }
        return true;
    }
}
