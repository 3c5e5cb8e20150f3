/*
 * Round-trips settings, device identity and log output through LocalStorage and Logger on disk.
 */
using ReactFast.Models;
using ReactFast.Services;
using Xunit;

namespace ReactFast.Tests;

public class StorageTests
{
    [Fact]
    public async Task FirstLoadWritesDefaultsAndStoredBaseUrlLosesTrailingSlash()
    {
        // Deleting first forces the defaults path even if an earlier test saved settings.
        File.Delete(LocalStorage.SettingsFile);

        var first = await LocalStorage.LoadSettingsAsync();
        Assert.True(File.Exists(LocalStorage.SettingsFile));
        Assert.Equal(new AppSettings().BaseUrl, first.BaseUrl);

        first.BaseUrl = " http://127.0.0.1:5080/ ";
        first.DeactivatePrinting = true;
        await LocalStorage.SaveSettingsAsync(first);

        var again = await LocalStorage.LoadSettingsAsync();
        // The saved URL comes back without its surrounding spaces and trailing slash.
        Assert.Equal("http://127.0.0.1:5080", again.BaseUrl);
        // DeactivatePrinting set to true reads back as WithoutPrintingValue "yes".
        Assert.Equal("yes", again.WithoutPrintingValue);
    }

    [Fact]
    public async Task DeviceIsSavedLoadedAndCleared()
    {
        await LocalStorage.SaveDeviceAsync(new DeviceIdentity { SerialNumber = "KIOSK-9", ApiKey = "k9", BaseUrl = "http://x" });

        var loaded = await LocalStorage.LoadDeviceAsync();
        Assert.Equal("KIOSK-9", loaded!.SerialNumber);
        Assert.Equal("k9", loaded.ApiKey);

        LocalStorage.ClearDevice();
        // After ClearDevice, loading yields null rather than an empty identity.
        Assert.Null(await LocalStorage.LoadDeviceAsync());
    }

    [Fact]
    public void LogLinesLandInTheDailyLogFile()
    {
        Logger.Info("log test line");

        // Logger writes to a per-day file under AppDataDir/Logs named by the local date, with the
        // level padded to a fixed width as in "[Info   ]".
        var file = Path.Combine(LocalStorage.AppDataDir, "Logs", $"ReactFast_{DateTime.Now:yyyyMMdd}.log");
        Assert.Contains("[Info   ] log test line", File.ReadAllText(file));
    }
}
