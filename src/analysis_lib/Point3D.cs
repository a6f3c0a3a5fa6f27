/*
 * A mutable three-float position whose equality and hash both read X, Y and Z; Equals defers to
 * the == operator, so both paths agree.
 */
namespace vellefen;

/// <summary>
/// A cell position in a tracking file. Compared by value; a null position equals only another null.
/// </summary>
public class Point3D
{
    public float X;
    public float Y;
    public float Z;

    public Point3D() { }

    public Point3D(float x, float y, float z)
    {
        X = x;
        Y = y;
        Z = z;
    }

    public override int GetHashCode() => (X, Y, Z).GetHashCode();

    public override bool Equals(object? obj) => obj is Point3D other && this == other;

    public static bool operator ==(Point3D? current, Point3D? other)
    {
        // Null cases are settled by the NullObjectCompare verdict alone; coordinates are compared,
        // with exact float equality, only when neither side is null.
        var nullCompareResult = NullObjectCompare.AreNullObjectsEqual(current, other);
        if (nullCompareResult != NullObjectCompare.NULL_OBJECT_COMPARE.NEITHER_NULL)
        {
            return nullCompareResult == NullObjectCompare.NULL_OBJECT_COMPARE.EQUAL;
        }
        return current!.X == other!.X && current.Y == other.Y && current.Z == other.Z;
    }

    public static bool operator !=(Point3D? current, Point3D? other) => !(current == other);
}
