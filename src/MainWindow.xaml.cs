/*
 * Drives a badge-printing kiosk. On load it restores settings and the device identity, running
 * enrollment when either is incomplete, then starts a printer health monitor, a WebSocket session
 * and a background serial-scanner reconnect loop. Each scanned or typed code is reduced to a
 * person code and filtered by a same-code cooldown. It then waits behind a one-at-a-time gate and
 * goes to the backend, whose reply is either an action to display or a document that is written to
 * temp storage and printed. AppState is the binding surface for the main and status windows, while
 * the optional kiosk window is driven through named states such as CHECKING, PRINTING, SUCCESS and
 * WAITING. WebSocket, printer and scanner events arrive on other threads and are marshalled
 * through the Dispatcher before they touch state or windows.
 */
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Reflection;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using ReactFast.Models;
using ReactFast.Services;
using ReactFast.State;

namespace ReactFast
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Serves as DataContext for this window and for the status window, so every UI-visible
        /// flag (connections, printer health, last error, last scan) is written here.
        /// </summary>
        private readonly AppState _state = new();
        /// <summary>
        /// Built in the constructor over the process-wide HttpClient; used both by the enrollment
        /// dialog and by badge fetches.
        /// </summary>
        private readonly BackendClient _backend;
        private readonly PrinterService _printer = new();
        /// <summary>
        /// Started in BootstrapAsync. Its HealthChanged event feeds OnPrinterHealthChanged, and its
        /// Current value seeds PrinterOk once at startup.
        /// </summary>
        private readonly PrinterMonitorService _printerMonitor = new();
        private readonly ScannerService _scanner = new();

        /// <summary>
        /// Replaced by each EnsureWsConnectedAsync call, which disposes the previous client first;
        /// stays null until an identity exists.
        /// </summary>
        private DeviceWsClient? _ws;
        /// <summary>
        /// A null identity, or one without ApiKey or SerialNumber, triggers enrollment at startup.
        /// ProcessPersonCodeAsync throws if it is still null when a badge is requested.
        /// </summary>
        private DeviceIdentity? _identity;
        /// <summary>
        /// Replaced by freshly loaded settings at bootstrap and after enrollment. UI handlers
        /// change it in place and persist it through LocalStorage.SaveSettingsAsync.
        /// </summary>
        private AppSettings _settings = new AppSettings();

        /// <summary>
        /// Created on demand by OpenStatus_Click; a closed window reports IsVisible false and is
        /// then replaced.
        /// </summary>
        private StatusWindow? _statusWindow;
        /// <summary>
        /// Created on demand. Nearly every kiosk update first checks that it is non-null and
        /// visible, so while it is closed those updates are simply skipped.
        /// </summary>
        private KioskStatusWindow? _kioskStatusWindow;
        /// <summary>
        /// Most recent configUpdated message. WAITING, BLACKLIST and the states shown by
        /// ShowKioskStateSafeAsync are only displayed once this is set, because ShowKioskStateAsync
        /// takes it as input.
        /// </summary>
        private WsConfigUpdated? _lastConfigUpdated;

        /// <summary>
        /// Guards _lastAcceptedPersonCode and _lastAcceptedUtc together. They are read and written
        /// from the scanner callback, the UI thread and pool threads.
        /// </summary>
        private readonly object _scanDedupeLock = new();
        /// <summary>
        /// Count of one: only one badge flow runs at a time, and every other accepted scan waits on
        /// it in ProcessPersonCodeAsync.
        /// </summary>
        private readonly SemaphoreSlim _scanProcessingGate = new(1, 1);
        /// <summary>
        /// Cancels the scanner reconnect loop; each StartScannerAutoConnect call replaces it.
        /// </summary>
        private CancellationTokenSource? _scannerAutoCts;
        /// <summary>
        /// Code and time of the last scan let through by TryAcceptPersonCodeScan;
        /// ForgetAcceptedPersonCodeScan nulls the code when a scan is turned away early.
        /// </summary>
        private string? _lastAcceptedPersonCode;
        private DateTime _lastAcceptedUtc = DateTime.MinValue;
        /// <summary>
        /// Number of ProcessPersonCodeAsync calls that passed the cooldown and have not finished,
        /// counting the one being processed. It is changed only through Interlocked.
        /// </summary>
        private int _scanQueueDepth;
        /// <summary>
        /// A call whose incremented depth exceeds this is dropped. For example, with one flow
        /// running and 14 waiting, the next scan gets position 16 and is rejected.
        /// </summary>
        private const int MaxScanQueueDepth = 15;
        /// <summary>
        /// One client for the whole process, so every backend request made through BackendClient
        /// shares the 25 second timeout.
        /// </summary>
        private static readonly HttpClient SharedHttpClient = new()
        {
            Timeout = TimeSpan.FromSeconds(25)
        };

        /// <summary>
        /// Its token is passed to FetchBadgeAsync. OnClosed cancels it, so an in-flight fetch ends
        /// in the OperationCanceledException branch of ProcessPersonCodeAsync.
        /// </summary>
        private CancellationTokenSource _badgeFlowCts = new();

        // Person code: "P" followed by at least five letters/digits, not part of a longer word (case-insensitive).
        private static readonly Regex PersonCodeRegex = new(
            @"(?<![A-Za-z])P[A-Za-z0-9]{5,}(?![A-Za-z0-9])",
            RegexOptions.Compiled | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// The constructor wires state and events without doing I/O. DataContext is set before
        /// anything binds, and Logger.Initialize runs before the first log call. The scanner port
        /// is opened later by the reconnect loop, not here.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            DataContext = _state;
            Logger.Initialize();
            Logger.Info("MainWindow initializing");
            // Assigned here rather than inline because it depends on the static SharedHttpClient
            // and is readonly.
            _backend = new BackendClient(SharedHttpClient);

            _scanner.QrReceived += OnScannerQrReceived;
            _scanner.ScannerError += OnScannerError;

            // Bootstrap waits for Loaded so the window is on screen and its controls exist.
            // Because IsLoaded is then true, the control writes inside BootstrapAsync also run the
            // TextChanged and Checked handlers.
            Loaded += async (_, __) => await BootstrapAsync();
        }

        /// <summary>
        /// Teardown runs in a fixed order: cancel the badge flow, close the kiosk, stop the
        /// reconnect loop, unhook and dispose the scanner, then unhook and stop the printer
        /// monitor. Each risky step sits in its own try so that one failure does not skip the rest.
        /// </summary>
        protected override void OnClosed(EventArgs e)
        {
            Logger.Info("MainWindow closing");
            
            try
            {
                // Any running FetchBadgeAsync ends with OperationCanceledException. The flow logs
                // that as a cancel and tries to show WAITING.
                _badgeFlowCts.Cancel();
            }
            catch (Exception ex)
            {
                Logger.Warning("Error canceling badge flow", ex);
            }
            
            try
            {
                // Closing the kiosk first means later kiosk checks see a null window and skip
                // their updates.
                _kioskStatusWindow?.Close();
                _kioskStatusWindow = null;
            }
            catch (Exception ex)
            {
                Logger.Warning("Error closing kiosk window", ex);
            }
            
            // Cleanup: Stop background scanner auto-connect
            try
            {
                // The loop notices the cancel at its next check or during Task.Delay and exits.
                _scannerAutoCts?.Cancel();
            }
            catch (Exception ex)
            {
                Logger.Warning("Error canceling scanner auto-connect", ex);
            }
            _scannerAutoCts = null;

            // Cleanup: remove event handlers from scanner
            _scanner.QrReceived -= OnScannerQrReceived;
            // After the handlers are removed, no QR or error event from the scanner reaches this
            // window during or after Dispose.
            _scanner.ScannerError -= OnScannerError;
            _scanner.Dispose();

            try
            {
                // Removing a handler that was never added has no effect, so this is harmless if
                // BootstrapAsync never got this far.
                _printerMonitor.HealthChanged -= OnPrinterHealthChanged;
            }
            catch (Exception ex)
            {
                Logger.Warning("Error removing printer monitor event handler", ex);
            }

            try
            {
                _printerMonitor.Stop();
            }
            catch (Exception ex)
            {
                Logger.Warning("Error stopping printer monitor", ex);
            }
            
            base.OnClosed(e);
        }

        /// <summary>
        /// Startup order matters. Settings load before the identity because the identity's BaseUrl
        /// is taken from settings. Display fields are filled next, then the printer monitor starts,
        /// then the WebSocket connects. The scanner loop and port list come last.
        /// </summary>
        private async Task BootstrapAsync()
        {
            // Old .pdf / .bin files left in Temp (e.g. after a crash) must not lock names on startup.
            BadgeTempStorage.ClearOnStartup();

            // Loaded first because both the enrollment dialog and the BaseUrl override below read
            // it.
            _settings = await LocalStorage.LoadSettingsAsync();
            _identity = await LocalStorage.LoadDeviceAsync();

            // Wenn kein Device vorhanden ODER kein ApiKey/Serial vorhanden:
            // trotzdem eine sichtbare Enrollment-Eingabe anzeigen, sonst ist App "leer" und man weiß nicht wie's weitergeht.
            if (_identity is null || string.IsNullOrWhiteSpace(_identity.ApiKey) || string.IsNullOrWhiteSpace(_identity.SerialNumber))
            {
                // Modal enrollment. On success it replaces _identity and _settings and itself
                // calls EnsureWsConnectedAsync and StartScannerAutoConnect. The calls further down
                // then run a second time, disposing that client and restarting the loop.
                await EnsureEnrolledAsync();
            }
            else
            {
                // The backend address comes from settings rather than from the stored device
                // record.
                _identity.BaseUrl = _settings.BaseUrl;
            }

            // If enrollment was cancelled, the identity stays null and the serial shows as empty.
            _state.DeviceSerial = _identity?.SerialNumber ?? "";
            _state.BackendBaseUrl = _settings.BaseUrl ?? "";
            // Printer status should not block scans.
            _state.DefaultPrinter = _printer.GetDefaultPrinterName();
            // Placeholder until the monitor starts a few steps below and its Current value
            // overwrites both fields.
            _state.PrinterOk = true;
            _state.PrinterIssueText = "";
            
            // Load kiosk printing screen duration
            var ms = _settings.KioskPrintingScreenMs;
            // Keeps the printing screen between 0 and 15000 ms; for example, a stored 20000
            // becomes 15000 and -5 becomes 0. The clamped value is written back into the in-memory
            // settings.
            ms = Math.Clamp(ms, 0, 15000);
            _settings.KioskPrintingScreenMs = ms;
            _state.KioskPrintingScreenMs = ms;
            
            // Load same QR ignore duration
            var ignoreMs = _settings.SameQrIgnoreMs;
            // Cooldown range is 0 to 120000 ms; 0 turns duplicate suppression off in
            // TryAcceptPersonCodeScan.
            ignoreMs = Math.Clamp(ignoreMs, 0, 120000);
            _settings.SameQrIgnoreMs = ignoreMs;
            
            try
            {
                if (PrintingMsBox != null)
                {
                    // Setting Text raises PrintingMsBox_TextChanged. Since the window is loaded,
                    // that handler saves settings again with this same value.
                    PrintingMsBox.Text = ms.ToString();
                    PrintingMsBox.SelectAll();
                }
                if (SameQrIgnoreMsBox != null)
                {
                    // Likewise raises SameQrIgnoreMsBox_TextChanged, which persists the clamped
                    // cooldown.
                    SameQrIgnoreMsBox.Text = ignoreMs.ToString();
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("Error setting PrintingMsBox text", ex);
            }
            try
            {
                if (DeactivatePrintingCheck != null)
                {
                    // Raises the Checked or Unchecked handler, which saves the flag and may
                    // refresh the kiosk.
                    DeactivatePrintingCheck.IsChecked = _settings.DeactivatePrinting;
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("Error setting DeactivatePrintingCheck", ex);
            }
            try
            {
                // Removing before adding keeps a repeated bootstrap from attaching the handler
                // twice.
                _printerMonitor.HealthChanged -= OnPrinterHealthChanged;
                _printerMonitor.HealthChanged += OnPrinterHealthChanged;
                _printerMonitor.Start(1200);
                // Read once right after Start, so the UI reflects current health even before any
                // change event fires.
                _state.PrinterOk = _printerMonitor.Current.IsOk;
                _state.PrinterIssueText = _printerMonitor.Current.Message ?? "";
                Logger.Info("Printer monitor started. Status: " + (_state.PrinterOk ? "OK" : _state.PrinterIssueText));
            }
            catch (Exception ex)
            {
                Logger.Error("Error starting printer monitor", ex);
            }

            // WS immer starten (wenn identity vorhanden)
            await EnsureWsConnectedAsync();

            // Scanner background auto-connect (no WPF-thread port IO; runs even if printer is offline)
            StartScannerAutoConnect();

            // Fills the port dropdown. The reconnect loop also refreshes it on every connection
            // attempt.
            RefreshPorts();
        }

        /// <summary>
        /// Validates and persists the cooldown on each text change. Empty or non-numeric text is
        /// ignored and leaves the setting unchanged. An out-of-range number is rewritten in the
        /// box; for example, "150000" becomes "120000". That rewrite raises this handler again,
        /// which now finds matching text and just saves.
        /// </summary>
        private async void SameQrIgnoreMsBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Guard: XAML can raise TextChanged during InitializeComponent before DI/init is complete
            if (!IsLoaded)
            {
                return;
            }
            if (SameQrIgnoreMsBox == null)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(SameQrIgnoreMsBox.Text))
            {
                return;
            }

            if (!int.TryParse(SameQrIgnoreMsBox.Text, out var ignoreMs))
            {
                return;
            }

            ignoreMs = Math.Clamp(ignoreMs, 0, 120000);

            // Comparing string forms also normalizes leading zeros: "007" parses to 7 and the box
            // is rewritten to "7".
            if (ignoreMs.ToString() != SameQrIgnoreMsBox.Text)
            {
                SameQrIgnoreMsBox.Text = ignoreMs.ToString();
                // The caret moves to the end so that continued typing appends instead of inserting
                // at the start.
                SameQrIgnoreMsBox.CaretIndex = SameQrIgnoreMsBox.Text.Length;
            }

            // Takes effect for the next scan, since TryAcceptPersonCodeScan and
            // ProcessPersonCodeAsync read this setting each time.
            _settings.SameQrIgnoreMs = ignoreMs;

            try
            {
                await LocalStorage.SaveSettingsAsync(_settings);
                Logger.Debug($"Same QR ignore duration updated to {ignoreMs}ms");
            }
            catch (Exception ex)
            {
                Logger.Error("Error saving same QR ignore settings", ex);
            }
        }

        /// <summary>
        /// Returns false only when the same code, compared case-insensitively, was accepted less
        /// than the cooldown ago. Every accepted scan records its code and time, so a different
        /// code starts a new window. Example with a 5000 ms cooldown: P12345 at t=0 is accepted;
        /// again at t=3000 it is rejected and the stamp is not moved; at t=5200 it is accepted and
        /// restamped.
        /// </summary>
        private bool TryAcceptPersonCodeScan(string cleaned)
        {
            var cooldownMs = Math.Clamp(_settings.SameQrIgnoreMs, 0, 120000);
            // With the cooldown at 0, nothing is recorded, so the stored code and time stay as
            // they were before the cooldown was turned off.
            if (cooldownMs <= 0)
            {
                return true;
            }

            lock (_scanDedupeLock)
            {
                // An empty stored code means there is nothing to compare, so any code falls
                // through and is recorded.
                if (!string.IsNullOrWhiteSpace(_lastAcceptedPersonCode) &&
                    string.Equals(_lastAcceptedPersonCode, cleaned, StringComparison.OrdinalIgnoreCase))
                {
                    // Strict less-than: a repeat arriving exactly at the cooldown boundary is
                    // accepted.
                    if ((DateTime.UtcNow - _lastAcceptedUtc).TotalMilliseconds < cooldownMs)
                    {
                        return false;
                    }
                }

                _lastAcceptedPersonCode = cleaned;
                _lastAcceptedUtc = DateTime.UtcNow;
                return true;
            }
        }

        /// <summary>
        /// A scan that is turned away before the backend sees it (queue full, no connection,
        /// printer issue) does not hold the cooldown, so the same code can be scanned again at once.
        /// </summary>
        private void ForgetAcceptedPersonCodeScan(string cleaned)
        {
            lock (_scanDedupeLock)
            {
                // Cleared only while the stored code is still this one. If another code was
                // accepted in between, that code keeps its cooldown. The timestamp is left in
                // place and no longer matters once the code is null.
                if (string.Equals(_lastAcceptedPersonCode, cleaned, StringComparison.OrdinalIgnoreCase))
                {
                    _lastAcceptedPersonCode = null;
                }
            }
        }

        /// <summary>
        /// Same validation pattern as the cooldown box, but for the printing-screen duration in the
        /// 0 to 15000 ms range. The value is also pushed into _state for display. For example,
        /// "20000" is rewritten to "15000" and the rewrite's own TextChanged then saves.
        /// </summary>
        private async void PrintingMsBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // Guard: XAML can raise TextChanged during InitializeComponent before DI/init is complete
            if (!IsLoaded)
            {
                return;
            }
            if (PrintingMsBox == null)
            {
                return;
            }
            if (string.IsNullOrWhiteSpace(PrintingMsBox.Text))
            {
                return;
            }

            if (!int.TryParse(PrintingMsBox.Text, out var ms))
            {
                return;
            }

            // Clamp value
            ms = Math.Clamp(ms, 0, 15000);

            if (ms.ToString() != PrintingMsBox.Text)
            {
                PrintingMsBox.Text = ms.ToString();
                PrintingMsBox.CaretIndex = PrintingMsBox.Text.Length;
            }

            // The badge flow reads _settings.KioskPrintingScreenMs; the _state copy is for
            // display.
            _state.KioskPrintingScreenMs = ms;
            _settings.KioskPrintingScreenMs = ms;

            // Save settings
            try
            {
                await LocalStorage.SaveSettingsAsync(_settings);
                Logger.Debug($"Kiosk printing screen duration updated to {ms}ms");
            }
            catch (Exception ex)
            {
                Logger.Error("Error saving settings", ex);
            }
        }

        /// <summary>
        /// Runs a thread-pool loop. While the scanner is closed, it tries TryAutoConnect with the
        /// saved port and baud rate and reports the outcome on the UI thread. It polls every 10 s
        /// while the port is open and every 3 s otherwise. Calling again cancels the previous loop,
        /// which exits at its next check or delay.
        /// </summary>
        private void StartScannerAutoConnect()
        {
            try { _scannerAutoCts?.Cancel(); } catch (Exception ex) { Logger.Warning("Error canceling previous scanner auto-connect", ex); }
            _scannerAutoCts = new CancellationTokenSource();
            var ct = _scannerAutoCts.Token;

            _ = Task.Run(async () =>
            {
                Logger.Info("Scanner auto-connect loop started");
                
                while (!ct.IsCancellationRequested)
                {
                    try
                    {
                        if (!_scanner.IsOpen)
                        {
                            // Runs on the pool thread so port probing never blocks the UI.
                            // usedPort is the port actually opened and may differ from the saved
                            // one.
                            var ok = _scanner.TryAutoConnect(_settings.ComPort, _settings.BaudRate, out var usedPort, out var err);
                            // With an async lambda, InvokeAsync completes once the lambda reaches
                            // its first await. The loop can therefore move on to its delay before
                            // the settings save finishes.
                            await Dispatcher.InvokeAsync(async () =>
                            {
                                // keep dropdown in sync
                                RefreshPorts();

                                if (ok)
                                {
                                    _state.ScannerConnected = true;
                                    _state.LastError = "";
                                    Logger.Info($"Scanner connected on port: {usedPort}");

                                    if (!string.IsNullOrWhiteSpace(usedPort))
                                    {
                                        // The port that worked becomes the saved port, which is
                                        // passed to TryAutoConnect and preferred by RefreshPorts
                                        // from then on.
                                        _settings.ComPort = usedPort;
                                        if (PortBox != null) PortBox.SelectedItem = usedPort;
                                        await LocalStorage.SaveSettingsAsync(_settings);
                                    }
                                }
                                else
                                {
                                    _state.ScannerConnected = false;
                                    // A failure without error text leaves LastError unchanged.
                                    if (!string.IsNullOrWhiteSpace(err))
                                    {
                                        _state.LastError = "Scanner not connected: " + err;
                                        Logger.Debug("Scanner auto-connect failed: " + err);
                                    }
                                }
                            });
                        }
                    }
                    catch (Exception ex)
                    {
                        // Exceptions from a single attempt are logged and shown, and the loop
                        // keeps running.
                        Logger.Warning("Scanner auto-connect error", ex);
                        await Dispatcher.InvokeAsync(() =>
                        {
                            _state.ScannerConnected = false;
                            _state.LastError = "Scanner auto-connect failed: " + ex.Message;
                        });
                    }

                    // connected => an selten pollen, sonst häufiger
                    var delay = _scanner.IsOpen ? 10000 : 3000;
                    // A cancel during the wait ends the loop at once instead of after up to 10 s.
                    try { await Task.Delay(delay, ct); } catch (OperationCanceledException) { break; }
                }
                
                Logger.Info("Scanner auto-connect loop stopped");
            }, ct);
        }

        /// <summary>
        /// In this mode scans expect an action reply from the backend, and printer health no longer
        /// blocks scans or kiosk screens.
        /// </summary>
        private bool IsWithoutPrintingMode => _settings.DeactivatePrinting;

        /// <summary>
        /// Saves the flag first. If printing was just deactivated and the kiosk is showing, any
        /// printer-issue screen is cleared because printer health no longer matters: the kiosk
        /// shows no-connection while the socket is down, otherwise WAITING. Turning printing back
        /// on leaves the kiosk as it is until the next printer or connection event.
        /// </summary>
        private async void DeactivatePrintingCheck_Changed(object sender, RoutedEventArgs e)
        {
            // Guard: XAML can raise Checked/Unchecked during InitializeComponent before init is complete
            if (!IsLoaded)
            {
                return;
            }
            if (DeactivatePrintingCheck == null)
            {
                return;
            }

            // IsChecked is nullable; the indeterminate state counts as printing enabled.
            _settings.DeactivatePrinting = DeactivatePrintingCheck.IsChecked == true;
            try
            {
                await LocalStorage.SaveSettingsAsync(_settings);
                Logger.Info($"Deactivate printing: withoutPrinting={_settings.WithoutPrintingValue}");
            }
            catch (Exception ex)
            {
                Logger.Error("Error saving deactivate printing setting", ex);
            }

            if (!IsWithoutPrintingMode || _kioskStatusWindow is null || !_kioskStatusWindow.IsVisible)
            {
                return;
            }

            try
            {
                if (!_state.WsConnected)
                {
                    await _kioskStatusWindow.ShowNoConnectionAsync();
                    return;
                }

                await _kioskStatusWindow.ClearPrinterIssueAsync();
                if (_lastConfigUpdated != null)
                {
                    await _kioskStatusWindow.ShowKioskStateAsync("WAITING", _lastConfigUpdated);
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("Error updating kiosk after deactivate printing toggle", ex);
            }
        }

        /// <summary>
        /// Picks one kiosk screen for a connection change, by priority: no connection first, then a
        /// printer issue (only while printing is active), then WAITING with the last configuration.
        /// It stops at the first case that applies.
        /// </summary>
        private async Task UpdateKioskForWsStateAsync(bool connected)
        {
            try
            {
                if (_kioskStatusWindow is null || !_kioskStatusWindow.IsVisible)
                {
                    return;
                }

                if (!connected)
                {
                    await _kioskStatusWindow.ShowNoConnectionAsync();
                    Logger.Debug("Kiosk: Showing no connection");
                    return;
                }

                // Clears the no-connection overlay before choosing what to show next, so a
                // reconnect never leaves it on screen.
                await _kioskStatusWindow.ClearNoConnectionAsync();

                if (!IsWithoutPrintingMode && !_state.PrinterOk)
                {
                    await _kioskStatusWindow.ShowPrinterIssueAsync(_state.PrinterIssueText);
                    Logger.Debug("Kiosk: Showing printer issue: " + _state.PrinterIssueText);
                    return;
                }

                if (_lastConfigUpdated != null)
                {
                    await _kioskStatusWindow.ShowKioskStateAsync("WAITING", _lastConfigUpdated);
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("Error updating kiosk for WS state", ex);
            }
        }

        /// <summary>
        /// Each call builds a fresh client after disposing the old one. All handlers are attached
        /// before ConnectAsync, so early events are not missed. It does nothing without an
        /// identity. A connect failure marks the socket down and shows no-connection on the kiosk.
        /// </summary>
        private async Task EnsureWsConnectedAsync()
        {
            if (_identity is null) return;

            try
            {
                if (_ws is not null)
                {
                    await _ws.DisposeAsync();
                }

                _ws = new DeviceWsClient();
                // Client events can arrive on any thread. Invoke sets the bound flag
                // synchronously, and InvokeAsync updates the kiosk without making the client's
                // callback wait for kiosk rendering.
                _ws.ConnectedChanged += (connected) => 
                {
                    Dispatcher.Invoke(() => _state.WsConnected = connected);
                    // Update kiosk window when WS connection changes
                    Dispatcher.InvokeAsync(async () => await UpdateKioskForWsStateAsync(connected));
                };
                
                _ws.Error += (msg) => Dispatcher.Invoke(() => _state.LastError = msg);
                _ws.Info += (msg) => Logger.Info(msg);
                // The server reports another active session for this device, so the app is shown
                // as disconnected with the server's message and the kiosk switches to
                // no-connection.
                _ws.SessionAlreadyActive += (msg) =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        _state.WsConnected = false;
                        _state.LastError = msg;
                    });
                    Dispatcher.InvokeAsync(async () =>
                    {
                        try
                        {
                            if (_kioskStatusWindow != null && _kioskStatusWindow.IsVisible)
                            {
                                await _kioskStatusWindow.ShowNoConnectionAsync();
                            }
                        }
                        catch (Exception ex)
                        {
                            Logger.Warning("Error showing kiosk after SESSION_ALREADY_ACTIVE", ex);
                        }
                    });
                };
                // The client stopped retrying the session conflict. Only state and log are
                // updated; the kiosk keeps its current screen.
                _ws.SessionConflictGaveUp += (msg) =>
                {
                    Dispatcher.Invoke(() =>
                    {
                        _state.WsConnected = false;
                        _state.LastError = msg;
                    });
                    Logger.Warning(msg);
                };
                // configUpdated and scanAck messages arrive through this handler.
                _ws.ServerMessage += OnWsServerMessage;

                await _ws.ConnectAsync(_settings.BaseUrl, _identity.SerialNumber, _identity.ApiKey);
            }
            catch (Exception ex)
            {
                // The catch sets bound state directly, while the kiosk refresh goes through the
                // Dispatcher.
                _state.WsConnected = false;
                _state.LastError = "WS connect failed: " + ex.Message;
                try
                {
                    await Dispatcher.InvokeAsync(async () => await UpdateKioskForWsStateAsync(false));
                }
                catch (Exception ex2)
                {
                    Logger.Warning("Error updating kiosk after WS connect failure", ex2);
                }
            }
        }

        /// <summary>
        /// Handles WebSocket server messages (<c>scanAck</c>, <c>configUpdated</c>) on the UI thread.
        /// </summary>
        private void OnWsServerMessage(string json)
        {
            // Parsing and handling both run on the UI thread. A message without a type, or with a
            // type other than scanAck or configUpdated, is ignored.
            _ = Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    using var doc = JsonDocument.Parse(json);
                    if (!doc.RootElement.TryGetProperty("type", out var typeEl))
                        return;

                    var type = (typeEl.GetString() ?? "").Trim();
                    if (type.Equals("scanAck", StringComparison.OrdinalIgnoreCase))
                    {
                        // scanAck is handled from the already parsed element; only blacklist
                        // acknowledgements lead to any change.
                        await HandleScanAckAsync(doc.RootElement);
                        return;
                    }

                    if (!type.Equals("configUpdated", StringComparison.OrdinalIgnoreCase))
                        return;

                    // configUpdated is deserialized again as a typed message. A message without a
                    // ui part is dropped and does not replace _lastConfigUpdated.
                    var msg = JsonSerializer.Deserialize<WsConfigUpdated>(json);
                    if (msg?.Ui == null)
                        return;

                    // Stored even while the kiosk is hidden, so opening the kiosk later applies it
                    // immediately.
                    _lastConfigUpdated = msg;

                    if (_kioskStatusWindow != null && _kioskStatusWindow.IsVisible)
                    {
                        // A printer issue or lost connection keeps priority over the new
                        // configuration. The configuration is still stored and is used when those
                        // screens later give way to WAITING.
                        if (!IsWithoutPrintingMode && !_state.PrinterOk)
                        {
                            await _kioskStatusWindow.ShowPrinterIssueAsync(_state.PrinterIssueText);
                            return;
                        }

                        if (!_state.WsConnected)
                        {
                            await _kioskStatusWindow.ShowNoConnectionAsync();
                            return;
                        }

                        await _kioskStatusWindow.ApplyConfigUpdatedAsync(msg);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warning("Error parsing WS server message", ex);
                }
            });
        }

        /// <summary>
        /// Handles a <c>scanAck</c> whose code or <c>ui.denialReason</c> reports a blacklisted participant type.
        /// </summary>
        private async Task HandleScanAckAsync(JsonElement root)
        {
            // Kiosk-only: ignore accidental scans while admin rules UI is open.
            if (root.TryGetProperty("ui", out var uiModeCheck) &&
                uiModeCheck.ValueKind == JsonValueKind.Object &&
                uiModeCheck.TryGetProperty("mode", out var modeEl))
            {
                // A non-empty mode other than SELF_CHECKIN drops the whole ack. A missing or empty
                // mode is processed normally.
                var mode = (modeEl.GetString() ?? "").Trim();
                if (mode.Length > 0 && !mode.Equals("SELF_CHECKIN", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            // Exceptions thrown while reading the ack, such as GetString on a value that is not a
            // string, end in the catch of OnWsServerMessage and are logged.
            var qr = root.TryGetProperty("code", out var codeProp) ? codeProp.GetString() : null;
            string? denialReason = null;
            string? message = null;
            string? lottieUrl = null;

            if (root.TryGetProperty("ui", out var ui) && ui.ValueKind == JsonValueKind.Object)
            {
                if (ui.TryGetProperty("denialReason", out var dr))
                    denialReason = dr.GetString();
                if (ui.TryGetProperty("message", out var m))
                    message = m.GetString();
                if (ui.TryGetProperty("lottieUrl", out var l))
                    lottieUrl = l.GetString();

                // participantTypeId is only written to the debug log and does not affect the
                // outcome.
                if (ui.TryGetProperty("participant", out var pEl) && pEl.ValueKind == JsonValueKind.Object &&
                    pEl.TryGetProperty("participantTypeId", out var ptidEl))
                {
                    var ptid = ptidEl.GetString();
                    if (!string.IsNullOrWhiteSpace(ptid))
                    {
                        Logger.Debug($"scanAck PARTICIPANT_TYPE_BLACKLIST participantTypeId={ptid}");
                    }
                }
            }

            // The ack counts as a blacklist when either the code field or the denial reason equals
            // the marker, compared case-insensitively. Any other ack ends here without changes.
            var blacklist =
                string.Equals(qr, "PARTICIPANT_TYPE_BLACKLIST", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(denialReason, "PARTICIPANT_TYPE_BLACKLIST", StringComparison.OrdinalIgnoreCase);
            if (!blacklist)
            {
                return;
            }

            var displayMessage = string.IsNullOrWhiteSpace(message)
                ? "participant type not allowed for badge printing"
                : message.Trim();
            // LastError is updated even when the kiosk is closed or has no configuration yet.
            _state.LastError = displayMessage;

            // Kiosk window is the user-facing state surface.
            if (_kioskStatusWindow is null || !_kioskStatusWindow.IsVisible || _lastConfigUpdated == null)
            {
                return;
            }

            try
            {
                // lottieUrl from the ack, if present, is passed along for this state.
                await _kioskStatusWindow.ShowKioskStateAsync("BLACKLIST", _lastConfigUpdated, lottieUrl);
            }
            catch (Exception ex)
            {
                Logger.Warning("Error showing BLACKLIST kiosk state (scanAck)", ex);
            }

            // After 4 s the kiosk returns to WAITING if it is still open. The delay runs off the
            // UI thread, and only the state change is marshalled back.
            _ = Task.Run(async () =>
            {
                await Task.Delay(4000);
                try
                {
                    await Dispatcher.InvokeAsync(async () =>
                    {
                        if (_kioskStatusWindow is not null && _kioskStatusWindow.IsVisible && _lastConfigUpdated != null)
                        {
                            await _kioskStatusWindow.ShowKioskStateAsync("WAITING", _lastConfigUpdated);
                        }
                    });
                }
                catch (Exception ex)
                {
                    Logger.Warning("Error showing WAITING after scanAck blacklist", ex);
                }
            });
        }

        /// <summary>
        /// Updates the bound health fields synchronously, then refreshes the kiosk asynchronously
        /// by priority: no connection, then a printer issue while printing is active, then WAITING.
        /// While printing is deactivated, any health change with the socket up sends the kiosk to
        /// WAITING.
        /// </summary>
        private void OnPrinterHealthChanged(PrinterHealth h)
        {
            Dispatcher.Invoke(() =>
            {
                _state.PrinterOk = h.IsOk;
                _state.PrinterIssueText = h.Message ?? "";
            });

            _ = Dispatcher.InvokeAsync(async () =>
            {
                try
                {
                    if (_kioskStatusWindow is null || !_kioskStatusWindow.IsVisible)
                    {
                        return;
                    }

                    // WS takes priority in "withPrinting".
                    if (!_state.WsConnected)
                    {
                        await _kioskStatusWindow.ShowNoConnectionAsync();
                        return;
                    }

                    if (!IsWithoutPrintingMode && !h.IsOk)
                    {
                        await _kioskStatusWindow.ShowPrinterIssueAsync(h.Message);
                        return;
                    }

                    // The issue overlay is cleared only in printing mode; in deactivated mode the
                    // checkbox handler already cleared it.
                    if (!IsWithoutPrintingMode)
                    {
                        await _kioskStatusWindow.ClearPrinterIssueAsync();
                    }

                    if (_lastConfigUpdated != null)
                    {
                        await _kioskStatusWindow.ShowKioskStateAsync("WAITING", _lastConfigUpdated);
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warning("Error updating kiosk after printer health change", ex);
                }
            });
        }

        /// <summary>
        /// Extracts personCode from QR code that may contain additional text.
        /// Example: "P10176512 EXH_R1_1" -> "P10176512"
        /// </summary>
        private static string? ExtractPersonCode(string? raw)
        {
            // Null or blank input yields null, and callers then fall back to the raw text.
            if (string.IsNullOrWhiteSpace(raw))
                return null;

            // Only the first match is used. Because of the letter lookbehind, "XP12345" yields
            // nothing, while "1P12345" yields "P12345", and "P12345-AB" yields "P12345".
            var match = PersonCodeRegex.Match(raw);
            if (!match.Success)
            {
                Logger.Debug($"No PersonCode found in QR: {raw}");
                return null;
            }

            var code = match.Value.Trim();
            // Normalize a lowercase "p" prefix to uppercase.
            if (code.Length > 0 && code[0] == 'p')
            {
                // Only the first character is uppercased, so "p1a2b3" becomes "P1a2b3".
                code = "P" + code.Substring(1);
            }

            // Validate length (minimum 6 characters)
            if (code.Length < 6)
            {
                Logger.Debug($"PersonCode too short: {code} (from: {raw})");
                return null;
            }

            Logger.Debug($"Extracted PersonCode: {code} from QR: {raw}");
            return code;
        }

        /// <summary>
        /// Raised by the scanner service. Text without a recognisable code is passed on unchanged
        /// as the code. Bound fields are set synchronously before processing begins.
        /// </summary>
        private void OnScannerQrReceived(string qr)
        {
            // ProcessPersonCodeAsync runs the extraction again, which makes no difference to a
            // value that was already extracted.
            var extractedCode = ExtractPersonCode(qr) ?? qr; // Fallback zu original wenn nicht extrahierbar

            // Invoke blocks the scanner callback until the UI fields are updated.
            Dispatcher.Invoke(() =>
            {
                _state.LastScan = qr;
                _state.LastError = "";
                _state.PersonCode = extractedCode;
            });

            // Not awaited, so the scanner callback returns at once. Ordering and limits are
            // enforced inside by the cooldown, the queue counter and the gate.
            _ = ProcessPersonCodeAsync(extractedCode);

            Logger.Info($"QR scanned: {qr} -> extracted: {extractedCode}");
        }

        private void OnScannerError(string message)
        {
            Dispatcher.Invoke(() =>
            {
                _state.LastError = message;
            });

            Logger.Warning("Scanner error: " + message);
        }

        /// <summary>Reads an action (state, message, lottie URL) from a backend result; a result carrying document bytes is not an action.</summary>
        private static bool TryExtractAction(object? fetch, out object? stateRaw, out string? uiMessage, out string? uiLottieUrl)
        {
            stateRaw = null;
            uiMessage = null;
            uiLottieUrl = null;
            if (fetch == null)
            {
                return false;
            }

            // A bare (bytes, name, type) tuple is treated as a document, not an action.
            if (fetch is ValueTuple<byte[], string?, string?>)
            {
                return false;
            }

            // With an explicit IsAction flag, the state comes from UiState or else Action, and the
            // message from UiMessage or else Message. TryGetString returns true for a property
            // that exists but is null, so a null UiMessage stops the fallback to Message.
            if (TryGetBool(fetch, "IsAction", out var isAction) && isAction)
            {
                TryGetObject(fetch, "UiState", out stateRaw);
                if (stateRaw == null)
                {
                    TryGetObject(fetch, "Action", out stateRaw);
                }

                if (TryGetString(fetch, "UiMessage", out var m))
                {
                    uiMessage = m;
                }
                else if (TryGetString(fetch, "Message", out m))
                {
                    uiMessage = m;
                }

                if (TryGetString(fetch, "UiLottieUrl", out var l))
                {
                    uiLottieUrl = l;
                }

                return true;
            }

            // Without the flag, a non-null UiState or Action makes the result an action, unless a
            // non-empty Bytes array is also present; in that case the document wins.
            TryGetObject(fetch, "UiState", out var state);
            TryGetObject(fetch, "Action", out var action);
            if (state is null && action is null)
            {
                return false;
            }

            if (TryGetBytes(fetch, "Bytes", out var actBytes) && actBytes != null && actBytes.Length > 0)
            {
                return false;
            }

            stateRaw = state ?? action;
            if (TryGetString(fetch, "UiMessage", out var uiMsg))
            {
                uiMessage = uiMsg;
            }
            else if (TryGetString(fetch, "Message", out var plainMsg))
            {
                uiMessage = plainMsg;
            }

            if (TryGetString(fetch, "UiLottieUrl", out var lottieUrl))
            {
                uiLottieUrl = lottieUrl;
            }

            return true;
        }

        /// <summary>Binary document from a (bytes, fileName, contentType) tuple or from a result's <c>Bytes</c> property.</summary>
        private static bool TryExtractDocument(object? fetch, out byte[]? bytes, out string? fileName, out string? contentType, out string? error)
        {
            bytes = null;
            fileName = null;
            contentType = null;
            error = null;
            if (fetch == null)
            {
                error = "Fetch result is null.";
                return false;
            }

            if (fetch is ValueTuple<byte[], string?, string?> tuple)
            {
                // The tuple's bytes may be null; the caller substitutes an empty array.
                bytes = tuple.Item1;
                fileName = tuple.Item2;
                contentType = tuple.Item3;
                return true;
            }

            // A Bytes property that exists but is null still returns true with null bytes. A
            // non-byte[] value or a missing property fails with the error text.
            if (!TryGetBytes(fetch, "Bytes", out bytes))
            {
                error = "Result has no Bytes.";
                return false;
            }

            // The file name and content type are optional, and their absence does not fail
            // extraction.
            _ = TryGetString(fetch, "FileName", out fileName);
            _ = TryGetString(fetch, "ContentType", out contentType);
            return true;
        }

        /// <summary>
        /// The four reflection helpers share one contract. They return false when the object is
        /// null or has no public instance property of that name, matched case-insensitively. They
        /// return true when the property exists, even if its value is null. This one converts any
        /// non-null value with ToString.
        /// </summary>
        private static bool TryGetString(object? obj, string prop, out string? value)
        {
            value = null;
            if (obj is null)
            {
                return false;
            }

            var p = obj.GetType().GetProperty(prop, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (p is null)
            {
                return false;
            }

            var raw = p.GetValue(obj);
            if (raw is null)
            {
                return true; // prop exists; value null
            }

            value = raw.ToString();
            return true;
        }

        /// <summary>
        /// Accepts a real bool or text that bool.TryParse understands, such as "True" or "false".
        /// Any other value returns false with value false; a null value returns true with value
        /// false.
        /// </summary>
        private static bool TryGetBool(object? obj, string prop, out bool value)
        {
            value = false;
            if (obj is null)
            {
                return false;
            }

            var p = obj.GetType().GetProperty(prop, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (p is null)
            {
                return false;
            }

            var raw = p.GetValue(obj);
            if (raw is null)
            {
                return true;
            }

            if (raw is bool b)
            {
                value = b;
                return true;
            }

            if (bool.TryParse(raw.ToString(), out var b2))
            {
                value = b2;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns true only for a null value or a byte[]. A value of any other type returns false
        /// with bytes null.
        /// </summary>
        private static bool TryGetBytes(object? obj, string prop, out byte[]? bytes)
        {
            bytes = null;
            if (obj is null)
            {
                return false;
            }

            var p = obj.GetType().GetProperty(prop, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (p is null)
            {
                return false;
            }

            var raw = p.GetValue(obj);
            if (raw is null)
            {
                return true;
            }

            if (raw is byte[] ba)
            {
                bytes = ba;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns the raw value of any type. True means the property exists, whether or not its
        /// value is null.
        /// </summary>
        private static bool TryGetObject(object? obj, string prop, out object? value)
        {
            value = null;
            if (obj is null)
            {
                return false;
            }

            var p = obj.GetType().GetProperty(prop, BindingFlags.Public | BindingFlags.Instance | BindingFlags.IgnoreCase);
            if (p is null)
            {
                return false;
            }

            value = p.GetValue(obj);
            return true;
        }

        /// <summary>Shows a kiosk state when the kiosk window is open and a configuration is known; errors are logged.</summary>
        private async Task ShowKioskStateSafeAsync(string state, string? customLottieUrl = null, bool fast = false)
        {
            if (_kioskStatusWindow == null || !_kioskStatusWindow.IsVisible || _lastConfigUpdated == null)
            {
                return;
            }

            try
            {
                // The fast path calls ShowKioskStateFastAsync, which receives no configuration
                // argument. The normal path passes _lastConfigUpdated.
                if (fast)
                {
                    if (Dispatcher.CheckAccess())
                    {
                        await _kioskStatusWindow.ShowKioskStateFastAsync(state, customLottieUrl);
                    }
                    else
                    {
                        // Off the UI thread, InvokeAsync yields the Task produced on the UI
                        // thread. The double await waits for that task to finish, not just for it
                        // to start.
                        await await Dispatcher.InvokeAsync(() => _kioskStatusWindow.ShowKioskStateFastAsync(state, customLottieUrl));
                    }
                }
                else
                {
                    if (Dispatcher.CheckAccess())
                    {
                        await _kioskStatusWindow.ShowKioskStateAsync(state, _lastConfigUpdated, customLottieUrl);
                    }
                    else
                    {
                        await await Dispatcher.InvokeAsync(() => _kioskStatusWindow.ShowKioskStateAsync(state, _lastConfigUpdated, customLottieUrl));
                    }
                }
            }
            catch (Exception ex)
            {
                Logger.Warning($"Error showing kiosk state '{state}'", ex);
            }
        }

        /// <summary>
        /// Strict: only Code -> Backend -> PDF -> Print (keine Hardcoded-Fälle)
        /// </summary>
        private async Task ProcessPersonCodeAsync(string? personCode)
        {
            // The pipeline runs in order: clean the code, apply the cooldown, count into the
            // queue, wait on the gate, check connection and printer, show CHECKING, fetch, then
            // handle either an action or a document, and finally return to WAITING. The gate is
            // held through every display delay, so a queued scan starts only after the previous
            // one reaches WAITING. For manual entry, extraction turns "  p10176512 EXH " into
            // "P10176512". Text without a code is used trimmed as it stands.
            var cleaned = ExtractPersonCode(personCode) ?? personCode ?? string.Empty;
            cleaned = cleaned.Trim();

            if (string.IsNullOrWhiteSpace(cleaned))
            {
                await Dispatcher.InvokeAsync(() =>
                {
                _state.LastError = "Please enter a person code.";
                });
                return;
            }

            // The cooldown check comes before queueing, so suppressed duplicates never count
            // toward the queue depth.
            if (!TryAcceptPersonCodeScan(cleaned))
            {
                var cooldownMs = Math.Clamp(_settings.SameQrIgnoreMs, 0, 120000);
                await Dispatcher.InvokeAsync(() =>
                {
                    _state.LastError = $"Same code ignored ({cooldownMs} ms cooldown).";
                });
                Logger.Debug($"Ignored duplicate scan for {cleaned} within {cooldownMs}ms");
                return;
            }

            // The increment happens before the limit check, and the outer finally always
            // decrements. Dropped calls are therefore counted too, and the depth returns to zero
            // when all flows end.
            var queuePos = Interlocked.Increment(ref _scanQueueDepth);
            var gateAcquired = false;
            try
            {
                // Early rejections call ForgetAcceptedPersonCodeScan so the person can rescan the
                // same code immediately.
                if (queuePos > MaxScanQueueDepth)
                {
                    Logger.Warning($"Scan queue full ({MaxScanQueueDepth}), dropping: {cleaned}");
                    ForgetAcceptedPersonCodeScan(cleaned);
                    await Dispatcher.InvokeAsync(() =>
                    {
                        _state.LastError = $"Scan queue full – please wait ({MaxScanQueueDepth} pending).";
                    });
                    return;
                }

                // Position 1 means nothing else is in flight, so no queued message is shown.
                if (queuePos > 1)
                {
                    Logger.Info($"Scan queued: {cleaned} (position {queuePos})");
                    await Dispatcher.InvokeAsync(() =>
                    {
                        _state.LastError = $"Scan queued (position {queuePos})…";
                    });
                }

                // With ConfigureAwait(false) the rest may run on a pool thread, which is why the
                // bound-state writes below go through the Dispatcher.
                await _scanProcessingGate.WaitAsync().ConfigureAwait(false);
                // The flag makes the finally release the semaphore only after a successful wait,
                // so calls dropped for a full queue never release it.
                gateAcquired = true;

                if (queuePos > 1)
                {
                    Logger.Info($"Scan dequeued, processing: {cleaned}");
                }

                // WS muss da sein, sonst keine Auslösung
                if (!_state.WsConnected)
                {
                    ForgetAcceptedPersonCodeScan(cleaned);
                    await Dispatcher.InvokeAsync(() =>
                    {
                        _state.LastError = "Lost connection";
                    });

                    if (_kioskStatusWindow != null && _kioskStatusWindow.IsVisible)
                    {
                        try
                        {
                            await await Dispatcher.InvokeAsync(() => _kioskStatusWindow.ShowNoConnectionAsync());
                        }
                        catch (Exception ex)
                        {
                            Logger.Warning("Error showing no connection in kiosk", ex);
                        }
                    }
                    return;
                }
                // The printer check is skipped entirely while printing is deactivated.
                if (!IsWithoutPrintingMode && !_state.PrinterOk)
                {
                    ForgetAcceptedPersonCodeScan(cleaned);
                    await Dispatcher.InvokeAsync(() =>
                    {
                        _state.LastError = "Printer issue: " + (_state.PrinterIssueText ?? "Unknown");
                    });

                    if (_kioskStatusWindow != null && _kioskStatusWindow.IsVisible)
                    {
                        try
                        {
                            await await Dispatcher.InvokeAsync(() => _kioskStatusWindow.ShowPrinterIssueAsync(_state.PrinterIssueText));
                        }
                        catch (Exception ex)
                        {
                            Logger.Warning("Error showing printer issue in kiosk", ex);
                        }
                    }
                    return;
                }

                // UI: Checking Kiosk-State anzeigen
                await ShowKioskStateSafeAsync("CHECKING", customLottieUrl: null, fast: true);

                Logger.Info($"Badge flow start: {cleaned}");

                // Checked after the gate. The exception lands in the general catch below and shows
                // an error state on the kiosk.
                if (_identity == null)
                {
                    throw new Exception("Device not enrolled (identity missing).");
                }

                // Request the badge document (or an action) from the backend.
                var responseGapSw = new Stopwatch();
                // Stays 0 until the first terminal screen is claimed. CompareExchange from 0 to 1
                // lets only one of the main flow and the post-response watchdog log the timing
                // summary.
                var terminalUiDone = 0;
                // Set once document bytes are known. The watchdog uses it to choose between
                // PRINTING and DENIED.
                byte[]? pdfReadyForWatchdog = null;
                var responseMs = 0L;
                var gapHadConfigRefresh = 0;
                var gapHadLottieDownload = 0;
                var gapLottieUrls = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);

                // Writes one timing line per flow. The responseToPrintingMs field holds the gap to
                // whichever terminal state was reached. Watchdog lines are logged as warnings.
                void LogBadgeTimingSummary(string terminalState, long responseMs, long responseToTerminalMs, bool watchdog = false)
                {
                    var lottieUrls = gapLottieUrls.IsEmpty ? "-" : string.Join(",", gapLottieUrls.Keys);
                    var line = $"BadgeTiming personCode={cleaned} responseMs={responseMs} responseToPrintingMs={responseToTerminalMs} " +
                               $"hadConfigRefreshDuringGap={(gapHadConfigRefresh != 0 ? "true" : "false")} " +
                               $"hadLottieDownloadDuringGap={(gapHadLottieDownload != 0 ? "true" : "false")} " +
                               $"lottieUrlsAttempted={lottieUrls}" +
                               (watchdog ? " watchdog=true" : "") +
                               " terminalState=" + terminalState;
                    if (watchdog)
                    {
                        Logger.Warning(line);
                        return;
                    }

                    Logger.Info(line);
                }

                // The static hooks are swapped for the length of this flow and restored in the
                // finally. Meanwhile they record config refreshes and Lottie downloads that happen
                // between the response and the terminal screen.
                var configRefreshPrevious = KioskStatusWindow.ConfigRefreshWhileBusy;
                var lottieDownloadPrevious = LottieCacheService.DownloadAttempted;
                KioskStatusWindow.ConfigRefreshWhileBusy = () => Interlocked.Exchange(ref gapHadConfigRefresh, 1);
                LottieCacheService.DownloadAttempted = url =>
                {
                    Interlocked.Exchange(ref gapHadLottieDownload, 1);
                    if (!string.IsNullOrWhiteSpace(url))
                    {
                        gapLottieUrls.TryAdd(url.Trim(), 0);
                    }
                };
                CancellationTokenSource? postResponseWdCts = null;
                Task? postResponseWatchdogTask = null;
                object? badgeResult = null;
                try
                {
                    using var watchdogCts = new CancellationTokenSource();

                    // Fall back from CHECKING to WAITING when the backend takes too long.
                    var checkingWatchdogTask = Task.Run(async () =>
                    {
                        try
                        {
                            // If no response arrives within 12 s, the kiosk is asked to
                            // ForceWaitingIfCheckingAsync; an earlier response cancels this delay.
                            // For example, a 15 s fetch gets the call at 12 s and then continues
                            // normally at 15 s.
                            await Task.Delay(TimeSpan.FromSeconds(12), watchdogCts.Token).ConfigureAwait(false);
                            if (_kioskStatusWindow is not null)
                            {
                                await await Dispatcher.InvokeAsync(() => _kioskStatusWindow.ForceWaitingIfCheckingAsync());
                            }
                        }
                        catch (OperationCanceledException) { }
                        catch (Exception ex)
                        {
                            Logger.Warning("CHECKING watchdog failed", ex);
                        }
                    });

                    var responseStopwatch = Stopwatch.StartNew();
                    try
                    {
                        // The fetch is cancelled through _badgeFlowCts. responseMs covers this
                        // call, whether it succeeds or throws.
                        badgeResult = await _backend.FetchBadgeAsync(_identity, _settings, cleaned, _badgeFlowCts.Token).ConfigureAwait(false);
                    }
                    finally
                    {
                        responseStopwatch.Stop();
                        responseMs = responseStopwatch.ElapsedMilliseconds;
                        // Cancelling the watchdog and then awaiting it ensures it cannot act after
                        // this point; its exceptions are swallowed.
                        watchdogCts.Cancel();
                        try
                        {
                            await checkingWatchdogTask.ConfigureAwait(false);
                        }
                        catch { }
                    }

                    Logger.Info($"Badge flow response received: {cleaned}");
                    // Response gap: from badge HTTP response until first terminal kiosk state (PRINTING or DENIED).
                    // gapHadConfigRefresh / gapHadLottieDownload use process-wide statics; overlapping scans can cross-attribute flags.
                    responseGapSw.Restart();
                    terminalUiDone = 0;
                    pdfReadyForWatchdog = null;
                    postResponseWdCts = new CancellationTokenSource();
                    var postResponseWd = postResponseWdCts;
                    // If no terminal screen has been claimed 4 s after the response, the watchdog
                    // claims it. It forces PRINTING when document bytes are ready, otherwise it
                    // shows DENIED. For example, when printing blocks for 6 s, at 4 s it sees the
                    // bytes and forces PRINTING. The main flow's later CompareExchange then fails,
                    // so no second summary is logged.
                    postResponseWatchdogTask = Task.Run(async () =>
                    {
                        try
                        {
                            await Task.Delay(TimeSpan.FromSeconds(4), postResponseWd.Token).ConfigureAwait(false);
                            // If the main flow already claimed the terminal screen, the watchdog
                            // does nothing.
                            if (Interlocked.CompareExchange(ref terminalUiDone, 1, 0) != 0)
                            {
                                return;
                            }

                            var gapElapsedMs = responseGapSw.ElapsedMilliseconds;
                            if (pdfReadyForWatchdog != null && pdfReadyForWatchdog.Length > 0)
                            {
                                LogBadgeTimingSummary("PRINTING", responseMs, gapElapsedMs, watchdog: true);
                                if (_kioskStatusWindow is not null)
                                {
                                    try
                                    {
                                        await await Dispatcher.InvokeAsync(() =>
                                            _kioskStatusWindow.ForcePrintingIfCheckingAsync());
                                    }
                                    catch (Exception ex2)
                                    {
                                        Logger.Warning("Post-response PRINTING watchdog UI failed", ex2);
                                    }
                                }

                                return;
                            }

                            LogBadgeTimingSummary("DENIED", responseMs, gapElapsedMs, watchdog: true);
                            try
                            {
                                await ShowKioskStateSafeAsync("DENIED", customLottieUrl: null, fast: true);
                            }
                            catch (Exception ex3)
                            {
                                Logger.Warning("Post-response DENIED watchdog UI failed", ex3);
                            }
                        }
                        catch (OperationCanceledException) { }
                        catch (Exception ex)
                        {
                            Logger.Warning("Post-response watchdog failed", ex);
                        }
                    });

                    // Per product policy: when an action object exists, execute actions only (no document handling).
                    if (TryExtractAction(badgeResult, out var actionObj, out var actionMsg, out var actionLottieUrl))
                    {
                        // The raw action value and message are turned into a kiosk state name, and
                        // a normalized form is used for the denial check.
                        var actionKioskState = KioskStateNormalizer.NormalizeKioskState(actionObj?.ToString(), actionMsg);
                        var normalizedActionState = KioskStateNormalizer.NormalizeState(actionKioskState);
                        // A denial-like state without a message keeps its own state. Any other
                        // action without a message is shown as LEAD_CREATED. For example, an
                        // action "OK" with an empty message becomes LEAD_CREATED with "Lead
                        // Created.", while "BLACKLIST" with an empty message stays BLACKLIST.
                        var isDenialWithoutMessage = string.IsNullOrWhiteSpace(actionMsg)
                            && (normalizedActionState is "BLACKLIST" or "DOUBLEBADGE" or "REQUIRESFULLPAYMENT" or "DENIED" or "ATTENDANCE");
                        var isLeadCreatedMessage = string.IsNullOrWhiteSpace(actionMsg) && !isDenialWithoutMessage;
                        if (isLeadCreatedMessage)
                        {
                            actionKioskState = "LEAD_CREATED";
                        }

                        await Dispatcher.InvokeAsync(() =>
                        {
                            _state.LastError = isLeadCreatedMessage ? "Lead Created." : actionMsg;
                        });
                        await ShowKioskStateSafeAsync(actionKioskState, actionLottieUrl, fast: true);
                        if (Interlocked.CompareExchange(ref terminalUiDone, 1, 0) == 0)
                        {
                            LogBadgeTimingSummary(KioskStateNormalizer.NormalizeState(actionKioskState), responseMs, responseGapSw.ElapsedMilliseconds);
                        }

                        // The watchdog is stopped before the 4 s hold so it cannot replace this
                        // screen; the gate stays held during the hold.
                        postResponseWdCts?.Cancel();
                        await Task.Delay(4000);
                        await ShowKioskStateSafeAsync("WAITING", customLottieUrl: null, fast: true);
                        Logger.Info($"[ACTION] state={actionKioskState} msg={actionMsg ?? "-"} lottieUrl={actionLottieUrl ?? "-"}");
                    }
                    else
                    {
                        // With printing deactivated, the backend is expected to return an action.
                        // A document response is shown as DENIED, then WAITING, and the bytes are
                        // discarded without being written.
                        if (IsWithoutPrintingMode)
                        {
                            // Document bytes received in this mode are discarded, as the existing
                            // note says; LastError explains why.
                            await Dispatcher.InvokeAsync(() =>
                            {
                                _state.LastError = "Printing is deactivated (withoutPrinting=yes). Expected lead response from backend.";
                            });
                            Logger.Warning($"Badge document response while withoutPrinting=yes for {cleaned}");
                            if (Interlocked.CompareExchange(ref terminalUiDone, 1, 0) == 0)
                            {
                                LogBadgeTimingSummary("DENIED", responseMs, responseGapSw.ElapsedMilliseconds);
                            }

                            postResponseWdCts?.Cancel();
                            await ShowKioskStateSafeAsync("DENIED", customLottieUrl: null, fast: true);
                            await Task.Delay(4000);
                            await ShowKioskStateSafeAsync("WAITING", customLottieUrl: null, fast: true);
                        }
                        else
                        {
                            // In printing mode, a result that is neither an action nor a document
                            // throws into the general catch and shows an error state.
                            if (!TryExtractDocument(badgeResult, out var resultBytes, out var fileName, out var contentType, out var fetchError))
                            {
                                throw new Exception(fetchError ?? "badge-document failed (unknown response shape).");
                            }

                            if (resultBytes is null)
                            {
                                resultBytes = Array.Empty<byte>();
                            }

                            // Set before writing and printing, so a watchdog firing during a slow
                            // print shows PRINTING rather than DENIED.
                            pdfReadyForWatchdog = resultBytes;

                            // A missing name defaults to badge.bin. BadgeTempStorage chooses the
                            // path, and its startup cleanup removes leftovers.
                            fileName = string.IsNullOrWhiteSpace(fileName) ? "badge.bin" : fileName.Trim();
                            var path = BadgeTempStorage.CreateBadgePath(fileName);
                            // Written synchronously. A write or print exception skips the PRINTING
                            // screen and goes to the error branch.
                            File.WriteAllBytes(path, resultBytes);

                            // Runs synchronously on the current thread. The post-response watchdog
                            // covers a long print by forcing PRINTING after 4 s.
                            _printer.PrintDefault(path, _settings);
                            Logger.Info($"Badge for {cleaned} sent to printer successfully. ContentType: {contentType ?? "-"}");

                            await ShowKioskStateSafeAsync("PRINTING", customLottieUrl: null, fast: true);
                            if (Interlocked.CompareExchange(ref terminalUiDone, 1, 0) == 0)
                            {
                                LogBadgeTimingSummary("PRINTING", responseMs, responseGapSw.ElapsedMilliseconds);
                            }

                            postResponseWdCts?.Cancel();

                            // Clamped again when read. For example, 3000 keeps PRINTING for 3 s,
                            // then SUCCESS for 4 s, then WAITING; 0 goes straight to SUCCESS.
                            var clampedMs = Math.Clamp(_settings.KioskPrintingScreenMs, 0, 15000);
                            if (clampedMs > 0)
                            {
                                await Task.Delay(clampedMs);
                            }

                            await Dispatcher.InvokeAsync(() =>
                            {
                                _state.LastError = "Badge sent to printer.";
                            });

                            await ShowKioskStateSafeAsync("SUCCESS", customLottieUrl: null, fast: true);

                            await Task.Delay(4000);
                            await ShowKioskStateSafeAsync("WAITING", customLottieUrl: null, fast: true);
                        }
                    }
                }
                finally
                {
                    // The watchdog is always cancelled and awaited before its source is disposed.
                    // The static hooks are restored so the next flow starts with the previous
                    // handlers.
                    try { postResponseWdCts?.Cancel(); } catch { }
                    if (postResponseWatchdogTask != null)
                    {
                        try
                        {
                            await postResponseWatchdogTask.ConfigureAwait(false);
                        }
                        catch { }
                    }

                    try { postResponseWdCts?.Dispose(); } catch { }
                    KioskStatusWindow.ConfigRefreshWhileBusy = configRefreshPrevious;
                    LottieCacheService.DownloadAttempted = lottieDownloadPrevious;
                }
            }
            catch (OperationCanceledException)
            {
                // Also reached when OnClosed cancels an in-flight fetch.
                Logger.Info($"Badge flow canceled for {cleaned}");
                try
                {
                    await ShowKioskStateSafeAsync("WAITING", customLottieUrl: null, fast: true);
                }
                catch { }
            }
            catch (Exception ex)
            {
                await Dispatcher.InvokeAsync(() =>
                {
                    _state.LastError = "Error: " + ex.Message;
                });

                // Kiosk: Fehlerzustand kurz anzeigen, dann auf WAITING zurücksetzen
                if (_kioskStatusWindow != null && _kioskStatusWindow.IsVisible && _lastConfigUpdated != null)
                {
                    // The error message is mapped to a kiosk state name, shown for 4 s and then
                    // replaced by WAITING. This happens only when the kiosk is open and a
                    // configuration is known.
                    var kioskState = KioskStateNormalizer.NormalizeKioskState(KioskStateNormalizer.MapErrorToKioskState(ex.Message), ex.Message);
                    await ShowKioskStateSafeAsync(kioskState, customLottieUrl: null, fast: true);
                    await Task.Delay(4000);
                    await ShowKioskStateSafeAsync("WAITING", customLottieUrl: null, fast: true);
                }

                Logger.Error($"Error processing badge for {cleaned}", ex);
            }
            finally
            {
                // Release and decrement run on every exit path, including drops, rejections,
                // cancels and errors.
                if (gateAcquired)
                {
                    _scanProcessingGate.Release();
                }

                Interlocked.Decrement(ref _scanQueueDepth);
            }
        }

        /// <summary>
        /// Manual entry takes the same path as a scan, including the cooldown and the queue.
        /// Awaiting keeps the handler alive until the flow ends, and the flow catches its own
        /// errors.
        /// </summary>
        private async void CheckPersonCode_Click(object sender, RoutedEventArgs e)
        {
            var raw = PersonCodeBox.Text;
            await ProcessPersonCodeAsync(raw);
        }

        /// <summary>
        /// Reuses a visible window; otherwise it creates a new one bound to the same AppState.
        /// </summary>
        private void OpenStatus_Click(object sender, RoutedEventArgs e)
        {
            if (_statusWindow == null || !_statusWindow.IsVisible)
            {
                _statusWindow = new StatusWindow
                {
                    Owner = this,
                    DataContext = _state
                };

                _statusWindow.Show();
            }
            else
            {
                _statusWindow.Activate();
            }
        }

        /// <summary>
        /// A new kiosk first gets the last configuration, then the no-connection overlay, or the
        /// printer overlay when connected with printing active. The overlays are queued on the
        /// Dispatcher, so they run after Show returns.
        /// </summary>
        private void OpenKioskStatusWindow_Click(object sender, RoutedEventArgs e)
        {
            if (_kioskStatusWindow == null || !_kioskStatusWindow.IsVisible)
            {
                _kioskStatusWindow = new KioskStatusWindow();
                _kioskStatusWindow.Show();
                if (_lastConfigUpdated != null)
                {
                    // Not awaited; the overlays queued below may run before this finishes.
                    _ = _kioskStatusWindow.ApplyConfigUpdatedAsync(_lastConfigUpdated);
                }

                if (!_state.WsConnected)
                {
                    _ = Dispatcher.InvokeAsync(async () =>
                    {
                        try { await _kioskStatusWindow.ShowNoConnectionAsync(); }
                        catch (Exception ex) { Logger.Warning("Error showing no connection when opening kiosk", ex); }
                    });
                }

                if (!IsWithoutPrintingMode && _state.WsConnected && !_state.PrinterOk)
                {
                    _ = Dispatcher.InvokeAsync(async () =>
                    {
                        try { await _kioskStatusWindow.ShowPrinterIssueAsync(_state.PrinterIssueText); }
                        catch (Exception ex) { Logger.Warning("Error showing printer issue when opening kiosk", ex); }
                    });
                }
            }
            else
            {
                _kioskStatusWindow.Activate();
            }
        }

        private void RefreshPorts_Click(object sender, RoutedEventArgs e)
        {
            RefreshPorts();
        }

        /// <summary>
        /// Prefers the saved port when it is still listed, otherwise the first port. An empty list
        /// leaves nothing selected.
        /// </summary>
        private void RefreshPorts()
        {
            if (PortBox is null) return;

            var ports = ScannerService.ListPorts();
            PortBox.ItemsSource = ports;

            if (!string.IsNullOrWhiteSpace(_settings.ComPort) && ports.Contains(_settings.ComPort))
            {
                PortBox.SelectedItem = _settings.ComPort;
            }
            else if (ports.Length > 0)
            {
                PortBox.SelectedIndex = 0;
            }
        }

        /// <summary>
        /// Opens the selected port with the saved baud rate and saves the port on success; a
        /// failure shows the exception message. Afterwards the reconnect loop sees the port open
        /// and polls only every 10 s.
        /// </summary>
        private async void ConnectScanner_Click(object sender, RoutedEventArgs e)
        {
            try
            {
                if (PortBox is null)
                {
                    _state.LastError = "Port selection not available.";
                    return;
                }

                var port = PortBox.SelectedItem as string;
                if (string.IsNullOrWhiteSpace(port))
                {
                    _state.LastError = "No COM port selected.";
                    return;
                }

                _scanner.Connect(port, _settings.BaudRate);
                _state.ScannerConnected = true;
                _state.LastError = "";
                _settings.ComPort = port;
                await LocalStorage.SaveSettingsAsync(_settings);
                Logger.Info($"Scanner connected on {port} @ baud {_settings.BaudRate}");
            }
            catch (Exception ex)
            {
                _state.ScannerConnected = false;
                _state.LastError = ex.Message;
                Logger.Error("Scanner connect failed", ex);
            }
        }

        /// <summary>
        /// Closing the port does not stop the reconnect loop, which tries to reconnect on its next
        /// pass, up to 10 s later.
        /// </summary>
        private void DisconnectScanner_Click(object sender, RoutedEventArgs e)
        {
            _scanner.Disconnect();
            _state.ScannerConnected = false;
            Logger.Info("Scanner disconnected");
        }

        // -------------------------------
        // ENROLLMENT
        // -------------------------------
        private async Task EnsureEnrolledAsync()
        {
            // Blocks on the modal dialog. A cancel leaves the identity null with status
            // PRINT_FAILED and starts nothing. On success the settings are reloaded because the
            // dialog saved them, the display fields are synced, and then the WebSocket and the
            // scanner loop start.
            _state.Status = UiStatus.LOADING;

            var win = new EnrollmentWindow(_backend, _settings) { Owner = this };
            // ShowDialog runs a nested message loop, so this method resumes only after the dialog
            // closes.
            var result = win.ShowDialog();

            if (result != true || win.Result is null)
            {
                _state.Status = UiStatus.PRINT_FAILED;
                _state.LastError = "Enrollment abgebrochen. App kann nicht arbeiten.";
                return;
            }

            _identity = win.Result;
            _settings = await LocalStorage.LoadSettingsAsync(); // wurde im window gespeichert
            _state.Status = UiStatus.WELCOME;
            _state.LastError = "";
            
            // Update settings display after enrollment
            var ms = _settings.KioskPrintingScreenMs;
            ms = Math.Clamp(ms, 0, 15000);
            _settings.KioskPrintingScreenMs = ms;
            _state.KioskPrintingScreenMs = ms;
            
            try
            {
                if (PrintingMsBox != null)
                {
                    // These writes raise the change handlers, which persist the same clamped
                    // values again.
                    PrintingMsBox.Text = ms.ToString();
                }
                if (SameQrIgnoreMsBox != null)
                {
                    SameQrIgnoreMsBox.Text = Math.Clamp(_settings.SameQrIgnoreMs, 0, 120000).ToString();
                }
                if (DeactivatePrintingCheck != null)
                {
                    DeactivatePrintingCheck.IsChecked = _settings.DeactivatePrinting;
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("Error setting UI after enrollment", ex);
            }

            // WS starten nach erfolgreichem enroll
            await EnsureWsConnectedAsync();
            StartScannerAutoConnect();
        }

        /// <summary>
        /// Clears the stored device and disposes the socket before showing the dialog. If
        /// enrollment is cancelled, the app stays without an identity and without a WebSocket.
        /// </summary>
        private async void ReEnroll_Click(object sender, RoutedEventArgs e)
        {
            LocalStorage.ClearDevice();
            _identity = null;

            // WS stoppen
            if (_ws is not null) await _ws.DisposeAsync();
            // Set directly so the bound UI shows disconnected while the dialog is open.
            _state.WsConnected = false;

            await EnsureEnrolledAsync();

            // UI aktualisieren
            if (_identity is not null)
            {
                // The serial and base URL are refreshed only after a successful enrollment.
                _state.DeviceSerial = _identity.SerialNumber;
                _state.BackendBaseUrl = _settings.BaseUrl;
            }
        }

    }
}
