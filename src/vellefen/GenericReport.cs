using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;

namespace vellefen
{
    // Generic Report is an abstract class that provides minmal data elements that all report
    // types may use.   To create a new report do the following:
    //
    //  1. Create and derive a new class for your report from GenericReport
    //  2. Add a new instance of this report to the "reportType" inner class in ReportManager.cs. 
    //     Make sure you implement all the needed methods.
    //  3. Add code to the ExperimentExecutor to call your new report
    public abstract class GenericReport
    {
        // Call backs for reporting done
        public delegate void GenericReportDoneHandler(GenericReportDoneArgs args);
        /// <summary>
        /// Raised through RaiseReportDone; nothing in this class raises it itself, so a derived
        /// report must call RaiseReportDone when it finishes.
        /// </summary>
        public event GenericReportDoneHandler? GenericReportDone;
        /// <summary>
        /// Static, so one event is shared by every report instance in the process, not one per
        /// report.
        /// </summary>
        protected static AutoResetEvent AutoEvent = new AutoResetEvent(false);

        public class GenericReportDoneArgs : EventArgs
        {
            public string? message;
            public bool errors;
        }

        // Important data available for all reports
        public ExperimentSettings ExperimentSet { get; protected set; }
        public string Name { get; protected set; } = string.Empty;

        // data used in all report. those ending with "Folder" are folders, those endign with
        // "path" are file paths, those ending with "file" are file names
        //
        // The ImagesFolder store images used as intermediate data for charts etc. Not for final output
        // the ReportFolder is where the finished report is stored pdf,xls,zip(all_images) are stored her.
        // ReportJobPath is the file the user gets
        public string ReportFolder { get; protected set; } = string.Empty;     // directory where final outputs are stored
        public string ReportImagesFolder { get; protected set; } = string.Empty;
        public string ReportJobPath { get; protected set; } = string.Empty;
        public string PDFReportFileName {get; protected set;} = string.Empty;
        public string ZippedReportFileName {get; protected set;} = string.Empty;

        // Images that are used to create both stiacharts and movies go here
        public string ImagesFolder { get; protected set; } = string.Empty;   // directory where intermediate images are stored

        // Chart data - raw data and reduced data
        // All analysis of tracking recordings (raw data) is saved, it id potential usefulness in other reports
        public List<TrackRecording> WellAnalysisData { get; protected set; } = new List<TrackRecording>();       // used to accomodate copies of data for individual charts requiring different processing.
        public Dictionary<string, TrackRecording> TreatmentGroupAnalysisData { get; protected set; } = new Dictionary<string, TrackRecording>();
        public List<string> TreatmentGroupDesignators { get; protected set; } = new List<string>();
        // Images generated for report
        // static ones - all images that don't need controls for displayign (README: these are longer term data no need to store)
        // dynamic ones - the images that are part of chart, use a chart type class with data for user interface
        public List<string> ReportTreatmentGroupStaticChartFiles { get; protected set; } = new List<string>();

        // CSV data for treatment groups
        public string ReportTreatmentGroupCSVFile { get; protected set; } = string.Empty;
        public List<ChartInfo> ReportTreatmentGroupDynamicCharts { get; protected set; } = new List<ChartInfo>();
        public Dictionary<string, List<string>> TreatmentGroupMetricStaticChartFiles { get; protected set; } = new Dictionary<string, List<string>>();
        // key is metric to get a list of CSV files, one for each well
        public Dictionary<string, Dictionary<string, string>> TreatmentGroupCSVFiles { get; protected set; } = new Dictionary<string, Dictionary<string, string>>();
        // key is metric to get a list of charts, one for each well
        public Dictionary<string, List<ChartInfo>> TreatmentGroupMetricDynamicCharts { get; protected set; } = new Dictionary<string, List<ChartInfo>>();



        public List<string> ReportStaticChartFiles { get; protected set; } = new List<string>();

        // CSV data
        public string ReportCSVFile { get; protected set; } = string.Empty;
        public List<ChartInfo> ReportDynamicCharts { get; protected set; } = new List<ChartInfo>();
        public List<string> ReportDynamicChartsPNGPaths { get; protected set; } = new List<string>();
        public Dictionary<string, List<string>> WellMetricStaticChartFiles { get; protected set; } = new Dictionary<string, List<string>>();
        // key is metric to get a list of CSV files, one for each well
        public Dictionary<string, Dictionary<string, string>> WellCSVFiles { get; protected set; } = new Dictionary<string, Dictionary<string, string>>();
        // key is metric to get a list of charts, one for each well
        public Dictionary<string, List<ChartInfo>> WellMetricDynamicCharts { get; protected set; } = new Dictionary<string, List<ChartInfo>>();

        // key is sampleID to get movie file paths
        public Dictionary<string, string> WellImagesFiles { get; protected set; } = new Dictionary<string, string>(); 
        public bool IsTimeLapse = true;

        // Custom Chart Colors - applies to the Angio reports
        public string CustomChartColors { get; protected set; } = "";
        // true if the report should contain a movie of the tracking varaibales
        public bool EnableOfflineTrackingVideo { get; protected set; }
        // true if the report should contain a zip of all tracking frames
        public bool EnableAllTrackingFramesZip { get; protected set; }

        /// <summary>
        /// Prepended before every field except the first by EncloseStringForCSV, so each line
        /// starts without a separator.
        /// </summary>
        protected string CsvSeperator = ",";

        // Base class constructor
        public GenericReport(ExperimentSettings expSettings)
        {
            ExperimentSet = expSettings;
        }

        // generates a clean file name
        protected string CleanForFileName(string name)
        {
            // Every invalid character becomes "_", and then "%" becomes "Percent", e.g. "Speed/%"
            // gives "Speed_Percent".
            foreach (char invalidFileNameChar in System.IO.Path.GetInvalidFileNameChars())
            {
                name = name.Replace(invalidFileNameChar.ToString(), "_");
            }
            name = name.Replace("%", "Percent");
            return name;
        }

        // generates a clean file name
        protected string CleanForFileName(string name, string wellID)
        {
            foreach (char invalidFileNameChar in System.IO.Path.GetInvalidFileNameChars())
            {
                // Unlike the overload above, invalid characters are replaced by the whole wellID
                // string and "%" is left as it is.
                name = name.Replace(invalidFileNameChar.ToString(), wellID);
            }
            return name;
        }

        protected string EncloseStringForCSV(string s, bool beginingOfLine = false)
        {
            // Quotes are added around the value, but quotes inside the value are not doubled.
            string rs = string.Format("\"{0}\"", s);
            if (!beginingOfLine)
            {
                return CsvSeperator + rs;
            }
            return rs;

        }

        // detect duplicate names or duplicate ID+Name
        protected bool IsDuplicateName(string wName, string sceneId = "")
        {
            // With no sceneId, any matching name counts as a duplicate; with a sceneId, both the
            // name and the SceneId must match.
            foreach (TrackRecording analysisdata in WellAnalysisData)
            {
                if (analysisdata.WellName == wName)
                {
                    if (sceneId == "")
                    {
                        // duplicates not ok - all names must be unique
                        return true;
                    }
                    else
                    {
                        // duplicates ok - duplicate if sceneId is also the same
                        if (sceneId == analysisdata.SceneId)
                        {
                            // Hey, found an exact match - well wells wanted to be flagged as duplicates !
                            return true;
                        }
                        // else continue on to check other wells if any
                    }
                }
            }
            return false;
        }

        // Starts report creation in separate thread
        // Provide information about where to find well analysis data
        // Provide a folder to save downloadable result
        public void Create(ExperimentSettings experimentSet, string downloadLocation, string reportFolder, string reportFileName)
        {
            // This runs before ExperimentSet is replaced, so the description flags come from the
            // settings given to the constructor, not from experimentSet.
            ProcessExperimentParameters();
            ExperimentSet = experimentSet;

            ReportJobPath = downloadLocation;
            ReportFolder = reportFolder;
            // Only ReportImagesFolder is set here; CreateReport builds ImagesFolder separately,
            // with the same value.
            ReportImagesFolder = ReportFolder + "\\images";
            PDFReportFileName = reportFileName + ".pdf";
            ZippedReportFileName = reportFileName + ".zip";

            CreateReport();
        }


                // Custom chart colors
        //  Used to change the colors of the lines - hijacks the ExperimentDescription.
        //  Underlying logic use the ExperimentSlides description field have custom colors put there
        //
        // Format for embedding is as follows
        // REPORT-CHART-CUSTOM-COLORS-BEGIN "#RRGGBB","#RRGGBB","#RRGGBB",...,"#RRGGBB" REPORT-CHART-CUSTOM-COLORS-END
        //
        // Example: 23 'black' colors
        // REPORT-CHART-CUSTOM-COLORS-BEGIN 
        //      "#000000","#000000","#000000","#000000","#000000","#000000","#000000","#000000","#000000","#000000",
        //      "#000000","#000000","#000000","#000000","#000000","#000000","#000000","#000000","#000000","#000000",
        //      "#000000","#000000","#000000"  REPORT-CHART-CUSTOM-COLORS-END    </--- Note! last color has no comma at the end
        //
        // REPORT-CHART-CUSTOM-COLOR-BLACK
        // is an alias for a list of black colors
        // 
        // REPORT-ENABLE-OFFLINE-TRACKING-VIDEO tells the report to include a movie of the tracking variables
        protected virtual void ProcessExperimentParameters()
        {
            string desc = ExperimentSet.Description;

            // custom colors for line charts
            if (desc.ToUpper().Contains("REPORT-CHART-CUSTOM-COLOR-BLACK"))
            {
                // small black
                string colors = "";
                // This gives 23 entries with a trailing comma and then one final entry, so 24
                // colors in all, with no comma at the end.
                for (int i = 0; i < 23; i++)    // a super set of capacity for line charts
                {
                    colors += "'#000000',";
                }
                colors += "'#000000'";
                CustomChartColors = colors;
            }
            else
            {
                // The markers are matched case sensitively here, unlike the ToUpper checks. If END
                // comes before BEGIN, the Substring length is negative and throws.
                int beginPos = desc.IndexOf("REPORT-CHART-CUSTOM-COLORS-BEGIN");
                if (beginPos >= 0)
                {
                    int endPos = desc.IndexOf("REPORT-CHART-CUSTOM-COLORS-END");
                    if (endPos >= 0)
                    {
                        beginPos += "REPORT-CHART-CUSTOM-COLORS-BEGIN".Length;
                        CustomChartColors = desc.Substring(beginPos, endPos - beginPos).Trim();
                    }
                }
            }

            // Add a movie about the tracking variables onto the report
            EnableOfflineTrackingVideo = ExperimentSet.Description.ToUpper().Contains("REPORT-ENABLE-OFFLINE-TRACKING-VIDEO");
            // This matches the flag text exactly as spelled, including "TRAMES".
            EnableAllTrackingFramesZip = ExperimentSet.Description.ToUpper().Contains("REPORT-ENABLE-ALL-TRACKING-TRAMES-ZIP");
        }

        // Script can name all wells the same. Requirement: well names must be uniq so
        // this function checks for duplicates and uniques' them
        protected void ValidateAllTrackFiles()
        {
            // Renames happen while iterating, so later outer passes compare names that already
            // carry suffixes. For example, three wells named "A" become "A", "A_1", "A_2".
            foreach (TrackRecording analysis in WellAnalysisData)
            {
                string name = analysis.WellName;
                int count = 0;
                foreach (TrackRecording anothAnalysis in WellAnalysisData)
                {
                    // skip self
                    if (analysis == anothAnalysis)
                    {
                        continue;
                    }
                    // handle duplicates
                    if (anothAnalysis.WellName == analysis.WellName)
                    {
                        count++;
                        // "G3" keeps up to three significant digits, so counts of 1000 or more are
                        // shown in exponent form.
                        anothAnalysis.WellName = anothAnalysis.WellName + "_" + String.Format("{0:G3}", count);
                    }
                }
            }

        }

        protected virtual void SetMinimumTrackDurationSeconds(int seconds)
        {
            // The seconds argument is ignored; the minimum is always set to 7200 seconds (2
            // hours).
            ExperimentSet.MinTrackDurationSeconds = 2 * 60 * 60;
        }

        // adjust minimum frames to avoid "index out of boundary" error
        protected virtual void AdjustMininumFrames() { }

        // Create the report - done in separate thread
        protected virtual void CreateReport()
        {
            try
            {
                // CreateReport does its own setup. Exceptions below are written to the console
                // and passed on to the caller.
                ImagesFolder = ReportFolder + "\\images";
                if (!Directory.Exists(ImagesFolder))
                {
                    Directory.CreateDirectory(ImagesFolder);
                }

                // The order matters: names must be unique before metrics are extracted, and the
                // CSV/PDF steps use the charts and metrics made before them.
                OpenAllTrackFiles();
                ValidateAllTrackFiles();

                ExtractAllMetrics();
                CreateCharts();
                CreateMovies();
                CreateCSV();
                CreatePDF();

                CleanupResources();

                // Any earlier to_upload folder is removed so the zip is the only upload.
                string jobpath = ReportJobPath + "\\to_upload";
                if (Directory.Exists(jobpath))
                {
                    Directory.Delete(jobpath, true);
                }
                Directory.CreateDirectory(jobpath);

                string zippath = jobpath + "\\" + ZippedReportFileName;

                // store zip in downloads folder
                CreateZipArchive(zippath, ReportFolder);
            }
            catch (Exception e)
            {
                Console.WriteLine("Error in CreateReport: " + e.Message);
                throw;
            }
        }

        // Fill the PDF - filled in derived class
        protected virtual string CreateContent()
        {
            return "";
        }

        protected virtual void CleanupResources()
        {
        }

        // Create the PDF - filled in derived class
        protected virtual void CreatePDF()
        {

        }

        // Open all tracking files
        protected virtual void OpenAllTrackFiles()
        {
            WellAnalysisData = new List<TrackRecording>();
            int i = 0;
            foreach (WellSettings wellSet in ExperimentSet.WellSettings)
            {
                // Extrac pixels per micron from the XML recording
                string jobOutputXmlPath = wellSet.OutputXmlPath;

                // The well name is the last path segment of the output XML path, so wells with the
                // same file name in different folders collide until ValidateAllTrackFiles renames
                // them.
                string wellName = jobOutputXmlPath.Substring(jobOutputXmlPath.LastIndexOf(Path.DirectorySeparatorChar) + 1);

                TrackRecording analysis = new AngiogenesisTrackRecording();
                analysis.WellName = wellName;
                analysis.OpenXMLDoc(jobOutputXmlPath);

                // Add known properties to specialized tracking data
                XMLAngiogenesisTrackingFile? angioRecording = analysis.Data as XMLAngiogenesisTrackingFile;
                if (angioRecording != null)
                {
                    if (angioRecording.Recording != null)
                    {
                        // This turns microns per pixel into pixels per micron; a MicronsPerPixel
                        // of 0 gives infinity.
                        analysis.PixelResolutionPixeslPerMicron = 1.0 / angioRecording.Recording.MicronsPerPixel;
                    }
                }

                WellAnalysisData.Add(analysis);

                i++;
            }
        }

        protected void RaiseReportDone(GenericReportDoneArgs args)
        {
            // The handler is read twice, so an unsubscribe between the check and the call could
            // give a null call.
            if (GenericReportDone != null)
            {
                GenericReportDone(args);
            }
        }

        // Wrapper to create zip archive (to make up for no .NET 4.5 on windows server in cloud)
        protected void CreateZipArchive(string path, string dirPath)
        {
            // It could be that the Zip file already exists, and need to be deleted. (Process.Kill seems likes TerminateProcess - so no close event handlers )
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }
            // Stored without compression and without the base directory as a root entry.
            ZipFile.CreateFromDirectory(dirPath, path, CompressionLevel.NoCompression, false);
        }

        // Wrapper to create zip archive (to make up for no .NET 4.5 on windows server in cloud)
        // This implementation doesn't create a sub directory inside the created zip file
        protected void CreateZipArchive(string path, List<string> files)
        {
            // It could be that the Zip file already exists, and need to be deleted. (Process.Kill seems likes TerminateProcess - so no close event handlers )
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }
            using (FileStream zipFileStream = new FileStream(path, FileMode.Create))
            {
                using (ZipArchive archive = new ZipArchive(zipFileStream, ZipArchiveMode.Create))
                {
                    foreach (string file in files)
                    {
                        // Entries use only the file name, so two source files with the same name
                        // in different folders give duplicate entries.
                        archive.CreateEntryFromFile(file, Path.GetFileName(file));
                    }
                }
            }
        }

        // Wrapper to create zip archive (to make up for no .NET 4.5 on windows server in cloud)
        // This implementation doesn't create a sub directory inside the created zip file
        protected void CreateZipArchive(string path, FileInfo[] files)
        {
            // It could be that the Zip file already exists, and need to be deleted. (Process.Kill seems likes TerminateProcess - so no close event handlers )
            if (System.IO.File.Exists(path))
            {
                System.IO.File.Delete(path);
            }
            using (FileStream zipFileStream = new FileStream(path, FileMode.Create))
            {
                using (ZipArchive archive = new ZipArchive(zipFileStream, ZipArchiveMode.Create))
                {
                    foreach (FileInfo file in files)
                    {
                        archive.CreateEntryFromFile(file.FullName, Path.GetFileName(file.FullName));
                    }
                }
            }
        }

        // bucket duration - returns duration in seconds
        protected virtual double GetBaseInterval(double duration)
        {
            double baseInterval = 1;
            // Durations up to 4 minutes use seconds; under 4 hours, minutes; over 24 hours, days;
            // otherwise hours. Exactly 24 hours maps to hours.
            if (duration > 4 * 60)
            {
                if (duration < 4 * 60 * 60)
                {
                    baseInterval = 60;
                }
                else if (duration > 24 * 60 * 60)
                {
                    baseInterval = 24 * 60 * 60;
                }
                else
                {
                    baseInterval = 60 * 60;
                }
            }
            return baseInterval;
        }

        // // bucket duration label
        protected virtual string GetBaseIntervalLabel(double baseInterval)
        {
            string label;
            // Exact floating-point matches against the values GetBaseInterval returns; any other
            // value is labelled "-not supported-".
            if (baseInterval == 1)
            {
                label = "seconds";
            }
            else if (baseInterval == 60d)
            {
                label = "minutes";
            }
            else if (baseInterval == 60d * 60)
            {
                label = "hours";
            }
            else if (baseInterval == 60 * 60 * 24)
            {
                label = "days";
            }
            else
            {
                label = "-not supported-";
            }
            return label;
        }

        // bucket duration
        protected virtual double GetBaseIntervalCSV(double duration)
        {
            double baseInterval = 1;
            // The CSV bucket is minutes from 60 seconds up, otherwise seconds.
            if (duration >= 60)
            {
                baseInterval = 60;
            }
            return baseInterval;
        }

        // bucket duration label
        protected virtual string GetBaseIntervalLabelCSV(double baseInterval)
        {
            string label;
            if (baseInterval == 1)
            {
                label = "seconds";
            }
            else if (baseInterval == 60d)
            {
                label = "minutes";
            }

            else
            {
                label = "-not supported-";
            }

            return label;
        }

        // returns standard deviation and standard error of the mean
        public double CalculateStdDev(double[] data, out double SEM)
        {
            // An empty array returns 0 for both the deviation and the SEM.
            SEM = 0;
            if (data.Count() == 0)
            {
                return 0;
            }
            double sum = 0.0;
            foreach (double value in data)
            {
                sum += value;
            }
            double avg = sum / data.Count();

            double sumOfSquaresOfDifferences = 0.0;
            foreach (double value in data)
                sumOfSquaresOfDifferences += Math.Pow((avg - value), 2);

            // Population variance, dividing by n rather than n-1. For {2,4}: the mean is 3, the
            // variance is 1, SD is 1, and SEM is 1/√2 ≈ 0.707.
            double sd = sumOfSquaresOfDifferences / data.Count();

            double stdDev = Math.Sqrt(sd);
            SEM = (stdDev / Math.Pow(data.Count(), 0.5));

            return stdDev;
        }

        protected string CreateChartCSV(ChartInfo plot)
        {
            StringBuilder sb = new StringBuilder();
            string header = EncloseStringForCSV("X - Axis", true);
            foreach (ChartData.ChartDataSeries section in plot.Data.Series)
            {
                header += EncloseStringForCSV(section.Name);
                header += EncloseStringForCSV(section.Name + "Y-Error");
            }
            // The header is appended before the empty-series check, but an empty chart still
            // returns "" and no file is written.
            sb.Append(header);
            sb.Append("\r\n");
            if (plot.Data.Series.Count() < 1)
            {
                return "";                                  // No data for this chart
            }
            int numXPoints = 0;
            ChartData.ChartDataSeries section0 = plot.Data.Series[0];

            // some curves are ahead of others. Need to fill with zero...
            numXPoints = section0.DataPoints.Length;

            for (int i = 0; i < numXPoints; i++)
            {
                // Column (histogram) rows use the point's Name as the X label; other charts use the X
                // value.
                string brightfieldDataLine = EncloseStringForCSV(string.Format("{0}", plot.Type == ChartInfo.ChartType.Column ? section0.DataPoints[i].Name : section0.DataPoints[i].X.ToString()), true);
                foreach (ChartData.ChartDataSeries section in plot.Data.Series)
                {
                    if (i >= section.DataPoints.Length)
                    {
                        brightfieldDataLine += EncloseStringForCSV(string.Format("{0}", 0));
                        brightfieldDataLine += EncloseStringForCSV(string.Format("{0}", 0));
                        continue;
                    }
                    brightfieldDataLine += EncloseStringForCSV(string.Format("{0}", section.DataPoints[i].Y));
                    brightfieldDataLine += EncloseStringForCSV(string.Format("{0}", section.DataPoints[i].YError));
                }
                sb.Append(brightfieldDataLine);
                sb.Append("\r\n");
            }

            string csfFile = Path.Combine(ImagesFolder, CleanForFileName(string.Format("{0}_{1}.csv", plot.FileNamePrefix, plot.Title)));
            if (System.IO.File.Exists(csfFile))
            {
                System.IO.File.Delete(csfFile);
            }
            // The file is opened in append mode, so the delete above is needed to avoid stacking
            // old content.
            using (var myFile = new System.IO.StreamWriter(csfFile, true, System.Text.Encoding.UTF8))
            {
                myFile.Write(sb.ToString());
            }
            return csfFile;
        }

        protected abstract void CreateCSV();

        protected abstract void CreateCharts();

        protected abstract void CreateMovies();

        protected abstract void ExtractAllMetrics();


    }
}
