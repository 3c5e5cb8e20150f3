using System.Runtime.CompilerServices;
using CheckinServer;
using System.Text.Json;
using Microsoft.AspNetCore.Builder;
using ReactFast.Models;
using ReactFast.Services;
using Xunit;

// The app's storage, log and badge folder are process-wide; the tests take turns with them.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ReactFast.Tests;

internal static class TestSetup
{
    /// <summary>Keeps settings, device file, caches and log out of the real user folder.</summary>
    [ModuleInitializer]
    internal static void UseTemporaryConfigFolder()
    {
        var dir = Path.Combine(Path.GetTempPath(), "reactfast-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
    }

    /// <summary>A path in the checkout, found upward from the test binaries.</summary>
    internal static string RepoPath(string relative)
    {
        for (var dir = new DirectoryInfo(AppContext.BaseDirectory); dir != null; dir = dir.Parent)
        {
            var candidate = Path.Combine(dir.FullName, relative);
            if (File.Exists(candidate)) return candidate;
        }
        throw new FileNotFoundException("not in the checkout: " + relative);
    }
}

/// <summary>The check-in server stand-in, started in this process on a free loopback port.</summary>
public sealed class CheckinServerFixture : IAsyncLifetime
{
    private WebApplication? _app;

    public string BaseUrl { get; private set; } = "";
    public const string Serial = "KIOSK-001";
    public const string ApiKey = "test-api-key-001";

    public async Task InitializeAsync()
    {
        _app = CheckinServerApp.Create(["--urls", "http://127.0.0.1:0"]);
        await _app.StartAsync();
        BaseUrl = _app.Urls.First();
    }

    /// <summary>The configUpdated that a device session of the app receives after registering.</summary>
    public async Task<WsConfigUpdated> GetConfigAsync()
    {
        await using var client = new DeviceWsClient();
        var config = ReceiveConfigAsync(client);
        await client.ConnectAsync(BaseUrl, Serial, ApiKey);
        return await config;
    }

    /// <summary>Call before ConnectAsync: the configUpdated that arrives through ServerMessage.</summary>
    public static async Task<WsConfigUpdated> ReceiveConfigAsync(DeviceWsClient client)
    {
        var config = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        client.ServerMessage += msg => { if (msg.Contains("\"configUpdated\"")) config.TrySetResult(msg); };
        return JsonSerializer.Deserialize<WsConfigUpdated>(await config.Task.WaitAsync(TimeSpan.FromSeconds(10)))!;
    }

    public async Task DisposeAsync()
    {
        if (_app != null) await _app.DisposeAsync();
    }
}
