/*
 * Plain holder for one connected component's id, area, bounding box and centroid, using
 * OpenCvSharp types.
 */
using System.Drawing;
using static OpenCvSharp.FileStorage;
using OpenCvSharp;
using OpenCvSharp.Extensions;

namespace vellefen;

public class ConnectedComponentStats
{
    public int Id { get; set; }
    public int Area { get; set; }
    public OpenCvSharp.Rect BoundingBox { get; set; }
    public OpenCvSharp.Point Centroid { get; set; }

}
