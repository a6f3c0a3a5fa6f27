/*
 * Drives a WPF licensing panel that shows the current license state, collects and stores the
 * user's contact details, lists trial and purchasable products, and runs activation, trial and
 * checkout flows through the static vellefen.AppLicensing API. The constructor first fills the
 * user fields from the saved LicenseUserProfile, then starts a license check whose result feeds
 * UpdateLicenseDisplay, PopulateUserInfoFromLicense and the ledger grid; the Loaded handler then
 * builds the product cards and may start a guided tour. Text changes routed to TextBox_TextChanged
 * re-validate the user fields and save them to the profile, except while _suppressProfileSync is
 * set during fills done by code. License changes go outward through LicenseStatusUpdated and, when
 * Owner is a MainWindow, through its HandleLicenseInfoUpdate callback.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using vellefen;
using MessageBox = System.Windows.MessageBox;

namespace WpfApp1
{
    public partial class LicensingView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Explicit host window for dialogs and the tour; when it is a MainWindow, status log
        /// lines, license callbacks and the post-activation tutorial go through it. When it is
        /// null, ResolveOwnerWindow falls back to the window that contains the view.
        /// </summary>
        public System.Windows.Window Owner { get; set; }
        /// <summary>
        /// Raised by RequestClose, from the close button or after a successful activation with a
        /// MainWindow owner; the host decides how to hide the view.
        /// </summary>
        public event System.EventHandler CloseRequested;
        /// <summary>
        /// Raised by NotifyLicenseStatusUpdated with the latest non-null license info, before the
        /// MainWindow callback runs; ApplyExternalLicenseInfo does not raise it.
        /// </summary>
        internal event System.EventHandler<vellefen.AppLicensing.LicenseInfo> LicenseStatusUpdated;
        
        /// <summary>
        /// Last license info from a status check, an activation or ApplyExternalLicenseInfo; it
        /// stays null until the first check completes, which LicensingView_Loaded and
        /// NotifyLicenseStatusUpdated both tolerate.
        /// </summary>
        private vellefen.AppLicensing.LicenseInfo _currentLicenseInfo;
        /// <summary>
        /// Loaded by the field initializer, which runs before the constructor body, so it already
        /// exists when FillEmptyFieldsFromProfile runs; PersistUserProfile writes back into this
        /// same instance.
        /// </summary>
        private readonly vellefen.LicenseUserProfile _userProfile = vellefen.LicenseUserProfile.Load();
        /// <summary>
        /// Holds the tour built by StartLicensingTutorial; each start replaces it with a new
        /// manager.
        /// </summary>
        private TutorialManager _tutorialManager;
        /// <summary>
        /// While true, PersistUserProfile returns without saving. Code that fills several boxes
        /// sets it, because each assignment fires TextChanged or Checked handlers that would
        /// otherwise save a mix of old and new values partway through.
        /// </summary>
        private bool _suppressProfileSync;
        /// <summary>
        /// True while RefreshStatusButton_Click awaits a check, so repeated clicks do not start
        /// overlapping checks.
        /// </summary>
        private bool _isRefreshing;

        public bool ShowCloseButton
        {
            // Reports true only for Visible; Hidden and Collapsed both read as false.
            get => CloseButton.Visibility == Visibility.Visible;
            // False uses Collapsed rather than Hidden, so the button gives up its layout space.
            set => CloseButton.Visibility = value ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// Raises the CloseRequested event to signal the parent to hide this view.
        /// </summary>
        private void RequestClose()
        {
            // Does nothing when no handler is attached.
            CloseRequested?.Invoke(this, EventArgs.Empty);
        }

        /// <summary>
        /// Resolves the owner window to use for dialogs, falling back to the window
        /// that owns this visual when the explicit Owner property has not been set.
        /// </summary>
        private System.Windows.Window ResolveOwnerWindow()
        {
            // Window.GetWindow returns null when the view is not yet inside a window, so callers
            // must handle null, as ExportLicenseDataButton_Click and StartLicensingTutorial do.
            return Owner ?? System.Windows.Window.GetWindow(this);
        }

        public LicensingView()
        {
            InitializeComponent();
            // Profile values go in before the license check; PopulateUserInfoFromLicense later
            // overwrites only the boxes for which the license carries a non-blank value.
            FillEmptyFieldsFromProfile();
            InitializeVersionInfo();
            // Not awaited: the check runs up to its first await and finishes later on the UI
            // thread, after UpdateUserInfoStatus and the first ledger refresh below have already
            // run.
            CheckLicenseStatusAsync();
            UpdateUserInfoStatus();
            RefreshLicenseLedger();
            // Product loading and the tour wait for Loaded rather than the constructor.
            this.Loaded += LicensingView_Loaded;
        }

        /// <summary>
        /// Puts a key into the entry box. With autoActivate it raises the Activate button's Click
        /// event, so ActivateLicenseButton_Click runs the full activation; otherwise it only moves
        /// focus to that button. A null or empty key is ignored and the box stays as it was.
        /// </summary>
        public void SetLicenseKey(string licenseKey, bool autoActivate = false)
        {
            if (!string.IsNullOrEmpty(licenseKey))
            {
                LicenseKeyTextBox.Text = licenseKey;

                if (autoActivate)
                {
                    // Auto-activate the license
                    ActivateLicenseButton.RaiseEvent(new RoutedEventArgs(System.Windows.Controls.Primitives.ButtonBase.ClickEvent));
                }
                else
                {
                    // Just highlight the license key input
                    ActivateLicenseButton.Focus();
                }
            }
        }

        /// <summary>
        /// Async void because it is an event handler; an exception escaping LoadProductsAsync would
        /// not reach any caller, but that method catches its own errors.
        /// </summary>
        private async void LicensingView_Loaded(object sender, RoutedEventArgs e)
        {
            // Product cards are built before the tour, whose last step points at
            // PurchaseOptionsPanel, which this load reveals when products exist.
            await LoadProductsAsync();
            
            // Wait a bit for layout to complete before starting tour
            await Task.Delay(500);
            
            // Auto-start tutorial if needed
            if (_currentLicenseInfo?.Status == vellefen.AppLicensing.LicenseStatus.NoLicense)
            {
                // Only NoLicense starts the tour. If the check started in the constructor has not
                // finished by now, _currentLicenseInfo is still null, the comparison is false and
                // no tour starts.
                StartLicensingTutorial();
            }
        }

        private void InitializeVersionInfo()
        {
            try
            {
                // Reads the executing assembly's version; a null Version gives "Unknown" here, and
                // any exception gives the same text in the catch.
                Version version = Assembly.GetExecutingAssembly().GetName().Version;
                VersionTextBlock.Text = "Version: " + (version?.ToString() ?? "Unknown");
            }
            catch
            {
                VersionTextBlock.Text = "Version: Unknown";
            }
        }

        /// <summary>
        /// Refreshes the license status display. Call this after a license has been activated from outside this view.
        /// </summary>
        public System.Threading.Tasks.Task RefreshLicenseStatusAsync()
        {
            // Returns the task of the full check, so callers that await it also wait for the
            // display update, the ledger refresh and the outward notification.
            return CheckLicenseStatusAsync();
        }

        /// <summary>
        /// Full refresh path: it asks AppLicensing.CheckAsync for the status, then updates the
        /// display, user fields and ledger, then notifies listeners, in that order. An exception at
        /// any step replaces the status text with an error and shows the exception message in the
        /// details line; _currentLicenseInfo keeps whatever value was last assigned.
        /// </summary>
        private async System.Threading.Tasks.Task CheckLicenseStatusAsync()
        {
            try
            {
                LicenseStatusTextBlock.Text = "Checking license status...";

                // Check license status directly
                _currentLicenseInfo = await vellefen.AppLicensing.CheckAsync();
                (Owner as MainWindow)?.AddStatusUpdate($"[LicensingTab] License status: {_currentLicenseInfo.Status}");

                // Update display
                UpdateLicenseDisplay(_currentLicenseInfo);
                // Fills the user boxes from the license and saves them to the profile when the
                // license carries any contact values.
                PopulateUserInfoFromLicense(_currentLicenseInfo);
                RefreshLicenseLedger();

                // Notify MainWindow of license status update
                NotifyLicenseStatusUpdated();
            }
            catch (Exception ex)
            {
                LicenseStatusTextBlock.Text = "Error checking license status";
                LicenseDetailsTextBlock.Text = ex.Message;
            }
        }

        /// <summary>
        /// Applies license info obtained elsewhere. It updates the display and user fields but,
        /// unlike CheckLicenseStatusAsync, raises no LicenseStatusUpdated, makes no MainWindow
        /// callback and leaves the ledger as it is. info must not be null, because
        /// UpdateLicenseDisplay reads its Status.
        /// </summary>
        internal void ApplyExternalLicenseInfo(vellefen.AppLicensing.LicenseInfo info)
        {
            _currentLicenseInfo = info;
            UpdateLicenseDisplay(info);
            PopulateUserInfoFromLicense(info);
        }

        private void NotifyLicenseStatusUpdated()
        {
            // Listeners never receive null, so nothing happens before a first successful check.
            if (_currentLicenseInfo == null)
            {
                return;
            }

            // The event fires first; the MainWindow callback and the extra ledger refresh follow
            // only when Owner is a MainWindow.
            LicenseStatusUpdated?.Invoke(this, _currentLicenseInfo);

            if (Owner is MainWindow mainWindow)
            {
                mainWindow.HandleLicenseInfoUpdate(_currentLicenseInfo, this);
                // Reads the ledger again after the MainWindow callback returns, so the grid shows
                // the ledger as it stands at that point.
                RefreshLicenseLedger();
            }
        }

        private void RefreshLicenseLedger()
        {
            try
            {
                if (LicenseLedgerGrid == null)
                {
                    return;
                }

                // Replaces ItemsSource with the full list of current entries; if reading fails,
                // the catch keeps the previous list.
                var entries = vellefen.AppLicensing.GetLicenseLedgerEntries();
                LicenseLedgerGrid.ItemsSource = entries;
            }
            catch
            {
                // Non-critical: leave ledger as-is if there is an error reading it.
            }
        }

        /// <summary>
        /// Copies name, email, country code and phone from a license into the text boxes. Each box
        /// is written only when the license value is non-blank, so a blank license field keeps what
        /// the user or profile had. The writes happen with _suppressProfileSync set; the profile is
        /// then saved once if anything changed, boxes still empty are refilled from the profile,
        /// and the status line is recomputed.
        /// </summary>
        private void PopulateUserInfoFromLicense(vellefen.AppLicensing.LicenseInfo licenseInfo)
        {
            if (licenseInfo == null)
            {
                return;
            }
            
            (Owner as MainWindow)?.AddStatusUpdate($"[PopulateUserInfo] UserName={licenseInfo.UserName}, UserEmail={licenseInfo.UserEmail}, UserPhone={licenseInfo.UserPhone}, CountryCode={licenseInfo.CountryCode}");

            bool profileUpdated = false;
            // Set before writing: each assignment fires TextChanged, whose UpdateUserInfoStatus
            // would otherwise save the profile after every single field.
            _suppressProfileSync = true;
            try
            {
                if (!string.IsNullOrWhiteSpace(licenseInfo.UserName))
                {
                    NameTextBox.Text = licenseInfo.UserName.Trim();
                    profileUpdated = true;
                }

                if (!string.IsNullOrWhiteSpace(licenseInfo.UserEmail))
                {
                    EmailTextBox.Text = licenseInfo.UserEmail.Trim();
                    profileUpdated = true;
                }

                if (!string.IsNullOrWhiteSpace(licenseInfo.CountryCode))
                {
                    // Clean the country code: remove leading '+'
                    var cleanCountryCode = licenseInfo.CountryCode.Trim().TrimStart('+');
                    CountryCodeTextBox.Text = cleanCountryCode;
                    profileUpdated = true;
                }

                // Handle phone number: it already comes as digits only, just need to clean up any extra characters
                if (!string.IsNullOrWhiteSpace(licenseInfo.UserPhone))
                {
                    // Example: with CountryCode "+49" and UserPhone "+4930123456", trimming the
                    // '+' gives "4930123456", which starts with "49", so "30123456" is shown.
                    var cleanPhone = licenseInfo.UserPhone.Trim();
                    // Remove any '+' signs
                    cleanPhone = cleanPhone.TrimStart('+');
                    // If country code is available, try to remove it from phone if it was included
                    if (!string.IsNullOrWhiteSpace(licenseInfo.CountryCode))
                    {
                        var countryCodeDigits = licenseInfo.CountryCode.TrimStart('+');
                        // The country code is only stripped of '+' here, not trimmed, so
                        // surrounding spaces in it make StartsWith fail and the phone is kept
                        // whole.
                        if (cleanPhone.StartsWith(countryCodeDigits))
                        {
                            cleanPhone = cleanPhone.Substring(countryCodeDigits.Length);
                        }
                    }
                    PhoneTextBox.Text = cleanPhone.Trim();
                    profileUpdated = true;
                }
            }
            finally
            {
                // Cleared in finally so an exception during the writes cannot leave saving
                // switched off.
                _suppressProfileSync = false;
            }

            if (profileUpdated)
            {
                // Saved after the flag is cleared, so the profile takes the license values;
                // nothing is saved when the license had no contact values.
                PersistUserProfile();
            }

            // Refills only boxes that are still blank, and resets the Personal/Professional radio
            // from the profile just saved.
            FillEmptyFieldsFromProfile();
            UpdateUserInfoStatus();
        }

        /// <summary>
        /// Fills blank boxes from the saved profile without overwriting anything typed or set from
        /// a license, selects the Personal or Professional radio from the profile, and updates the
        /// organization fields' visibility. It runs with _suppressProfileSync set, so the Checked
        /// and TextChanged events it triggers do not save the profile partway through the fill.
        /// </summary>
        private void FillEmptyFieldsFromProfile()
        {
            // The field initializer always assigns the profile, so this guard only matters if Load
            // returns null.
            if (_userProfile == null)
            {
                return;
            }

            _suppressProfileSync = true;
            try
            {
                if (string.IsNullOrWhiteSpace(NameTextBox.Text) && !string.IsNullOrWhiteSpace(_userProfile.Name))
                {
                    NameTextBox.Text = _userProfile.Name;
                }

                if (string.IsNullOrWhiteSpace(EmailTextBox.Text) && !string.IsNullOrWhiteSpace(_userProfile.Email))
                {
                    EmailTextBox.Text = _userProfile.Email;
                }

                if (string.IsNullOrWhiteSpace(CountryCodeTextBox.Text) && !string.IsNullOrWhiteSpace(_userProfile.CountryCode))
                {
                    CountryCodeTextBox.Text = _userProfile.CountryCode;
                }

                if (string.IsNullOrWhiteSpace(PhoneTextBox.Text) && !string.IsNullOrWhiteSpace(_userProfile.PhoneNumber))
                {
                    PhoneTextBox.Text = _userProfile.PhoneNumber;
                }

                if (string.IsNullOrWhiteSpace(OrganizationTextBox.Text) && !string.IsNullOrWhiteSpace(_userProfile.Organization))
                {
                    OrganizationTextBox.Text = _userProfile.Organization;
                }

                // One of the two radios is always checked, even when the profile has no saved
                // type.
                if (_userProfile.IsProfessional)
                {
                    ProfessionalRadioButton.IsChecked = true;
                }
                else
                {
                    PersonalRadioButton.IsChecked = true;
                }

                // Applies the organization visibility for the chosen type; because the flag is
                // set, it does not save here.
                UpdateProfessionalMode();
            }
            finally
            {
                _suppressProfileSync = false;
            }
        }

        /// <summary>
        /// Copies every user field into the shared profile and saves it. A leading '+' is stripped
        /// from country code and phone and other characters are kept, so "+49" is stored as "49".
        /// The null-conditional reads store an empty string for any box that does not exist. It is
        /// reached from UpdateUserInfoStatus on each text change, so the profile is written on
        /// every keystroke outside fills done by code.
        /// </summary>
        private void PersistUserProfile()
        {
            if (_suppressProfileSync)
            {
                return;
            }

            _userProfile.Name = NameTextBox?.Text?.Trim() ?? string.Empty;
            _userProfile.Email = EmailTextBox?.Text?.Trim() ?? string.Empty;
            _userProfile.CountryCode = CountryCodeTextBox?.Text?.Trim().TrimStart('+') ?? string.Empty;
            _userProfile.PhoneNumber = PhoneTextBox?.Text?.Trim().TrimStart('+') ?? string.Empty;
            _userProfile.Organization = OrganizationTextBox?.Text?.Trim() ?? string.Empty;
            // Null and false both store Personal.
            _userProfile.IsProfessional = ProfessionalRadioButton?.IsChecked == true;
            _userProfile.Save();
        }

        /// <summary>
        /// Shows the organization label, box and help button only for Professional. Switching to
        /// Professional with an empty box inserts the placeholder "department-institution", which
        /// IsValidOrganization rejects, so the user must replace it. Switching back to Personal
        /// clears the box only when it still holds that exact placeholder, so real organization
        /// text is kept.
        /// </summary>
        private void UpdateProfessionalMode()
        {
            // Guard against call during InitializeComponent when sub-elements may not be ready
            if (ProfessionalRadioButton == null ||
                OrganizationLabel == null ||
                OrganizationTextBox == null ||
                OrganizationHelpButton == null)
            {
                return;
            }

            bool isProfessional = ProfessionalRadioButton.IsChecked == true;

            OrganizationLabel.Visibility = isProfessional ? Visibility.Visible : Visibility.Collapsed;
            OrganizationTextBox.Visibility = isProfessional ? Visibility.Visible : Visibility.Collapsed;
            OrganizationHelpButton.Visibility = isProfessional ? Visibility.Visible : Visibility.Collapsed;

            if (isProfessional && string.IsNullOrWhiteSpace(OrganizationTextBox.Text))
            {
                OrganizationTextBox.Text = "department-institution";
            }
            else if (!isProfessional && OrganizationTextBox.Text == "department-institution")
            {
                OrganizationTextBox.Text = string.Empty;
            }

            // PersistUserProfile checks the same flag itself; this guard only skips the call
            // during fills done by code.
            if (!_suppressProfileSync)
            {
                PersistUserProfile();
            }
        }
        
        /// <summary>
        /// Renders license info: first the device ID line, then a status title, colour and details
        /// chosen by Status. Each listed non-Licensed case shows both the key-entry and purchase
        /// panels; Licensed shows the entry panel and leaves the purchase panel as it was.
        /// NoLicense and any other unlisted status fall to default, which shows "Unknown Status"
        /// and leaves both panels unchanged. licenseInfo must not be null.
        /// </summary>
        private void UpdateLicenseDisplay(vellefen.AppLicensing.LicenseInfo licenseInfo)
        {
            if (DeviceIdTextBlock != null)
            {
                DeviceIdTextBlock.Text = $"Device ID: {vellefen.AppLicensing.GetDeviceFingerprint()}";
            }

            // Reset on every call, so the Bold weight set by a previous Licensed display does not
            // carry over to other statuses.
            LicenseStatusTextBlock.FontWeight = FontWeights.SemiBold;

            switch (licenseInfo.Status)
            {
                case vellefen.AppLicensing.LicenseStatus.Licensed:
                    LicenseStatusTextBlock.Text = "✓ Licensed";
                    LicenseStatusTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(7, 110, 73));
                    LicenseStatusTextBlock.FontWeight = FontWeights.Bold;
                    
                    // Build details with features and usage
                    var licensedDetails = licenseInfo.Description ?? "License is valid and active.";
                    
                    // Show license key (partially masked for security)
                    if (!string.IsNullOrWhiteSpace(licenseInfo.LicenseKey))
                    {
                        // A 20-character key shows its first 8 and last 8 characters around "...",
                        // hiding the middle 4; a key of 16 characters or fewer is shown whole.
                        var maskedKey = licenseInfo.LicenseKey.Length > 16 
                            ? licenseInfo.LicenseKey.Substring(0, 8) + "..." + licenseInfo.LicenseKey.Substring(licenseInfo.LicenseKey.Length - 8)
                            : licenseInfo.LicenseKey;
                        licensedDetails += $"\nLicense Key: {maskedKey}";
                    }
                    
                    if (licenseInfo.Features != null && licenseInfo.Features.Count > 0)
                    {
                        // Each feature is printed as Key=Value, joined by commas.
                        licensedDetails += $"\nFeatures: {string.Join(", ", licenseInfo.Features.Select(kv => $"{kv.Key}={kv.Value}"))}";
                    }
                    
                    if (licenseInfo.UsageRemaining != null && licenseInfo.UsageRemaining.Count > 0)
                    {
                        licensedDetails += $"\nUsage Remaining: {string.Join(", ", licenseInfo.UsageRemaining.Select(kv => $"{kv.Key}: {kv.Value}"))}";
                        
                        // Check if usage is low and show "buy more" content
                        var hasLowUsage = licenseInfo.UsageRemaining.Any(kv => kv.Value >= 0 && kv.Value < 100);
                        if (hasLowUsage && !licenseInfo.IsUnlimited)
                        {
                            licensedDetails += "\n\n💡 Running low on usage? Purchase additional licenses below to add more images to your pool.";
                        }
                    }
                    
                    LicenseDetailsTextBlock.Text = licensedDetails;
                    LicenseEntryPanel.Visibility = Visibility.Visible;
                    break;

                case vellefen.AppLicensing.LicenseStatus.TrialActive:
                    LicenseStatusTextBlock.Text = "Trial Active";
                    LicenseStatusTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(204, 132, 0));
                    LicenseDetailsTextBlock.Text = licenseInfo.Description ?? "Trial is active.";
                    LicenseEntryPanel.Visibility = Visibility.Visible;
                    PurchaseOptionsPanel.Visibility = Visibility.Visible;
                    break;

                case vellefen.AppLicensing.LicenseStatus.TrialExpired:
                    LicenseStatusTextBlock.Text = "Trial Expired";
                    LicenseStatusTextBlock.Foreground = new System.Windows.Media.SolidColorBrush(
                        System.Windows.Media.Color.FromRgb(191, 87, 0));
                    LicenseDetailsTextBlock.Text =
                        licenseInfo.Message ?? "Your trial has expired. Please purchase a license to continue using FastTrack AI.";
                    LicenseEntryPanel.Visibility = Visibility.Visible;
                    PurchaseOptionsPanel.Visibility = Visibility.Visible;
                    break;

                case vellefen.AppLicensing.LicenseStatus.Tampered:
                    // The Tampered status is shown under the title "System Error", with the
                    // clock-tampering text used only when Message is null.
                    LicenseStatusTextBlock.Text = "System Error";
                    LicenseStatusTextBlock.Foreground = System.Windows.Media.Brushes.IndianRed;
                    LicenseDetailsTextBlock.Text = licenseInfo.Message ?? "System clock tampering detected.";
                    LicenseEntryPanel.Visibility = Visibility.Visible;
                    PurchaseOptionsPanel.Visibility = Visibility.Visible;
                    break;

                case vellefen.AppLicensing.LicenseStatus.LicenseInvalid:
                    LicenseStatusTextBlock.Text = "Invalid License";
                    LicenseStatusTextBlock.Foreground = System.Windows.Media.Brushes.IndianRed;
                    LicenseDetailsTextBlock.Text =
                        licenseInfo.Message ?? "The entered license key is invalid.";
                    LicenseEntryPanel.Visibility = Visibility.Visible;
                    PurchaseOptionsPanel.Visibility = Visibility.Visible;
                    break;

                default:
                    LicenseStatusTextBlock.Text = "Unknown Status";
                    LicenseStatusTextBlock.Foreground = System.Windows.Media.Brushes.DimGray;
                    LicenseDetailsTextBlock.Text = "Unable to determine license status.";
                    break;
            }
        }

        /// <summary>
        /// Trims the key, rejects blank input with a warning, then activates it with this device's
        /// fingerprint and the app version. The button is disabled and relabelled during the call
        /// and restored in finally on every path, including failure and exceptions. On success it
        /// re-checks status, notifies listeners, shows the server's message or a default, clears
        /// the box and, only when Owner is a MainWindow, closes the view and starts the
        /// licensed-user tutorial.
        /// </summary>
        private async void ActivateLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            string licenseKey = LicenseKeyTextBox.Text.Trim();
            
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                MessageBox.Show("Please enter a license key.", "License Key Required", 
                    MessageBoxButton.OK, MessageBoxImage.Warning);
                return;
            }

            try
            {
                ActivateLicenseButton.IsEnabled = false;
                ActivateLicenseButton.Content = "Activating...";

                var result = await vellefen.AppLicensing.ActivateLicenseDetailed(
                    licenseKey,
                    vellefen.AppLicensing.GetDeviceFingerprint(),
                    vellefen.AppLicensing.GetAppVersion());

                if (result.Success)
                {
                    // Refresh license status
                    _currentLicenseInfo = await vellefen.AppLicensing.CheckAsync();
                    UpdateLicenseDisplay(_currentLicenseInfo);
                    // The ledger and user fields are not refreshed here, except through the
                    // MainWindow branch of NotifyLicenseStatusUpdated, which reloads the ledger.
                    NotifyLicenseStatusUpdated();

                    // AlreadyActivated only picks the fallback text; a server message wins in both
                    // cases.
                    string message = result.AlreadyActivated 
                        ? result.Message ?? "This license key was already activated on this device."
                        : result.Message ?? "License activated successfully! Your usage has been added to your account.";

                    MessageBox.Show(message, "Success", 
                        MessageBoxButton.OK, MessageBoxImage.Information);

                    // Clear the license key input
                    LicenseKeyTextBox.Clear();
                    
                    // Hide the licensing view and start tutorial for licensed users
                    // Use the owner window (MainWindow) to start the tutorial
                    if (Owner is MainWindow mainWindow)
                    {
                        // The view is closed first and the tutorial starts 300 ms later, after the
                        // host has handled CloseRequested.
                        RequestClose();
                        
                        // Small delay to let the hide animation complete
                        await Task.Delay(300);
                        
                        mainWindow.StartLicensedUserTutorial();
                    }
                }
                else
                {
                    // On failure the key stays in the box so it can be corrected and retried.
                    string message = result.Message ?? "License activation failed. Please check your license key.";
                    MessageBox.Show(message, "Activation Failed", 
                        MessageBoxButton.OK, MessageBoxImage.Error);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Error during license activation: {ex.Message}", "Error", 
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                ActivateLicenseButton.IsEnabled = true;
                ActivateLicenseButton.Content = "Activate";
            }
        }

        /// <summary>
        /// Writes AppLicensing's debug state dump to a text file the user picks. The dump is
        /// fetched before the dialog opens, so it reflects state at the moment of the click.
        /// Cancelling writes nothing; a failure while fetching, showing the dialog or writing
        /// appears as an error box.
        /// </summary>
        private void ExportLicenseDataButton_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                string debugData = vellefen.AppLicensing.GetDebugStateDump();

                var saveFileDialog = new Microsoft.Win32.SaveFileDialog
                {
                    Title = "Export License Data",
                    Filter = "Text Files (*.txt)|*.txt|All Files (*.*)|*.*",
                    FileName = "vellefen_license_debug.txt",
                    OverwritePrompt = true
                };

                var owner = ResolveOwnerWindow();
                // With an owner the dialog is modal to that window; otherwise the parameterless
                // overload is used.
                if ((owner != null ? saveFileDialog.ShowDialog(owner) : saveFileDialog.ShowDialog()) == true)
                {
                    // WriteAllText replaces any existing file; the dialog has already asked before
                    // overwriting.
                    File.WriteAllText(saveFileDialog.FileName, debugData);
                    MessageBox.Show($"License data exported to:\n{saveFileDialog.FileName}", "Export Successful",
                        MessageBoxButton.OK, MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to export license data:\n{ex.Message}", "Export Error",
                    MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void PurchasePerpetualButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void PurchaseSubscriptionButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void BuyUnlimitedButton_Click(object sender, RoutedEventArgs e)
        {
        }

        private void BuyAngiogenesis250Button_Click(object sender, RoutedEventArgs e)
        {
        }

        private void BuyAngiogenesis12Button_Click(object sender, RoutedEventArgs e)
        {
        }

        private void BuyWoundHealing4608Button_Click(object sender, RoutedEventArgs e)
        {
        }

        private void BuyWoundHealing24Button_Click(object sender, RoutedEventArgs e)
        {
        }

        private void BuyChemotaxis27648Button_Click(object sender, RoutedEventArgs e)
        {
        }

        private void BuyChemotaxis288Button_Click(object sender, RoutedEventArgs e)
        {
        }

        /// <summary>
        /// Rebuilds the product list from AppLicensing.GetProductsAsync. It clears previous cards,
        /// reports null and empty results with different messages, and otherwise reveals
        /// PurchaseOptionsPanel and adds one bordered card per product. A trial product gets a
        /// request and verify row wired to SMS verification and trial activation; any other product
        /// gets a price line, price metadata and a Buy Now button for each of its prices. An
        /// exception sets the status text and adds a red error line below any cards already built.
        /// </summary>
        private async System.Threading.Tasks.Task LoadProductsAsync()
        {
            try
            {
                ProductsStatusTextBlock.Text = "Loading products...";
                // Clearing first means a reload does not duplicate cards.
                ProductsStackPanel.Children.Clear();
                
                var mainWindow = Owner as MainWindow;
                mainWindow?.AddStatusUpdate("[LicensingTab] Starting product load...");
                
                var products = await vellefen.AppLicensing.GetProductsAsync();
                
                if (products == null)
                {
                    ProductsStatusTextBlock.Text = "Failed to load products.";
                    mainWindow?.AddStatusUpdate("[LicensingTab] GetProductsAsync returned null");
                    return;
                }
                
                mainWindow?.AddStatusUpdate($"[LicensingTab] GetProductsAsync returned {products.Count} product(s)");
                
                // With zero products the purchase panel's visibility is left as it was.
                if (products.Count == 0)
                {
                    ProductsStatusTextBlock.Text = "No products available.";
                    mainWindow?.AddStatusUpdate("[LicensingTab] No products available (empty list)");
                    return;
                }
                
                ProductsStatusTextBlock.Text = $"Loaded {products.Count} product(s).";
                mainWindow?.AddStatusUpdate($"[LicensingTab] Successfully loaded {products.Count} product(s)");
                
                // Make the purchase options panel visible
                PurchaseOptionsPanel.Visibility = Visibility.Visible;

                foreach (var product in products)
                {
                    mainWindow?.AddStatusUpdate($"[LicensingTab] Product: {product.Name}, Prices: {product.Prices.Count}");
                    
                    // Create a group box for each product
                    var productBorder = new Border
                    {
                        BorderBrush = System.Windows.Media.Brushes.Gray,
                        BorderThickness = new Thickness(1),
                        CornerRadius = new CornerRadius(5),
                        Padding = new Thickness(10),
                        Margin = new Thickness(0, 0, 0, 10)
                    };

                    var productStack = new StackPanel();

                    // Product name
                    var nameText = new TextBlock
                    {
                        Text = product.Name,
                        FontWeight = FontWeights.Bold,
                        FontSize = 14
                    };
                    productStack.Children.Add(nameText);

                    // Product description
                    if (!string.IsNullOrEmpty(product.Description))
                    {
                        var descText = new TextBlock
                        {
                            Text = product.Description,
                            FontSize = 12,
                            Margin = new Thickness(0, 5, 0, 5)
                        };
                        productStack.Children.Add(descText);
                    }

                    // Product metadata
                    if (product.Metadata != null && product.Metadata.Count > 0)
                    {
                        var metadataHeader = new TextBlock
                        {
                            Text = "Metadata:",
                            FontWeight = FontWeights.Bold,
                            FontSize = 12,
                            Margin = new Thickness(0, 5, 0, 0)
                        };
                        productStack.Children.Add(metadataHeader);
                        
                        foreach (var entry in product.Metadata)
                        {
                            var metadataText = new TextBlock
                            {
                                Text = $"{entry.Key}: {entry.Value}",
                                FontSize = 11,
                                Margin = new Thickness(10, 2, 0, 0)
                            };
                            productStack.Children.Add(metadataText);
                        }
                    }
                    
                    // Trial request button with verification
                    if (product.IsTrial)
                    {
                        var trialSection = new StackPanel
                        {
                            Orientation = System.Windows.Controls.Orientation.Horizontal,
                            Margin = new Thickness(0, 10, 0, 0)
                        };
                        
                        var requestTrialButton = new Button 
                        { 
                            Content = "Request Free Trial",
                            Height = 28,
                            VerticalAlignment = VerticalAlignment.Center
                        };
                        // The three controls are declared here but created after the request
                        // handler; the lambda captures the variables rather than their current
                        // values, so when a click runs they already hold the created controls.
                        TextBox verificationBox = null;
                        Button verifyButton = null;
                        TextBlock statusText = null;
                        // The "feature" metadata key names what the trial unlocks; when absent it
                        // is null, and the Verify handler reports an invalid product.
                        string feature = product.Metadata.TryGetValue("feature", out var featureValue) ? featureValue : null;
                        
                        // Request flow: it validates name, email and the combined phone, asks for
                        // SMS consent, reveals the code box and Verify button, then sends the
                        // code. The box stays visible whether or not sending succeeds, so a code
                        // can still be entered.
                        requestTrialButton.Click += async (s, e) =>
                        {
                            // Validate user fields are filled before sending SMS
                            var phone = GetFullPhoneNumber();
                            bool isValid = !string.IsNullOrWhiteSpace(NameTextBox.Text) &&
                                         !string.IsNullOrWhiteSpace(EmailTextBox.Text) &&
                                         IsValidPhone(phone);
                            
                            if (!isValid)
                            {
                                System.Windows.MessageBox.Show(
                                    "Please fill in your Name, Email, and Phone number first.",
                                    "User Information Required",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Warning);
                                // Scrolls the user information section into view so the missing
                                // fields are visible.
                                UserInformationBorder.BringIntoView();
                                return;
                            }
                            
                            if (System.Windows.MessageBox.Show(
                                "By continuing you agree to receive an SMS text message with a verification code.",
                                "SMS Verification",
                                MessageBoxButton.OKCancel,
                                MessageBoxImage.Information) != MessageBoxResult.OK)
                            {
                                return;
                            }
                            
                            statusText.Text = "Sending code...";
                            statusText.Foreground = System.Windows.Media.Brushes.Orange;
                            
                            // Always show verification box and button after clicking "Request Trial"
                            verificationBox.Visibility = Visibility.Visible;
                            verifyButton.Visibility = Visibility.Visible;
                            
                            // Send SMS verification code
                            var success = await Twillio.SendVerificationCodeAsync(phone);
                            if (success)
                            {
                                statusText.Text = "✓ Code sent";
                                statusText.Foreground = System.Windows.Media.Brushes.Green;
                                verificationBox.Focus();
                            }
                            else
                            {
                                statusText.Text = "✗ Failed to send";
                                statusText.Foreground = System.Windows.Media.Brushes.Red;
                            }
                        };
                        
                        // Verification box
                        verificationBox = new TextBox
                        {
                            Width = 80,
                            Height = 28,
                            MaxLength = 6,
                            Margin = new Thickness(10, 0, 0, 0),
                            VerticalContentAlignment = VerticalAlignment.Center,
                            Visibility = Visibility.Collapsed
                        };
                        
                        verifyButton = new Button 
                        { 
                            Content = "Verify",
                            Height = 28,
                            Margin = new Thickness(5, 0, 0, 0),
                            VerticalAlignment = VerticalAlignment.Center,
                            Visibility = Visibility.Collapsed
                        };
                        
                        statusText = new TextBlock
                        {
                            FontSize = 11,
                            Margin = new Thickness(10, 0, 0, 0),
                            VerticalAlignment = VerticalAlignment.Center
                        };

                        // Verify flow: it checks in order that a feature is known, a code was
                        // typed and Twillio.VerifyCode accepts it for the current phone. Only then
                        // does it request a trial for this device and feature and activate the
                        // returned key with the phone attached. Phone, name, email, country code
                        // and fingerprint are read at click time, so any edits since the code was
                        // sent are what gets submitted.
                        verifyButton.Click += async (s, e) =>
                        {
                            if (string.IsNullOrWhiteSpace(feature))
                            {
                                statusText.Text = "✗ Invalid product";
                                statusText.Foreground = System.Windows.Media.Brushes.Red;
                                return;
                            }
                            
                            var code = verificationBox.Text.Trim();
                            if (string.IsNullOrWhiteSpace(code))
                            {
                                statusText.Text = "✗ Enter code";
                                statusText.Foreground = System.Windows.Media.Brushes.Red;
                                return;
                            }
                            
                            statusText.Text = "Verifying...";
                            statusText.Foreground = System.Windows.Media.Brushes.Orange;
                            
                            var phone = GetFullPhoneNumber();
                                var name = NameTextBox.Text.Trim();
                                var email = EmailTextBox.Text.Trim();
                                var countryCode = CountryCodeTextBox.Text.Trim();
                                var fingerprint = vellefen.AppLicensing.GetDeviceFingerprint();
                            
                            // Check verification code
                            if (!Twillio.VerifyCode(phone, code))
                            {
                                statusText.Text = "✗ Invalid code";
                                statusText.Foreground = System.Windows.Media.Brushes.Red;
                                return;
                            }
                            
                            try
                            {
                                statusText.Text = "Requesting trial...";
                                statusText.Foreground = System.Windows.Media.Brushes.Orange;

                                // Country code is sent as typed in its box, while phone is the
                                // combined "+" form.
                                var result = await vellefen.AppLicensing.RequestTrialAsync(
                                    phone, fingerprint, feature, name, email, countryCode);
                                
                                (Owner as MainWindow)?.AddStatusUpdate($"[Trial Request] Feature: {feature}, Success: {result.Success}, Message: {result.Message}");
                                
                                if (result.Success)
                                {
                                    statusText.Text = "Activating trial...";
                                    statusText.Foreground = System.Windows.Media.Brushes.Orange;
                                    
                                    // Activates the newly issued key straight away, passing the
                                    // phone as the extra argument alongside fingerprint and app
                                    // version.
                                    var activation = await vellefen.AppLicensing.ActivateLicenseDetailed(
                                        result.LicenseKey, 
                                        fingerprint, 
                                        vellefen.AppLicensing.GetAppVersion(),
                                        phone);
                                    
                                    if (activation.Success)
                                    {
                                        statusText.Text = "✓ Activated!";
                                        statusText.Foreground = System.Windows.Media.Brushes.Green;
                                        System.Windows.MessageBox.Show(
                                            $"Trial activated successfully!\n\nFeature: {feature}\nYou can now use this feature.",
                                            "Trial Activated",
                                            MessageBoxButton.OK,
                                            MessageBoxImage.Information);
                                        
                                        // Runs the full status check, which updates the display,
                                        // user fields and ledger and notifies listeners.
                                        await RefreshLicenseStatusAsync();
                                    }
                                    else
                                    {
                                        statusText.Text = $"✗ {activation.Message}";
                                        statusText.Foreground = System.Windows.Media.Brushes.Red;
                                    }
                                }
                                else
                                {
                                    // The server's message is shown both inline and in an error
                                    // dialog.
                                    statusText.Text = $"✗ {result.Message}";
                                    statusText.Foreground = System.Windows.Media.Brushes.Red;
                                    System.Windows.MessageBox.Show(
                                        $"Trial request failed:\n\n{result.Message}\n\nFeature: {feature}",
                                        "Trial Request Error",
                                        MessageBoxButton.OK,
                                        MessageBoxImage.Error);
                                }
                            }
                            catch (Exception ex)
                            {
                                // Exceptions from the trial request or activation end up only in
                                // the inline status text.
                                statusText.Text = $"✗ Error: {ex.Message}";
                                statusText.Foreground = System.Windows.Media.Brushes.Red;
                            }
                        };
                        
                        trialSection.Children.Add(requestTrialButton);
                        trialSection.Children.Add(verificationBox);
                        trialSection.Children.Add(verifyButton);
                        trialSection.Children.Add(statusText);
                        productStack.Children.Add(trialSection);
                    }
                    else
                    {
                        // Show prices for purchasable products
                        foreach (var price in product.Prices)
                        {
                            var priceText = new TextBlock
                            {
                                Text = $"Price: ${(price.UnitAmount / 100.0):F2} ({price.Recurring ?? "one-time"})",
                                FontSize = 12,
                                Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(76, 175, 80))
                            };
                            productStack.Children.Add(priceText);

                            // Price metadata
                            if (price.Metadata != null && price.Metadata.Count > 0)
                            {
                                foreach (var entry in price.Metadata)
                                {
                                    var metadataText = new TextBlock
                                    {
                                        Text = $"{entry.Key}: {entry.Value}",
                                        FontSize = 11,
                                        Margin = new Thickness(10, 2, 0, 0),
                                        Foreground = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(76, 175, 80))
                                    };
                                    productStack.Children.Add(metadataText);
                                }
                            }

                            // Buy button
                            var buyButton = new Button
                            {
                                Content = "Buy Now",
                                HorizontalAlignment = HorizontalAlignment.Right,
                                Tag = price.Id
                            };
                            // The copy ties each button's handler to its own price; the Tag
                            // carries the same price Id.
                            var buyPrice = price;
                            buyButton.Click += (s, e) => this.BuyButton_Click(buyPrice.Id);
                            productStack.Children.Add(buyButton);
                        }
                    }

                    productBorder.Child = productStack;
                    ProductsStackPanel.Children.Add(productBorder);
                }
            }
            catch (Exception ex)
            {
                ProductsStatusTextBlock.Text = $"Error loading products: {ex.Message}";
                // Reads Owner again because the try block's variable is out of scope here.
                var mainWindow = Owner as MainWindow;
                mainWindow?.AddStatusUpdate($"[LicensingTab] Exception loading products: {ex.Message}");
                mainWindow?.AddStatusUpdate($"[LicensingTab] Stack trace: {ex.StackTrace}");
                
                var errorText = new TextBlock
                {
                    Text = $"Failed to load products: {ex.Message}",
                    Foreground = System.Windows.Media.Brushes.Red
                };
                // The error line is added after any cards already built before the failure.
                ProductsStackPanel.Children.Add(errorText);
            }
        }

        /// <summary>
        /// Re-checks the same rules as UpdateUserInfoStatus: name, email, a valid combined phone, a
        /// selected type and, for Professional, an organization that matches the email domain. If
        /// any fails it warns and scrolls to the user section. Otherwise it passes the price Id and
        /// a dictionary of the user's details and device fingerprint to AppLicensing.OpenCheckout,
        /// and, given a session Id, starts polling for the resulting license without awaiting it.
        /// </summary>
        private async void BuyButton_Click(string priceId)
        {
            var phone = GetFullPhoneNumber();
            bool hasBasicFields = !string.IsNullOrWhiteSpace(NameTextBox.Text) &&
                                   !string.IsNullOrWhiteSpace(EmailTextBox.Text) &&
                                   IsValidPhone(phone) &&
                                   (PersonalRadioButton.IsChecked == true || ProfessionalRadioButton.IsChecked == true);

            bool hasValidOrganization = true;
            if (ProfessionalRadioButton.IsChecked == true)
            {
                hasValidOrganization = IsValidProfessionalInfo(OrganizationTextBox.Text, EmailTextBox.Text);
            }

            if (!hasBasicFields || !hasValidOrganization)
            {
                System.Windows.MessageBox.Show(
                    "Please enter your user information first, then return to Buy Now.",
                    "User Information Required",
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                UserInformationBorder.BringIntoView();
                return;
            }

            var metadata = new Dictionary<string, string>
            {
                ["user_name"] = NameTextBox.Text.Trim(),
                ["user_email"] = EmailTextBox.Text.Trim(),
                ["user_phone"] = GetFullPhoneNumber(),
                ["country_code"] = CountryCodeTextBox.Text.Trim(),
                ["user_organization"] = OrganizationTextBox.Text.Trim(),
                ["user_type"] = PersonalRadioButton.IsChecked == true ? "personal" : "professional",
                ["product_id"] = "vellefen",
                ["device_fingerprint"] = vellefen.AppLicensing.GetDeviceFingerprint()
            };

            try
            {
                var sessionId = await vellefen.AppLicensing.OpenCheckout(priceId, metadata);
                if (!string.IsNullOrWhiteSpace(sessionId))
                {
                    // Discarded task: the click handler returns while polling continues, and each
                    // attempt catches and logs its own exceptions.
                    _ = PollForLicenseActivationAsync(sessionId);
                }
                else
                {
                    System.Windows.MessageBox.Show(
                        "Checkout session created but session ID could not be determined. Please check your email for the license key.",
                        "Warning",
                        MessageBoxButton.OK,
                        MessageBoxImage.Warning);
                }
            }
            catch (Exception ex)
            {
                System.Windows.MessageBox.Show(
                    $"Unable to open purchase page: {ex.Message}",
                    "Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }

        /// <summary>
        /// Waits 5 s, then asks up to 60 times, 10 s apart, for a license key tied to the checkout
        /// session, so it stops after 5 + 60 × 10 = 605 s of waiting plus request time. When a key
        /// appears it is checked with the app version; only a Licensed result refreshes the view,
        /// shows a success box and ends polling. An empty key, any other status or an exception is
        /// logged and the next attempt follows.
        /// </summary>
        private async Task PollForLicenseActivationAsync(string sessionId)
        {
            AppLicensing.LogToDebugFile($"[PollForLicenseActivationAsync] Started polling for session {sessionId}");
            
            await Task.Delay(5000);

            const int maxAttempts = 60;
            const int delaySeconds = 10;

            for (int i = 0; i < maxAttempts; i++)
            {
                try
                {
                    AppLicensing.LogToDebugFile($"[PollForLicenseActivationAsync] Attempt {i + 1}/{maxAttempts}");
                    
                    var licenseKey = await AppLicensing.GetLicenseKeyBySessionAsync(sessionId);

                    if (!string.IsNullOrWhiteSpace(licenseKey))
                    {
                        AppLicensing.LogToDebugFile("[PollForLicenseActivationAsync] Found license key");
                        
                        var appVersion = AppLicensing.GetAppVersion();
                        // Checks the returned key directly instead of going through
                        // ActivateLicenseDetailed; the null-conditional covers a null result.
                        var result = await AppLicensing.CheckAsync(licenseKey, appVersion);
                        
                        AppLicensing.LogToDebugFile($"[PollForLicenseActivationAsync] Activation result: {result?.Status}");

                        if (result?.Status == AppLicensing.LicenseStatus.Licensed)
                        {
                            // The refresh and message run through the view's Dispatcher, so they
                            // touch the controls on the UI thread.
                            await Dispatcher.InvokeAsync(async () =>
                            {
                                await CheckLicenseStatusAsync();
                                System.Windows.MessageBox.Show(
                                    "Your license has been activated successfully!",
                                    "License Activated",
                                    MessageBoxButton.OK,
                                    MessageBoxImage.Information);
                            });
                            return;
                        }
                    }
                }
                catch (Exception ex)
                {
                    AppLicensing.LogToDebugFile($"[PollForLicenseActivationAsync] Error on attempt {i + 1}: {ex.Message}");
                }

                // This delay also follows the last attempt, before the timeout is logged.
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds));
            }

            AppLicensing.LogToDebugFile("[PollForLicenseActivationAsync] Polling timeout - no license found");
        }

        /// <summary>
        /// Accepts exactly one hyphen with non-blank text on both sides: "biology-lab" passes,
        /// while "a-b-c" (three parts), "-lab", blank input and the placeholder
        /// "department-institution" fail.
        /// </summary>
        private bool IsValidOrganization(string org)
        {
            if (string.IsNullOrWhiteSpace(org) || org == "department-institution")
                return false;
            var parts = org.Split('-');
            return parts.Length == 2 && !string.IsNullOrWhiteSpace(parts[0].Trim()) && !string.IsNullOrWhiteSpace(parts[1].Trim());
        }

        private bool IsValidProfessionalInfo(string org, string email)
        {
            if (!IsValidOrganization(org))
                return false;
            var parts = org.Split('-');
            var institution = parts[1].Trim().ToLower();
            var emailParts = email.Split('@');
            if (emailParts.Length != 2)
                return false;
            var domain = emailParts[1].ToLower();
            return domain.Contains(institution);
        }

        /// <summary>
        /// Joins the two boxes behind a '+': "49" and "30123456" give "+4930123456". Returns an
        /// empty string when either box is blank, which IsValidPhone then rejects.
        /// </summary>
        private string GetFullPhoneNumber()
        {
            // Combines country code and phone number for storage and authentication
            var cc = CountryCodeTextBox?.Text?.Trim() ?? "";
            var p = PhoneTextBox?.Text?.Trim() ?? "";
            if (string.IsNullOrWhiteSpace(cc) || string.IsNullOrWhiteSpace(p))
                return "";
            // Prefix with +
            return "+" + cc + p;
        }

        private bool IsValidPhone(string phone)
        {
            if (string.IsNullOrWhiteSpace(phone))
                return false;
            var trimmed = phone.Trim();
            // Accepts a leading '+' followed by one or more digits, spaces, hyphens or
            // parentheses: "+49 30-123" passes, while "49301" without '+' and a lone "+" fail.
            var regex = new Regex(@"^\+[0-9\s\-\(\)]+$");
            return regex.IsMatch(trimmed);
        }

        /// <summary>
        /// Recomputes validity. Basic fields need name, email, a valid combined phone and a
        /// selected type; for Professional the organization check is added. It toggles the phone
        /// and organization error lines and sets the summary text, colour and weight, then saves
        /// the profile, which PersistUserProfile skips during fills done by code. The null guard
        /// covers calls made before every named element exists.
        /// </summary>
        private void UpdateUserInfoStatus()
        {
            // Guard against being called during InitializeComponent before all elements exist
            if (NameTextBox == null || EmailTextBox == null ||
                PhoneErrorTextBlock == null || OrganizationErrorTextBlock == null ||
                UserInfoStatusTextBlock == null ||
                PersonalRadioButton == null || ProfessionalRadioButton == null ||
                OrganizationTextBox == null)
            {
                return;
            }

            var fullPhone = GetFullPhoneNumber();
            bool hasBasicFields = !string.IsNullOrWhiteSpace(NameTextBox.Text) &&
                                   !string.IsNullOrWhiteSpace(EmailTextBox.Text) &&
                                                      IsValidPhone(fullPhone) &&
                                                      (PersonalRadioButton.IsChecked == true || ProfessionalRadioButton.IsChecked == true);

            // The phone error shows whenever the combined phone is invalid, including while either
            // box is still empty.
            bool isValidPhone = IsValidPhone(fullPhone);
            PhoneErrorTextBlock.Text = isValidPhone ? "" : "Both country code and phone number are required";
            PhoneErrorTextBlock.Visibility = isValidPhone ? Visibility.Collapsed : Visibility.Visible;

            bool hasValidOrganization = true; // Default valid for personal
            if (ProfessionalRadioButton.IsChecked == true)
            {
                hasValidOrganization = IsValidProfessionalInfo(OrganizationTextBox.Text, EmailTextBox.Text);
                OrganizationErrorTextBlock.Text = hasValidOrganization ? "" : "Organization must be in format: department-institution, and the institution must be contained in your email domain.";
                OrganizationErrorTextBlock.Visibility = hasValidOrganization ? Visibility.Collapsed : Visibility.Visible;
                // For Professional, a bad organization also turns the summary line to the
                // incomplete message.
                hasBasicFields &= hasValidOrganization;
            }
            else
            {
                OrganizationErrorTextBlock.Visibility = Visibility.Collapsed;
            }

            UserInfoStatusTextBlock.Text = hasBasicFields ? 
                "All required fields completed." : 
                "Please fill in all required fields.";
            // Uses the AccentBrush resource when it resolves to a Brush, otherwise SeaGreen.
            var okBrush = TryFindResource("AccentBrush") as System.Windows.Media.Brush ?? System.Windows.Media.Brushes.SeaGreen;
            UserInfoStatusTextBlock.Foreground = hasBasicFields ? okBrush : System.Windows.Media.Brushes.DarkOrange;
            UserInfoStatusTextBlock.FontWeight = hasBasicFields ? FontWeights.SemiBold : FontWeights.Normal;

            PersistUserProfile();
        }

        private void TextBox_TextChanged(object sender, System.Windows.Controls.TextChangedEventArgs e)
        {
            UpdateUserInfoStatus();
        }

        /// <summary>
        /// Keeps only digits: "(030) 123-45" becomes "03012345" and "+49" becomes "49". Null or
        /// whitespace input is returned unchanged.
        /// </summary>
        private string CleanPhoneNumber(string phone)
        {
            if (string.IsNullOrWhiteSpace(phone))
                return phone;
            // Remove all non-digit characters
            return new string(phone.Where(char.IsDigit).ToArray());
        }

        private void PhoneTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox textBox)
            {
                // Assigning Text fires TextChanged, so the status is recomputed there too; the
                // explicit call below also covers text that did not change.
                textBox.Text = CleanPhoneNumber(textBox.Text);
            }
            UpdateUserInfoStatus();
        }

        private void CountryCodeTextBox_LostFocus(object sender, RoutedEventArgs e)
        {
            if (sender is System.Windows.Controls.TextBox textBox)
            {
                // Removing '+' here keeps GetFullPhoneNumber's own '+' prefix from being doubled.
                textBox.Text = CleanPhoneNumber(textBox.Text);
            }
            UpdateUserInfoStatus();
        }

        private void PhoneHelpButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "Enter your phone number in international format starting with + followed by country code.\n\nExamples:\nUS: +1 123 456 7890\nGermany: +49 30 12345678\nFrance: +33 1 23 45 67 89\nUK: +44 20 1234 5678\nItaly: +39 02 1234567",
                "Phone Number Format Help",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void OrganizationHelpButton_Click(object sender, RoutedEventArgs e)
        {
            MessageBox.Show(
                "For professional users, enter your organization in the format: department-institution\n\nThe 'institution' part must be contained in your email address domain.\n\nExample:\nOrganization: biology-harvard\nEmail: user@harvard.edu\n\nThis ensures the email belongs to the specified institution.",
                "Organization Format Help",
                MessageBoxButton.OK,
                MessageBoxImage.Information);
        }

        private void TypeRadioButton_Checked(object sender, RoutedEventArgs e)
        {
            // Visibility and the placeholder are set first, so validation below sees the
            // organization box as it now stands.
            UpdateProfessionalMode();
            UpdateUserInfoStatus();
        }

        private void CloseButton_Click(object sender, RoutedEventArgs e)
        {
            RequestClose();
        }

        private async void RefreshStatusButton_Click(object sender, RoutedEventArgs e)
        {
            // A click during a running refresh is ignored rather than queued.
            if (_isRefreshing)
            {
                return;
            }

            try
            {
                _isRefreshing = true;
                if (RefreshStatusButton != null)
                {
                    RefreshStatusButton.IsEnabled = false;
                    RefreshStatusButton.Content = "Refreshing...";
                }

                await CheckLicenseStatusAsync();
            }
            finally
            {
                // Reset in finally so the button cannot stay disabled after a failure;
                // CheckLicenseStatusAsync also catches its own errors.
                _isRefreshing = false;
                if (RefreshStatusButton != null)
                {
                    RefreshStatusButton.IsEnabled = true;
                    RefreshStatusButton.Content = "Refresh Status";
                }
            }
        }

        /// <summary>
        /// Builds a four-step tour on the owner window, covering status, key box, user information
        /// and purchase options, each found by control name. The last step hides the Next button
        /// and keeps Skip. When no window is found, no tour starts and _tutorialManager keeps its
        /// previous value.
        /// </summary>
        private void StartLicensingTutorial()
        {
            // Resolve the owner window (falls back to the window containing this visual)
            var ownerWindow = ResolveOwnerWindow();
            if (ownerWindow == null)
            {
                return;
            }

            // A new manager is created on each start, so steps from an earlier tour are not
            // carried over.
            _tutorialManager = new TutorialManager(ownerWindow);
            
            // License status at top
            _tutorialManager.AddStep(new TutorialManager.TutorialStep
            {
                TargetControlName = "LicenseStatusTextBlock",
                Message = "Here you can find your license status and remaining image count.",
                ArrowDirection = TutorialAdorner.ArrowDirection.Down
            });
            
            // License key input (optional)
            _tutorialManager.AddStep(new TutorialManager.TutorialStep
            {
                TargetControlName = "LicenseKeyTextBox",
                Message = "You can enter a license key here.",
                ArrowDirection = TutorialAdorner.ArrowDirection.Up
            });
            
            // User Information section
            _tutorialManager.AddStep(new TutorialManager.TutorialStep
            {
                TargetControlName = "UserInformationBorder",
                Message = "Before purchasing a license, you must enter the User information.",
                ArrowDirection = TutorialAdorner.ArrowDirection.Down
            });
            
            // Purchase options
            _tutorialManager.AddStep(new TutorialManager.TutorialStep
            {
                TargetControlName = "PurchaseOptionsPanel",
                Message = "Follow the prompts to purchase additional licenses or request free trials. A credit card is required for purchases.",
                ArrowDirection = TutorialAdorner.ArrowDirection.Down,
                ShowNextButton = false,  // Last step (Close button hidden)
                ShowSkipButton = true
            });

            // Starts only after all four steps are added, so they play in the order they were
            // added.
            _tutorialManager.StartTour();
        }
    }
}
