// Stand-in for the check-in server (see Program.cs): what it decides, from its data file.
using System.Collections.Concurrent;
using System.Net.WebSockets;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace CheckinServer;

public static class CheckinServerApp
{
    /// <summary>The one entry point: the server built from args (e.g. --urls), not yet started.</summary>
    public static WebApplication Create(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();

        var server = new StandInServer(CheckinData.Load(Path.Combine(AppContext.BaseDirectory, "checkin-data.json")));
        app.UseWebSockets();
        app.Map("/ws/device", server.HandleSocketAsync);
        app.MapPost("/api/device/badge-document", (Delegate)server.HandleBadgeAsync);
        app.MapGet("/assets/{name}", server.HandleAsset);
        return app;
    }
}

public sealed record DeviceData(string Serial, string ApiKey);
public sealed record EventData(string Name, bool IsActive, Dictionary<string, string> Messages, string Banner);
public sealed record ParticipantData(string Code, string Name, string Type, bool MustPay);

public sealed record CheckinData(DeviceData Device, EventData Event, string[] BlacklistedTypes, ParticipantData[] Participants)
{
    public static CheckinData Load(string path) =>
        JsonSerializer.Deserialize<CheckinData>(File.ReadAllText(path), new JsonSerializerOptions(JsonSerializerDefaults.Web))
        ?? throw new InvalidDataException("empty data file: " + path);
}

internal sealed class StandInServer(CheckinData data)
{
    private sealed class Session(WebSocket socket)
    {
        private readonly SemaphoreSlim _sendLock = new(1, 1);
        public WebSocket Socket { get; } = socket;

        public async Task SendAsync(object message)
        {
            var bytes = JsonSerializer.SerializeToUtf8Bytes(message);
            await _sendLock.WaitAsync();
            try { await Socket.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None); }
            finally { _sendLock.Release(); }
        }
    }

    private sealed record BadgeRequest(string? Serial, string? PersonCode, string? WithoutPrinting);

    private readonly ConcurrentDictionary<string, Session> _sessions = new();
    private readonly ConcurrentDictionary<string, bool> _printed = new(StringComparer.OrdinalIgnoreCase);

    public async Task HandleSocketAsync(HttpContext ctx)
    {
        if (!ctx.WebSockets.IsWebSocketRequest)
        {
            ctx.Response.StatusCode = StatusCodes.Status400BadRequest;
            return;
        }

        using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
        var session = new Session(ws);
        var assetBase = $"{ctx.Request.Scheme}://{ctx.Request.Host}/assets/";
        string? serial = null;
        try
        {
            while (await ReceiveTextAsync(ws) is { } text)
            {
                using var doc = JsonDocument.Parse(text);
                var root = doc.RootElement;
                var type = Str(root, "type");

                if (serial == null)
                {
                    if (type != "register") continue;
                    var s = Str(root, "serial");
                    if (s != data.Device.Serial || Str(root, "apiKey") != data.Device.ApiKey)
                    {
                        await RefuseAsync(session, "UNAUTHORIZED", "unknown serial or wrong api key");
                        return;
                    }
                    if (!_sessions.TryAdd(s, session))
                    {
                        await RefuseAsync(session, "SESSION_ALREADY_ACTIVE", "session already active");
                        return;
                    }
                    serial = s;
                    await session.SendAsync(new { type = "registerAck" });
                    continue;
                }

                if (!SignatureValid(root))
                {
                    await session.SendAsync(new { type = "error", error = "bad signature" });
                    continue;
                }

                if (type == "hb")
                    await session.SendAsync(new { type = "hbAck" });
                else if (type == "getConfig")
                    await session.SendAsync(ConfigUpdated(assetBase));
            }

            // The client closed: its serial is free before the close is answered.
            Free(serial, session);
            if (ws.State == WebSocketState.CloseReceived)
                await ws.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "bye", CancellationToken.None);
        }
        catch (WebSocketException)
        {
            // the client went away without a close handshake
        }
        finally
        {
            Free(serial, session);
        }
    }

    public async Task<IResult> HandleBadgeAsync(HttpContext ctx)
    {
        var req = await ctx.Request.ReadFromJsonAsync<BadgeRequest>();
        if (req?.Serial != data.Device.Serial || ctx.Request.Headers["X-API-Key"].ToString() != data.Device.ApiKey)
            return Results.Json(new { code = "DEVICE_NOT_FOUND" }, statusCode: StatusCodes.Status401Unauthorized);

        var p = data.Participants.FirstOrDefault(x => string.Equals(x.Code, req.PersonCode, StringComparison.OrdinalIgnoreCase));
        if (p == null)
            return Results.Json(new { code = "PERSON_NOT_FOUND", error = "Person code not found" }, statusCode: StatusCodes.Status404NotFound);

        if (string.Equals(req.WithoutPrinting, "yes", StringComparison.OrdinalIgnoreCase))
            return Results.Json(new { action = "LEAD_CREATED", ui = new { state = "LEAD_CREATED" } });

        if (p.MustPay)
            return Results.Json(new { action = "DENY", ui = new { state = "REQUIRES_FULL_PAYMENT", message = Message("requiresFullPayment") } });

        if (data.BlacklistedTypes.Contains(p.Type))
        {
            var message = Message("blacklist");
            if (_sessions.TryGetValue(req.Serial, out var session))
            {
                await session.SendAsync(new
                {
                    type = "scanAck",
                    code = "PARTICIPANT_TYPE_BLACKLIST",
                    ui = new
                    {
                        mode = "SELF_CHECKIN",
                        denialReason = "PARTICIPANT_TYPE_BLACKLIST",
                        message,
                        lottieUrl = (string?)null,
                        participant = new { participantTypeId = p.Type }
                    }
                });
            }
            return Results.Json(new { action = "DENY", ui = new { state = "PARTICIPANT_TYPE_BLACKLIST", message } });
        }

        if (!_printed.TryAdd(p.Code, true))
            return Results.Json(new { code = "BADGE_EXISTS" }, statusCode: StatusCodes.Status409Conflict);

        return Results.File(OnePagePdf($"{p.Name} ({p.Code})", data.Event.Name), "application/pdf", $"badge-{p.Code}.pdf");
    }

    public IResult HandleAsset(string name)
    {
        if (name == data.Event.Banner)
            return Results.File(Path.Combine(AppContext.BaseDirectory, data.Event.Banner), "image/png");

        // One blank animation for each state that has a screen text.
        var state = Path.GetFileNameWithoutExtension(name);
        if (Path.GetExtension(name) == ".json" && data.Event.Messages.ContainsKey(state))
            return Results.Json(new { v = "5.7.4", fr = 30, ip = 0, op = 30, w = 512, h = 512, nm = state, layers = Array.Empty<object>() });

        return Results.NotFound();
    }

    private object ConfigUpdated(string assetBase) => new
    {
        type = "configUpdated",
        ui = new
        {
            mode = "SELF_CHECKIN",
            config = new { name = data.Event.Name, isActive = data.Event.IsActive },
            selfCheckinUi = new
            {
                messages = data.Event.Messages,
                lottie = data.Event.Messages.Keys.ToDictionary(k => k + "Url", k => assetBase + k + ".json"),
                bannerUrl = assetBase + data.Event.Banner
            }
        }
    };

    private string? Message(string key) => data.Event.Messages.GetValueOrDefault(key);

    private bool SignatureValid(JsonElement root)
    {
        var ts = root.TryGetProperty("ts", out var tsEl) ? (tsEl.ValueKind == JsonValueKind.String ? tsEl.GetString() : tsEl.GetRawText()) : "";
        var canonical = $"{ts}.{Str(root, "nonce")}.{Str(root, "type")}.{Str(root, "serial")}.{Str(root, "clientMsgId")}.{Str(root, "payload")}";
        var mac = HMACSHA256.HashData(Encoding.UTF8.GetBytes(data.Device.ApiKey), Encoding.UTF8.GetBytes(canonical));
        var expected = Convert.ToBase64String(mac).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        return expected == Str(root, "sig");
    }

    private async Task RefuseAsync(Session session, string code, string error)
    {
        await session.SendAsync(new { type = "registerNack", code, error });
        await session.Socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, code, CancellationToken.None);
    }

    private void Free(string? serial, Session session)
    {
        if (serial != null) _sessions.TryRemove(new KeyValuePair<string, Session>(serial, session));
    }

    private static string? Str(JsonElement root, string name) =>
        root.TryGetProperty(name, out var el) && el.ValueKind == JsonValueKind.String ? el.GetString() : null;

    /// <summary>Null once the client closes.</summary>
    private static async Task<string?> ReceiveTextAsync(WebSocket ws)
    {
        var buffer = new byte[16 * 1024];
        using var ms = new MemoryStream();
        WebSocketReceiveResult result;
        do
        {
            result = await ws.ReceiveAsync(buffer, CancellationToken.None);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            ms.Write(buffer, 0, result.Count);
        } while (!result.EndOfMessage);
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    /// <summary>A one-page PDF with two lines of Helvetica text.</summary>
    private static byte[] OnePagePdf(string line1, string line2)
    {
        static string Esc(string s) => s.Replace("\\", "\\\\").Replace("(", "\\(").Replace(")", "\\)");
        var content = $"BT /F1 16 Tf 24 120 Td ({Esc(line1)}) Tj 0 -24 Td ({Esc(line2)}) Tj ET";
        var objects = new[]
        {
            "<< /Type /Catalog /Pages 2 0 R >>",
            "<< /Type /Pages /Kids [3 0 R] /Count 1 >>",
            "<< /Type /Page /Parent 2 0 R /MediaBox [0 0 298 210] /Resources << /Font << /F1 4 0 R >> >> /Contents 5 0 R >>",
            "<< /Type /Font /Subtype /Type1 /BaseFont /Helvetica /Encoding /WinAnsiEncoding >>",
            $"<< /Length {Encoding.Latin1.GetByteCount(content)} >>\nstream\n{content}\nendstream"
        };

        var pdf = new StringBuilder("%PDF-1.4\n");
        var offsets = new List<int>();
        for (var i = 0; i < objects.Length; i++)
        {
            offsets.Add(Encoding.Latin1.GetByteCount(pdf.ToString()));
            pdf.Append($"{i + 1} 0 obj\n{objects[i]}\nendobj\n");
        }
        var xref = Encoding.Latin1.GetByteCount(pdf.ToString());
        pdf.Append($"xref\n0 {objects.Length + 1}\n0000000000 65535 f \n");
        foreach (var o in offsets) pdf.Append($"{o:D10} 00000 n \n");
        pdf.Append($"trailer\n<< /Size {objects.Length + 1} /Root 1 0 R >>\nstartxref\n{xref}\n%%EOF\n");
        return Encoding.Latin1.GetBytes(pdf.ToString());
    }
}
