/*
 * Main window of a WPF image-analysis application. It gathers run settings from the questionnaire
 * controls and discovers wells and positions from the chosen folder or files. It then builds an
 * analysis plan, reserves license usage and runs one analyzer per well on the thread pool, feeding
 * images and frames into per-well viewer tabs before writing a report. License state from
 * AppLicensing drives the status banner, which assay items are enabled and whether Start is
 * allowed, and UpdateStartButtonState is where every condition is combined. _wellMap,
 * PositionsSummary, nativeJobSpec and the lock-guarded progress counters are shared between the UI
 * thread and analyzer callbacks. Each run consumes its selection: after the report, inputs are
 * cleared and must be chosen again.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Collections.Specialized;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using vellefen;
using Microsoft.Win32;
using WpfApp1.Services;
using WpfApp1.Services.Automation;
using WpfApp1.Viewers;

// Add WinForms using directives for chart:
using WinForms = System.Windows.Forms;
using System.Windows.Forms.DataVisualization.Charting;
using System.Drawing;
using System.Windows.Forms.Integration;

namespace WpfApp1
{
    /// <summary>
    /// MainWindow.xaml 的交互逻辑
    /// </summary>
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Ordered list of license feature keys passed to the license gate and to
        /// LicensingGateEvaluator whenever remaining usage is computed. ResolveLicenseFeatureKey
        /// returns these same three strings, so a key renamed here must also be renamed there or
        /// the lookups will disagree.
        /// </summary>
        private static readonly string[] _licenseUsagePriority =
        [
            "Angiogenesis_Tube_Formation_Version_1_0",
            "Wound_Healing_Version_1_0",
            "Cell_Migration_Chemotaxis_Version_1_0"
        ];

        /// <summary>Test hook: runs the startup license eligibility refresh.</summary>
        internal Task __TestCheckLicenseAtStartupAsync(bool showWarnings = true, bool preferCachedState = false)
            => CheckLicenseAtStartupAsync(showWarnings: showWarnings, preferCachedState: preferCachedState);
        /// <summary>
        /// Experiment settings from the analysis plan of the current run. ProcessWellsAsync
        /// iterates its ImageAnalyzerSettings, GenerateFinalReportAsync converts analyzer output
        /// into its WellSettings, and the Position grid edit handler renames wells inside it. It is
        /// null until the first successful plan build and is not reset when a run ends.
        /// </summary>
        private vellefen.ExperimentSettings nativeJobSpec = null;
        private readonly IPositionDiscoveryService _positionDiscoveryService;
        private readonly IAnalysisPlanBuilder _analysisPlanBuilder;
        private readonly vellefen.UserPreferences _userPreferences;
        private DateTime _analysisStartTime;
        /// <summary>
        /// Rows of the positions grid. ApplyDiscoveryResult replaces them wholesale,
        /// UpdatePositionSummaryAfterExpansion rewrites single rows when an analyzer expands its
        /// input, and the end of a run clears them. CollectionChanged keeps the automation counter
        /// in step with the row count.
        /// </summary>
        public ObservableCollection<vellefen.PositionSummary> PositionsSummary { get; } = new();
        /// <summary>
        /// Maps a well or position name to its input files and numeric well id. Names are the keys,
        /// so renaming a position moves the entry to a new key, and lookups by id are linear scans
        /// in GetWellNameByWellID. Null means no input is selected, which keeps Start disabled.
        /// </summary>
        private Dictionary<string, (List<string> Files, int WellId)>? _wellMap;
        private string? _inputRoot;
        /// <summary>
        /// Root folder for analysis output, taken from saved preferences, the output folder dialog
        /// or the discovery result's default. The plan builder receives it and returns the
        /// timestamped subfolder that the run actually writes to.
        /// </summary>
        private string _outputRoot;
        private string? _timestampedOutputRoot; // Timestamped output folder created for this analysis run
        /// <summary>
        /// Once true, discovery results stop replacing _outputRoot with their default output folder
        /// unless _outputRoot is empty. It is set by a saved preference at startup or by picking a
        /// folder by hand.
        /// </summary>
        private bool _outputFolderManuallySelected = false;
        /// <summary>
        /// True while the time analysis type is "End-Point". In that mode movie input is hidden,
        /// the frame interval is forced to 0, frame-interval validation is skipped, and the flag is
        /// passed on to position discovery and the review window.
        /// </summary>
        private bool _isEndPointMode = false;
        /// <summary>
        /// Status lines in arrival order, trimmed to MAX_STATUS_MESSAGES by AddStatusUpdate. The
        /// status box always shows the whole queue joined by newlines.
        /// </summary>
        private readonly Queue<string> _statusUpdates = new Queue<string>();
        private const int MAX_STATUS_MESSAGES = 1000;
        private ObservableCollection<BitmapImage> _analysisImages;
        private DispatcherTimer _statusTimer;
        /// <summary>
        /// Set once a plan has been built and cleared in the run's finally block or when license
        /// reservation fails. UpdateStartButtonState refuses to enable Start while it is true.
        /// </summary>
        private bool _isAnalysisRunning = false;
        private bool _canStartAnalysis;
        /// <summary>
        /// Result of LicensingGateEvaluator.IsLicenseEligible for the last license info shown. It
        /// is the starting value of the license condition in UpdateStartButtonState and decides
        /// whether the Setup tab is selected at load.
        /// </summary>
        private bool _isLicenseEligible;
        /// <summary>
        /// Setting this property also copies the value onto the Start button's IsEnabled. The null
        /// check covers the case where the button does not exist yet.
        /// </summary>
        public bool CanStartAnalysis
        {
            get => _canStartAnalysis;
            set
            {
                _canStartAnalysis = value;
                if (StartAnalyzingButton != null)
                {
                    StartAnalyzingButton.IsEnabled = _canStartAnalysis;
                }
            }
        }
        /// <summary>
        /// Last license info applied by UpdateLicenseStatusUI. It stays null until the first
        /// license check finishes, and ShouldShowTutorial treats null as a new user.
        /// </summary>
        private AppLicensing.LicenseInfo? _currentLicenseInfo;
        private AssayType _activeAssayType = AssayType.Unknown;
        /// <summary>
        /// Collects wells blocked by licensing during a run. It is reset at the start and end of
        /// every run and read after the analyzers finish to build the one-time "License Limit"
        /// warning and the partial-report notice.
        /// </summary>
        private readonly LicenseShortageTracker _licenseShortageTracker = new();
        /// <summary>
        /// Built in the constructor from callbacks into this window: feature-key resolution, the
        /// usage priority list, a consume call that charges only trial units (amount 0), a silent
        /// license refresh, and status logging. Its active assay type and tracked wells are set
        /// before a run and reset afterwards.
        /// </summary>
        private readonly AnalyzerLicenseGate _licenseGate;

        // Store the selected well location for Chemotaxis mode
        private ReservoirLocation _selectedReservoirLocation = ReservoirLocation.Bottom;
        
        // Map WellID to ImageViewer for chemotaxis visualization
        private Dictionary<int, IAssayViewer> _viewersByWellId = new Dictionary<int, IAssayViewer>();

        // CPU usage chart
        private DispatcherTimer _cpuTimer;
        /// <summary>
        /// Counter for total processor time. It is created in InitializeCpuChart, sampled once per
        /// CPU timer tick and disposed when the window closes.
        /// </summary>
        private PerformanceCounter _cpuCounter;
        private Chart _cpuChart;
        /// <summary>
        /// X value for the next CPU sample. Each tick plots one point at this value and then
        /// increments it, so it also marks the right edge of the scrolling window.
        /// </summary>
        private int _cpuTimeElapsed;
        /// <summary>
        /// Width of the visible CPU window in samples. With the 1-second timer this covers 60
        /// seconds of history.
        /// </summary>
        private const int CPU_WINDOW_SIZE = 60;

        // Progress tracking
        private int _totalImagesToProcess;
        /// <summary>
        /// Images or frames reported as done in the current run. Analyzer threads update it, so it
        /// and the other progress counters are read and written only under _progressLock.
        /// </summary>
        private int _processedImagesCount;
        /// <summary>
        /// Frames completed since the progress bar was last refreshed. IncrementProgress resets it
        /// to 0 whenever it reaches 10.
        /// </summary>
        private int _framesSinceLastUiUpdate;
        private readonly object _progressLock = new object();

        // Tutorial
        private TutorialManager _tutorialManager;
        /// <summary>
        /// Keeps the initial tutorial from starting a second time if Loaded is raised again.
        /// </summary>
        private bool _hasShownInitialTutorial;
        
        /// <summary>
        /// Passes nulls, which makes the main constructor create the default discovery and
        /// plan-building services.
        /// </summary>
        public MainWindow() : this(null, null) { }

        /// <summary>
        /// Takes optional discovery and plan-builder implementations and falls back to the default
        /// classes when they are null. Preferences are loaded before InitializeComponent, while the
        /// license gate, event wiring and restored output folder need the named controls and so
        /// come after it. The license check at the end is not awaited, so the window can appear
        /// before license state is known.
        /// </summary>
        public MainWindow(
            IPositionDiscoveryService? positionDiscoveryService = null,
            IAnalysisPlanBuilder? analysisPlanBuilder = null)
        {
            _positionDiscoveryService = positionDiscoveryService ?? new PositionDiscoveryService();
            _analysisPlanBuilder = analysisPlanBuilder ?? new AnalysisPlanBuilder();
            _userPreferences = vellefen.UserPreferences.Load();
            _analysisImages = new ObservableCollection<BitmapImage>();

            InitializeComponent();

            _licenseGate = new AnalyzerLicenseGate(
                _licenseShortageTracker,
                ResolveLicenseFeatureKey,
                _licenseUsagePriority,
                (feature, amount) => AppLicensing.ConsumeAsync(feature, 0, amount),
                () => CheckLicenseAtStartupAsync(false, false),
                message => AddStatusUpdate(message));

            // PositionsSummary is a get-only collection, so this single subscription covers the
            // window's whole lifetime.
            PositionsSummary.CollectionChanged += PositionsSummary_CollectionChanged;
            TimeLapseTypeComboBox.SelectionChanged += TimeLapseTypeComboBox_SelectionChanged;

            // Apply persisted output folder if present
            try
            {
                // A saved output folder counts as a manual choice, so later discovery results keep
                // it instead of substituting their default. Exceptions raised inside this block
                // are swallowed, and the window then starts without an output folder.
                if (!string.IsNullOrWhiteSpace(_userPreferences.LastOutputFolder))
                {
                    _outputRoot = _userPreferences.LastOutputFolder;
                    _outputFolderManuallySelected = true;
                    if (OutputFolderTextBox != null)
                        OutputFolderTextBox.Text = _outputRoot;
                }
            }
            catch { }

            // The chart and counter are built here, but the CPU timer only starts in
            // MainWindow_Loaded or when a run begins.
            InitializeCpuChart();

            ConfigureLicensingTab();
            // The returned task is discarded, so any failure has to be handled inside
            // CheckLicenseAtStartupAsync. That method catches exceptions and shows a NetworkError
            // license state instead.
            _ = CheckLicenseAtStartupAsync();
        }

        /// <summary>
        /// Keeps the automation counter in sync when the positions summary changes.
        /// </summary>
        private void PositionsSummary_CollectionChanged(object? sender, NotifyCollectionChangedEventArgs e)
        {
            // Dispatcher.Invoke lets rows added or removed from another thread still update the
            // counter on the UI thread. When called on the UI thread it runs immediately.
            Dispatcher.Invoke(() => UpdatePositionsSummaryAutomationCounter());
        }

        /// <summary>
        /// Switches between time-lapse and end-point mode when the time analysis type changes.
        /// </summary>
        private void TimeLapseTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The mode is chosen by the item's displayed text, so end-point mode needs the combo
            // box item to read exactly "End-Point".
            string? selectedContent = (TimeLapseTypeComboBox.SelectedItem as ComboBoxItem)?.Content.ToString();
            bool isEndPoint = selectedContent == "End-Point";
            _isEndPointMode = isEndPoint;
            Question3GroupBox.Visibility = isEndPoint ? Visibility.Collapsed : Visibility.Visible;
            FrameCaptureTimeTextBox.IsEnabled = !isEndPoint;
            // End-point runs have a single frame, so the interval is fixed at "0".
            // UpdateStartButtonState skips interval validation in this mode, so the 0 does not
            // block Start.
            if (isEndPoint)
            {
                FrameCaptureTimeTextBox.Text = "0";
            }

            // Which inputs are allowed depends on the mode, so availability is recomputed after
            // every mode change.
            UpdateInputTypeAvailability();
        }

        /// <summary>
        /// Updates the input selection prompt text and button label based on the selected input type.
        /// </summary>
        private void InputTypeRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            UpdateInputSelectionPrompt();
        }

        /// <summary>
        /// Updates the prompt text and button label based on the currently selected input type.
        /// </summary>
        private void UpdateInputSelectionPrompt()
        {
            // Checked handlers can be raised while XAML is still loading, before later controls
            // exist. Returning early keeps those calls from touching null controls.
            if (InputFolderPromptTextBlock == null || SelectAndReviewInputImagesButton == null)
                return;

            // Only the prompt text differs between the two branches; the button label is the same
            // in both.
            if (SingleImageRadioButton.IsChecked == true)
            {
                InputFolderPromptTextBlock.Text = "Select the image that contains the assay:";
                SelectAndReviewInputImagesButton.Content = "Select and Review Input Images";
            }
            else
            {
                InputFolderPromptTextBlock.Text = "Select the folder that contains the images:";
                SelectAndReviewInputImagesButton.Content = "Select and Review Input Images";
            }
        }

        /// <summary>
        /// Shows or hides movie-related input types based on the selected time analysis type.
        /// End-point mode cannot use movies because only one frame is available.
        /// </summary>
        private void UpdateInputTypeAvailability()
        {
            // Same early return for calls made before the radio buttons exist.
            if (MovieFileRadioButton == null || SingleImageRadioButton == null) return;

            // End-point mode hides movie input and moves a checked movie choice to
            // folder-of-images. Time-lapse mode keeps single image visible but disabled and moves
            // a checked single-image choice to folder-of-images. Folder of images therefore stays
            // valid in both modes.
            if (_isEndPointMode)
            {
                MovieFileRadioButton.Visibility = Visibility.Collapsed;
                if (MovieFileRadioButton.IsChecked == true)
                {
                    FolderOfImagesRadioButton.IsChecked = true;
                }

                SingleImageRadioButton.Visibility = Visibility.Visible;
                SingleImageRadioButton.IsEnabled = true;
            }
            else
            {
                MovieFileRadioButton.Visibility = Visibility.Visible;
                if (SingleImageRadioButton.IsChecked == true)
                {
                    FolderOfImagesRadioButton.IsChecked = true;
                }

                SingleImageRadioButton.Visibility = Visibility.Visible;
                SingleImageRadioButton.IsEnabled = false;
            }
        }

        /// <summary>
        /// 初始化CPU使用率图表
        /// </summary>
        private void InitializeCpuChart()
        {
            // 创建图表控件
            _cpuChart = new Chart();
            // CpuTimer_Tick looks the area and series up again by the names "CpuArea" and
            // "CpuUsage", so these names must stay in step with it.
            _cpuChart.ChartAreas.Add(new ChartArea("CpuArea"));
            _cpuChart.Series.Add(new Series("CpuUsage"));

            _cpuChart.Series["CpuUsage"].ChartType = System.Windows.Forms.DataVisualization.Charting.SeriesChartType.Line;
            _cpuChart.Series["CpuUsage"].Color = System.Drawing.Color.FromArgb(255, 11, 110, 153);
            _cpuChart.Series["CpuUsage"].BorderWidth = 2;

            var chartArea = _cpuChart.ChartAreas["CpuArea"];
            chartArea.AxisX.Title = "Time (seconds)";
            chartArea.AxisX.Minimum = 0;
            // The x axis starts at 0–60 to match CPU_WINDOW_SIZE. CpuTimer_Tick takes over the
            // range once more than 60 samples have been plotted.
            chartArea.AxisX.Maximum = 60;
            chartArea.AxisX.Interval = 10;
            chartArea.AxisX.MajorGrid.LineColor = System.Drawing.Color.FromArgb(40, 0, 0, 0);
            chartArea.AxisX.MajorGrid.LineDashStyle = System.Windows.Forms.DataVisualization.Charting.ChartDashStyle.Dash;
            chartArea.AxisX.ScrollBar.Enabled = false;

            chartArea.AxisY.Title = "CPU %";
            chartArea.AxisY.Maximum = 100;
            chartArea.AxisY.Minimum = 0;
            chartArea.AxisY.Interval = 20;
            chartArea.AxisY.MajorGrid.LineColor = System.Drawing.Color.FromArgb(40, 0, 0, 0);
            chartArea.AxisY.MajorGrid.LineDashStyle = System.Windows.Forms.DataVisualization.Charting.ChartDashStyle.Dash;

            System.Drawing.Color bg = System.Drawing.Color.FromArgb(255, 245, 245, 245);
            System.Drawing.Color border = System.Drawing.Color.FromArgb(255, 204, 204, 204);
            System.Drawing.Color text = System.Drawing.Color.FromArgb(255, 51, 51, 51);
            
            _cpuChart.BackColor = bg;
            chartArea.BackColor = bg;
            chartArea.BorderColor = border;
            chartArea.AxisX.LabelStyle.ForeColor = text;
            chartArea.AxisY.LabelStyle.ForeColor = text;
            chartArea.AxisX.TitleForeColor = text;
            chartArea.AxisY.TitleForeColor = text;
            chartArea.AxisX.LineColor = text;
            chartArea.AxisY.LineColor = text;

            // 将图表嵌入WinForms宿主
            CpuHost.Child = _cpuChart;

            // 创建CPU计数器
            _cpuCounter = new PerformanceCounter("Processor", "% Processor Time", "_Total");

            // 创建定时器
            _cpuTimer = new DispatcherTimer();
            // One sample per second, so each x step on the chart is roughly one second.
            _cpuTimer.Interval = TimeSpan.FromSeconds(1);
            _cpuTimer.Tick += CpuTimer_Tick;
        }

       #region 初始化CPU图表的表格
        /// <summary>
        /// CPU定时器事件
        /// </summary>
        private void CpuTimer_Tick(object? sender, EventArgs e)
        {
            if (_cpuCounter != null && _cpuChart != null)
            {
                // NextValue returns total processor time as a percentage, which fits the fixed
                // 0–100 y axis.
                float cpuValue = _cpuCounter.NextValue();

                // 添加新数据点
                var series = _cpuChart.Series["CpuUsage"];
                // The sample is plotted at the current tick count before the count is incremented,
                // so the first point sits at x = 0.
                series.Points.AddXY(_cpuTimeElapsed, cpuValue);
                _cpuTimeElapsed++;

                // 增量移除旧数据点，避免全量 Clear + 重建（O(n)）
                while (series.Points.Count > 0 &&
                       series.Points[0].XValue < _cpuTimeElapsed - CPU_WINDOW_SIZE)
                {
                    // Points are added in increasing x order, so the old ones are always at the
                    // front. Example: on the tick where the counter goes from 65 to 66, the point
                    // at x = 65 is added and every point below x = 6 is removed, leaving 60 points
                    // from 6 to 65.
                    series.Points.RemoveAt(0);
                }

                // 更新X轴范围
                var chartArea = _cpuChart.ChartAreas["CpuArea"];
                // After 60 samples the axis scrolls with the data; in the example above it spans 6
                // to 66. Before that it stays fixed at 0–60, so the line grows from the left edge.
                if (_cpuTimeElapsed > CPU_WINDOW_SIZE)
                {
                    chartArea.AxisX.Minimum = _cpuTimeElapsed - CPU_WINDOW_SIZE;
                    chartArea.AxisX.Maximum = _cpuTimeElapsed;
                }
                else
                {
                    chartArea.AxisX.Minimum = 0;
                    chartArea.AxisX.Maximum = CPU_WINDOW_SIZE;
                }

                // Invalidate makes the hosted WinForms chart repaint with the new points and axis
                // range.
                _cpuChart.Invalidate();
            }
        }
        #endregion
        
       #region ExportLogButton
        /// <summary>
        /// Exports the status log and current settings to a txt file.
        /// </summary>
        private void ExportLogButton_Click(object sender, RoutedEventArgs e)
        {
            // The suggested file name is status_log.txt. Cancelling the dialog writes nothing.
            var dialog = new SaveFileDialog
            {
                Title = "Export Status Log",
                Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*",
                FileName = "status_log.txt"
            };

            if (dialog.ShowDialog() == true)
            {
                try
                {
                    // Settings are read from the controls at export time, not from the last run,
                    // so they describe what the form shows now. A radio group with nothing checked
                    // is written as "Unknown".
                    var settings = new List<string>();
                    settings.Add("===== Exported Settings =====");
                    settings.Add($"Assay Type: {(AssayTypeComboBox.SelectedItem as ComboBoxItem)?.Content}");
                    settings.Add($"Time Analysis Type: {(TimeLapseTypeComboBox.SelectedItem as ComboBoxItem)?.Content}");
                    // Frame capture time and unit:
                    settings.Add($"Frame Capture Time: {FrameCaptureTimeTextBox.Text}");
                    settings.Add($"Frame Time Unit: {(
                        SecondsRadioButton.IsChecked == true ? "Seconds" :
                        MinutesRadioButton.IsChecked == true ? "Minutes" :
                        HoursRadioButton.IsChecked == true ? "Hours" : "Unknown")}");
                    // Microscopy resolution and unit:
                    settings.Add($"Microscopy Resolution: {ResolutionTextBox.Text}");
                    settings.Add($"Resolution Unit: {(
                        MicronsPerPixelRadioButton.IsChecked == true ? "microns per pixel" :
                        PixelsPerMicronRadioButton.IsChecked == true ? "pixels per micron" : "Unknown")}");
                    // Well type(s):
                    settings.Add($"Well Type: {(
                        SingleWellRadioButton.IsChecked == true ? "Single Well" :
                        MultiWellRadioButton.IsChecked == true ? "Multi-Well" : "Unknown")}");
                    // Input type:
                    settings.Add($"Input Type: {(
                        FolderOfImagesRadioButton.IsChecked == true ? "Folder of Images" :
                        MovieFileRadioButton.IsChecked == true ? "Movie File" :
                        SingleImageRadioButton.IsChecked == true ? "Single Image" : "Unknown")}");
                    // Report path:
                    settings.Add($"Report Path: {ReportPathTextBox.Text}");
                    settings.Add(""); // Empty line for separation
                    settings.Add("===== Status Log =====");
                    // The whole visible log is appended. It holds at most MAX_STATUS_MESSAGES
                    // lines because AddStatusUpdate trims the queue.
                    settings.Add(StatusTextBox.Text);
                    // WriteAllText overwrites an existing file of the same name. Any exception
                    // while building or writing the text is caught below and shown as an export
                    // error.
                    File.WriteAllText(dialog.FileName, string.Join(Environment.NewLine, settings));
                    ShowErrorMessage($"Log exported to:\n{dialog.FileName}", "Export Successful");
                }
                catch (Exception ex)
                {
                    ShowErrorMessage($"Failed to export log:\n{ex.Message}", "Export Error");
                }
            }
        }
        #endregion

        #region Visualization and Status Methods
        /// <summary>
        /// 根据图像路径加载图像和显示
        /// </summary>
        /// <param name="imagePath"></param>
        /// <param name="wellId"></param>
        private void DisplayImage(string imagePath, int wellId = -1)
        {
            // Called from analyzer status events. Blank or relative paths are ignored silently,
            // while a rooted path whose file is missing is logged as a warning.
            if (string.IsNullOrWhiteSpace(imagePath))
                return;

            if (!Path.IsPathRooted(imagePath))
                return;

            // Verify the file exists before attempting to load
            if (!File.Exists(imagePath))
            {
                AddStatusUpdate($"Warning: Image file not found: {imagePath}");
                return;
            }

            // Check if this is actually a movie file
            string extension = Path.GetExtension(imagePath).ToLowerInvariant();
            // Paths with these movie or data-file extensions are skipped, so only other files are
            // decoded as bitmaps. The extension is lowercased first, so the check ignores case.
            bool isMovieFile = extension == ".mp4" || extension == ".avi" || extension == ".mov" ||
                              extension == ".mkv" || extension == ".txt" || extension == ".csv" ||
                              extension == ".xml" || extension == ".json";
            
            if (isMovieFile)
            {
                // Skip movie and data files in image viewer
                return;
            }

            try
            {
                BitmapImage bitmap = new BitmapImage();
                bitmap.BeginInit();
                // OnLoad decodes the whole image during EndInit, so the file is not kept open
                // afterwards. Freeze makes the bitmap read-only, so it can be handed to UI
                // elements across threads.
                bitmap.CacheOption = BitmapCacheOption.OnLoad;
                bitmap.UriSource = new Uri(imagePath, UriKind.Absolute);
                bitmap.EndInit();
                bitmap.Freeze();

                // 如果有WellID，尝试添加到对应的viewer
                if (wellId >= 0 && _viewersByWellId.TryGetValue(wellId, out var viewer))
                {
                    // Images are shown only when the well id has a viewer tab. With the default id
                    // of -1, or an id that has no viewer, the decoded bitmap is dropped.
                    // Angiogenesis viewers also scroll to the newest image, while migration
                    // viewers only append it.
                    Dispatcher.Invoke(() =>
                    {
                        if (viewer is AngiogenesisViewer angiogenesisViewer)
                        {
                            angiogenesisViewer.AddImage(bitmap);
                            angiogenesisViewer.ScrollToEnd();
                        }
                        else if (viewer is CellMigrationViewer migrationViewer)
                        {
                            migrationViewer.AddImage(bitmap);
                        }
                    });
                }
            }
            catch (Exception ex)
            {
                // Log but don't crash - might be a text file or other non-image
                AddStatusUpdate($"Error loading image {imagePath}: {ex.Message}");
            }
        }

        /// <summary>
        /// 为每个position创建对应的viewer和tab
        /// </summary>
        private void SetupViewersForPositions(vellefen.AssayType assayType)
        {
            // Rebuilds the viewer tabs from scratch. Existing viewers are cleared and the id map
            // and tabs emptied, then one viewer is created per position for the given assay.
            if (ViewerTabControl == null)
            {
                AddStatusUpdate("Warning: ViewerTabControl is null in SetupViewersForPositions");
                return;
            }

            AddStatusUpdate($"SetupViewersForPositions: Creating {PositionsSummary.Count} viewer tab(s) for {assayType}");


            foreach (var v in _viewersByWellId.Values) v.Clear();
            _viewersByWellId.Clear();
            ViewerTabControl.Items.Clear();

            foreach (vellefen.PositionSummary pos in PositionsSummary)
            {
                AddStatusUpdate($"Creating tab for position '{pos.PositionName}' (WellID={pos.WellID})");
                
                // Assay types other than the four handled below leave the viewer null. Those
                // positions get no tab, so the final tab count can be lower than
                // PositionsSummary.Count.
                IAssayViewer? viewer = null;

                // 根据assay type创建对应的viewer
                if (assayType == AssayType.AngiogenesisTubeFormation || assayType == AssayType.WoundHealing)
                {
                    viewer = new AngiogenesisViewer();
                }
                else if (assayType == AssayType.CellMigration || assayType == AssayType.Chemotaxis)
                {
                    viewer = new CellMigrationViewer();
                    
                    // 设置visualization mode
                    bool isChemotaxis = ChemotaxisModeRadioButton?.IsChecked ?? false;
                    if (viewer is CellMigrationViewer migrationViewer)
                    {
                        // A migration viewer takes its visualization mode from the Chemotaxis
                        // radio button when it is created. The mode radio handlers reconfigure it
                        // later if the choice changes.
                        migrationViewer.ConfigureVisualizationForMode(isChemotaxis);
                    }
                }


                if (viewer != null)
                {
                    viewer.Initialize();

                    // The map is keyed by WellID, so two positions with the same id both get tabs
                    // but only the later viewer receives images. The tab's Tag also keeps the id.
                    _viewersByWellId[pos.WellID] = viewer;
                    var tabItem = new TabItem
                    {
                        Header = pos.PositionName,
                        Content = viewer,
                        Tag = pos.WellID
                    };
                    ViewerTabControl.Items.Add(tabItem);
                    AddStatusUpdate($"Tab created: '{pos.PositionName}' at index {ViewerTabControl.Items.Count-1}");
                }
            }

            // 如果有viewer，自动切换到第一个viewer标签页
            if (ViewerTabControl.Items.Count > 0)
            {
                // The first tab is selected so that a viewer is visible as soon as positions are
                // known.
                ViewerTabControl.SelectedIndex = 0;
                AddStatusUpdate($"Total tabs created: {ViewerTabControl.Items.Count}");
            }
            else
            {
                AddStatusUpdate("Warning: No tabs were created");
            }
        }

        /// <summary>
        /// Assay类型选择改变事件
        /// </summary>
        private void AssayTypeComboBox_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // The item's Tag must hold an AssayType name. Tags that do not parse leave the
            // viewers, Question 11 and the time-lapse lock unchanged, while "Unknown" parses but
            // produces no viewer tabs.
            if (AssayTypeComboBox.SelectedItem is ComboBoxItem selectedItem)
            {
                if (Enum.TryParse(selectedItem.Tag?.ToString() ?? "Unknown", out vellefen.AssayType assayType))
                {
                    SetupViewersForPositions(assayType);
                    UpdateQuestion11Visibility(assayType);
                    UpdateTimeLapseModeForAssay(assayType);
                }
            }
        }
        
        /// <summary>
        /// 更新Question 11的可见性
        /// </summary>
        private void UpdateQuestion11Visibility(vellefen.AssayType assayType)
        {
            // Question 11, the choice between cell migration and chemotaxis mode, applies only to
            // the two migration assays.
            if (Question11GroupBox != null)
            {
                // 只在Cell Migration Analysis和Chemotaxis时显示
                if (assayType == AssayType.CellMigration || assayType == AssayType.Chemotaxis)
                {
                    Question11GroupBox.Visibility = Visibility.Visible;
                }
                else
                {
                    Question11GroupBox.Visibility = Visibility.Collapsed;
                }
            }
        }
        
        /// <summary>
        /// Update time lapse mode based on assay type
        /// CellMigration and Chemotaxis always use end-point mode (no time lapse needed)
        /// These assays analyze the whole area where cells migrated, not individual cell positions over time
        /// </summary>
        private void UpdateTimeLapseModeForAssay(vellefen.AssayType assayType)
        {
            if (TimeLapseTypeComboBox == null) return;
            
            // For CellMigration and Chemotaxis, always use end-point mode
            // These assays don't need time lapse - they analyze the final migration pattern, not individual cells
            if (assayType == AssayType.CellMigration || assayType == AssayType.Chemotaxis)
            {
                // Select the first option (End-Point)
                if (TimeLapseTypeComboBox.Items.Count > 0)
                {
                    // If this changes the selection, TimeLapseTypeComboBox_SelectionChanged runs
                    // and switches the window into end-point mode, provided the first item is the
                    // "End-Point" entry.
                    TimeLapseTypeComboBox.SelectedIndex = 0;
                }
                
                // Disable the combo box to prevent user changes
                TimeLapseTypeComboBox.IsEnabled = false;
            }
            else
            {
                // For other assay types, allow user to select
                TimeLapseTypeComboBox.IsEnabled = true;
            }
        }
        
        /// <summary>
        /// Chemotaxis模式选择改变
        /// </summary>
        private void ChemotaxisModeRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Chemotaxis needs a reservoir side, so the location panel is shown. Existing
            // migration viewers switch to chemotaxis visualization without being rebuilt.
            if (ReservoirLocationPanel != null)
            {
                ReservoirLocationPanel.Visibility = Visibility.Visible;
            }
            
            // Update all existing viewers
            foreach (var viewer in _viewersByWellId.Values)
            {
                if (viewer is CellMigrationViewer migrationViewer)
                {
                    migrationViewer.ConfigureVisualizationForMode(true);
                }
            }
        }
        
        /// <summary>
        /// Cell Migration模式选择改变
        /// </summary>
        private void CellMigrationModeRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Plain cell migration has no reservoir, so the panel is hidden and the existing
            // migration viewers switch back to non-chemotaxis visualization.
            if (ReservoirLocationPanel != null)
            {
                ReservoirLocationPanel.Visibility = Visibility.Collapsed;
            }
            
            // Update all existing viewers
            foreach (var viewer in _viewersByWellId.Values)
            {
                if (viewer is CellMigrationViewer migrationViewer)
                {
                    migrationViewer.ConfigureVisualizationForMode(false);
                }
            }
        }
        
        /// <summary>
        /// Reservoir location选择改变
        /// </summary>
        private void ReservoirLocationRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // The first checked button in this order wins. If none is checked, the previous value
            // (Bottom by default) is kept.
            if (ReservoirTopRadioButton != null && ReservoirTopRadioButton.IsChecked == true)
                _selectedReservoirLocation = ReservoirLocation.Top;
            else if (ReservoirBottomRadioButton != null && ReservoirBottomRadioButton.IsChecked == true)
                _selectedReservoirLocation = ReservoirLocation.Bottom;
            else if (ReservoirLeftRadioButton != null && ReservoirLeftRadioButton.IsChecked == true)
                _selectedReservoirLocation = ReservoirLocation.Left;
            else if (ReservoirRightRadioButton != null && ReservoirRightRadioButton.IsChecked == true)
                _selectedReservoirLocation = ReservoirLocation.Right;
        }
        #endregion

        /// <summary>
        /// Adds a status update to the in-memory buffer and refreshes the visible ring buffer.
        /// </summary>
        public void AddStatusUpdate(string message)
        {
            // Must run on the UI thread because it writes to the status box, so analyzer callbacks
            // reach it through the dispatcher. Example: after the 1,001st message the oldest is
            // dequeued, leaving 1,000.
            _statusUpdates.Enqueue(message);

            while (_statusUpdates.Count > MAX_STATUS_MESSAGES)
            {
                _statusUpdates.Dequeue();
            }

            // Every message is also written to the automation log, including ones later trimmed
            // from the screen.
            AutomationInputQueue.WriteAutomationLog(message);

            if (StatusTextBox != null)
            {
                // The box text is rebuilt from the whole queue on every call, so each call costs
                // up to 1,000 lines of joining.
                StatusTextBox.Text = string.Join(Environment.NewLine, _statusUpdates);
                StatusTextBox.UpdateLayout();
                // Scrolling is queued at Background priority so it runs after layout has measured
                // the new text.
                StatusTextBox.Dispatcher.InvokeAsync(() => StatusTextBox.ScrollToEnd(), DispatcherPriority.Background);
            }
        }
        
        #region Progress Tracking
        /// <summary>
        /// Initializes progress tracking based on total images to process
        /// </summary>
        private void InitializeProgress()
        {
            // Starts from the image counts shown in the positions grid. If analyzers later expand
            // their inputs, RecalculateImagesToProcess replaces this total with the sum of files
            // in _wellMap.
            lock (_progressLock)
            {
                _processedImagesCount = 0;
                _framesSinceLastUiUpdate = 0;
                _totalImagesToProcess = 0;

                // Calculate total images from positions summary
                if (PositionsSummary != null)
                {
                    foreach (var pos in PositionsSummary)
                    {
                        _totalImagesToProcess += pos.ImageCount;
                    }
                }
            }
            UpdateProgressBar();
        }
        
        /// <summary>
        /// Increments the processed image count and updates the progress bar
        /// </summary>
        private void IncrementProgress()
        {
            // The decision is made inside the lock but the UI refresh is posted outside it, so
            // analyzer threads hold the lock only briefly. Example: with 25 images the bar
            // refreshes after images 10, 20 and 25.
            bool shouldUpdateProgress = false;

            lock (_progressLock)
            {
                _processedImagesCount++;
                _framesSinceLastUiUpdate++;

                // Throttle logic: ensure UI is not flooded.
                // Update every 10 frames and on the last frame.
                if (_framesSinceLastUiUpdate >= 10 || _processedImagesCount == _totalImagesToProcess)
                {
                    _framesSinceLastUiUpdate = 0;
                    shouldUpdateProgress = true;
                }
            }

            if (shouldUpdateProgress)
            {
                UpdateProgressBar();
            }
        }
        
        /// <summary>
        /// Updates the progress bar and text based on current progress
        /// </summary>
        private void UpdateProgressBar()
        {
            // BeginInvoke lets analyzer threads call this without waiting for the UI. The counters
            // are copied under the lock when the posted action runs, so the bar shows the values
            // current at that moment.
            Dispatcher.BeginInvoke(() =>
            {
                int total;
                int processed;
                lock (_progressLock)
                {
                    total = _totalImagesToProcess;
                    processed = _processedImagesCount;
                }

                if (total > 0)
                {
                    // Leave last 10% for report generation
                    // So analysis progress goes from 0% to 90%
                    double analysisProgress = (processed * 90.0) / total;
                    AnalysisProgressBar.Value = analysisProgress;
                    ProgressTextBlock.Text = $"Processing: {processed}/{total} images ({analysisProgress:F1}%)";
                }
                else
                {
                    // With no known total the bar resets to 0 and shows "Ready".
                    AnalysisProgressBar.Value = 0;
                    ProgressTextBlock.Text = "Ready";
                }
            });
        }

        /// <summary>
        /// Runs on the UI thread through Dispatcher.Invoke when an analyzer reports the concrete
        /// file list for a well. Blank entries are dropped and paths made absolute before they
        /// replace the well's entry in _wellMap.
        /// </summary>
        private void ApplyExpandedInputFiles(AnalyzerInputManifest manifest)
        {
            var normalizedFiles = manifest.Files
                .Where(f => !string.IsNullOrWhiteSpace(f))
                .Select(f => Path.GetFullPath(f))
                .ToList();

            // A null map is created here with case-insensitive keys. An existing map keeps
            // whatever comparer it already had.
            if (_wellMap == null)
                _wellMap = new Dictionary<string, (List<string>, int)>(StringComparer.OrdinalIgnoreCase);

            // The name is taken from the existing map entry with this well id, then from the
            // manifest, then built from the id. Example: well id 3 with no map entry and no
            // manifest name is stored as "Well_3".
            var wellName = GetWellNameByWellID(manifest.WellId);
            if (string.IsNullOrWhiteSpace(wellName))
                wellName = string.IsNullOrWhiteSpace(manifest.WellName) ? $"Well_{manifest.WellId}" : manifest.WellName!;

            _wellMap[wellName] = (normalizedFiles, manifest.WellId);
            UpdatePositionSummaryAfterExpansion(manifest.WellId, wellName, normalizedFiles);
            // The progress total is recomputed from the whole map, so the bar's denominator can
            // change while the run is in progress.
            RecalculateImagesToProcess();
        }

        /// <summary>
        /// Every manifest is allowed, and the returned task has already completed.
        /// </summary>
        private Task<AnalyzerManifestGateResponse> HandleAnalyzerManifestAsync(AnalyzerInputManifest manifest)
            => Task.FromResult(AnalyzerManifestGateResponse.Allow());

        /// <summary>
        /// Shows the tracker's warning at most once per run. It skips the dialog if the warning was
        /// already shown or the tracker has no message, and marks the warning as shown only after
        /// the dialog.
        /// </summary>
        private void NotifyLicenseShortageIfNeeded()
        {
            if (_licenseShortageTracker.WarningAlreadyShown)
                return;

            var message = _licenseShortageTracker.BuildWarningMessage();
            if (string.IsNullOrWhiteSpace(message))
                return;

            ShowErrorMessage(message, "License Limit");
            _licenseShortageTracker.WarningAlreadyShown = true;
        }

        /// <summary>
        /// Finds the first row whose WellID matches, or whose name equals the well name ignoring
        /// case, and replaces it with a new PositionSummary. Replacing the item makes the
        /// collection raise a replace notification so the grid redraws. If no row matches, nothing
        /// is changed or added.
        /// </summary>
        private void UpdatePositionSummaryAfterExpansion(int wellId, string wellName, IReadOnlyList<string> files)
        {
            for (var i = 0; i < PositionsSummary.Count; i++)
            {
                var entry = PositionsSummary[i];
                var matches = entry.WellID == wellId ||
                              (!string.IsNullOrWhiteSpace(entry.PositionName) &&
                               entry.PositionName.Equals(wellName, StringComparison.OrdinalIgnoreCase));
                if (!matches)
                    continue;

                // With files present, the folder becomes the first file's directory. With none,
                // the old folder stays and the image count drops to 0.
                var imageFolder = files.Count > 0
                    ? Path.GetDirectoryName(files[0]) ?? entry.ImageFolder
                    : entry.ImageFolder;
                // A row whose source was a movie is relabelled "Movie Frames" once its files have
                // been expanded; other source types are kept.
                var sourceType = entry.SourceType.Equals("Movie", StringComparison.OrdinalIgnoreCase)
                    ? "Movie Frames"
                    : entry.SourceType;

                PositionsSummary[i] = new PositionSummary
                {
                    PositionName = entry.PositionName,
                    SourceType = sourceType,
                    ImageFolder = imageFolder,
                    ImageCount = files.Count,
                    WellID = entry.WellID
                };
                return;
            }
        }

        /// <summary>
        /// Sums the files of every well in the map, counting a null map or null file list as 0.
        /// Example: wells with 12 and 30 files give a total of 42.
        /// </summary>
        private void RecalculateImagesToProcess()
        {
            lock (_progressLock)
            {
                if (_wellMap == null)
                {
                    _totalImagesToProcess = 0;
                }
                else
                {
                    _totalImagesToProcess = _wellMap.Sum(entry => entry.Value.Files?.Count ?? 0);
                }
            }

            UpdateProgressBar();
        }
        
        /// <summary>
        /// Sets progress to indicate report generation phase (after analysis is complete)
        /// </summary>
        private void SetProgressReportGeneration()
        {
            // Invoke runs on the dispatcher synchronously, so the bar reads 90 % before the report
            // task is started.
            Dispatcher.Invoke(() =>
            {
                // Analysis is 90%, report generation adds final 10%
                AnalysisProgressBar.Value = 90;
                ProgressTextBlock.Text = "Generating report... (90%)";
            });
        }
        
        /// <summary>
        /// Completes the progress bar (sets to 100%)
        /// </summary>
        private void CompleteProgress()
        {
            Dispatcher.Invoke(() =>
            {
                AnalysisProgressBar.Value = 100;
                ProgressTextBlock.Text = "Complete!";
            });
        }

        /// <summary>
        /// Gets the delta time (seconds per frame) from the frame capture time and unit selection.
        /// </summary>
        /// <returns>Delta time in seconds, defaults to 1.0 if not valid.</returns>
        private double GetSecondsPerFrame()
        {
            // Falls back to 1.0 when the text does not parse with the current culture's number
            // format. Seconds is the unit unless Minutes or Hours is checked. Example: "2" with
            // Minutes gives 120, "1.5" with Hours gives 5400, and end-point mode's "0" gives 0.
            double value = 1.0;
            if (FrameCaptureTimeTextBox.Text != null && double.TryParse(FrameCaptureTimeTextBox.Text, out double frameCaptureTime))
            {
                value = frameCaptureTime;
            }

            if (MinutesRadioButton != null && MinutesRadioButton.IsChecked == true)
                return value * 60.0;
            if (HoursRadioButton != null && HoursRadioButton.IsChecked == true)
                return value * 3600.0;

            return value;
        }
        #endregion


        #region Start Analyzing Button Click
        /// <summary>
        /// Start analyzing images based on the selected settings.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private async void StartAnalyzingButton_Click(object sender, RoutedEventArgs e)
        {
            // Resets the report path and the Open Report button first, so a failed run, or one
            // that produces no report, leaves "Report not ready".
            ReportPathTextBox.Text = "Report not ready";
            UpdateOpenReportButtonState();

            _analysisImages.Clear();
            
            // Initialize progress
            InitializeProgress();
            
            // The combo box Tag gives the assay. For the two migration assays, the Question 11
            // radio buttons then decide between CellMigration and Chemotaxis.
            vellefen.AssayType assayType = vellefen.AssayType.Unknown;

            // Get assay type
            ComboBoxItem? assayTypeItem = AssayTypeComboBox.SelectedItem as ComboBoxItem;
            if (assayTypeItem != null)
            {
                string? tag = assayTypeItem.Tag?.ToString();
                Enum.TryParse(tag, out assayType);
            }
            
            // Determine actual assay type for Cell Migration Analysis from the Question 11 selection
            if (assayType == vellefen.AssayType.CellMigration || assayType == vellefen.AssayType.Chemotaxis)
            {
                // Determine which mode was selected in Question 11
                if (ChemotaxisModeRadioButton != null && ChemotaxisModeRadioButton.IsChecked == true)
                {
                    assayType = vellefen.AssayType.Chemotaxis;
                }
                else if (CellMigrationModeRadioButton != null && CellMigrationModeRadioButton.IsChecked == true)
                {
                    assayType = vellefen.AssayType.CellMigration;
                }
            }

            // Both values are read from the form at click time. Example: a resolution of "4" with
            // pixels per micron becomes 0.25 microns per pixel, and text that does not parse
            // leaves 1.0.
            double secondsPerFrame = GetSecondsPerFrame();
            double micronsPerPixel = 1.0;
            if (ResolutionTextBox.Text != null && double.TryParse(ResolutionTextBox.Text, out double resolution))
            {
                micronsPerPixel = PixelsPerMicronRadioButton.IsChecked == true ? 1.0 / resolution : resolution;
            }

            if (MainTabControl != null && AnalysisTabItem != null)
                MainTabControl.SelectedItem = AnalysisTabItem;

            AnalysisPlanResult plan;
            try
            {
                // The plan uses whichever reservoir button is checked now. The stored field is
                // only the fallback when none is checked.
                var chemoattractantLocation = _selectedReservoirLocation;
                if (ReservoirTopRadioButton != null && ReservoirTopRadioButton.IsChecked == true)
                    chemoattractantLocation = ReservoirLocation.Top;
                else if (ReservoirBottomRadioButton != null && ReservoirBottomRadioButton.IsChecked == true)
                    chemoattractantLocation = ReservoirLocation.Bottom;
                else if (ReservoirLeftRadioButton != null && ReservoirLeftRadioButton.IsChecked == true)
                    chemoattractantLocation = ReservoirLocation.Left;
                else if (ReservoirRightRadioButton != null && ReservoirRightRadioButton.IsChecked == true)
                    chemoattractantLocation = ReservoirLocation.Right;

                // The context carries the current well map and a copy of the positions list, along
                // with the output root and the application base directory for models.
                var context = new AnalysisPlanContext
                {
                    AssayType = assayType,
                    MicronsPerPixel = micronsPerPixel,
                    SecondsPerFrame = secondsPerFrame,
                    OutputRoot = _outputRoot,
                    ModelBaseDirectory = AppDomain.CurrentDomain.BaseDirectory,
                    WellMap = _wellMap,
                    PositionsSummary = PositionsSummary.ToList(),
                    ChemoattractantLocation = chemoattractantLocation
                };

                // The plan decides the timestamped output folder, which is kept for the report and
                // the Open Report button. A failure here returns before any run state or license
                // usage changes.
                plan = _analysisPlanBuilder.Build(context);
                _timestampedOutputRoot = plan.TimestampedRoot;
            }
            catch (Exception planEx)
            {
                ShowErrorMessage($"Unable to build analysis plan: {planEx.Message}", "Analysis Configuration");
                return;
            }

            nativeJobSpec = plan.ExperimentSettings;

            // From here the run is active: Start is disabled, and the license gate and shortage
            // tracker are reset for the new assay.
            _isAnalysisRunning = true;
            CanStartAnalysis = false;
            _activeAssayType = assayType;
            _licenseGate.ActiveAssayType = assayType;
            _licenseGate.ResetTrackedWells();
            _licenseShortageTracker.Reset();

            // Usage is reserved up front, with the position count sent as the amount and the image
            // count as trial units. Example: 3 positions with 40 images each reserve 3 and 120.
            // Nothing is reserved for assays without a feature key or when there are no positions
            // and no images.
            int totalImagesToProcess = PositionsSummary.Sum(p => p.ImageCount);
            int totalPositions = PositionsSummary.Count;
            string? featureKey = ResolveLicenseFeatureKey(assayType);
            if (!string.IsNullOrEmpty(featureKey) && (totalPositions > 0 || totalImagesToProcess > 0))
            {
                // Reserve license usage for the planned positions and images
                bool reserved = await AppLicensing.ConsumeAsync(featureKey!, totalPositions, totalImagesToProcess);
                // A refused reservation restores the idle state and returns before any timer
                // starts.
                if (!reserved)
                {
                    ShowErrorMessage($"Unable to reserve {totalPositions} positions ({totalImagesToProcess:N0} images). Please check your license status.", "License Error");
                    _isAnalysisRunning = false;
                    CanStartAnalysis = true;
                    return;
                }

                // License state is refreshed silently after reserving, so the banner and start
                // checks take the reservation into account.
                await CheckLicenseAtStartupAsync(false, false);
                AddStatusUpdate($"Reserved {totalPositions} positions ({totalImagesToProcess:N0} images) for analysis");
            }

            StatusStateTextBox.Text = "Working, elapsed time: 00:00:00";
            _analysisStartTime = DateTime.Now;

            // The status timer is created once and reused across runs. Its tick shows the time
            // since _analysisStartTime, which is set again for every run.
            if (_statusTimer == null)
            {
                _statusTimer = new DispatcherTimer();
                _statusTimer.Interval = TimeSpan.FromSeconds(1);
                _statusTimer.Tick += (s, args) =>
                {
                    var elapsedTime = DateTime.Now - _analysisStartTime;
                    StatusStateTextBox.Text = $"Working, elapsed time: {elapsedTime:hh\\:mm\\:ss}";
                };
            }

            // Check if input root is set
            if (string.IsNullOrEmpty(_inputRoot))
            {
                ShowErrorMessage("Please select a valid input folder.", "Error");
                CanStartAnalysis = true;
                return;
            }

            // Records whether the timers were started, so the finally block stops only what this
            // run started.
            bool timerStarted = false;

            try
            {
                _statusTimer.Start();
                _cpuTimer?.Start();
                timerStarted = true;

                // Wells are analysed first, and the report is generated only after every analyzer
                // task has finished. An exception from either step is shown as "Analysis Error",
                // and the cleanup below still runs.
                await ProcessWellsAsync(assayType);
                await GenerateFinalReportAsync();
            }
            catch (Exception ex)
            {
                ShowErrorMessage($"Analysis run failed: {ex.Message}", "Analysis Error");
            }
            finally
            {
                if (timerStarted)
                {
                    _statusTimer.Stop();
                    _cpuTimer?.Stop();
                }
                StatusStateTextBox.Text = "Idle";

                // The run consumes its selection: the well map, input root and positions are
                // cleared, so Start stays disabled until new inputs are chosen.
                _wellMap = null;
                _inputRoot = null;

                PositionsSummary.Clear();
                UpdateInputFolderDisplay(null);
                UpdatePositionsSummaryAutomationCounter();

                _activeAssayType = vellefen.AssayType.Unknown;
                _licenseGate.ActiveAssayType = AssayType.Unknown;
                _licenseGate.ResetTrackedWells();
                _licenseShortageTracker.Reset();

                _isAnalysisRunning = false;
                if (ErrorStatusTextBox != null)
                {
                    ErrorStatusTextBox.Text = string.Empty;
                }

                // Recomputes Start from the cleared state, then refreshes license state without
                // waiting for it.
                UpdateStartButtonState();
                _ = CheckLicenseAtStartupAsync(false, false);
            }
        }
        #endregion

        /// <summary>
        /// Applies a discovery result from a folder, a file list or the review window. It replaces
        /// the input root, well map and positions, saves both folders, and rebuilds the viewers for
        /// the selected assay.
        /// </summary>
        private void ApplyDiscoveryResult(PositionDiscoveryResult result)
        {
            _inputRoot = result.InputRoot;
            _wellMap = result.WellMap;
            UpdateInputFolderDisplay(_inputRoot);
            PersistInputFolder(_inputRoot);

            // A manually chosen, non-empty output folder survives discovery; otherwise the
            // result's default replaces it. Either way the folder is saved as the last output
            // folder.
            if (!_outputFolderManuallySelected || string.IsNullOrWhiteSpace(_outputRoot))
            {
                _outputRoot = result.DefaultOutputRoot;
            }

            if (OutputFolderTextBox != null)
                OutputFolderTextBox.Text = _outputRoot;

            PersistOutputFolder(_outputRoot);

            // The grid is cleared and refilled one row at a time, so CollectionChanged fires once
            // per row. The automation counter is then updated once more.
            PositionsSummary.Clear();

            foreach (var position in result.Positions)
            {
                PositionsSummary.Add(position);
            }
            AddStatusUpdate($"Discovered {PositionsSummary.Count} position(s).");
            UpdatePositionsSummaryAutomationCounter();

            // Viewers are rebuilt only when the selected item's Tag parses as an AssayType.
            if (AssayTypeComboBox?.SelectedItem is ComboBoxItem assayItem)
            {
                if (Enum.TryParse(assayItem.Tag?.ToString() ?? AssayType.Unknown.ToString(), out AssayType currentAssayType))
                {
                    SetupViewersForPositions(currentAssayType);
                }
            }

            // Update the start button state based on all conditions
            UpdateStartButtonState();
            UpdateStartButtonState();
        }


        /// <summary>
        /// Opens the review window over the current positions. Its dialog result is not applied,
        /// unlike in the select-and-review flow below.
        /// </summary>
        private void OpenPositionsReviewWindow()
        {
            bool isSingleWell = SingleWellRadioButton.IsChecked == true;
            string inputType = GetSelectedInputType();
            string fileFilter = GetFileFilter();

            vellefen.AssayType assayType = vellefen.AssayType.Unknown;
            if (AssayTypeComboBox.SelectedItem is ComboBoxItem assayItem &&
                Enum.TryParse(assayItem.Tag?.ToString() ?? vellefen.AssayType.Unknown.ToString(), out vellefen.AssayType parsedAssay))
            {
                assayType = parsedAssay;
            }
            string? featureKey = ResolveLicenseFeatureKey(assayType);

            var reviewWindow = new PositionsReviewWindow(
                _positionDiscoveryService,
                isSingleWell,
                inputType,
                _isEndPointMode,
                fileFilter,
                PositionsSummary,
                _currentLicenseInfo,
                featureKey)
            {
                Owner = this
            };

            reviewWindow.ShowDialog();
        }

        /// <summary>
        /// Requires a well type and an input type before anything else. It then opens the review
        /// window with no existing positions and applies only an OK result that carries a discovery
        /// result.
        /// </summary>
        private void SelectAndReviewInputImagesButton_Click(object sender, RoutedEventArgs e)
        {
            if (SingleWellRadioButton.IsChecked != true && MultiWellRadioButton.IsChecked != true)
            {
                MessageBox.Show(
                    "Please select a well type (Single Well or Multi-Well) in Question 5 before selecting input files.",
                    "Selection Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            string inputType = GetSelectedInputType();

            if (string.IsNullOrEmpty(inputType))
            {
                MessageBox.Show(
                    "Please select an input type (Folder of Images, Movie File, or Single Image) in Question 6 before selecting input files.",
                    "Selection Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            bool isSingleWell = SingleWellRadioButton.IsChecked == true;
            string fileFilter = GetFileFilter();

            vellefen.AssayType assayType = vellefen.AssayType.Unknown;
            if (AssayTypeComboBox.SelectedItem is ComboBoxItem assayItem &&
                Enum.TryParse(assayItem.Tag?.ToString() ?? vellefen.AssayType.Unknown.ToString(), out vellefen.AssayType parsedAssay))
            {
                assayType = parsedAssay;
            }
            string? featureKey = ResolveLicenseFeatureKey(assayType);

            var reviewWindow = new PositionsReviewWindow(
                _positionDiscoveryService,
                isSingleWell,
                inputType,
                _isEndPointMode,
                fileFilter,
                null,
                _currentLicenseInfo,
                featureKey)
            {
                Owner = this
            };

            bool? dialogResult = reviewWindow.ShowDialog();
            if (dialogResult == true && reviewWindow.DiscoveryResult != null)
            {
                ApplyDiscoveryResult(reviewWindow.DiscoveryResult);
            }
        }

        private void ReviewPositionsButton_Click(object sender, RoutedEventArgs e)
        {
            OpenPositionsReviewWindow();
        }

        /// <summary>
        /// Keeps the screen-reader-visible positions summary count synchronized with the grid row count.
        /// </summary>
        private void UpdatePositionsSummaryAutomationCounter()
        {
            // Keeps the assistive-technology count in step with the grid. It returns early when
            // the count has not changed, so no events are raised without a change.
            if (PositionsSummaryAutomationCounter == null)
            {
                return;
            }

            // Invariant formatting keeps the text a plain digit string in every culture, so the
            // comparison with the previous text is reliable.
            string count = PositionsSummary.Count.ToString(CultureInfo.InvariantCulture);
            string previousCount = PositionsSummaryAutomationCounter.Text;
            if (string.Equals(previousCount, count, StringComparison.Ordinal))
            {
                return;
            }

            PositionsSummaryAutomationCounter.Text = count;
            AutomationProperties.SetName(PositionsSummaryAutomationCounter, count);

            // Uses the element's existing automation peer, creating one if none exists. It then
            // raises a value change, a live-region change and a notification so screen readers
            // announce the new count.
            AutomationPeer? peer = UIElementAutomationPeer.FromElement(PositionsSummaryAutomationCounter)
                ?? UIElementAutomationPeer.CreatePeerForElement(PositionsSummaryAutomationCounter);
            peer?.RaisePropertyChangedEvent(ValuePatternIdentifiers.ValueProperty, previousCount, count);
            peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
            peer?.RaiseNotificationEvent(
                AutomationNotificationKind.Other,
                AutomationNotificationProcessing.MostRecent,
                "Positions grid count changed",
                count);
        }

        /// <summary>
        /// Starts one thread-pool task per analyzer setting in the plan and waits for all of them.
        /// Status text and images reach the UI through BeginInvoke. Input manifests go through
        /// Invoke, which blocks the analyzer's thread until _wellMap has been updated.
        /// </summary>
        private async Task ProcessWellsAsync(vellefen.AssayType assayType)
        {

            var tasks = new List<Task>();

            // Settings that are neither angiogenesis nor cell-migration settings are skipped and
            // get no task.
            foreach (ImageAnalyzerSettings inputSetting in nativeJobSpec.ImageAnalyzerSettings)
            {
                if (inputSetting is vellefen.AnalyzeAngiogenesis.AnalyzeAngiogenesisSetting angiogenesisSettings)
                {
                    var analyzeAngiogenesis = new vellefen.AnalyzeAngiogenesis(angiogenesisSettings);
                    // Both analyzer kinds get the same manifest gate, which allows every manifest.
                    analyzeAngiogenesis.ManifestGate = HandleAnalyzerManifestAsync;

                    analyzeAngiogenesis.StatusUpdate += (status, imagePath) =>
                    {
                        Dispatcher.BeginInvoke(() => AddStatusUpdate(status));
                        if (imagePath != null)
                        {
                            Dispatcher.BeginInvoke(() => DisplayImage(imagePath, angiogenesisSettings.WellID));
                        }

                        // Angiogenesis progress is counted by matching the status text "Saved
                        // binarized image". If that message wording changes, the progress bar
                        // stops advancing for these wells.
                        if (status.Contains("Saved binarized image"))
                        {
                            IncrementProgress();
                        }
                    };

                    analyzeAngiogenesis.InputManifestReady += manifest =>
                    {
                        Dispatcher.Invoke(() => ApplyExpandedInputFiles(manifest));
                    };

                    // The completion result is logged through Dispatcher.Invoke, so the analyzer
                    // thread waits until the line has been added.
                    analyzeAngiogenesis.AnalysisComplete += result =>
                    {
                        vellefen.WellSettings wellSettings = new vellefen.WellSettings();

                        string positionName = Path.GetFileName(angiogenesisSettings.InputImageFolder);
                        wellSettings.Name = positionName;

                        wellSettings.InputImageFolder = angiogenesisSettings.InputImageFolder;
                        wellSettings.OutputImageAnalysisFolder = angiogenesisSettings.OutputImageAnalysisFolder;
                        wellSettings.OutputXmlPath = angiogenesisSettings.OutputXmlPath;
                        wellSettings.InputImages = analyzeAngiogenesis.Settings.InputImagePaths;
                        wellSettings.OutputImages = analyzeAngiogenesis.Settings.OutputImagesMeta;

                        Dispatcher.Invoke(() => AddStatusUpdate($"Analysis complete for {angiogenesisSettings.InputImageFolder}: {result}"));
                    };

                    // AnalyzeFolder runs on the thread pool so the UI stays responsive. The task
                    // is collected for the Task.WhenAll below.
                    var task = Task.Run(() => analyzeAngiogenesis.AnalyzeFolder());
                    tasks.Add(task);
                }
                else if (inputSetting is vellefen.AnalyzeCellMigration.AnalyzeCellMigrationSetting migrationSettings)
                {
                    // Migration progress comes from FrameProcessed events rather than from status
                    // text.
                    var analyzeCellMigration = new vellefen.AnalyzeCellMigration(migrationSettings, true);
                    analyzeCellMigration.ManifestGate = HandleAnalyzerManifestAsync;

                    analyzeCellMigration.StatusUpdate += (status, imagePath) =>
                    {
                        Dispatcher.BeginInvoke(() => AddStatusUpdate(status));
                        if (imagePath != null)
                        {
                            Dispatcher.BeginInvoke(() => DisplayImage(imagePath, migrationSettings.WellID));
                        }
                    };

                    analyzeCellMigration.AnalysisComplete += result =>
                    {
                        vellefen.WellSettings wellSettings = new vellefen.WellSettings();

                        string positionName = Path.GetFileName(migrationSettings.InputImageFolder);
                        wellSettings.Name = positionName;

                        wellSettings.InputImageFolder = migrationSettings.InputImageFolder;
                        wellSettings.OutputImageAnalysisFolder = migrationSettings.OutputImageAnalysisFolder;
                        wellSettings.OutputXmlPath = migrationSettings.OutputXmlPath;
                        wellSettings.InputImages = analyzeCellMigration.Settings.InputImagePaths;
                        wellSettings.OutputImages = analyzeCellMigration.Settings.OutputImagesMeta;

                        Dispatcher.Invoke(() => AddStatusUpdate($"Analysis complete for {migrationSettings.InputImageFolder}: {result}"));
                        
                        // Notify viewer that analysis is complete (to load heatmap after AI analysis)
                        if (_viewersByWellId.TryGetValue(migrationSettings.WellID, out var viewer))
                        {
                            // After logging, the well's migration viewer is told on the UI thread
                            // that analysis has finished, so it can load its final results.
                            if (viewer is CellMigrationViewer migrationViewer)
                            {
                                Dispatcher.Invoke(() => migrationViewer.OnAnalysisComplete());
                            }
                        }
                    };
                    
                    analyzeCellMigration.InputManifestReady += manifest =>
                    {
                        Dispatcher.Invoke(() => ApplyExpandedInputFiles(manifest));
                    };

                    // 订阅frame processed事件（在任务外部订阅，确保事件正确传播）
                    analyzeCellMigration.FrameProcessed += (frameData) =>
                    {
                        // Update progress (frame processed)
                        IncrementProgress();
                        
                        // Each processed frame advances progress and is passed to the well's
                        // migration viewer. This handler does not go through the dispatcher
                        // itself; it calls the viewer on whatever thread raised the event.
                        if (_viewersByWellId.TryGetValue(migrationSettings.WellID, out var viewer))
                        {
                            if (viewer is CellMigrationViewer migrationViewer)
                            {
                                migrationViewer.UpdateFrame(frameData);
                            }
                        }
                    };

                    var task = Task.Run(() => analyzeCellMigration.AnalyzeFolder());
                    tasks.Add(task);
                }
            }

            try
            {
                // WhenAll waits for every analyzer. If any fail, the exception is rethrown here
                // after the shared inference resources have been disposed in the finally block.
                await Task.WhenAll(tasks);
            }
            finally
            {
                vellefen.CellMigrationInference.DisposeShared();
            }

            // Reached only when every task succeeded. It shows the licensing shortage warning if
            // any wells were blocked.
            NotifyLicenseShortageIfNeeded();
        }

        private async Task GenerateFinalReportAsync()
        {
            if (nativeJobSpec == null)
            {
                ShowErrorMessage("No analysis settings found. Cannot generate report.", "Error");
                return;
            }

            // The count sums the input image paths recorded in the analyzer settings. Zero means
            // nothing ran, and the message then depends on whether licensing blocked any wells.
            int processedImageCount = CalculateProcessedImageCount();
            NotifyLicenseShortageIfNeeded();

            if (processedImageCount <= 0)
            {
                if (_licenseShortageTracker.BlockedWellCount > 0)
                {
                    AddStatusUpdate("All wells were blocked by licensing limits. No report was generated.");
                    if (!_licenseShortageTracker.WarningAlreadyShown)
                    {
                        var warning = _licenseShortageTracker.BuildWarningMessage();
                        if (!string.IsNullOrWhiteSpace(warning))
                        {
                            ShowErrorMessage(warning, "License Limit");
                            _licenseShortageTracker.WarningAlreadyShown = true;
                        }
                    }
                }
                else
                {
                    AddStatusUpdate("Analysis completed without producing any output files.");
                    ShowErrorMessage("Analysis completed without producing any output files.", "Analysis Aborted");
                }
                return;
            }

            // Analyzer output becomes WellSettings before the names are corrected and the report
            // is written.
            nativeJobSpec.ConvertAnalyzerOutputToWellSettings();

            // Update WellSettings names to match position names from _wellMap
            // This ensures CSV files use the correct position names instead of GUIDs
            if (nativeJobSpec.WellSettings != null && _wellMap != null)
            {
                // Reverses _wellMap into an id-to-name map so report and CSV names follow the
                // position names. ToDictionary throws if two wells share an id, and that exception
                // reaches the run's error handler. WellSettings whose Id is not an integer, or not
                // in the map, keep their names.
                var wellIdToName = _wellMap.ToDictionary(kvp => kvp.Value.WellId, kvp => kvp.Key);
                foreach (var wellSetting in nativeJobSpec.WellSettings)
                {
                    if (int.TryParse(wellSetting.Id, out int wellIdInt) && wellIdToName.TryGetValue(wellIdInt, out string positionName))
                    {
                        wellSetting.Name = positionName;
                    }
                }
            }
            

            // Only AngiogenesisTubeFormation and the migration assays produce a report. Other assay
            // types finish with no report and leave the path at "Report not ready".
            if (nativeJobSpec.AssayType == AssayType.AngiogenesisTubeFormation)
            {
                // The report goes to report_out under the timestamped root from the plan. An
                // existing folder of that name is deleted first, and a failed delete is only
                // logged.
                string reportOutFolder = Path.Combine(_timestampedOutputRoot!, "report_out");
                nativeJobSpec.ReportFolder = reportOutFolder;

               if (Directory.Exists(reportOutFolder))
                {
                    try
                    {
                        Directory.Delete(reportOutFolder, true);
                        AddStatusUpdate("Removed previous report_out folder to prepare for new report.");
                    }
                    catch (Exception ex)
                    {
                        AddStatusUpdate($"Warning: Could not delete existing report_out folder: {ex.Message}");
                    }
                }

                SetProgressReportGeneration();

                AddStatusUpdate("Generating report...");

                // The report tool runs on the thread pool. The await resumes on the UI thread, so
                // the controls and dialogs that follow are updated from it.
                await Task.Run(() =>
                {
                    ReportTool.RunAngiogenesisReport(nativeJobSpec, reportOutFolder);
                });
                
                CompleteProgress();
                ReportPathTextBox.Text = reportOutFolder;
                UpdateOpenReportButtonState();
                AddStatusUpdate($"Report complete: {reportOutFolder}");

                MessageBox.Show(
                    $"Report is ready!\n\nLocation: {reportOutFolder}",
                    "Report Complete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // When licensing blocked wells, the report is partial, and a warning after the
                // completion dialog names those wells.
                int blockedWellCount = _licenseShortageTracker.BlockedWellCount;
                if (blockedWellCount > 0)
                {
                    var blockedWellNames = _licenseShortageTracker.GetBlockedWellNames();
                    ShowWarningMessage(
                        $"Report excludes {blockedWellCount} well(s) ({blockedWellNames}) that were blocked by licensing limits.",
                        "Partial Report");
                }

                // The report tutorial starts last, after both dialogs have been closed.
                ShowReportReadyTutorial();
            }
            else if (nativeJobSpec.AssayType == AssayType.CellMigration || nativeJobSpec.AssayType == AssayType.Chemotaxis)
            {
                // Same sequence for migration and chemotaxis runs, using the cell migration report
                // instead.
                string reportOutFolder = Path.Combine(_timestampedOutputRoot!, "report_out");
                nativeJobSpec.ReportFolder = reportOutFolder;

                if (Directory.Exists(reportOutFolder))
                {
                    try
                    {
                        Directory.Delete(reportOutFolder, true);
                        AddStatusUpdate("Removed previous report_out folder to prepare for new report.");
                    }
                    catch (Exception ex)
                    {
                        AddStatusUpdate($"Warning: Could not delete existing report_out folder: {ex.Message}");
                    }
                }

                SetProgressReportGeneration();

                AddStatusUpdate("Generating cell migration report...");

                await Task.Run(() =>
                {
                    ReportTool.RunCellMigrationReport(nativeJobSpec, reportOutFolder);
                });

                CompleteProgress();
                ReportPathTextBox.Text = reportOutFolder;
                UpdateOpenReportButtonState();
                AddStatusUpdate($"Report complete: {reportOutFolder}");

                MessageBox.Show(
                    $"Cell Migration report is ready!\n\nLocation: {reportOutFolder}",
                    "Report Complete",
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                int blockedWellCount = _licenseShortageTracker.BlockedWellCount;
                if (blockedWellCount > 0)
                {
                    var blockedWellNames = _licenseShortageTracker.GetBlockedWellNames();
                    ShowWarningMessage(
                        $"Report excludes {blockedWellCount} well(s) ({blockedWellNames}) that were blocked by licensing limits.",
                        "Partial Report");
                }

                ShowReportReadyTutorial();
            }
        }

        /// <summary>
        /// Counts input image paths over the non-null analyzer settings. It returns 0 when there is
        /// no plan or no settings list.
        /// </summary>
        private int CalculateProcessedImageCount()
        {
            if (nativeJobSpec?.ImageAnalyzerSettings == null)
                return 0;

            return nativeJobSpec.ImageAnalyzerSettings
                .Where(settings => settings != null)
                .Sum(settings => settings.InputImagePaths?.Count ?? 0);
        }

        /// <summary>
        /// Maps an assay to its license feature key; cell migration and chemotaxis share one key.
        /// Any other type returns null, which makes callers skip the license reservation and
        /// disable that assay item.
        /// </summary>
        private static string? ResolveLicenseFeatureKey(AssayType assayType)
        {
            return assayType switch
            {
                AssayType.AngiogenesisTubeFormation => "Angiogenesis_Tube_Formation_Version_1_0",
                AssayType.WoundHealing => "Wound_Healing_Version_1_0",
                AssayType.CellMigration => "Cell_Migration_Chemotaxis_Version_1_0",
                AssayType.Chemotaxis => "Cell_Migration_Chemotaxis_Version_1_0",
                _ => null
            };
        }

        private async Task RegisterLicenseUsageAsync(int processedImageCount)
        {
            if (processedImageCount <= 0 || nativeJobSpec == null)
                return;

            string? featureKey = ResolveLicenseFeatureKey(nativeJobSpec.AssayType);
            if (string.IsNullOrWhiteSpace(featureKey))
                return;

            try
            {
                // Consume trial/quota units for total processed images
                await AppLicensing.ConsumeAsync(
                    featureKey: featureKey!,
                    amount: 0,
                    trialUnits: processedImageCount);
                // Refresh ledger-based licensing state (expiry/locks/trial units)
                await CheckLicenseAtStartupAsync(false);
            }
            catch (Exception ex)
            {
                AddStatusUpdate($"Note: Could not update license usage: {ex.Message}");
            }
        }

        #region Input Type Selection
        /// <summary>
        /// Get the selected input type as a string
        /// </summary>
        /// <returns>"FolderOfImages", "MovieFile", "SingleImage", or empty string if none selected</returns>
        private string GetSelectedInputType()
        {
            // Buttons are tested in this order. An empty result means none is checked, which the
            // select-and-review button rejects.
            if (FolderOfImagesRadioButton.IsChecked == true)
                return "FolderOfImages";
            if (MovieFileRadioButton.IsChecked == true)
                return "MovieFile";
            if (SingleImageRadioButton.IsChecked == true)
                return "SingleImage";
            return string.Empty;
        }
        #endregion

        #region Select Input Folder and Output Folder Button
        /// <summary>
        /// Select input folder or file(s) based on user selection. Also allows multiple wells selection if in multi-well mode.
        /// Folder selection also processes files within the folder
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        /// <returns></returns>
        private void SelectFolderButton_Click(object sender, RoutedEventArgs e)
        {
            // The automation input queues are checked before any dialog opens, so scripted runs
            // can supply folders and files without user interaction.
            if (FolderOfImagesRadioButton.IsChecked == true)
            {
                if (AutomationInputQueue.TryDequeueFolderSelection(out var automatedFolder))
                {
                    HandleFolderSelection(automatedFolder);
                    return;
                }

                using (var folderDialog = new WinForms.FolderBrowserDialog())
                {
                    folderDialog.Description = "Select folder containing images";
                    folderDialog.ShowNewFolderButton = false;
                    // The dialog starts at the previous input folder if it still exists.
                    if (!string.IsNullOrEmpty(_inputRoot) && Directory.Exists(_inputRoot))
                    {
                        folderDialog.SelectedPath = _inputRoot;
                    }

                    if (folderDialog.ShowDialog() == WinForms.DialogResult.OK)
                    {
                        HandleFolderSelection(folderDialog.SelectedPath);
                    }
                }
            }
            else if (MovieFileRadioButton.IsChecked == true || SingleImageRadioButton.IsChecked == true)
            {
                // Check for automation file selection first
                string[] automatedFiles;
                if (AutomationInputQueue.TryDequeueFileSelection(out automatedFiles))
                {
                    HandleFileSelection(automatedFiles);
                    return;
                }

                // Multiselect is on for both movie and single-image input. The whole file list is
                // handed to DiscoverFromFiles, which decides what it accepts.
                var openFileDialog = new Microsoft.Win32.OpenFileDialog
                {
                    Filter = GetFileFilter(),
                    CheckFileExists = true,
                    CheckPathExists = true,
                    Multiselect = true,
                    Title = MovieFileRadioButton.IsChecked == true ? "Select one or more movie files" : "Select an image file"
                };

                if (openFileDialog.ShowDialog() == true)
                {
                    HandleFileSelection(openFileDialog.FileNames);
                }
            }
            else
            {
                ShowWarningMessage("Please select an input type before proceeding.", "Error");
            }
        }


        /// <summary>
        /// Handles folder selection for the input folder.
        /// If single well mode is selected, replaces the current selection.
        /// If multi-well mode is selected, adds to the current selection.
        /// The positions, input images, and output folder are automatically set based on the selected folder.
        /// Also discover positions based on the selected folder and input selection.
        /// </summary>
        /// <param name="selectedPath"></param>
        private void HandleFolderSelection(string? selectedPath)
        {
            // Sets and saves the input root before discovery, so after a validation error the
            // chosen folder stays displayed and saved while _wellMap keeps its previous value.
            if (string.IsNullOrWhiteSpace(selectedPath))
                return;

            _inputRoot = selectedPath;

            UpdateInputFolderDisplay(_inputRoot);
            PersistInputFolder(_inputRoot);

            try
            {
                bool isSingleWell = SingleWellRadioButton.IsChecked == true;
                var inputType = GetSelectedInputType();

                AddStatusUpdate($"DiscoverFromFolder: singleWell={isSingleWell}, inputType={inputType}, endPoint={_isEndPointMode}, path={_inputRoot}");

                // Folder discovery runs synchronously on the UI thread here, whereas file
                // discovery goes through Task.Run.
                var result = _positionDiscoveryService.DiscoverFromFolder(
                    _inputRoot,
                    isSingleWell,
                    inputType,
                    _isEndPointMode);

                ApplyDiscoveryResult(result);
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex.Message, "Validation Error");
                return;
            }

        }


        /// <summary>
        /// Handles the file(s) selection for the input file(s). 
        /// Only one file can be selected if in single well mode or image selection is selected.
        /// Multiple files can be selected if in single/multi-well mode and movie selection is selected.
        /// Multiple files can be selected if in multi-well mode and image selection is selected.
        /// </summary>
        /// <param name="files"></param>
        private async void HandleFileSelection(IEnumerable<string>? files)
        {
            // Declared async void so it can await discovery off the UI thread. Exceptions are
            // caught inside because an async void method cannot pass them back to its caller.
            if (files == null)
                return;

            try
            {
                bool isSingleWell = SingleWellRadioButton.IsChecked == true;
                var fileList = files.ToList();

                AddStatusUpdate($"HandleFileSelection: {fileList.Count} file(s) selected, singleWell={isSingleWell}");

                // Task.Run keeps the UI responsive during discovery. The await resumes on the UI
                // thread, where the result is applied.
                var result = await Task.Run(() => _positionDiscoveryService.DiscoverFromFiles(
                    fileList,
                    isSingleWell,
                    _isEndPointMode));

                AddStatusUpdate($"Discovery created {result.WellMap.Count} well(s), {result.Positions.Count} position(s)");

                ApplyDiscoveryResult(result);
            }
            catch (Exception ex)
            {
                ShowErrorMessage(ex.Message, "Validation Error");
            }
        }

        /// <summary>
        /// Select output folder for the final reports and analysis results.
        /// The default output folder is set to the input folder.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void SelectOutputFolderButton_Click(object sender, RoutedEventArgs e)
        {
            if (AutomationInputQueue.TryDequeueOutputFolderSelection(out var automatedFolder))
            {
                HandleOutputFolderSelection(automatedFolder);
                return;
            }

            using (var folderDialog = new WinForms.FolderBrowserDialog())
            {
                folderDialog.Description = "Select output folder for reports and analysis";
                folderDialog.ShowNewFolderButton = true;
                if (!string.IsNullOrEmpty(_outputRoot) && Directory.Exists(_outputRoot))
                {
                    folderDialog.SelectedPath = _outputRoot;
                }

                if (folderDialog.ShowDialog() == WinForms.DialogResult.OK)
                {
                    HandleOutputFolderSelection(folderDialog.SelectedPath);
                }
            }
        }

        /// <summary>
        /// Blank paths are ignored. Otherwise the folder becomes a manual choice that later
        /// discovery will not replace, and it is saved to preferences.
        /// </summary>
        private void HandleOutputFolderSelection(string? selectedPath)
        {
            if (string.IsNullOrWhiteSpace(selectedPath))
                return;

            _outputRoot = selectedPath;
            _outputFolderManuallySelected = true;
            PersistOutputFolder(_outputRoot);

            if (OutputFolderTextBox != null)
                OutputFolderTextBox.Text = _outputRoot;

        }

        /// <summary>
        /// Get the file filter for the OpenFileDialog based on the selected input type.
        /// </summary>
        /// <returns></returns>
        private string GetFileFilter()
        {
            // Folder input gets an all-files filter. The same filter string is passed to the
            // review window.
            if (MovieFileRadioButton.IsChecked == true)
                return "Movie Files (*.avi;*.mov;*.mp4)|*.avi;*.mov;*.mp4";
            if (SingleImageRadioButton.IsChecked == true)
                return "Image Files (*.png;*.jpg;*.jpeg;*.bmp)|*.png;*.jpg;*.jpeg;*.bmp";
            return "All Files (*.*)|*.*";
        }
        #endregion

        #region Open Report Button
        /// <summary>
        /// Open the output folder in Windows Explorer.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OpenReportButton_Click(object sender, RoutedEventArgs e)
        {
            // Opens the timestamped run folder, not its report_out subfolder, through the shell.
            // There is nothing to open until a plan has been built.
            if (string.IsNullOrEmpty(_timestampedOutputRoot))
            {
                ShowErrorMessage("No output folder available. Complete an analysis first.", "Open Output Folder");
                return;
            }

            if (Directory.Exists(_timestampedOutputRoot))
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = _timestampedOutputRoot,
                    UseShellExecute = true
                });
            }
            else
            {
                ShowErrorMessage($"Output folder does not exist: {_outputRoot}", "Error");
            }
        }
        
        private void UpdateOpenReportButtonState()
        {
            // The button is enabled only when the report path holds a real path; "Report not
            // ready" or an empty path disables it. ClearValue removes the local green and white
            // brushes so the style's colours return.
            bool isEnabled = !string.IsNullOrEmpty(ReportPathTextBox.Text) && ReportPathTextBox.Text != "Report not ready";
            OpenReportButton.IsEnabled = isEnabled;
            
            if (isEnabled)
            {
                OpenReportButton.Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.Green);
                OpenReportButton.Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Colors.White);
            }
            else
            {
                OpenReportButton.ClearValue(System.Windows.Controls.Control.BackgroundProperty);
                OpenReportButton.ClearValue(System.Windows.Controls.Control.ForegroundProperty);
            }
        }

        private void UpdateInputFolderDisplay(string? path)
        {
            if (InputFolderTextBox == null)
                return;

            InputFolderTextBox.Text = string.IsNullOrWhiteSpace(path) ? "Not selected" : path;
        }

        /// <summary>
        /// Blank paths are not saved. Each call writes the preferences immediately.
        /// </summary>
        private void PersistInputFolder(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            _userPreferences.LastInputFolder = path;
            _userPreferences.Save();
        }

        private void PersistOutputFolder(string? path)
        {
            if (string.IsNullOrWhiteSpace(path))
                return;

            _userPreferences.LastOutputFolder = path;
            _userPreferences.Save();
        }
        #endregion

        /// <summary>
        /// Gets well name by wellID from the well map
        /// </summary>
        private string GetWellNameByWellID(int wellID)
        {
            // Scans linearly and returns the first key whose well id matches. It returns an empty
            // string when nothing matches or there is no map, and callers treat that as not found.
            if (_wellMap != null)
            {
                foreach (var kvp in _wellMap)
                {
                    if (kvp.Value.WellId == wellID)
                        return kvp.Key;
                }
            }
            return string.Empty;
        }


        /// <summary>
        /// When the user finishes editing a cell in the Positions Summary grid:
        /// - If it's the Position column, update the position name.
        /// </summary>
        private void PositionsSummaryDataGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        {
            // Check if this is the Position column
            if (e.Column is DataGridTextColumn textColumn &&
                textColumn.Header?.ToString() == "Position")
            {
                // Only edits in the column headed "Position" are handled. The new name is pushed
                // into _wellMap and the plan, matched through the row's WellID.
                if (sender is not DataGrid grid)
                    return;

                var pos = e.Row.Item as vellefen.PositionSummary;
                if (pos == null)
                    return;

                var textBox = e.EditingElement as TextBox;
                if (textBox != null)
                {
                    var newText = textBox.Text;
                    // Find current well name by WellID
                    int wellID = pos.WellID;
                    var currentWellName = GetWellNameByWellID(wellID);
                    // Blank names, and names equal to the current one, are ignored.
                    if (!string.IsNullOrWhiteSpace(newText) && newText != currentWellName)
                    {
                        // Update well map
                        if (_wellMap != null && _wellMap.ContainsKey(currentWellName))
                        {
                            // The entry moves from the old key to the new one. If the new name is
                            // already a key, that entry is overwritten.
                            var well = _wellMap[currentWellName];
                            _wellMap.Remove(currentWellName);
                            _wellMap[newText] = well;

                        }

                        // Update analysis data
                        if (nativeJobSpec != null && nativeJobSpec.ImageAnalyzerSettings != null)
                        {
                            // Angiogenesis descriptions are updated with a plain substring
                            // Replace, so every occurrence of the old name inside the text
                            // changes.
                            foreach (var analyzerSetting in nativeJobSpec.ImageAnalyzerSettings)
                            {
                                if (analyzerSetting is vellefen.AnalyzeAngiogenesis.AnalyzeAngiogenesisSetting angSetting)
                                {
                                    if ((angSetting.AnalysisDescription?.Contains(currentWellName) ?? false))
                                    {
                                        angSetting.AnalysisDescription = angSetting.AnalysisDescription.Replace(currentWellName, newText);

                                    }
                                }
                            }
                        }

                        // Also update name in nativeJobSpec.WellSettings (well name)
                        if (nativeJobSpec != null && nativeJobSpec.WellSettings != null)
                        {
                            foreach (var wellSetting in nativeJobSpec.WellSettings)
                            {
                                int wellSettingId = -1;
                                if (!string.IsNullOrEmpty(wellSetting.Id) && int.TryParse(wellSetting.Id, out wellSettingId))
                                {
                                    // A WellSettings entry is renamed only when its numeric Id
                                    // matches the well now stored under the new name.
                                    if (_wellMap.TryGetValue(newText, out var updatedWell) && updatedWell.WellId == wellSettingId)
                                    {
                                        wellSetting.Name = newText;
                                    }
                                }
                            }
                        }
                    }


                }
            }
        }

        /// <summary>
        /// Checks for vellefen license at startup
        /// </summary>
        private async Task CheckLicenseAtStartupAsync(bool showWarnings = true, bool preferCachedState = false)
        {
            // Reads the cached license when preferCachedState is set and a cached value exists,
            // otherwise runs a fresh check. Metered licenses must also reach the license server.
            // The banner, assay items and Start button are then refreshed, and dialogs appear only
            // when showWarnings is true.
            try
            {
                var licenseInfo = preferCachedState
                    ? AppLicensing.GetCachedLicenseInfo() ?? await AppLicensing.CheckAsync()
                    : await AppLicensing.CheckAsync();
                
                // SECURITY: Verify network availability for metered licenses
                // This prevents offline exploitation of expired cached state
                if (licenseInfo != null && !licenseInfo.IsUnlimited)
                {
                    // Unlimited licenses skip the reachability check.
                    bool isNetworkAvailable = await AppLicensing.IsServerReachableAsync();
                    // When the server cannot be reached, the info is copied with NetworkError
                    // status and a new message. Dates, remaining usage, features, description and
                    // key are kept, and the banner then reads "Server Unreachable".
                    if (!isNetworkAvailable)
                    {
                        // Force network error state to prevent local manipulation
                        licenseInfo = new AppLicensing.LicenseInfo
                        {
                            Status = AppLicensing.LicenseStatus.NetworkError,
                            Message = "Cannot reach license server. Network connection required for metered licenses.",
                            IssuedAtUtc = licenseInfo.IssuedAtUtc,
                            ExpiresAtUtc = licenseInfo.ExpiresAtUtc,
                            CheckedAtUtc = DateTimeOffset.UtcNow,
                            UsageRemaining = licenseInfo.UsageRemaining,
                            Features = licenseInfo.Features,
                            Description = licenseInfo.Description,
                            LicenseKey = licenseInfo.LicenseKey
                        };
                        
                        if (showWarnings)
                        {
                            ShowWarningMessage("Cannot reach the license server. A network connection is required to use metered licenses.\n\nPlease check your internet connection and try again.", "License Server Unreachable");
                        }
                    }
                }

                UpdateLicenseStatusUI(licenseInfo);
                // Dispatcher.Invoke lets this update run whichever thread the method resumed on.
                Dispatcher.Invoke(() => UpdateAssayTypeItemsEnabled(licenseInfo));

                if (!LicensingGateEvaluator.CanSelectAssay(licenseInfo) && showWarnings)
                {
                    // A stored key changes the wording for uninitialized or missing licenses and
                    // adds a pointer to the Licensing tab at the end of the warning.
                    bool hasActivatedKey = !string.IsNullOrWhiteSpace(licenseInfo.LicenseKey);

                    string detailMessage;
                    switch (licenseInfo.Status)
                    {
                        case AppLicensing.LicenseStatus.Expired:
                        case AppLicensing.LicenseStatus.TrialExpired:
                            detailMessage =
                                "Your trial is no longer usable. " +
                                "Please purchase a license to continue using FastTrack AI.";
                            break;
                        case AppLicensing.LicenseStatus.Invalid:
                        case AppLicensing.LicenseStatus.LicenseInvalid:
                            detailMessage =
                                "Your license is invalid or has expired. " +
                                "Please check your license key or purchase a new license.";
                            break;
                        case AppLicensing.LicenseStatus.Tampered:
                            detailMessage =
                                "License data appears to be tampered with. " +
                                "Please reinstall the application or contact support.";
                            break;
                        case AppLicensing.LicenseStatus.Revoked:
                            detailMessage =
                                "Your license has been revoked. " +
                                "Please contact support for assistance.";
                            break;
                        case AppLicensing.LicenseStatus.Uninitialized:
                        case AppLicensing.LicenseStatus.NoLicense:
                            detailMessage = hasActivatedKey
                                ? "No license is currently activated. " +
                                  "Please activate or update your license to continue using FastTrack AI."
                                : "No license is currently active. " +
                                  "Please open the Licensing tab to register for a free trial.";
                            break;
                        case AppLicensing.LicenseStatus.NetworkError:
                            detailMessage =
                                "Unable to verify the license status. " +
                                "Please check your network connection and try again.";
                            break;
                        default:
                            // Statuses without a case here fall back to the info's own message.
                            detailMessage = licenseInfo.Message ?? $"License verification failed.";
                            break;
                    }

                    var baseMessage = detailMessage;
                    var message = hasActivatedKey
                        ? $"{baseMessage}\n\nPlease open the Licensing tab to review your license or start a trial."
                        : baseMessage;
                    ShowWarningMessage(message, "License Required");
                }
            }
            catch (Exception ex)
            {
                // Any exception becomes a NetworkError info with minimum dates. The banner tooltip
                // then has no expiry line, because only expiry dates later than MinValue are
                // listed.
                var errorInfo = new AppLicensing.LicenseInfo
                {
                    Status = AppLicensing.LicenseStatus.NetworkError,
                    Message = $"Unable to verify license status: {ex.Message}",
                    IssuedAtUtc = DateTimeOffset.MinValue,
                    ExpiresAtUtc = DateTimeOffset.MinValue,
                    CheckedAtUtc = DateTimeOffset.UtcNow,
                    UsageRemaining = null,
                    Features = null,
                    Description = null
                };

                UpdateLicenseStatusUI(errorInfo);
                Dispatcher.Invoke(() => UpdateAssayTypeItemsEnabled(errorInfo));

                if (showWarnings)
                {
                    ShowWarningMessage($"{errorInfo.Message}\n\nPlease open the Licensing tab to review or update your license.", "License Check Warning");
                }
                return;
            }
        }

        /// <summary>
        /// Switches to the Licensing tab and asks it to refresh its license status.
        /// </summary>
        private async void AboutMenuItem_Click(object sender, RoutedEventArgs e)
        {
            FocusLicensingTab();
            if (LicensingTabView != null)
            {
                await LicensingTabView.RefreshLicenseStatusAsync();
            }
        }

        /// <summary>
        /// Starts CPU sampling once the window is loaded. The Setup tab is selected only if
        /// licensing is already known to be eligible, and the asynchronous startup check may not
        /// have finished yet. The 800 ms delay lets the window render before the tutorial is laid
        /// over it.
        /// </summary>
        private async void MainWindow_Loaded(object sender, RoutedEventArgs e)
        {
            _cpuTimer?.Start();

            if (MainTabControl != null && SetupTabItem != null && _isLicenseEligible)
            {
                MainTabControl.SelectedItem = SetupTabItem;
            }

            await Task.Delay(800); // Allow UI to fully render

            if (!_hasShownInitialTutorial && ShouldShowTutorial())
            {
                _hasShownInitialTutorial = true;
                ShowInitialTutorial();
            }
        }

        /// <summary>
        /// The licensing view is embedded as a tab, so its close button is hidden. A close request
        /// moves to the tab at index 1 instead.
        /// </summary>
        private void ConfigureLicensingTab()
        {
            if (LicensingTabView == null)
                return;

            LicensingTabView.Owner = this;
            LicensingTabView.ShowCloseButton = false;
            LicensingTabView.CloseRequested += LicensingTabView_CloseRequested;
        }

        private void LicensingTabView_CloseRequested(object? sender, EventArgs e)
        {
            if (MainTabControl != null && MainTabControl.Items.Count > 1)
            {
                MainTabControl.SelectedIndex = 1;
            }
        }



        #region Tutorial Methods

        /// <summary>
        /// Determines whether to show the initial tutorial.
        /// Shows for new users with no license or trial license.
        /// </summary>
        private bool ShouldShowTutorial()
        {
            // With no license info yet, the tutorial is shown. It is skipped only for Licensed and
            // TrialActive statuses.
            if (_currentLicenseInfo == null)
                return true;

            // No tutorial for licensed or trial users
            return _currentLicenseInfo.Status != AppLicensing.LicenseStatus.Licensed && 
                   _currentLicenseInfo.Status != AppLicensing.LicenseStatus.TrialActive;
        }

        /// <summary>
        /// Shows the initial tutorial for new users.
        /// </summary>
        private void ShowInitialTutorial()
        {
            bool hasLicense = _currentLicenseInfo != null && 
                     (_currentLicenseInfo.Status == AppLicensing.LicenseStatus.Licensed || 
                      _currentLicenseInfo.Status == AppLicensing.LicenseStatus.TrialActive);
            _tutorialManager = TutorialManager.CreateMainWindowTour(this, hasLicense);
            _tutorialManager.StartTour();
        }

        /// <summary>
        /// Starts a tutorial for licensed users.
        /// </summary>
        public void StartLicensedUserTutorial()
        {
            // Builds a fresh tour with the licensed-user steps and replaces any earlier tutorial
            // manager.
            _tutorialManager = new TutorialManager(this);
            TutorialManager.AddLicensedUserSteps(_tutorialManager);
            _tutorialManager.StartTour();
        }

        /// <summary>
        /// Shows tutorial for report review (called when report is ready).
        /// </summary>
        public void ShowReportReadyTutorial()
        {
            // No tutorial for licensed users
            if (_currentLicenseInfo != null && 
                _currentLicenseInfo.Status == AppLicensing.LicenseStatus.Licensed)
                return;

            // A report tour does not start while another tour is active. Trial users get it;
            // Licensed users do not.
            if (_tutorialManager != null && _tutorialManager.IsTourActive)
                return;

            _tutorialManager = TutorialManager.CreateReportReadyTour(this);
            _tutorialManager.StartTour();
        }

        #endregion

        /// <summary>
        /// Applies license info reported by a licensing view. The info is forwarded to the embedded
        /// tab only when it came from a different view, so it is not echoed back to its source.
        /// </summary>
        internal void HandleLicenseInfoUpdate(AppLicensing.LicenseInfo info, LicensingView source)
        {
            UpdateLicenseStatusUI(info);
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => UpdateAssayTypeItemsEnabled(info));
            }
            else
            {
                UpdateAssayTypeItemsEnabled(info);
            }

            if (LicensingTabView != null && !ReferenceEquals(source, LicensingTabView))
            {
                LicensingTabView.ApplyExternalLicenseInfo(info);
            }
        }

        /// <summary>
        /// Re-dispatches itself to the UI thread when needed, then brings the window forward,
        /// selects the Licensing tab and passes it the key with the autoActivate flag.
        /// </summary>
        internal void HandleExternalLicenseActivation(string licenseKey, bool autoActivate = true)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
                return;

            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(() => HandleExternalLicenseActivation(licenseKey, autoActivate));
                return;
            }

            BringWindowToForeground();
            FocusLicensingTab();
            LicensingTabView?.SetLicenseKey(licenseKey, autoActivate);
        }

        /// <summary>
        /// An item is enabled only when the gate allows selection, its Tag parses, it has a feature
        /// key and that feature has capacity. The combo box itself stays enabled only if at least
        /// one item is.
        /// </summary>
        private void UpdateAssayTypeItemsEnabled(AppLicensing.LicenseInfo info)
        {
            if (AssayTypeComboBox == null)
                return;

            bool gateOpen = LicensingGateEvaluator.CanSelectAssay(info);
            bool anyEnabled = false;

            foreach (var child in AssayTypeComboBox.Items)
            {
                if (child is not ComboBoxItem item)
                    continue;

                if (!gateOpen)
                {
                    item.IsEnabled = false;
                    continue;
                }

                var tagValue = item.Tag?.ToString();
                if (!Enum.TryParse(tagValue ?? AssayType.Unknown.ToString(), out AssayType parsedType))
                {
                    item.IsEnabled = false;
                    continue;
                }

                var featureKey = ResolveLicenseFeatureKey(parsedType);
                if (string.IsNullOrWhiteSpace(featureKey))
                {
                    item.IsEnabled = false;
                    continue;
                }

                bool enabled = AppLicensing.HasAnyCapacityForFeature(featureKey!);
                    
                item.IsEnabled = enabled;
                if (enabled)
                {
                    anyEnabled = true;
                }
            }

            AssayTypeComboBox.IsEnabled = gateOpen && anyEnabled;

            // Ensure a valid selection remains
            var currentSelection = AssayTypeComboBox.SelectedItem as ComboBoxItem;
            // A selection that is still enabled is kept. Otherwise the first enabled item is
            // selected, and if none is enabled the selection is left as it is.
            if (currentSelection != null && currentSelection.IsEnabled)
                return;

            var firstEnabled = AssayTypeComboBox.Items
                .OfType<ComboBoxItem>()
                .FirstOrDefault(i => i.IsEnabled);

            if (firstEnabled != null)
            {
                AssayTypeComboBox.SelectedItem = firstEnabled;
            }
        }

        /// <summary>
        /// Index 0 is the Licensing tab. The method moves itself onto the UI thread before touching
        /// any control.
        /// </summary>
        internal void FocusLicensingTab()
        {
            if (!Dispatcher.CheckAccess())
            {
                Dispatcher.Invoke(FocusLicensingTab);
                return;
            }

            if (MainTabControl != null)
            {
                MainTabControl.SelectedIndex = 0; // Licensing tab
            }

            LicensingTabView?.Focus();
        }

        /// <summary>
        /// Restores a minimized window before activating and focusing it.
        /// </summary>
        private void BringWindowToForeground()
        {
            if (WindowState == WindowState.Minimized)
            {
                WindowState = WindowState.Normal;
            }

            Activate();
            Focus();
        }

        /// <summary>
        /// Stores the info on the calling thread, then updates the banner and eligibility on the UI
        /// thread and recomputes Start.
        /// </summary>
        private void UpdateLicenseStatusUI(AppLicensing.LicenseInfo info)
        {

            _currentLicenseInfo = info;
            _licenseGate.CurrentLicenseInfo = info;

            Dispatcher.Invoke(() =>
            {
                // A "trial" feature set to true makes a Licensed status display as "Trial".
                bool chemotaxisTrial = info.Features != null &&
                                       info.Features.TryGetValue("trial", out var trialObj) &&
                                       trialObj is bool isTrial &&
                                       isTrial;

                string statusLabel;
                switch (info.Status)
                {
                    case AppLicensing.LicenseStatus.TrialActive:
                        statusLabel = "Trial";
                        break;
                    case AppLicensing.LicenseStatus.Licensed:
                        statusLabel = chemotaxisTrial ? "Trial" : "Licensed";
                        break;
                    case AppLicensing.LicenseStatus.Expired:
                    case AppLicensing.LicenseStatus.TrialExpired:
                        statusLabel = "Expired";
                        break;
                    case AppLicensing.LicenseStatus.Uninitialized:
                    case AppLicensing.LicenseStatus.NoLicense:
                        statusLabel = "Not activated";
                        break;
                    case AppLicensing.LicenseStatus.NetworkError:
                        statusLabel = "Server Unreachable";
                        break;
                    case AppLicensing.LicenseStatus.Invalid:
                    case AppLicensing.LicenseStatus.Tampered:
                    case AppLicensing.LicenseStatus.LicenseInvalid:
                        statusLabel = "Invalid";
                        break;
                    case AppLicensing.LicenseStatus.Revoked:
                        statusLabel = "Revoked";
                        break;
                    default:
                        statusLabel = info.Status.ToString();
                        break;
                }

                // An unlimited license reads "Licensed". Otherwise the remaining units across the
                // priority keys decide: 25 left gives "Licensed", 0 gives "No usage remaining",
                // and no figure at all keeps "Unlicensed".
                string usageSummary = "Unlicensed";
                if (info.IsUnlimited)
                {
                    usageSummary = "Licensed";
                }
                else
                {
                    var quotaUnits = LicensingGateEvaluator.GetRemainingUsage(info, _licenseUsagePriority);
                    if (quotaUnits.HasValue && quotaUnits.Value > 0)
                    {
                        usageSummary = "Licensed";
                    }
                    else if (quotaUnits.HasValue && quotaUnits.Value <= 0)
                    {
                        usageSummary = "No usage remaining";
                    }
                }

                var tooltipLines = new List<string>();
                if (!string.IsNullOrWhiteSpace(info.Description))
                    tooltipLines.Add(info.Description);
                // Expiry is listed only when it is later than MinValue. An empty list leaves the
                // banner with no tooltip.
                if (info.ExpiresAtUtc > DateTimeOffset.MinValue)
                    tooltipLines.Add($"Expires: {info.ExpiresAtUtc.ToLocalTime().ToString("g", CultureInfo.CurrentCulture)}");
                if (!string.IsNullOrWhiteSpace(info.Message))
                    tooltipLines.Add(info.Message);

                var tooltip = tooltipLines.Count > 0 ? string.Join(Environment.NewLine, tooltipLines) : null;

                if (LicenseStatusBanner != null)
                {
                    LicenseStatusBanner.Text = $"License: {statusLabel} - {usageSummary}";
                    LicenseStatusBanner.ToolTip = tooltip;
                }

                _isLicenseEligible = LicensingGateEvaluator.IsLicenseEligible(info);
                UpdateStartButtonState();
            });
        }

        /// <summary>
        /// Decides whether Start is enabled by combining run state, output folder, assay, frame
        /// interval, input and licensing. The reasons for a disabled button go to its tooltip and
        /// to the error status box.
        /// </summary>
        private void UpdateStartButtonState()
        {
            bool notRunning = !_isAnalysisRunning;
            bool hasOutput = !string.IsNullOrEmpty(_outputRoot);
            bool validAssayType = false;
            var assayType = vellefen.AssayType.Unknown;

            if (AssayTypeComboBox?.SelectedItem is ComboBoxItem selectedItem)
            {
                string? tag = selectedItem.Tag?.ToString();
                if (Enum.TryParse(tag, out vellefen.AssayType parsedType))
                {
                    validAssayType = parsedType != vellefen.AssayType.Unknown;
                    assayType = parsedType;
                }
            }

            // Validate frame capture time
            bool validFrameInterval = true;
            string? frameIntervalError = string.Empty;
            // The frame interval is checked only in time-lapse mode, where it must be present and
            // parse as a number greater than zero.
            if (!_isEndPointMode)
            {
                var frameIntervalText = FrameCaptureTimeTextBox?.Text;
                if (string.IsNullOrWhiteSpace(frameIntervalText))
                {
                    validFrameInterval = false;
                    frameIntervalError = "Frame interval required for Time-Lapse mode";
                }
                else if (!double.TryParse(frameIntervalText, out double frameInterval) || frameInterval <= 0)
                {
                    validFrameInterval = false;
                    frameIntervalError = "Frame interval must be a positive number";
                }
                else if (GetSecondsPerFrame() <= 0)
                {
                    validFrameInterval = false;
                    frameIntervalError = "Frame interval must be greater than 0 seconds";
                }
            }

            // Validate input selection
            bool hasInput = _wellMap != null && _wellMap.Count > 0;
            // The image total comes from the well map's file lists, not from the positions grid.
            int totalImages = 0;
            if (_wellMap != null)
            {
                foreach (var well in _wellMap.Values)
                {
                    totalImages += well.Files.Count;
                }
            }

            bool hasEnoughUsage = true;
            string usageError = string.Empty;
            // The license condition starts from eligibility and can only be raised to true below.
            // That happens if the selected assay's feature has capacity, or if any feature has
            // capacity and the gate allows assay selection. These checks and the usage checks run
            // only with license info and at least one image.
            bool licenseOkForAssay = _isLicenseEligible;
            if (_currentLicenseInfo != null && totalImages > 0)
            {
                // Check for trial mode
                bool inTrial = _currentLicenseInfo.Features != null &&
                               _currentLicenseInfo.Features.TryGetValue("trial", out var trialVal) &&
                               trialVal is bool tVal && tVal;

                // Allow the run when the selected assay still has capacity
                var selectedFeatureKey = ResolveLicenseFeatureKey(assayType);
                if (!string.IsNullOrWhiteSpace(selectedFeatureKey) && AppLicensing.HasAnyCapacityForFeature(selectedFeatureKey!))
                {
                    licenseOkForAssay = true;
                }

                // If user has any enabled assays available, allow them to proceed
                // and see the server's restriction message
                bool hasAnyAssayAvailable = AssayTypes.All.Any(feature => AppLicensing.HasAnyCapacityForFeature(feature));
                if (hasAnyAssayAvailable && LicensingGateEvaluator.CanSelectAssay(_currentLicenseInfo))
                {
                    licenseOkForAssay = true;
                }

                // Check if selected assay is licensed (Angiogenesis A or B)
                bool iseLicensedAssay = assayType == vellefen.AssayType.AngiogenesisTubeFormation || assayType == vellefen.AssayType.WoundHealing;
                bool isCmcAssay = assayType == vellefen.AssayType.CellMigration;

                // Trial runs of angiogenesis or wound healing must fit within the remaining units.
                // Example: 200 images with 150 units left fails with "Need 200 images but only 150
                // trial units remaining."; with no remaining figure the run is allowed.
                if (inTrial && iseLicensedAssay)
                {
                    var remainingUsage = LicensingGateEvaluator.GetRemainingUsage(_currentLicenseInfo!, _licenseUsagePriority);
                    if (remainingUsage.HasValue && totalImages > remainingUsage.Value)
                    {
                        hasEnoughUsage = false;
                        usageError = $"Need {totalImages} images but only {remainingUsage.Value} trial units remaining.";
                    }
                    else
                    {
                        hasEnoughUsage = true;
                    }
                }
                // CMC (Cell Migration Chemotaxis) trial restrictions:
                // - Per-run: maximum 150 frames per input selection/run
                // - Cumulative: trial has a finite usage budget consumed per frame (units)
                else if (inTrial && isCmcAssay)
                {
                    // Per-run (per-well) trial limit: ensure no single selected sequence exceeds the allowed frames
                    var maxFramesPerRun = 150; // assay-specific policy
                    // Only CellMigration enters this branch; Chemotaxis shares the feature key but
                    // is judged by the general branch below. A position with more than 150 images
                    // blocks the run, and the first such position is named in the message and the
                    // status log.
                    bool anyPositionExceedsRunLimit = false;
                    string offendingPositionName = string.Empty;
                    int offendingCount = 0;
                    if (PositionsSummary != null && PositionsSummary.Count > 0)
                    {
                        foreach (var pos in PositionsSummary)
                        {
                            if (pos.ImageCount > maxFramesPerRun)
                            {
                                anyPositionExceedsRunLimit = true;
                                offendingPositionName = pos.PositionName ?? string.Empty;
                                offendingCount = pos.ImageCount;
                                break;
                            }
                        }
                    }

                    if (anyPositionExceedsRunLimit)
                    {
                        hasEnoughUsage = false;
                        var who = string.IsNullOrWhiteSpace(offendingPositionName) ? "A selected position" : $"Position '{offendingPositionName}'";
                        usageError = $"{who} has {offendingCount} frames; CMC trials are limited to {maxFramesPerRun} frames per run. Reduce the number of frames or upgrade to a full CMC license.";
                        AddStatusUpdate(usageError);
                    }
                    else
                    {
                        // Cumulative trial quota: require remaining CMC trial units be positive
                        var cmcTrialUnits = AppLicensing.GetTrialUnitsFromLedgerByFeature("Cell_Migration_Chemotaxis_Version_1_0");
                        // Ledger units at or below zero block the run, while a missing figure
                        // allows it.
                        if (cmcTrialUnits.HasValue && cmcTrialUnits.Value <= 0)
                        {
                            hasEnoughUsage = false;
                            usageError = "CMC trial usage is exhausted. No trial runs remain. Upgrade to a full CMC license to continue analysis.";
                            AddStatusUpdate(usageError);
                        }
                        else
                        {
                            hasEnoughUsage = true;
                        }
                    }
                }
                else
                {
                    // All other cases ask LicensingGateEvaluator whether the total fits. Its
                    // warning is shown only when it refuses.
                    var usageDecision = LicensingGateEvaluator.EvaluateUsageRequest(
                        _currentLicenseInfo,
                        _licenseUsagePriority,
                        totalImages);
                    hasEnoughUsage = usageDecision.HasEnough;
                    if (!usageDecision.HasEnough && !string.IsNullOrEmpty(usageDecision.Warning))
                    {
                        usageError = usageDecision.Warning!;
                    }
                }
            }

            // Enable button only when ALL conditions are met
            bool canRun = notRunning && hasOutput && validAssayType && validFrameInterval && hasInput && licenseOkForAssay && hasEnoughUsage;

            try
            {
                // When this environment variable equals "1", every evaluation writes all the
                // conditions to the status log and the console. Any exception from this logging is
                // ignored.
                if (string.Equals(Environment.GetEnvironmentVariable("VELLEFEN_LICENSE_OFFLINE_TEST"), "1", StringComparison.OrdinalIgnoreCase))
                {
                    var dbg = $"[LicenseDebug] analysisNotRunning={notRunning}, hasOutputFolder={hasOutput}, hasValidAssayType={validAssayType}, hasValidFrameInterval={validFrameInterval}, hasInput={hasInput}, licenseOkForAssay={licenseOkForAssay}, hasEnoughUsage={hasEnoughUsage}, totalImages={totalImages}, PositionsSummary.Count={PositionsSummary?.Count ?? 0}, _wellMap.Count={_wellMap?.Count ?? 0}, canRun={canRun}";
                    AddStatusUpdate(dbg);
                    Console.WriteLine(dbg);
                }
            }
            catch { }
            CanStartAnalysis = canRun;
            
            // Update tooltip to show what's preventing the button from being enabled
            if (StartAnalyzingButton != null)
            {
                // A reason is collected for each failed condition except a running analysis, which
                // disables Start without a listed reason. Writing the reasons replaces the error
                // status text, including messages that ShowErrorMessage accumulated.
                var reasons = new List<string>();
                if (!hasOutput) reasons.Add("Select an output folder.");
                if (!validAssayType) reasons.Add("Select a valid assay type.");
                if (!validFrameInterval && !string.IsNullOrEmpty(frameIntervalError)) reasons.Add(frameIntervalError);
                if (!hasInput) reasons.Add("Select at least one well/input before starting analysis.");
                if (!licenseOkForAssay) reasons.Add("Activate a license or ensure usage remains for this assay.");
                if (!string.IsNullOrEmpty(usageError)) reasons.Add(usageError);
                
                UpdateErrorStatus(reasons);
                if (canRun)
                {
                    StartAnalyzingButton.ToolTip = null;
                }
                else
                {
                    string? tip = null;
                    if (reasons.Count > 0)
                    {
                        tip = string.Join(Environment.NewLine, reasons);
                    }
                    StartAnalyzingButton.ToolTip = tip;
                }
            }
        }

        /// <summary>
        /// Joins the reasons with " | " and replaces the box text; an empty list clears it.
        /// </summary>
        private void UpdateErrorStatus(List<string> errors)
        {
            if (ErrorStatusTextBox == null)
                return;

            if (errors.Count > 0)
            {
                ErrorStatusTextBox.Text = string.Join(" | ", errors);
            }
            else
            {
                ErrorStatusTextBox.Text = string.Empty;
            }
        }

        /// <summary>
        /// Prepends the timestamped message so the newest comes first. It then shows a modal dialog
        /// unless automation is enabled.
        /// </summary>
        private void ShowErrorMessage(string message, string title = "Error")
        {
            // Update in error status box with timestamp (accumulate - don't replace)
            if (ErrorStatusTextBox != null)
            {
                string timestamp = DateTime.Now.ToString("HH:mm:ss");
                string newError = $"[{timestamp}] {message}";
                
                // Accumulate errors by prepending to existing text
                if (!string.IsNullOrEmpty(ErrorStatusTextBox.Text))
                {
                    ErrorStatusTextBox.Text = $"{newError} | {ErrorStatusTextBox.Text}";
                }
                else
                {
                    ErrorStatusTextBox.Text = newError;
                }
            }
            
            if (!AutomationInputQueue.IsAutomationEnabled)
            {
                MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Works like ShowErrorMessage but shows a warning icon.
        /// </summary>
        private void ShowWarningMessage(string message, string title = "Warning")
        {
            // Update in error status box with timestamp (accumulate - don't replace)
            if (ErrorStatusTextBox != null)
            {
                string timestamp = DateTime.Now.ToString("HH:mm:ss");
                string newError = $"[{timestamp}] {message}";
                
                // Accumulate errors by prepending to existing text
                if (!string.IsNullOrEmpty(ErrorStatusTextBox.Text))
                {
                    ErrorStatusTextBox.Text = $"{newError} | {ErrorStatusTextBox.Text}";
                }
                else
                {
                    ErrorStatusTextBox.Text = newError;
                }
            }
            
            if (!AutomationInputQueue.IsAutomationEnabled)
            {
                MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private int? GetRemainingUsageForCurrentAssay()
        {
            return LicensingGateEvaluator.GetRemainingUsage(_currentLicenseInfo, _licenseUsagePriority);
        }

        /// <summary>
        /// Stops CPU sampling and releases the performance counter when the window closes.
        /// </summary>
        private void MainWindow_Closed(object? sender, EventArgs e)
        {
            _cpuTimer?.Stop();
            _cpuCounter?.Dispose();
        }
    }
}
