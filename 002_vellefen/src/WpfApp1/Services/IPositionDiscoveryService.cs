namespace WpfApp1.Services
{
    /// <summary>
    /// Two entry points: a folder scanned by input type, or an explicit file list that needs no
    /// input type.
    /// </summary>
    public interface IPositionDiscoveryService
    {
        PositionDiscoveryResult DiscoverFromFolder(string folderPath, bool isSingleWell, string inputType, bool isEndPointMode);
        PositionDiscoveryResult DiscoverFromFiles(IEnumerable<string> filePaths, bool isSingleWell, bool isEndPointMode);
    }
}
