using System.Net;
using System.Windows.Input;
using Microsoft.Extensions.Logging;
using Zenmetix.Vision.Model.Configuration;
using Zenmetix.Vision.Model.Constants;
using Zenmetix.Vision.Model.Controls.Events;
using Zenmetix.Vision.Model.Interfaces;
using Zenmetix.Vision.Model.Localization;
using Zenmetix.Vision.Model.Messaging;
using Zenmetix.Vision.Model.Messaging.Messages;
using Zenmetix.Vision.Model.Persistence;
using Zenmetix.Vision.Model.Server;
using Zenmetix.Vision.Model.Services;
using Zenmetix.Vision.Model.Settings;
using Microsoft.Maui.ApplicationModel;

namespace Zenmetix.Vision.Model.Controls;

/// <summary>
/// The custom web view.
/// Is managing the web view component and its event's.
/// </summary>
public class HybridWebView : WebView, Interfaces.IHybridWebView
{
    /// <summary>
    /// Guards both static pending-dialog maps; they are shared by every instance, so one prompt per
    /// host and fingerprint is shown across all web views.
    /// </summary>
    private static readonly object _certificateDialogLock = new();
    /// <summary>
    /// Keyed by "host|fingerprint"; holds the running or finished trust question so repeat requests
    /// get the same answer. Entries are only removed by ForceRemoveCertificates, so a decision
    /// sticks until then.
    /// </summary>
    private static readonly Dictionary<string, Task<bool>> _pendingCertificateDecisions = new();
    /// <summary>
    /// Same key scheme as the trust decisions; a mismatch alert for a given host and fingerprint is
    /// shown at most once until the maps are cleared.
    /// </summary>
    private static readonly Dictionary<string, Task> _pendingCertificateMismatchAlerts = new();
    /// <summary>
    /// The current identifier of the curent view.
    /// </summary>
    public static readonly BindableProperty IdentifierProperty =
        BindableProperty.Create(nameof(Identifier), typeof(VisualisationWindowIdentifier), typeof(HybridWebView), null, BindingMode.OneWay, null, null);


    /// <summary>
    /// The current identifier of the curent window.
    /// </summary>
    public VisualisationWindowIdentifier Identifier
    {
        get
        {
            return (VisualisationWindowIdentifier)GetValue(IdentifierProperty);
        }
        set
        {
            SetValue(IdentifierProperty, value);
        }
    }

    /// <summary>
    /// Enable or disable zoom on the web view.
    /// </summary>
    public static readonly BindableProperty IsZoomEnabledProperty =
        BindableProperty.Create(nameof(IsZoomEnabled), typeof(bool), typeof(HybridWebView), null, BindingMode.OneWay, null, OnIsZoomEnabledChanged);

    /// <summary>
    ///Enable or disable zoom on the web view.
    /// </summary>
    public bool IsZoomEnabled
    {
        get
        {
            return (bool)GetValue(IsZoomEnabledProperty);
        }
        set
        {
            SetValue(IsZoomEnabledProperty, value);
        }
    }

    /// <summary>
    /// Get the current url in the web view.
    /// </summary>
    public string Url => Source is UrlWebViewSource webViewSource ? webViewSource.Url : "";

    /// <summary>
    /// Clear the current cache.
    /// </summary>
    public Action? ClearCacheAction { get; set; }

    /// <summary>
    /// Reload the web view.
    /// </summary>
    public Action? ReloadAction { get; set; }

    /// <summary>
    /// Construct a new browser web view.
    /// </summary>
    public HybridWebView()
    {
        // Zoom starts from the stored setting; later changes arrive through
        // ZoomSettingChangedMessage.
        IsZoomEnabled = ServiceHelper.GetService<ISettingsStore>().Get().EnableZoom;

        MessageHub = ServiceHelper.GetService<IMessageHub>();

        // Subscriptions are made in the constructor and the shown code never unsubscribes, so the
        // hub keeps every created view reachable.
        MessageHub.Subscribe<ClearWebCacheMessage>(ClearCache);
        MessageHub.Subscribe<RemoveCertificatesMessage>(ForceRemoveCertificates);
        MessageHub.Subscribe<ZoomSettingChangedMessage>(OnZoomSettingChanged);
        MessageHub.Subscribe<ResetZoomMessage>(OnResetZoomRequested);
        MessageHub.Subscribe<ReloadMessage>(_ => MainThread.BeginInvokeOnMainThread(() => ReloadAction?.Invoke()));

        ConfigurationProfileProvider = ServiceHelper.GetService<IConfigurationProfileProvider>();
        PwdNavigationService = ServiceHelper.GetService<IPwdNavigationService>();

        VisuService = ServiceHelper.GetService<VisuService>();
        ServerHealthCheckService = ServiceHelper.GetService<IServerHealthCheckService>();
        HandleUrlService = ServiceHelper.GetService<IHandleUrlService>();

        DataContext = ServiceHelper.GetService<IDataContext>();

        TranslationProvider = ServiceHelper.GetService<ITranslationProvider>();

        PageDialogService = ServiceHelper.GetService<IDialogService>();

        VersionService = ServiceHelper.GetService<IVersionService>();

        ViewMenuEntryService = ServiceHelper.GetService<IViewMenuEntryService>();

        _logger = ServiceHelper.GetService<ILogger<HybridWebView>>();

        CredentialProvider = ServiceHelper.GetService<ICredentialProvider>();
    }

    public ICommand ClearCacheCommand { get; }

    public IVersionService VersionService { get; private set; }
    public IDialogService PageDialogService { get; private set; }
    public ITranslationProvider TranslationProvider { get; private set; }
    public IDataContext DataContext { get; private set; }
    public IHandleUrlService HandleUrlService { get; private set; }
    public IServerHealthCheckService ServerHealthCheckService { get; private set; }

    private readonly ILogger<HybridWebView> _logger;

    /// <summary>
    /// Forze the removal of the stored cerficates on a main server and no other failover (load balancer) server.
    /// </summary>
    public Action? RemoveCertificatesAction { get; set; }

    /// <summary>
    /// A service managing the session and stream for the visu server.
    /// </summary>
    public VisuService VisuService { get; private set; }
    /// <summary>
    /// A service handling the Model and ViewModel Navigation by Url.
    /// </summary>
    public IPwdNavigationService PwdNavigationService { get; private set; }
    public IConfigurationProfileProvider ConfigurationProfileProvider { get; private set; }

    /// <summary>
    /// The message hub of the application. Contains all the subscribable available messages.
    /// </summary>
    public IMessageHub MessageHub { get; private set; }
    /// <summary>
    /// The web view's container for session's and cookie's
    /// </summary>
    public CookieContainer CookieContainer => CredentialProvider.CookieContainer;
    public IViewMenuEntryService ViewMenuEntryService { get; set; }
    /// <summary>
    /// The current source.
    /// </summary>
    public static readonly BindableProperty SourceProperty =
        BindableProperty.Create(nameof(Source), typeof(WebViewSource), typeof(HybridWebView), new UrlWebViewSource { Url = "about:blank" }, BindingMode.TwoWay, null, OnSourceChanged);

    /// <summary>
    /// The current source.
    /// </summary>
    public WebViewSource? Source
    {
        get
        {
            return (WebViewSource)GetValue(SourceProperty);
        }
        set
        {
            SetValue(SourceProperty, value);
        }
    }

    /// <summary>
    /// Event is triggered on a source change.
    /// </summary>
    public event EventHandler<SourceChangedEventArgs>? SourceChanged;

    /// <summary>
    /// Event is triggered on an action.
    /// </summary>
    public event EventHandler<JavaScriptActionEventArgs>? JavaScriptAction;

    /// <summary>
    /// The credential provider for the web view.
    /// This is used to manage the user credentials for authentication.
    /// </summary>
    public ICredentialProvider CredentialProvider { get; set; }

    /// <summary>
    /// Trigger the creation of a main certificate alert.
    /// </summary>
    /// <param name="host"></param>
    /// <param name="fingerprint"></param>
    public Task CertificateMismatchAlert(string host, string fingerprint)
    {
        // Without a dialog service or translations no alert is shown and the caller continues at
        // once.
        if (PageDialogService == null || TranslationProvider == null)
        {
            return Task.CompletedTask;
        }

        return PageDialogService.DisplayAlertAsync(
            TranslationProvider.GetValue("Certificate")!,
            string.Format(TranslationProvider.GetValue("CertificateMismatchMessage") ?? "", host, fingerprint),
            TranslationProvider.GetValue("Cancel")!);
    }

    /// <summary>
    /// Returns true only when the user picks "Yes"; missing services count as a refusal. Concurrent
    /// calls for the same host and fingerprint share one dialog task.
    /// </summary>
    public Task<bool> CertificateAlertAsync(string host, string fingerprint)
    {
        // A refusal here is not cached, so a later call with services available will prompt.
        if (PageDialogService == null || TranslationProvider == null)
        {
            return Task.FromResult(false);
        }

        var dialogKey = host + "|" + fingerprint;

        lock (_certificateDialogLock)
        {
            if (_pendingCertificateDecisions.TryGetValue(dialogKey, out var existingTask))
            {
                return existingTask;
            }

            var task = PageDialogService.DisplayAlertAsync(
                TranslationProvider.GetValue("Certificate")!,
                string.Format(TranslationProvider.GetValue("CertificateTrustQuestion") ?? "", host, fingerprint),
                TranslationProvider.GetValue("Yes")!,
                TranslationProvider.GetValue("No")!);

            // Stored inside the lock so a second caller arriving before the user answers receives
            // this same task instead of opening a second dialog.
            _pendingCertificateDecisions[dialogKey] = task;
            return task;
        }
    }

    public Task CertificateMismatchAlertAsync(string host, string fingerPrint)
    {
        var dialogKey = host + "|" + fingerPrint;

        lock (_certificateDialogLock)
        {
            if (_pendingCertificateMismatchAlerts.TryGetValue(dialogKey, out var existingTask))
            {
                return existingTask;
            }

            // The task is created under the lock; if CertificateMismatchAlert returns a completed
            // task because services are missing, that completed task is cached too.
            var task = CertificateMismatchAlert(host, fingerPrint);
            _pendingCertificateMismatchAlerts[dialogKey] = task;
            return task;
        }
    }

    public void RaiseLoginPageRequestedMessage()
    {
        MessageHub?.Publish(new LoginPageRequestedMessage());
    }

    /// <summary>
    /// Attach a clear cache action triggered on a message.
    /// </summary>
    /// <param name="action"></param>
    public void SetClearCacheAction(Action action)
    {
        ClearCacheAction = action;
    }

    /// <summary>
    /// Attach a reload action triggered on a message.
    /// </summary>
    /// <param name="action"></param>
    public void SetReloadAction(Action action)
    {
        ReloadAction = action;
    }

    /// <summary>
    /// Attach a remove certificated action triggered on a message.
    /// </summary>
    /// <param name="action"></param>
    public void SetRemoveCertificatesAction(Action action)
    {
        RemoveCertificatesAction = action;
    }

    /// <summary>
    /// Event is triggered when a javascript event should be triggered, this can be anyting.
    /// </summary>
    public event EventHandler<EvaluateJavaScriptAsyncRequest>? RequestEvaluateJavaScript;

    /// <summary>
    /// Trigger an event for a javascript event.
    /// </summary>
    /// <param name="request"></param>
    /// <returns></returns>
    public async Task EvaluateJavaScriptAsync(EvaluateJavaScriptAsyncRequest request)
    {
        // Handlers run on a thread-pool thread, so subscribers that touch the native view must
        // marshal back to the main thread themselves.
        await Task.Run(() => RequestEvaluateJavaScript?.Invoke(this, request));
    }

    /// <summary>
    /// Event is triggered when a zoom change should be triggered, this can be anyting.
    /// </summary>
    public event EventHandler? RequestZoomReset;

    public void Refresh()
    {
        if (Source == null) return;

        // Reapply the same Source to refresh the webview
        var currentSource = Source;
        // Setting null first forces a real property change; assigning the same instance again
        // would not fire OnSourceChanged.
        Source = null;
        Source = currentSource;
    }

    public void Cleanup()
    {
        // Only JavaScriptAction is detached; SourceChanged, the zoom and script requests, and the
        // hub subscriptions stay in place.
        JavaScriptAction = null;
    }

    public void InvokeAction(string data)
    {
        // Always tagged as the Main window, whatever Identifier holds.
        JavaScriptAction?.Invoke(this, new JavaScriptActionEventArgs(new Web.WebViewPayload(VisualisationWindowIdentifier.Main, data)));
    }

    private void ForceRemoveCertificates(RemoveCertificatesMessage message)
    {
        lock (_certificateDialogLock)
        {
            // Cleared before the removal action runs so the next certificate check prompts the
            // user again rather than reusing an old answer.
            _pendingCertificateDecisions.Clear();
            _pendingCertificateMismatchAlerts.Clear();
        }

        // The removal action touches the native view, so it is posted to the main thread when the
        // message arrives elsewhere.
        if (!MainThread.IsMainThread)
        {
            MainThread.BeginInvokeOnMainThread(() => RemoveCertificatesAction?.Invoke());
            return;
        }

        RemoveCertificatesAction?.Invoke();
    }

    private void OnResetZoomRequested(ResetZoomMessage message)
    {
        if (MainThread.IsMainThread)
        {
            RequestZoomReset?.Invoke(this, EventArgs.Empty);
            return;
        }

        MainThread.BeginInvokeOnMainThread(() => RequestZoomReset?.Invoke(this, EventArgs.Empty));
    }

    private void OnZoomSettingChanged(ZoomSettingChangedMessage message)
    {
        if (!MainThread.IsMainThread)
        {
            MainThread.BeginInvokeOnMainThread(() => IsZoomEnabled = message.IsZoomEnabled);
            return;
        }

        IsZoomEnabled = message.IsZoomEnabled;
    }

    private void ClearCache(ClearWebCacheMessage message)
    {
        if (!MainThread.IsMainThread)
        {
            // Clearing and the optional toast run together on the main thread, so the toast
            // follows the clear.
            MainThread.BeginInvokeOnMainThread(() =>
            {
                ClearCacheAction?.Invoke();

                if (message.ShowMessage)
                {
                    Alert("WebCacheClearedMessage");
                }
            });
            return;
        }

        ClearCacheAction?.Invoke();

        if (message.ShowMessage)
        {
            Alert("WebCacheClearedMessage");
        }
    }


    private static void OnSourceChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not HybridWebView hybridWebView)
        {
            return;
        }

        // Dispatched rather than raised inline, so SourceChanged handlers run after the property
        // setter has returned.
        bindable.Dispatcher.Dispatch(() => hybridWebView.SourceChanged?.Invoke(hybridWebView, new SourceChangedEventArgs(newValue as WebViewSource)));
    }

    private static void OnIsZoomEnabledChanged(BindableObject bindable, object oldValue, object newValue)
    {
        if (bindable is not HybridWebView webView) return;

        // Pushes the new value to the platform handler; before a handler exists nothing happens
        // and the handler picks the value up when attached.
        webView.Handler?.UpdateValue(nameof(IsZoomEnabled));
    }

    public void Alert(string message)
    {
        try
        {
            // Falls back to the raw key when there is no translation provider; a null translation
            // shows an empty toast.
            ToastService.Show((TranslationProvider == null ? message : TranslationProvider.GetValue(message)) ?? string.Empty);
        }
        catch (Exception exc)
        {

            // Toast failures are only logged, so a cache clear never fails because its notice
            // could not be shown.
            _logger.LogError(exc, "Unable to show the web view alert");
        }
    }
}
