using System.Collections.Generic;

namespace WpfApp1.Services
{
    /// <summary>
    /// Service that discovers analysis positions from input folders or checkbox selection.
    /// Two entry points: a folder scanned by input type, or an explicit file list that needs no
    /// input type.
    /// </summary>
    public partial interface IPositionDiscoveryService
    {
        /// <summary>
        /// Discovers positions from a folder path.
        /// </summary>
        PositionDiscoveryResult DiscoverFromFolder(string folderPath, bool isSingleWell, string inputType, bool isEndPointMode);

        /// <summary>
        /// Builds positions from explicit file paths (checkbox selection mode).
        /// </summary>
        PositionDiscoveryResult DiscoverFromFiles(IEnumerable<string> filePaths, bool isSingleWell, bool isEndPointMode);

        /// <summary>
        /// Returns the default output directory for an input root.
        /// </summary>
        string GetDefaultOutputRoot(string inputRoot);
    }
}
