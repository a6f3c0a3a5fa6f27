/*
 * Shows cell-tracking output for cell migration and chemotaxis runs. It takes finished images
 * through AddImage or live per-frame data through UpdateFrame. Both paths store a bitmap in one of
 * two slots, overlay or trajectory plot, and then call UpdateDisplayedImage, which picks the slot
 * that matches the radio-button mode. UpdateFrame uses OpenCV to draw tracks and detections onto a
 * copy of the frame and turns it into a frozen bitmap. It then refreshes the counters and metric
 * text on the UI thread. ConfigureVisualizationForMode decides whether the mode choice and the
 * chemotaxis metrics are visible at all.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using OpenCvSharp;
using Point = OpenCvSharp.Point;

namespace WpfApp1.Viewers
{
    /// <summary>
    /// Viewer control for Cell Migration assay - displays tracking data and migration metrics.
    /// Supports both playback (PNG files) and live visualization (FrameVisualizationData).
    /// </summary>
    public partial class CellMigrationViewer : UserControl, IAssayViewer
    {
        // State tracking for visualization data adapter
        private int _currentFrame = 0;
        /// <summary>
        /// Holds the total of the last rendered frame; it feeds only the counter text and the
        /// progress bar.
        /// </summary>
        private int _totalFrames = 0;
        
        // Overlay and plot images
        private BitmapSource? _currentOverlayImage = null;
        /// <summary>
        /// Kept even while the overlay is shown, so switching back to plot mode needs no reload.
        /// </summary>
        private BitmapSource? _currentIbidiPlot = null;
        /// <summary>
        /// Set from the ibidi radio button, and forced to false for plain cell migration.
        /// </summary>
        private bool _showIbidiPlot = false;

        public vellefen.AssayType[] SupportedAssayTypes => new[]
        {
            vellefen.AssayType.CellMigration,
            vellefen.AssayType.Chemotaxis
        };

        public event EventHandler? ViewerDetached;


        public CellMigrationViewer()
        {
            InitializeComponent();
        }

        public void Initialize()
        {
            Clear();
            StatusText.Text = "Processing...";
        }

        /// <summary>
        /// Configure UI visibility based on analysis mode (chemotaxis vs regular cell migration)
        /// </summary>
        public void ConfigureVisualizationForMode(bool isChemotaxisMode)
        {
            if (DisplayModeGroupBox == null || OverlayModeRadio == null || IbidiPlotModeRadio == null)
                return;

            // Plain migration clears plot mode before setting the radio and refreshes the image.
            // Chemotaxis only reveals the controls and keeps the current mode and image.
            if (!isChemotaxisMode)
            {
                // Hide visualization mode selection for regular cell migration
                _showIbidiPlot = false;
                OverlayModeRadio.IsChecked = true; // Default to overlay mode
                DisplayModeGroupBox.Visibility = Visibility.Collapsed;
                
                // Hide chemotaxis-specific metrics panel (FMI, directness, CoM)
                if (ChemotaxisMetricsPanel != null)
                    ChemotaxisMetricsPanel.Visibility = Visibility.Collapsed;
                
                // Update displayed image to show overlay instead of plot
                UpdateDisplayedImage();
            }
            else
            {
                // Show visualization mode selection for chemotaxis analysis
                DisplayModeGroupBox.Visibility = Visibility.Visible;
                
                // Show chemotaxis-specific metrics panel
                if (ChemotaxisMetricsPanel != null)
                    ChemotaxisMetricsPanel.Visibility = Visibility.Visible;
            }
        }

        /// <summary>
        /// Toggle between overlay (visualization) and trajectory plot (ibidi) display modes
        /// </summary>
        private void VisualizationMode_Changed(object sender, RoutedEventArgs e)
        {
            if (IbidiPlotModeRadio == null)
                return;
            
            // A null IsChecked counts as unchecked, meaning overlay mode.
            _showIbidiPlot = IbidiPlotModeRadio.IsChecked ?? false;
            UpdateDisplayedImage();
        }
        
        /// <summary>
        /// Update displayed image based on current mode
        /// </summary>
        private void UpdateDisplayedImage()
        {
            // In plot mode with no plot received yet, the overlay is shown instead. If neither
            // image exists, the current Source is left unchanged rather than cleared.
            if (_showIbidiPlot && _currentIbidiPlot != null)
            {
                FrameImage.Source = _currentIbidiPlot;
            }
            else if (_currentOverlayImage != null)
            {
                FrameImage.Source = _currentOverlayImage;
            }
        }

        public bool IsCompatibleWith(vellefen.AssayType assayType)
        {
            return SupportedAssayTypes.Contains(assayType);
        }

        public void AddImage(BitmapImage image)
        {
            if (image != null)
            {
                // Invoke blocks the calling thread until the UI thread has stored and shown the
                // image.
                Dispatcher.Invoke(() =>
                {
                    // Check if this is an ibidi plot (contains "ibidi_plots" in path)
                    bool isIbidiPlot = image.UriSource?.LocalPath?.Contains("ibidi_plots") == true;
                    
                    if (isIbidiPlot)
                    {
                        _currentIbidiPlot = image;
                    }
                    else
                    {
                        _currentOverlayImage = image;
                    }
                    
                    // Update displayed image based on selected mode
                    UpdateDisplayedImage();
                    
                    StatusText.Text = isIbidiPlot ? "Trajectory plot loaded" : "Track visualization loaded";
                });
            }
        }

        /// <summary>
        /// Render live tracking data; only every 5th frame and the last frame are drawn
        /// </summary>
        public void UpdateFrame(vellefen.FrameVisualizationData data)
        {
            if (data == null || data.SourceFrame == null)
                return;

            // Throttles rendering. With TotalFrames 12, frames 0, 5, 10 and 11 are drawn and the
            // rest return here, so the counter advances in steps of five plus the final frame.
            if (data.FrameIndex % 5 != 0 && data.FrameIndex != data.TotalFrames - 1)
                return;

            // BeginInvoke does not wait, so the data's Mat and lists are read later on the UI
            // thread and must stay valid until this work runs.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Any exception while drawing or updating is swallowed, so a failed frame leaves
                // the previous image and text on screen.
                try
                {
                    _currentFrame = data.FrameIndex;
                    _totalFrames = data.TotalFrames;

                    // The display is one-based: FrameIndex 10 of 50 shows "11 / 50 frames" and a
                    // progress of 22%.
                    FrameCountText.Text = $"{_currentFrame + 1} / {_totalFrames} frames";
                    if (_totalFrames > 0)
                    {
                        FrameProgressBar.Value = (double)(_currentFrame + 1) / _totalFrames * 100.0;
                    }

                    // The drawn clone is disposed after conversion. The bitmap holds its own
                    // decoded pixels, and freezing it lets it be shared across threads.
                    using (var overlay = DrawTracksOnFrame(data.SourceFrame, data.ActiveTracks, data.CurrentDetections))
                    {
                        var bitmap = MatToBitmapSource(overlay);
                        bitmap.Freeze();
                        _currentOverlayImage = bitmap;
                        UpdateDisplayedImage();

                        FrameInfoText.Text = $"Frame {data.FrameIndex} | Tracks: {data.ActiveTracks.Count} | Detections: {data.CurrentDetections.Count}";
                        UpdateMetrics(data);
                    }
                }
                catch (Exception)
                {
                }
            }));
        }

        /// <summary>
        /// Draws on a clone, so the caller's source frame is left unchanged; the caller must
        /// dispose the returned Mat.
        /// </summary>
        private Mat DrawTracksOnFrame(Mat sourceFrame, List<vellefen.Track> tracks, List<Point2f> detections)
        {
            var result = sourceFrame.Clone();

            foreach (var track in tracks)
            {
                // A track with fewer than two points has no segment to draw and gets no end marker
                // or label either.
                if (track.Points.Count < 2)
                    continue;

                // Stable color per track id
                int hue = track.Id * 137 % 360;
                // Three sine waves 120 degrees apart map the hue to channel values between 1 and
                // 255. For example, hue 0 gives (128, 238, 18).
                var color = new Scalar(
                    Math.Sin(hue * Math.PI / 180.0) * 127.0 + 128.0,
                    Math.Sin((hue + 120) * Math.PI / 180.0) * 127.0 + 128.0,
                    Math.Sin((hue + 240) * Math.PI / 180.0) * 127.0 + 128.0);

                Point[] points = track.Points.Select(p => new Point(p.X, p.Y)).ToArray();
                Cv2.Polylines(result, new[] { points }, false, color, 2, LineTypes.AntiAlias, 0);

                var last = track.Points[track.Points.Count - 1];
                // A filled circle (thickness -1) marks the newest point, with the track id written
                // above and to the right of it.
                Cv2.Circle(result, last, 6, color, -1, LineTypes.AntiAlias, 0);
                Cv2.PutText(result, $"T{track.Id}", new Point(last.X + 10, last.Y - 10),
                    HersheyFonts.HersheySimplex, 0.5, color, 1, LineTypes.AntiAlias, false);
            }

            foreach (var detection in detections)
            {
                // Current detections become small filled dots with their coordinates truncated to
                // whole pixels.
                Cv2.Circle(result, (int)detection.X, (int)detection.Y, 3, new Scalar(0, 255, 0), -1, LineTypes.AntiAlias, 0);
            }

            return result;
        }

        private BitmapSource MatToBitmapSource(Mat mat)
        {
            // The frame is round-tripped through PNG in memory so WPF decodes the pixels itself.
            // OnLoad reads the whole stream during EndInit, which is why the stream can be
            // disposed on return.
            Cv2.ImEncode(".png", mat, out byte[] buffer);
            using (var stream = new MemoryStream(buffer))
            {
                var bitmap = new BitmapImage();
                bitmap.BeginInit();
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.StreamSource = stream;
                bitmap.EndInit();
                return bitmap;
            }
        }

        private void UpdateMetrics(vellefen.FrameVisualizationData data)
        {
            // Each metric group is updated only when it is present, so a frame without chemotaxis
            // metrics keeps the last values shown.
            if (data.CurrentMigrationMetrics != null)
            {
                var metrics = data.CurrentMigrationMetrics;
                TotalTracksText.Text = metrics.TotalTracks.ToString();
                ValidTracksText.Text = metrics.TotalValidTracks.ToString();
                MovingCellsText.Text = metrics.MovingCells.ToString();
                NonMovingCellsText.Text = metrics.NonMovingCells.ToString();
                MeanSpeedText.Text = $"{metrics.MeanSpeedMovingCells:F2} µm/min";
                MeanVelocityText.Text = $"{metrics.MeanVelocityMovingCells:F2} µm/min";
            }

            if (data.CurrentChemotaxisMetrics != null)
            {
                var chemotaxis = data.CurrentChemotaxisMetrics;
                FMIParallelText.Text = $"{chemotaxis.FMI_Parallel:F3}";
                FMIPerpendicularText.Text = $"{chemotaxis.FMI_Perpendicular:F3}";
                DirectnessText.Text = $"{chemotaxis.MeanDirectness:F3}";
                CoMDisplacementText.Text = $"{chemotaxis.CenterOfMassLength:F2} µm";
            }
        }

        public void OnAnalysisComplete()
        {
            // Invoke lets the analysis thread call this directly. Only the status text changes,
            // and the last image stays on screen.
            Dispatcher.Invoke(() =>
            {
                StatusText.Text = "Complete";
            });
        }

        /// <summary>
        /// Sets control properties directly, so it must run on the UI thread. It keeps both stored
        /// images and the plot flag, so a later mode switch can bring back an image from before the
        /// clear.
        /// </summary>
        public void Clear()
        {
            _currentFrame = 0;
            _totalFrames = 0;

            FrameImage.Source = null;

            FrameInfoText.Text = "No frame loaded";
            FrameProgressBar.Value = 0;
            FrameCountText.Text = "0 / 0 frames";
            StatusText.Text = "Ready";

            TotalTracksText.Text = "0";
            ValidTracksText.Text = "0";
            MovingCellsText.Text = "0";
            NonMovingCellsText.Text = "0";
            MeanSpeedText.Text = "0.00 µm/min";
            MeanVelocityText.Text = "0.00 µm/min";
            FMIParallelText.Text = "0.00";
            FMIPerpendicularText.Text = "0.00";
            DirectnessText.Text = "0.00";
            CoMDisplacementText.Text = "0.00 µm";
        }
    }
}
