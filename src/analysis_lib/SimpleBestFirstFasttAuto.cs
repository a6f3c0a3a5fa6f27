/*
 * Declares a delegate that passes x and y by reference, and four reservoir positions.
 */
using OpenCvSharp;

namespace vellefen
{
    internal delegate void UpdateScreenDelegate(ref int x, ref int y);

    public enum ReservoirLocation
    {
        Bottom = 0,
        Top = 1,
        Right = 2,
        Left = 3
    }
}
