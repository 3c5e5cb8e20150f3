/*
 * Starts in WELCOME with the printer counted as working, the scanner and WebSocket counted as
 * disconnected, KioskPrintingScreenMs at 0 and every string empty. Bindings observe each property
 * separately.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace ReactFast.State;

/// <summary>
/// What MainWindow and StatusWindow show; every setter raises PropertyChanged when the value
/// changes.
/// </summary>
public sealed class AppState : INotifyPropertyChanged
{
    private UiStatus _status = UiStatus.WELCOME;
    private string _deviceSerial = "";
    private string _backendBaseUrl = "";
    private string _defaultPrinter = "";
    private bool _printerOk = true;
    private string _printerIssueText = "";
    private int _kioskPrintingScreenMs;
    private bool _scannerConnected;
    /// <summary>
    /// LastError is nullable but starts as "", and Set treats null and "" as different, so
    /// switching between them still raises PropertyChanged.
    /// </summary>
    private string? _lastError = "";
    private bool _wsConnected;
    private string _lastScan = "";
    private string _personCode = "";

    /// <summary>
    /// Raised on whichever thread wrote the property; Set does nothing to move the call onto the UI
    /// dispatcher.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    public UiStatus Status { get => _status; set => Set(ref _status, value); }
    public string DeviceSerial { get => _deviceSerial; set => Set(ref _deviceSerial, value); }
    public string BackendBaseUrl { get => _backendBaseUrl; set => Set(ref _backendBaseUrl, value); }
    public string DefaultPrinter { get => _defaultPrinter; set => Set(ref _defaultPrinter, value); }
    public bool PrinterOk { get => _printerOk; set => Set(ref _printerOk, value); }
    public string PrinterIssueText { get => _printerIssueText; set => Set(ref _printerIssueText, value); }
    public int KioskPrintingScreenMs { get => _kioskPrintingScreenMs; set => Set(ref _kioskPrintingScreenMs, value); }
    public bool ScannerConnected { get => _scannerConnected; set => Set(ref _scannerConnected, value); }
    public string? LastError { get => _lastError; set => Set(ref _lastError, value); }
    public bool WsConnected { get => _wsConnected; set => Set(ref _wsConnected, value); }
    public string LastScan { get => _lastScan; set => Set(ref _lastScan, value); }
    public string PersonCode { get => _personCode; set => Set(ref _personCode, value); }

    /// <summary>
    /// CallerMemberName fills name with the calling property, so writing Status reports "Status".
    /// The default comparer compares strings by value, so assigning the same text again raises
    /// nothing.
    /// </summary>
    private void Set<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value)) return;
        // The field is updated before the event fires, so handlers that read the property already
        // see the new value.
        field = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }
}
