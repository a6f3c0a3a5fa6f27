/*
 * Stores one blob's perimeter points and derives its bounding extents, center and diameter from
 * them each time Perimeter is assigned, including in the copy constructor. The distance and
 * containment helpers then measure points or other blobs against that Center or against the stored
 * perimeter.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using vellefen;

namespace vellefen;

public class Blob
{
    public int Id;
    public int DisappearedFrameCount;
    public float PercentBlackPixels;
    public int SurfaceArea;
    public float PeakValue;

    /// <summary>
    /// These start at opposite extremes so the first point compared replaces them; calculate resets
    /// them the same way before each scan.
    /// </summary>
    public int MaxX = int.MinValue, MinX = int.MaxValue;
    public int MaxY = int.MinValue, MinY = int.MaxValue;


    public bool IsFirstInAGroupOfOverlappers;

    public bool IsAnOverlapper;

    public bool IsMostPopular;

    public Point Center;

    public int Diameter;

    public int HasNeighbors;

    public bool HasAMatch;
    public bool IsContainedInABlob;
    public int HasChildren = 0;
    public bool ContainsABlob;

    private List<Point> PrivatePerimeter = new List<Point>();

    public List<Point> Perimeter { get { return PrivatePerimeter; } 
        // Null is rejected. The derived values are computed before the list is stored, and the
        // list is kept by reference, so later edits to it leave Center and Diameter unchanged.
        set {
            if (value == null)
                throw new ArgumentNullException(nameof(value));

            this.calculate(value);
            PrivatePerimeter = value;
        } }

    public List<Point> VesssellWallPerimeter { get; } = new();
    public List<Blob> OverlappingToThisBlob { get; } = new();
    public Blob ParentBlob { get; set; }

    public Blob() { }

    public Blob(Blob rhs)
    {
        if (rhs == null)
            throw new ArgumentNullException(nameof(rhs));

        // Copying the list keeps the two blobs from sharing one perimeter. The assignment
        // recomputes Center and the extents, and Diameter is then overwritten from rhs.
        this.Perimeter = new List<Point>(rhs.Perimeter);
        this.Id = rhs.Id;
        this.DisappearedFrameCount = rhs.DisappearedFrameCount;
        this.Diameter = rhs.Diameter;
    }

    public bool isTheSameLocation(Blob b)
    {
        return b.Center.X == this.Center.X && b.Center.Y == this.Center.Y;
    }

    public bool containsThisBlob(Blob b, int radius)
    {
        // Only center distance is compared: centers (0,0) and (3,4) are 5 apart, so radius 5 gives
        // false and 6 gives true.
        return distance(b.Center, this.Center) < radius;
    }

    public bool isPointOnPerimOfBlob(PointF ptF)
    {
        Point pt = new Point((int)ptF.X, (int)ptF.Y);

        // With an empty perimeter minDis stays at MaxValue, so the method returns false. Otherwise
        // true means the nearest perimeter point is under 2 pixels away.
        double minDis = double.MaxValue;
        foreach (var p in this.Perimeter)
        {
            var dis = distance(p, pt);
            if (dis < minDis)
                minDis = dis;
        }

        return minDis < 2.0;
    }

    public bool containsThisPt(PointF pt, double radius)
    {
        return distance(new Point((int)pt.X, (int)pt.Y), this.Center) < radius;
    }
    public bool containsThisPt(PointF pt)
    {
        return distance(new Point((int)pt.X, (int)pt.Y), this.Center) < (this.Diameter / 2);
    }
    public double distance(Point p2)
    {
        var divX = this.Center.X - p2.X;
        var divY = this.Center.Y - p2.Y;
        return Math.Sqrt(Math.Pow(divX, 2) + Math.Pow(divY, 2));
    }

    public static double distance(Point p1, Point p2)
    {
        var divX = p1.X - p2.X;
        var divY = p1.Y - p2.Y;
        return Math.Sqrt(Math.Pow(divX, 2) + Math.Pow(divY, 2));
    }
    private void calculate(List<Point> pts)
    {
        // Empty input zeroes Diameter and Center but leaves the Min/Max fields as they were.
        if (pts == null || pts.Count < 1)
        {
            this.Diameter = 0;
            this.Center.X = 0;
            this.Center.Y = 0;
            return;
        }

        this.MinX = int.MaxValue;
        this.MaxX = int.MinValue;

        this.MinY = int.MaxValue;
        this.MaxY = int.MinValue;

        // Diameter is the largest distance between any two perimeter points, found by comparing
        // every ordered pair, so the cost grows with the square of the point count.
        int avgX = 0, avgY = 0;  double calcDiameter = double.MinValue;
        for (int i = 0; i < pts.Count; i++)
        {
            if (pts[i].X < MinX)
                MinX = pts[i].X;
            if (pts[i].X > MaxX)
                MaxX = pts[i].X;

            if (pts[i].Y < MinY)
                MinY = pts[i].Y;
            if (pts[i].Y > MaxY)
                MaxY = pts[i].Y;

            avgX += pts[i].X;
            avgY += pts[i].Y;

            for (int j = 0; j < pts.Count; j++)
            {
                if (j != i)
                {
                    var x = pts[j].X - pts[i].X;
                    var y = pts[j].Y - pts[i].Y;
                    var d = Math.Sqrt(Math.Pow(x, 2) + Math.Pow(y, 2));

                    if (d > calcDiameter)
                        calcDiameter = d;
                }
            }
        }

        // Both results truncate: (0,0) and (3,3) are 4.24 apart, giving 4, and X values 1 and 6
        // give a center X of 3.
        this.Diameter = (int)calcDiameter;
        this.Center.X = avgX / pts.Count;
        this.Center.Y = avgY / pts.Count;
    }

}
