/*
 * Lists the kinds of analysis content, each with a fixed numeric code; the two path-cell tracking
 * video kinds sit apart at 100 and 101.
 */
namespace vellefen
{
    public enum AnalysisContentType
    {
        Unknown = 0,
        RawVideo = 1,
        TrackingData = 2,
        ReportMetrics = 3,
        ReportDefinition = 4,
        GeneratedReport = 5,
        TrackingVideo = 6,
        Metadata = 7,
        Image = 8,
        RawVideoAsUri = 9,
        InputImage = 10,
        OutputImage = 11,
        PathCellTrackingVideo = 100,
        PathCellTrackingVideoPoster = 101
    }
}
