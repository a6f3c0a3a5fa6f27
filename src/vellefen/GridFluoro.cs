using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace vellefen
{
    //
    // At a higer level all of the reports belonging to fluorescence -fluid flow need the following
    //
    // Set of Distances in micrometers from source node over all of the wells in the treatmentgroup
    // Set of Pixel Intesities at specified distances for every time frame over the scene
    // 
    //  average alexa intensity at a given distance over all distances for that hour 
    //
    //

    public class GridFluoro : GenericChemotaxisReport
    {
        /// <summary>
        /// Keyed by WellName: one series per cell, with one point per frame.
        /// </summary>
        private Dictionary<string, List<ChartData.ChartDataSeries>> fluoroBrightnessChartValues;

        public string reportCSVZipFile { get; protected set; }
        public Dictionary<string, string> reportCSVFiles { get; protected set; }

        public GridFluoro(ExperimentSettings spec) : base(spec)
        {
            Name = "Grid Fluorescence Assay Report";
        }
        

        protected void createFluoroCSV(List<TrackRecording> analysisData, string directory, string prefix = "")
        {
            string sep = "\t";
            CultureInfo invariantCulture = CultureInfo.InvariantCulture;

            // Only ChemotaxisTrackRecording wells produce a file; others are skipped silently.
            for (int z = analysisData.Count, i = 0; i < z; i++)
            {
                TrackRecording analysis = analysisData[i];
                ChemotaxisTrackRecording? chemoAnalysis = analysis as ChemotaxisTrackRecording;
                if (chemoAnalysis != null)
                {
                    // create individual well data
                    int numIntervals = chemoAnalysis.TotalFrames;
                    List<string> lines = new List<string>();
                    string line = String.Format(invariantCulture, "Time{0}", sep);
                    // Throws KeyNotFoundException if ExtractAllMetrics has not filled this well.
                    List<ChartData.ChartDataSeries> sections = fluoroBrightnessChartValues[chemoAnalysis.WellName];
                    foreach (ChartData.ChartDataSeries section in sections)
                    {
                        line += String.Format(invariantCulture, "{0}{1}", section.Name, sep);
                    }
                    lines.Add(line);

                    for (int j = 0; j < numIntervals; j++)
                    {
                        // Time in hours. For example, with 600 seconds per frame, frame 3 is 0.5
                        // h.
                        double ival = j * (double)ExperimentSet.SecondsPerFrame / 3600;
                        line = String.Format(invariantCulture, "{0}{1}", ival, sep);
                        foreach (ChartData.ChartDataSeries section in sections)
                        {
                            // Values are tab-separated despite the .csv extension, and every line
                            // ends with a trailing tab.
                            line += String.Format(invariantCulture, "{0}{1}", section.DataPoints[j].Y, sep);
                        }
                        lines.Add(line);
                    }
                    // The file is written into the images folder so that CreateCSV's *.csv sweep
                    // zips it.
                    File.WriteAllLines(string.Format(@"{0}\{1}{2}_fluorescence_values.csv", directory, prefix, analysis.WellName), lines.ToArray());
                }
            }
        }
 
        protected override void CreateCSV()
        {
            createFluoroCSV(WellAnalysisData, ImagesFolder);
            WellCSVFiles = new Dictionary<string, Dictionary<string, string>>();
            foreach (WellSettings well in ExperimentSet.WellSettings)
            {
                // The per-well dictionaries are left empty; the CSV output lives only in the zip.
                WellCSVFiles[well.Id] = new Dictionary<string, string>();
            }
            // Create zip file of all CSV files
            string reportCSVZipFile = "csv_data.zip";
            this.reportCSVZipFile = reportCSVZipFile;

            string reportCSVZipPath = ImagesFolder + "\\" + reportCSVZipFile;
            // Every CSV in ImagesFolder is zipped, including those from CreateChartCSV, and then
            // all are deleted so only the zip remains.
            string[] csvfiles = Directory.GetFiles(ImagesFolder,"*.csv");
            CreateZipArchive(reportCSVZipPath, csvfiles.ToList()); 
            this.reportCSVFiles = new Dictionary<string, string>();
            this.reportCSVFiles["csv"] = reportCSVZipFile;

            // remove all .CSV files from folder
            foreach (string csvfile in Directory.GetFiles(ImagesFolder,"*.csv"))
            {
                File.Delete(csvfile);
            }
        }

        protected override string CreateContent()
        {
            return "";
        }

        protected override void ExtractAllMetrics()
        {
            // The maximum frame count over all wells, then scaled to 70%. For example, 100
            // frames gives 70.
            int durationFrames = 0;
            foreach (TrackRecording analysisData in WellAnalysisData)
            {
                // This cast assumes every well holds XMLChemotaxisTrackingFile data; other data
                // gives a NullReferenceException.
                int numberFrames = (analysisData.Data as XMLChemotaxisTrackingFile).ChemoRecording.ChemotaxisFrames.Count();
                durationFrames = Math.Max(durationFrames, numberFrames);
            }
            durationFrames = (70 * durationFrames) / 100;
            ExtractMetricsMovingCells extractor = new ExtractMetricsMovingCells(WellAnalysisData, 
                durationFrames * ExperimentSet.EvaluationIntervalSeconds, 
                ExperimentSet.EvaluationIntervalSeconds, 
                ExperimentSet.MicronsPerPixel, 
                ExperimentSet.MovementThreshold, 
                MinimumIntervalCountInAllRecordings, 
                TreatmentGroupDesignators);
            extractor.SetTreatmentGroupAnalysisData(TreatmentGroupAnalysisData);
            // This filters the cell tracks in place, and the fluorescence series below use the
            // filtered Cells.
            extractor.getValidCellTracks(); // saves TAC extraction for treatment groups - this implicitly affects all below

            // no compounds involved in Kinetic Fluorescence Assay -> line from x axis to info with sensint should be viewed as error bars
            // fluorescent intensity
            fluoroBrightnessChartValues = new Dictionary<string, List<ChartData.ChartDataSeries>>();
            // The foreach cast throws InvalidCastException if any well is not a
            // ChemotaxisTrackRecording.
            foreach (ChemotaxisTrackRecording analysisData in WellAnalysisData)
            {
                int numberFrames = (analysisData.Data as XMLChemotaxisTrackingFile).ChemoRecording.ChemotaxisFrames.Count();
                List<ChartData.ChartDataSeries> sections = new List<ChartData.ChartDataSeries>();
                fluoroBrightnessChartValues.Add(analysisData.WellName, sections);
                double time = 0;
                int i = 0;
                int count = analysisData.Cells.Count();
                // can't guarantee same cell id so can't group cells by id specifically, used enumeration of cells
                foreach (ChemotaxisTrackRecording.TrackCell cell in analysisData.Cells)
                {
                    ChartData.ChartDataSeries section = new ChartData.ChartDataSeries();
                    sections.Add(section);
                    section.DataPoints = new ChartData.ChartDataPoint[numberFrames];
                    section.Name = String.Format("{0}", cell.Id);
                    i = 0;
                    // timeframe goes from 0 to max frame: (scene number of frames) - (number of branch frames)
                    for (i = 0; i < numberFrames; i++)
                    {
                        section.DataPoints[i] = new ChartData.ChartDataPoint();
                        time = i * (double)ExperimentSet.SecondsPerFrame / 3600;
                        // add 0s to front of section if tac hasn't started yet
                        if (i >= cell.StartFrame && (i < cell.StartFrame + cell.TotalFrames))
                        {
                            // ADW HACK - workaround for tac based alexa-fluor extraction for non-moving cells - we need to populate the lead time properly
                            if (i - cell.StartFrame - 3 > 0)
                            {
                                section.DataPoints[i].Y = cell.PercentFluoresced[i - cell.StartFrame] + cell.PercentFluoresced[i - cell.StartFrame - 1] +
                                                           cell.PercentFluoresced[i - cell.StartFrame - 2] + cell.PercentFluoresced[i - cell.StartFrame - 3];
                                section.DataPoints[i].Y /= 4;
                            }
                            else
                            {
                                section.DataPoints[i].Y = cell.PercentFluoresced[i - cell.StartFrame];
                            }

                            // X is the time of this frame in hours, matching the CSV time.
                            section.DataPoints[i].X = time;
                        }
                        // ADW HACK for fluoro XY track board points need to go to zero before assay starts.
                        else
                        {
                            // Frames outside the cell's track are set to 0 so every series spans
                            // all frames of the well.
                            section.DataPoints[i].Y = 0;
                            section.DataPoints[i].X = time;
                        }
                    }
                }
            }

        }

        protected override void CreateCharts()
        {
            ReportStaticChartFiles = new List<string>();
            WellMetricStaticChartFiles = new Dictionary<string, List<string>>();
            MakeReportCharts reportMaker = new MakeReportCharts(ExperimentSet, ImagesFolder, 0);
            foreach (ChemotaxisTrackRecording analysis in WellAnalysisData)
            {
                List<string> wellChartFiles = new List<string>();
                // Kinetic Fluorsence has only one metrics - so we can hardcode chart in here
                wellChartFiles.Add(reportMaker.createGenericLineChartWithStdDev(true /*yaxisInminutes*/, "Fluorescence Signal Per Cell", "hours", null, fluoroBrightnessChartValues[analysis.WellName], "fluorescence_signal_per_cell.png"));
                // Keyed by WellId, while the series dictionary is keyed by WellName.
                WellMetricStaticChartFiles[analysis.WellId] = wellChartFiles;
            }
        }
    }

}
