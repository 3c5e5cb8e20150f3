/*
 * Keeps a device connected to a server over a WebSocket at /ws/device, derived from an http or
 * https base URL. ConnectAsync stores the URL, serial and key, then starts ConnectionLoopAsync on
 * a pool thread. Each attempt opens a socket and sends register, then runs a heartbeat loop and a
 * receive loop side by side until either ends, then closes the socket and retries after a delay.
 * HandleServerMessage turns registerAck into the connected state plus a signed getConfig, and
 * flags session-conflict nacks so the loop backs off. ProbeRegisterAsync is a separate one-shot
 * check that touches no instance state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace ReactFast.Services;

/// <summary>
/// Outcome of ProbeRegisterAsync: Kind tells which case ended the probe, and Message carries the
/// server's error text or a fixed fallback text.
/// </summary>
public sealed record WsRegisterProbeResult(WsRegisterProbeResultKind Kind, string Message);

/// <summary>
/// The socket and the loop fields are shared by public callers, the connection loop and its two
/// per-attempt loops, so they are read and swapped only under _sync.
/// </summary>
public sealed class DeviceWsClient : IAsyncDisposable
{
    /// <summary>
    /// Held only for short field reads and writes and never across an await, so callers never wait
    /// on network I/O to take it.
    /// </summary>
    private readonly object _sync = new();

    /// <summary>
    /// Socket of the current attempt, null between attempts. CloseSocketSilentlyAsync takes it out
    /// under the lock, so only one caller closes and disposes a given socket.
    /// </summary>
    private ClientWebSocket? _ws;

    /// <summary>
    /// A non-null, uncancelled source means a loop is active, which turns ConnectAsync into a
    /// no-op. Its token also identifies the loop for IsReplaced.
    /// </summary>
    private CancellationTokenSource? _loopCts;
    private Task? _loopTask;

    /// <summary>
    /// Stored by ConnectAsync and reused on every reconnect and by RetryAfterSessionConflictAsync;
    /// _apiKey can be replaced by a key sent in registerAck.
    /// </summary>
    private string _baseUrl = "";
    private string _serial = "";
    private string _apiKey = "";

    /// <summary>
    /// Changed only through SetConnected and combined with the socket state in IsConnected.
    /// </summary>
    private volatile bool _isConnected;

    private const int ReconnectSeconds = 3;

    // Heartbeat/Watchdog
    private const int HeartbeatSeconds = 10;
    /// <summary>
    /// The age is checked right after each 10 s heartbeat, so the limit trips on the third
    /// heartbeat after the last ack. With an ack at 0 s, the ages are 10 and 20 (both pass), then
    /// 30, which exceeds 25000 ms.
    /// </summary>
    private const int HeartbeatAckTimeoutMs = 25000;
    /// <summary>
    /// Reset when an attempt starts, on registerAck and on each hbAck, so the first heartbeats
    /// after register do not hit the timeout.
    /// </summary>
    private long _lastHbAckMs; // Unix ms
    /// <summary>
    /// Set only by registerAck and cleared at every attempt start and end; heartbeats are sent only
    /// while it is true.
    /// </summary>
    private volatile bool _registered;

    /// <summary>
    /// Set by HandleServerMessage on a conflict nack and consumed by ConnectionLoopAsync once the
    /// attempt ends, to choose the backoff path over the plain reconnect.
    /// </summary>
    private volatile bool _sessionConflictPending;
    /// <summary>
    /// Counts conflicts in a row; registerAck and ConnectAsync reset it, and at five the loop
    /// stops.
    /// </summary>
    private int _sessionConflictAttempts;

    public bool IsConnected
    {
        get
        {
            // Needs both the flag and an open socket, so it already reads false once the socket
            // has closed, before SetConnected(false) runs.
            return _isConnected && _ws != null && _ws.State == WebSocketState.Open;
        }
    }

    /// <summary>
    /// Events are raised on the thread that runs the triggering code, often a pool thread.
    /// </summary>
    public event Action<bool>? ConnectedChanged;
    public event Action<string>? Error;
    public event Action<string>? Info;
    public event Action<string>? ServerMessage;

    /// <summary>Fires when the server reports another connection holds this session.</summary>
    public event Action<string>? SessionAlreadyActive;

    /// <summary>Fires when automatic reconnect stops after too many SESSION_ALREADY_ACTIVE responses.</summary>
    public event Action<string>? SessionConflictGaveUp;

    /// <summary>
    /// One-shot connect + registerAck (register-bootstrap from Settings). Does not start the reconnect loop.
    /// </summary>
    public static async Task<WsRegisterProbeResult> ProbeRegisterAsync(
        string baseUrl,
        string serial,
        string apiKey,
        TimeSpan timeout,
        CancellationToken ct = default)
    {
        // Null becomes empty, so the check below treats null, empty and blank values alike.
        baseUrl = (baseUrl ?? "").Trim().TrimEnd('/');
        serial = (serial ?? "").Trim();
        apiKey = (apiKey ?? "").Trim();

        if (string.IsNullOrWhiteSpace(baseUrl) || string.IsNullOrWhiteSpace(serial) || string.IsNullOrWhiteSpace(apiKey))
            return new WsRegisterProbeResult(WsRegisterProbeResultKind.Error, "BaseUrl/Serial/ApiKey fehlen.");

        ClientWebSocket? ws = null;
        try
        {
            ws = new ClientWebSocket();
            // The socket sends protocol-level keep-alive pings every 20 s; the probe sends no
            // app-level heartbeats.
            ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);

            // One linked token bounds the connect, the send and the whole wait for a reply.
            // Whether the caller cancels or the timeout fires, the result is a Timeout.
            using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            timeoutCts.CancelAfter(timeout);

            var uri = BuildWsUri(baseUrl);
            await ws.ConnectAsync(uri, timeoutCts.Token).ConfigureAwait(false);

            // Same fields as SendRegisterAsync, but built from the trimmed arguments instead of
            // instance fields.
            var registerMsg = JsonSerializer.Serialize(new
            {
                type = "register",
                serial = serial,
                apiKey = apiKey,
                hostname = Environment.MachineName,
                username = Environment.MachineName,
                os = "Windows",
                osVersion = Environment.OSVersion.VersionString,
                appVersion = "1.0.0.11",
                timestamp = DateTime.UtcNow.ToString("o")
            });

            var regBytes = Encoding.UTF8.GetBytes(registerMsg);
            await ws.SendAsync(new ArraySegment<byte>(regBytes), WebSocketMessageType.Text, true, timeoutCts.Token)
                .ConfigureAwait(false);

            // Each read fills at most 64 KiB; longer messages are joined in the MemoryStream until
            // EndOfMessage.
            var buffer = new byte[64 * 1024];
            // Empty messages, typeless ones and those of other types are skipped, so the probe
            // waits on until an ack or nack arrives, the server closes, or the token fires.
            while (!timeoutCts.Token.IsCancellationRequested)
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult result;
                do
                {
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), timeoutCts.Token).ConfigureAwait(false);
                    if (result.MessageType == WebSocketMessageType.Close)
                        return new WsRegisterProbeResult(WsRegisterProbeResultKind.Error, "WebSocket wurde vom Server geschlossen (kein registerAck).");
                    if (result.Count > 0)
                        ms.Write(buffer, 0, result.Count);
                } while (!result.EndOfMessage);

                var msg = Encoding.UTF8.GetString(ms.ToArray());
                if (string.IsNullOrWhiteSpace(msg))
                    continue;

                // Malformed JSON throws here and ends the probe as Error through the general
                // catch.
                using var doc = JsonDocument.Parse(msg);
                if (!doc.RootElement.TryGetProperty("type", out var typeEl))
                    continue;

                var type = (typeEl.GetString() ?? "").Trim();
                if (type.Equals("registerAck", StringComparison.OrdinalIgnoreCase))
                    return new WsRegisterProbeResult(WsRegisterProbeResultKind.Success, "registerAck");

                if (type.Equals("registerNack", StringComparison.OrdinalIgnoreCase))
                {
                    var code = doc.RootElement.TryGetProperty("code", out var codeEl) ? (codeEl.GetString() ?? "") : "";
                    var errMsg = doc.RootElement.TryGetProperty("error", out var errEl) ? (errEl.GetString() ?? "") : "";

                    // A conflict is found by its code or, failing that, by the error text; an
                    // empty code with the error text "Session already active" still counts.
                    if (code.Equals("SESSION_ALREADY_ACTIVE", StringComparison.OrdinalIgnoreCase) ||
                        errMsg.Contains("session already active", StringComparison.OrdinalIgnoreCase))
                    {
                        return new WsRegisterProbeResult(
                            WsRegisterProbeResultKind.SessionAlreadyActive,
                            string.IsNullOrWhiteSpace(errMsg) ? "Session bereits auf einer anderen Verbindung aktiv." : errMsg);
                    }

                    // Without an error text, the message falls back to the code: code X gives
                    // "registerNack (X)".
                    return new WsRegisterProbeResult(
                        WsRegisterProbeResultKind.Nack,
                        string.IsNullOrWhiteSpace(errMsg) ? $"registerNack ({code})" : errMsg);
                }
            }

            // Reached when the token fires between messages rather than during a receive, which
            // would throw instead.
            return new WsRegisterProbeResult(WsRegisterProbeResultKind.Timeout, "Zeitüberschreitung beim Warten auf registerAck.");
        }
        catch (OperationCanceledException)
        {
            return new WsRegisterProbeResult(WsRegisterProbeResultKind.Timeout, "Zeitüberschreitung beim WebSocket-Register.");
        }
        catch (Exception ex)
        {
            return new WsRegisterProbeResult(WsRegisterProbeResultKind.Error, ex.Message);
        }
        finally
        {
            // Runs on every exit path. The close uses CancellationToken.None so that a fired
            // timeout cannot skip the handshake, and errors are swallowed so they cannot replace
            // the result.
            if (ws != null)
            {
                try
                {
                    if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "probe done", CancellationToken.None).ConfigureAwait(false);
                }
                catch
                {
                    // ignore
                }

                try
                {
                    ws.Dispose();
                }
                catch
                {
                    // ignore
                }
            }
        }
    }

    /// <summary>
    /// Startet einen Loop, der immer wieder Verbindungsversuche macht,
    /// falls WS/Register nicht ging, und dann NACHDEM Connect erfolgreich war (registerAck)
    /// eine getConfig anfordert.
    /// </summary>
    public Task ConnectAsync(string baseUrl, string serial, string apiKey, CancellationToken ct = default)
    {
        // The settings are stored before the lock. A call that returns early because a loop is
        // running still updates them, and that loop uses them on its next reconnect.
        _baseUrl = (baseUrl ?? "").Trim().TrimEnd('/');
        _serial = serial ?? "";
        _apiKey = apiKey ?? "";

        // Validation errors are thrown synchronously, not through the returned task.
        if (string.IsNullOrWhiteSpace(_baseUrl)) throw new Exception("BaseUrl fehlt.");
        if (string.IsNullOrWhiteSpace(_serial)) throw new Exception("Serial fehlt.");
        if (string.IsNullOrWhiteSpace(_apiKey)) throw new Exception("ApiKey fehlt.");

        // Returns at once; connection progress is reported only through the events.
        lock (_sync)
        {
            // Loop already running: nothing to do
            if (_loopCts != null && !_loopCts.IsCancellationRequested)
                return Task.CompletedTask;

            // A fresh loop starts with no conflict history, so a call after SessionConflictGaveUp
            // gets five new attempts.
            _sessionConflictAttempts = 0;
            _sessionConflictPending = false;
            _registered = false;
            // Linked to the caller's token, so cancelling ct stops the loop just as
            // DisconnectAsync does.
            _loopCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
            // The token is read here, under the lock, so the loop runs on this source even when
            // DisconnectAsync or a later ConnectAsync has changed the field before the pool thread
            // starts it.
            var loopToken = _loopCts.Token;
            _loopTask = Task.Run(() => ConnectionLoopAsync(loopToken));
        }

        return Task.CompletedTask;
    }

    /// <summary>
    /// Starts a new reconnect loop after <see cref="SessionConflictGaveUp"/> stopped the previous one (max attempts reached).
    /// </summary>
    public Task RetryAfterSessionConflictAsync(CancellationToken ct = default)
    {
        // Needs settings from an earlier ConnectAsync and then acts exactly like it, including
        // doing nothing while a loop still runs.
        if (string.IsNullOrWhiteSpace(_baseUrl) || string.IsNullOrWhiteSpace(_serial) || string.IsNullOrWhiteSpace(_apiKey))
            throw new Exception("WS not configured. Call ConnectAsync first.");

        return ConnectAsync(_baseUrl, _serial, _apiKey, ct);
    }

    public async Task DisconnectAsync()
    {
        Task? loop;
        CancellationTokenSource? cts;

        // Taking both fields under the lock lets a concurrent ConnectAsync see no loop and start a
        // new one while this call still waits for the old loop.
        lock (_sync)
        {
            cts = _loopCts;
            loop = _loopTask;
            _loopCts = null;
            _loopTask = null;
        }

        // Cancel first, then close the socket so a pending receive ends, then wait for the loop's
        // own cleanup before disposing the source its token came from.
        try { cts?.Cancel(); }
        catch (Exception ex) { Logger.Warning("Error canceling WS loop", ex); }

        await CloseSocketSilentlyAsync().ConfigureAwait(false);

        if (loop != null)
        {
            try { await loop.ConfigureAwait(false); }
            catch (Exception ex) { Logger.Warning("Error waiting for WS loop", ex); }
        }

        cts?.Dispose();

        // Any loop in the fields now was started by a ConnectAsync after this call took them; it
        // keeps its own connection state.
        if (!IsReplaced(CancellationToken.None))
            SetConnected(false);
    }

    /// <summary>
    /// True once the fields hold another loop than the one on ct, as when ConnectAsync follows an
    /// unfinished DisconnectAsync. That loop is stopping and leaves socket and state to the newer one.
    /// </summary>
    private bool IsReplaced(CancellationToken ct)
    {
        // With CancellationToken.None from DisconnectAsync, any loop present counts as replaced;
        // null fields mean no newer loop.
        lock (_sync) return _loopCts != null && _loopCts.Token != ct;
    }

    /// <summary>
    /// Runs one connection attempt per iteration until ct is cancelled, five conflicts in a row
    /// occur, or a newer loop takes over; each exit then reaches the shared cleanup after the
    /// while.
    /// </summary>
    private async Task ConnectionLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            try
            {
                // Clean state each attempt
                await CloseSocketSilentlyAsync().ConfigureAwait(false);
                // Clearing the flags each attempt keeps a stale ack or conflict from an earlier
                // socket from affecting this one.
                SetConnected(false);
                _registered = false;
                _sessionConflictPending = false;

                var uri = BuildWsUri(_baseUrl);
                var ws = new ClientWebSocket();
                ws.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);

                Info?.Invoke($"WS connecting {uri}");
                // The socket goes into _ws only after ConnectAsync succeeds. A failure here, such
                // as a bad URL or a refused connection, goes to the general catch, which waits
                // ReconnectSeconds.
                await ws.ConnectAsync(uri, ct).ConfigureAwait(false);

                lock (_sync)
                    _ws = ws;

                // Send register first
                await SendRegisterAsync(ct).ConfigureAwait(false);

                // Start heartbeat AFTER register
                _lastHbAckMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                // Both loops of this attempt end with it, so no heartbeat loop outlives its socket.
                using var attemptCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
                // attemptCts is disposed when the iteration ends, so neither per-attempt loop
                // outlives its attempt.
                var hbTask = Task.Run(() => HeartbeatLoopAsync(attemptCts.Token));

                // Receive loop (runs until closed/error)
                var recvTask = Task.Run(() => ReceiveLoopAsync(attemptCts.Token));

                // Wait until either loop ends
                var done = await Task.WhenAny(hbTask, recvTask).ConfigureAwait(false);

                // A newer loop owns the socket and state now, so this loop leaves without closing
                // or changing anything.
                if (IsReplaced(ct)) break;

                // Cleanup for this connection attempt
                await CloseSocketSilentlyAsync().ConfigureAwait(false);
                SetConnected(false);
                _registered = false;
                attemptCts.Cancel();

                // A conflict skips awaiting done, so any exception from the ended loop is not
                // rethrown. Attempts count up, with the backoff taken from Constants: the third
                // conflict in a row logs 3/5 and waits the backoff for 3, and the fifth raises
                // SessionConflictGaveUp and stops.
                if (_sessionConflictPending)
                {
                    _sessionConflictPending = false;
                    _sessionConflictAttempts++;

                    var conflictMsg =
                        "Dieses Gerät ist bereits verbunden. Bitte die andere Instanz schließen oder einen anderen Gerätenamen verwenden.";
                    SessionAlreadyActive?.Invoke(conflictMsg);
                    Error?.Invoke(conflictMsg);
                    Logger.Warning($"WS SESSION_ALREADY_ACTIVE (attempt {_sessionConflictAttempts}/5)", null);

                    if (_sessionConflictAttempts >= 5)
                    {
                        var gaveUp =
                            "Verbindung abgebrochen: Session bereits aktiv. Andere ReactFast-Instanz schließen und App neu starten bzw. erneut verbinden.";
                        SessionConflictGaveUp?.Invoke(gaveUp);
                        Error?.Invoke(gaveUp);
                        Logger.Warning("WS SESSION_ALREADY_ACTIVE: max retries reached, stopping reconnect loop", null);
                        break;
                    }

                    var backoffSec = Constants.GetWsSessionConflictBackoffSeconds(_sessionConflictAttempts);
                    Info?.Invoke($"SESSION_ALREADY_ACTIVE – nächster Versuch in {backoffSec}s");

                    try
                    {
                        await Task.Delay(TimeSpan.FromSeconds(backoffSec), ct).ConfigureAwait(false);
                        continue;
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }

                // If receive/hb ended, surface its error or reconnect
                await done.ConfigureAwait(false);

                Info?.Invoke($"WS disconnected – reconnect in {ReconnectSeconds}s");

                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(ReconnectSeconds), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (Exception ex)
            {
                // A newer loop has taken over, so this one must not touch its socket or raise a
                // disconnect.
                if (IsReplaced(ct)) break;

                SetConnected(false);
                _registered = false;
                var errMsg = ex.Message ?? "";
                Error?.Invoke("WS loop -> reconnect: " + errMsg);

                await CloseSocketSilentlyAsync().ConfigureAwait(false);

                try
                {
                    await Task.Delay(TimeSpan.FromSeconds(ReconnectSeconds), ct).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }
            }
        }

        // Skipped when replaced, so a newer loop's socket and connected state stay intact.
        if (!IsReplaced(ct))
        {
            await CloseSocketSilentlyAsync().ConfigureAwait(false);
            SetConnected(false);
            _registered = false;
        }

        // This runs when the loop ends by itself, either after giving up or on cancellation, so
        // ConnectAsync can start again. Fields that DisconnectAsync took or a newer loop holds stay.
        CancellationTokenSource? finished = null;
        // Clears the fields only if they still hold this loop's source, so ConnectAsync can start
        // again. If DisconnectAsync already took the fields, it disposes that source instead.
        lock (_sync)
        {
            // Mark as finished
            if (_loopCts?.Token == ct)
            {
                finished = _loopCts;
                _loopCts = null;
                _loopTask = null;
            }
        }
        finished?.Dispose();

        Info?.Invoke("WS loop stopped");
    }

    /// <summary>
    /// Reads whole messages one at a time and handles each on this same thread, so handlers run in
    /// arrival order. A Close frame returns normally, which the connection loop treats as a plain
    /// disconnect.
    /// </summary>
    private async Task ReceiveLoopAsync(CancellationToken ct)
    {
        var buffer = new byte[64 * 1024];

        while (!ct.IsCancellationRequested)
        {
            ClientWebSocket? ws;
            lock (_sync) ws = _ws;

            // Throwing rather than returning makes the connection loop report an error when it
            // awaits this task.
            if (ws == null) throw new Exception("WS null");
            if (ws.State != WebSocketState.Open) throw new Exception("WS not open");

            try
            {
                using var ms = new MemoryStream();
                WebSocketReceiveResult result;

                do
                {
                    result = await ws.ReceiveAsync(new ArraySegment<byte>(buffer), ct).ConfigureAwait(false);

                    if (result.MessageType == WebSocketMessageType.Close)
                        return;

                    if (result.Count > 0)
                        ms.Write(buffer, 0, result.Count);

                } while (!result.EndOfMessage);

                var json = Encoding.UTF8.GetString(ms.ToArray());
                if (!string.IsNullOrWhiteSpace(json))
                    HandleServerMessage(json, ct);
            }
            catch (OperationCanceledException)
            {
                break;
            }
            catch (WebSocketException ex)
            {
                var m = ex.Message ?? "";
                // Abrupt closes are recognised by their exception text and end the loop like a
                // normal close; any other socket error is wrapped and rethrown.
                if (m.Contains("without completing close handshake", StringComparison.OrdinalIgnoreCase) ||
                    m.Contains("The remote party closed", StringComparison.OrdinalIgnoreCase))
                {
                    // treat as normal close
                    break;
                }

                throw new Exception("WS receive failed: " + ex.Message, ex);
            }
        }
    }

    /// <summary>
    /// Dispatches on the type field. Every failure is caught and logged, so one bad message never
    /// ends the receive loop; messages without a type are dropped.
    /// </summary>
    private void HandleServerMessage(string msg, CancellationToken ct)
    {
        try
        {
            using var doc = JsonDocument.Parse(msg);
            var root = doc.RootElement;

            if (!root.TryGetProperty("type", out var typeEl))
                return;

            var type = (typeEl.GetString() ?? "").Trim();

            // ✅ Heartbeat ack
            if (type.Equals("hbAck", StringComparison.OrdinalIgnoreCase))
            {
                _lastHbAckMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                return;
            }

            // ✅ Register ack => connected + request config once
            if (type.Equals("registerAck", StringComparison.OrdinalIgnoreCase))
            {
                // The ack also clears the conflict count, so only five conflicts in a row make the
                // loop give up.
                _lastHbAckMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
                _sessionConflictAttempts = 0;
                _sessionConflictPending = false;
                _registered = true;
                SetConnected(true);

                // A non-blank apiKey in the ack replaces the stored key, which all later
                // signatures and the next reconnect's register then use.
                if (root.TryGetProperty("apiKey", out var apiKeyEl))
                {
                    var serverApiKey = (apiKeyEl.GetString() ?? "").Trim();
                    if (!string.IsNullOrWhiteSpace(serverApiKey))
                        _apiKey = serverApiKey;
                }

                // Listeners see the ack before getConfig goes out, and getConfig is requested once
                // per successful attempt.
                ServerMessage?.Invoke(msg);

                // after register: request config
                _ = Task.Run(async () =>
                {
                    try
                    {
                        // Sent on a pool thread so the receive loop keeps reading. It uses the
                        // attempt's token, and failures, including cancellation, are only logged.
                        await SendSignedAsync("getConfig", payload: "", clientMsgId: "boot", ct)
                            .ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        Logger.Warning("Error sending getConfig", ex);
                    }
                });

                return;
            }

            // Acted on when the attempt ends. Before registerAck no heartbeat is sent, so the
            // attempt ends only through the socket closing or failing.
            if (type.Equals("registerNack", StringComparison.OrdinalIgnoreCase))
            {
                var code = root.TryGetProperty("code", out var codeEl) ? (codeEl.GetString() ?? "") : "";
                var errMsg = root.TryGetProperty("error", out var errEl) ? (errEl.GetString() ?? "") : "";

                if (code.Equals("SESSION_ALREADY_ACTIVE", StringComparison.OrdinalIgnoreCase) ||
                    errMsg.Contains("session already active", StringComparison.OrdinalIgnoreCase))
                {
                    _sessionConflictPending = true;
                    _registered = false;
                    SetConnected(false);
                    Logger.Warning($"WS registerNack SESSION_ALREADY_ACTIVE: {errMsg}", null);
                }
                else
                {
                    Logger.Warning($"WS registerNack: code={code} error={errMsg}", null);
                    // Other nacks keep the loop running and, by the same rule as the probe, fall
                    // back to showing the code.
                    Error?.Invoke(string.IsNullOrWhiteSpace(errMsg) ? $"registerNack ({code})" : errMsg);
                }

                // Every nack is still passed on to ServerMessage.
                ServerMessage?.Invoke(msg);
                return;
            }

            // pass through all other messages (updateAvailable, config, resultConfirmed, etc.)
            ServerMessage?.Invoke(msg);
        }
        catch (JsonException)
        {
            // ignore malformed json
        }
        catch (Exception ex)
        {
            Logger.Warning("Error handling WS server message", ex);
        }
    }

    /// <summary>
    /// Every 10 s checks the socket and, once registered, sends a signed hb and checks the ack age;
    /// throwing ends the attempt. Before registerAck only the socket is checked, so no ack timeout
    /// applies.
    /// </summary>
    private async Task HeartbeatLoopAsync(CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            // On cancellation this throws, and the task ends as cancelled.
            await Task.Delay(TimeSpan.FromSeconds(HeartbeatSeconds), ct).ConfigureAwait(false);

            ClientWebSocket? ws;
            lock (_sync) ws = _ws;

            if (ws == null || ws.State != WebSocketState.Open)
                throw new Exception("WS not open (hb)");

            // send heartbeat
            if (_registered)
            {
                await SendSignedAsync("hb", payload: "", clientMsgId: "hb", ct).ConfigureAwait(false);

                var ageMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() - _lastHbAckMs;
                if (ageMs > HeartbeatAckTimeoutMs)
                    throw new Exception($"Heartbeat timeout (no hbAck) ageMs={ageMs}");
            }
        }
    }

    /// <summary>
    /// The only unsigned message: it carries the serial and the current _apiKey before the server
    /// has accepted the device.
    /// </summary>
    private async Task SendRegisterAsync(CancellationToken ct)
    {
        ClientWebSocket? ws;
        lock (_sync) ws = _ws;

        if (ws == null || ws.State != WebSocketState.Open)
            throw new Exception("WS not open (register)");

        // hostname and username both take the machine name.
        var msg = JsonSerializer.Serialize(new
        {
            type = "register",
            serial = _serial,
            apiKey = _apiKey,
            hostname = Environment.MachineName,
            username = Environment.MachineName, // best effort
            os = "Windows",
            osVersion = Environment.OSVersion.VersionString,
            appVersion = "1.0.0.11",
            timestamp = DateTime.UtcNow.ToString("o")
        });

        var bytes = Encoding.UTF8.GetBytes(msg);
        await ws.SendAsync(new ArraySegment<byte>(bytes),
            WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Every message except register goes through here, signed with the current _apiKey over a
    /// fresh timestamp and nonce.
    /// </summary>
    private async Task SendSignedAsync(string type, string payload, string clientMsgId, CancellationToken ct)
    {
        ClientWebSocket? ws;
        lock (_sync) ws = _ws;

        if (ws == null || ws.State != WebSocketState.Open)
            throw new Exception("WS not open (send)");

        var ts = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // The 16 random bytes give a 22-character base64url nonce.
        var nonce = Base64Url(RandomBytes(16));

        payload ??= "";
        clientMsgId ??= "";

        // Expected canonical:
        // {ts}.{nonce}.{type}.{serial}.{clientMsgId}.{payload}
        var canonical = $"{ts}.{nonce}.{type}.{_serial}.{clientMsgId}.{payload}";
        // Keyed by the UTF-8 bytes of _apiKey, so a key replaced by registerAck changes all later
        // signatures.
        var sig = HmacSha256Base64Url(_apiKey, canonical);

        // ts goes out as a number and also as a separate ISO timestamp; only ts is in the
        // signature.
        var msg = JsonSerializer.Serialize(new Dictionary<string, object?>
        {
            ["type"] = type,
            ["serial"] = _serial,
            ["payload"] = payload,
            ["clientMsgId"] = clientMsgId,
            ["ts"] = ts,
            ["nonce"] = nonce,
            ["sig"] = sig,
            ["timestamp"] = DateTime.UtcNow.ToString("o"),
        });

        var bytes = Encoding.UTF8.GetBytes(msg);
        await ws.SendAsync(new ArraySegment<byte>(bytes),
            WebSocketMessageType.Text, endOfMessage: true, ct).ConfigureAwait(false);
    }

    private static Uri BuildWsUri(string baseUrl)
    {
        // Throws for an invalid or relative URL. In the loop this lands in the general catch and
        // retries every ReconnectSeconds.
        var u = new Uri(baseUrl);
        // https maps to wss and any other scheme to ws. The base path is replaced while host, port
        // and query are kept, so an https base with path /api becomes wss with path /ws/device.
        var wsScheme = u.Scheme.Equals("https", StringComparison.OrdinalIgnoreCase) ? "wss" : "ws";
        var builder = new UriBuilder(u)
        {
            Scheme = wsScheme,
            Path = "/ws/device"
        };
        return builder.Uri;
    }

    private async Task CloseSocketSilentlyAsync()
    {
        // Detaches the socket under the lock, then closes and disposes it outside; a second caller
        // finds null and returns.
        ClientWebSocket? ws;
        lock (_sync)
        {
            ws = _ws;
            _ws = null;
        }

        if (ws == null) return;

        try
        {
            // The handshake runs only in states where CloseAsync is allowed; any other socket is
            // only disposed.
            if (ws.State == WebSocketState.Open || ws.State == WebSocketState.CloseReceived)
                await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "closing", CancellationToken.None)
                    .ConfigureAwait(false);
        }
        catch (Exception ex)
        {
            Logger.Warning("Error closing WebSocket silently", ex);
        }
        finally
        {
            try { ws.Dispose(); }
            catch (Exception ex)
            {
                Logger.Warning("Error disposing WebSocket", ex);
            }
        }
    }

    private void SetConnected(bool value)
    {
        // Repeated SetConnected(false) calls during cleanup raise at most one event.
        if (_isConnected == value) return;
        _isConnected = value;
        ConnectedChanged?.Invoke(value);
    }

    // ---------------- crypto helpers ----------------

    private static byte[] RandomBytes(int len)
    {
        var b = new byte[len];
        RandomNumberGenerator.Fill(b);
        return b;
    }

    private static string HmacSha256Base64Url(string key, string data)
    {
        // HMAC-SHA256 gives 32 bytes, or 43 base64url characters.
        using var h = new HMACSHA256(Encoding.UTF8.GetBytes(key));
        var sig = h.ComputeHash(Encoding.UTF8.GetBytes(data));
        return Base64Url(sig);
    }

    private static string Base64Url(byte[] bytes)
    {
        // Unpadded base64url: 16 bytes give 24 base64 characters ending in "==", which are trimmed
        // to 22.
        return Convert
            .ToBase64String(bytes)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
    }

    public async ValueTask DisposeAsync()
    {
        // No disposed flag is set, so ConnectAsync can start the client again afterwards.
        await DisconnectAsync();
    }
}
