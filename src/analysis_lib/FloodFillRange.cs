namespace vellefen;

/// <summary>
/// A horizontal run of filled pixels, from StartX to EndX inclusive, on row Y.
/// </summary>
internal struct FloodFillRange
{
    public int StartX;
    public int EndX;
    public int Y;

    public FloodFillRange(int startX, int endX, int y)
    {
        StartX = startX;
        EndX = endX;
        Y = y;
    }
}
