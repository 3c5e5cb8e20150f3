/*
 * Exercises DeviceWsClient on several fronts: the one-shot register probe, a full session that
 * receives a signed config and holds the serial, reconnecting while a disconnect is still in
 * progress, and recovery after the server closes a session. The last case uses its own minimal
 * endpoint instead of the fixture. A final test caches config assets with LottieCacheService.
 * Events are captured with TaskCompletionSource and a SemaphoreSlim, and every wait is bounded.
 */
using System.Net.WebSockets;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using ReactFast.Services;
using Xunit;

namespace ReactFast.Tests;

public class DeviceSessionTests : IClassFixture<CheckinServerFixture>
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);
    private readonly CheckinServerFixture _server;

    public DeviceSessionTests(CheckinServerFixture server) => _server = server;

    [Fact]
    public async Task EnrollProbeAnswersByTheServersVerdict()
    {
        // A trailing slash must still succeed. A wrong key is refused by the server and counts as
        // Nack, while a blank serial is expected to give Error rather than Nack.
        var ok = await DeviceWsClient.ProbeRegisterAsync(_server.BaseUrl + "/", CheckinServerFixture.Serial, CheckinServerFixture.ApiKey, Wait);
        var wrongKey = await DeviceWsClient.ProbeRegisterAsync(_server.BaseUrl, CheckinServerFixture.Serial, "wrong", Wait);
        var noSerial = await DeviceWsClient.ProbeRegisterAsync(_server.BaseUrl, " ", CheckinServerFixture.ApiKey, Wait);

        Assert.Equal(WsRegisterProbeResultKind.Success, ok.Kind);
        Assert.Equal(WsRegisterProbeResultKind.Nack, wrongKey.Kind);
        Assert.Equal(WsRegisterProbeResultKind.Error, noSerial.Kind);
    }

    [Fact]
    public async Task SessionRegistersReceivesSignedConfigAndHoldsTheSerial()
    {
        // Enrollment probes first, then the app opens its session at once.
        var probe = await DeviceWsClient.ProbeRegisterAsync(_server.BaseUrl, CheckinServerFixture.Serial, CheckinServerFixture.ApiKey, Wait);
        Assert.Equal(WsRegisterProbeResultKind.Success, probe.Kind);

        await using var client = new DeviceWsClient();
        // RunContinuationsAsynchronously keeps the awaiting test code off the thread that raised
        // ConnectedChanged.
        var connected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var disconnected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        // The flag picks the source: true completes connected, false completes disconnected.
        // TrySetResult tolerates repeated events.
        client.ConnectedChanged += up => (up ? connected : disconnected).TrySetResult(true);
        // The wait for configUpdated is begun before connecting.
        var config = CheckinServerFixture.ReceiveConfigAsync(client);

        await client.ConnectAsync(_server.BaseUrl, CheckinServerFixture.Serial, CheckinServerFixture.ApiKey);
        await connected.Task.WaitAsync(Wait);
        Assert.True(client.IsConnected);

        // getConfig is signed; the server answers only a valid signature with configUpdated.
        var update = await config;
        Assert.Equal("SELF_CHECKIN", update.Ui!.Mode);
        Assert.Equal(true, update.Ui.Config!.IsActive);
        Assert.Equal("Please scan your QR code.", update.Ui.SelfCheckinUi!.Messages!.Waiting);
        Assert.StartsWith(_server.BaseUrl + "/assets/", update.Ui.SelfCheckinUi.Lottie!.WaitingUrl);

        // While the session holds the serial, another register for it is refused with
        // SESSION_ALREADY_ACTIVE.
        var second = await DeviceWsClient.ProbeRegisterAsync(_server.BaseUrl, CheckinServerFixture.Serial, CheckinServerFixture.ApiKey, Wait);
        Assert.Equal(WsRegisterProbeResultKind.SessionAlreadyActive, second.Kind);

        await client.DisconnectAsync();
        await disconnected.Task.WaitAsync(Wait);
        Assert.False(client.IsConnected);
    }

    [Fact]
    public async Task ConnectRightAfterAnUnawaitedDisconnectLeavesTheNewLoopToTheNextDisconnect()
    {
        await using var client = new DeviceWsClient();
        // Each connect releases the semaphore once and each WaitAsync consumes one release, so the
        // second connect must produce its own signal.
        var up = new SemaphoreSlim(0);
        var loopsStopped = 0;
        client.ConnectedChanged += connected => { if (connected) up.Release(); };
        // Interlocked is used because Info can be raised from the client's loop rather than the
        // test thread.
        client.Info += msg => { if (msg == "WS loop stopped") Interlocked.Increment(ref loopsStopped); };

        await client.ConnectAsync(_server.BaseUrl, CheckinServerFixture.Serial, CheckinServerFixture.ApiKey);
        Assert.True(await up.WaitAsync(Wait));

        // The old loop ends after the new one has started.
        var disconnecting = client.DisconnectAsync();
        await client.ConnectAsync(_server.BaseUrl, CheckinServerFixture.Serial, CheckinServerFixture.ApiKey);
        await disconnecting;
        Assert.True(await up.WaitAsync(Wait));

        await client.DisconnectAsync();
        // Exactly two stops are expected: one from the interrupted first loop and one from the
        // final disconnect of the second.
        Assert.Equal(2, loopsStopped);
        Assert.False(client.IsConnected);
    }

    [Fact]
    public async Task AfterTheServerClosesTheSessionOnlyTheNewSessionBeats()
    {
        // A device endpoint that acks every register and closes the first session right away; of
        // the second it notes when it registered and when its first heartbeat came.
        var registered = new TaskCompletionSource<DateTime>(TaskCreationOptions.RunContinuationsAsynchronously);
        var firstBeat = new TaskCompletionSource<DateTime>(TaskCreationOptions.RunContinuationsAsynchronously);
        var sessions = 0;
        var builder = WebApplication.CreateBuilder();
        builder.Logging.SetMinimumLevel(Microsoft.Extensions.Logging.LogLevel.Warning);
        await using var app = builder.Build();
        // Port 0 makes Kestrel pick a free port; app.Urls reports the real one after StartAsync.
        app.Urls.Add("http://127.0.0.1:0");
        app.UseWebSockets();
        app.Map("/ws/device", async (HttpContext ctx) =>
        {
            using var ws = await ctx.WebSockets.AcceptWebSocketAsync();
            // The counter numbers the sessions, so only the first connection is closed after its
            // ack.
            var session = Interlocked.Increment(ref sessions);
            var buffer = new byte[64 * 1024];
            for (var r = await ws.ReceiveAsync(buffer, default); r.MessageType != WebSocketMessageType.Close; r = await ws.ReceiveAsync(buffer, default))
            {
                // Each receive is parsed as a whole message, assuming every client frame fits in
                // the 64 KiB buffer.
                var type = JsonDocument.Parse(buffer.AsMemory(0, r.Count)).RootElement.GetProperty("type").GetString();
                if (type == "register")
                {
                    await ws.SendAsync("{\"type\":\"registerAck\"}"u8.ToArray(), WebSocketMessageType.Text, true, default);
                    if (session == 1)
                    {
                        await ws.CloseAsync(WebSocketCloseStatus.NormalClosure, "bye", default);
                        return;
                    }
                    registered.TrySetResult(DateTime.UtcNow);
                }
                else if (type == "hb")
                    firstBeat.TrySetResult(DateTime.UtcNow);
            }
        });
        await app.StartAsync();

        await using var client = new DeviceWsClient();
        await client.ConnectAsync(app.Urls.First(), CheckinServerFixture.Serial, CheckinServerFixture.ApiKey);
        var second = await registered.Task.WaitAsync(Wait);
        // The 15 s wait leaves room for a heartbeat that comes 10 s after register.
        var beat = await firstBeat.Task.WaitAsync(TimeSpan.FromSeconds(15));

        // The new session's own loop beats 10 s after its register; a beat before that comes from
        // the closed session's loop.
        Assert.True(beat - second > TimeSpan.FromSeconds(9), $"first heartbeat {(beat - second).TotalSeconds:F1} s after register");
    }

    [Fact]
    public async Task ConfigAssetsAreCachedUnderVirtualUrls()
    {
        var self = (await _server.GetConfigAsync()).Ui!.SelfCheckinUi!;
        var cache = new LottieCacheService();

        await cache.CacheConfigAssetsAsync(self);

        var l = self.Lottie!;
        foreach (var url in new[] { l.ClosedUrl, l.WaitingUrl, l.CheckingUrl, l.PrintingUrl, l.CreatingUrl, l.SuccessUrl,
                                    l.LeadCreatedUrl, l.DeniedUrl, l.BlacklistUrl, l.DoubleBadgeUrl, l.RequiresFullPaymentUrl })
        {
            // All eleven animation URLs from the config must map to the virtual lottiecache host.
            Assert.StartsWith("https://lottiecache/", LottieCacheService.GetVirtualUrlIfCached(url));
        }
        // The cached banner name is 64 lowercase hex characters followed by .png.
        Assert.Matches("^https://bannercache/[0-9a-f]{64}\\.png$", LottieCacheService.GetVirtualBannerUrlIfCached(self.BannerUrl));

        var missing = _server.BaseUrl + "/assets/missing.json";
        // A URL that was not cached is expected back unchanged.
        Assert.Equal(missing, await cache.ResolvePlayUrlAsync(missing));
    }
}
