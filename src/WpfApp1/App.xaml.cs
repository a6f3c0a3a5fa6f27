/*
 * Enforces a single running instance and routes custom-scheme activation links into it. OnStartup
 * requests a named system mutex. A later launch finds it already held, hands its first argument
 * (or an empty line) to the first instance over a named pipe, and shuts down. The first instance
 * runs a pipe listener on a background task that marshals each received link onto the UI thread.
 * Links with host license carry either a key, which is applied to the main window directly, or a
 * session id that is first exchanged with a licensing server for a key.
 */
using System;
using System.Data;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace WpfApp1
{
    /// <summary>
    /// Interaction logic for App.xaml
    /// </summary>
    public partial class App : Application
    {
        private static Mutex _mutex = null;
        /// <summary>
        /// Read by OnExit, which must release the mutex only when this process owns it, because
        /// releasing a mutex the thread does not own throws.
        /// </summary>
        private static bool _mutexOwned = false;
        /// <summary>
        /// These names are shared across processes, so every instance must use the same strings to
        /// find the others.
        /// </summary>
        private const string MutexName = "VelleFen_SingleInstance_Mutex";
        private const string PipeName = "VelleFen_IPC_Pipe";
        /// <summary>
        /// Set only in the first instance and null in a second one, which is why OnExit uses
        /// null-conditional calls.
        /// </summary>
        private CancellationTokenSource _pipeCancellationTokenSource;

        protected override void OnStartup(StartupEventArgs e)
        {
            // Check for single instance
            _mutex = new Mutex(true, MutexName, out bool createdNew);
            // Initial ownership is granted only when the mutex is newly created, so createdNew
            // doubles as the first-instance test.
            _mutexOwned = createdNew;

            if (!createdNew)
            {
                // Another instance is already running
                if (e.Args.Length > 0 && e.Args[0].StartsWith("vellefen://", StringComparison.OrdinalIgnoreCase))
                {
                    // Send the URL to the existing instance
                    SendMessageToExistingInstance(e.Args[0]);
                }
                else
                {
                    // Just activate the existing window
                    SendMessageToExistingInstance("");
                    MessageBox.Show("FastTrack AI is already running.", "Already Running", MessageBoxButton.OK, MessageBoxImage.Information);
                }
                // Shutdown does not stop execution here, so the return keeps this second instance
                // from starting its own pipe server and base startup.
                Shutdown();
                return;
            }

            // Start named pipe server to listen for messages from other instances
            _pipeCancellationTokenSource = new CancellationTokenSource();
            // Fire-and-forget: the server loop runs on a pool thread until OnExit cancels the
            // token, and nothing awaits its task.
            _ = Task.Run(() => StartNamedPipeServer(_pipeCancellationTokenSource.Token));

            // Call base first to initialize WPF application
            base.OnStartup(e);

            // Check if launched with URL protocol
            if (e.Args.Length > 0 && e.Args[0].StartsWith("vellefen://", StringComparison.OrdinalIgnoreCase))
            {
                // Process URL protocol after MainWindow is created
                _ = Task.Run(async () =>
                {
                    // This is a fixed one-second wait. If MainWindow is still not ready then,
                    // ShowLicensingTabWithLicense falls back to a message box.
                    await Task.Delay(1000); // Give main window time to initialize
                    // Invoke returns to the UI thread, because ProcessProtocolUrl shows dialogs
                    // and touches the main window.
                    Dispatcher.Invoke(() => ProcessProtocolUrl(e.Args[0]));
                });
            }
        }

        private void SendMessageToExistingInstance(string url)
        {
            try
            {
                using (var client = new NamedPipeClientStream(".", PipeName, PipeDirection.Out))
                {
                    // Waits up to 1000 ms for the first instance's server. A timeout or a missing
                    // pipe throws and lands in the catch below.
                    client.Connect(1000);
                    using (var writer = new StreamWriter(client))
                    {
                        // The message is a single line, matching the server's single
                        // ReadLineAsync. AutoFlush pushes it out before the streams are disposed.
                        writer.AutoFlush = true;
                        writer.WriteLine(url);
                    }
                }
            }
            catch
            {
                // If communication fails, try to activate existing window
                ActivateExistingWindow();
            }
        }

        private void ActivateExistingWindow()
        {
            // Try to find and activate the existing window
            var currentProcess = Process.GetCurrentProcess();
            // Matches by process name only. The loop skips this process's own id and brings
            // forward the first other match.
            var processes = Process.GetProcessesByName("vellefen");
            
            foreach (var process in processes)
            {
                if (process.Id != currentProcess.Id)
                {
                    // Found the other instance, bring it to front
                    NativeMethods.SetForegroundWindow(process.MainWindowHandle);
                    NativeMethods.ShowWindow(process.MainWindowHandle, 9); // SW_RESTORE
                    break;
                }
            }
        }

        private async Task StartNamedPipeServer(CancellationToken cancellationToken)
        {
            while (!cancellationToken.IsCancellationRequested)
            {
                // Any other failure pauses 100 ms and retries. If the token is cancelled during
                // that delay, the exception escapes the method and ends its task as cancelled.
                try
                {
                    // Allows one server instance at a time. Each loop iteration serves exactly one
                    // client, then disposes the pipe and creates a fresh one.
                    using (var pipeServer = new NamedPipeServerStream(PipeName, PipeDirection.In, 1, PipeTransmissionMode.Byte, PipeOptions.Asynchronous))
                    {
                        await pipeServer.WaitForConnectionAsync(cancellationToken);
                        
                        using (var reader = new StreamReader(pipeServer))
                        {
                            // Only the first line is read. An empty line from a plain relaunch
                            // fails the prefix check and is dropped.
                            string message = await reader.ReadLineAsync();
                            if (!string.IsNullOrEmpty(message) && message.StartsWith("vellefen://", StringComparison.OrdinalIgnoreCase))
                            {
                                Dispatcher.Invoke(() =>
                                {
                                    // Bring existing window to front
                                    ActivateExistingWindow();
                                    // Process the protocol URL
                                    ProcessProtocolUrl(message);
                                });
                            }
                        }
                    }
                }
                catch (OperationCanceledException)
                {
                    // Cancellation comes from OnExit and ends the listen loop.
                    break;
                }
                catch
                {
                    // Continue listening even if there's an error
                    await Task.Delay(100, cancellationToken);
                }
            }
        }

        protected override void OnExit(ExitEventArgs e)
        {
            // Cancel unblocks a pending WaitForConnectionAsync so the listener loop stops.
            _pipeCancellationTokenSource?.Cancel();
            _pipeCancellationTokenSource?.Dispose();
            
            // A second instance never owned the mutex, so releasing it there would throw.
            if (_mutexOwned)
            {
                _mutex?.ReleaseMutex();
            }
            _mutex?.Dispose();
            
            base.OnExit(e);
        }

        private async void ProcessProtocolUrl(string url)
        {
            try
            {
                // Parse URL: vellefen://license/activate?key=XXX
                var uri = new Uri(url);
                // Only links with host license are acted on, and any other host is silently
                // ignored. For example, query key=ABC applies ABC at once, while session_id=S1
                // with no key triggers a server lookup.
                if (uri.Host == "license")
                {
                    var query = System.Web.HttpUtility.ParseQueryString(uri.Query);
                    var keyParam = query["key"];
                    var sessionParam = query["session_id"];
                    // If both parameters are present, key wins and session_id is not used.
                    if (!string.IsNullOrEmpty(keyParam))
                    {
                        ShowLicensingTabWithLicense(keyParam);
                    }
                    else if (!string.IsNullOrEmpty(sessionParam))
                    {
                        await FetchAndActivateLicense(sessionParam);
                    }
                    else
                    {
                        MessageBox.Show("No license key or session ID found in activation link.", "Activation Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to process license activation: {ex.Message}", "Activation Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private async Task FetchAndActivateLicense(string sessionId)
        {
            try
            {
                using (var client = new System.Net.Http.HttpClient())
                {
                    client.Timeout = TimeSpan.FromSeconds(10);
                    // The session id is escaped so reserved characters survive in the query
                    // string. The base address comes from AppLicensing.ServerBase.
                    var url = $"{vellefen.AppLicensing.ServerBase("https://licensing.example/api/index.php")}?action=get_license&session_id={Uri.EscapeDataString(sessionId)}";
                    var response = await client.GetAsync(url);
                    var content = await response.Content.ReadAsStringAsync();
                    // Expects a JSON object with a boolean ok. When ok is true, data.license_key
                    // holds the key; otherwise error.message explains why. A missing property
                    // throws and is reported by the catch.
                    var result = System.Text.Json.JsonSerializer.Deserialize<System.Text.Json.JsonElement>(content);
                    if (result.GetProperty("ok").GetBoolean())
                    {
                        var licenseKey = result.GetProperty("data").GetProperty("license_key").GetString();
                        ShowLicensingTabWithLicense(licenseKey);
                    }
                    else
                    {
                        var msg = result.GetProperty("error").GetProperty("message").GetString();
                        MessageBox.Show($"Failed to retrieve license: {msg}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
                    }
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show($"Failed to retrieve license from server: {ex.Message}", "Error", MessageBoxButton.OK, MessageBoxImage.Error);
            }
        }

        private void ShowLicensingTabWithLicense(string licenseKey)
        {
            try
            {
                ActivateExistingWindow();
                // The cast yields null if the main window is not yet created or is not a
                // MainWindow. The key is then shown so the user can enter it by hand.
                var mainWindow = Application.Current.MainWindow as MainWindow;
                if (mainWindow != null)
                {
                    mainWindow.HandleExternalLicenseActivation(licenseKey, true);
                }
                else
                {
                    MessageBox.Show(
                        $"Activated license key {licenseKey}, but the main window is not ready. Please reopen FastTrack AI and paste the key if needed.",
                        "Activation",
                        MessageBoxButton.OK,
                        MessageBoxImage.Information);
                }
            }
            catch (Exception ex)
            {
                // The key is repeated in the error text so it is not lost when applying it fails.
                MessageBox.Show(
                    $"Failed to apply the license key: {ex.Message}\n\nYour license key is: {licenseKey}",
                    "Activation Error",
                    MessageBoxButton.OK,
                    MessageBoxImage.Error);
            }
        }
    }
}
