/*
 * Lets the user pick a movie, a folder of images or image files, passes that choice to the
 * position discovery service, and shows the positions it finds in a grid with a license-usage
 * summary. The caller then accepts or cancels. The input mode fixed in the constructor decides
 * both the instruction text and whether the select button opens a folder browser or a file dialog.
 * Both selection paths end in ApplyDiscoveryResult, which refills the shared positions collection
 * bound to the grid and then reruns the summary and license check. Automation queues are checked
 * before any dialog opens, so scripted runs skip the prompt.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Microsoft.Win32;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using WpfApp1.Services;
using WpfApp1.Services.Automation;

namespace vellefen
{
    public partial class PositionsReviewWindow : Window
    {
        /// <summary>
        /// Discovery backend: called synchronously on the UI thread for folders and on a
        /// thread-pool task for file lists.
        /// </summary>
        private readonly IPositionDiscoveryService _positionDiscoveryService;
        /// <summary>
        /// Together with _inputType this picks the instructions, the button label and which kind of
        /// dialog a click opens.
        /// </summary>
        private readonly bool _isSingleWell;
        /// <summary>
        /// Compared against the literal strings MovieFile, FolderOfImages and SingleImage. Any
        /// other value leaves the instructions empty, labels the button Select Folder, and still
        /// sends clicks to the file dialog.
        /// </summary>
        private readonly string _inputType;
        private readonly bool _isEndPointMode;
        /// <summary>
        /// Passed unchanged as the OpenFileDialog filter and not used on the folder path.
        /// </summary>
        private readonly string _fileFilter;
        /// <summary>
        /// Null skips the capacity check entirely and leaves Confirm enabled whenever there is
        /// something to process.
        /// </summary>
        private readonly AppLicensing.LicenseInfo? _licenseInfo;
        /// <summary>
        /// Key into the license usage table and the ledger; null or empty also skips the capacity
        /// check.
        /// </summary>
        private readonly string? _assayFeatureKey;
        /// <summary>
        /// Bound as the grid's ItemsSource. When the caller passes existing positions this is that
        /// same collection, so clearing and refilling it here also changes the caller's list.
        /// </summary>
        private ObservableCollection<PositionSummary> _positions;
        /// <summary>
        /// Set only when a discovery finishes. It stays null if the window opened with existing
        /// positions and the user never selects again.
        /// </summary>
        public PositionDiscoveryResult? DiscoveryResult { get; private set; }

        public PositionsReviewWindow(IPositionDiscoveryService positionDiscoveryService, bool isSingleWell, string inputType, bool isEndPointMode, string fileFilter, ObservableCollection<PositionSummary>? existingPositions = null, AppLicensing.LicenseInfo? licenseInfo = null, string? assayFeatureKey = null)
        {
            InitializeComponent();
            _positionDiscoveryService = positionDiscoveryService;
            _isSingleWell = isSingleWell;
            _inputType = inputType;
            _isEndPointMode = isEndPointMode;
            _fileFilter = fileFilter;
            _licenseInfo = licenseInfo;
            _assayFeatureKey = assayFeatureKey;
            _positions = existingPositions ?? new ObservableCollection<PositionSummary>();
            PositionsDataGrid.ItemsSource = _positions;

            // Runs after the fields are assigned because it reads _inputType and _isSingleWell.
            UpdateInstructionsAndButtonText();

            // Existing positions go straight to the review layout. Otherwise the grid and summary
            // keep their initial markup state until a selection is made.
            if (existingPositions != null && existingPositions.Count > 0)
            {
                ShowDiscoveredPositions();
            }
        }

        /// <summary>
        /// Picks the prompt, a text tree of the expected layout and the button label from the input
        /// mode. For example, FolderOfImages in multi-well mode shows a parent folder that holds
        /// one subfolder per position.
        /// </summary>
        private void UpdateInstructionsAndButtonText()
        {
            string instruction = "";
            string asciiDiagram = "";
            string buttonText = "Select Folder";

            if (_inputType == "MovieFile")
            {
                if (_isSingleWell)
                {
                    instruction = "Before you proceed: Please select the movie file that contains your time-lapse recording.";
                    asciiDiagram = "├── SingleMovie/a.mp4";
                    buttonText = "Select Movie";
                }
                else
                {
                    instruction = "Before you proceed: Please be sure to organize your movie files into a single folder that contains only your movie files. Then select the folder that contains the movies.";
                    asciiDiagram = "├── Parent_Folder/m1.mp4, m2.mp4, ...";
                    buttonText = "Select Folder";
                }
            }
            else if (_inputType == "FolderOfImages")
            {
                if (_isSingleWell)
                {
                    instruction = "Before you proceed: Please be sure to organize your time-lapse images into a folder. Then select the parent folder. The images should be named such that an alpha-numeric sort results in the proper time-sequence.";
                    asciiDiagram = "├── SingleFolder/frame_000000.jpg, frame_000001.jpg, ...";
                    buttonText = "Select Folder";
                }
                else
                {
                    instruction = "Before you proceed: Please be sure to organize your time-lapse images into folders. Place all your position folders into a single parent folder. Then select the parent folder. The images should be named such that an alpha-numeric sort results in the proper time-sequence.";
                    asciiDiagram = "├── Parent_Folder/\n│   ├── m1/frame_000000.jpg, frame_000001.jpg, ...\n│   └── m2/frame_000000.jpg, frame_000001.jpg, ...";
                    buttonText = "Select Folder";
                }
            }
            else if (_inputType == "SingleImage")
            {
                if (_isSingleWell)
                {
                    instruction = "Before you proceed: Please select the image file that contains your assay.";
                    asciiDiagram = "├── single_input.jpg";
                    buttonText = "Select Image";
                }
                else
                {
                    instruction = "Before you proceed: Please select the image files for your multi-well assay. Each image should represent one well.";
                    asciiDiagram = "├── multi_A.jpg, multi_B.jpg, ...";
                    buttonText = "Select Images";
                }
            }

            InstructionTextBlock.Text = instruction;
            AsciiDiagramTextBlock.Text = asciiDiagram;
            SelectFolderButton.Content = buttonText;
        }

        private async void SelectFolderButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                // Folder browsing covers image folders and multi-well movies. A single movie and
                // both SingleImage cases use the file dialog.
                if (_inputType == "FolderOfImages" || (_inputType == "MovieFile" && !_isSingleWell))
                {
                    // Folder selection
                    if (AutomationInputQueue.TryDequeueFolderSelection(out string? automationFolder))
                    {
                        // A queued automation folder bypasses the dialog. The call is synchronous,
                        // so nothing is awaited here.
                        HandleFolderSelectionAsync(automationFolder);
                        return;
                    }

                    // The WinForms folder dialog is IDisposable, hence the using block; the Win32
                    // OpenFileDialog below is not.
                    using (var dialog = new System.Windows.Forms.FolderBrowserDialog())
                    {
                        if (_inputType == "MovieFile")
                        {
                            dialog.Description = "Select folder containing movie files";
                        }
                        else
                        {
                            dialog.Description = "Select folder containing images";
                        }
                        dialog.ShowNewFolderButton = false;

                        if (dialog.ShowDialog() == System.Windows.Forms.DialogResult.OK)
                        {
                            HandleFolderSelectionAsync(dialog.SelectedPath);
                        }
                    }
                }
                else
                {
                    // File selection
                    if (AutomationInputQueue.TryDequeueFileSelection(out string[]? automationFiles))
                    {
                        // Automation files are used as given, without the existence checks the
                        // dialog would apply.
                        await HandleFileSelectionAsync(automationFiles);
                        return;
                    }

                    // Multiselect is on in every file mode, including single-well, so the list
                    // passed on may hold several paths even when one is expected.
                    var dialog = new OpenFileDialog
                    {
                        Filter = _fileFilter,
                        CheckFileExists = true,
                        CheckPathExists = true,
                        Multiselect = true,
                        Title = _inputType == "MovieFile" ? "Select one or more movie files" : "Select an image file"
                    };

                    if (dialog.ShowDialog() == true)
                    {
                        await HandleFileSelectionAsync(dialog.FileNames);
                    }
                }
            }
            catch (Exception ex)
            {
                // Only errors raised outside the two handlers reach this box, such as those from
                // the dialogs or the automation queue, because both handlers show their own
                // warnings.
                MessageBox.Show(ex.Message, "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Runs folder discovery synchronously on the UI thread. Blank paths are ignored, and any
        /// exception becomes a warning that leaves the current positions untouched.
        /// </summary>
        private void HandleFolderSelectionAsync(string selectedPath)
        {
            if (string.IsNullOrWhiteSpace(selectedPath)) return;

            try
            {
                var result = _positionDiscoveryService.DiscoverFromFolder(selectedPath, _isSingleWell, _inputType, _isEndPointMode);
                ApplyDiscoveryResult(result);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        private async Task HandleFileSelectionAsync(IEnumerable<string> files)
        {
            if (files == null) return;
            try
            {
                // The list is built before Task.Run so the background task works on a fixed copy
                // instead of enumerating the caller's sequence off the UI thread.
                var fileList = files.ToList();
                var result = await Task.Run(() => _positionDiscoveryService.DiscoverFromFiles(fileList, _isSingleWell, _isEndPointMode));
                // After the await, execution resumes on the UI thread, so the bound collection is
                // changed there.
                ApplyDiscoveryResult(result);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "Validation Error", MessageBoxButton.OK, MessageBoxImage.Warning);
            }
        }

        /// <summary>
        /// Replaces the contents rather than appending, so a second selection discards the earlier
        /// positions. Items go into the same collection instance, so the grid binding stays
        /// attached.
        /// </summary>
        private void ApplyDiscoveryResult(PositionDiscoveryResult result)
        {
            DiscoveryResult = result;
            _positions.Clear();
            foreach (var p in result.Positions)
            {
                _positions.Add(p);
            }
            ShowDiscoveredPositions();
        }

        /// <summary>
        /// Shared by the constructor and every discovery. The license check is rerun each time
        /// because the count it depends on may have changed.
        /// </summary>
        private void ShowDiscoveredPositions()
        {
            HeaderTextBlock.Text = "Review Discovered Positions";
            PositionsHeaderTextBlock.Visibility = Visibility.Visible;
            PositionsDataGrid.Visibility = Visibility.Visible;
            SummaryPanel.Visibility = Visibility.Visible;
            PositionCountText.Text = _positions.Count.ToString();
            
            // Check license capacity
            UpdateLicenseUsageDisplay();
        }

        /// <summary>
        /// The unit depends on the feature: position-billed features count rows, and others sum
        /// ImageCount across positions. With three positions of 10, 12 and 8 images, an
        /// image-billed feature uses 30 while a position-billed one uses 3.
        /// </summary>
        private void UpdateLicenseUsageDisplay()
        {
            int imageCount;
            string unit;
            if (string.Equals(AppLicensing.GetUnitTypeForFeature(_assayFeatureKey), "position", StringComparison.OrdinalIgnoreCase))
            {
                imageCount = _positions.Count;
                unit = imageCount == 1 ? "position" : "positions";
            }
            else
            {
                imageCount = _positions.Sum(p => p.ImageCount);
                unit = imageCount == 1 ? "image" : "images";
            }

            // A zero total disables Confirm, so the caller cannot accept an empty selection.
            if (imageCount <= 0)
            {
                // Hide license usage display if no images
                LicenseUsageTextBlock.Visibility = Visibility.Collapsed;
                ConfirmButton.IsEnabled = false;
                return;
            }

            // Check license capacity if we have license info and an assay feature key
            if (_licenseInfo == null || string.IsNullOrEmpty(_assayFeatureKey))
            {
                // No license info available - allow proceed but don't check
                LicenseUsageTextBlock.Visibility = Visibility.Collapsed;
                ConfirmButton.IsEnabled = true;
                return;
            }

            // Check if unlimited
            bool isUnlimited = _licenseInfo.IsUnlimited;

            // Unlimited licenses show the count but never compare it with a remaining balance.
            if (isUnlimited)
            {
                LicenseUsageTextBlock.Text = $"📊 License Usage: {imageCount:N0} {unit} will be processed (Unlimited license - no usage will be deducted)";
                LicenseUsageTextBlock.Visibility = Visibility.Visible;
                ConfirmButton.IsEnabled = true;
                return;
            }

            // Get remaining usage from the assay-specific feature key only.
            int? remaining = null;
            // The license's own table supplies a first figure, looked up only under the assay key.
            if (_licenseInfo.UsageRemaining != null && _licenseInfo.UsageRemaining.TryGetValue(_assayFeatureKey, out int featureRemaining))
            {
                remaining = featureRemaining;
            }

            // A ledger value, when present, replaces the license figure: 50 remaining in the
            // license and 20 in the ledger is treated as 20.
            int? ledgerRemaining = AppLicensing.GetRemainingUsageFromLedger(_assayFeatureKey);
            if (ledgerRemaining != null)
            {
                remaining = ledgerRemaining.Value;
            }

            // With 20 remaining and a count of 30, this branch shows the shortfall message.
            if (remaining != null && imageCount > remaining.Value)
            {
                // Overage - will be blocked
                LicenseUsageTextBlock.Text = $"⚠️ License Warning: {imageCount:N0} {unit} required but only {remaining.Value:N0} remaining. The Start button will be disabled until you reduce {unit} or purchase additional licenses.";
                LicenseUsageTextBlock.Visibility = Visibility.Visible;
                ConfirmButton.IsEnabled = true;
            }
            else if (remaining != null)
            {
                // Here the count never exceeds remaining, so with 20 remaining and 12 needed the
                // text shows 8 left afterwards.
                int afterUsage = Math.Max(0, remaining.Value - imageCount);
                LicenseUsageTextBlock.Text = $"📊 License Usage: {imageCount:N0} {unit} will be processed. You have {remaining.Value:N0} {unit} remaining. After this analysis, you will have {afterUsage:N0} {unit} remaining.";
                LicenseUsageTextBlock.Visibility = Visibility.Visible;
                ConfirmButton.IsEnabled = true;
            }
            else
            {
                // Neither source gave a figure, so only the count is shown.
                LicenseUsageTextBlock.Text = $"📊 License Usage: {imageCount:N0} {unit} will be processed.";
                LicenseUsageTextBlock.Visibility = Visibility.Visible;
                ConfirmButton.IsEnabled = true;
            }
        }

        private void ConfirmButton_Click(object sender, RoutedEventArgs e)
        {
            // Setting DialogResult on a window shown with ShowDialog ends the dialog, and the
            // caller then reads DiscoveryResult.
            DialogResult = true;
            Close();
        }

        private void CancelButton_Click(object sender, RoutedEventArgs e)
        {
            DialogResult = false;
            Close();
        }
    }
}
