/*
 * Persists the device identity and the app settings as indented JSON files in a per-user
 * application data folder. Save methods create the folder first. Load methods read the whole file
 * and deserialize without regard to property-name case.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Threading.Tasks;
using ReactFast.Models;

namespace ReactFast.Services
{
    public static class LocalStorage
    {
        public static string AppDataDir =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "ReactFast");

        public static string DeviceFile => Path.Combine(AppDataDir, "device.json");
        public static string SettingsFile => Path.Combine(AppDataDir, "settings.json");

        private static readonly JsonSerializerOptions JsonOpts = new JsonSerializerOptions
        {
            WriteIndented = true,
            PropertyNameCaseInsensitive = true
        };

        public static async Task SaveDeviceAsync(DeviceIdentity identity)
        {
            Directory.CreateDirectory(AppDataDir);
            var json = JsonSerializer.Serialize(identity, JsonOpts);
            await File.WriteAllTextAsync(DeviceFile, json);
        }

        public static async Task<DeviceIdentity?> LoadDeviceAsync()
        {
            // A missing file yields null, meaning no device identity is stored; ClearDevice
            // returns to this state.
            if (!File.Exists(DeviceFile)) return null;
            var json = await File.ReadAllTextAsync(DeviceFile);
            return JsonSerializer.Deserialize<DeviceIdentity>(json, JsonOpts);
        }

        public static async Task SaveSettingsAsync(AppSettings settings)
        {
            Directory.CreateDirectory(AppDataDir);
            var json = JsonSerializer.Serialize(settings, JsonOpts);
            await File.WriteAllTextAsync(SettingsFile, json);
        }

        public static async Task<AppSettings> LoadSettingsAsync()
        {
            // On first run a default settings file is written, so later loads find a file on disk.
            if (!File.Exists(SettingsFile))
            {
                var s = new AppSettings();
                await SaveSettingsAsync(s);
                return s;
            }

            var raw = await File.ReadAllTextAsync(SettingsFile);
            // A file holding the JSON literal null deserializes to null, which is replaced by
            // defaults.
            var loaded = JsonSerializer.Deserialize<AppSettings>(raw, JsonOpts) ?? new AppSettings();
            loaded.BaseUrl = loaded.BaseUrl.Trim().TrimEnd('/');
            return loaded;
        }

        public static void ClearDevice()
        {
            if (File.Exists(DeviceFile)) File.Delete(DeviceFile);
        }
    }
}
