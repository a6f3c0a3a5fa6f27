using System.Runtime.CompilerServices;

namespace vellefen.Tests;

internal static class GdiPlusFirst
{
    /// <summary>
    /// OpenCvSharp's Linux native library exports a libpng of its own; when it loads before libgdiplus, the system
    /// libpng that libgdiplus reads PNGs with binds to those symbols and crashes. Loading libgdiplus first avoids it.
    /// </summary>
    [ModuleInitializer]
    internal static void Load()
    {
        if (OperatingSystem.IsLinux())
            new System.Drawing.Bitmap(1, 1).Dispose();
    }
}
