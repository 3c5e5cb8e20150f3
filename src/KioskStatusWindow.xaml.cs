/*
 * Hosts a kiosk status screen whose visible content is an HTML page, built in code and shown in a
 * WebView2 control, with a banner, a Lottie animation and a status message. Callers push
 * configuration payloads and kiosk states through the public methods. Each normalizes the state,
 * picks an animation URL from the configuration, resolves it through the Lottie cache service and
 * drives the page with small window.* script calls. A single-slot semaphore serializes most page
 * updates, and _webReady blocks them until the page has loaded. Work that arrives earlier, or
 * during a scan, is parked in pending fields and replayed later. Script calls that time out can
 * trigger a throttled reload of the page, after which the header, the animation map and WAITING or
 * CLOSED are rebuilt from the last payload.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Web.WebView2.Wpf;
using ReactFast.Models;
using ReactFast.Services;

namespace ReactFast
{
    /// <summary>
    /// Interaktionslogik für KioskStatusWindow.xaml
    /// </summary>
    public partial class KioskStatusWindow : Window
    {
        /// <summary>
        /// Only wires the two window events. All WebView2 setup waits for Loaded because the
        /// CoreWebView2 instance is created asynchronously there, and teardown happens in Closing.
        /// </summary>
        public KioskStatusWindow()
        {
            InitializeComponent();
            Loaded += KioskStatusWindow_Loaded;
            Closing += KioskStatusWindow_Closing;
        }

        /// <summary>
        /// Tears down in an order that keeps late callbacks harmless. Clearing _webReady first
        /// makes every script helper return early. Pending asset fetches are then completed with
        /// null, so awaiting FetchAssetBytesViaWebViewAsync calls return instead of running out
        /// their 90-second limit. Only after that is the WebView stopped and disposed.
        /// </summary>
        private void KioskStatusWindow_Closing(object? sender, CancelEventArgs e)
        {
            _webReady = false;
            _forceNoConnection = false;
            _forcePrinterIssue = false;

            // TrySetResult returns false rather than throwing for a request that already
            // completed, so a fetch finishing at the same moment is harmless.
            foreach (var kv in _webAssetFetchRequests)
            {
                try { kv.Value.Completion.TrySetResult(null); } catch { }
            }
            // Each fetch also removes its own entry in its finally block; clearing here drops
            // whatever is still registered.
            _webAssetFetchRequests.Clear();

            try
            {
                // CoreWebView2 is null when initialisation in Loaded failed, for example with the
                // runtime missing, so Stop is attempted only on a live instance.
                if (LottieWebView?.CoreWebView2 != null)
                {
                    LottieWebView.CoreWebView2.Stop();
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("Error stopping WebView2 on close", ex);
            }
            
            if (LottieWebView != null)
            {
                // Dispose is queued at Background priority, so it runs after the Closing handler
                // and any higher-priority dispatcher work already queued.
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    try { LottieWebView.Dispose(); }
                    catch (Exception ex) 
                    { 
                        Logger.Warning("Error disposing WebView2", ex);
                    }
                }), System.Windows.Threading.DispatcherPriority.Background);
            }
        }

        /// <summary>
        /// True while the window is in the borderless, maximized, topmost mode set by
        /// EnterFullscreen. It also decides how many button taps the page hint asks for: 1 to
        /// enter, 3 to exit.
        /// </summary>
        private bool _isFullscreen = false;
        /// <summary>
        /// Set by the first NavigationCompleted after each navigation, and cleared before
        /// navigating, on recovery and on close. Every script helper checks it and silently does
        /// nothing while it is false, which is why early work is parked in the pending fields
        /// below.
        /// </summary>
        private bool _webReady = false;

        /// <summary>
        /// Work that arrived before the page was ready. NavigationCompleted replays it in a fixed
        /// priority: no-connection, then printer issue, then configuration. _pendingConfig also
        /// holds a configuration that arrives during a scan until the kiosk returns to WAITING.
        /// </summary>
        private WsConfigUpdated? _pendingConfig;
        private bool _pendingNoConnection;
        private bool _pendingPrinterIssue;
        private string? _pendingPrinterIssueText;

        /// <summary>
        /// Latest UI payload seen by ApplyConfigUpdatedAsync or ShowKioskStateAsync. It supplies
        /// the per-state animation URLs for the fast path, the header on refresh, and everything
        /// rebuilt after a page reload.
        /// </summary>
        private WsUiPayload? _lastUi;

        /// <summary>
        /// Sticky overrides set by ShowNoConnectionAsync and ShowPrinterIssueAsync and cleared by
        /// their Clear methods or on close. While either is set, state changes and configuration
        /// updates do not render, so the error screen stays up.
        /// </summary>
        private bool _forceNoConnection;
        private bool _forcePrinterIssue;
        /// <summary>
        /// Key of the last animation sent to the page, as the state, a bar and the URL, or the
        /// fixed NOCONNECTION|INLINE or PRINTERISSUE|INLINE marker. ShowKioskStateAsync skips
        /// resolving an animation whose key matches; null forces the next call to resolve again.
        /// </summary>
        private string? _lastRenderKey;
        /// <summary>
        /// Original banner URL last applied successfully by ApplyHeaderAsync. Header updates for
        /// the same URL, compared case-insensitively, are skipped.
        /// </summary>
        private string? _lastBannerSourceUrl;

        /// <summary>
        /// Serializes page updates so that state changes, configuration updates and the watchdog
        /// cannot interleave their script calls. It has one slot and is not re-entrant, so a method
        /// holding it must not await another method that takes it. That is why ShowKioskStateAsync
        /// and ShowKioskStateFastAsync release it before calling ShowClosedAsync or
        /// ApplyConfigUpdatedAsync.
        /// </summary>
        private readonly SemaphoreSlim _uiGate = new SemaphoreSlim(1, 1);

        /// <summary>
        /// Window settings captured by EnterFullscreen and put back by ExitFullscreen; they only
        /// mean something while _isFullscreen is true.
        /// </summary>
        private WindowStyle _prevStyle;
        private ResizeMode _prevResize;
        private WindowState _prevState;
        private double _prevLeft, _prevTop, _prevWidth, _prevHeight;

        /// <summary>
        /// Taps counted toward leaving fullscreen, and the time of the last one.
        /// HandleToggleFullscreenFromButton resets the count when two taps are more than 3000 ms
        /// apart.
        /// </summary>
        private int _fullscreenExitTapCount;
        private DateTime _lastFullscreenExitTapUtc = DateTime.MinValue;

        /// <summary>
        /// Normalized state last rendered, or null before the first, and when it began. The
        /// timestamp drives the minimum display time in ShowKioskStateAsync, and the state drives
        /// IsScanFlowBusy.
        /// </summary>
        private string? _currentState;
        private DateTime _currentStateSince = DateTime.UtcNow;

        /// <summary>
        /// Caches configuration assets and turns source URLs into play URLs. Loaded maps its
        /// CacheDir and BannerCacheDir folders to virtual hosts; once the page is ready it is also
        /// given a download path through the page.
        /// </summary>
        private readonly LottieCacheService _lottieCache = new LottieCacheService();

        /// <summary>
        /// Animation and priming calls are dropped while the current UTC time is before this
        /// moment. Recovery and restore set it to DateTime.MinValue, which lets every call through.
        /// </summary>
        private DateTime _skipLottieUntilUtc = DateTime.MinValue;

        /// <summary>
        /// True from the start of a reload in RecoverWebViewAsync until that reload's
        /// NavigationCompleted; script helpers return early meanwhile. The timestamp limits reloads
        /// to one per 8 seconds.
        /// </summary>
        private bool _webviewRecovering;
        private DateTime _lastWebViewRecoverUtc = DateTime.MinValue;

        /// <summary>
        /// Offene Anfragen von <c>window.fetchAssetBytesViaPostMessage</c>: Die Chunks kommen über
        /// <c>WebMessageReceived</c> (demselben Mechanismus wie <c>toggleFullscreen</c>) zurück und werden
        /// per zufällig generierter <c>requestId</c> zugeordnet.
        /// </summary>
        private readonly ConcurrentDictionary<string, WebAssetFetchState> _webAssetFetchRequests = new();

        /// <summary>
        /// Set by RecoverWebViewAsync to CLOSED or WAITING, or to null when a forced error screen
        /// was up. NavigationCompleted consumes it once to choose between a full restore and the
        /// normal replay of pending work.
        /// </summary>
        private string? _stateToRestoreAfterNav;

        /// <summary>
        /// WPF can raise Loaded more than once for the same window, so this flag keeps the WebView2
        /// environment and handlers from being set up twice.
        /// </summary>
        private bool _initDone = false;

        /// <summary>
        /// Initialises WebView2 and loads the page. The environment and CoreWebView2 must exist
        /// before virtual hosts and handlers can be set, and the handlers must be attached before
        /// NavigateToString so the first NavigationCompleted is seen. As an async void handler it
        /// catches its own failures and shows them on the loading overlay.
        /// </summary>
        private async void KioskStatusWindow_Loaded(object? sender, RoutedEventArgs e)
        {
            if (_initDone)
            {
                return;
            }

            _initDone = true;

            try
            {
                try
                {
                    // A per-user data folder under local application data is created first; the
                    // browser profile of this WebView, including its HTTP cache, lives there.
                    var userDataFolder = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                        "ReactFast",
                        "WebView2");

                    Directory.CreateDirectory(userDataFolder);
                    var env = await Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                        browserExecutableFolder: null,
                        userDataFolder: userDataFolder,
                        options: null);

                    // Binds the WPF control to the environment. After this await, CoreWebView2 is
                    // non-null, which every later step relies on.
                    await LottieWebView.EnsureCoreWebView2Async(env);
                }
                catch (Exception ex)
                {
                    Logger.Error("WebView2 konnte nicht initialisiert werden: " + ex.Message);
                    Logger.Error("Bitte installiere Microsoft Edge WebView2 Runtime von: https://go.microsoft.com/fwlink/p/?LinkId=2124703");
                    
                    // Returning here leaves _webReady false, so later state and configuration
                    // calls do nothing and the overlay with the runtime hint stays visible.
                    if (LoadingTextBlock != null)
                    {
                        LoadingTextBlock.Text = "WebView2 Runtime fehlt!\n\nBitte installiere Microsoft Edge WebView2 Runtime\nund starte die Anwendung neu.\n\nDownload:\nhttps://go.microsoft.com/fwlink/p/?LinkId=2124703";
                        LoadingTextBlock.FontSize = 16;
                    }
                    LoadingOverlay.Visibility = Visibility.Visible;
                    return;
                }

                try
                {
                    var assetsFolder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Assets");
                    Directory.CreateDirectory(assetsFolder);

                    LottieWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                        hostName: "appassets",
                        folderPath: assetsFolder,
                        accessKind: Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);

                    var cacheFolder = LottieCacheService.CacheDir;
                    Directory.CreateDirectory(cacheFolder);
                    LottieWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                        hostName: "lottiecache",
                        folderPath: cacheFolder,
                        accessKind: Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);

                    var bannerCacheFolder = LottieCacheService.BannerCacheDir;
                    Directory.CreateDirectory(bannerCacheFolder);
                    LottieWebView.CoreWebView2.SetVirtualHostNameToFolderMapping(
                        hostName: "bannercache",
                        folderPath: bannerCacheFolder,
                        accessKind: Microsoft.Web.WebView2.Core.CoreWebView2HostResourceAccessKind.Allow);
                }
                catch
                {
                }

                try
                {
                    // Sets the colour the control shows before the page has painted.
                    LottieWebView.DefaultBackgroundColor = System.Drawing.Color.White;
                }
                catch (Exception ex)
                {
                    Logger.Warning("Error setting WebView background color", ex);
                }

                try 
                { 
                    // Removing before adding keeps exactly one subscription even if this code runs
                    // again. Removing a handler that was never added is a no-op in .NET, so the
                    // catch is only a guard.
                    LottieWebView.CoreWebView2.WebMessageReceived -= CoreWebView2_WebMessageReceived; 
                }
                catch (Exception ex)
                {
                    Logger.Warning("Error removing WebMessageReceived handler", ex);
                }
                
                LottieWebView.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;

                try 
                { 
                    LottieWebView.NavigationCompleted -= LottieWebView_NavigationCompleted; 
                }
                catch (Exception ex)
                {
                    Logger.Warning("Error removing NavigationCompleted handler", ex);
                }
                
                LottieWebView.NavigationCompleted += LottieWebView_NavigationCompleted;

                // Clearing the flag before navigating makes the next NavigationCompleted run its
                // one-time setup. The page HTML is generated in code, so nothing is fetched to
                // load it.
                _webReady = false;
                LottieWebView.NavigateToString(BuildShellHtml());
            }
            catch (Exception ex)
            {
                Logger.Error("Fehler beim Laden des Kiosk-Status-Fensters: " + ex.Message, ex);

                LoadingOverlay.Visibility = Visibility.Visible;
                if (LoadingTextBlock != null)
                {
                    LoadingTextBlock.Text = "Fehler beim Laden:\n" + ex.Message + "\n\nBitte starte die Anwendung neu.";
                    LoadingTextBlock.FontSize = 16;
                }
            }
        }

        /// <summary>
        /// Runs after every navigation. The overlay is hidden each time, but the setup below runs
        /// once per navigation cycle because it sets _webReady and exits early when it is already
        /// set. It then takes at most one path: restore after recovery, the forced no-connection
        /// screen, the forced printer screen, or the parked configuration.
        /// </summary>
        private async void LottieWebView_NavigationCompleted(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs e)
        {
            try
            {
                LoadingOverlay.Visibility = Visibility.Collapsed;
            }
            catch (Exception ex)
            {
                Logger.Warning("Error hiding loading overlay", ex);
            }

            if (_webReady)
            {
                return;
            }

            _webReady = true;
            _webviewRecovering = false;

            // From here the cache service can download assets through the page's own fetch. The
            // callback returns null whenever the page is not ready.
            _lottieCache.WebFetchFallback = FetchAssetBytesViaWebViewAsync;

            // Read and cleared before any await, so a later navigation cannot replay the same
            // restore.
            var restoreState = _stateToRestoreAfterNav;
            _stateToRestoreAfterNav = null;

            try
            {
                // The header and messages go first, so they are in place whichever path follows.
                await RefreshHeaderFromLastUiAsync();
            }
            catch (Exception ex)
            {
                Logger.Warning("Error refreshing header on navigation completed", ex);
            }

            if (!string.IsNullOrWhiteSpace(restoreState))
            {
                try
                {
                    await RestoreFullUiAfterRecoveryAsync(restoreState);
                }
                catch (Exception ex)
                {
                    Logger.Warning("Error restoring UI after WebView recovery", ex);
                }
                return;
            }

            // The force flags are checked as well. A no-connection or printer screen that was up
            // before a recovery reload has no pending flag, but must appear again on the fresh
            // page.
            if (_pendingNoConnection || _forceNoConnection)
            {
                _pendingNoConnection = false;
                await ShowNoConnectionAsync();
                return;
            }

            if (_pendingPrinterIssue || _forcePrinterIssue)
            {
                _pendingPrinterIssue = false;
                // Uses the text stored while the page was not ready; with none stored, the default
                // printer text appears.
                await ShowPrinterIssueAsync(_pendingPrinterIssueText);
                return;
            }

            // Cleared before applying, so ApplyConfigUpdatedAsync can park it again if a scan is
            // already running.
            if (_pendingConfig != null)
            {
                var cfg = _pendingConfig;
                _pendingConfig = null;
                await ApplyConfigUpdatedAsync(cfg);
            }
        }

        /// <summary>
        /// Both messages the page sends arrive as strings: asset chunks as JSON text, and the
        /// fullscreen request as the plain word toggleFullscreen. Asset parsing is tried first, and
        /// a non-JSON string falls through to the fullscreen check. Exceptions, such as a chunk
        /// message missing its index field, are logged and the message is dropped.
        /// </summary>
        private void CoreWebView2_WebMessageReceived(object? sender, Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs e)
        {
            try
            {
                var msg = e.TryGetWebMessageAsString();
                if (string.IsNullOrWhiteSpace(msg))
                {
                    return;
                }

                if (TryHandleAssetBytesMessage(msg))
                {
                    return;
                }

                if (string.Equals(msg, "toggleFullscreen", StringComparison.OrdinalIgnoreCase))
                {
                    HandleToggleFullscreenFromButton();
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("Error handling WebView message", ex);
            }
        }

        /// <summary>
        /// Buffer for one download made by the page: one slot per expected chunk, plus the task the
        /// waiting FetchAssetBytesViaWebViewAsync call awaits.
        /// </summary>
        private sealed class WebAssetFetchState
        {
            /// <summary>
            /// Starts empty; the first chunk message resizes it to the total the page announces.
            /// </summary>
            public string[] Chunks { get; set; } = Array.Empty<string>();
            /// <summary>
            /// RunContinuationsAsynchronously keeps the awaiting fetch from resuming inline on the
            /// thread that calls TrySetResult, which is inside the WebMessageReceived handler.
            /// </summary>
            public TaskCompletionSource<byte[]?> Completion { get; } =
                new(TaskCreationOptions.RunContinuationsAsynchronously);
        }

        /// <summary>
        /// Verarbeitet die in Chunks zurückkommenden Antworten aus
        /// <c>window.fetchAssetBytesViaPostMessage</c>: Die Base64-Bytes kommen in
        /// 60 000-Zeichen-Portionen an und werden hier wieder zusammengesetzt.
        /// <c>true</c> = assetBytes-Nachricht mit <c>requestId</c> (verarbeitet oder verworfen);
        /// <c>false</c> = keine solche Nachricht, also normaler Fullscreen-Aufruf.
        /// </summary>
        private bool TryHandleAssetBytesMessage(string msg)
        {
            // Parsing decides the category: any string that is not JSON, such as toggleFullscreen,
            // returns false so the caller can try its other meaning.
            JsonDocument doc;
            try
            {
                doc = JsonDocument.Parse(msg);
            }
            catch (JsonException)
            {
                return false;
            }

            // JsonDocument rents pooled buffers, so it is disposed on every path, including the
            // early returns.
            using (doc)
            {
                var root = doc.RootElement;
                if (!root.TryGetProperty("type", out var typeProp))
                {
                    return false;
                }

                // Valid JSON without type assetBytes, or without a requestId, is not an asset
                // message and returns false. From the requestId check on, the message counts as
                // consumed even when it is unusable.
                if (!string.Equals(typeProp.GetString(), "assetBytes", StringComparison.OrdinalIgnoreCase))
                {
                    return false;
                }

                if (!root.TryGetProperty("requestId", out var reqIdProp))
                {
                    return false;
                }

                var requestId = reqIdProp.GetString();
                // A blank id, or an id with no open request (for example one that timed out and
                // was removed), is dropped but reported as handled, so it is never taken for a
                // fullscreen toggle.
                if (string.IsNullOrWhiteSpace(requestId))
                {
                    return true;
                }

                if (!_webAssetFetchRequests.TryGetValue(requestId, out var state))
                {
                    return true;
                }

                // The page sends an error field instead of chunks when its fetch fails. Completing
                // with null ends the wait at once instead of after 90 seconds.
                if (root.TryGetProperty("error", out var errProp))
                {
                    Logger.Warning($"WebView asset fetch JS error ({requestId}): {errProp.GetString()}");
                    state.Completion.TrySetResult(null);
                    return true;
                }

                // Worked example: a 150 000-character base64 string arrives with total 3, as
                // chunks of 60 000, 60 000 and 30 000 characters at index 0, 1 and 2.
                var index = root.GetProperty("index").GetInt32();
                var total = root.GetProperty("total").GetInt32();
                var chunk = root.GetProperty("chunk").GetString() ?? string.Empty;

                // The buffer is reallocated whenever the announced total differs from its length.
                // That happens on the first message, because the buffer starts at length 0; a
                // later message with a different total discards the chunks already stored.
                if (state.Chunks.Length != total)
                {
                    state.Chunks = new string[total];
                }

                // Out-of-range indexes are ignored, and the request keeps waiting for valid chunks
                // or its timeout.
                if (index < 0 || index >= total)
                {
                    return true;
                }

                state.Chunks[index] = chunk;

                // Completion waits until every slot holds a chunk; an empty asset arrives as one
                // empty chunk. Chunks may arrive in any order; the bytes are decoded only once the
                // last gap is filled.
                if (state.Chunks.Any(c => c is null))
                {
                    return true;
                }

                try
                {
                    // Joining in index order restores the base64 text whatever the arrival order,
                    // and it is decoded once. Text that is not valid base64 ends in the catch and
                    // completes with null.
                    var combined = string.Concat(state.Chunks);
                    var bytes = Convert.FromBase64String(combined);
                    state.Completion.TrySetResult(bytes);
                }
                catch (Exception ex)
                {
                    Logger.Warning($"WebView asset fetch decode failed ({requestId})", ex);
                    state.Completion.TrySetResult(null);
                }

                return true;
            }
        }

        /// <summary>
        /// Entry point for configuration updates, split so that slow downloads run outside the
        /// gate. It caches assets without the gate, sets messages under it, resolves the banner
        /// without it and applies the header under it, then warms the page's animation cache and
        /// renders WAITING or CLOSED through ApplyUiAsync. Each gated step checks _webReady again,
        /// because a recovery reload can begin during the preceding await.
        /// </summary>
        public async Task ApplyConfigUpdatedAsync(WsConfigUpdated msg)
        {
            var ui = msg?.Ui;
            // Payloads without a SelfCheckinUi section are ignored outright, including the _lastUi
            // update.
            if (ui?.SelfCheckinUi == null)
            {
                return;
            }

            // _lastUi is updated before the readiness and busy checks, so the fast path and header
            // refreshes see the new URLs even while rendering is deferred.
            _lastUi = ui;

            // Only the newest deferred payload is kept; an earlier parked one is replaced.
            if (!_webReady)
            {
                _pendingConfig = msg;
                return;
            }

            // During a scan the payload is parked and replayed by ShowKioskStateFastAsync on the
            // next WAITING, so the scan's screens are not replaced. The static callback is invoked
            // so other code can react, and its exceptions are swallowed.
            if (IsScanFlowBusy())
            {
                _pendingConfig = msg;
                try { ConfigRefreshWhileBusy?.Invoke(); } catch { }
                Logger.Debug($"Defer configUpdated while kiosk state is {_currentState}");
                return;
            }

            try
            {
                try
                {
                    // Caching failures are logged and do not stop the rest of the update.
                    await _lottieCache.CacheConfigAssetsAsync(ui.SelfCheckinUi);
                }
                catch (Exception ex)
                {
                    Logger.Warning("Error caching config assets", ex);
                }

                await _uiGate.WaitAsync();
                try
                {
                    if (!_webReady)
                    {
                        return;
                    }

                    await SetMessagesAsync(ui.SelfCheckinUi.Messages);
                }
                finally
                {
                    _uiGate.Release();
                }

                string? bannerPlay = null;
                var bannerSrc = ui.SelfCheckinUi.BannerUrl?.Trim() ?? "";
                // The banner is resolved only when it is non-blank and differs,
                // case-insensitively, from the one last applied; an unchanged banner costs neither
                // a download nor a script call.
                var needBanner = !string.IsNullOrWhiteSpace(bannerSrc) &&
                                 !string.Equals(_lastBannerSourceUrl, bannerSrc, StringComparison.OrdinalIgnoreCase);

                if (needBanner)
                {
                    // If resolving fails, the original URL is played directly.
                    try { bannerPlay = await _lottieCache.ResolveBannerUrlAsync(bannerSrc); }
                    catch { bannerPlay = bannerSrc; }
                }

                await _uiGate.WaitAsync();
                try
                {
                    if (!_webReady)
                    {
                        return;
                    }

                    if (needBanner)
                    {
                        await ApplyHeaderAsync(ui.Config?.Name, bannerPlay ?? bannerSrc, bannerSrc);
                    }
                }
                finally
                {
                    _uiGate.Release();
                }

                // Prefetching and priming are skipped during a scan, so their script calls and
                // page fetches do not compete with the scan's screens. Priming runs
                // fire-and-forget because it walks every animation with short pauses between them.
                if (!IsScanFlowBusy())
                {
                    await PrefetchConfigAssetsAsync(ui.SelfCheckinUi);
                    await PushKioskLottieUrlMapAsync(ui.SelfCheckinUi);
                    // Warm-Cache im WebView im Hintergrund füllen, damit PRINTING/SUCCESS direkt abspielen.
                    _ = PrimeLottieJsonInWebViewAsync(ui.SelfCheckinUi);
                }
            }
            catch (Exception ex)
            {
                Logger.Warning("Error setting messages/header in ApplyConfigUpdated", ex);
            }

            // Forced error screens keep priority: the messages and header above are refreshed, but
            // the state is not redrawn.
            if (_forceNoConnection)
            {
                return;
            }
            if (_forcePrinterIssue)
            {
                return;
            }

            // ApplyUiAsync skips busy states and otherwise renders CLOSED or WAITING, so a
            // configuration arriving while idle redraws the idle screen.
            await ApplyUiAsync(ui);
        }

        /// <summary>
        /// Wird aufgerufen, wenn während eines laufenden Scans eine Config-Aktualisierung kommt.
        /// </summary>
        public static Action? ConfigRefreshWhileBusy { get; set; }

        /// <summary>
        /// Scan-flow states are the ones between a scan and the return to WAITING. While
        /// _currentState is one of them, configuration refreshes, CLOSED and animation priming are
        /// held back. Every other value, including null, counts as idle.
        /// </summary>
        private bool IsScanFlowBusy()
        {
            return CurrentKioskState switch
            {
                "CHECKING" or "PRINTING" or "CREATING" or "SUCCESS" or
                "DOUBLEBADGE" or "LEADCREATED" or "REQUIRESFULLPAYMENT" or
                "DENIED" or "BLACKLIST" => true,
                _ => false
            };
        }

        /// <summary>
        /// Low-latency state change for scan events. It never downloads, uses an animation only if
        /// a local copy exists, and takes the gate once. Cached JSON text goes straight into
        /// setState, so the page mounts it without fetching. Without it, the page plays its own
        /// primed copy if it has one and otherwise leaves the current animation in place; CREATING
        /// and an unprimed CHECKING show the spinner.
        /// </summary>
        public async Task ShowKioskStateFastAsync(string state, string customLottieUrl = null)
        {
            // Aliases are folded so the rest of the class sees one name per state: NOTFULLYPAID
            // becomes REQUIRESFULLPAYMENT, DOUBLEBADGED becomes DOUBLEBADGE, and both blacklist
            // spellings become BLACKLIST.
            var sNorm = KioskStateNormalizer.NormalizeState(state);
            if (sNorm == "NOTFULLYPAID")
            {
                sNorm = "REQUIRESFULLPAYMENT";
            }
            if (sNorm == "DOUBLEBADGED")
            {
                sNorm = "DOUBLEBADGE";
            }
            // The raw state is checked too, so any input containing both LEAD and CREATED, in any
            // case or position, becomes LEADCREATED even when the normalizer returns something
            // else.
            if (sNorm == "LEADCREATED" || (state != null && state.ToUpperInvariant().Contains("LEAD") && state.ToUpperInvariant().Contains("CREATED")))
            {
                sNorm = "LEADCREATED";
            }
            if (sNorm == "BLACKLISTED" || sNorm == "PARTICIPANTTYPEBLACKLISTED")
            {
                sNorm = "BLACKLIST";
            }

            // Resolved before taking the gate, since it reads only _lastUi and the local cache.
            var lottieSourceUrl = ResolveLottieSourceUrl(sNorm, customLottieUrl);
            string? playUrl = null;
            string? lottieJson = null;

            if (!string.IsNullOrWhiteSpace(lottieSourceUrl))
            {
                // GetVirtualUrlIfCached returns null without a local copy. The JSON text is read
                // only when one exists, so lottieJson stays null for uncached animations.
                playUrl = LottieCacheService.GetVirtualUrlIfCached(lottieSourceUrl);
                if (playUrl != null)
                {
                    lottieJson = LottieCacheService.TryReadCachedJsonText(lottieSourceUrl);
                }
            }

            if (!string.IsNullOrWhiteSpace(lottieSourceUrl) && playUrl == null)
            {
                Logger.Debug("Scan Lottie not cached yet, keep current animation: " + lottieSourceUrl);
            }

            WsConfigUpdated? pendingToApply = null;

            await _uiGate.WaitAsync();
            try
            {
                if (!_webReady)
                {
                    return;
                }

                // A CHECKING that arrives after PRINTING or SUCCESS is dropped, so the screen does
                // not move back to CHECKING.
                if (string.Equals(sNorm, "CHECKING", StringComparison.OrdinalIgnoreCase) &&
                    _currentState is "PRINTING" or "SUCCESS")
                {
                    Logger.Debug($"Ignoring fast CHECKING while current state is {_currentState}");
                    return;
                }

                // Forced error screens win over scan states; the state is not even recorded.
                if (_forceNoConnection || _forcePrinterIssue)
                {
                    return;
                }

                // State and timestamp are recorded before the script call, so the minimum display
                // time in ShowKioskStateAsync counts from when this state was requested.
                _currentState = sNorm;
                _currentStateSince = DateTime.UtcNow;
                await SetStateAsync(sNorm, lottieJson);

                Logger.Info($"Kiosk state -> {sNorm} (cached-lottie={(playUrl != null ? "yes" : "no")})");

                // For CHECKING and CREATING the key is cleared, so a following ShowKioskStateAsync
                // for the same state resolves its animation again. A cached animation sets the key
                // to the state and play URL; an uncached one leaves the previous key unchanged.
                if (sNorm is "CHECKING" or "CREATING")
                {
                    _lastRenderKey = null;
                }
                else if (!string.IsNullOrWhiteSpace(playUrl))
                {
                    _lastRenderKey = sNorm + "|" + playUrl;
                }

                // Returning to WAITING is the point where a configuration parked during the scan
                // is picked up.
                if (sNorm == "WAITING" && _pendingConfig != null)
                {
                    pendingToApply = _pendingConfig;
                    _pendingConfig = null;
                }
            }
            finally
            {
                _uiGate.Release();
            }

            // Applied after the gate is released, because ApplyConfigUpdatedAsync takes the gate
            // itself and the semaphore is not re-entrant. It runs fire-and-forget, so the caller
            // is not held up by asset caching.
            if (pendingToApply != null)
            {
                _ = ApplyConfigUpdatedAsync(pendingToApply);
            }
        }

        /// <summary>
        /// Chooses the source URL for the fast path. A non-blank custom URL wins after trimming;
        /// otherwise the per-state URL from the last configuration is used. Blank results become
        /// null, which the caller treats as no animation change.
        /// </summary>
        private string ResolveLottieSourceUrl(string sNorm, string customLottieUrl)
        {
            if (!string.IsNullOrWhiteSpace(customLottieUrl))
            {
                return customLottieUrl.Trim();
            }

            var l = _lastUi?.SelfCheckinUi?.Lottie;
            if (l == null)
            {
                return null;
            }

            // CREATING maps to no animation; the page shows its CSS spinner for that state.
            // BLACKLIST falls back to the denied animation here when BlacklistUrl is null.
            string u = sNorm switch
            {
                "CLOSED" => l.ClosedUrl,
                "WAITING" => l.WaitingUrl,
                "CHECKING" => l.CheckingUrl,
                "PRINTING" => l.PrintingUrl,
                "CREATING" => null,
                "SUCCESS" => l.SuccessUrl,
                "LEADCREATED" => l.LeadCreatedUrl,
                "DENIED" => l.DeniedUrl,
                "DOUBLEBADGE" => l.DoubleBadgeUrl,
                "REQUIRESFULLPAYMENT" => l.RequiresFullPaymentUrl,
                "BLACKLIST" => l.BlacklistUrl ?? l.DeniedUrl,
                _ => null
            };

            // States without their own URL borrow another one. For example, DOUBLEBADGE with a
            // blank DoubleBadgeUrl plays DeniedUrl, as does REQUIRESFULLPAYMENT.
            if (string.IsNullOrWhiteSpace(u) && (sNorm == "DOUBLEBADGE" || sNorm == "REQUIRESFULLPAYMENT"))
            {
                u = l.DeniedUrl;
            }
            // For LEADCREATED the switch already tried LeadCreatedUrl. When that is blank,
            // SuccessUrl is used, and LeadCreatedUrl is picked only if SuccessUrl is null.
            if (string.IsNullOrWhiteSpace(u) && sNorm == "LEADCREATED")
            {
                u = l.SuccessUrl ?? l.LeadCreatedUrl;
            }

            return string.IsNullOrWhiteSpace(u) ? null : u.Trim();
        }

        /// <summary>
        /// Null until the first state has been rendered.
        /// </summary>
        public string CurrentKioskState => _currentState;

        /// <summary>
        /// Watchdog exit from a CHECKING screen that never received a result. It waits for the gate
        /// without a limit and changes nothing unless the state is still CHECKING by then, so a
        /// result that arrived meanwhile wins.
        /// </summary>
        public async Task ForceWaitingIfCheckingAsync()
        {
            await _uiGate.WaitAsync();
            try
            {
                if (!_webReady)
                {
                    return;
                }

                if (!string.Equals(_currentState, "CHECKING", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                // Here the state field is updated after the script call; since the gate is held
                // throughout, no other gated caller can observe the gap.
                await SetStateAsync("WAITING");
                _currentState = "WAITING";
                _currentStateSince = DateTime.UtcNow;

                Logger.Warning("Kiosk watchdog: CHECKING -> WAITING");
            }
            finally
            {
                _uiGate.Release();
            }
        }

        /// <summary>
        /// Watchdog move from CHECKING to PRINTING. It waits at most 400 ms for the gate; if
        /// another caller still holds it, the same check-and-switch runs on the dispatcher without
        /// the gate, so a holder stuck in a slow script call cannot keep the screen on CHECKING.
        /// </summary>
        public async Task ForcePrintingIfCheckingAsync()
        {
            // With ConfigureAwait(false) the rest may run on a pool thread. Script calls are
            // marshalled back to the dispatcher inside ExecuteScriptOnUiAsync.
            var acquired = await _uiGate.WaitAsync(TimeSpan.FromMilliseconds(400)).ConfigureAwait(false);
            if (!acquired)
            {
                try
                {
                    // InvokeAsync with an async lambda yields an operation whose Task wraps
                    // another task. Unwrap makes the await last until the lambda's own awaits have
                    // finished.
                    await Dispatcher.InvokeAsync(async () =>
                    {
                        if (!_webReady)
                        {
                            return;
                        }

                        if (!string.Equals(_currentState, "CHECKING", StringComparison.OrdinalIgnoreCase))
                        {
                            return;
                        }

                        await SetStateAsync("PRINTING");
                        _currentState = "PRINTING";
                        _currentStateSince = DateTime.UtcNow;
                        Logger.Warning("Kiosk watchdog: CHECKING -> PRINTING (bypass gate)");
                    }).Task.Unwrap().ConfigureAwait(false);
                }
                catch (Exception ex)
                {
                    Logger.Warning("ForcePrintingIfChecking bypass failed", ex);
                }
                return;
            }

            try
            {
                if (!_webReady)
                {
                    return;
                }

                if (!string.Equals(_currentState, "CHECKING", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }

                await SetStateAsync("PRINTING");
                _currentState = "PRINTING";
                _currentStateSince = DateTime.UtcNow;

                Logger.Warning("Kiosk watchdog: CHECKING -> PRINTING");
            }
            finally
            {
                _uiGate.Release();
            }
        }

        /// <summary>
        /// Switches to the forced no-connection screen. The flags are set before the readiness
        /// check, so an early call still blocks other states and is shown by NavigationCompleted.
        /// No-connection replaces a printer-issue screen, but not the other way round.
        /// </summary>
        public async Task ShowNoConnectionAsync()
        {
            await _uiGate.WaitAsync();
            try
            {
                _forceNoConnection = true;
                _forcePrinterIssue = false;
                _pendingPrinterIssue = false;

                if (!_webReady)
                {
                    _pendingNoConnection = true;
                    return;
                }

                // Order inside the gate: header, bundled animation from the Assets folder, then
                // setState. setState for NOCONNECTION changes only the message text and takes no
                // new animation token, so the inline animation loaded just before it stays on
                // screen.
                await RefreshHeaderFromLastUiAsync();
                // Marks the inline animation as current; ClearNoConnectionAsync sets the key back
                // to null.
                _lastRenderKey = "NOCONNECTION|INLINE";
                await LoadLocalJsonAndShowInlineAsync("Noconnection.json");
                await SetStateAsync("NOCONNECTION");
            }
            finally
            {
                _uiGate.Release();
            }
        }

        /// <summary>
        /// Only lifts the override and refreshes the header. It takes no gate and renders no state,
        /// so the error screen stays until the next state or configuration call draws over it, and
        /// that call resolves its animation again because the render key was cleared.
        /// </summary>
        public async Task ClearNoConnectionAsync()
        {
            _forceNoConnection = false;
            _pendingNoConnection = false;
            _lastRenderKey = null;

            try
            {
                await RefreshHeaderFromLastUiAsync();
            }
            catch (Exception ex)
            {
                Logger.Warning("Error refreshing header in ClearNoConnection", ex);
            }
        }

        /// <summary>
        /// Shows the forced printer-issue screen with a custom text, unless no-connection is
        /// active, which takes precedence. As with no-connection, the request is parked while the
        /// page is not ready.
        /// </summary>
        public async Task ShowPrinterIssueAsync(string message)
        {
            await _uiGate.WaitAsync();
            try
            {
                if (_forceNoConnection)
                {
                    return;
                }

                _forcePrinterIssue = true;

                if (!_webReady)
                {
                    _pendingPrinterIssue = true;
                    _pendingPrinterIssueText = message;
                    return;
                }

                await RefreshHeaderFromLastUiAsync();
                _lastRenderKey = "PRINTERISSUE|INLINE";
                await LoadLocalJsonAndShowInlineAsync("Printerissue.json");
                // setState comes before the custom text because setState rewrites the message text
                // for the state. The reverse order would leave the default text on screen.
                await SetStateAsync("PRINTERISSUE");

                // A blank or null message falls back to the text Printer issue; any other message
                // is trimmed.
                var text = string.IsNullOrWhiteSpace(message) ? "Printer issue" : message.Trim();
                await SetCustomTextAsync(text);
            }
            finally
            {
                _uiGate.Release();
            }
        }

        /// <summary>
        /// Lifts the printer override the same way ClearNoConnectionAsync does, and also forgets
        /// the stored message text.
        /// </summary>
        public async Task ClearPrinterIssueAsync()
        {
            _forcePrinterIssue = false;
            _pendingPrinterIssue = false;
            _pendingPrinterIssueText = null;
            _lastRenderKey = null;

            try
            {
                await RefreshHeaderFromLastUiAsync();
            }
            catch (Exception ex)
            {
                Logger.Warning("Error refreshing header in ClearPrinterIssue", ex);
            }
        }

        /// <summary>
        /// Full state change with a configuration. It holds the gate in three short phases. First
        /// it works out how long the current state must stay up. After waiting outside the gate, it
        /// picks the animation URL, then resolves animation and banner outside the gate and
        /// renders. Each phase checks readiness, forced screens and the CHECKING guard again, since
        /// these can change during the waits; configRefresh skips the minimum display time.
        /// </summary>
        public async Task ShowKioskStateAsync(string state, WsConfigUpdated lastConfig, string customLottieUrl = null, bool configRefresh = false)
        {
            if (state != null && (state.ToUpperInvariant().Contains("LEAD") || state.ToUpperInvariant().Contains("CREATED")))
            {
                Logger.Debug($"ShowKioskStateAsync called with state: '{state}', customLottieUrl: '{customLottieUrl ?? "NULL"}'");
            }

            // NOCONNECTION and PRINTERISSUE go to their forced screens before any alias mapping.
            // The printer screen reuses the stored printer text, or the default when none is
            // stored.
            var sNorm = KioskStateNormalizer.NormalizeState(state);
            if (sNorm == "NOCONNECTION")
            {
                await ShowNoConnectionAsync();
                return;
            }

            if (sNorm == "PRINTERISSUE")
            {
                await ShowPrinterIssueAsync(_pendingPrinterIssueText);
                return;
            }

            if (sNorm == "NOTFULLYPAID")
            {
                sNorm = "REQUIRESFULLPAYMENT";
            }
            if (sNorm == "DOUBLEBADGE" || sNorm == "DOUBLEBADGED")
            {
                sNorm = "DOUBLEBADGE";
            }
            if (sNorm == "LEADCREATED" || (state != null && state.ToUpperInvariant().Contains("LEAD") && state.ToUpperInvariant().Contains("CREATED")))
            {
                sNorm = "LEADCREATED";
            }
            if (sNorm == "BLACKLISTED" || sNorm == "PARTICIPANTTYPEBLACKLISTED")
            {
                sNorm = "BLACKLIST";
            }

            // Phase one: how long to wait before replacing the current state.
            await _uiGate.WaitAsync();
            int waitMs = 0;
            try
            {
                if (!_webReady)
                {
                    return;
                }

                var now = DateTime.UtcNow;
                // A wait applies only when the state really changes and the current state has a
                // minimum display time that the next state may not cut short. Because
                // ShouldInterruptMinDisplay is true only from CHECKING, whose minimum is 0, only
                // the five result states with 4000 ms actually hold the screen.
                if (!configRefresh
                    && !string.IsNullOrWhiteSpace(_currentState)
                    && !string.Equals(_currentState, sNorm, StringComparison.OrdinalIgnoreCase)
                    && NeedsMinDisplayDuration(_currentState, out var minMs)
                    && !ShouldInterruptMinDisplay(_currentState, sNorm))
                {
                    var minDur = TimeSpan.FromMilliseconds(minMs);
                    var elapsed = now - _currentStateSince;
                    // Worked example: DENIED has been up for 1 500 ms when WAITING arrives, so
                    // remaining is 2 500 ms and waitMs becomes 2500. Rounding up keeps the state
                    // from being replaced a fraction of a millisecond early.
                    if (elapsed < minDur)
                    {
                        var remaining = minDur - elapsed;
                        waitMs = (int)Math.Ceiling(remaining.TotalMilliseconds);
                    }
                }
            }
            finally
            {
                _uiGate.Release();
            }

            // The delay runs outside the gate, so other callers, including the watchdog, are not
            // blocked while the result screen stays up.
            if (waitMs > 0)
            {
                await Task.Delay(waitMs);
            }

            string? lottieSourceUrl = null;
            string? renderKey = null;
            bool applyLottie = false;
            bool applyStateOnly = false;

            // Phase two: decide which animation to show.
            await _uiGate.WaitAsync();
            WsSelfCheckinUi selfUi;
            string configName;
            string bannerSourceUrl;

            try
            {
                if (!_webReady)
                {
                    return;
                }

                if (string.Equals(sNorm, "CHECKING", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(_currentState) &&
                    _currentState is "PRINTING" or "SUCCESS")
                {
                    Logger.Debug($"Ignoring CHECKING while current state is {_currentState}");
                    return;
                }

                // Without a SelfCheckinUi section nothing is rendered.
                var ui = lastConfig?.Ui;
                if (ui?.SelfCheckinUi == null)
                {
                    return;
                }

                // Values needed after the gate is released are copied into locals, so phase three
                // does not depend on _lastUi, which a concurrent call may replace.
                _lastUi = ui;
                selfUi = ui.SelfCheckinUi;
                configName = ui.Config?.Name;
                bannerSourceUrl = ui.SelfCheckinUi.BannerUrl;

                if (_forceNoConnection)
                {
                    return;
                }
                if (_forcePrinterIssue)
                {
                    return;
                }

                // An inactive configuration (IsActive explicitly false; null counts as active) is
                // sent to ShowClosedAsync after the gate is released, signalled through the
                // __CLOSED__ marker.
                if (ui.Config?.IsActive == false)
                {
                    selfUi = ui.SelfCheckinUi;
                    applyStateOnly = false;
                    applyLottie = false;
                    lottieSourceUrl = "__CLOSED__";
                }
                else
                {
                    var l = ui.SelfCheckinUi?.Lottie;
                    if (l == null)
                    {
                        // Without a Lottie section only the state is sent; the page then plays
                        // whatever URL it already has mapped for that state.
                        applyStateOnly = true;
                    }
                    else
                    {
                        string url;
                        // BLACKLIST checks its own URL before the custom URL and only then falls
                        // back to the denied animation; every other state lets a non-blank custom
                        // URL win.
                        if (sNorm == "BLACKLIST")
                        {
                            url = l.BlacklistUrl;
                            if (string.IsNullOrWhiteSpace(url))
                            {
                                url = customLottieUrl;
                            }
                            if (string.IsNullOrWhiteSpace(url))
                            {
                                url = l.DeniedUrl;
                            }
                        }
                        else
                        {
                            url = customLottieUrl;
                            bool isLeadCreated = sNorm == "LEADCREATED";
                            
                            if (string.IsNullOrWhiteSpace(url))
                            {
                                url = sNorm switch
                                {
                                    "CLOSED" => l.ClosedUrl,
                                    "WAITING" => l.WaitingUrl,
                                    "CHECKING" => l.CheckingUrl,
                                    "PRINTING" => l.PrintingUrl,
                                    "CREATING" => l.CreatingUrl,
                                    "SUCCESS" => l.SuccessUrl,
                                    "LEADCREATED" => l.LeadCreatedUrl,
                                    "DENIED" => l.DeniedUrl,
                                    "DOUBLEBADGE" => l.DoubleBadgeUrl,
                                    "REQUIRESFULLPAYMENT" => l.RequiresFullPaymentUrl,
                                    _ => null
                                };
                                
                                if (isLeadCreated)
                                {
                                    Logger.Debug($"Lead Created State detected. LeadCreatedUrl from config: {l.LeadCreatedUrl ?? "NULL"}");
                                }

                                if (string.IsNullOrWhiteSpace(url))
                                {
                                    if (sNorm == "DOUBLEBADGE" || sNorm == "REQUIRESFULLPAYMENT")
                                    {
                                        url = l.DeniedUrl;
                                    }
                                    if (isLeadCreated)
                                    {
                                        url = l.SuccessUrl ?? l.LeadCreatedUrl;
                                    }

                                    // A closed event without ClosedUrl tries closed.json next to
                                    // the first configured URL among waiting, checking, printing,
                                    // success and denied.
                                    if (sNorm == "CLOSED" && string.IsNullOrWhiteSpace(url))
                                    {
                                        url = DeriveSiblingLottieUrl(l.WaitingUrl)
                                              ?? DeriveSiblingLottieUrl(l.CheckingUrl)
                                              ?? DeriveSiblingLottieUrl(l.PrintingUrl)
                                              ?? DeriveSiblingLottieUrl(l.SuccessUrl)
                                              ?? DeriveSiblingLottieUrl(l.DeniedUrl);
                                    }
                                }
                            }
                        }

                        lottieSourceUrl = url;
                        renderKey = sNorm + "|" + url;
                        // A key equal to the last one means the same animation for this state was
                        // last applied, so nothing is resolved and setState goes out without JSON.
                        // The key is stored now, before rendering, so a concurrent call for the
                        // same state and URL sees it.
                        applyLottie = !string.IsNullOrWhiteSpace(url) && renderKey != _lastRenderKey;

                        if (applyLottie)
                        {
                            _lastRenderKey = renderKey;
                        }
                    }
                }
            }
            finally
            {
                _uiGate.Release();
            }

            // ShowClosedAsync takes the gate itself, which is why this call comes after the
            // release.
            if (lottieSourceUrl == "__CLOSED__" && _lastUi != null)
            {
                await ShowClosedAsync(_lastUi);
                return;
            }

            string? lottieJson = null;
            // Still outside the gate, the animation is resolved, which may download it, and its
            // cached JSON text is read so setState can mount it without another fetch. Failures
            // are logged and the state is rendered without JSON.
            if (applyLottie && !string.IsNullOrWhiteSpace(lottieSourceUrl) && lottieSourceUrl != "__CLOSED__")
            {
                try
                {
                    _ = await _lottieCache.ResolvePlayUrlAsync(lottieSourceUrl);
                    lottieJson = LottieCacheService.TryReadCachedJsonText(lottieSourceUrl);
                }
                catch (Exception ex)
                {
                    Logger.Warning($"Lottie resolve failed: {lottieSourceUrl}", ex);
                }
            }

            string? bannerPlayUrl = null;
            // The banner is resolved only when it differs from the last applied banner; a failed
            // resolve falls back to the source URL.
            bool bannerNeedsResolve =
                !string.IsNullOrWhiteSpace(bannerSourceUrl) &&
                !string.Equals(_lastBannerSourceUrl, bannerSourceUrl, StringComparison.OrdinalIgnoreCase);

            if (bannerNeedsResolve && !string.IsNullOrWhiteSpace(bannerSourceUrl))
            {
                try
                {
                    bannerPlayUrl = await _lottieCache.ResolveBannerUrlAsync(bannerSourceUrl);
                }
                catch (Exception ex)
                {
                    Logger.Warning($"Banner resolve failed: {bannerSourceUrl}", ex);
                    bannerPlayUrl = bannerSourceUrl;
                }
            }

            // Phase three: render, after repeating the checks from phase two.
            await _uiGate.WaitAsync();
            try
            {
                if (!_webReady)
                {
                    return;
                }

                if (string.Equals(sNorm, "CHECKING", StringComparison.OrdinalIgnoreCase) &&
                    !string.IsNullOrWhiteSpace(_currentState) &&
                    _currentState is "PRINTING" or "SUCCESS")
                {
                    Logger.Debug($"Ignoring CHECKING while current state is {_currentState}");
                    return;
                }

                if (selfUi == null)
                {
                    return;
                }

                if (_forceNoConnection)
                {
                    return;
                }
                if (_forcePrinterIssue)
                {
                    return;
                }

                try
                {
                    // Messages are sent before setState, because the page picks its message text
                    // from them when the state changes.
                    await SetMessagesAsync(selfUi.Messages);

                    // The header is rewritten only when the banner changed. Failures in this block
                    // are logged and do not stop the state change.
                    if (bannerNeedsResolve)
                    {
                        await ApplyHeaderAsync(configName, bannerPlayUrl ?? bannerSourceUrl ?? "", bannerSourceUrl ?? "");
                    }
                }
                catch (Exception ex)
                {
                    Logger.Warning("Error setting messages/header in ShowKioskState", ex);
                }

                // Used when the configuration has no Lottie section: only the state and, for
                // BLACKLIST, the configured text are sent.
                if (applyStateOnly)
                {
                    await SetStateAsync(sNorm);
                    // The configured blacklist text is written after setState, which would
                    // otherwise put the page's own blacklist text in place.
                    if (sNorm == "BLACKLIST")
                    {
                        await ApplyBlacklistMessageFromConfigAsync(selfUi.Messages);
                    }

                    Logger.Info($"Kiosk state -> {sNorm}");
                    _currentState = sNorm;
                    _currentStateSince = DateTime.UtcNow;
                    return;
                }

                // The page's setState plays no animation for CLOSED, so the closed animation goes
                // through setLottie, as in ShowClosedAsync.
                if (sNorm == "CLOSED" && applyLottie)
                {
                    await SetLottieAsync(lottieSourceUrl!);
                }

                // With lottieJson the page mounts the injected animation; without it, the page
                // uses its primed copy for the state's mapped URL, if it has one.
                await SetStateAsync(sNorm, lottieJson);
                if (sNorm == "BLACKLIST")
                {
                    await ApplyBlacklistMessageFromConfigAsync(selfUi.Messages);
                }
                _currentState = sNorm;
                _currentStateSince = DateTime.UtcNow;

                Logger.Info($"Kiosk state -> {sNorm}");
            }
            finally
            {
                _uiGate.Release();
            }
        }

        /// <summary>
        /// Reports whether a state has a minimum display time and how long. CHECKING returns true
        /// with 0 ms, so it takes part in the interrupt check without ever causing a delay. The
        /// five result states get 4000 ms; any other state, or a blank one, has none.
        /// </summary>
        private static bool NeedsMinDisplayDuration(string state, out int minMs)
        {
            minMs = 0;
            if (string.IsNullOrWhiteSpace(state))
            {
                return false;
            }

            // Upper-casing makes the comparisons below case-insensitive.
            var s = state.ToUpperInvariant();
            if (s == "CHECKING")
            {
                minMs = 0;
                return true;
            }

            if (s == "REQUIRESFULLPAYMENT" || s == "DOUBLEBADGE" || s == "DENIED" || s == "BLACKLIST" || s == "LEADCREATED")
            {
                minMs = 4000;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Only CHECKING can be cut short, and only by one of the listed states; from every other
        /// current state this returns false and the minimum time holds. Since CHECKING's minimum is
        /// 0 ms, the result does not change any wait.
        /// </summary>
        private static bool ShouldInterruptMinDisplay(string current, string next)
        {
            if (!string.Equals(current, "CHECKING", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            return next is "PRINTING" or "CREATING" or "SUCCESS" or "WAITING" or
                   "LEADCREATED" or "DOUBLEBADGE" or "DENIED" or "CLOSED" or
                   "REQUIRESFULLPAYMENT" or "BLACKLIST";
        }

        /// <summary>
        /// Sends messages and header again from _lastUi. SetHeaderAsync skips an unchanged
        /// non-blank banner, so a repeated call usually costs just the messages script.
        /// </summary>
        private async Task RefreshHeaderFromLastUiAsync()
        {
            if (!_webReady)
            {
                return;
            }

            if (_lastUi == null)
            {
                return;
            }

            var selfUi = _lastUi.SelfCheckinUi;
            if (selfUi == null)
            {
                return;
            }

            try
            {
                await SetMessagesAsync(selfUi.Messages);
                await SetHeaderAsync(_lastUi.Config?.Name, selfUi.BannerUrl);
            }
            catch (Exception ex)
            {
                Logger.Warning("Error refreshing header from last UI", ex);
            }
        }

        /// <summary>
        /// Renders the idle screen for a configuration: nothing while a forced screen is up or a
        /// scan is running, CLOSED for an inactive event, and WAITING otherwise. WAITING goes
        /// through ShowKioskStateAsync with configRefresh set, so no minimum display time applies.
        /// </summary>
        private async Task ApplyUiAsync(WsUiPayload ui)
        {
            if (_forceNoConnection)
            {
                return;
            }
            if (_forcePrinterIssue)
            {
                return;
            }

            // The same scan-flow list as IsScanFlowBusy.
            if (CurrentKioskState is "CHECKING" or "PRINTING" or "CREATING" or "SUCCESS" or
                "DOUBLEBADGE" or "LEADCREATED" or "REQUIRESFULLPAYMENT" or "DENIED" or "BLACKLIST")
            {
                Logger.Debug($"Config refresh: keep kiosk state {CurrentKioskState} (skip WAITING/CLOSED)");
                return;
            }

            if (ui.Config?.IsActive == false)
            {
                await ShowClosedAsync(ui);
                return;
            }

            await ShowKioskStateAsync("WAITING", new WsConfigUpdated { Ui = ui }, null, configRefresh: true);
        }

        /// <summary>
        /// Loads a bundled animation from the Assets folder and sends it inline, so the forced
        /// screens work without network or cache. A missing file or read error appears as text in
        /// the message area, including the path, instead of an animation.
        /// </summary>
        private async Task LoadLocalJsonAndShowInlineAsync(string fileName)
        {
            try
            {
                var baseDir = AppDomain.CurrentDomain.BaseDirectory;
                var path = Path.Combine(baseDir, "Assets", fileName);

                if (!File.Exists(path))
                {
                    await SetCustomTextAsync($"Missing asset: {fileName}\nPath:\n{path}");
                    return;
                }

                var json = await File.ReadAllTextAsync(path);
                await SetLottieInlineAsync(json);
            }
            catch (Exception ex)
            {
                await SetCustomTextAsync($"Asset load failed: {ex.Message}");
            }
        }

        private static string DeriveSiblingLottieUrl(string? anyUrl)
        {
            if (string.IsNullOrWhiteSpace(anyUrl))
            {
                return null;
            }

            try
            {
                // Absolute URLs go through Uri and UriBuilder so that scheme, host and port are
                // kept; their absolute path always contains a slash.
                var uri = new Uri(anyUrl);
                var path = uri.AbsolutePath;

                var lastSlash = path.LastIndexOf('/');
                if (lastSlash < 0)
                {
                    return null;
                }

                var dir = path.Substring(0, lastSlash + 1);
                var closedPath = dir + "closed.json";

                var builder = new UriBuilder(uri)
                {
                    Path = closedPath
                };

                return builder.Uri.ToString();
            }
            catch
            {
                // Strings that Uri rejects, such as relative paths, are cut at their last slash:
                // anims/waiting.json becomes anims/closed.json, and a bare name without a slash
                // yields null.
                var lastSlash = anyUrl.LastIndexOf('/');
                if (lastSlash < 0)
                {
                    return null;
                }

                return anyUrl.Substring(0, lastSlash + 1) + "closed.json";
            }
        }

        /// <summary>
        /// Renders CLOSED under the gate, so callers must not hold it. It backs off for forced
        /// screens and running scans. The animation comes from ClosedUrl, otherwise from
        /// closed.json next to another configured animation; with neither, only the state text
        /// changes.
        /// </summary>
        private async Task ShowClosedAsync(WsUiPayload ui)
        {
            await _uiGate.WaitAsync();
            try
            {
                if (!_webReady)
                {
                    return;
                }
                if (_forceNoConnection)
                {
                    return;
                }
                if (_forcePrinterIssue)
                {
                    return;
                }

                if (IsScanFlowBusy())
                {
                    Logger.Debug($"Config refresh: keep kiosk state {CurrentKioskState} (skip CLOSED)");
                    return;
                }

                var l = ui.SelfCheckinUi?.Lottie;

                var closed = l?.ClosedUrl;
                if (string.IsNullOrWhiteSpace(closed))
                {
                    var derived = DeriveSiblingLottieUrl(l?.WaitingUrl);
                    derived ??= DeriveSiblingLottieUrl(l?.CheckingUrl);
                    derived ??= DeriveSiblingLottieUrl(l?.PrintingUrl);
                    derived ??= DeriveSiblingLottieUrl(l?.SuccessUrl);
                    derived ??= DeriveSiblingLottieUrl(l?.DeniedUrl);
                    closed = derived;
                }

                // The render key is set so ShowKioskStateAsync treats this animation as current.
                // setLottie goes out before setState, and setState for CLOSED takes no new
                // animation token, so the animation being loaded is not cancelled.
                if (!string.IsNullOrWhiteSpace(closed))
                {
                    _lastRenderKey = "CLOSED|" + closed;
                    await SetLottieAsync(closed);
                }

                await SetStateAsync("CLOSED");

                _currentState = "CLOSED";
                _currentStateSince = DateTime.UtcNow;

                Logger.Info("Kiosk state -> CLOSED");
            }
            finally
            {
                _uiGate.Release();
            }
        }

        /// <summary>
        /// Resolves the source to a play URL through the cache service, which may download, then
        /// hands it to the page.
        /// </summary>
        private async Task SetLottieAsync(string lottieJsonUrl)
        {
            if (!_webReady)
            {
                return;
            }

            var playUrl = await _lottieCache.ResolvePlayUrlAsync(lottieJsonUrl);
            await ApplyLottiePlayUrlAsync(playUrl);
        }

        /// <summary>
        /// Sends setLottie with an 800 ms limit. The page returns at once and fetches and mounts in
        /// the background, so the limit only measures whether the page's script engine responds; by
        /// default a timeout schedules a reload.
        /// </summary>
        private async Task ApplyLottiePlayUrlAsync(string playUrl, bool recoverOnTimeout = true)
        {
            if (!_webReady)
            {
                return;
            }
            if (_webviewRecovering)
            {
                return;
            }

            if (DateTime.UtcNow < _skipLottieUntilUtc)
            {
                return;
            }

            var ok = await ExecuteScriptOnUiAsync(
                "window.setLottie(" + JsonSerializer.Serialize(playUrl) + ");",
                timeoutMs: 800,
                label: "setLottie:" + playUrl,
                recoverOnTimeout: recoverOnTimeout).ConfigureAwait(false);

            if (!ok)
            {
                Logger.Debug("setLottie timed out (recovery scheduled if needed)");
            }
        }

        /// <summary>
        /// Sends raw animation JSON to setLottieInline, with reload on timeout like setLottie. Null
        /// becomes an empty string, which the page rejects by showing Animation failed.
        /// </summary>
        private async Task SetLottieInlineAsync(string jsonText)
        {
            if (!_webReady)
            {
                return;
            }
            if (_webviewRecovering)
            {
                return;
            }

            var script = "window.setLottieInline(" + JsonSerializer.Serialize(jsonText ?? string.Empty) + ");";

            await ExecuteScriptOnUiAsync(script, 800, "setLottieInline", true).ConfigureAwait(false);
        }

        /// <summary>
        /// Runs one script with a time limit and reports whether it finished in time without error;
        /// it does not throw, since exceptions are logged and give false. Calls from other threads
        /// are marshalled to the dispatcher because WebView2 must be driven from the UI thread,
        /// while the wait itself uses ConfigureAwait(false).
        /// </summary>
        private async Task<bool> ExecuteScriptOnUiAsync(
            string js,
            int timeoutMs,
            string label,
            bool recoverOnTimeout = false)
        {
            if (!_webReady)
            {
                return false;
            }
            if (_webviewRecovering)
            {
                return false;
            }

            try
            {
                Task<string> scriptTask;
                if (Dispatcher.CheckAccess())
                {
                    scriptTask = LottieWebView.ExecuteScriptAsync(js);
                }
                else
                {
                    // InvokeAsync hands back the ExecuteScriptAsync task once the dispatcher has
                    // started the call; it is awaited below under the time limit.
                    scriptTask = await Dispatcher.InvokeAsync(() => LottieWebView.ExecuteScriptAsync(js));
                }

                // Worked example: with timeoutMs 800 and a page that does not answer, Task.Delay
                // wins after 800 ms, false is returned and, if requested, a reload is scheduled.
                // The script task is not cancelled and may still complete later.
                var completed = await Task.WhenAny(scriptTask, Task.Delay(timeoutMs)).ConfigureAwait(false);
                if (completed != scriptTask)
                {
                    Logger.Warning($"ExecuteScript timed out ({timeoutMs}ms): {label}");
                    if (recoverOnTimeout)
                    {
                        ScheduleWebViewRecovery(label);
                    }
                    return false;
                }

                // Awaiting the finished task surfaces a script exception, which the catch turns
                // into false.
                await scriptTask.ConfigureAwait(false);
                return true;
            }
            catch (Exception ex)
            {
                Logger.Warning($"ExecuteScript failed ({label})", ex);
                return false;
            }
        }

        /// <summary>
        /// Recovery is posted to the dispatcher because timeouts are detected on whatever thread
        /// the await resumed on, and the reload touches the WebView.
        /// </summary>
        private void ScheduleWebViewRecovery(string reason)
        {
            try
            {
                Dispatcher.BeginInvoke(new Action(() =>
                {
                    _ = RecoverWebViewAsync(reason);
                }));
            }
            catch (Exception ex)
            {
                Logger.Warning("Failed to schedule WebView recovery", ex);
            }
        }

        /// <summary>
        /// Reloads the page after a script timeout. It ignores calls while a reload is running and
        /// throttles by start time: a timeout 5 seconds after the last start is ignored, one 9
        /// seconds after is not. It navigates to the same shell HTML, and NavigationCompleted then
        /// finds _webReady false and runs the restore.
        /// </summary>
        private async Task RecoverWebViewAsync(string reason)
        {
            if (_webviewRecovering)
            {
                return;
            }

            if ((DateTime.UtcNow - _lastWebViewRecoverUtc).TotalSeconds < 8)
            {
                return;
            }

            _webviewRecovering = true;
            _lastWebViewRecoverUtc = DateTime.UtcNow;
            // All caches of what the page shows are reset, so the freshly loaded page gets its
            // banner and animation again. Once the reload finishes, NavigationCompleted restores
            // CLOSED when the event is closed and WAITING otherwise. A forced no-connection or
            // printer-issue screen sets no restore state, so NavigationCompleted shows it again.
            _skipLottieUntilUtc = DateTime.MinValue;
            _lastRenderKey = null;
            _lastBannerSourceUrl = null;
            _stateToRestoreAfterNav = _forceNoConnection || _forcePrinterIssue ? null
                : _currentState == "CLOSED" ? "CLOSED" : "WAITING";

            try
            {
                Logger.Warning($"WebView recovery start ({reason}) -> full UI restore {_stateToRestoreAfterNav ?? "forced screen"}");

                // Clearing _webReady turns every script helper into a no-op until the new page has
                // loaded, and lets NavigationCompleted run its setup again.
                _webReady = false;

                if (LottieWebView?.CoreWebView2 != null)
                {
                    try { LottieWebView.CoreWebView2.Stop(); } catch { }
                    LottieWebView.NavigateToString(BuildShellHtml());
                    // LottieWebView_NavigationCompleted triggert die vollständige UI-Wiederherstellung
                }
                else
                {
                    // Without a CoreWebView2 there is nothing to reload, so the recovering flag is
                    // cleared again.
                    _webviewRecovering = false;
                }
            }
            catch (Exception ex)
            {
                // If starting the reload throws, the page is treated as ready again, so later
                // calls keep using it.
                _webviewRecovering = false;
                _webReady = true;
                Logger.Warning("WebView recovery failed", ex);
            }

            await Task.CompletedTask;
        }

        /// <summary>
        /// Rebuilds the page after a recovery reload: messages and header, the per-state animation
        /// map, background priming, then the state. Render and banner keys are cleared because the
        /// new page holds none of the old content.
        /// </summary>
        private async Task RestoreFullUiAfterRecoveryAsync(string restoreState)
        {
            _skipLottieUntilUtc = DateTime.MinValue;
            _lastBannerSourceUrl = null;
            _lastRenderKey = null;

            if (_lastUi?.SelfCheckinUi != null)
            {
                await SetMessagesAsync(_lastUi.SelfCheckinUi.Messages);
                await RefreshHeaderFromLastUiAsync();
            }

            var state = restoreState;
            // Any mid-scan state would come back as WAITING; RecoverWebViewAsync itself stores
            // only CLOSED or WAITING.
            if (state is "CHECKING" or "PRINTING" or "SUCCESS" or "CREATING")
            {
                state = "WAITING";
            }

            _currentState = state;
            _currentStateSince = DateTime.UtcNow;

            string lottieJson = null;
            if (_lastUi?.SelfCheckinUi != null)
            {
                // The URL map must reach the page before setState, because setState looks up each
                // state's animation URL in it.
                await PushKioskLottieUrlMapAsync(_lastUi.SelfCheckinUi);
                _ = PrimeLottieJsonInWebViewAsync(_lastUi.SelfCheckinUi);

                if (state == "WAITING")
                {
                    // For WAITING the cached JSON is injected directly, so the animation appears
                    // without waiting for priming.
                    lottieJson = LottieCacheService.TryReadCachedJsonText(_lastUi.SelfCheckinUi.Lottie?.WaitingUrl);
                }
            }

            // The closed screen needs its animation through setLottie, which ShowClosedAsync does.
            if (state == "CLOSED" && _lastUi != null)
            {
                await ShowClosedAsync(_lastUi);
            }
            else
            {
                await SetStateAsync(state, lottieJson);
            }
            Logger.Info($"WebView recovered, full UI restored -> {state} (banner+lottie)");
        }

        /// <summary>
        /// Downloads a URL through the page's own fetch and returns the bytes, or null on failure,
        /// on timeout or when the page is not ready. The page posts the bytes back as base64 chunks
        /// tagged with the request id; TryHandleAssetBytesMessage collects them and completes this
        /// request's task.
        /// </summary>
        private async Task<byte[]?> FetchAssetBytesViaWebViewAsync(string url)
        {
            if (!_webReady)
            {
                return null;
            }

            // A GUID in N format, 32 hex digits without dashes, keeps concurrent requests apart.
            var requestId = Guid.NewGuid().ToString("N");
            var state = new WebAssetFetchState();
            // Registered before the script runs, so a chunk that arrives at once finds its entry.
            _webAssetFetchRequests[requestId] = state;

            try
            {
                var script = "window.fetchAssetBytesViaPostMessage("
                    + JsonSerializer.Serialize(url)
                    + ", "
                    + JsonSerializer.Serialize(requestId)
                    + ");";

                // No reload on timeout here; a slow start only fails this one download.
                var scheduled = await ExecuteScriptOnUiAsync(script, 5000, "fetchAsset:" + url).ConfigureAwait(false);
                if (!scheduled)
                {
                    return null;
                }

                // The wait for all chunks is limited to 90 seconds. This is separate from the
                // 5-second limit above, which covers only starting the script; the script
                // returns before its fetch finishes.
                using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(90));
                var completed = await Task.WhenAny(state.Completion.Task, Task.Delay(Timeout.Infinite, timeout.Token));
                if (completed != state.Completion.Task)
                {
                    Logger.Warning("WebView asset fetch timeout: " + url);
                    return null;
                }

                return await state.Completion.Task;
            }
            catch (Exception ex)
            {
                Logger.Warning("WebView asset fetch failed: " + url, ex);
                return null;
            }
            finally
            {
                // The entry is removed on every exit path, so late chunks for it are dropped as
                // unknown ids.
                _webAssetFetchRequests.TryRemove(requestId, out _);
            }
        }

        /// <summary>
        /// Applies a header from a source banner URL and skips the work when it equals the last
        /// applied one. A blank banner is not skipped; it goes out with an empty URL, and the page
        /// then hides the header.
        /// </summary>
        private async Task SetHeaderAsync(string configName, string bannerUrl)
        {
            if (!_webReady)
            {
                return;
            }

            var bannerOriginal = bannerUrl?.Trim() ?? string.Empty;

            if (string.Equals(_lastBannerSourceUrl, bannerOriginal, StringComparison.OrdinalIgnoreCase) &&
                !string.IsNullOrEmpty(bannerOriginal))
            {
                return;
            }

            var bannerToLoad = bannerOriginal;
            if (!string.IsNullOrWhiteSpace(bannerOriginal))
            {
                // Non-blank banners are resolved through the cache service, so this await can
                // download.
                bannerToLoad = await _lottieCache.ResolveBannerUrlAsync(bannerOriginal);
            }

            await ApplyHeaderAsync(configName, bannerToLoad, bannerOriginal);
        }

        /// <summary>
        /// Sends name, play URL and original URL to the page's setHeader. The page ignores the
        /// name, loads the play URL, and switches once to the original URL if the play URL fails to
        /// load.
        /// </summary>
        private async Task ApplyHeaderAsync(string configName, string playUrl, string originalUrl)
        {
            if (!_webReady)
            {
                return;
            }
            if (_webviewRecovering)
            {
                return;
            }

            var safeName = JsonSerializer.Serialize(configName ?? string.Empty);
            var safePlay = JsonSerializer.Serialize(playUrl ?? string.Empty);
            // originalUrl is not null-coalesced, so null becomes JSON null, which the page turns
            // into an empty fallback.
            var safeOrig = JsonSerializer.Serialize(originalUrl);

            var js = $"window.setHeader({safeName},{safePlay},{safeOrig});";

            var ok = await ExecuteScriptOnUiAsync(js, 2000, "setHeader").ConfigureAwait(false);
            // The banner is remembered only after a call that finished in time, so a timed-out
            // header is sent again on the next update.
            if (ok)
            {
                _lastBannerSourceUrl = originalUrl;
            }
        }

        /// <summary>
        /// Lässt das WebView Banner- und Lottie-Dateien vorladen: bevorzugt die virtuellen Cache-URLs
        /// (https://bannercache/..., https://lottiecache/...), sonst die Original-URLs.
        /// </summary>
        private async Task PrefetchConfigAssetsAsync(WsSelfCheckinUi? self)
        {
            // Builds one list of URLs for the page to warm its HTTP and image caches: the banner
            // first, then each distinct animation URL, each replaced by its local virtual URL when
            // cached. The page starts the requests and does not wait for them.
            if (!_webReady || self == null)
            {
                return;
            }
            if (_webviewRecovering)
            {
                return;
            }

            var urls = new List<string>();

            if (!string.IsNullOrWhiteSpace(self.BannerUrl))
            {
                var virt = LottieCacheService.GetVirtualBannerUrlIfCached(self.BannerUrl);
                urls.Add(virt ?? self.BannerUrl.Trim());
            }

            var assets = LottieCacheService.CollectLottieUrls(self);

            foreach (var u in assets.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                var virt = LottieCacheService.GetVirtualUrlIfCached(u);
                urls.Add(virt ?? u);
            }

            if (urls.Count == 0)
            {
                return;
            }

            var js = "window.prefetchAssets(" + JsonSerializer.Serialize(urls) + ");";

            await ExecuteScriptOnUiAsync(js, 2000, "prefetchAssets").ConfigureAwait(false);
        }

        /// <summary>
        /// Legt die bereits lokal gecachten Lottie-JSONs (<c>https://lottiecache/...</c>) im WebView in
        /// <c>_lottieDataCache</c> ab, damit <c>setState</c> die Animationen ohne Nachladen abspielen kann.
        /// </summary>
        private async Task PrimeLottieJsonInWebViewAsync(WsSelfCheckinUi? self)
        {
            // Loads each locally cached animation into the page's in-memory cache, so setState can
            // play it without fetching. It stops at once when a scan starts, a reload begins or
            // the skip window is active, and skips animations without a local copy.
            if (!_webReady || self == null)
            {
                return;
            }
            if (_webviewRecovering)
            {
                return;
            }

            if (IsScanFlowBusy())
            {
                return;
            }

            var assets = LottieCacheService.CollectLottieUrls(self);
            foreach (var u in assets.Distinct(StringComparer.OrdinalIgnoreCase))
            {
                if (IsScanFlowBusy() || _webviewRecovering)
                {
                    return;
                }

                if (DateTime.UtcNow < _skipLottieUntilUtc)
                {
                    return;
                }

                var virt = LottieCacheService.GetVirtualUrlIfCached(u);
                if (string.IsNullOrWhiteSpace(virt))
                {
                    continue;
                }
                var js = "window.primeLottieUrl(" + JsonSerializer.Serialize(virt) + ");";
                // Each call has a 400 ms limit without reload; the page returns at once and
                // fetches in the background.
                await ExecuteScriptOnUiAsync(js, 400, "primeLottie:" + virt).ConfigureAwait(false);
                // A 30 ms pause between animations spreads the page's fetches out.
                await Task.Delay(30).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Schickt die pro Kiosk-State aufgelöste Lottie-URL (bevorzugt die gecachte virtuelle URL) an das WebView,
        /// damit <c>setState</c> die passende Animation aus dem Cache abspielen kann.
        /// </summary>
        private async Task PushKioskLottieUrlMapAsync(WsSelfCheckinUi? self)
        {
            // Sends the per-state animation URLs that setState uses to find the animation for a
            // state. CLOSED and CREATING are not included: CLOSED is played through setLottie, and
            // CREATING shows the spinner.
            if (!_webReady || self?.Lottie == null)
            {
                return;
            }
            if (_webviewRecovering)
            {
                return;
            }

            var l = self.Lottie;
            var map = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            // Blank sources are skipped; otherwise the local virtual URL is preferred and the
            // trimmed source is the fallback.
            static void AddIfNotNull(string state, string? source, Dictionary<string, string> m)
            {
                if (string.IsNullOrWhiteSpace(source))
                {
                    return;
                }

                m[state] = LottieCacheService.GetVirtualUrlIfCached(source) ?? source.Trim();
            }

            AddIfNotNull("CHECKING", l.CheckingUrl, map);
            AddIfNotNull("WAITING", l.WaitingUrl, map);
            AddIfNotNull("PRINTING", l.PrintingUrl, map);
            AddIfNotNull("SUCCESS", l.SuccessUrl, map);
            AddIfNotNull("DENIED", l.DeniedUrl, map);
            AddIfNotNull("DOUBLEBADGE", l.DoubleBadgeUrl, map);
            AddIfNotNull("REQUIRESFULLPAYMENT", l.RequiresFullPaymentUrl, map);
            // The ?? fallbacks replace only null: BLACKLIST uses DeniedUrl when BlacklistUrl is
            // null, and LEADCREATED uses SuccessUrl when LeadCreatedUrl is null. An empty first
            // value is skipped by AddIfNotNull without trying the fallback.
            AddIfNotNull("BLACKLIST", l.BlacklistUrl ?? l.DeniedUrl, map);
            AddIfNotNull("LEADCREATED", l.LeadCreatedUrl ?? l.SuccessUrl, map);

            if (map.Count == 0)
            {
                return;
            }

            var js = "window.setKioskLottieUrls(" + JsonSerializer.Serialize(map) + ");";
            await ExecuteScriptOnUiAsync(js, 800, "setKioskLottieUrls").ConfigureAwait(false);
        }

        /// <summary>
        /// Sends setState, optionally with animation JSON. The JSON text is serialized as a JSON
        /// string, so the page receives it as text and parses it itself. The limit is 1500 ms, with
        /// no reload on timeout.
        /// </summary>
        private async Task SetStateAsync(string state, string lottieJson = null)
        {
            if (!_webReady)
            {
                return;
            }
            if (_webviewRecovering)
            {
                return;
            }

            var s = KioskStateNormalizer.NormalizeState(state);

            var js = lottieJson != null
                ? $"window.setState({JsonSerializer.Serialize(s)}, {JsonSerializer.Serialize(lottieJson)});"
                : "window.setState(" + JsonSerializer.Serialize(s) + ");";

            await ExecuteScriptOnUiAsync(js, 1500, "setState:" + s).ConfigureAwait(false);
        }

        /// <summary>
        /// Replaces the message text, with null sent as empty. It must follow SetStateAsync,
        /// because setState overwrites the text.
        /// </summary>
        private async Task SetCustomTextAsync(string text)
        {
            if (!_webReady)
            {
                return;
            }
            if (_webviewRecovering)
            {
                return;
            }

            var js = "window.setCustomText(" + JsonSerializer.Serialize(text ?? string.Empty) + ");";
            await ExecuteScriptOnUiAsync(js, 1500, "setCustomText").ConfigureAwait(false);
        }

        /// <summary>
        /// Stores the per-state texts in the page; they take effect on the next setState. A null
        /// set is sent as an empty messages object, so the page falls back to its built-in texts.
        /// </summary>
        private async Task SetMessagesAsync(WsSelfCheckinMessages messages)
        {
            if (!_webReady)
            {
                return;
            }
            if (_webviewRecovering)
            {
                return;
            }

            var js = "window.setMessages(" +
                     JsonSerializer.Serialize(messages ?? new WsSelfCheckinMessages()) +
                     ");";

            await ExecuteScriptOnUiAsync(js, 1500, "setMessages").ConfigureAwait(false);
        }

        /// <summary>
        /// Overrides the blacklist message with the configured text when there is one; a blank text
        /// leaves the page's own text in place.
        /// </summary>
        private async Task ApplyBlacklistMessageFromConfigAsync(WsSelfCheckinMessages messages)
        {
            if (!_webReady)
            {
                return;
            }

            var blacklistText = messages?.Blacklist?.Trim();
            if (string.IsNullOrWhiteSpace(blacklistText))
            {
                return;
            }

            await SetCustomTextAsync(blacklistText);
        }

        /// <summary>
        /// Returns the complete page the WebView shows: a banner header, a centred animation box
        /// with a CSS spinner, the message line and the fullscreen button, plus the script
        /// functions the host calls. Functions such as setState, setLottie, setLottieInline,
        /// primeLottieUrl, setHeader and prefetchAssets return at once and do their slow work in
        /// detached async code. That is why the host's short script timeouts measure responsiveness
        /// rather than loading, and why a banner strip shorter than half the screen pushes the
        /// content below it.
        /// </summary>
        private static string BuildShellHtml()
        {
            // Rules of the page script that the host relies on. Each new animation request takes a
            // fresh token and aborts the previous fetch, and stale requests drop out at every
            // isCurrent check, so the last request wins. Fetched animation data is cached by
            // normalized URL. setState never fetches: it mounts injected JSON or cached data,
            // shows the spinner for CREATING and an unprimed CHECKING, and plays animations only
            // for its listed states. The animation library is tried from the local asset host
            // first, then from remote copies.
            return @"
<!doctype html>
<html>
<head>
  <meta charset='utf-8' />
  <meta name='viewport' content='width=device-width, initial-scale=1' />
  <style>
    * {
      box-sizing: border-box;
    }

    html, body {
      width: 100%;
      height: 100%;
      margin: 0;
      padding: 0;
      overflow: hidden;
      background: #F5F5F5;
      font-family: -apple-system, BlinkMacSystemFont, 'Segoe UI', 'Roboto', 'Oxygen', 'Ubuntu', 'Cantarell', 'Fira Sans', 'Droid Sans', 'Helvetica Neue', sans-serif;
      -webkit-font-smoothing: antialiased;
      -moz-osx-font-smoothing: grayscale;
    }

    #header {
      position: fixed;
      top: 0;
      left: 0;
      right: 0;
      width: 100%;
      display: none;
      z-index: 1;
      overflow: hidden;
      background: transparent;
      pointer-events: none;
      height: auto;
    }

    #header img {
      width: 100%;
      height: auto;
      display: block;
      object-fit: contain;
      object-position: top center;
      image-rendering: -webkit-optimize-contrast;
    }

    #content {
      position: absolute;
      left: 0;
      right: 0;
      bottom: 0;
      top: 0;
      display: flex;
      flex-direction: column;
      align-items: center;
      justify-content: center;
      gap: 24px;
      padding: 24px;
      box-sizing: border-box;
      z-index: 100;
      background: transparent;
      overflow: hidden;
    }

    #animationWrap {
      /* Skaliert an der kleineren Bildschirmseite (vmin) – funktioniert für Querformat,
         Hochformat-Kiosk-Touchscreens und hochskaliertes Windows-DPI gleichermaßen. */
      width: clamp(200px, 40vmin, 420px);
      height: clamp(200px, 40vmin, 420px);
      aspect-ratio: 1 / 1;
      max-width: 90vw;
      max-height: 60vh;
      flex-shrink: 0;
      display: flex;
      align-items: center;
      justify-content: center;
      background: rgba(255, 255, 255, 0.95);
      backdrop-filter: blur(8px);
      border-radius: 16px;
      box-shadow: 0 4px 20px rgba(0, 0, 0, 0.15),
                  0 0 0 1px rgba(0, 0, 0, 0.08);
      padding: 16px;
      box-sizing: border-box;
      transition: box-shadow 0.3s ease;
      z-index: 110;
      position: relative;
      overflow: hidden;
    }

    #animationWrap:hover {
      box-shadow: 0 8px 30px rgba(0, 0, 0, 0.12),
                  0 0 0 1px rgba(0, 0, 0, 0.06);
    }

    #animationHost {
      width: 100%;
      height: 100%;
      min-width: 120px;
      min-height: 120px;
      background: transparent;
      border-radius: 12px;
      display: block;
      position: relative;
      overflow: hidden;
    }

    /* Unabhängiger CSS-Spinner – läuft weiter, auch wenn Lottie/WebView hängt */
    #busySpinner {
      display: none;
      position: absolute;
      width: clamp(48px, 8vmin, 72px);
      height: clamp(48px, 8vmin, 72px);
      border: 6px solid rgba(31, 41, 55, 0.15);
      border-top-color: #1F2937;
      border-radius: 50%;
      z-index: 200;
      pointer-events: none;
      animation: rfSpin 0.9s linear infinite;
    }
    #busySpinner.on { display: block; }
    @keyframes rfSpin {
      to { transform: rotate(360deg); }
    }

    #messageText {
      margin-top: 8px;
      font-size: clamp(18px, 2.4vmin, 34px);
      font-weight: 700;
      color: #1F2937;
      text-align: center;
      line-height: 1.3;
      white-space: pre-wrap;
      letter-spacing: -0.3px;
      padding: 0 20px;
      max-width: 90vw;
      z-index: 120;
      position: relative;
      text-shadow: 0 2px 4px rgba(255, 255, 255, 0.8),
                   0 0 8px rgba(255, 255, 255, 0.6);
    }

    #fsBtn {
      position: fixed;
      left: 24px;
      bottom: 24px;
      z-index: 9999;
      border: 1.5px solid #E5E7EB;
      background: #FFFFFF;
      color: #4B5563;
      border-radius: 12px;
      padding: 12px 16px;
      font-weight: 600;
      font-size: 16px;
      cursor: pointer;
      box-shadow: 0 4px 12px rgba(0, 0, 0, 0.1);
      user-select: none;
      transition: all 0.2s ease;
      display: flex;
      align-items: center;
      justify-content: center;
      min-width: 48px;
      min-height: 48px;
    }

    #fsBtn:hover {
      background: #F9FAFB;
      border-color: #D1D5DB;
      transform: translateY(-1px);
      box-shadow: 0 6px 16px rgba(0, 0, 0, 0.12);
    }

    #fsBtn:active {
      transform: translateY(0);
      box-shadow: 0 2px 8px rgba(0, 0, 0, 0.1);
    }

    /* Responsive Design */
    /* #animationWrap braucht hier keine Overrides mehr: clamp(200px, 40vmin, 420px)
       skaliert bereits kontinuierlich mit der Bildschirmgröße (siehe Basisregel oben). */
    @media (max-width: 768px) {
      #messageText {
        font-size: clamp(18px, 5vw, 32px);
        padding: 0 16px;
      }

      #content {
        gap: 16px;
        padding: 16px;
      }

      #fsBtn {
        left: 16px;
        bottom: 16px;
        padding: 12px 16px;
        font-size: 16px;
        min-width: 48px;
        min-height: 48px;
      }
    }

    @media (max-width: 480px) {
      #messageText {
        font-size: clamp(16px, 6vw, 28px);
        padding: 0 12px;
      }

      #header {
        height: 100px;
      }
    }

    /* Smooth animations */
    @keyframes fadeIn {
      from {
        opacity: 0;
        transform: translateY(20px);
      }
      to {
        opacity: 1;
        transform: translateY(0);
      }
    }

    #animationWrap {
      animation: fadeIn 0.5s ease-out;
    }

    #messageText {
      animation: fadeIn 0.6s ease-out 0.1s both;
    }
  </style>
</head>
<body>
  <div id='header'>
    <img id='bannerImg' alt='' />
  </div>

  <div id='content'>
    <div id='animationWrap'>
      <div id='animationHost'></div>
      <div id='busySpinner' aria-hidden='true'></div>
    </div>
    <div id='messageText'></div>
  </div>

  <button id='fsBtn' title='Vollbild umschalten'>⛶</button>

  <script>
    // Kein CSS zoom: WebView2+Lottie (SVG/Canvas) werden sonst intermittierend verzerrt.

    let _anim = null;
    let _messages = {};
    let _lottieReady = false;

    const host = document.getElementById('animationHost');
    const header = document.getElementById('header');
    const bannerImg = document.getElementById('bannerImg');
    const content = document.getElementById('content');
    const messageEl = document.getElementById('messageText');
    const fsBtn = document.getElementById('fsBtn');
    const busySpinner = document.getElementById('busySpinner');

    function setBusySpinner(on) {
      try {
        if (!busySpinner) return;
        if (on) busySpinner.classList.add('on');
        else busySpinner.classList.remove('on');
      } catch (e) {}
    }

    // ✅ LAST-WINS token
    let _token = 0;
    let _abortCtl = null;

    function nextToken() {
      _token++;
      const t = _token;

      if (_abortCtl) { try { _abortCtl.abort(); } catch (e) {} }
      _abortCtl = new AbortController();

      return { t, signal: _abortCtl.signal };
    }

    function isCurrent(t) { return t === _token; }

    // Setzt die tatsächliche Pixelgröße inline (überschreibt die CSS-clamp-Regel bewusst) –
    // Lottie/SVG braucht beim Mounten eine bereits feststehende Pixelgröße, sonst kollabiert
    // der Container teils zu einer Linie. Formel an clamp(200px, 40vmin, 420px) angelehnt,
    // damit es auf allen Bildschirmgrößen/-orientierungen gleich proportional aussieht.
    function ensureLottieBoxSize() {
      const wrap = document.getElementById('animationWrap');
      if (!wrap) return 260;
      const vmin = Math.min(window.innerWidth, window.innerHeight);
      const side = Math.max(200, Math.min(420, Math.floor(vmin * 0.40)));
      wrap.style.width = side + 'px';
      wrap.style.height = side + 'px';
      host.style.width = '100%';
      host.style.height = '100%';
      return side;
    }

    function freshContainer() {
      const side = ensureLottieBoxSize();
      const el = document.createElement('div');
      el.style.width = side + 'px';
      el.style.height = side + 'px';
      el.style.maxWidth = '100%';
      el.style.maxHeight = '100%';
      el.style.background = 'transparent';
      el.style.display = 'block';
      el.style.position = 'relative';
      el.style.overflow = 'hidden';
      el.style.margin = '0 auto';
      try { host.replaceChildren(el); } catch { host.innerHTML = ''; host.appendChild(el); }
      return el;
    }

    function hardDestroy() {
      try { if (_anim) { _anim.destroy(); _anim = null; } } catch (e) {}
    }

    function layout() {
      const bannerVisible = header.style.display !== 'none';
      
      if (!bannerVisible) {
        // Kein Banner: Content füllt den ganzen Bildschirm
        content.style.top = '0px';
        content.style.bottom = '0px';
        content.style.paddingTop = '0px';
        return;
      }
      
      // ✅ Prüfe Banner-Höhe: Wenn es ein Streifen ist (kleiner als 50% der Bildschirmhöhe), 
      // verschiebe Content nach unten. Wenn es ein Vollbild ist, zentriere alles.
      if (bannerImg.complete && bannerImg.naturalHeight > 0) {
        const headerHeight = header.offsetHeight || header.clientHeight || 0;
        // ✅ Verwende verschiedene Methoden für Bildschirmhöhe (funktioniert auch im Vollbildmodus)
        const screenHeight = Math.max(
          window.innerHeight || 0,
          document.documentElement.clientHeight || 0,
          document.body.clientHeight || 0,
          screen.height || 0
        );
        
        // ✅ Wenn screenHeight 0 ist (sollte nicht passieren), verwende Fallback
        const effectiveHeight = screenHeight > 0 ? screenHeight : window.innerHeight || 800;
        const bannerRatio = headerHeight / effectiveHeight;
        
        if (bannerRatio < 0.5 && headerHeight > 0) {
          // Streifen-Banner: Content nach unten verschieben
          content.style.top = headerHeight + 'px';
          content.style.bottom = '0px';
          content.style.paddingTop = '24px';
        } else {
          // Vollbild-Banner oder kein Banner: Content zentrieren (füllt ganzen Bildschirm)
          content.style.top = '0px';
          content.style.bottom = '0px';
          content.style.paddingTop = '0px';
        }
      } else {
        // Fallback: Warte auf Bild-Laden
        if (!bannerImg.onload || !bannerImg.onload.toString().includes('layout')) {
          bannerImg.onload = function() {
            layout();
            setTimeout(layout, 100);
            setTimeout(layout, 500);
          };
        }
        // Temporär: Content nach unten verschieben (konservativ)
        const headerHeight = header.offsetHeight || header.clientHeight || 0;
        if (headerHeight > 0) {
          content.style.top = headerHeight + 'px';
          content.style.bottom = '0px';
          content.style.paddingTop = '24px';
        } else {
          content.style.top = '0px';
          content.style.bottom = '0px';
          content.style.paddingTop = '0px';
        }
      }
    }

    fsBtn.addEventListener('click', () => {
      try {
        if (window.chrome && window.chrome.webview) {
          window.chrome.webview.postMessage('toggleFullscreen');
        }
      } catch (e) {}
    });

    window.setFsBtnTapHint = function(_currentTapIgnored, requiredTap) {
      const btn = document.getElementById('fsBtn');
      if (!btn) return;
      btn.textContent = '⛶';
      const req = Math.max(1, parseInt(requiredTap, 10) || 1);
      btn.title = req <= 1 ? 'Vollbild' : 'Vollbild beenden: ' + req + 'x tippen';
    };

    function pick(key, fallback) {
      const v = _messages && _messages[key];
      if (typeof v === 'string' && v.trim().length) return v.trim();
      return fallback;
    }

    function setMessageByState(stateUpper) {
      let text = '';
      switch (stateUpper) {
        case 'NOCONNECTION': text = 'Lost connection'; break;
        case 'PRINTERISSUE': text = 'Printer issue'; break;

        case 'CLOSED':   text = pick('closed', 'Geschlossen'); break;
        case 'WAITING':  text = pick('waiting', 'Bitte QR-Code scannen'); break;
        case 'CHECKING': text = pick('checking', 'Bitte warten…'); break;
        case 'CREATING': text = pick('creating', 'Erstelle Badge…'); break;
        case 'PRINTING': text = pick('printing', 'Drucke Badge…'); break;
        case 'SUCCESS':  text = pick('success', 'Fertig ✅'); break;

        case 'LEADCREATED': text = pick('leadCreated', 'Lead created ✅'); break;

        case 'DOUBLEBADGE': text = pick('doubleBadge', 'Badge existiert bereits ❌'); break;
        case 'REQUIRESFULLPAYMENT': text = pick('requiresFullPayment', 'Zahlung erforderlich ❌'); break;

        case 'BLACKLIST':
        case 'BLACKLISTED':
        case 'PARTICIPANTTYPEBLACKLISTED':
          text = pick('blacklist', 'Blacklisted ❌'); break;
        case 'DENIED':   text = pick('denied', 'Nicht möglich ❌'); break;

        default: text = ''; break;
      }
      messageEl.textContent = text;
    }

    function loadScript(src) {
      return new Promise((resolve, reject) => {
        const s = document.createElement('script');
        s.src = src;
        s.async = true;
        s.onload = () => resolve(true);
        s.onerror = () => reject(new Error('failed: ' + src));
        document.head.appendChild(s);
      });
    }

    async function ensureLottie() {
      if (_lottieReady) return true;

      const candidates = [
        'https://appassets/lottie.min.js',
        'https://kiosk-backend.example/assets/vendor/lottie.min.js',
        'https://cdnjs.cloudflare.com/ajax/libs/lottie-web/5.12.2/lottie.min.js'
      ];

      for (const url of candidates) {
        try {
          await loadScript(url);
          if (window.lottie) { _lottieReady = true; return true; }
        } catch (e) {}
      }
      return false;
    }

    window.setCustomText = function(text) {
      messageEl.textContent = (text || '').toString();
    };

    window.setLottieInline = function(jsonText) {
      // Synchron zurück an Host – async Arbeit im Hintergrund
      void (async function(jsonText) {
      const { t } = nextToken();

      try {
        const ok = await ensureLottie();
        if (!ok || !window.lottie) {
          messageEl.textContent = 'Animation engine missing';
          return;
        }
        if (!isCurrent(t)) return;

        const trimmed = (jsonText || '').trim();
        if (!trimmed.length) throw new Error('empty json');
        if (trimmed.startsWith('<')) throw new Error('html instead of json');

        const data = JSON.parse(trimmed);
        if (!isCurrent(t)) return;

        await new Promise(function(r) { requestAnimationFrame(r); });
        if (!isCurrent(t)) return;

        hardDestroy();
        const container = freshContainer();
        _anim = window.lottie.loadAnimation({
          container,
          renderer: 'svg',
          loop: true,
          autoplay: true,
          animationData: data,
          rendererSettings: { progressiveLoad: false, hideOnTransparent: true, preserveAspectRatio: 'xMidYMid meet' }
        });
        try { if (_anim.setSubframe) _anim.setSubframe(false); } catch (e) {}
        try { if (_anim.resize) _anim.resize(); } catch (e) {}
      } catch (e) {
        messageEl.textContent = 'Animation failed';
        console.log(e);
      }
      })(jsonText);
      return 'ok';
    };

    const _lottieDataCache = new Map();

    function normalizeAssetUrl(u) {
      try { return new URL(u, document.baseURI).href; } catch (e) { return (u || '').toString(); }
    }

    // Idle: JSON nur cachen, Animation noch nicht starten
    window.primeLottieUrl = function(url) {
      void (async function(url) {
        try {
          if (!url) return;
          const cacheKey = normalizeAssetUrl(url);
          if (_lottieDataCache.has(cacheKey)) return;
          const res = await fetch(url, { cache: 'force-cache' });
          if (!res.ok) return;
          const data = await res.json();
          _lottieDataCache.set(cacheKey, data);
        } catch (e) {}
      })(url);
      return 'ok';
    };

    function mountLottieData(t, data) {
      return new Promise(function(resolve) {
        requestAnimationFrame(function() {
          requestAnimationFrame(function() {
            try {
              if (!isCurrent(t)) { resolve(false); return; }
              hardDestroy();
              try { host.style.visibility = 'visible'; } catch (e) {}
              const container = freshContainer();
              // SVG ohne CSS-zoom, Container mit festen Pixeln (Canvas kollabierte sonst zu einer Linie)
              _anim = window.lottie.loadAnimation({
                container,
                renderer: 'svg',
                loop: true,
                autoplay: true,
                animationData: data,
                rendererSettings: {
                  progressiveLoad: false,
                  hideOnTransparent: true,
                  preserveAspectRatio: 'xMidYMid meet',
                  viewBoxOnly: false
                }
              });
              try { if (_anim.setSubframe) _anim.setSubframe(false); } catch (e) {}
              try {
                const svg = container.querySelector('svg');
                if (svg) {
                  svg.style.width = '100%';
                  svg.style.height = '100%';
                  svg.style.display = 'block';
                }
              } catch (e) {}
              try { if (_anim.resize) _anim.resize(); } catch (e) {}
              resolve(true);
            } catch (e) {
              console.log(e);
              resolve(false);
            }
          });
        });
      });
    }

    window.setLottie = function(url) {
      // WICHTIG: synchron 'ok' an Host – Fetch/Mount nur im Hintergrund
      void (async function(url) {
      const { t, signal } = nextToken();

      try {
        if (!url) return;

        const ok = await ensureLottie();
        if (!ok || !window.lottie) {
          messageEl.textContent = 'Animation engine missing';
          return;
        }
        if (!isCurrent(t)) return;

        const cacheKey = normalizeAssetUrl(url);
        let data;
        if (_lottieDataCache.has(cacheKey)) {
          data = _lottieDataCache.get(cacheKey);
        } else {
          const res = await fetch(url, { cache: 'force-cache', signal });
          const text = await res.text();
          if (!res.ok) throw new Error('HTTP ' + res.status);
          if (!isCurrent(t)) return;

          const trimmed = (text || '').trim();
          if (trimmed.startsWith('<')) throw new Error('HTML statt JSON');

          data = JSON.parse(trimmed);
          _lottieDataCache.set(cacheKey, data);
        }
        if (!isCurrent(t)) return;

        await mountLottieData(t, data);
      } catch (e) {
        if (e && (e.name === 'AbortError' || (''+e).includes('AbortError'))) return;
        console.log(e);
      }
      })(url);
      return 'ok';
    };

    window.setMessages = function(m) {
      try { _messages = (m && typeof m === 'object') ? m : {}; }
      catch (e) { _messages = {}; }
    };

    window.fetchAssetBytesViaPostMessage = async function(url, requestId) {
      function post(payload) {
        try { window.chrome.webview.postMessage(JSON.stringify(payload)); } catch (e) {}
      }
      try {
        const res = await fetch(url, { cache: 'default' });
        if (!res.ok) throw new Error('HTTP ' + res.status);
        const buf = await res.arrayBuffer();
        const bytes = new Uint8Array(buf);
        let binary = '';
        const chunkSize = 0x8000;
        for (let i = 0; i < bytes.length; i += chunkSize) {
          binary += String.fromCharCode.apply(null, bytes.subarray(i, i + chunkSize));
        }
        const b64 = btoa(binary);
        const partSize = 60000;
        const total = Math.max(1, Math.ceil(b64.length / partSize));
        for (let i = 0; i < total; i++) {
          post({
            type: 'assetBytes',
            requestId: requestId,
            index: i,
            total: total,
            chunk: b64.substring(i * partSize, (i + 1) * partSize)
          });
        }
      } catch (e) {
        post({
          type: 'assetBytes',
          requestId: requestId,
          error: (e && e.message) ? e.message : String(e)
        });
      }
    };

    window.prefetchAssets = function(urls) {
      if (!urls || !urls.length) return;
      for (const raw of urls) {
        const url = (raw || '').toString().trim();
        if (!url) continue;
        try {
          fetch(url, { cache: 'default' }).catch(function() {});
        } catch (e) {}
        try {
          const img = new Image();
          img.decoding = 'async';
          img.src = url;
        } catch (e) {}
      }
    };

    window.setHeader = function(_configNameIgnored, bannerUrl, fallbackUrl) {
      try {
        const url = (bannerUrl || '').toString().trim();
        const fallback = (fallbackUrl || '').toString().trim();

        if (url.length) {
          const norm = normalizeAssetUrl(url);
          if (bannerImg.dataset.loadedUrl === norm && bannerImg.complete && bannerImg.naturalHeight > 0) {
            header.style.display = 'block';
            layout();
            return;
          }

          header.style.display = 'block';
          bannerImg.dataset.loadedUrl = norm;
          bannerImg.dataset.fallbackUrl = (fallback && fallback !== url) ? fallback : '';
          bannerImg.onload = function() {
            delete bannerImg.dataset.fallbackUrl;
            layout();
            setTimeout(layout, 100);
          };
          bannerImg.onerror = function() {
            const fb = (bannerImg.dataset.fallbackUrl || '').trim();
            if (fb.length && normalizeAssetUrl(bannerImg.src) !== normalizeAssetUrl(fb)) {
              bannerImg.dataset.loadedUrl = normalizeAssetUrl(fb);
              delete bannerImg.dataset.fallbackUrl;
              bannerImg.src = fb;
              return;
            }
            delete bannerImg.dataset.loadedUrl;
            delete bannerImg.dataset.fallbackUrl;
            header.style.display = 'none';
            layout();
          };
          bannerImg.src = url;
          layout();
        } else {
          delete bannerImg.dataset.loadedUrl;
          delete bannerImg.dataset.fallbackUrl;
          bannerImg.onload = null;
          bannerImg.onerror = null;
          bannerImg.src = '';
          header.style.display = 'none';
          layout();
        }
      } catch (e) { console.log(e); }
    };

    const _stateLottieUrls = {};

    window.setKioskLottieUrls = function(map) {
      try {
        const m = map || {};
        Object.keys(m).forEach(function(k) {
          const v = (m[k] || '').toString().trim();
          if (v) _stateLottieUrls[(k || '').toUpperCase()] = v;
        });
      } catch (e) {}
      return 'ok';
    };

    // Cache-only: kein fetch() mehr hier drin. Animation kommt entweder direkt vom Host mit
    // (injectedJson, per setState-Aufruf) oder aus dem Idle-Prime-Cache (_lottieDataCache).
    // Ist beides nicht da, bleibt der Screen ohne Animation statt auf einen Netzwerk-Fetch zu warten.
    function playStateLottieDeferred(s, injectedJson) {
      const url = _stateLottieUrls[s];
      const cacheKey = url ? normalizeAssetUrl(url) : null;
      const tok = nextToken();
      const t = tok.t;

      setTimeout(function() {
        void (async function() {
          try {
            if (!isCurrent(t)) return;

            let data = null;
            if (injectedJson) {
              try { data = JSON.parse(injectedJson); } catch (e) { data = null; }
              if (data && cacheKey) _lottieDataCache.set(cacheKey, data);
            }
            if (!data && cacheKey) data = _lottieDataCache.get(cacheKey);
            if (!data) return;

            const ok = await ensureLottie();
            if (!ok || !window.lottie || !isCurrent(t)) return;

            await mountLottieData(t, data);
          } catch (e) {
            console.log(e);
          }
        })();
      }, 0);
    }

    // CHECKING hat kein eigenes Cache-Miss-Risiko mehr (setState fetcht nie selbst nach) und darf
    // daher checking.json zeigen. CREATING bleibt Spinner-only (kein Lottie-Asset dafür vorgesehen).
    function hasCachedLottie(s, injectedJson) {
      if (injectedJson) return true;
      const url = _stateLottieUrls[s];
      if (!url) return false;
      return _lottieDataCache.has(normalizeAssetUrl(url));
    }

    window.setState = function(state, lottieJson) {
      const s = (state || '').trim().toUpperCase();
      setMessageByState(s);

      if (s === 'CREATING') {
        setBusySpinner(true);
        try { nextToken(); } catch (e) {}
        try { hardDestroy(); } catch (e) {}
        try { host.style.visibility = 'hidden'; } catch (e) {}
        return 'ok';
      }

      if (s === 'CHECKING') {
        // Fallback auf CSS-Spinner nur, wenn checking.json (noch) nicht gecacht ist
        // (z. B. sehr kurz nach App-Start, bevor das Idle-Priming durchgelaufen ist).
        const showLottie = hasCachedLottie(s, lottieJson);
        setBusySpinner(!showLottie);
        if (showLottie) {
          try { host.style.visibility = 'visible'; } catch (e) {}
          playStateLottieDeferred(s, lottieJson);
        } else {
          try { nextToken(); } catch (e) {}
          try { hardDestroy(); } catch (e) {}
          try { host.style.visibility = 'hidden'; } catch (e) {}
        }
        return 'ok';
      }

      setBusySpinner(false);
      try { host.style.visibility = 'visible'; } catch (e) {}
      if (s === 'WAITING' || s === 'PRINTING' || s === 'SUCCESS'
          || s === 'DENIED' || s === 'DOUBLEBADGE' || s === 'REQUIRESFULLPAYMENT'
          || s === 'BLACKLIST' || s === 'LEADCREATED') {
        playStateLottieDeferred(s, lottieJson);
      }
      return 'ok';
    };
    window.addEventListener('resize', function() {
      layout();
      try { ensureLottieBoxSize(); if (_anim && _anim.resize) _anim.resize(); } catch (e) {}
      setTimeout(layout, 100);
      setTimeout(function() {
        layout();
        try { ensureLottieBoxSize(); if (_anim && _anim.resize) _anim.resize(); } catch (e) {}
      }, 500);
    });
    
    // ✅ Auch auf Fullscreen-Änderungen reagieren
    document.addEventListener('fullscreenchange', layout);
    document.addEventListener('webkitfullscreenchange', layout);
    document.addEventListener('mozfullscreenchange', layout);
    document.addEventListener('MSFullscreenChange', layout);
    
    layout();
  </script>
</body>
</html>";
        }

        #region Window controls, Fullscreen etc.

        /// <summary>
        /// Handles the page's fullscreen button. One tap enters fullscreen; leaving needs three
        /// taps, each within 3000 ms of the previous one. Worked example: taps at 0 s, 1 s and 2.5
        /// s exit fullscreen, while taps at 0 s, 1 s and 5 s leave the count at 1, because the long
        /// gap before the third tap resets it.
        /// </summary>
        private void HandleToggleFullscreenFromButton()
        {
            if (!_isFullscreen)
            {
                _fullscreenExitTapCount = 0;
                EnterFullscreen();
                return;
            }

            var now = DateTime.UtcNow;
            if (_fullscreenExitTapCount > 0)
            {
                if ((now - _lastFullscreenExitTapUtc).TotalMilliseconds > 3000)
                {
                    _fullscreenExitTapCount = 0;
                }
            }

            _lastFullscreenExitTapUtc = now;
            _fullscreenExitTapCount++;

            // The first and second taps only record the count and time.
            if (_fullscreenExitTapCount < 3)
            {
                return;
            }

            _fullscreenExitTapCount = 0;
            ExitFullscreen();
        }

        /// <summary>
        /// Updates the button tooltip; the page ignores the first argument. It is called from the
        /// UI thread after entering or leaving fullscreen, so it calls the WebView directly.
        /// </summary>
        private async Task UpdateFsButtonTapHintAsync()
        {
            if (!_webReady)
            {
                return;
            }

            try
            {
                var required = _isFullscreen ? 3 : 1;
                var js = $"window.setFsBtnTapHint(0, {required});";
                await LottieWebView.ExecuteScriptAsync(js);
            }
            catch (Exception ex)
            {
                Logger.Warning("Error updating fullscreen button hint", ex);
            }
        }

        /// <summary>
        /// Captures the current window settings, then switches to borderless, non-resizable,
        /// maximized and topmost. A repeated call while already fullscreen returns early, so the
        /// saved settings are not overwritten with fullscreen values.
        /// </summary>
        private void EnterFullscreen()
        {
            if (_isFullscreen)
            {
                return;
            }

            _prevStyle = WindowStyle;
            _prevResize = ResizeMode;
            _prevState = WindowState;
            _prevLeft = Left;
            _prevTop = Top;
            _prevWidth = Width;
            _prevHeight = Height;

            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;

            WindowState = WindowState.Maximized;
            Topmost = true;

            _isFullscreen = true;
            _fullscreenExitTapCount = 0;
            _ = UpdateFsButtonTapHintAsync();

            // layout is run again 100 ms later on the dispatcher so the page measures the new
            // window size; its banner offset depends on the viewport height.
            _ = Dispatcher.InvokeAsync(async () =>
            {
                await Task.Delay(100);
                try 
                { 
                    await LottieWebView.ExecuteScriptAsync("layout();"); 
                }
                catch (Exception ex)
                {
                    Logger.Warning("Error calling layout after fullscreen", ex);
                }
            });
        }

        private void ExitFullscreen()
        {
            if (!_isFullscreen)
            {
                return;
            }

            _fullscreenExitTapCount = 0;
            WindowStyle = _prevStyle;
            ResizeMode = _prevResize;

            WindowState = _prevState;

            // Position and size are restored only for a window that was in the Normal state; a
            // maximized or minimized window gets its state back and keeps its own bounds.
            if (_prevState == WindowState.Normal)
            {
                Left = _prevLeft;
                Top = _prevTop;
                Width = _prevWidth;
                Height = _prevHeight;
            }

            // Topmost stays true after leaving fullscreen.
            Topmost = true;
            _isFullscreen = false;
            _ = UpdateFsButtonTapHintAsync();

            _ = Dispatcher.InvokeAsync(async () =>
            {
                await Task.Delay(100);
                try 
                { 
                    await LottieWebView.ExecuteScriptAsync("layout();"); 
                }
                catch (Exception ex)
                {
                    Logger.Warning("Error calling layout after fullscreen exit", ex);
                }
            });
        }

        /// <summary>
        /// Keyboard shortcuts: F11 toggles without the three-tap rule, and Escape only leaves
        /// fullscreen. Both keys are marked handled.
        /// </summary>
        private void Window_KeyDown(object? sender, System.Windows.Input.KeyEventArgs e)
        {
            if (e.Key == System.Windows.Input.Key.F11)
            {
                if (_isFullscreen)
                {
                    ExitFullscreen();
                }
                else
                {
                    EnterFullscreen();
                }
                e.Handled = true;
                return;
            }

            if (e.Key == System.Windows.Input.Key.Escape)
            {
                if (_isFullscreen)
                {
                    ExitFullscreen();
                }
                e.Handled = true;
            }
        }
        #endregion
    }
}
