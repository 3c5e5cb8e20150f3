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
        var connected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        var disconnected = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.ConnectedChanged += up => (up ? connected : disconnected).TrySetResult(true);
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

        var second = await DeviceWsClient.ProbeRegisterAsync(_server.BaseUrl, CheckinServerFixture.Serial, CheckinServerFixture.ApiKey, Wait);
        Assert.Equal(WsRegisterProbeResultKind.SessionAlreadyActive, second.Kind);

        await client.DisconnectAsync();
        await disconnected.Task.WaitAsync(Wait);
        Assert.False(client.IsConnected);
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
            Assert.StartsWith("https://lottiecache/", LottieCacheService.GetVirtualUrlIfCached(url));
        }
        Assert.Matches("^https://bannercache/[0-9a-f]{64}\\.png$", LottieCacheService.GetVirtualBannerUrlIfCached(self.BannerUrl));

        var missing = _server.BaseUrl + "/assets/missing.json";
        Assert.Equal(missing, await cache.ResolvePlayUrlAsync(missing));
    }
}
