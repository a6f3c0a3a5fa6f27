using OpenCvSharp;

// The cell-migration analysers share one inference session per process, which a run disposes at its
// end (as the program does after all wells): the tests take turns.
[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace vellefen.Tests;

/// <summary>Makes the tests' input at run time: temporary folders, tube networks and moving cells.</summary>
public static class TestImages
{
    public static string RepoRoot { get; } = FindRepoRoot();

    public static string TubeModel => Path.Combine(RepoRoot, "stubs", "models", "painting-model-tube.onnx");
    public static string CellModel => Path.Combine(RepoRoot, "stubs", "models", "cells-prirovo-lab.onnx");

    public static string NewFolder(string name)
    {
        var path = Path.Combine(Path.GetTempPath(), "vellefen-tests", name + "-" + Guid.NewGuid().ToString("N")[..8]);
        Directory.CreateDirectory(path);
        return path;
    }

    /// <summary>A bright grid of tubes on a dark ground: a 3 x 3 lattice of closed loops, shifted by <paramref name="shift"/>.</summary>
    public static void WriteTubeNetwork(string path, int shift = 0)
    {
        using var img = new Mat(384, 384, MatType.CV_8UC3, Scalar.All(10));
        for (var k = 0; k < 4; k++)
        {
            var p = 48 + shift + k * 96;
            Cv2.Line(img, new Point(p, 20), new Point(p, 364), Scalar.All(230), 9);
            Cv2.Line(img, new Point(20, p), new Point(364, p), Scalar.All(230), 9);
        }
        Cv2.ImWrite(path, img);
    }

    /// <summary>Frames of bright discs on a dark ground; disc i sits at <paramref name="positions"/>(i, frame).</summary>
    public static void WriteCellFrames(string folder, int frames, int cells, Func<int, int, Point> positions, int size = 256)
    {
        for (var f = 0; f < frames; f++)
        {
            using var img = new Mat(size, size, MatType.CV_8UC3, Scalar.All(5));
            for (var c = 0; c < cells; c++)
                Cv2.Circle(img, positions(c, f), 6, Scalar.All(240), -1);
            Cv2.ImWrite(Path.Combine(folder, $"frame_{f:D3}.png"), img);
        }
    }

    private static string FindRepoRoot()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (dir != null && !File.Exists(Path.Combine(dir.FullName, "vellefen.sln")))
            dir = dir.Parent;
        return dir?.FullName ?? throw new DirectoryNotFoundException("vellefen.sln not found above the test folder.");
    }
}
