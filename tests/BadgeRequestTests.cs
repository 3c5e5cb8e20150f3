using System.Net;
using System.Net.Sockets;
using ReactFast.Models;
using ReactFast.Services;
using Xunit;

namespace ReactFast.Tests;

public class BadgeRequestTests : IClassFixture<CheckinServerFixture>
{
    /// <summary>
    /// The one shared client has a 25 s timeout; a request exceeding it is what BackendClient would
    /// report as TIMEOUT.
    /// </summary>
    private static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(25) };
    private readonly CheckinServerFixture _server;
    private readonly BackendClient _backend = new(Http);

    public BadgeRequestTests(CheckinServerFixture server) => _server = server;

    private DeviceIdentity Device(string apiKey = CheckinServerFixture.ApiKey) =>
        new() { SerialNumber = CheckinServerFixture.Serial, ApiKey = apiKey, BaseUrl = _server.BaseUrl };

    /// <summary>
    /// DeactivatePrinting set to true is how the lead test gets the withoutPrinting answer from the
    /// server.
    /// </summary>
    private AppSettings Settings(bool withoutPrinting = false) =>
        new() { BaseUrl = _server.BaseUrl, DeactivatePrinting = withoutPrinting };

    [Fact]
    public async Task FirstRequestGetsThePdfAndTheSecondIsADoubleBadge()
    {
        var result = await _backend.FetchBadgeAsync(Device(), Settings(), "P10176512", CancellationToken.None);

        Assert.True(result.IsDocument);
        Assert.Equal("%PDF", System.Text.Encoding.ASCII.GetString(result.Bytes!, 0, 4));
        Assert.Equal("badge-P10176512.pdf", result.FileName);
        Assert.Equal("application/pdf", result.ContentType);

        // The same code a second time is refused with BADGE_EXISTS. The exception carries only a
        // message, so the test maps that text back to the DOUBLEBADGE kiosk state.
        var again = await Assert.ThrowsAsync<Exception>(() => _backend.FetchBadgeAsync(Device(), Settings(), "P10176512", CancellationToken.None));
        Assert.Equal("DOUBLEBADGE", KioskStateNormalizer.MapErrorToKioskState(again.Message));
    }

    [Fact]
    public async Task JsonAnswersBecomeActions()
    {
        var lead = await _backend.FetchBadgeAsync(Device(), Settings(withoutPrinting: true), "P20000001", CancellationToken.None);
        var payment = await _backend.FetchBadgeAsync(Device(), Settings(), "P30000002", CancellationToken.None);

        Assert.True(lead.IsAction);
        Assert.Equal("LEAD_CREATED", KioskStateNormalizer.NormalizeKioskState(lead.UiState!, lead.UiMessage));
        Assert.Equal("DENY", payment.Action);
        Assert.Equal("REQUIRESFULLPAYMENT", KioskStateNormalizer.NormalizeKioskState(payment.UiState!, payment.UiMessage));
        Assert.Equal("Please pay the full amount at the desk.", payment.UiMessage);
        // RawJson keeps the server's spelling with underscores, while the normalized state drops
        // them.
        Assert.Contains("\"REQUIRES_FULL_PAYMENT\"", payment.RawJson);
    }

    [Fact]
    public async Task ErrorAnswersThrowTheMappedTextOrTheServersOwn()
    {
        // The wrong key yields DEVICE_NOT_FOUND, whose mapped text is expected. For the unknown
        // person, the server's own error text is expected instead.
        var wrongKey = await Assert.ThrowsAsync<Exception>(() => _backend.FetchBadgeAsync(Device("wrong"), Settings(), "P10176512", CancellationToken.None));
        var unknown = await Assert.ThrowsAsync<Exception>(() => _backend.FetchBadgeAsync(Device(), Settings(), "P99999999", CancellationToken.None));

        Assert.Equal(ErrorMapper.MapErrorToUserMessage("DEVICE_NOT_FOUND"), wrongKey.Message);
        Assert.Equal("Person code not found", unknown.Message);
    }

    [Fact]
    public async Task UnreachableServerGivesTheNetworkErrorAfterRetries()
    {
        // Port 0 lets the OS pick a free port; stopping the listener leaves nothing listening
        // there, so the connection fails at the transport level.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        var settings = new AppSettings { BaseUrl = $"http://127.0.0.1:{port}" };

        var ex = await Assert.ThrowsAsync<Exception>(() => _backend.FetchBadgeAsync(Device(), settings, "P10176512", CancellationToken.None));

        Assert.Equal(ErrorMapper.MapErrorToUserMessage("NETWORK_ERROR"), ex.Message);
        Assert.IsType<HttpRequestException>(ex.InnerException);
    }
}
