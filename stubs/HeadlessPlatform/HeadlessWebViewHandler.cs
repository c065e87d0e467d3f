// Stand-in for the Windows platform host's web view handler (WebView2) of the app's HybridWebView,
// for running the app headless. It loads what the view's Source names in a HeadlessBrowser, with
// the app's cookies copied in first, and reports navigation to the app's own code as the Windows
// handler does: links of the app's own scheme and new-window requests go to IHandleUrlService, an
// unrequested jump to the login page asks for a new login, a completed navigation publishes
// VisualisationLoadedMessage, certificate errors go through the app's trust service; the view's reload,
// clear-cache and remove-certificates actions act on the browser. Scripts are recorded, not run; their
// result is null.
using System.Net;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Maui.Handlers;
using Zenmetix.Vision.Model.Constants;
using Zenmetix.Vision.Model.Controls.Events;
using IHybridWebView = Zenmetix.Vision.Model.Interfaces.IHybridWebView;
using Zenmetix.Vision.Model.Logging;
using Zenmetix.Vision.Model.Messaging.Messages;
using Zenmetix.Vision.Model.Security;
using Zenmetix.Vision.Model.Services;
using Zenmetix.Vision.Model.Web;

namespace HeadlessPlatform;

public class HeadlessWebViewHandler : ViewHandler<IHybridWebView, HeadlessBrowser>
{
    public static readonly IPropertyMapper<IHybridWebView, HeadlessWebViewHandler> Mapper =
        new PropertyMapper<IHybridWebView, HeadlessWebViewHandler>(ViewMapper);

    public static readonly CommandMapper<IHybridWebView, HeadlessWebViewHandler> CommandMapper =
        new(ViewCommandMapper)
        {
            [nameof(IWebView.EvaluateJavaScriptAsync)] = MapEvaluateJavaScriptAsync,
        };

    public HeadlessWebViewHandler()
        : base(Mapper, CommandMapper)
    {
    }

    IHybridWebView? View => ((IElementHandler)this).VirtualView as IHybridWebView;

    ILogger Logger => MauiContext?.Services.GetService<ILogger<HeadlessWebViewHandler>>() ?? (ILogger)NullLogger.Instance;

    internal VisualisationWindowIdentifier Identifier => View?.Identifier ?? VisualisationWindowIdentifier.None;

    protected override HeadlessBrowser CreatePlatformView() => new(this);

    protected override void ConnectHandler(HeadlessBrowser platformView)
    {
        base.ConnectHandler(platformView);
        if (VirtualView.Source is not null)
            LoadSource(VirtualView.Source);
        VirtualView.SourceChanged += OnSourceChanged;
        VirtualView.RequestEvaluateJavaScript += OnRequestEvaluateJavaScript;
        VirtualView.SetRemoveCertificatesAction(HeadlessBrowser.ClearCertificateDecisions);
        VirtualView.SetReloadAction(platformView.Reload);
        VirtualView.SetClearCacheAction(HeadlessBrowser.ClearBrowsingData);
        MauiContext?.Services.GetService<IWebCacheService>()?.RegisterNativeWebView(platformView);
    }

    protected override void DisconnectHandler(HeadlessBrowser platformView)
    {
        platformView.Stop();
        try { MauiContext?.Services.GetService<IWebCacheService>()?.UnregisterNativeWebView(platformView); } catch { }
        var view = View;
        base.DisconnectHandler(platformView);
        if (view is not null)
        {
            view.SourceChanged -= OnSourceChanged;
            view.RequestEvaluateJavaScript -= OnRequestEvaluateJavaScript;
            view.Cleanup();
        }
    }

    void OnSourceChanged(object? sender, SourceChangedEventArgs e) => LoadSource(e.Source);

    void LoadSource(WebViewSource? source)
    {
        try
        {
            if (source is HtmlWebViewSource html)
            {
                PlatformView.NavigateToString(html.Html ?? string.Empty);
            }
            else if (source is UrlWebViewSource { Url: { Length: > 0 } url })
            {
                // Already there: navigating again would restart the load.
                if (PlatformView.Source is { } current && UrlUtility.IsSameUrl(current, url))
                    return;
                if (UrlUtility.IsRealPage(url))
                    Logger.LogDebug("WebView: loading {Url}", LogSanitizer.Url(url));
                // The first request already carries the app's session.
                CopyCookies(View?.CookieContainer, url);
                PlatformView.Navigate(url);
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "WebView: unable to load source.");
        }
    }

    static void CopyCookies(CookieContainer? container, string url)
    {
        if (container is null || !Uri.TryCreate(url, UriKind.Absolute, out var uri))
            return;
        foreach (Cookie cookie in container.GetCookies(uri))
        {
            try
            {
                HeadlessBrowser.Cookies.Add(new Cookie(cookie.Name, cookie.Value, cookie.Path, cookie.Domain)
                {
                    HttpOnly = cookie.HttpOnly,
                    Secure = cookie.Secure,
                    Expires = cookie.Expires,
                });
            }
            catch (CookieException)
            {
            }
        }
    }

    /// <summary>NavigationStarting: true cancels the navigation.</summary>
    internal bool OnNavigationStarting(string url)
    {
        var view = View;
        if (view is null || string.IsNullOrEmpty(url))
            return false;
        try
        {
            // Links of the app's own scheme go to the app's URL handler.
            if (Uri.TryCreate(url, UriKind.Absolute, out var uri) && string.Equals(uri.Scheme, UrlKeywords.ZenmetixWebScheme, StringComparison.OrdinalIgnoreCase))
            {
                view.HandleUrlService?.UrlReceived(WebViewPayloadParser.Parse(url));
                return true;
            }

            // A jump to the login page that the app did not request means the session is lost.
            if (IsLoginUrl(url)
                && !(view.Source is UrlWebViewSource requested && UrlUtility.IsSameUrl(requested.Url, url))
                && !IsLoginUrl(PlatformView.Source))
            {
                view.RaiseLoginPageRequestedMessage();
                return true;
            }
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "WebView: unable to route URL on navigation start");
        }
        return false;
    }

    static bool IsLoginUrl(string? url) =>
        !string.IsNullOrEmpty(url)
        && (url.Contains(UrlKeywords.LoginPage, StringComparison.OrdinalIgnoreCase)
            || url.Contains(UrlKeywords.SessionTerminated, StringComparison.OrdinalIgnoreCase));

    internal void OnNavigationCompleted(string url, bool isSuccess, bool isCancelled, string? error)
    {
        var view = View;
        if (view is null)
            return;
        if (UrlUtility.IsRealPage(url))
        {
            if (isSuccess)
                Logger.LogDebug("WebView: loaded {Url}", LogSanitizer.Url(url));
            else if (isCancelled)
                Logger.LogDebug("WebView: loading {Url} was cancelled", LogSanitizer.Url(url));
            else
                Logger.LogError("WebView: failed to load {Url}, status={Status}", LogSanitizer.Url(url), error);
        }
        if (isSuccess)
            view.MessageHub?.Publish(new VisualisationLoadedMessage(view.Identifier, url));
    }

    internal void OnNewWindowRequested(string url)
    {
        if (string.IsNullOrEmpty(url))
            return;
        try
        {
            View?.HandleUrlService?.UrlReceived(WebViewPayloadParser.Parse(url));
        }
        catch (Exception ex)
        {
            Logger.LogError(ex, "WebView: unable to route URL for new window request");
        }
    }

    internal string GetFingerPrint(object certificate) =>
        MauiContext?.Services.GetService<ICertificateStore>()?.GetFingerPrint(certificate) ?? string.Empty;

    /// <summary>A certificate error: the app's trust service decides (fail closed without it).</summary>
    internal async Task<bool> ValidateCertificateAsync(string host, string fingerprint)
    {
        try
        {
            var trustService = MauiContext?.Services.GetService<ICertificateTrustService>();
            if (View?.VisuService is null || trustService is null)
                return false;
            return await trustService.ValidateAsync(host, fingerprint);
        }
        catch
        {
            return false;
        }
    }

    void OnRequestEvaluateJavaScript(object? sender, EvaluateJavaScriptAsyncRequest request)
    {
        PlatformViewOrNull()?.RecordScript(request.Script);
        request.TrySetResult(null!);
    }

    static void MapEvaluateJavaScriptAsync(HeadlessWebViewHandler handler, IHybridWebView view, object? args)
    {
        if (args is EvaluateJavaScriptAsyncRequest request)
            handler.OnRequestEvaluateJavaScript(view, request);
    }

    HeadlessBrowser? PlatformViewOrNull() => ((IElementHandler)this).PlatformView as HeadlessBrowser;
}
