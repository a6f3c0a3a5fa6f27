/*
 * Runs a cell migration and chemotaxis analysis over a folder of videos or still images. Each
 * frame goes through a model-backed cell-center detector, the centers feed a CellTracker, and
 * per-frame migration and chemotaxis metrics are logged as CSV rows. AnalyzeFolder is the entry
 * point: it sends each video through ProcessVideo with its own tracker, then all still images
 * through ProcessImageSequence as one time series, and finally calls GenerateReport. The logs and
 * metric objects held in fields are shared by every source until the report is written, while the
 * plot-frame list is reset for each source. A host can watch or veto the work through
 * InputManifestReady, ManifestGate and FrameProcessed, and every written output image is
 * registered in OutputImagesMeta.
 */
using vellefen;
using analysis_lib.Analyzers.CellMigration;
using OpenCvSharp;

using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace vellefen
{
    /// <summary>
    /// When an instance owns its inference session, it supports one AnalyzeFolder run, because that
    /// run disposes the session in its finally block.
    /// </summary>
    public class AnalyzeCellMigration : ImageAnalyzerGeneric
    {
        /// <summary>
        /// Holds the same settings object that is passed to the base constructor, kept with its
        /// concrete type. InputImagePaths and OutputImagesMeta on it are appended to during the
        /// run, so the caller finds the consumed and produced files there afterwards.
        /// </summary>
        private AnalyzeCellMigration.AnalyzeCellMigrationSetting _migrationSettings;
        /// <summary>
        /// Stays null when no model file can be found. In that case frames are still read and
        /// counted, but nothing is detected, tracked or measured.
        /// </summary>
        private CellMigrationInference _inference;
        /// <summary>
        /// True only for a session created privately in the constructor. AnalyzeFolder disposes the
        /// session only in that case, so a shared session stays usable for other analyzers built on
        /// the same path.
        /// </summary>
        private bool _ownsInference;
        /// <summary>
        /// Created only if GenerateIbidiPlots is set at construction time. Setting the flag later
        /// does not create it, and SaveIbidiPlot needs both the flag and the plotter.
        /// </summary>
        private analysis_lib.Analyzers.CellMigration.IbidiTrackPlotter? _ibidiPlotter;

        /// <summary>
        /// Resolves the model path in this order: the configured ModelPath if that file exists,
        /// then the model under a models folder beside the application, and otherwise the
        /// unresolved path, which then fails the File.Exists check so no inference is set up.
        /// </summary>
        public AnalyzeCellMigration(AnalyzeCellMigration.AnalyzeCellMigrationSetting settings, bool useSharedInference = true) : base(settings)
        {
            _migrationSettings = settings;

            // Initialize Inference
            string modelPath = settings.ModelPath;
            
            // Default model path if not provided
            if (string.IsNullOrEmpty(modelPath) || !File.Exists(modelPath))
            {
                string defaultPath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "models", "cells-research-lab.onnx");
                if (File.Exists(defaultPath))
                {
                    modelPath = defaultPath;
                }
            }

            // With useSharedInference the session comes from
            // CellMigrationInference.GetOrCreateShared for this path and is not owned here.
            // Otherwise a private session is loaded, and it is disposed when AnalyzeFolder ends.
            if (File.Exists(modelPath))
            {
                if (useSharedInference)
                {
                    _inference = CellMigrationInference.GetOrCreateShared(modelPath);
                    _ownsInference = false;
                }
                else
                {
                    _inference = new CellMigrationInference(modelPath);
                    _ownsInference = true;
                }
            }

            // Initialize ibidi plotter if needed
            if (_migrationSettings.GenerateIbidiPlots)
            {
                _ibidiPlotter = new analysis_lib.Analyzers.CellMigration.IbidiTrackPlotter(_migrationSettings);
            }
        }

        /// <summary>
        /// Raised synchronously on the analysis thread once per frame that got through detection
        /// without an exception, so slow handlers slow the frame loop. It is not raised at all when
        /// no inference session exists.
        /// </summary>
        public event Action<FrameVisualizationData>? FrameProcessed;
        /// <summary>
        /// Raised before any frame of a source is analyzed. It carries per-frame entries for a
        /// video and the plain file paths for an image sequence.
        /// </summary>
        public event Action<AnalyzerInputManifest>? InputManifestReady;

        /// <summary>
        /// Optional host callback that can approve or deny each source before its frames are
        /// analyzed. Leaving it null means every source is approved; see AwaitManifestGateApproval.
        /// </summary>
        public Func<AnalyzerInputManifest, Task<AnalyzerManifestGateResponse>>? ManifestGate { get; set; }

        /// <summary>
        /// Builds the manifest from the well identity in the settings plus the given entries,
        /// announces it, and returns the same object so the gate check that follows sees exactly
        /// what subscribers saw.
        /// </summary>
        private AnalyzerInputManifest NotifyInputFilesExpanded(IReadOnlyList<string> files)
        {
            var manifest = new AnalyzerInputManifest(
                _migrationSettings.WellID,
                _migrationSettings.WellName,
                files);

            InputManifestReady?.Invoke(manifest);
            return manifest;
        }

        /// <summary>
        /// Blocks the calling thread on the asynchronous gate through GetAwaiter().GetResult(). Any
        /// exception from the gate is reported and counts as a denial, so a failing host never lets
        /// analysis start. A denial with a blank Reason is reported with a default message.
        /// </summary>
        private bool AwaitManifestGateApproval(AnalyzerInputManifest manifest)
        {
            if (ManifestGate == null)
                return true;

            AnalyzerManifestGateResponse response;
            try
            {
                response = ManifestGate(manifest).GetAwaiter().GetResult();
            }
            catch (Exception ex)
            {
                OnStatusUpdate($"Manifest gate failed for well {manifest.WellName}: {ex.Message}", string.Empty);
                return false;
            }

            if (response.Approved)
                return true;

            var reason = string.IsNullOrWhiteSpace(response.Reason)
                ? "Analyzer start denied by host."
                : response.Reason!;
            OnStatusUpdate(reason, string.Empty);
            return false;
        }

        /// <summary>
        /// Plot images written by SaveIbidiPlot for the current source, in frame order. The list is
        /// cleared at the start of each video or image sequence, so ComposeIbidiVideo only joins
        /// that source's plots.
        /// </summary>
        private List<string> _ibidiPlotFrames = new(); // Store paths of generated plot frames
        /// <summary>
        /// Tab-separated rows for ibidi_tracks.txt, built by GenerateIbidiTrackLog. This list and
        /// the raw-detection and metrics logs below are never cleared, so with several sources the
        /// report holds rows from all of them, with frame numbers restarting at 0 for each source.
        /// </summary>
        private List<string> _csvLog = new List<string>();
        private List<string> _rawDetectionsLog = new List<string>();
        /// <summary>
        /// One metrics object of each kind serves every source. Each Process method sets the
        /// calibration again before its source, but keeps updating the same instances.
        /// </summary>
        private ChemotaxisMetrics _chemotaxisMetrics = new ChemotaxisMetrics();
        private CellMigrationMetrics _migrationMetrics = new CellMigrationMetrics();
        /// <summary>
        /// Each source appends its own header row first ("Frame," plus the metrics header). The CSV
        /// files written by GenerateReport therefore contain one header line per processed source.
        /// </summary>
        private List<string> _chemotaxisMetricsLog = new List<string>();
        private List<string> _migrationMetricsLog = new List<string>();

        // Options
        public class AnalyzeCellMigrationSetting : ImageAnalyzerSettings
        {
            public bool AnalyzeWhole { get; set; } = false;
            public bool DrawDebug { get; set; } = false;
            /// <summary>
            /// Null processes every frame. A value of 50 analyzes frame indices 0 to 49 of each
            /// source, while the annotated videos still cover all frames.
            /// </summary>
            public int? MaxFrames { get; set; } = null;
            /// <summary>
            /// When non-empty, these paths replace the folder scan entirely and are used in the
            /// given order, without the extension filter.
            /// </summary>
            public List<string> ExplicitInputFiles { get; set; } = new();
            /// <summary>
            /// Asks the detector for a probability map per frame and saves it through
            /// SaveInferenceMask.
            /// </summary>
            public bool GenerateInferenceMasks { get; set; } = true;
            public bool GenerateTrackVisualizations { get; set; } = true;
            public bool GenerateIbidiPlots { get; set; } = true;
            public bool GenerateDetectionOverlays { get; set; } = false;
            /// <summary>
            /// Has an effect only when plot frames exist, which requires GenerateIbidiPlots to be
            /// set at construction time.
            /// </summary>
            public bool ComposeIbidiVideoMP4 { get; set; } = true;
            /// <summary>
            /// Turned into a unit direction by GetGradientDirection, and used only when the assay
            /// type is not CellMigration.
            /// </summary>
            public ReservoirLocation ChemoattractantLocation { get; set; } = ReservoirLocation.Bottom;
            // Optional: Total frames from CZI metadata (bypasses OpenCV frame count detection issues)
            public int TotalFrameCount { get; set; } = 0;
        }

        /// <summary>
        /// Runs synchronously from the folder checks to the report. A missing input folder throws,
        /// and a missing output folder is created. The finally block disposes an owned inference
        /// session even after an exception or an early return, so an owned session never outlives
        /// this call.
        /// </summary>
        public void AnalyzeFolder()
        {
            try
            {
                OnStatusUpdate("Starting Cell Migration & Chemotaxis Analysis...", string.Empty);

                if (!Directory.Exists(_migrationSettings.InputImageFolder))
                    throw new DirectoryNotFoundException($"Input folder not found: {_migrationSettings.InputImageFolder}");

                if (!Directory.Exists(_migrationSettings.OutputImageAnalysisFolder))
                    Directory.CreateDirectory(_migrationSettings.OutputImageAnalysisFolder);

                List<string> imageFiles;

                // Explicit input files take priority over the folder scan.
                if (_migrationSettings.ExplicitInputFiles != null && _migrationSettings.ExplicitInputFiles.Count > 0)
                {
                    imageFiles = _migrationSettings.ExplicitInputFiles;
                }
                else
                {
                    // The folder scan keeps only these extensions, compared case-insensitively,
                    // and sorts full paths as plain strings. For example, frame10.png sorts before
                    // frame2.png, so file names need zero-padded numbers to come out in time
                    // order.
                    string[] extensions = { ".jpg", ".png", ".tif", ".tiff", ".mp4", ".avi" };
                    var files = Directory.GetFiles(_migrationSettings.InputImageFolder, "*.*")
                        .Where(f => extensions.Contains(Path.GetExtension(f), StringComparer.OrdinalIgnoreCase))
                        .OrderBy(f => f) // Ensure temporal order if filenames sort correctly
                        .ToList();
                    imageFiles = files;
                }

                // An empty input ends the run here, with no report and no OnAnalysisComplete call.
                if (imageFiles.Count == 0)
                {
                    OnStatusUpdate("No images found in input folder.", string.Empty);
                    return;
                }

                OnStatusUpdate($"Found {imageFiles.Count} files to process.", string.Empty);

                // Videos are split from still images by extension. Each video becomes its own time
                // series, while all remaining files, however many there are, form one sequence.
                var videos = imageFiles.Where(f => f.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) || f.EndsWith(".avi", StringComparison.OrdinalIgnoreCase)).ToList();
                var images = imageFiles.Where(f => !f.EndsWith(".mp4", StringComparison.OrdinalIgnoreCase) && !f.EndsWith(".avi", StringComparison.OrdinalIgnoreCase)).ToList();

                // Videos run first and images second, so video rows come first in the shared logs.
                foreach (var vid in videos)
                {
                    OnStatusUpdate($"Processing video: {Path.GetFileName(vid)}...", vid);
                    ProcessVideo(vid);
                }

                if (images.Count > 0)
                {
                    ProcessImageSequence(images);
                }

                // Runs once after all sources have been processed, and writes the logs that all of
                // them accumulated.
                GenerateReport();
                OnAnalysisComplete("Cell Migration Analysis Completed Successfully.");
            }
            finally
            {
                // A session taken from the shared pool is left alive here.
                if (_ownsInference)
                {
                    _inference?.Dispose();
                }
            }
        }

        /// <summary>
        /// Analyzes one video as a single time series with a fresh CellTracker, so track ids and
        /// frame indices start over for each video. The steps run in order: manifest and gate,
        /// input registration, metric calibration and CSV headers, the per-frame
        /// detect-track-measure loop, then the final summaries, the ibidi track log, the plot video
        /// and the annotated video.
        /// </summary>
        private void ProcessVideo(string videoPath)
        {
            var tracker = new CellTracker();
            // Resets the plot list so the plot video made for this video contains only its own
            // frames.
            _ibidiPlotFrames.Clear();

            using (var capture = new VideoCapture(videoPath))
            {
                if (!capture.IsOpened())
                {
                    OnStatusUpdate($"Failed to open video: {videoPath}", videoPath);
                    return;
                }

                // Use metadata frame count if provided, otherwise try to get from video
                int totalFrames = _migrationSettings.TotalFrameCount > 0 
                    ? _migrationSettings.TotalFrameCount 
                    : (int)capture.Get(VideoCaptureProperties.FrameCount);
                // totalFrames feeds only the manifest, the status text and the plot titles. The
                // loop itself stops when the capture runs out of frames or MaxFrames is reached.
                OnStatusUpdate($"Video has {totalFrames} frames.", videoPath);
                // Expands the video into one manifest entry per frame, so a gate can count frames
                // rather than files. For example, a three-frame clip.mp4 gives clip.mp4#frame0,
                // clip.mp4#frame1 and clip.mp4#frame2.
                var manifestEntries = Enumerable.Range(0, totalFrames)
                    .Select(i => $"{videoPath}#frame{i}")
                    .ToList();
                var videoManifest = NotifyInputFilesExpanded(manifestEntries.AsReadOnly());
                // A denial stops only this video. AnalyzeFolder still moves on to the next source
                // and then writes the report.
                if (!AwaitManifestGateApproval(videoManifest))
                {
                    OnAnalysisComplete("Analysis aborted for this position due to license limits.");
                    return;
                }

                var inputVid = new AnalysisFileSpec(videoPath, $"Input movie", AnalysisContentType.InputImage);
                _migrationSettings.InputImagePaths.Add(inputVid);

                // Configure chemotaxis analysis
                bool isChemotaxis = _migrationSettings.AnalysisType != AssayType.CellMigration;
                if (isChemotaxis)
                {
                    // Chemotaxis metrics take pixels per micron, the inverse of the setting. For
                    // example, 0.65 µm per pixel gives about 1.54 px/µm. A zero or negative
                    // calibration falls back to 1, treating pixels as microns.
                    _chemotaxisMetrics.PixelsPerMicron = _migrationSettings.MicronsPerPixel > 0 ? 1.0 / _migrationSettings.MicronsPerPixel : 1.0;
                    _chemotaxisMetrics.SecondsPerFrame = _migrationSettings.SecondsPerFrame;
                    _chemotaxisMetrics.GradientDirection = GetGradientDirection(_migrationSettings.ChemoattractantLocation);
                }

                // Configure general migration metrics
                // For CZI analysis, use the configured MicronsPerPixel and SecondsPerFrame directly
                // Don't pre-compute um/min here - let CellMigrationMetrics do it during calculation
                _migrationMetrics.MicronsPerPixel = _migrationSettings.MicronsPerPixel;
                _migrationMetrics.SecondsPerFrame = _migrationSettings.SecondsPerFrame;
                // These four values are set the same way for every source and overwrite whatever
                // the metrics object held before.
                _migrationMetrics.MovementThreshold = 2.0; // 2 µm
                _migrationMetrics.MinimumTrackDuration = 0;
                _migrationMetrics.EvaluationInterval = 60; // 60 s

                if (isChemotaxis)
                {
                    OnStatusUpdate($"Chemotaxis analysis configured: Chemoattractant at {_migrationSettings.ChemoattractantLocation}", videoPath);
                    // Both headers get a leading "Frame" column so that every data row, prefixed
                    // with its frame index, lines up under them.
                    _chemotaxisMetricsLog.Add("Frame," + ChemotaxisMetrics.GetCsvHeader());
                }
                _migrationMetricsLog.Add("Frame," + _migrationMetrics.GetCsvHeader());

                using (var mat = new Mat())
                {
                    int currentFrame = 0;
                    while (capture.Read(mat))
                    {
                        // An empty Mat after a successful read ends the loop, just like the end of
                        // the stream.
                        if (mat.Empty()) break;
                        // MaxFrames is checked after the read, so the frame at index MaxFrames is
                        // read from the capture but not analyzed.
                        if (_migrationSettings.MaxFrames.HasValue && currentFrame >= _migrationSettings.MaxFrames.Value) break;

                        List<Point> centers;
                        // Without an inference session the frame only advances the counter and the
                        // progress report, so tracking and metrics never see it.
                        if (_inference != null)
                        {
                            try
                            {
                                // Convert to centers using inference with optional probability map
                                Mat? probabilityMap = null;
                                if (_migrationSettings.GenerateInferenceMasks)
                                {
                                    // The probability map is requested only when masks will be
                                    // saved. The returned Mat belongs to this method and is
                                    // disposed right after SaveInferenceMask.
                                    centers = _inference.DetectCellCentersWithProbabilityMap(mat, out probabilityMap);
                                }
                                else
                                {
                                    centers = _inference.DetectCellCenters(mat);
                                }
                                
                                // Log raw detections
                                foreach(var c in centers) {
                                    // Raw rows are frame,x,y in pixels using the per-source frame
                                    // index, for example "12,340,118".
                                    _rawDetectionsLog.Add($"{currentFrame},{c.X},{c.Y}");
                                }

                                // Update Tracker (bypass complexity of full Detector for this snippet)
                                tracker.Update(centers, currentFrame);

                                // Update and log chemotaxis metrics
                                if (isChemotaxis)
                                {
                                    // Metrics are updated after the tracker so they include this
                                    // frame's detections. Each row is prefixed with the frame
                                    // index to match the Frame header.
                                    _chemotaxisMetrics.Update(tracker.Tracks, currentFrame);
                                    string chemotaxisCsvRow = $"{currentFrame},{_chemotaxisMetrics.GetCsvRow()}";
                                    _chemotaxisMetricsLog.Add(chemotaxisCsvRow);
                                }

                                // Update and log general migration metrics
                                _migrationMetrics.Update(tracker.Tracks, currentFrame);
                                string migrationCsvRow = $"{currentFrame},{_migrationMetrics.GetCsvRow()}";
                                _migrationMetricsLog.Add(migrationCsvRow);

                                // Generate additional visualizations
                                
                                if (_migrationSettings.GenerateInferenceMasks && probabilityMap != null)
                                {
                                    SaveInferenceMask(probabilityMap, currentFrame);
                                    probabilityMap.Dispose();
                                }

                                if (_migrationSettings.GenerateDetectionOverlays)
                                {
                                    // Overlays and track images both clone the unmodified frame
                                    // before drawing, so their markings never leak into each other
                                    // or into the event payload.
                                    var detections = centers.Select(p => new Point2f(p.X, p.Y)).ToList();
                                    SaveDetectionOverlay(mat, detections, currentFrame);
                                }

                                if (_migrationSettings.GenerateTrackVisualizations)
                                {
                                    var detections = centers.Select(p => new Point2f(p.X, p.Y)).ToList();
                                    SaveTrackVisualization(mat, tracker, detections, currentFrame);
                                }

                                // Generate ibidi-style trajectory plots
                                if (_migrationSettings.GenerateIbidiPlots && _ibidiPlotter != null)
                                {
                                    // The plot title shows totalFrames, which comes from
                                    // TotalFrameCount or the container metadata rather than from
                                    // the frames actually read.
                                    SaveIbidiPlot(tracker, currentFrame, totalFrames);
                                }
                                
                                // Fire Visualization Event
                                if (FrameProcessed != null)
                                {
                                    // Built only when there is a subscriber, which avoids the
                                    // clone and the list copies otherwise. Only tracks in
                                    // TrackState.Active are included, and the chemotaxis slot is
                                    // null for plain migration assays.
                                    var vizData = new FrameVisualizationData
                                    {
                                        FrameIndex = currentFrame,
                                        SourceFrame = mat.Clone(), // Clone is important if Mat is reused by reader!
                                        ActiveTracks = tracker.Tracks.Where(t => t.State == TrackState.Active).ToList(),
                                        CurrentChemotaxisMetrics = isChemotaxis ? _chemotaxisMetrics : null,
                                        CurrentMigrationMetrics = _migrationMetrics,
                                        CurrentDetections = centers.Select(p => new Point2f(p.X, p.Y)).ToList(),
                                        TotalFrames = totalFrames
                                    };
                                    FrameProcessed?.Invoke(vizData);
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure anywhere in detection, tracking, metrics or output
                                // writing for this frame is printed to the console and the loop
                                // goes on. The frame index still advances, so the tracker sees a
                                // gap at this frame.
                                Console.WriteLine($"Inference error frame {currentFrame}: {ex.Message}");
                            }
                        }
                        
                        // Progress is reported at frame indices 0, 10, 20 and so on.
                        if (currentFrame % 10 == 0)
                            OnStatusUpdate($"Processing frame {currentFrame}/{totalFrames}", videoPath);
                        
                        currentFrame++;
                    }

                    // Final metrics summary for chemotaxis
                    if (isChemotaxis)
                    {
                        // The final update passes currentFrame, which is one past the last frame
                        // read. For example, it is 100 after frames 0 to 99, and the summary is
                        // reported after this update.
                        _chemotaxisMetrics.Update(tracker.Tracks, currentFrame);
                        string metricsSummary = _chemotaxisMetrics.GetMetricsSummary();
                        OnStatusUpdate($"Final Chemotaxis Metrics:\n{metricsSummary}", videoPath);
                    }

                    // Final metrics summary for general migration
                    _migrationMetrics.Update(tracker.Tracks, currentFrame);
                    string migrationSummary = _migrationMetrics.GetMetricsSummary();
                    OnStatusUpdate($"Final Migration Metrics:\n{migrationSummary}", videoPath);

                    // Only tracks with at least three detections go into the ibidi track log and
                    // the annotated video. Shorter tracks still counted in the metrics above.
                    var validTracks = tracker.Tracks.Where(t => t.TotalDetections >= 3).ToList();
                    GenerateIbidiTrackLog(validTracks);
                    
                    // Compose ibidi video if enabled
                    if (_migrationSettings.ComposeIbidiVideoMP4 && _ibidiPlotFrames.Count > 0)
                    {
                        // The plot video name includes the video's base name, so several videos in
                        // one folder each get their own file. The image sequence uses a fixed name
                        // instead.
                        ComposeIbidiVideo($"ibidi_trajectory_plot_{Path.GetFileNameWithoutExtension(videoPath)}.mp4");
                    }
                    
                    // Create annotated video
                    CreateAnnotatedVideo(videoPath, validTracks);
                }
            }
        }

        /// <summary>
        /// Runs the same pipeline as ProcessVideo, but the frames are the given image files, read
        /// one at a time in list order with one tracker for the whole list. The frame index is the
        /// file's position in the list, so MaxFrames, progress and metrics all count files.
        /// </summary>
        private void ProcessImageSequence(List<string> imageFiles)
        {
            var tracker = new CellTracker();
            _ibidiPlotFrames.Clear();
            // TotalFrameCount only changes the number shown in status messages and plot titles.
            // The loop always walks the whole file list.
            int totalFrames = _migrationSettings.TotalFrameCount > 0 ? _migrationSettings.TotalFrameCount : imageFiles.Count;
            OnStatusUpdate($"Image sequence has {totalFrames} frames.", string.Empty);
            // The manifest lists the files themselves, one entry per image.
            var sequenceManifest = NotifyInputFilesExpanded(imageFiles.AsReadOnly());
            if (!AwaitManifestGateApproval(sequenceManifest))
            {
                OnAnalysisComplete("Analysis aborted for this position due to license limits.");
                return;
            }

            // Every file is registered as an input, including any that lie beyond MaxFrames.
            foreach (var img in imageFiles)
            {
                var spec = new AnalysisFileSpec(img, $"Input file", AnalysisContentType.InputImage);
                _migrationSettings.InputImagePaths.Add(spec);
            }

            // Configure chemotaxis analysis
            bool isChemotaxis = _migrationSettings.AnalysisType != AssayType.CellMigration;
            if (isChemotaxis)
            {
                // The calibration is applied again here because the metric objects are shared with
                // any videos processed earlier in the same run.
                _chemotaxisMetrics.PixelsPerMicron = _migrationSettings.MicronsPerPixel > 0 ? 1.0 / _migrationSettings.MicronsPerPixel : 1.0;
                _chemotaxisMetrics.SecondsPerFrame = _migrationSettings.SecondsPerFrame;
                _chemotaxisMetrics.GradientDirection = GetGradientDirection(_migrationSettings.ChemoattractantLocation);
            }

            // Configure general migration metrics
            // For CZI analysis, use the configured MicronsPerPixel and SecondsPerFrame directly
            // Don't pre-compute um/min here - let CellMigrationMetrics do it during calculation
            _migrationMetrics.MicronsPerPixel = _migrationSettings.MicronsPerPixel;
            _migrationMetrics.SecondsPerFrame = _migrationSettings.SecondsPerFrame;
            _migrationMetrics.MovementThreshold = 2.0; // 2 µm
            _migrationMetrics.MinimumTrackDuration = 0;
            _migrationMetrics.EvaluationInterval = 60; // 60 s

            if (isChemotaxis)
            {
                OnStatusUpdate($"Chemotaxis analysis configured: Chemoattractant at {_migrationSettings.ChemoattractantLocation}", string.Empty);
                _chemotaxisMetricsLog.Add("Frame," + ChemotaxisMetrics.GetCsvHeader());
            }
            _migrationMetricsLog.Add("Frame," + _migrationMetrics.GetCsvHeader());

            int currentFrame = 0;
            foreach (var file in imageFiles)
            {
                // Checked before the image is loaded, so no file beyond the limit is read.
                if (_migrationSettings.MaxFrames.HasValue && currentFrame >= _migrationSettings.MaxFrames.Value) break;

                using (var mat = Cv2.ImRead(file))
                {
                    // An unreadable file still uses up a frame index, which keeps indices equal to
                    // list positions. CreateAnnotatedVideoFromImages does the same, so recorded
                    // track points land on the right image.
                    if (mat.Empty()) { OnStatusUpdate($"Warning: Could not read image {file}", file); currentFrame++; continue; }

                    List<Point> centers = new List<Point>();
                    if (_inference != null)
                    {
                        try
                        {
                            // Convert to centers with optional probability map
                            Mat? probabilityMap = null;
                            if (_migrationSettings.GenerateInferenceMasks)
                            {
                                // Same detector calls as for video frames. The probability map
                                // exists only when masks are enabled.
                                centers = _inference.DetectCellCentersWithProbabilityMap(mat, out probabilityMap);
                            }
                            else
                            {
                                centers = _inference.DetectCellCenters(mat);
                            }
                            
                            foreach(var c in centers) {
                                _rawDetectionsLog.Add($"{currentFrame},{c.X},{c.Y}");
                            }

                            // Update Tracker (bypass complexity of full Detector for this snippet)
                            tracker.Update(centers, currentFrame);

                            // Update and log chemotaxis metrics
                            if (isChemotaxis)
                            {
                                // Metrics see the tracker after this frame's update. The row
                                // carries the file's list position as its frame number.
                                _chemotaxisMetrics.Update(tracker.Tracks, currentFrame);
                                string chemotaxisCsvRow = $"{currentFrame},{_chemotaxisMetrics.GetCsvRow()}";
                                _chemotaxisMetricsLog.Add(chemotaxisCsvRow);
                            }

                            // Update and log general migration metrics
                            _migrationMetrics.Update(tracker.Tracks, currentFrame);
                            string migrationCsvRow = $"{currentFrame},{_migrationMetrics.GetCsvRow()}";
                            _migrationMetricsLog.Add(migrationCsvRow);

                            // Generate additional visualizations
                            
                            if (_migrationSettings.GenerateInferenceMasks && probabilityMap != null)
                            {
                                SaveInferenceMask(probabilityMap, currentFrame);
                                probabilityMap.Dispose();
                            }
                            
                            if (_migrationSettings.GenerateDetectionOverlays)
                            {
                                var detections = centers.Select(p => new Point2f(p.X, p.Y)).ToList();
                                SaveDetectionOverlay(mat, detections, currentFrame);
                            }

                            if (_migrationSettings.GenerateTrackVisualizations)
                            {
                                var detections = centers.Select(p => new Point2f(p.X, p.Y)).ToList();
                                SaveTrackVisualization(mat, tracker, detections, currentFrame);
                            }
                            
                            // Generate ibidi-style trajectory plots
                            if (_migrationSettings.GenerateIbidiPlots && _ibidiPlotter != null)
                            {
                                SaveIbidiPlot(tracker, currentFrame, totalFrames);
                            }

                            // Fire Visualization Event
                            if (FrameProcessed != null)
                            {
                                // SourceFrame is cloned because mat is disposed at the end of this
                                // using block, while handlers may keep the frame for later.
                                var vizData = new FrameVisualizationData
                                {
                                    FrameIndex = currentFrame,
                                    SourceFrame = mat.Clone(), 
                                    ActiveTracks = tracker.Tracks.Where(t => t.State == TrackState.Active).ToList(),
                                    CurrentChemotaxisMetrics = isChemotaxis ? _chemotaxisMetrics : null,
                                    CurrentMigrationMetrics = _migrationMetrics,
                                    CurrentDetections = centers.Select(p => new Point2f(p.X, p.Y)).ToList(),
                                    TotalFrames = totalFrames
                                };
                                FrameProcessed?.Invoke(vizData);
                            }
                        }
                        catch (Exception ex)
                        {
                            // Errors are printed and the loop continues. The frame index still
                            // advances at the end of the using block.
                            Console.WriteLine($"Inference error frame {currentFrame}: {ex.Message}");
                        }
                    }
                    
                    if (currentFrame % 10 == 0) OnStatusUpdate($"Processing frame {currentFrame}/{totalFrames}", file);
                    currentFrame++;
                }
            }

            // Final metrics summary for chemotaxis
            if (isChemotaxis)
            {
                // As with video, the final update uses the index one past the last file handled.
                _chemotaxisMetrics.Update(tracker.Tracks, currentFrame);
                string metricsSummary = _chemotaxisMetrics.GetMetricsSummary();
                OnStatusUpdate($"Final Chemotaxis Metrics:\n{metricsSummary}", string.Empty);
            }

            // Final metrics summary for general migration
            _migrationMetrics.Update(tracker.Tracks, currentFrame);
            string migrationSummary = _migrationMetrics.GetMetricsSummary();
            OnStatusUpdate($"Final Migration Metrics:\n{migrationSummary}", string.Empty);

            // The same three-detection minimum decides which tracks appear in the log and the
            // annotated video.
            var validTracks = tracker.Tracks.Where(t => t.TotalDetections >= 3).ToList();
            GenerateIbidiTrackLog(validTracks);
            
            // Compose ibidi video if enabled
            if (_migrationSettings.ComposeIbidiVideoMP4 && _ibidiPlotFrames.Count > 0)
            {
                // Fixed file name, because a run has at most one image sequence.
                ComposeIbidiVideo("ibidi_trajectory_plot.mp4");
            }
            
            // Create annotated video
            CreateAnnotatedVideoFromImages(imageFiles, validTracks);
        }

        /// <summary>
        /// Reopens the source video and writes a copy in which each valid track is drawn as a trail
        /// over its last 30 frames, plus a dot on its current point. The frame count here comes
        /// from the container, not from TotalFrameCount, and the output keeps the source size and
        /// frame rate using the mp4v codec.
        /// </summary>
        private void CreateAnnotatedVideo(string videoPath, List<Track> tracks)
        {
            string outputPath = Path.Combine(_migrationSettings.OutputImageAnalysisFolder, $"annotated_tracks_{Path.GetFileNameWithoutExtension(videoPath)}.mp4");
            
            using var capture = new VideoCapture(videoPath);
            if (!capture.IsOpened())
            {
                OnStatusUpdate("Failed to open video for annotation", string.Empty);
                return;
            }
            
            int totalFrames = (int)capture.Get(VideoCaptureProperties.FrameCount);
            OnStatusUpdate($"Generating annotated video from {totalFrames} frames...", outputPath);
            
            int frameWidth = (int)capture.Get(VideoCaptureProperties.FrameWidth);
            int frameHeight = (int)capture.Get(VideoCaptureProperties.FrameHeight);
            double fps = capture.Get(VideoCaptureProperties.Fps);
            
            int fourcc = VideoWriter.FourCC('m', 'p', '4', 'v');
            using var writer = new VideoWriter(outputPath, fourcc, fps, new Size(frameWidth, frameHeight));
            
            if (!writer.IsOpened())
            {
                OnStatusUpdate("Failed to create video writer.", string.Empty);
                return;
            }
            
            // Each track gets a random color with every channel between 50 and 254 (Random.Next
            // excludes its upper bound), so trails are never close to black. Colors change from
            // run to run.
            var random = new Random();
            var trackColors = new Dictionary<int, Scalar>();
            foreach (var track in tracks)
            {
                trackColors[track.Id] = new Scalar(random.Next(50, 255), random.Next(50, 255), random.Next(50, 255));
            }
            
            using var mat = new Mat();
            int currentFrame = 0;
            // The trail window covers 30 frames back. For example, at frame 100 a track's points
            // from frames 70 through 100 are joined.
            int trackTrailLength = 30;
            
            while (capture.Read(mat))
            {
                if (mat.Empty()) break;
                
                foreach (var track in tracks)
                {
                    var visiblePoints = new List<Point>();
                    for (int i = 0; i < track.FrameIndices.Count; i++)
                    {
                        int frameIdx = track.FrameIndices[i];
                        if (frameIdx >= currentFrame - trackTrailLength && frameIdx <= currentFrame)
                        {
                            visiblePoints.Add(track.Points[i]);
                        }
                    }
                    
                    // A polyline needs at least two points. A track with a single point in the
                    // window is shown only as the dot, and only if that point falls on the current
                    // frame.
                    if (visiblePoints.Count > 1)
                    {
                        var color = trackColors[track.Id];
                        Cv2.Polylines(mat, new[] { visiblePoints }, false, color, 2);
                    }
                    
                    // IndexOf finds the point recorded for exactly this frame. A track missing a
                    // detection here shows its trail but no dot.
                    int currentIdx = track.FrameIndices.IndexOf(currentFrame);
                    if (currentIdx >= 0)
                    {
                        var color = trackColors[track.Id];
                        Cv2.Circle(mat, track.Points[currentIdx], 4, color, -1);
                    }
                }
                
                writer.Write(mat);
                currentFrame++;
                
                // Progress is reported every 10 frames and at the quarter, half and three-quarter
                // marks, computed with integer division. With 150 frames the marks are 37, 75 and
                // 112, and 75 is reported as 50%.
                if (currentFrame % 10 == 0 || currentFrame == totalFrames / 4 || currentFrame == totalFrames / 2 || currentFrame == (totalFrames * 3) / 4)
                {
                    int percent = (int)(((double)currentFrame / totalFrames) * 100);
                    OnStatusUpdate($"Writing annotated video: {percent}% ({currentFrame}/{totalFrames} frames)", string.Empty);
                }
            }
            
            // The writer is released explicitly so the file is finalized before its path is
            // reported.
            writer.Release();
            OnStatusUpdate($"✓ Annotated video complete: {outputPath}", outputPath);
        }

        /// <summary>
        /// Builds the annotated video from the image files. The output is always
        /// annotated_tracks.mp4, with the frame size taken from the first image.
        /// </summary>
        private void CreateAnnotatedVideoFromImages(List<string> imageFiles, List<Track> tracks)
        {
            string outputPath = Path.Combine(_migrationSettings.OutputImageAnalysisFolder, "annotated_tracks.mp4");
            
            if (imageFiles.Count == 0)
            {
                OnStatusUpdate("No images to create annotated video", string.Empty);
                return;
            }
            
            using var firstMat = Cv2.ImRead(imageFiles[0]);
            if (firstMat.Empty())
            {
                OnStatusUpdate("Failed to read first image for video dimensions", string.Empty);
                return;
            }
            
            int frameWidth = firstMat.Width;
            int frameHeight = firstMat.Height;
            
            // The frame rate is real time derived from SecondsPerFrame, clamped to 1 to 30 fps.
            // For example, 0.5 s per frame gives 2 fps, while a 60 s interval (1/60 fps) clamps to
            // 1 fps. A zero or negative interval also gives 1 fps.
            double fps = _migrationSettings.SecondsPerFrame > 0 ? 1.0 / _migrationSettings.SecondsPerFrame : 1.0;
            fps = Math.Clamp(fps, 1.0, 30.0);
            
            int fourcc = VideoWriter.FourCC('m', 'p', '4', 'v');
            OnStatusUpdate($"Generating annotated video from {imageFiles.Count} images...", outputPath);
            
            using var writer = new VideoWriter(outputPath, fourcc, fps, new Size(frameWidth, frameHeight));
            
            if (!writer.IsOpened())
            {
                OnStatusUpdate("Failed to create video writer.", string.Empty);
                return;
            }
            
            var random = new Random();
            var trackColors = new Dictionary<int, Scalar>();
            foreach (var track in tracks)
            {
                trackColors[track.Id] = new Scalar(random.Next(50, 255), random.Next(50, 255), random.Next(50, 255));
            }
            
            int trackTrailLength = 30;
            int frameIndex = 0;
            
            foreach (var imagePath in imageFiles)
            {
                using var mat = Cv2.ImRead(imagePath);
                // Unreadable images are left out of the output but still advance frameIndex,
                // matching the numbering used during tracking.
                if (mat.Empty())
                {
                    OnStatusUpdate($"Warning: Could not read image {imagePath}", imagePath);
                    frameIndex++;
                    continue;
                }
                
                foreach (var track in tracks)
                {
                    var visiblePoints = new List<Point>();
                    for (int i = 0; i < track.FrameIndices.Count; i++)
                    {
                        int frameIdx = track.FrameIndices[i];
                        if (frameIdx >= frameIndex - trackTrailLength && frameIdx <= frameIndex)
                        {
                            visiblePoints.Add(track.Points[i]);
                        }
                    }
                    
                    if (visiblePoints.Count > 1)
                    {
                        var color = trackColors[track.Id];
                        Cv2.Polylines(mat, new[] { visiblePoints }, false, color, 2);
                    }
                    
                    int currentIdx = track.FrameIndices.IndexOf(frameIndex);
                    if (currentIdx >= 0)
                    {
                        var color = trackColors[track.Id];
                        Cv2.Circle(mat, track.Points[currentIdx], 4, color, -1);
                    }
                }
                
                writer.Write(mat);
                frameIndex++;
                
                // Same reporting schedule as the video version, but based on the number of image
                // files.
                if (frameIndex % 10 == 0 || frameIndex == imageFiles.Count / 4 || frameIndex == imageFiles.Count / 2 || frameIndex == (imageFiles.Count * 3) / 4)
                {
                    int percent = (int)(((double)frameIndex / imageFiles.Count) * 100);
                    OnStatusUpdate($"Writing annotated video: {percent}% ({frameIndex}/{imageFiles.Count} frames)", string.Empty);
                }
            }
            
            writer.Release();
            OnStatusUpdate($"✓ Annotated video complete: {outputPath}", outputPath);
        }

        /// <summary>
        /// Appends one tab-separated row per frame for each track, track by track: the id, the
        /// 1-based slice (frame index + 1), x, y, the step distance, the velocity and a pixel value
        /// of 0. Missing frames between detections are filled by linear interpolation, so each
        /// track has a row for every frame from its first detection to its last.
        /// </summary>
        private void GenerateIbidiTrackLog(List<Track> tracks)
        {
            foreach(var track in tracks)
            {
                // Ibidi track log: Distance in um between centers of two objects in consecutive frames.
                // CSV Header: Track n, Slice n, x, y, Distance, Velocity, Pixel Value
                
                Point2d? lastPos = null;
                
                // lastPos is the position written in the previous row, real or interpolated, so
                // each distance is measured from the row just above it.
                for(int i=0; i<track.Points.Count; i++)
                {
                    var p = track.Points[i];
                    var frameIdx = track.FrameIndices[i];
                    
                    // Fill frame gaps with interpolated entries
                    if (i > 0)
                    {
                        int prevFrameIdx = track.FrameIndices[i - 1];
                        int gap = frameIdx - prevFrameIdx;
                        
                        // Worked example: frame 4 at (10,20) followed by frame 7 at (16,26) gives
                        // a gap of 3. Frames 5 and 6 are filled at t = 1/3 and t = 2/3, i.e. at
                        // (12,22) and (14,24). Each of the three steps is then about 2.83 px.
                        if (gap > 1)
                        {
                            // Interpolate missing frames
                            var startPt = new Point2d(track.Points[i - 1].X, track.Points[i - 1].Y);
                            var endPt = new Point2d(p.X, p.Y);
                            
                            for (int gapFrame = prevFrameIdx + 1; gapFrame < frameIdx; gapFrame++)
                            {
                                double t = (double)(gapFrame - prevFrameIdx) / gap;
                                double interpX = startPt.X + t * (endPt.X - startPt.X);
                                double interpY = startPt.Y + t * (endPt.Y - startPt.Y);
                                
                                double gapDist = 0;
                                var curPt = new Point2d(interpX, interpY);
                                if (lastPos.HasValue)
                                {
                                    double dx = curPt.X - lastPos.Value.X;
                                    double dy = curPt.Y - lastPos.Value.Y;
                                    gapDist = Math.Sqrt(dx * dx + dy * dy);
                                    // With MicronsPerPixel set, distances are in µm. Otherwise
                                    // they stay in pixels.
                                    if (_migrationSettings.MicronsPerPixel > 0)
                                        gapDist *= _migrationSettings.MicronsPerPixel;
                                }
                                
                                // A velocity of -1 marks rows where no frame interval is
                                // configured.
                                double gapVelocity = -1.0;
                                if (_migrationSettings.SecondsPerFrame > 0)
                                {
                                    double timePerFrameMin = _migrationSettings.SecondsPerFrame / 60.0;
                                    gapVelocity = gapDist / timePerFrameMin;
                                }
                                
                                // Interpolated coordinates are written with one decimal, while
                                // detected points are written as their integer pixel values.
                                _csvLog.Add($"{track.Id}\t{gapFrame + 1}\t{interpX:F1}\t{interpY:F1}\t{gapDist:F4}\t{gapVelocity:F4}\t0");
                                lastPos = curPt;
                            }
                        }
                    }

                    double dist = 0;
                    // For every i > 0, lastPos already holds a value, set at the end of the
                    // previous iteration or by the gap filling, so the first row of each track
                    // gets distance 0.
                    if (i > 0)
                    {
                         double dx = p.X - lastPos.Value.X;
                         double dy = p.Y - lastPos.Value.Y;
                         dist = Math.Sqrt(dx*dx + dy*dy);
                         if (_migrationSettings.MicronsPerPixel > 0)
                             dist *= _migrationSettings.MicronsPerPixel;
                    }
                    
                    double velocity = -1.0; // Ibidi default for first point/invalid
                    if (i > 0 && _migrationSettings.SecondsPerFrame > 0)
                    {
                        // Convert seconds per frame to minutes
                        double timePerFrameMin = _migrationSettings.SecondsPerFrame / 60.0;
                        // Velocity is distance per minute. For example, at 30 s per frame a 3 µm
                        // step gives 3 / 0.5 = 6 µm/min. Without a micron calibration it is pixels
                        // per minute.
                        velocity = dist / timePerFrameMin;
                    }
                    
                    // Header: Track n	Slice n	x	y	Distance	Velocity	Pixel Value
                    _csvLog.Add($"{track.Id}\t{frameIdx + 1}\t{p.X}\t{p.Y}\t{dist:F4}\t{velocity:F4}\t0");
                    
                    lastPos = new Point2d(p.X, p.Y);
                }
            }
        }
        
        private void LogResults(string filename, int frameIndex, List<Point> centers) 
        { 
             foreach(var c in centers) {
             } 
        }

        /// <summary>
        /// Writes a copy of the frame with every detection marked and a caption giving the frame
        /// and detection count. The file goes to frame_NNNNN_detections.png directly in the output
        /// folder and is registered in OutputImagesMeta. Working on a clone keeps the caller's
        /// frame unmarked.
        /// </summary>
        private void SaveDetectionOverlay(Mat sourceFrame, List<Point2f> detections, int frameIndex)
        {
            if (sourceFrame == null || sourceFrame.Empty())
                return;

            using (var overlay = sourceFrame.Clone())
            {
                // Draw detection markers with green filled circles and yellow outline
                foreach (var det in detections)
                {
                    Cv2.Circle(overlay, (int)det.X, (int)det.Y, 5, new Scalar(0, 255, 0), -1, LineTypes.AntiAlias);
                    Cv2.Circle(overlay, (int)det.X, (int)det.Y, 8, new Scalar(255, 255, 0), 1, LineTypes.AntiAlias);
                }

                // Add frame counter and detection count
                string info = $"Frame {frameIndex} | Detections: {detections.Count}";
                // The caption is drawn twice in the same place, a thick white pass and then a thin
                // green pass on top, which outlines the text so it stays readable on any
                // background.
                Cv2.PutText(overlay, info, new Point(10, 30), HersheyFonts.HersheySimplex, 0.7, new Scalar(255, 255, 255), 2);
                Cv2.PutText(overlay, info, new Point(10, 30), HersheyFonts.HersheySimplex, 0.7, new Scalar(0, 255, 0), 1);

                // Save overlay image
                string fileName = $"frame_{frameIndex:D5}_detections.png";
                // The five-digit index keeps files in frame order; for example, frame 7 becomes
                // frame_00007_detections.png.
                string filePath = Path.Combine(_migrationSettings.OutputImageAnalysisFolder, fileName);
                Cv2.ImWrite(filePath, overlay);

                // Track metadata
                var spec = new AnalysisFileSpec
                {
                    TimePoint = TimeSpan.FromSeconds(frameIndex * _migrationSettings.SecondsPerFrame),
                    FullFilePath = filePath,
                    Filename = fileName,
                    ContentType = AnalysisContentType.OutputImage,
                    ImageWidth = overlay.Width,
                    ImageHeight = overlay.Height
                };
                // TimePoint is the frame index times SecondsPerFrame, so frame 12 at 30 s per
                // frame is at 6 minutes. Frame indices restart with each source.
                _migrationSettings.OutputImagesMeta.Add(spec);
            }
        }

        /// <summary>
        /// Saves the probability map as an 8-bit PNG under inference_masks. ConvertTo with a scale
        /// of 255 maps a 0 to 1 probability onto 0 to 255 with saturation: 0.4 becomes 102, and
        /// values outside the range clip to 0 or 255.
        /// </summary>
        private void SaveInferenceMask(Mat probabilityMap, int frameIndex)
        {
            if (probabilityMap == null || probabilityMap.Empty())
                return;

            // Create inference masks subdirectory
            string maskDir = Path.Combine(_migrationSettings.OutputImageAnalysisFolder, "inference_masks");
            // CreateDirectory does nothing when the folder already exists, so calling it on every
            // frame is fine.
            Directory.CreateDirectory(maskDir);

            // Convert probability map to 8-bit grayscale for visualization
            using (var visualMask = new Mat())
            {
                probabilityMap.ConvertTo(visualMask, MatType.CV_8UC1, 255.0);

                // Save mask
                string fileName = $"frame_{frameIndex:D5}_inference.png";
                string filePath = Path.Combine(maskDir, fileName);
                Cv2.ImWrite(filePath, visualMask);

                // Track metadata
                var spec = new AnalysisFileSpec
                {
                    TimePoint = TimeSpan.FromSeconds(frameIndex * _migrationSettings.SecondsPerFrame),
                    FullFilePath = filePath,
                    Filename = fileName,
                    ContentType = AnalysisContentType.OutputImage,
                    ImageWidth = visualMask.Width,
                    ImageHeight = visualMask.Height
                };
                _migrationSettings.OutputImagesMeta.Add(spec);
            }
        }

        /// <summary>
        /// Renders the tracks with DrawTracksOnFrame into
        /// track_visualizations/frame_NNNNN_tracks.png and disposes the returned Mat after saving.
        /// Each frame also posts a status message with the file path.
        /// </summary>
        private void SaveTrackVisualization(Mat sourceFrame, CellTracker tracker, List<Point2f> detections, int frameIndex)
        {
            if (sourceFrame == null || sourceFrame.Empty())
                return;

            // Create subdirectory for track visualizations
            string trackDir = Path.Combine(_migrationSettings.OutputImageAnalysisFolder, "track_visualizations");
            Directory.CreateDirectory(trackDir);

            // Create visualization
            using (var viz = DrawTracksOnFrame(sourceFrame, tracker.Tracks, detections, frameIndex))
            {
                // Save visualization
                string fileName = $"frame_{frameIndex:D5}_tracks.png";
                string filePath = Path.Combine(trackDir, fileName);
                Cv2.ImWrite(filePath, viz);

                // Track metadata
                var spec = new AnalysisFileSpec
                {
                    TimePoint = TimeSpan.FromSeconds(frameIndex * _migrationSettings.SecondsPerFrame),
                    FullFilePath = filePath,
                    Filename = fileName,
                    ContentType = AnalysisContentType.OutputImage,
                    ImageWidth = viz.Width,
                    ImageHeight = viz.Height
                };
                _migrationSettings.OutputImagesMeta.Add(spec);
                OnStatusUpdate($"Generated track visualization for frame {frameIndex}", filePath);
            }
        }

        /// <summary>
        /// Returns a new Mat that the caller must dispose. Unlike the annotated videos, it draws
        /// every track with at least two points, including inactive ones, with its full history
        /// rather than a 30-frame window. It marks each track's last recorded point even if that
        /// point is from an earlier frame.
        /// </summary>
        private Mat DrawTracksOnFrame(Mat sourceFrame, List<Track> tracks, List<Point2f> detections, int frameIndex)
        {
            Mat visualization = sourceFrame.Clone();

            // Draw tracks as colored lines with trails
            foreach (var track in tracks)
            {
                if (track.Points.Count < 2) continue;

                // Generate color based on track ID
                int hue = (track.Id * 137) % 360;
                Scalar trackColor = new Scalar(
                    Math.Sin(hue * Math.PI / 180) * 127 + 128,
                    Math.Sin((hue + 120) * Math.PI / 180) * 127 + 128,
                    Math.Sin((hue + 240) * Math.PI / 180) * 127 + 128
                );

                // Draw trail
                Point[] trail = track.Points.Select(p => new Point(p.X, p.Y)).ToArray();
                Cv2.Polylines(visualization, new[] { trail }, false, trackColor, 2, LineTypes.AntiAlias);

                // Draw current position (larger circle)
                var currentPos = track.Points[track.Points.Count - 1];
                Cv2.Circle(visualization, currentPos, 6, trackColor, -1, LineTypes.AntiAlias);

                // Draw track ID
                Cv2.PutText(visualization, $"T{track.Id}", 
                    new Point(currentPos.X + 10, currentPos.Y - 10), 
                    HersheyFonts.HersheySimplex, 0.5, trackColor, 1, LineTypes.AntiAlias);
            }

            // Draw detections as small markers
            foreach (var det in detections)
            {
                // Current detections are drawn last, on top of the trails, as small filled
                // markers.
                Cv2.Circle(visualization, (int)det.X, (int)det.Y, 3, new Scalar(0, 255, 0), -1, LineTypes.AntiAlias);
            }

            // Add overlay info
            string info = $"Frame {frameIndex} | Tracks: {tracks.Count} | Detections: {detections.Count}";
            // The caption counts all tracks held by the tracker, not only active ones, and uses
            // the same two-pass outline as the detection overlay.
            Cv2.PutText(visualization, info, new Point(10, 30), HersheyFonts.HersheySimplex, 0.7, new Scalar(255, 255, 255), 2);
            Cv2.PutText(visualization, info, new Point(10, 30), HersheyFonts.HersheySimplex, 0.7, new Scalar(0, 255, 0), 1);

            return visualization;
        }

        /// <summary>
        /// Writes report files from the logs accumulated over all sources. The track, detection and
        /// metrics files are skipped when OutputImageAnalysisFolder is empty. Whether the
        /// chemotaxis files are written depends on the assay type at report time.
        /// </summary>
        private void GenerateReport()
        {
            OnStatusUpdate("Generating analysis reports...", string.Empty);
            
            if (!string.IsNullOrEmpty(_migrationSettings.OutputXmlPath))
            {
                // Generate XML results file
                string xmlContent = "<CellMigrationResults></CellMigrationResults>";
                File.WriteAllText(_migrationSettings.OutputXmlPath, xmlContent);
                OnStatusUpdate($"✓ Saved XML: {Path.GetFileName(_migrationSettings.OutputXmlPath)}", _migrationSettings.OutputXmlPath);
            }
            
            if (!string.IsNullOrEmpty(_migrationSettings.OutputImageAnalysisFolder))
            {
                // 1. Save ibidi track log
                string csvPath = Path.Combine(_migrationSettings.OutputImageAnalysisFolder, "ibidi_tracks.txt");
                // The header is followed by the rows joined with newlines, so the file has no
                // trailing newline and contains only the header when no track qualified.
                string header = "Track n\tSlice n\tx\ty\tDistance\tVelocity\tPixel Value\n";
                File.WriteAllText(csvPath, header + string.Join("\n", _csvLog));
                OnStatusUpdate($"✓ Saved ibidi tracks: {_csvLog.Count} track points", csvPath);

                // 2. Save raw detections
                string rawPath = Path.Combine(_migrationSettings.OutputImageAnalysisFolder, "raw_detections.csv");
                string rawHeader = "Frame,X,Y\n";
                File.WriteAllText(rawPath, rawHeader + string.Join("\n", _rawDetectionsLog));
                OnStatusUpdate($"✓ Saved raw detections: {_rawDetectionsLog.Count} detections", rawPath);

                // 3. Save chemotaxis metrics CSV
                if (_migrationSettings.AnalysisType != AssayType.CellMigration)
                {
                    string chemotaxisMetricsPath = Path.Combine(_migrationSettings.OutputImageAnalysisFolder, "chemotaxis_metrics.csv");
                    // No header is added here because each source already put its own header row
                    // into the log.
                    File.WriteAllText(chemotaxisMetricsPath, string.Join("\n", _chemotaxisMetricsLog));
                    OnStatusUpdate($"✓ Saved chemotaxis metrics CSV", chemotaxisMetricsPath);

                    // 4. Save chemotaxis summary report
                    string chemotaxisSummaryPath = Path.Combine(_migrationSettings.OutputImageAnalysisFolder, "chemotaxis_summary.txt");
                    // The summary reflects the metrics object after the last source's final
                    // update.
                    string chemotaxisMetricsSummary = _chemotaxisMetrics.GetMetricsSummary();
                    File.WriteAllText(chemotaxisSummaryPath, chemotaxisMetricsSummary);
                    OnStatusUpdate($"✓ Saved chemotaxis summary", chemotaxisSummaryPath);
                }

                // 5. Save general migration metrics CSV
                string migrationMetricsPath = Path.Combine(_migrationSettings.OutputImageAnalysisFolder, "migration_metrics.csv");
                File.WriteAllText(migrationMetricsPath, string.Join("\n", _migrationMetricsLog));
                OnStatusUpdate($"✓ Saved migration metrics CSV", migrationMetricsPath);

                // 6. Save general migration summary report
                string migrationSummaryPath = Path.Combine(_migrationSettings.OutputImageAnalysisFolder, "migration_summary.txt");
                string migrationMetricsSummary = _migrationMetrics.GetMetricsSummary();
                File.WriteAllText(migrationSummaryPath, migrationMetricsSummary);
                OnStatusUpdate($"✓ Saved migration summary", migrationSummaryPath);
            }

            OnStatusUpdate("✓ All reports generated successfully", string.Empty);
        }

        /// <summary>
        /// Generates and saves an ibidi-style trajectory plot for the current frame.
        /// </summary>
        private void SaveIbidiPlot(CellTracker tracker, int frameIndex, int totalFrames)
        {
            // Every successful call writes plot_NNNNN.png under ibidi_plots and adds its path to
            // _ibidiPlotFrames for the later video. Errors are reported and swallowed, so one
            // failed plot does not stop the frame loop, and a failed frame is left out of the
            // video.
            if (_ibidiPlotter == null)
                return;

            try
            {
                // Create ibidi plots subdirectory
                string plotDir = Path.Combine(_migrationSettings.OutputImageAnalysisFolder, "ibidi_plots");
                Directory.CreateDirectory(plotDir);

                // Generate title with frame info
                string plotTitle = $"Chemotaxis Analysis - Frame {frameIndex}/{totalFrames}";

                // Generate plot
                using (var plot = _ibidiPlotter.GeneratePlot(tracker.Tracks, frameIndex, plotTitle))
                {
                    string fileName = $"plot_{frameIndex:D5}.png";
                    string filePath = Path.Combine(plotDir, fileName);
                    // The path is added to the frame list only after the image was written, so
                    // ComposeIbidiVideo reads back only files that exist.
                    Cv2.ImWrite(filePath, plot);

                    // Track for video composition
                    _ibidiPlotFrames.Add(filePath);

                    // Track metadata
                    var spec = new AnalysisFileSpec
                    {
                        TimePoint = TimeSpan.FromSeconds(frameIndex * _migrationSettings.SecondsPerFrame),
                        FullFilePath = filePath,
                        Filename = fileName,
                        ContentType = AnalysisContentType.OutputImage,
                        ImageWidth = plot.Width,
                        ImageHeight = plot.Height
                    };
                    _migrationSettings.OutputImagesMeta.Add(spec);

                    OnStatusUpdate($"Generated trajectory plot for frame {frameIndex}", filePath);
                }
            }
            catch (Exception ex)
            {
                OnStatusUpdate($"Error generating ibidi plot for frame {frameIndex}: {ex.Message}", string.Empty);
            }
        }

        /// <summary>
        /// Composes generated ibidi plots into a video file.
        /// </summary>
        private void ComposeIbidiVideo(string fileName)
        {
            // Joins the current source's plot images into one video, with the frame size taken
            // from the first plot. Any exception is reported instead of thrown, so the annotated
            // video step after it still runs.
            if (_ibidiPlotFrames.Count == 0)
            {
                OnStatusUpdate("No ibidi plot frames to compose into video", string.Empty);
                return;
            }

            try
            {
                string outputPath = Path.Combine(_migrationSettings.OutputImageAnalysisFolder, fileName);

                OnStatusUpdate($"Composing ibidi plot video from {_ibidiPlotFrames.Count} frames...", string.Empty);

                // Read first frame to get dimensions
                using (var firstFrame = Cv2.ImRead(_ibidiPlotFrames[0]))
                {
                    int frameWidth = firstFrame.Width;
                    int frameHeight = firstFrame.Height;
                    // The frame rate scales with the number of plots and is clamped to 5 to 30
                    // fps. For example, 200 plots play at 10 fps, 50 plots (2.5) are raised to 5
                    // fps, and 1000 plots (50) are capped at 30 fps.
                    double frameRate = Math.Max(5.0, Math.Min(30.0, _ibidiPlotFrames.Count / 20.0)); // 5-30 fps depending on frame count

                    using (var writer = new VideoWriter(outputPath, 
                        FourCC.FromString("mp4v"), 
                        frameRate, 
                        new OpenCvSharp.Size(frameWidth, frameHeight)))
                    {
                        if (!writer.IsOpened())
                        {
                            OnStatusUpdate("Failed to create video writer for ibidi plot video", string.Empty);
                            return;
                        }

                        int frameCount = 0;

                        // Write each plot frame
                        foreach (var framePath in _ibidiPlotFrames)
                        {
                            using (var frame = Cv2.ImRead(framePath))
                            {
                                // Images that fail to read are skipped, and frameCount counts only
                                // the frames actually written, which is the count reported in the
                                // status message.
                                if (frame != null && !frame.Empty())
                                {
                                    writer.Write(frame);
                                    frameCount++;
                                }
                            }
                        }

                        writer.Release();

                        OnStatusUpdate($"Successfully composed ibidi plot video: {outputPath} ({frameCount} frames at {frameRate:F1} fps)", outputPath);
                        var spec = new AnalysisFileSpec
                        {
                            TimePoint = TimeSpan.Zero,
                            FullFilePath = outputPath,
                            Filename = Path.GetFileName(outputPath),
                            ContentType = AnalysisContentType.OutputImage,
                            ImageWidth = frameWidth,
                            ImageHeight = frameHeight
                        };
                        // The video is registered with TimePoint zero under the OutputImage
                        // content type, alongside the per-frame images.
                        _migrationSettings.OutputImagesMeta.Add(spec);
                    }
                }
            }
            catch (Exception ex)
            {
                OnStatusUpdate($"Error composing ibidi plot video: {ex.Message}", string.Empty);
            }
        }

        /// <summary>
        /// Converts ReservoirLocation to gradient direction vector
        /// </summary>
        private Point2d GetGradientDirection(ReservoirLocation location)
        {
            // Image y grows downward, so a reservoir at the bottom maps to +y and one at the top
            // to -y. Any location not listed keeps the (0, 1) default.
            var dir = new Point2d(0, 1);
            switch (location)
            {
                case ReservoirLocation.Bottom:
                    dir = new Point2d(0, 1);
                    break;
                case ReservoirLocation.Top:
                    dir = new Point2d(0, -1);
                    break;
                case ReservoirLocation.Right:
                    dir = new Point2d(1, 0);
                    break;
                case ReservoirLocation.Left:
                    dir = new Point2d(-1, 0);
                    break;
            }
            return dir;
        }
    }
}
