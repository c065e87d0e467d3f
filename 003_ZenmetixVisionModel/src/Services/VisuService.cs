/*
 * Manages the selected configuration profile from start to end. It selects or unloads the profile,
 * starts the server health check, logs in once the server reports healthy, and turns the login
 * outcome into either the web view page or a loading screen. The health check callbacks
 * OnServerHealthy and OnServerUnHealthy drive the flow: a healthy server leads through
 * LoadUrlAsync to PerformLoginAsync, whose answer establishes a session, shows a refusal page,
 * checks out a byod guest, or schedules a delayed repetition. Two AutoResetEvents, each starting
 * signaled and tested with a zero timeout, drop overlapping profile changes and overlapping logins
 * instead of queuing them. The session flags, the retry counter and its cancellation source are
 * shared by these paths, and are reset on unload, on an answered login and on connection loss.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Storage;
using Zenmetix.Vision.Model.Configuration;
using Zenmetix.Vision.Model.Constants;
using Zenmetix.Vision.Model.Messaging;
using Zenmetix.Vision.Model.Messaging.Messages;
using Zenmetix.Vision.Model.Models;
using Zenmetix.Vision.Model.Security;
using Zenmetix.Vision.Model.Server;
using Zenmetix.Vision.Model.Settings;
using Zenmetix.Vision.Model.Web;

namespace Zenmetix.Vision.Model.Services;

public partial class VisuService : ObservableObject
{
    private readonly IAuthenticationService _authenticationService;
    private readonly IConfigurationProfileProvider _configurationProfileProvider;
    private readonly IHandleUrlService _handleUrlService;
    private readonly ILogger _logger;
    /// <summary>
    /// Taken by PerformLoginAsync with a zero timeout and set again in its finally, so at most one
    /// login request runs while concurrent callers get null.
    /// </summary>
    private readonly AutoResetEvent _loginInProgress;
    private readonly IMessageHub _messageHub;
    /// <summary>
    /// Guards SetSelectedConfigurationProfile and UnloadCurrentConfigurationProfile the same way;
    /// UnloadCurrentConfigurationProfileInternal relies on its caller holding it.
    /// </summary>
    private readonly AutoResetEvent _profileChangeInProgress;
    private readonly IServerGateway _serverGateway;
    private readonly IServerHealthCheckService _serverHealthCheckService;
    private readonly ISettingsStore _settingsStore;
    private readonly IVersionService _versionService;
    private readonly IViewMenuEntryService _viewMenuEntryService;
    private readonly ICertificateTrustService _certificateTrustService;

    /// <summary>
    /// Holds the first entry of the last answered login's error list. It is null before any
    /// answered login, after an unload, or when the answer carried no error list, and only then
    /// does a login first show the login loading screen.
    /// </summary>
    private ConnectionStatus? _lastLoginConnectionStatus;
    /// <summary>
    /// Set by OnDeviceUnavailable and cleared at the start of every login that gets the login
    /// event, so the delayed device retry is skipped if a login got under way in the meantime.
    /// </summary>
    private bool _retryLogin;

    // The device profile whose TLS certificate was rejected. Zero when no certificate
    // is rejected. Written and read on different threads, therefore volatile.
    private volatile int _sslRejectedProfileId;

    // The number of repeated logins since the last admitted or refused response. There is at
    // most one repetition pending at a time, because a second login is dropped while the first
    // one is running.
    private int _loginRetryAttempt;

    // The views belong to a session which the server no longer recognizes. They are
    // removed at the moment a new session is established.
    private bool _viewsBelongToLostSession;

    /// <summary>
    /// Read once from the settings in the constructor and persisted as false by ResetByodMode.
    /// </summary>
    [ObservableProperty]
    public partial bool IsByodMode { get; set; }

    /// <summary>
    /// Read from the settings store on every access; it chooses between the two certificate warning
    /// screens in OnSslError.
    /// </summary>
    public bool AcceptUnknownCertificates => _settingsStore.Get().AcceptUnknownCertificates;

    /// <summary>
    /// Set by CheckOut before ResetByodMode runs, which stops ResetByodMode from selecting another
    /// profile; cleared at the start of each login.
    /// </summary>
    [ObservableProperty]
    public partial bool IsGoodByeMode { get; set; }

    // True while the server has admitted the login for the selected profile.
    public bool IsSessionEstablished { get; private set; }

    /// <summary>
    /// Sent with the login. PerformLoginAsync waits for both this value and the width to be
    /// positive.
    /// </summary>
    [ObservableProperty]
    public partial int ViewPortHeight { get; set; }

    [ObservableProperty]
    public partial int ViewPortWidth { get; set; }

    /// <summary>
    /// Indexed by attempt number minus one and clamped to the last entry: attempt 1 waits 2 s,
    /// attempt 2 waits 5 s, and attempts 3, 4 and later each wait 10 s.
    /// </summary>
    private static readonly TimeSpan[] LoginRetryDelays =
    [
        TimeSpan.FromSeconds(2),
        TimeSpan.FromSeconds(5),
        TimeSpan.FromSeconds(10)
    ];

    /// <summary>
    /// Keeps the attempt counter and the cancellation source consistent between ScheduleLoginRetry
    /// and CancelLoginRetry, which can run on different threads.
    /// </summary>
    private readonly object _loginRetryLock = new();
    /// <summary>
    /// Replaced by a fresh source on every cancel. A scheduled repetition captures the token at
    /// scheduling time, so a cancel reaches only the repetitions scheduled before it.
    /// </summary>
    private CancellationTokenSource _loginRetryCancellation = new();

    /// <summary>
    /// Together with _isAppInForeground, this is an input to UpdatePollingMode; the app counts as
    /// foreground and the visualisation as hidden until told otherwise.
    /// </summary>
    private bool _isVisualisationVisible;
    private bool _isAppInForeground = true;

    public VisuService(
        IConfigurationProfileProvider configurationProfileProvider,
        ILogger<VisuService> logger,
        IServerHealthCheckService serverHealthCheckService,
        IAuthenticationService authenticationService,
        IServerGateway serverGateway,
        ISettingsStore settingsStore,
        IVersionService versionService,
        IViewMenuEntryService viewMenuEntryService,
        IHandleUrlService handleUrlService,
        IMessageHub messageHub,
        ICertificateTrustService certificateTrustService)
    {
        _configurationProfileProvider = configurationProfileProvider;
        _logger = logger;
        _serverHealthCheckService = serverHealthCheckService;
        _authenticationService = authenticationService;
        _serverGateway = serverGateway;
        _viewMenuEntryService = viewMenuEntryService;
        _handleUrlService = handleUrlService;
        // The URL handling service calls back here when the device is reported unavailable, which
        // leads to the delayed login in OnDeviceUnavailable.
        _handleUrlService.OnDeviceUnavailableAction = OnDeviceUnavailable;
        _versionService = versionService;
        _messageHub = messageHub;
        _certificateTrustService = certificateTrustService;
        _settingsStore = settingsStore;
        // Starting signaled lets the first zero-timeout WaitOne succeed; the auto reset closes the
        // event again until the matching Set.
        _profileChangeInProgress = new AutoResetEvent(initialState: true);
        _loginInProgress = new AutoResetEvent(initialState: true);

        IsByodMode = settingsStore.Get().ByodMode;

        _messageHub.Subscribe<SslCertificateRejectedMessage>(msg =>
        {
            // Records the current profile id, or 0 without a profile, so that OnServerUnHealthy
            // can treat a later failure of the same profile as a certificate problem.
            _sslRejectedProfileId = _configurationProfileProvider.GetCurrent()?.Id ?? 0;
            OnSslError();
        });

        // Once certificates are removed, the unhealthy path reports ordinary connection states
        // again instead of the certificate warning.
        _messageHub.Subscribe<RemoveCertificatesMessage>(_ => _sslRejectedProfileId = 0);
    }

    public async Task SetSelectedConfigurationProfile(ConfigurationProfile? configurationProfile, bool startHealthCheck = true)
    {
        if (!_profileChangeInProgress.WaitOne(millisecondsTimeout: 0))
        {
            return; // another selection is already in progress, the request is dropped
        }

        try
        {
            _logger.LogInformation("Switching to profile '{ProfileName}'", configurationProfile?.Name ?? "_NONE_");
            // The previous profile is fully unloaded first, so a null argument leaves the service
            // with no current profile and no health check.
            await UnloadCurrentConfigurationProfileInternal();
            if (configurationProfile != null)
            {
                // Registered before the health check starts, because the health callbacks and the
                // login look up the current profile through the provider.
                _configurationProfileProvider.RegisterCurrentProfile(configurationProfile.Id);
                if (startHealthCheck)
                {
                    // The health check keeps the server type that is currently active. With
                    // startHealthCheck false, no login happens until the check is started, for
                    // instance by RestartHealthCheckForCurrentProfileAsync.
                    _serverHealthCheckService.StartHealthCheck(configurationProfile, _serverHealthCheckService.ActiveServerType, OnServerHealthy, OnServerUnHealthy);
                }
            }

            // loading the new profile always starts with the first view of its view menu
            _viewMenuEntryService.SelectedViewEntry = _viewMenuEntryService.ViewMenuEntries.First();
        }
        catch (Exception e)
        {
            // Exceptions, including First() on an empty view menu list, are logged and swallowed;
            // the finally still releases the event.
            _logger.LogError(e, "Error in select configuration profile");
        }
        finally
        {
            _profileChangeInProgress.Set();
        }
    }

    /// <summary>
    /// Only Succeeded and Rejected are logged here, and a NoResponse outcome is logged by
    /// ScheduleLoginRetry instead.
    /// </summary>
    private void LogLoginResult(ConfigurationProfile profile, LoginResult? loginResult)
    {
        if (loginResult == null)
        {
            _logger.LogWarning(
                "Profile '{ProfileName}': login as '{DeviceUser}' on {ServerType} returned no result",
                profile.Name, profile.DeviceUsername, _serverHealthCheckService.ActiveServerType);
            return;
        }

        switch (loginResult.Outcome)
        {
            case LoginOutcome.Succeeded:
                _logger.LogInformation(
                    "Profile '{ProfileName}': login as '{DeviceUser}' on {ServerType} succeeded",
                    profile.Name, profile.DeviceUsername, _serverHealthCheckService.ActiveServerType);
                break;
            case LoginOutcome.Rejected:
                // The reason is the first entry of the error list, or null when there is none.
                _logger.LogWarning(
                    "Profile '{ProfileName}': login as '{DeviceUser}' on {ServerType} was refused ({Reason}), the login page is shown",
                    profile.Name, profile.DeviceUsername, _serverHealthCheckService.ActiveServerType, loginResult.LoginErrors?.FirstOrDefault());
                break;
        }
    }

    /// <summary>
    /// Unlike SetSelectedConfigurationProfile, this takes no profile-change event, unloads nothing
    /// and starts no health check.
    /// </summary>
    public void SelectStartupProfile(ConfigurationProfile configurationProfile)
    {
        _logger.LogInformation("Opening auto start profile '{ProfileName}'", configurationProfile.Name);
        _configurationProfileProvider.RegisterCurrentProfile(configurationProfile.Id);
        _viewMenuEntryService.SelectedViewEntry = _viewMenuEntryService.ViewMenuEntries.First();
    }

    public void SetVisualisationVisible(bool isVisible)
    {
        _isVisualisationVisible = isVisible;
        UpdatePollingMode();
    }

    public void SetAppInForeground(bool isInForeground)
    {
        _isAppInForeground = isInForeground;
        UpdatePollingMode();
    }

    private void UpdatePollingMode()
    {
        // Foreground polling is chosen only when the app is in the foreground and the
        // visualisation is visible. In the foreground with the visualisation hidden it is
        // Background, and in the background it is always Background.
        var mode = !_isAppInForeground
            ? ServerHealthCheckService.PollingMode.Background
            : _isVisualisationVisible
                ? ServerHealthCheckService.PollingMode.Foreground
                : ServerHealthCheckService.PollingMode.Background;

        _serverHealthCheckService.SetPollingMode(mode);
    }

    public Task<LoginResult?> PerformLoginAfterSessionLossAsync()
    {
        // Marking the session as lost first makes a successful login discard the views of the old
        // session.
        InvalidateSession();
        return PerformLoginAsync();
    }

    private void InvalidateSession()
    {
        // Only a session that was practically recognized may be rejected again later, and
        // only then are the views of this session to be discarded once a new one is
        // established.
        if (IsSessionEstablished)
        {
            _viewsBelongToLostSession = true;
        }

        IsSessionEstablished = false;
    }

    private void DiscardViewsOfLostSession()
    {
        // Idempotent: the flag is cleared before discarding, so a second call returns here.
        if (!_viewsBelongToLostSession)
        {
            return;
        }

        _viewsBelongToLostSession = false;
        _logger.LogInformation("The session was lost, the opened views and windows are closed");

        // The discard runs on the main thread; from a worker thread it is only posted, so it may
        // finish after this method returns.
        if (MainThread.IsMainThread)
        {
            _viewMenuEntryService.DiscardViewEntries();
        }
        else
        {
            MainThread.BeginInvokeOnMainThread(_viewMenuEntryService.DiscardViewEntries);
        }
    }

    public async Task RestartHealthCheckForCurrentProfileAsync()
    {
        var configurationProfile = _configurationProfileProvider.GetCurrent();
        if (configurationProfile == null)
        {
            return;
        }

        // A check that is already running and healthy is left alone; otherwise it is restarted,
        // which produces a fresh healthy or unhealthy callback.
        if (_serverHealthCheckService.IsRunning && _serverHealthCheckService.IsServerHealthy)
        {
            return;
        }

        await _serverHealthCheckService.StopHealthCheckAsync();
        _serverHealthCheckService.StartHealthCheck(configurationProfile, _serverHealthCheckService.ActiveServerType, OnServerHealthy, OnServerUnHealthy);
    }

    public async Task PingWebVisu(ConfigurationProfile configurationProfile)
    {
        // Always pings with the main server parameters, whichever server type is active.
        var serverParameters = configurationProfile.GetServerParameters(ServerType.MainServer);
        await _serverGateway.PingWebVisu(serverParameters.Endpoint, serverParameters.Timeout);
    }

    // Reloads the selected profile
    public async Task ReloadCurrentConfigurationProfile()
    {
        // SetSelectedConfigurationProfile unloads the current profile, setting the current id to
        // 0, and then registers the same profile again; with no current profile this only unloads.
        await SetSelectedConfigurationProfile(_configurationProfileProvider.GetCurrent(), startHealthCheck: true);
    }

    public async Task UnloadCurrentConfigurationProfile()
    {
        // Dropped without waiting if a profile change is running.
        if (!_profileChangeInProgress.WaitOne(millisecondsTimeout: 0))
        {
            return;
        }

        try
        {
            await UnloadCurrentConfigurationProfileInternal();
        }
        finally
        {
            _profileChangeInProgress.Set();
        }
    }

    public async Task OnSslError()
    {
        // The retry is cancelled and the session invalidated first, so that no pending login
        // reopens a session behind the warning screen.
        CancelLoginRetry();
        InvalidateSession();

        var loadingReason = AcceptUnknownCertificates ? ConnectionStatus.SslErrorWithClearOption : ConnectionStatus.SslError;
        _logger.LogWarning(
            "Profile '{ProfileName}': the TLS certificate of {Host} was rejected, the connection was stopped",
            _configurationProfileProvider.GetCurrent()?.Name ?? "_NONE_",
            _configurationProfileProvider.GetCurrent()?.MainServerHost ?? "");
        _handleUrlService.ShowLoadingScreen(loadingReason);

        foreach (var viewMenuEntry in _viewMenuEntryService.ViewMenuEntries)
        {
            viewMenuEntry.PreviewImage = null;
        }

        // With the health check stopped, no healthy callback starts a login until the check is
        // started again.
        await _serverHealthCheckService.StopHealthCheckAsync();
    }

    public async Task<LoginResult?> PerformLoginAsync()
    {
        // Returns null when dropped, when no profile is selected, when no result came back, and
        // after a byod check-out.
        if (!_loginInProgress.WaitOne(millisecondsTimeout: 0))
        {
            // a login is already in progress
            _logger.LogDebug("A login is already running, the additional login request is dropped");
            return null;
        }

        LoginResult? loginResult = null;
        int transmittedWidth = 0;
        int transmittedHeight = 0;
        try
        {
            _retryLogin = false;
            IsGoodByeMode = false;
            if (!_lastLoginConnectionStatus.HasValue)
            {
                _handleUrlService.ShowLoadingScreen(ConnectionStatus.LogIn); // only when no page is shown yet
            }

            // the viewport size is transmitted with the login request, therefore it is awaited
            for (int i = 0; i < 50 && (ViewPortWidth <= 0 || ViewPortHeight <= 0); i++)
            {
                // At most 50 waits of 100 ms, about 5 seconds; if no size arrives, the login still
                // proceeds with the current values, possibly zero.
                await Task.Delay(TimeSpan.FromMilliseconds(100));
            }

            var profile = _configurationProfileProvider.GetCurrent();
            if (profile == null)
            {
                // No retry is scheduled here, so the loading screen stays until another login is
                // triggered.
                _logger.LogWarning("The login was skipped because no configuration profile is selected, the loading screen stays visible");
            }
            else
            {
                // These captured values are the ones reported by ClientParamsTransmittedMessage,
                // even if the viewport changes during the await.
                transmittedWidth = ViewPortWidth;
                transmittedHeight = ViewPortHeight;
                loginResult = await _authenticationService.PerformLoginAsync(profile, _serverHealthCheckService.ActiveServerType, transmittedWidth, transmittedHeight);
                LogLoginResult(profile, loginResult);
            }
        }
        finally
        {
            // Released before the outcome is handled, so logins started while it is handled, for
            // instance after a new profile selection, are not dropped.
            _loginInProgress.Set();
        }

        if (loginResult == null)
        {
            return null;
        }

        switch (loginResult.Outcome)
        {
            case LoginOutcome.Succeeded:
                // The attempt counter returns to 0, so a later NoResponse starts again at the 2 s
                // delay.
                CancelLoginRetry();
                DiscardViewsOfLostSession();
                IsSessionEstablished = true;
                _messageHub.Publish(new ClientParamsTransmittedMessage(transmittedWidth, transmittedHeight));
                // The first error entry may still be set on success and is passed to the page. A
                // stored value also makes later logins skip the initial login loading screen.
                _lastLoginConnectionStatus = loginResult.LoginErrors?.FirstOrDefault();
                ShowWebViewPage(loginResult.WebViewTargetUrl, _lastLoginConnectionStatus);

                break;

            case LoginOutcome.Rejected:
                CancelLoginRetry();
                InvalidateSession();
                // a byod guest whose credentials are refused is checked out
                if (IsByodMode && (loginResult.LoginErrors?.Contains(ConnectionStatus.CredentialError) ?? false))
                {
                    // CheckOut removes the byod profiles and shows the check-out screen, so the
                    // refused result is not passed on to the caller.
                    await CheckOut();
                    return null;
                }

                _lastLoginConnectionStatus = loginResult.LoginErrors?.FirstOrDefault();
                ShowWebViewPage(loginResult.WebViewTargetUrl, _lastLoginConnectionStatus);
                break;

            // The attempt counter is not reset here, which makes consecutive failures wait longer.
            case LoginOutcome.NoResponse:
            default:
                InvalidateSession();
                _handleUrlService.ShowLoadingScreen(ConnectionStatus.LogIn);
                ScheduleLoginRetry(loginResult.FailureReason);
                break;
        }

        return loginResult;
    }

    private void ScheduleLoginRetry(string? failureReason)
    {
        TimeSpan delay;
        CancellationToken cancellationToken;
        int attempt;
        // The token and the attempt number are taken under one lock, so a concurrent
        // CancelLoginRetry happens either wholly before or wholly after them. Example: a third
        // NoResponse in a row gives attempt 3, index Min(2, 2) = 2, a 10 s delay.
        lock (_loginRetryLock)
        {
            cancellationToken = _loginRetryCancellation.Token;
            attempt = ++_loginRetryAttempt;
            delay = LoginRetryDelays[Math.Min(attempt - 1, LoginRetryDelays.Length - 1)];
        }

        var profileName = _configurationProfileProvider.GetCurrent()?.Name ?? "_NONE_";
        // Only the first failure in a row logs a warning; later ones log at debug level.
        if (attempt == 1)
        {
            _logger.LogWarning("Profile '{ProfileName}': the login failed because {Reason}, it is repeated in {Delay} seconds", profileName, failureReason, delay.TotalSeconds);
        }
        else
        {
            _logger.LogDebug("Profile '{ProfileName}': the login failed again because {Reason}, it is repeated in {Delay} seconds (attempt {Attempt})", profileName, failureReason, delay.TotalSeconds, attempt);
        }

        // Runs detached; an uncancelled repetition against a healthy server calls
        // PerformLoginAsync, which may schedule the next attempt.
        _ = Task.Run(async () =>
        {
            try
            {
                await Task.Delay(delay, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                return; // the repetition was cancelled
            }

            // Checked after the delay, since the server state may have changed while waiting.
            if (!_serverHealthCheckService.IsServerHealthy)
            {
                _logger.LogDebug("The repeated login was dropped because the server is not reachable");
                return; // the next successful health check repeats the login anyway
            }

            await PerformLoginAsync();
        });
    }

    // Cancels a repetition pending from a previous login attempt. Called on profile change,
    // on a login response and on connection loss, so that no stale repetition runs.
    private void CancelLoginRetry()
    {
        lock (_loginRetryLock)
        {
            _loginRetryAttempt = 0;
            if (!_loginRetryCancellation.IsCancellationRequested)
            {
                // Cancelling before replacing the source wakes any pending delay with an
                // OperationCanceledException; the fresh source lets later repetitions be
                // scheduled.
                _loginRetryCancellation.Cancel();
            }

            _loginRetryCancellation.Dispose();
            _loginRetryCancellation = new CancellationTokenSource();
        }
    }

    public void ReloadViews()
    {
        // The reload itself happens in the subscribers of ReloadMessage.
        _messageHub.Publish(new ReloadMessage());
    }

    private void OnDeviceUnavailable()
    {
        _retryLogin = true;
        // Unlike ScheduleLoginRetry, this waits a fixed 5 s, takes no cancellation token and does
        // not ask the health check.
        _ = Task.Run(async () =>
        {
            await Task.Delay(5000);
            if (_retryLogin)
            {
                _logger.LogWarning("The device became unavailable, the login is retried");
                await PerformLoginAsync();
            }
        });
    }

    public async Task ResetByodMode()
    {
        // A no-op outside byod mode.
        if (!IsByodMode)
        {
            return;
        }

        await DeleteByodProfiles();

        IsByodMode = false;
        var settings = _settingsStore.Get();
        settings.ByodMode = false;
        _settingsStore.Save(settings);

        // During a check-out, no profile is selected here; otherwise the first remaining profile
        // is loaded, or the NoProfiles screen is shown when none is left.
        if (!IsGoodByeMode)
        {
            if (_configurationProfileProvider.Profiles.Count == 0)
            {
                _handleUrlService.ShowLoadingScreen(ConnectionStatus.NoProfiles);
                return;
            }

            await SetSelectedConfigurationProfile(_configurationProfileProvider.Profiles.First());
        }

    }

    public async Task DeleteByodProfiles()
    {
        // Byod profiles are those with a non-empty AccessKey. They are copied to an array, so
        // enumeration does not overlap with the removals.
        var byodProfiles = _configurationProfileProvider.Profiles.Where(profile => !string.IsNullOrEmpty(profile.AccessKey)).ToArray();
        if (byodProfiles.Length > 0)
        {
            _logger.LogInformation("Deleting {ProfileCount} byod profiles", byodProfiles.Length);
            // the active profile is detached from the current profile provider and its runtime is stopped
            if (byodProfiles.Any(profile => profile.Id == _configurationProfileProvider.GetCurrent()?.Id))
            {
                // The current profile is unloaded before it is removed from the provider.
                await UnloadCurrentConfigurationProfile();
            }

            foreach (var byodProfile in byodProfiles)
            {
                await _configurationProfileProvider.RemoveProfileAsync(byodProfile);
            }
        }
    }

    private async Task CheckOut()
    {
        _logger.LogInformation("Byod guest checked out");
        // Set before ResetByodMode so that it selects no other profile; the check-out screen is
        // shown last, after the byod profiles are gone.
        IsGoodByeMode = true;
        await ResetByodMode();
        _handleUrlService.ShowLoadingScreen(ConnectionStatus.CheckOut);
    }

    private void ShowWebViewPage(string url = "", ConnectionStatus? connectionStatus = null)
    {
        // Always targets the main window. The empty default URL is what demo mode uses.
        _handleUrlService.UrlReceived(new WebViewPayload(VisualisationWindowIdentifier.Main, url, null, connectionStatus));
    }

    private void OnServerUnHealthy(ServerType serverType)
    {
        CancelLoginRetry();
        InvalidateSession();
        var activeProfile = _configurationProfileProvider.GetCurrent();
        // A certificate problem is recognised either by the id recorded from
        // SslCertificateRejectedMessage or by the trust service rejecting the main server host. It
        // is checked before the version mismatch and the generic connection states.
        if (activeProfile != null && (_sslRejectedProfileId == activeProfile.Id || _certificateTrustService.IsHostRejected(activeProfile.MainServerHost)))
        {
            // the TLS handshake failed against an untrusted certificate, the warning page is the answer
            OnSslError();
            _messageHub.Publish(new InitialConnectionSettledMessage());
            return;
        }

        if (_serverHealthCheckService.LastHealthCheckResult == ServerHealthCheckService.HealthCheckResult.VersionMismatch)
        {
            // the server version does not match the reference version
            _handleUrlService.ShowLoadingScreen(ConnectionStatus.VersionNotSupported,
                $"{_serverGateway.ReferenceVersion.Major}.{_serverGateway.ReferenceVersion.Minor}.{_serverGateway.ReferenceVersion.Build}",
                $"{_serverGateway.VisuVersion?.Major}.{_serverGateway.VisuVersion?.Minor}.{_serverGateway.VisuVersion?.Build}");

            // the settled state is signalled after the loading screen, so that the startup sequence waits on it
            _messageHub.Publish(new InitialConnectionSettledMessage());
            return;
        }

        var loadingStatus = new LoadingMessage();
        // Reconnecting is reported once an initial connection was made, connecting before that;
        // the active server type picks main or backup.
        if (_serverHealthCheckService.InitialConnectionEstablished)
        {
            loadingStatus.Message = (_serverHealthCheckService.ActiveServerType == ServerType.MainServer
                ? ConnectionStatus.ReconnectingMainServer
                : ConnectionStatus.ReconnectingBackupServer).ToString();
        }
        else
        {
            loadingStatus.Message = (_serverHealthCheckService.ActiveServerType == ServerType.MainServer
                ? ConnectionStatus.ConnectingMainServer
                : ConnectionStatus.ConnectingBackupServer).ToString();
        }

        if (IsByodMode)
        {
            // In byod mode only a generic detail is added, without the health check result.
            loadingStatus.Details.Add("ProfileLoadError");
        }
        else
        {
            if (serverType != _serverHealthCheckService.ActiveServerType)
            {
                // When the failing server differs from the active one, the detail is "ErrorOn"
                // followed by the name of the failing server type.
                loadingStatus.Details.Add($"ErrorOn{serverType}");
            }
            else
            {
                loadingStatus.Details.Add("Reason");
            }

            loadingStatus.Details.Add(_serverHealthCheckService.LastHealthCheckResult.ToString());
        }

        _handleUrlService.ShowLoadingScreen(loadingStatus);

        // the settled state is signalled after the loading screen, so that the startup sequence waits on it
        _messageHub.Publish(new InitialConnectionSettledMessage());
    }

    private void OnServerHealthy()
    {
        // A healthy connection clears the recorded certificate rejection.
        _sslRejectedProfileId = 0;
        // Blocks the calling thread until the login or the demo page is done, so the settled
        // message below is published only afterwards.
        Task.Run(LoadUrlAsync).Wait();

        // the settled state is signalled after the load (login or demo mode), so that the
        // startup sequence waits on it
        _messageHub.Publish(new InitialConnectionSettledMessage());
    }

    private async Task LoadUrlAsync()
    {
        // empty web view url - switch to demo mode
        if (_settingsStore.Get().IsDemoModeEnabled)
        {
            // Demo mode shows the page without logging in.
            ShowWebViewPage();
        }
        else
        {
            await PerformLoginAsync();
        }
    }

    private async Task UnloadCurrentConfigurationProfileInternal()
    {
        // Session flags are cleared without marking views as lost, because the view menus are
        // reset explicitly below.
        CancelLoginRetry(); // a repetition of the login against the previous profile is no longer worth while

        // The session flags and the last login status are cleared here. The view menus are reset
        // only when a profile was current.
        IsSessionEstablished = false;
        _viewsBelongToLostSession = false;
        _lastLoginConnectionStatus = null;
        var profile = _configurationProfileProvider.GetCurrent();
        if (profile != null)
        {
            _logger.LogInformation("Profile '{ProfileName}' was unloaded", profile.Name);

            // remove viewMenu
            await _viewMenuEntryService.ResetViewMenus();
        }

        // Stopped after the views are unloaded, which go to the active (main or backup) server.
        await _serverHealthCheckService.StopHealthCheckAsync();

        // clear session
        _authenticationService.ResetSessionToken();

        // remove current profile
        _configurationProfileProvider.RegisterCurrentProfile(0);
    }
}
