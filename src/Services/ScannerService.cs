/*
 * Reads QR codes from a serial scanner. Connect opens a port at 8N1 with UTF-8 and no handshake,
 * and subscribes OnData. OnData appends incoming text to a shared buffer, splits it at CR or LF
 * and raises QrReceived for each non-empty trimmed line; an unfinished tail waits in the buffer
 * for the next chunk. TryAutoConnect tries the preferred port first and then the others, and
 * Disconnect releases the port and clears the buffer. Read and port errors surface as text through
 * ScannerError.
 */
using System;
using System.IO.Ports;
using System.Linq;
using System.Text;

namespace ReactFast.Services;

public sealed class ScannerService : IDisposable
{
    private SerialPort? _port;
    private readonly StringBuilder _buffer = new();

    /// <summary>
    /// Raised from the SerialPort's DataReceived callback, which runs on a worker thread, while
    /// _buffer is locked.
    /// </summary>
    public event Action<string>? QrReceived;
    public event Action<string>? ScannerError;

    public bool IsOpen => _port?.IsOpen == true;
    public string? CurrentPortName => _port?.PortName;

    public static string[] ListPorts()
    {
        // Uses the default string comparison, so "COM10" sorts before "COM2".
        return SerialPort.GetPortNames().OrderBy(x => x).ToArray();
    }

    public void Connect(string portName, int baudRate)
    {
        // disconnect existing if any
        Disconnect();

        _buffer.Clear();

        _port = new SerialPort(
            portName: portName,
            baudRate: baudRate,
            parity: Parity.None,
            dataBits: 8,
            stopBits: StopBits.One
        )
        {
            Handshake = Handshake.None,
            Encoding = Encoding.UTF8,
            NewLine = "\r\n",
            ReadTimeout = 500,
            WriteTimeout = 500
        };

        _port.DataReceived += OnData;
        _port.ErrorReceived += (_, e) => ScannerError?.Invoke($"SerialPort error: {e.EventType}");

        // If Open throws, _port and the handlers are already set; TryAutoConnect calls Disconnect
        // after such a failure to release them.
        _port.Open();
    }

    public bool TryAutoConnect(string preferredPort, int baudRate, out string? usedPort, out string? error)
    {
        usedPort = null;
        error = null;

        var ports = ListPorts();
        if (ports.Length == 0)
        {
            error = "No COM ports found.";
            return false;
        }

        // order: preferred first, then the rest
        var order = new System.Collections.Generic.List<string>();
        // The preferred port goes first only if it appears in the list, compared
        // case-insensitively. For example, preferred "com3" with ports COM1 and COM3 gives the
        // order com3, COM1.
        if (!string.IsNullOrWhiteSpace(preferredPort) && ports.Any(p => string.Equals(p, preferredPort, StringComparison.OrdinalIgnoreCase)))
            order.Add(preferredPort);

        order.AddRange(ports.Where(p => !string.Equals(p, preferredPort, StringComparison.OrdinalIgnoreCase)));

        foreach (var p in order)
        {
            try
            {
                Connect(p, baudRate);
                usedPort = CurrentPortName;
                return true;
            }
            catch (Exception ex)
            {
                // Each failure overwrites error, so after every port has failed it holds only the
                // last port's name and message.
                error = $"{p}: {ex.Message}";
                try { Disconnect(); } catch (Exception ex2) { Logger.Warning($"Error disconnecting scanner on port {p}", ex2); }
            }
        }

        return false;
    }

    public void Disconnect()
    {
        if (_port is null)
            return;

        try
        {
            // Unsubscribing before closing stops further data events from reaching OnData.
            _port.DataReceived -= OnData;
        }
        catch (Exception ex) { Logger.Warning("Error removing DataReceived handler", ex); }

        try
        {
            if (_port.IsOpen)
                _port.Close();
        }
        catch (Exception ex) { Logger.Warning("Error closing serial port", ex); }
        finally
        {
            // In the finally block, _port becomes null and the buffer is emptied even when Close
            // throws, so a later Connect starts fresh.
            try { _port.Dispose(); } catch (Exception ex) { Logger.Warning("Error disposing serial port", ex); }
            _port = null;
            _buffer.Clear();
        }
    }

    private void OnData(object sender, SerialDataReceivedEventArgs e)
    {
        try
        {
            // Ignores a data event that arrives after Disconnect has set _port to null.
            if (_port is null) return;

            // read all available
            var chunk = _port.ReadExisting();
            if (string.IsNullOrEmpty(chunk)) return;

            lock (_buffer)
            {
                _buffer.Append(chunk);

                // parse line-delimited payloads (CR/LF)
                var s = _buffer.ToString();
                int idx;
                // Example: buffer "ABC\r\nDEF" raises "ABC", skips the empty piece between CR and
                // LF, and leaves "DEF" in the buffer for the next chunk.
                while ((idx = s.IndexOfAny(new[] { '\r', '\n' })) >= 0)
                {
                    var line = s.Substring(0, idx).Trim();
                    s = s.Substring(idx + 1);

                    if (!string.IsNullOrWhiteSpace(line))
                        QrReceived?.Invoke(line);
                }

                // keep remainder
                _buffer.Clear();
                _buffer.Append(s);
            }
        }
        catch (Exception ex)
        {
            ScannerError?.Invoke("Serial read failed: " + ex.Message);
        }
    }

    public void Dispose()
    {
        Disconnect();
    }
}
