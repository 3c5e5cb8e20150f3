/*
 * Downloads the Lottie animation JSON and banner images named in the self-check-in UI config into
 * local cache folders, and turns remote URLs into virtual-host URLs that point at the cached
 * files. Each cache file is named by the SHA-256 of the trimmed URL: Lottie files get .json,
 * banners an extension detected from their content. Downloads share one HttpClient, are
 * deduplicated through ActiveDownloads and written to a .tmp file before being moved into place.
 * Lottie URLs that answered 404 are remembered in FailedUrls. The Resolve methods return the
 * original URL whenever caching fails.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using ReactFast.Models;

namespace ReactFast.Services
{
    public sealed class LottieCacheService
    {
        /// <summary>Last-resort fetch when HttpClient cannot connect (e.g. TLS issues).</summary>
        public Func<string, Task<byte[]?>>? WebFetchFallback { get; set; }

        /// <summary>
        /// One client is shared by every instance and download; the 8-second timeout bounds each
        /// request.
        /// </summary>
        private static readonly HttpClient Http = CreateHttpClient();
        /// <summary>
        /// Keyed by kind plus URL so concurrent requests for the same asset share one download
        /// task. The Lazy starts it once, even when GetOrAdd runs its factory twice.
        /// </summary>
        private static readonly ConcurrentDictionary<string, Lazy<Task>> ActiveDownloads =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Keys are trimmed URLs. Entries are added only by DownloadCoreAsync on a 404 and are
        /// never removed, so such URLs are skipped for the rest of the process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, string> FailedUrls =
            new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Consulted only after the signature bytes and SVG check fail, to take the extension from
        /// the URL path.
        /// </summary>
        private static readonly HashSet<string> ImageExtensions = new(StringComparer.OrdinalIgnoreCase)
        {
            ".png", ".jpg", ".jpeg", ".webp", ".gif", ".svg", ".bmp"
        };

        private static HttpClient CreateHttpClient()
        {
            var client = new HttpClient { Timeout = TimeSpan.FromSeconds(8) };
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", "ReactFast/1.0 (Windows; Example Events GmbH)");
            return client;
        }

        public static string CacheDir =>
            Path.Combine(LocalStorage.AppDataDir, "lottie-cache");

        public static string BannerCacheDir =>
            Path.Combine(LocalStorage.AppDataDir, "banner-cache");

        public static void EnsureCacheDir() => Directory.CreateDirectory(CacheDir);
        public static void EnsureBannerCacheDir() => Directory.CreateDirectory(BannerCacheDir);

        /// <summary>
        /// Yields the trimmed, non-blank URLs of all eleven states; duplicates are kept and removed
        /// by the caller.
        /// </summary>
        public static IEnumerable<string> CollectLottieUrls(WsSelfCheckinUi? self)
        {
            if (self?.Lottie == null) yield break;
            var l = self.Lottie;
            foreach (var url in new[]
                     {
                         l.ClosedUrl, l.WaitingUrl, l.CheckingUrl, l.PrintingUrl, l.CreatingUrl, l.SuccessUrl,
                         l.LeadCreatedUrl, l.DeniedUrl, l.BlacklistUrl, l.DoubleBadgeUrl, l.RequiresFullPaymentUrl
                     })
            {
                if (!string.IsNullOrWhiteSpace(url))
                    yield return url.Trim();
            }
        }

        /// <summary>
        /// Trimming before hashing makes " x " and "x" share one cache file; the hex is lower-cased
        /// so file names are stable.
        /// </summary>
        public static string HashUrl(string url) =>
            Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(url.Trim()))).ToLowerInvariant();

        public static string CacheFilePath(string url) =>
            Path.Combine(CacheDir, HashUrl(url) + ".json");

        public static string? GetVirtualUrlIfCached(string? url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            // Only an existing file produces the virtual URL; a null result tells callers to
            // download or use the remote URL.
            if (!File.Exists(CacheFilePath(url))) return null;
            return "https://lottiecache/" + HashUrl(url) + ".json";
        }

        public static string? TryReadCachedJsonText(string? url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            try
            {
                var path = CacheFilePath(url);
                return File.Exists(path) ? File.ReadAllText(path) : null;
            }
            catch (Exception ex)
            {
                Logger.Warning($"Lottie cache read failed: {url}", ex);
                return null;
            }
        }

        public static string? FindBannerCacheFile(string? url)
        {
            if (string.IsNullOrWhiteSpace(url)) return null;
            EnsureBannerCacheDir();
            var hash = HashUrl(url);
            try
            {
                // Banners are stored as hash plus detected extension, so the file is found by
                // pattern, and a .tmp file from an unfinished download is skipped. Any enumeration
                // error counts as not cached.
                var path = Directory.EnumerateFiles(BannerCacheDir, hash + ".*")
                    .FirstOrDefault(p => !p.EndsWith(".tmp", StringComparison.OrdinalIgnoreCase));
                if (path == null) return null;

                // Old installs saved JPEG bytes as .img — WebView2 mime mapping cannot resolve that extension.
                if (Path.GetExtension(path).Equals(".img", StringComparison.OrdinalIgnoreCase))
                {
                    try
                    {
                        // The format is detected again from the file bytes, and the file is
                        // renamed to hash plus that extension, overwriting any file of the same
                        // name.
                        var fixedExt = DetectImageExtension(File.ReadAllBytes(path), null, url);
                        if (!fixedExt.Equals(".img", StringComparison.OrdinalIgnoreCase))
                        {
                            var renamed = Path.Combine(BannerCacheDir, hash + fixedExt);
                            File.Move(path, renamed, overwrite: true);
                            Logger.Debug($"Banner cache extension fixed: {Path.GetFileName(renamed)}");
                            return renamed;
                        }
                    }
                    catch (Exception fixEx)
                    {
                        // If the fix fails, the warning is logged and the .img path is still
                        // returned.
                        Logger.Warning($"Could not fix banner cache extension for {path}", fixEx);
                    }
                }

                return path;
            }
            catch { return null; }
        }

        public static string? GetVirtualBannerUrlIfCached(string? url)
        {
            var path = FindBannerCacheFile(url);
            if (path == null) return null;
            return "https://bannercache/" + Path.GetFileName(path);
        }

        /// <summary>
        /// All Lottie downloads and the banner download start together and are awaited together.
        /// The Safe wrappers log failures instead of throwing, so one bad URL does not fail the
        /// others.
        /// </summary>
        public async Task CacheConfigAssetsAsync(WsSelfCheckinUi? self)
        {
            if (self == null) return;

            var tasks = new List<Task>();
            // Duplicates are dropped ignoring case, in line with the case-insensitive
            // ActiveDownloads keys.
            foreach (var url in CollectLottieUrls(self).Distinct(StringComparer.OrdinalIgnoreCase))
                tasks.Add(DownloadToCacheSafeAsync(url));

            if (!string.IsNullOrWhiteSpace(self.BannerUrl))
                tasks.Add(DownloadBannerToCacheSafeAsync(self.BannerUrl.Trim()));

            if (tasks.Count == 0) return;
            await Task.WhenAll(tasks);
        }

        private async Task DownloadToCacheSafeAsync(string url)
        {
            // URLs known to have returned 404 are skipped without logging.
            if (FailedUrls.ContainsKey(url.Trim())) return;
            try
            {
                await DownloadToCacheAsync(url);
            }
            catch (Exception ex)
            {
                Logger.Warning($"Lottie cache skipped: {url}", ex);
            }
        }

        private async Task DownloadBannerToCacheSafeAsync(string url)
        {
            if (FailedUrls.ContainsKey(url.Trim())) return;
            try
            {
                await DownloadBannerToCacheAsync(url);
            }
            catch (Exception ex)
            {
                Logger.Warning($"Banner cache skipped: {url}", ex);
            }
        }

        /// <summary>
        /// Does the same work as CacheConfigAssetsAsync, including the banner.
        /// </summary>
        public async Task CacheLottiesFromConfigAsync(WsSelfCheckinUi? self)
        {
            await CacheConfigAssetsAsync(self);
        }

        public async Task<string> ResolvePlayUrlAsync(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return url;

            // Order: an existing cache file wins; next a known 404 returns the remote URL;
            // otherwise the URL is downloaded and checked again.
            var cached = GetVirtualUrlIfCached(url);
            if (cached != null) return cached;
            if (FailedUrls.ContainsKey(url.Trim())) return url;

            try
            {
                await DownloadToCacheAsync(url);
                // A download that ended on a 404 leaves no file, so the remote URL is returned.
                return GetVirtualUrlIfCached(url) ?? url;
            }
            catch (Exception ex)
            {
                Logger.Warning($"Lottie cache miss, using remote URL: {url}", ex);
                return url;
            }
        }

        public async Task<string> ResolveBannerUrlAsync(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return url;

            // There is no FailedUrls check here; DownloadBannerToCacheAsync performs it.
            var cached = GetVirtualBannerUrlIfCached(url);
            if (cached != null) return cached;

            try
            {
                await DownloadBannerToCacheAsync(url);
                return GetVirtualBannerUrlIfCached(url) ?? url;
            }
            catch (Exception ex)
            {
                Logger.Warning($"Banner cache miss, using remote URL: {url}", ex);
                return url;
            }
        }

        /// <summary>
        /// Invoked with each trimmed URL that passes the blank and 404 checks, even when the file
        /// is already cached; exceptions from the handler are swallowed.
        /// </summary>
        public static Action<string>? DownloadAttempted { get; set; }

        public Task DownloadToCacheAsync(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return Task.CompletedTask;
            if (FailedUrls.ContainsKey(url.Trim())) return Task.CompletedTask;

            try { DownloadAttempted?.Invoke(url.Trim()); } catch { /* never break runtime */ }

            EnsureCacheDir();
            var path = CacheFilePath(url);
            // Any existing file counts as cached; its age is not checked.
            if (File.Exists(path)) return Task.CompletedTask;

            // Concurrent callers with the same key get the same task. DownloadCoreAsync removes
            // the entry when it finishes, so a call after a failure starts a fresh download.
            return ActiveDownloads.GetOrAdd("lottie:" + url, _ => new Lazy<Task>(() => DownloadCoreAsync(url, path, "Lottie"))).Value;
        }

        public Task DownloadBannerToCacheAsync(string url)
        {
            if (string.IsNullOrWhiteSpace(url)) return Task.CompletedTask;
            if (FailedUrls.ContainsKey(url.Trim())) return Task.CompletedTask;

            EnsureBannerCacheDir();
            // FindBannerCacheFile can also rename a stored .img file as a side effect of this
            // check.
            if (FindBannerCacheFile(url) != null) return Task.CompletedTask;

            return ActiveDownloads.GetOrAdd("banner:" + url, _ => new Lazy<Task>(() => DownloadBannerCoreAsync(url))).Value;
        }

        private async Task DownloadBannerCoreAsync(string url)
        {
            var hash = HashUrl(url);
            // The temporary file shares the hash, and FindBannerCacheFile skips .tmp names, so a
            // half-written banner is never served.
            var tmpPath = Path.Combine(BannerCacheDir, hash + ".tmp");

            try
            {
                byte[]? bytes = null;
                string? contentType = null;

                try
                {
                    using var response = await Http.GetAsync(url);
                    response.EnsureSuccessStatusCode();
                    bytes = await response.Content.ReadAsByteArrayAsync();
                    contentType = response.Content.Headers.ContentType?.MediaType;
                }
                catch (Exception httpEx) when (ShouldTryWebFetch(httpEx))
                {
                    // Reached only for TLS or connection-like failures. When no fallback is set,
                    // the error is rethrown to the outer handler.
                    Logger.Warning($"Banner HttpClient failed, trying WebView fetch: {url}", httpEx);
                    if (WebFetchFallback != null)
                    {
                        // The fallback gives no content type, so extension detection then relies
                        // on the bytes and the URL.
                        bytes = await WebFetchFallback(url);
                        if (bytes == null || bytes.Length == 0)
                            throw new InvalidOperationException("WebView fetch returned no banner data.");
                    }
                    else throw;
                }

                if (bytes == null || bytes.Length == 0)
                    throw new InvalidOperationException("Empty banner response.");

                var ext = DetectImageExtension(bytes, contentType, url);
                var path = Path.Combine(BannerCacheDir, hash + ext);

                // Writing to .tmp and then moving keeps readers from seeing a partial file. The
                // target is deleted first because this File.Move overload throws when the
                // destination exists.
                await File.WriteAllBytesAsync(tmpPath, bytes);
                if (File.Exists(path)) File.Delete(path);
                File.Move(tmpPath, path);
                Logger.Debug($"Banner cached: {url} -> {path} ({bytes.Length} bytes, {ext})");
            }
            catch (Exception ex)
            {
                Logger.Warning($"Banner cache download failed: {url}", ex);
                try { if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
                // Banner failures are not added to FailedUrls, so the next call tries again.
                throw;
            }
            finally
            {
                // Removing the entry in finally, on success or failure, makes the next call check
                // the disk or retry.
                ActiveDownloads.TryRemove("banner:" + url, out _);
            }
        }

        private static bool ShouldTryWebFetch(Exception ex)
        {
            // An AuthenticationException anywhere in the inner chain, as from a failed TLS
            // handshake, selects the fallback.
            for (var inner = ex; inner != null; inner = inner.InnerException)
            {
                if (inner is AuthenticationException) return true;
            }

            if (ex is HttpRequestException httpEx)
            {
                // A 404 is a real answer from the server, so no fallback is tried. Other request
                // errors qualify only when the message mentions SSL, TLS, connection or handshake.
                if (httpEx.StatusCode == HttpStatusCode.NotFound) return false;
                var msg = ex.Message ?? string.Empty;
                return msg.Contains("SSL", StringComparison.OrdinalIgnoreCase)
                    || msg.Contains("TLS", StringComparison.OrdinalIgnoreCase)
                    || msg.Contains("connection", StringComparison.OrdinalIgnoreCase)
                    || msg.Contains("Handshake", StringComparison.OrdinalIgnoreCase);
            }

            return false;
        }

        private static async Task DownloadCoreAsync(string url, string path, string kind)
        {
            try
            {
                using var response = await Http.GetAsync(url);
                // A 404 returns normally instead of throwing, so the Safe wrapper logs nothing
                // more and ResolvePlayUrlAsync ends up returning the remote URL.
                if (response.StatusCode == HttpStatusCode.NotFound)
                {
                    FailedUrls[url.Trim()] = "404";
                    Logger.Warning($"{kind} cache skip (404, will not retry): {url}");
                    return;
                }
                response.EnsureSuccessStatusCode();

                var bytes = await response.Content.ReadAsByteArrayAsync();
                var tmpPath = path + ".tmp";
                await File.WriteAllBytesAsync(tmpPath, bytes);
                // Moving a finished .tmp file into place means readers see either no file or the
                // whole file.
                File.Move(tmpPath, path, overwrite: true);
                Logger.Debug($"{kind} cached: {url}");
            }
            catch (Exception ex)
            {
                if (ex is HttpRequestException hre && hre.StatusCode == HttpStatusCode.NotFound)
                    FailedUrls[url.Trim()] = "404";
                Logger.Warning($"{kind} cache download failed: {url}", ex);
                try { var tmpPath = path + ".tmp"; if (File.Exists(tmpPath)) File.Delete(tmpPath); } catch { }
                // Rethrows after cleanup so the Safe wrappers or ResolvePlayUrlAsync decide how to
                // recover.
                throw;
            }
            finally
            {
                // This key matches the "lottie:" key built in DownloadToCacheAsync.
                ActiveDownloads.TryRemove("lottie:" + url, out _);
            }
        }

        private static string DetectImageExtension(byte[] bytes, string? contentType, string url)
        {
            // Leading signature bytes are checked first. The whole block needs at least 8 bytes,
            // and the last test needs 12.
            if (bytes.Length >= 8)
            {
                if (bytes[0] == 0x89 && bytes[1] == 0x50 && bytes[2] == 0x4E && bytes[3] == 0x47)
                    return ".png";
                if (bytes[0] == 0xFF && bytes[1] == 0xD8 && bytes[2] == 0xFF)
                    return ".jpg";
                if (bytes[0] == 0x47 && bytes[1] == 0x49 && bytes[2] == 0x46)
                    return ".gif";
                if (bytes[0] == 0x42 && bytes[1] == 0x4D)
                    return ".bmp";
                if (bytes.Length >= 12 &&
                    bytes[0] == 0x52 && bytes[1] == 0x49 && bytes[2] == 0x46 && bytes[3] == 0x46 &&
                    bytes[8] == 0x57 && bytes[9] == 0x45 && bytes[10] == 0x42 && bytes[11] == 0x50)
                    return ".webp";
            }

            // SVG is text, so it is recognised by its opening tag rather than by bytes.
            if (LooksLikeSvg(bytes)) return ".svg";

            try
            {
                if (Uri.TryCreate(url, UriKind.Absolute, out var uri))
                {
                    var ext = Path.GetExtension(uri.AbsolutePath);
                    if (!string.IsNullOrWhiteSpace(ext) && ImageExtensions.Contains(ext))
                        return ext.Equals(".jpeg", StringComparison.OrdinalIgnoreCase) ? ".jpg" : ext.ToLowerInvariant();
                }
            }
            catch { }

            // The content type comes last; it is null for WebView fetches and for .img fixes.
            contentType = (contentType ?? "").ToLowerInvariant();
            if (contentType.Contains("png")) return ".png";
            if (contentType.Contains("jpeg") || contentType.Contains("jpg")) return ".jpg";
            if (contentType.Contains("webp")) return ".webp";
            if (contentType.Contains("gif")) return ".gif";
            if (contentType.Contains("svg")) return ".svg";
            if (contentType.Contains("bmp")) return ".bmp";

            // Content that nothing identifies is stored as .png.
            return ".png";
        }

        private static bool LooksLikeSvg(byte[] bytes)
        {
            if (bytes.Length == 0) return false;
            // Only the first 512 bytes are decoded, and leading whitespace is trimmed; an XML
            // declaration alone is enough to count as SVG.
            var sample = Math.Min(bytes.Length, 512);
            var head = Encoding.UTF8.GetString(bytes, 0, sample).TrimStart();
            return head.StartsWith("<svg", StringComparison.OrdinalIgnoreCase) ||
                   head.StartsWith("<?xml", StringComparison.OrdinalIgnoreCase);
        }
    }
}
