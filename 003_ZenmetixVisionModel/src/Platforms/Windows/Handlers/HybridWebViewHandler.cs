/*
 * Hosts the cross-platform hybrid web view on Windows inside a WinUI WebView2 control whose
 * CoreWebView2 is created lazily. Sources are loaded as HTML strings or URLs, with cookies copied
 * in first; loads requested before the core exists are retried on the captured synchronization
 * context. Once the core is initialised, queued scripts are flushed, navigation, new-window,
 * web-message and certificate events are hooked, and document-created scripts for zoom and network
 * tracking are registered. After each completed navigation, page scripts (fit, window.open shim,
 * Escape listener, wheel) are injected and the page scale is re-applied. A PNG preview is then
 * captured for the matching view menu entry, once the page looks idle; ConnectHandler and
 * DisconnectHandler pair every subscription and registration.
 */
using System;
using System.Collections.Concurrent;
using System.Globalization;
using System.IO;
using System.Net;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Handlers;
using Microsoft.Maui.Platform;
using Microsoft.UI.Xaml.Controls;
using Microsoft.Web.WebView2.Core;
using Zenmetix.Vision.Model.Constants;
using Zenmetix.Vision.Model.Interfaces;
using Zenmetix.Vision.Model.Messaging;
using Zenmetix.Vision.Model.Messaging.Messages;
using Zenmetix.Vision.Model.Models;
using Zenmetix.Vision.Model.Services;
using Zenmetix.Vision.Model.Web;
using CoreWebView2CapturePreviewImageFormat = Microsoft.Web.WebView2.Core.CoreWebView2CapturePreviewImageFormat;
using CoreWebView2NavigationCompletedEventArgs = Microsoft.Web.WebView2.Core.CoreWebView2NavigationCompletedEventArgs;
using CoreWebView2NavigationStartingEventArgs = Microsoft.Web.WebView2.Core.CoreWebView2NavigationStartingEventArgs;
using CoreWebView2NewWindowRequestedEventArgs = Microsoft.Web.WebView2.Core.CoreWebView2NewWindowRequestedEventArgs;
using CoreWebView2ServerCertificateErrorDetectedEventArgs = Microsoft.Web.WebView2.Core.CoreWebView2ServerCertificateErrorDetectedEventArgs;
using CoreWebView2WebErrorStatus = Microsoft.Web.WebView2.Core.CoreWebView2WebErrorStatus;
using CoreWebView2WebMessageReceivedEventArgs = Microsoft.Web.WebView2.Core.CoreWebView2WebMessageReceivedEventArgs;
using IHybridWebView = Zenmetix.Vision.Model.Interfaces.IHybridWebView;

namespace Zenmetix.Vision.Model.Platforms.Windows.Handlers
{
    /// <summary>
    /// Most members check CoreWebView2 for null, because the native core only exists after
    /// EnsureCoreWebView2Async completes and the CoreWebView2Initialized event has fired.
    /// </summary>
    public class HybridWebViewHandler : ViewHandler<IHybridWebView, WebView2>
    {
        /// <summary>
        /// Extends the base ViewMapper with one entry, so a change of IsZoomEnabled on the virtual
        /// view reaches MapIsZoomEnabled; all other properties use the base mappings.
        /// </summary>
        public static readonly PropertyMapper<IHybridWebView, HybridWebViewHandler> HybridWebViewMapper = new(ViewMapper)
        {
            [nameof(IHybridWebView.IsZoomEnabled)] = MapIsZoomEnabled,
        };

        // Prefix of the web message that carries the zoom scale reported by the page script.
        private const string ZoomMessagePrefix = "__zenmetix_zoom:";

        /// <summary>
        /// Static and shared by every handler instance: each constructor overwrites it with the
        /// current context, which may be null, and CreatePlatformView only fills it while it is
        /// still null. LoadSource retries and script requests are posted through it.
        /// </summary>
        private static SynchronizationContext? sync;

        // Id of the zoom tracker script once it has been registered with the WebView2 instance.
        private string? _zoomScriptId;
        /// <summary>
        /// Held so DisconnectHandler can unsubscribe; null means "not subscribed", which
        /// ConnectHandler uses to avoid subscribing twice.
        /// </summary>
        private Zenmetix.Vision.Model.Messaging.SubscriptionKey<Zenmetix.Vision.Model.Messaging.Messages.RefreshVisuPreviewsMessage>? _refreshPreviewSub;
        /// <summary>
        /// Same rule as the refresh subscription: set once in ConnectHandler, cleared in
        /// DisconnectHandler.
        /// </summary>
        private Zenmetix.Vision.Model.Messaging.SubscriptionKey<Zenmetix.Vision.Model.Messaging.Messages.QuickCaptureIfMissingMessage>? _quickCaptureSub;

        // Scripts requested before CoreWebView2 was available; run once it is initialised.
        private readonly ConcurrentQueue<EvaluateJavaScriptAsyncRequest> _pendingScripts = new();

        /// <summary>
        /// Static so the static LoadSource path can log too; the logger is resolved on every call,
        /// and any exception is swallowed so logging can never interrupt the handler.
        /// </summary>
        private static void LogDebug(string message)
        {
            try
            {
                var logger = ServiceHelper.GetService<ILogger<HybridWebViewHandler>>();
                logger?.LogDebug(message);
            }
            catch { /* service container not initialised (early startup) – ignore */ }
        }

        /// <summary>
        /// The exception may be null for conditions that are reported without one, such as a
        /// missing CoreWebView2.
        /// </summary>
        private static void LogError(Exception? exception, string message)
        {
            try
            {
                var logger = ServiceHelper.GetService<ILogger<HybridWebViewHandler>>();
                logger?.LogError(exception, message);
            }
            catch { /* service container not initialised (early startup) – ignore */ }
        }

        /// <summary>
        /// Passing the custom mapper makes the IsZoomEnabled mapping active for this handler.
        /// </summary>
        public HybridWebViewHandler() : base(HybridWebViewMapper)
        {
            sync = SynchronizationContext.Current;
        }

        // Zoom is only applied through the zoom tracker script (zoom enabled), and to prevent the
        // browser's own zoom from stacking on top of it the native control is switched off as well,
        // independently of the zoom setting.
        private static void MapIsZoomEnabled(HybridWebViewHandler handler, IHybridWebView view)
        {
            handler.ApplyZoomSettings(view.IsZoomEnabled);
        }

        /// <summary>
        /// Does nothing until the core exists, which is harmless because
        /// WebView_CoreWebView2Initialized calls it again with the current setting. The script
        /// update is started without awaiting it.
        /// </summary>
        private void ApplyZoomSettings(bool isZoomEnabled)
        {
            var core = PlatformView?.CoreWebView2;
            if (core is null)
            {
                return;
            }

            core.Settings.IsZoomControlEnabled = false;
            core.Settings.IsPinchZoomEnabled = false;

            _ = UpdateZoomScriptAsync(core, isZoomEnabled);
        }

        /// <summary>
        /// Keeps exactly one zoom script registered for future documents: the previous registration
        /// is removed before the new one is added.
        /// </summary>
        private async Task UpdateZoomScriptAsync(CoreWebView2 core, bool isZoomEnabled)
        {
            var script = ZoomInputScript.Build(isZoomEnabled);

            try
            {
                if (_zoomScriptId is not null)
                {
                    // The id is cleared before removal, so a failing
                    // RemoveScriptToExecuteOnDocumentCreated call never leaves a stale id behind
                    // to be removed again.
                    var scriptId = _zoomScriptId;
                    _zoomScriptId = null;
                    core.RemoveScriptToExecuteOnDocumentCreated(scriptId);
                }

                // Stored so the next settings change can remove this registration; if any step
                // throws, the field stays null and only the later page-load path applies zoom.
                _zoomScriptId = await core.AddScriptToExecuteOnDocumentCreatedAsync(script);

                // Apply it to the page that is already loaded too, since it won't run retroactively.
                await core.ExecuteScriptAsync(script);
            }
            catch { /* WebView2 not ready – page load retries */ }
        }

        /// <summary>
        /// Resets the page zoom to 1 only while zoom is enabled, by calling the function the zoom
        /// script defines on the page.
        /// </summary>
        private void OnRequestZoomReset(object? sender, EventArgs e)
        {
            if (VirtualView?.IsZoomEnabled != true)
            {
                return;
            }

            var core = PlatformView?.CoreWebView2;
            if (core is null)
            {
                return;
            }

            // The typeof guard makes this a no-op on pages where the zoom script is not installed;
            // the task is not awaited, so the catch only covers synchronous failures.
            try { core.ExecuteScriptAsync("if(typeof window.__zenmetixSetZoom==='function')window.__zenmetixSetZoom(1);"); } catch { }
        }

        /// <summary>
        /// Uses attempt 0, so LoadSource takes the event's source as given instead of re-reading it
        /// from the view.
        /// </summary>
        private void OnWebSourceChanged(object? sender, Zenmetix.Vision.Model.Controls.Events.SourceChangedEventArgs e)
        {
            LoadSource(e.Source, PlatformView, VirtualView?.CookieContainer, VirtualView);
        }

        /// <summary>
        /// Only events of the WinUI control are attached here; events of the core are attached in
        /// WebView_CoreWebView2Initialized, because the core does not exist yet.
        /// </summary>
        protected override WebView2 CreatePlatformView()
        {
            if (sync is null)
                sync = SynchronizationContext.Current;

            var wv = new WebView2();
            wv.NavigationCompleted += WebView_NavigationCompleted;
            wv.CoreWebView2Initialized += WebView_CoreWebView2Initialized;
            return wv;
        }

        /// <summary>
        /// An initialisation exception is only logged; as long as a core is present, setup
        /// continues.
        /// </summary>
        private void WebView_CoreWebView2Initialized(WebView2 sender, CoreWebView2InitializedEventArgs args)
        {
            if (args.Exception is not null)
            {
                LogError(args.Exception, "WebView2: CoreWebView2 initialisation reported an exception.");
            }

            if (sender?.CoreWebView2 is null)
            {
                LogError(null, "WebView2: CoreWebView2Initialized raised but CoreWebView2 is null.");
                return;
            }

            // Scripts queued by VirtualView_RequestEvaluateJavaScript while the core was missing
            // run first, in the order they were requested.
            FlushPendingScripts(sender);

            sender.CoreWebView2.NewWindowRequested += CoreWebView2_NewWindowRequested;
            sender.CoreWebView2.NavigationStarting += CoreWebView2_NavigationStarting;
            sender.CoreWebView2.WebMessageReceived += CoreWebView2_WebMessageReceived;

            sender.CoreWebView2.ServerCertificateErrorDetected += CoreWebView2_ServerCertificateErrorDetected;

            // Zoom is handled by the page script; the native zoom controls are switched off.
            ApplyZoomSettings(VirtualView?.IsZoomEnabled ?? false);

            // Track in-flight network activity (fetch / XMLHttpRequest) on the page itself so that the
            // wait loop can detect "the visualisation is idle" even after the 'load' event fired.
            try
            {
                // Registered for every future document only, not the current one. A guard flag
                // keeps it from wrapping twice. fetch increments the pending counter on start and
                // decrements it when the promise settles or throws; XMLHttpRequest does the same
                // on loadstart and loadend. Every change stamps the last-activity time that
                // WaitForPageReadyAsync reads.
                _ = sender.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(@"
(function () {
    if (window.__zenmetixReadyInstalled) return;
    window.__zenmetixReadyInstalled = true;
    window.__zenmetixNetworkPending = 0;
    window.__zenmetixLastNetworkActivity = Date.now();

    var touch = function () { window.__zenmetixLastNetworkActivity = Date.now(); };

    if (typeof window.fetch === 'function') {
        var origFetch = window.fetch;
        window.fetch = function () {
            window.__zenmetixNetworkPending++;
            touch();
            var settle = function () { window.__zenmetixNetworkPending--; touch(); };
            try {
                return origFetch.apply(this, arguments).then(
                    function (r) { settle(); return r; },
                    function (e) { settle(); throw e; }
                );
            } catch (err) { settle(); throw err; }
        };
    }

    if (window.XMLHttpRequest && XMLHttpRequest.prototype) {
        var origOpen = XMLHttpRequest.prototype.open;
        XMLHttpRequest.prototype.open = function () {
            try {
                this.addEventListener('loadstart', function () { window.__zenmetixNetworkPending++; touch(); });
                this.addEventListener('loadend',   function () { window.__zenmetixNetworkPending--; touch(); });
            } catch (err) { }
            return origOpen.apply(this, arguments);
        };
    }
})();
");
            }
            catch { /* best-effort – the readiness check still has the navigation delay + timeout */ }
        }

        /// <summary>
        /// The deferral keeps WebView2 waiting for the decision while the trust check runs
        /// asynchronously; this handler itself returns at once.
        /// </summary>
        private void CoreWebView2_ServerCertificateErrorDetected(Microsoft.Web.WebView2.Core.CoreWebView2 sender, CoreWebView2ServerCertificateErrorDetectedEventArgs args)
        {
            var deferral = args.GetDeferral();
            _ = HandleServerCertificateErrorAsync(args, deferral);
        }

        /// <summary>
        /// Ends in Cancel whenever a service is missing, the fingerprint is empty or anything
        /// throws; only a positive trust check gives AlwaysAllow, which WebView2 remembers until
        /// ClearServerCertificateErrorActionsAsync runs (see the remove-certificates action in
        /// ConnectHandler).
        /// </summary>
        private async Task HandleServerCertificateErrorAsync(CoreWebView2ServerCertificateErrorDetectedEventArgs args, global::Windows.Foundation.Deferral deferral)
        {
            try
            {
                var visuService = VirtualView?.VisuService;
                var certStore = MauiContext?.Services.GetService<Zenmetix.Vision.Model.Security.ICertificateStore>();
                var trustService = MauiContext?.Services.GetService<Zenmetix.Vision.Model.Security.ICertificateTrustService>();

                if (visuService is null || certStore is null || trustService is null)
                {
                    args.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
                    return;
                }

                var uriString = args.RequestUri;
                var hostKey = uriString ?? string.Empty;
                if (!string.IsNullOrEmpty(uriString) && Uri.TryCreate(uriString, UriKind.Absolute, out var dUri)) hostKey = dUri.Host;

                var thumbprint = certStore.GetFingerPrint(args.ServerCertificate);
                if (string.IsNullOrEmpty(thumbprint))
                {
                    args.Action = CoreWebView2ServerCertificateErrorAction.Cancel;
                    return;
                }

                // The trust service decides on the host key and fingerprint pair; its answer maps
                // directly to AlwaysAllow or Cancel.
                var trusted = await trustService.ValidateAsync(hostKey, thumbprint);
                args.Action = trusted ? CoreWebView2ServerCertificateErrorAction.AlwaysAllow : CoreWebView2ServerCertificateErrorAction.Cancel;
            }
            catch
            {
                try { args.Action = CoreWebView2ServerCertificateErrorAction.Cancel; } catch { }
            }
            finally
            {
                // Completing the deferral in finally covers the early returns and the failure path
                // too; without it the navigation would stay pending.
                try { deferral.Complete(); } catch { }
            }
        }

        private void CoreWebView2_WebMessageReceived(CoreWebView2 sender, CoreWebView2WebMessageReceivedEventArgs args)
        {
            HandleWebMessage(args, sender);
        }

        /// <summary>
        /// Only two messages are recognised: the Escape marker and the zoom prefix; anything else
        /// is ignored, and every exception is swallowed.
        /// </summary>
        private void HandleWebMessage(CoreWebView2WebMessageReceivedEventArgs args, CoreWebView2 core)
        {
            try
            {
                // TryGetWebMessageAsString throws an ArgumentException for non-string messages (e.g.
                // the invokeCSharpAction object). In that case the raw JSON text is searched instead,
                // so both Escape paths reach the Contains check below.
                string? msg;
                try { msg = args.TryGetWebMessageAsString(); } catch (ArgumentException) { msg = args.WebMessageAsJson; }
                if (string.IsNullOrEmpty(msg))
                {
                    return;
                }

                // Escape key reported by the page script.
                if (msg!.Contains("__zenmetix_esc"))
                {
                    ServiceHelper.GetService<IMessageHub>()?.Publish(new ExitFullScreenRequestedMessage());
                    return;
                }

                // Zoom scale reported by the page script whenever the content zoom changes.
                var index = msg.IndexOf(ZoomMessagePrefix, StringComparison.Ordinal);
                if (index >= 0)
                {
                    // Everything after the prefix is the number. TrimEnd strips the closing quote
                    // that remains when the message arrived through WebMessageAsJson as a JSON
                    // string. Example: "\"__zenmetix_zoom:1.25\"" → "1.25" → scale 1.25.
                    var payload = msg.Substring(index + ZoomMessagePrefix.Length).TrimEnd('"');
                    // The invariant culture makes "1.25" parse the same way under any UI locale;
                    // an unparsable payload leaves the scale unchanged, and no lower bound is
                    // applied on this path.
                    if (double.TryParse(payload, NumberStyles.Float, CultureInfo.InvariantCulture, out var scale))
                    {
                        ApplyPageScale(core, scale);
                    }
                }
            }
            catch { }
        }

        // Re-applies the zoom level last reported by the page script (at least 100 %).
        private async Task SyncPageScaleAsync(CoreWebView2 core)
        {
            try
            {
                // ExecuteScriptAsync returns JSON text: a number comes back as "1.5", an undefined
                // variable as "null", which fails parsing.
                var result = await core.ExecuteScriptAsync("window.__zenmetixZoom");
                // Falls back to 1 when parsing fails or the value is below 1: "null" → 1, "0.8" →
                // 1, "1.5" → 1.5.
                var scale = double.TryParse(result, NumberStyles.Float, CultureInfo.InvariantCulture, out var zoom) && zoom >= 1d ? zoom : 1d;
                ApplyPageScale(core, scale);
            }
            catch { }
        }

        // Applies the zoom level reported by the page script.
        private void ApplyPageScale(CoreWebView2 core, double scale)
        {
            // Started without awaiting, so message handling is not held up by the DevTools call.
            _ = ApplyPageScaleAsync(core, scale);
        }

        private async Task ApplyPageScaleAsync(CoreWebView2 core, double scale)
        {
            try
            {
                // Invariant formatting keeps a dot as the decimal separator: 1.25 →
                // {"pageScaleFactor":1.25}.
                var json = string.Concat("{\"pageScaleFactor\":", scale.ToString(CultureInfo.InvariantCulture), "}");
                var result = await core.CallDevToolsProtocolMethodAsync("Emulation.setPageScaleFactor", json);
                // A successful DevTools call answers "{}"; any other answer is logged together
                // with the view identifier.
                if (result != "{}")
                    LogError(null, $"WebView2: setting the page scale of {VirtualView?.Identifier} answered {result}");
            }
            catch (Exception ex)
            {
                LogError(ex, "WebView2: unable to set the page scale");
            }
        }

        /// <summary>
        /// An empty URI lets the navigation go ahead untouched.
        /// </summary>
        private void CoreWebView2_NavigationStarting(CoreWebView2 sender, CoreWebView2NavigationStartingEventArgs args)
        {
            var destUrl = args.Uri;
            if (string.IsNullOrEmpty(destUrl))
            {
                return;
            }

            try
            {
                // Route nxaweb:// URLs from the page to the app's URL handler
                if (Uri.TryCreate(destUrl, UriKind.Absolute, out var uri) &&
                    string.Equals(uri.Scheme, "nxaweb", StringComparison.OrdinalIgnoreCase))
                {
                    // Cancel the navigation; the URL is handled by the app.
                    args.Cancel = true;
                    // The full URL is parsed into a payload for the app; when there is no handler
                    // service, the navigation is still cancelled and nothing else happens.
                    var payload = Zenmetix.Vision.Model.Web.WebViewPayloadParser.Parse(destUrl);
                    VirtualView?.HandleUrlService?.UrlReceived(payload);
                    return;
                }

                // Checked only for non-nxaweb URLs; the view then decides how to show the login
                // page.
                if (IsUnrequestedLoginNavigation(sender, destUrl))
                {
                    args.Cancel = true;
                    VirtualView?.RaiseLoginPageRequestedMessage();
                }
            }
            catch (Exception ex)
            {
                LogError(ex, "WebView2: unable to route URL on navigation start");
            }
        }

        /// <summary>
        /// True only when all three hold: the target is a login URL, it is not the source the view
        /// asked for, and the current page is not already a login page. Example: on a visualisation
        /// page, a redirect to ".../login.html" that was not requested → true; login page to login
        /// page → false.
        /// </summary>
        private bool IsUnrequestedLoginNavigation(CoreWebView2 core, string? url)
        {
            if (!IsLoginUrl(url))
            {
                return false;
            }

            if (VirtualView?.Source is UrlWebViewSource requested && Zenmetix.Vision.Model.Web.UrlUtility.IsSameUrl(requested.Url, url))
            {
                return false;
            }

            return !IsLoginUrl(core.Source);
        }

        /// <summary>
        /// Case-insensitive substring match on either marker; null or empty is never a login URL.
        /// </summary>
        private static bool IsLoginUrl(string? url)
        {
            return !string.IsNullOrEmpty(url) &&
                   (url.Contains("login.html", StringComparison.OrdinalIgnoreCase) ||
                    url.Contains("stop_reason=LogoutByUser", StringComparison.OrdinalIgnoreCase));
        }

        private void CoreWebView2_NewWindowRequested(CoreWebView2 sender, CoreWebView2NewWindowRequestedEventArgs args)
        {
            // No new browser window is opened; the requested URL is routed to the app's URL handler instead.
            args.Handled = true;

            // Handled is set before this block, so even when parsing fails no window is opened.
            try
            {
                var destUrl = args.Uri;
                if (string.IsNullOrEmpty(destUrl))
                {
                    return;
                }

                var payload = Zenmetix.Vision.Model.Web.WebViewPayloadParser.Parse(destUrl);
                VirtualView?.HandleUrlService?.UrlReceived(payload);
            }
            catch (Exception ex)
            {
                LogError(ex, "WebView2: unable to route URL for new window request");
            }
        }

        /// <summary>
        /// Returns early once the handler is disconnected. Logging is limited to real pages, the
        /// loaded message is only published on success, and the preview capture runs after every
        /// completed navigation, failed ones included.
        /// </summary>
        private void WebView_NavigationCompleted(WebView2 sender, CoreWebView2NavigationCompletedEventArgs args)
        {
            if (PlatformView is null || VirtualView is null)
            {
                return;
            }

            // Only real pages are logged; a cancelled navigation is not an error.
            var completedUrl = sender.Source?.ToString();
            if (Zenmetix.Vision.Model.Web.UrlUtility.IsRealPage(completedUrl))
            {
                if (args.IsSuccess)
                {
                    LogDebug($"WebView2: loaded {Zenmetix.Vision.Model.Logging.LogSanitizer.Url(completedUrl)}");
                }
                else if (args.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
                {
                    LogDebug($"WebView2: loading {Zenmetix.Vision.Model.Logging.LogSanitizer.Url(completedUrl)} was cancelled");
                }
                else
                {
                    LogError(null, $"WebView2: failed to load {Zenmetix.Vision.Model.Logging.LogSanitizer.Url(completedUrl)}, status={args.WebErrorStatus}");
                }
            }

            if (args.IsSuccess)
            {
                // Published for any successful navigation, not only for URLs that pass the
                // real-page check above.
                VirtualView.MessageHub?.Publish(new Zenmetix.Vision.Model.Messaging.Messages.VisualisationLoadedMessage(VirtualView.Identifier, completedUrl));
            }

            if (PlatformView.CoreWebView2 is null)
            {
                LogError(null, "WebView2: navigation completed but CoreWebView2 is null, skipping script injection.");
            }
            else
            {
                // The fit script and window.open shim only go to pages selected by
                // VisuFitTargeting; the Escape listener and wheel call below go to every page.
                // Each script has its own guard flag, so injecting it again into the same document
                // does nothing.
                if (Zenmetix.Vision.Model.Web.VisuFitTargeting.ShouldInject(completedUrl))
                {
                    // Fit the visualisation to the view.
                    PlatformView.EvaluateJavaScript(new EvaluateJavaScriptAsyncRequest(Zenmetix.Vision.Model.Web.VisuFitScript.Script));

                    // Wrap window.open so callers always get a window-like object back, even when
                    // no new window is opened.
                    PlatformView.EvaluateJavaScript(new EvaluateJavaScriptAsyncRequest("(function(){try{if(window.__zenmetixOpenShim)return;window.__zenmetixOpenShim=true;var nativeOpen=window.open.bind(window);window.open=function(url,target,features){try{nativeOpen(url,target,features);}catch(e){}return{closed:false,close:function(){},focus:function(){},blur:function(){},opener:null,document:null,location:{href:url||'',replace:function(){},assign:function(){}}};};}catch(e){}})();"));
                }

                // Report the Escape key back to the app, through chrome.webview (parsed in
                // HandleWebMessage) or through the invokeCSharpAction bridge as a fallback.
                PlatformView.EvaluateJavaScript(new EvaluateJavaScriptAsyncRequest(@"
(function () {
    if (window.__zenmetixEscListenerInstalled) return;
    window.__zenmetixEscListenerInstalled = true;
    document.addEventListener('keydown', function (e) {
        if (e.key === 'Escape' || e.keyCode === 27) {
            try {
                if (window.chrome && window.chrome.webview && typeof window.chrome.webview.postMessage === 'function') {
                    window.chrome.webview.postMessage('__zenmetix_esc');
                    return;
                }
            } catch (err) { }
            try {
                if (typeof invokeCSharpAction === 'function') {
                    invokeCSharpAction({ __zenmetix_esc: true });
                }
            } catch (err) { }
        }
    }, true);
})();
"));

                // Install the page script's wheel handling if it is available.
                PlatformView.EvaluateJavaScript(new EvaluateJavaScriptAsyncRequest("if(typeof window.__zenmetixInstallWheel==='function')window.__zenmetixInstallWheel();"));

                // Restores the zoom the page script reports for the new document, since a
                // navigation starts with its own page scale.
                _ = SyncPageScaleAsync(PlatformView.CoreWebView2);
            }

            // Waits for page readiness before capturing; runs whether or not the core scripts were
            // injected.
            _ = CaptureAndStorePreviewAsync(sender, VirtualView.Identifier);
        }

        /// <summary>
        /// Waits 500 ms, then polls every 250 ms until the page is ready or maxTotalMs has passed
        /// since the start (the first delay counts). A final 400 ms settle delay follows, so 10000
        /// ms means about 10.65 s at most, plus script time.
        /// </summary>
        private static async Task WaitForPageReadyAsync(WebView2 webView, int maxTotalMs)
        {
            var started = DateTime.UtcNow;
            await Task.Delay(500);

            while ((DateTime.UtcNow - started).TotalMilliseconds < maxTotalMs)
            {
                if (webView.CoreWebView2 is null)
                {
                    // Core gone means the view was torn down; return at once, skipping the settle
                    // delay.
                    return;
                }

                var ready = false;
                // -1 stays only when the result has no "pending" property. If the tracker script
                // is absent, the script reads pending 0 and idle 0, so the loop only ends at
                // maxTotalMs.
                var pending = -1;
                var idleMs = 0d;
                try
                {
                    // The script returns a JSON string that itself holds JSON, so it is decoded
                    // twice: first to the inner text, then parsed as an object.
                    var result = await webView.CoreWebView2.ExecuteScriptAsync("JSON.stringify({  ready: document.readyState === 'complete',  pending: (window.__zenmetixNetworkPending | 0),  idle: Date.now() - (window.__zenmetixLastNetworkActivity || Date.now())})");
                    if (!string.IsNullOrEmpty(result))
                    {
                        var json = JsonSerializer.Deserialize<string>(result);
                        if (!string.IsNullOrEmpty(json))
                        {
                            using var doc = JsonDocument.Parse(json);
                            var root = doc.RootElement;
                            ready = root.TryGetProperty("ready", out var readyElement) && readyElement.GetBoolean();
                            pending = root.TryGetProperty("pending", out var pendingElement) ? pendingElement.GetInt32() : -1;
                            idleMs = root.TryGetProperty("idle", out var idleElement) ? idleElement.GetDouble() : 0d;
                        }
                    }
                }
                catch { }

                // Example: ready true, pending 0, idle 2000 → stop; idle 800 → keep polling;
                // pending 2 → keep polling; ready false → keep polling.
                if (ready && pending <= 0 && (pending == -1 || idleMs >= 1500))
                {
                    break;
                }

                await Task.Delay(250);
            }

            // Runs after a timeout too, giving the last paint time to settle before capture.
            await Task.Delay(400);
        }

        // Returns true when the visualisation page has a non-empty CSS filter (usually "blur(...)")
        // applied to its body, which visu uses as the "waiting for something" indicator.
        private static async Task<bool> IsVisuBlurredAsync(WebView2 webView)
        {
            try
            {
                // The result is a JSON string: "''" decodes to empty, so a body without a filter
                // counts as not blurred.
                var result = await webView.CoreWebView2.ExecuteScriptAsync("(document.body && document.body.style && document.body.style.filter) || ''");
                var filter = result != null ? JsonSerializer.Deserialize<string>(result) ?? "" : "";
                // Only filters containing "blur" count: "grayscale(1)" → false. Any failure, such
                // as a missing core, also gives false, so capture proceeds.
                return filter.Contains("blur");
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Any failure is swallowed and the existing preview stays as it is. waitForReady false
        /// skips the readiness wait, as the quick capture does.
        /// </summary>
        private async Task CaptureAndStorePreviewAsync(WebView2 webView, Zenmetix.Vision.Model.Constants.VisualisationWindowIdentifier identifier, bool waitForReady = true)
        {
            try
            {
                // Wait for the visualisation to finish loading so the captured image isn't the
                // initial loading screen.
                if (waitForReady)
                {
                    await WaitForPageReadyAsync(webView, maxTotalMs: 10000);
                }

                // If the visualisation is showing its blur overlay ("waiting for something"), leave the
                // existing preview image untouched.
                if (webView.CoreWebView2 is null || await IsVisuBlurredAsync(webView))
                {
                    return;
                }

                // Capture in-memory so no file is left behind.
                using var ms = new global::Windows.Storage.Streams.InMemoryRandomAccessStream();
                // The PNG is written into the in-memory stream, so no temporary file is involved.
                await webView.CoreWebView2.CapturePreviewAsync(CoreWebView2CapturePreviewImageFormat.Png, ms);

                // The whole stream, from position 0 to its Size, is copied into a byte array, so
                // the preview stays valid after the stream is disposed.
                ms.Seek(0);
                uint size = (uint)ms.Size;
                using var reader = new global::Windows.Storage.Streams.DataReader(ms.GetInputStreamAt(0));
                await reader.LoadAsync(size);
                var bytes = new byte[size];
                reader.ReadBytes(bytes);

                // The image is captured before the entry is looked up, so a missing service or
                // entry simply discards it.
                var services = MauiContext?.Services;
                var viewMenuService = services?.GetService<IViewMenuEntryService>();
                if (viewMenuService == null)
                {
                    return;
                }

                VisualisationViewEntry? entry = null;
                foreach (var v in viewMenuService.ViewMenuEntries)
                {
                    if (v.Identifier == identifier)
                    {
                        entry = v;
                        break;
                    }
                }

                if (entry == null)
                {
                    return;
                }

                // Previews are only kept for enabled entries; the main entry always gets one.
                if (entry.Identifier != VisualisationWindowIdentifier.Main && !entry.IsEnabled)
                {
                    return;
                }

                // The factory creates a new MemoryStream over the same bytes on every call, so the
                // image source can be opened more than once.
                entry.PreviewImage = ImageSource.FromStream(() => new MemoryStream(bytes));
            }
            catch { }
        }

        /// <summary>
        /// base.ConnectHandler runs first so VirtualView and PlatformView are set. The initial
        /// source is loaded, and events, action delegates, cache registration and hub subscriptions
        /// are set up; DisconnectHandler undoes each one.
        /// </summary>
        protected override void ConnectHandler(WebView2 platformView)
        {
            base.ConnectHandler(platformView);

            if (VirtualView.Source != null)
            {
                LoadSource(VirtualView.Source, PlatformView, VirtualView.CookieContainer, VirtualView);
            }

            VirtualView.SourceChanged += OnWebSourceChanged;
            VirtualView.RequestEvaluateJavaScript += VirtualView_RequestEvaluateJavaScript;
            VirtualView.RequestZoomReset += OnRequestZoomReset;
            // Clears the remembered certificate decisions, so the next certificate error runs the
            // trust check again; does nothing before the core exists.
            VirtualView.SetRemoveCertificatesAction(async () =>
            {
                try
                {
                    var core = platformView.CoreWebView2;
                    if (core is not null)
                    {
                        await core.ClearServerCertificateErrorActionsAsync();
                    }
                }
                catch { }
            });
            // Both actions do nothing while the core is null; clearing browsing data is started
            // without awaiting it.
            VirtualView.SetReloadAction(() => platformView.CoreWebView2?.Reload());
            VirtualView.SetClearCacheAction(() => _ = platformView.CoreWebView2?.Profile.ClearBrowsingDataAsync());

            // Register the native WebView with the web cache service.
            MauiContext?.Services.GetService<IWebCacheService>()?.RegisterNativeWebView(platformView);

            var hub = ServiceHelper.GetService<IMessageHub>();
            // The null checks stop a repeated ConnectHandler from subscribing twice before
            // DisconnectHandler has cleared the keys.
            if (hub != null && _refreshPreviewSub == null)
            {
                _refreshPreviewSub = hub.Subscribe<RefreshVisuPreviewsMessage>(OnRefreshPreviewRequested);
            }
            if (hub != null && _quickCaptureSub == null)
            {
                _quickCaptureSub = hub.Subscribe<QuickCaptureIfMissingMessage>(OnQuickCaptureRequested);
            }
        }

        /// <summary>
        /// Captures at once, without waiting, and only when this view's entry exists and has no
        /// preview yet. A failing PlatformView read is treated as "no view".
        /// </summary>
        private void OnQuickCaptureRequested(QuickCaptureIfMissingMessage msg)
        {
            WebView2? pv;
            try { pv = PlatformView; } catch { return; }
            if (pv == null || VirtualView == null) return;
            if (VirtualView.Source == null) return;

            var services = MauiContext?.Services;
            var viewMenuService = services?.GetService<IViewMenuEntryService>();
            if (viewMenuService == null) return;
            VisualisationViewEntry? entry = null;
            foreach (var v in viewMenuService.ViewMenuEntries)
            {
                if (v.Identifier == VirtualView.Identifier) { entry = v; break; }
            }
            if (entry == null || entry.PreviewImage != null) return;

            _ = CaptureAndStorePreviewAsync(pv, VirtualView.Identifier, waitForReady: false);
        }

        /// <summary>
        /// Unlike the quick capture, this waits for readiness and replaces an existing preview for
        /// any view that has a source.
        /// </summary>
        private void OnRefreshPreviewRequested(RefreshVisuPreviewsMessage msg)
        {
            WebView2? pv;
            try { pv = PlatformView; } catch { return; }
            if (pv == null || VirtualView == null) return;
            if (VirtualView.Source == null) return;

            _ = CaptureAndStorePreviewAsync(pv, VirtualView.Identifier);
        }

        /// <summary>
        /// The request is posted to the synchronization context before the core is touched; when no
        /// context was captured, the request is dropped.
        /// </summary>
        private void VirtualView_RequestEvaluateJavaScript(object? sender, EvaluateJavaScriptAsyncRequest e)
        {
            WebView2? pv;
            try { pv = PlatformView; } catch { return; }
            if (pv == null) return;
            var syncCtx = sync;
            if (syncCtx == null) return;

            syncCtx.Post(_ =>
            {
                if (pv.CoreWebView2 is null)
                {
                    // The core is checked at the time the post runs, so a script arriving before
                    // initialisation waits in the queue until FlushPendingScripts.
                    _pendingScripts.Enqueue(e);
                    return;
                }
                try { pv.EvaluateJavaScript(e); } catch { }
            }, null);
        }

        /// <summary>
        /// Drains in FIFO order; a failing script is skipped without stopping the ones after it.
        /// </summary>
        private void FlushPendingScripts(WebView2 control)
        {
            while (_pendingScripts.TryDequeue(out var pending))
            {
                try { control.EvaluateJavaScript(pending); } catch { }
            }
        }

        /// <summary>
        /// Every step has its own try, so one failure cannot stop the rest. Native and core events
        /// are removed before base.DisconnectHandler; virtual view events and Cleanup come after
        /// it. Clearing the subscription keys lets a later ConnectHandler subscribe again.
        /// </summary>
        protected override void DisconnectHandler(WebView2 platformView)
        {
            try
            {
                if (platformView != null)
                {
                    try { platformView.NavigationCompleted -= WebView_NavigationCompleted; } catch { }
                    try { platformView.CoreWebView2Initialized -= WebView_CoreWebView2Initialized; } catch { }
                    try
                    {
                        var core = platformView.CoreWebView2;
                        if (core != null)
                        {
                            core.NewWindowRequested -= CoreWebView2_NewWindowRequested;
                            core.NavigationStarting -= CoreWebView2_NavigationStarting;
                            core.WebMessageReceived -= CoreWebView2_WebMessageReceived;
                            core.ServerCertificateErrorDetected -= CoreWebView2_ServerCertificateErrorDetected;
                        }
                    }
                    catch { }
                    // Unregister the native WebView from the web cache service.
                    try
                    {
                        MauiContext?.Services.GetService<IWebCacheService>()?.UnregisterNativeWebView(platformView);
                    }
                    catch { }
                }

                if (_refreshPreviewSub != null)
                {
                    try { ServiceHelper.GetService<IMessageHub>()?.Unsubscribe(_refreshPreviewSub); } catch { }
                    _refreshPreviewSub = null;
                }
                if (_quickCaptureSub != null)
                {
                    try { ServiceHelper.GetService<IMessageHub>()?.Unsubscribe(_quickCaptureSub); } catch { }
                    _quickCaptureSub = null;
                }
            }
            catch { }

            try { base.DisconnectHandler(platformView); } catch { }

            try
            {
                if (VirtualView != null)
                {
                    VirtualView.SourceChanged -= OnWebSourceChanged;
                    VirtualView.RequestEvaluateJavaScript -= VirtualView_RequestEvaluateJavaScript;
                    VirtualView.RequestZoomReset -= OnRequestZoomReset;
                    VirtualView.Cleanup();
                }
            }
            catch { }
        }

        /// <summary>
        /// Static so it can be re-posted from a continuation without a handler instance. HTML is
        /// loaded with NavigateToString; a non-empty URL is loaded after a same-URL check and a
        /// cookie copy; other source types and empty URLs are ignored.
        /// </summary>
        private static void LoadSource(WebViewSource? source, WebView2 control, CookieContainer? cookies, IHybridWebView? virtualView = null, int attempt = 0)
        {
            try
            {
                if (attempt > 0 && virtualView is not null)
                {
                    // Re-read the current source/cookies on retries, they may have changed meanwhile.
                    try
                    {
                        // A null value on the view keeps the one passed in, so a retry never loses
                        // its source or cookies.
                        source = virtualView.Source ?? source;
                        cookies = virtualView.CookieContainer ?? cookies;
                    }
                    catch { }
                }

                if (control.CoreWebView2 == null)
                {
                    // The core is created lazily. Once it is created, loading is retried on the UI
                    // context with attempt+1, so the retry reads the latest source and cookies from
                    // the view; a failed creation is not retried until the source changes again.
                    control.EnsureCoreWebView2Async().AsTask().ContinueWith(t =>
                    {
                        if (t.IsFaulted)
                        {
                            LogError(t.Exception, "WebView2: EnsureCoreWebView2Async failed.");
                            return;
                        }

                        if (sync is null)
                        {
                            LogError(null, "WebView2: no synchronization context, source is not loaded.");
                            return;
                        }

                        // The continuation may run off the UI thread, so the retry is posted back
                        // through the shared context.
                        sync.Post(_ => LoadSource(source, control, cookies, virtualView, attempt + 1), null);
                    });
                }
                else
                {
                    if (source is HtmlWebViewSource htmlWebViewSource)
                    {
                        // No same-content check here: setting HTML always reloads the page.
                        control.CoreWebView2.NavigateToString(htmlWebViewSource.Html);
                    }
                    else if (source is UrlWebViewSource urlWebViewSource && !string.IsNullOrEmpty(urlWebViewSource.Url))
                    {
                        // Already at this URL – re-navigating would restart the load.
                        if (IsAlreadyAt(control, urlWebViewSource.Url))
                        {
                            return;
                        }

                        if (Zenmetix.Vision.Model.Web.UrlUtility.IsRealPage(urlWebViewSource.Url))
                        {
                            LogDebug($"WebView2: loading {Zenmetix.Vision.Model.Logging.LogSanitizer.Url(urlWebViewSource.Url)}");
                        }
                        // Cookies are copied before Navigate so the first request already carries
                        // them.
                        SyncCookiesToWebView2(control.CoreWebView2, cookies, urlWebViewSource.Url);
                        control.CoreWebView2.Navigate(urlWebViewSource.Url);
                    }
                }
            }
            catch (Exception ex)
            {
                LogError(ex, "WebView2: unable to load source.");
            }
        }

        /// <summary>
        /// Any exception gives false, which lets the navigation go ahead.
        /// </summary>
        private static bool IsAlreadyAt(WebView2 control, string? url)
        {
            try
            {
                return Zenmetix.Vision.Model.Web.UrlUtility.IsSameUrl(control.CoreWebView2?.Source, url);
            }
            catch { return false; }
        }

        /// <summary>
        /// Copies the cookies the container would send to this URL into the WebView2 cookie
        /// manager, keeping name, value, domain, path, HttpOnly and Secure. A null container, an
        /// empty or non-absolute URL copies nothing; an exception stops the remaining cookies
        /// silently.
        /// </summary>
        private static void SyncCookiesToWebView2(CoreWebView2 core, CookieContainer? container, string url)
        {
            if (container == null || string.IsNullOrEmpty(url))
            {
                return;
            }

            if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
            {
                return;
            }

            try
            {
                foreach (System.Net.Cookie c in container.GetCookies(uri))
                {
                    var wvCookie = core.CookieManager.CreateCookie(c.Name, c.Value, c.Domain, c.Path);
                    wvCookie.IsHttpOnly = c.HttpOnly;
                    wvCookie.IsSecure = c.Secure;
                    // DateTime.MinValue marks a session cookie, so no expiry is set and WebView2
                    // keeps it as a session cookie too.
                    if (c.Expires != DateTime.MinValue)
                    {
                        // WebView2 expects seconds since the Unix epoch in UTC: an expiry 1000 s
                        // after the epoch → 1000.
                        wvCookie.Expires = (c.Expires.ToUniversalTime() - DateTime.UnixEpoch).TotalSeconds;
                    }
                    core.CookieManager.AddOrUpdateCookie(wvCookie);
                }
            }
            catch { }
        }
    }
}
