/*
 * Polls the active server of a configuration profile on a background loop and turns each result
 * into a health state, callbacks and log entries. StartHealthCheck stores the profile and
 * callbacks and starts one loop task. PerformHealthCheck runs CheckServerHealthAsync, then waits
 * out an interval chosen by the polling mode or by a short retry period. SetPollingMode wakes the
 * waiting loop through a one-slot semaphore, and StopHealthCheckAsync cancels the loop and resets
 * the state. A lost connection is reported only after repeated failures, and each report switches
 * between main and backup server when a backup is enabled.
 */
using System.Diagnostics.CodeAnalysis;
using Microsoft.Extensions.Logging;
using Zenmetix.Vision.Model.Messaging;
using Zenmetix.Vision.Model.Messaging.Messages;
using Zenmetix.Vision.Model.Models;
using Zenmetix.Vision.Model.Server;
using Zenmetix.Vision.Model.Settings;
using ILogger = Microsoft.Extensions.Logging.ILogger;

namespace Zenmetix.Vision.Model.Services;

public class ServerHealthCheckService : IServerHealthCheckService
{
    private readonly IAuthenticationService _authenticationService;
    private readonly ILogger _logger;
    private readonly IServerGateway _serverGateway;
    private readonly ISettingsStore _settingsStore;
    private readonly IMessageHub _messageHub;
    
    /// <summary>
    /// Read on every check, so a later StartHealthCheck call changes the checked profile without
    /// restarting the loop.
    /// </summary>
    private ConfigurationProfile? _configurationProfile;
    /// <summary>
    /// Replaced on each start and disposed on stop; the loop waits, the gateway call and the iOS
    /// race all observe this one source.
    /// </summary>
    private CancellationTokenSource _cancellationTokenSource = new();
    private const int ForegroundIntervalMs = 5000;
    private const int BackgroundIntervalMs = 30000;
    private const int RetryIntervalMs = 2000; // Used while a failed check is being verified (see _isRetryingBeforeConnectionLoss)
    /// <summary>
    /// Starts empty with a maximum count of one; the loop waits on it both while paused and between
    /// checks, so a release ends either wait early.
    /// </summary>
    private readonly SemaphoreSlim _pollingWakeUp = new(0, 1);
    private readonly Lock _pollingModeLock = new();
    /// <summary>
    /// Volatile because the loop thread reads it without taking the lock.
    /// </summary>
    private volatile PollingMode _pollingMode = PollingMode.Foreground;
    /// <summary>
    /// Set while a failure that follows a healthy state is being retried; it shortens the interval
    /// and suppresses transition logging.
    /// </summary>
    private bool _isRetryingBeforeConnectionLoss;
    private Task? _healthCheckTask;
    private Action? _onServerHealthy;
    private Action<ServerType>? _onServerUnHealthy;
    /// <summary>
    /// Consecutive failed checks; reset by a healthy result or by a stop.
    /// </summary>
    private int _unHealthyServerCount;
    
    // Last health state that was logged; used to prevent log spam.
    private string? _lastLoggedHealthState;

    /// <summary>
    /// Retrying takes precedence over the polling mode; Paused never reaches this value because the
    /// loop waits on the semaphore instead.
    /// </summary>
    private int CurrentInterval =>
        _isRetryingBeforeConnectionLoss ? RetryIntervalMs
        : _pollingMode == PollingMode.Foreground ? ForegroundIntervalMs
        : BackgroundIntervalMs;

    public ServerHealthCheckService(ISettingsStore settingsStore, IServerGateway serverGateway,
        IAuthenticationService authenticationService, ILogger<ServerHealthCheckService> logger, IMessageHub messageHub)
    {
        _serverGateway = serverGateway;
        _authenticationService = authenticationService;
        _logger = logger;
        _settingsStore = settingsStore;
        _messageHub = messageHub;
    }

    public bool IsServerHealthy { get; private set; }
    public bool InitialConnectionEstablished { get; private set; }
    public HealthCheckResult LastHealthCheckResult { get; private set; }
    public ServerType ActiveServerType { get; private set; }
    public bool IsRunning => _healthCheckTask is { IsCompleted: false } && !_cancellationTokenSource.IsCancellationRequested;

    public void StartHealthCheck(ConfigurationProfile profile, ServerType serverType, Action onServerHealthy,
        Action<ServerType> onServerUnHealthy)
    {
        _configurationProfile = profile;
        // Also the server checked next; CheckServerHealthAsync changes it after a reported
        // failure.
        ActiveServerType = serverType;
        InitialConnectionEstablished = false;
        _onServerHealthy = onServerHealthy;
        _onServerUnHealthy = onServerUnHealthy;
        
        var settings = _settingsStore.Get();
        // The flag is cleared before the message is published, so each setting of it yields one
        // publication.
        if (settings.ClearWebCache)
        {
            _settingsStore.Update(s => s.ClearWebCache = false);
            _messageHub.Publish(new ClearWebCacheMessage { ShowMessage = false });
        }
        _lastLoggedHealthState = null;
        _logger.LogInformation("Profile '{ProfileName}': starting connection check on {ServerType} {Host}",
            profile.Name, serverType, profile.GetServerParameters(serverType).Endpoint);

        // A running loop is kept: it reads the new profile, server type and callbacks on its next
        // check, so only one loop exists at a time.
        if (_healthCheckTask == null || _healthCheckTask.IsCompleted)
        {
            _cancellationTokenSource = new CancellationTokenSource();
            _healthCheckTask = Task.Run(PerformHealthCheck, _cancellationTokenSource.Token);
        }
    }

    public void SetPollingMode(PollingMode mode)
    {
        using var scope = _pollingModeLock.EnterScope();
        if (_pollingMode == mode) return;
        _pollingMode = mode;
        _logger.LogInformation("The connection check switches to {PollingMode}", mode);

        // Released only when nothing is pending, since a second release would exceed the maximum
        // of one and throw; this wakes a paused or waiting loop so the new interval applies at
        // once.
        if (mode != PollingMode.Paused && _pollingWakeUp.CurrentCount == 0)
            _pollingWakeUp.Release();
    }

    public async Task StopHealthCheckAsync()
    {
        if (_healthCheckTask is { IsCompleted: false })
        {
            _logger.LogInformation("Profile '{ProfileName}': stopping the connection check", _configurationProfile?.Name ?? "_NONE_");
            // Cancelling ends the semaphore waits and the gateway call; the awaited task then
            // finishes through a break or an OperationCanceledException.
            await _cancellationTokenSource.CancelAsync();
            try
            {
                await _healthCheckTask;
            }
            catch (OperationCanceledException)
            {
                // Cancellation is the expected way to stop health-check
            }
            finally
            {
                _cancellationTokenSource.Dispose();
            }
        }

        // Runs even when no loop was running, so the next start begins unhealthy, on the main
        // server, with no pending retry.
        IsServerHealthy = false;
        ActiveServerType = ServerType.MainServer;
        _unHealthyServerCount = 0;
        _isRetryingBeforeConnectionLoss = false;
    }

    private async Task PerformHealthCheck()
    {
        while (!_cancellationTokenSource.IsCancellationRequested)
        {
            if (_pollingMode == PollingMode.Paused)
            {
                // Wakes on SetPollingMode; a stop throws OperationCanceledException here, which
                // ends the task.
                await _pollingWakeUp.WaitAsync(_cancellationTokenSource.Token);
                continue;
            }

            var checkStart = DateTime.UtcNow;
            try
            {
                await CheckServerHealthAsync();
            }
            catch (OperationCanceledException) when (_cancellationTokenSource.IsCancellationRequested)
            {
                break;
            }
            catch (Exception e)
            {
                // Any other error is logged and polling continues.
                _logger.LogError(e, "Unhandled error during health check. Health check continues.");
            }

            if (_cancellationTokenSource.IsCancellationRequested) break;

            // The check's own duration is subtracted: in foreground mode a check that took 1.2 s
            // leaves a wait of 3.8 s, and a check slower than the interval starts the next one
            // immediately.
            var delay = TimeSpan.FromMilliseconds(CurrentInterval) - (DateTime.UtcNow - checkStart);
            if (delay > TimeSpan.Zero)
                await _pollingWakeUp.WaitAsync(delay, _cancellationTokenSource.Token);
        }
    }
    
    // Returns true (and records the state) only if the health state changed.
    private bool HasHealthStateChanged(string state)
    {
        if (state == _lastLoggedHealthState) return false;
        _lastLoggedHealthState = state;
        return true;
    }

    /// Logs a change of the health state: recovery or transition to unhealthy.
    private void LogHealthTransition(ServerType checkedServerType, bool isHealthy, int failedAttempts,
        Exception? unexpectedException)
    {
        // The key joins result, health and server, so a repeated unhealthy result on the same
        // server is logged once, while a change in any part is logged again.
        if (!HasHealthStateChanged($"{LastHealthCheckResult}|{isHealthy}|{checkedServerType}")) return;
        var profileName = _configurationProfile?.Name ?? "";
        var host = _configurationProfile?.GetServerParameters(checkedServerType).Endpoint ?? "";

        if (isHealthy)
        {
            // failedAttempts is the count before this check; for example three failures followed
            // by a success logs "after 3 failed attempts".
            if (failedAttempts > 0)
                _logger.LogInformation("Profile '{ProfileName}': {ServerType} {Host} is reachable again after {FailedAttempts} failed attempts",
                    profileName, checkedServerType, host, failedAttempts);
            else
                _logger.LogInformation("Profile '{ProfileName}': {ServerType} {Host} is reachable",
                    profileName, checkedServerType, host);
            return;
        }

        if (unexpectedException != null)
            _logger.LogError(unexpectedException, "Profile '{ProfileName}': unexpected error while checking {ServerType} {Host}",
                profileName, checkedServerType, host);
        else
            _logger.LogWarning("Profile '{ProfileName}': {ServerType} {Host} is not reachable ({Result})",
                profileName, checkedServerType, host, LastHealthCheckResult);
    }

    private async Task CheckServerHealthAsync()
    {
        var wasPreviouslyHealthy = IsServerHealthy;
        // Demo mode reports healthy on every cycle and leaves IsServerHealthy and the counters
        // unchanged.
        if (_settingsStore.Get().IsDemoModeEnabled)
        {
            _onServerHealthy?.Invoke();
            return;
        }

        // Without a profile the check is skipped without touching health state or counters.
        if (_configurationProfile is not { } profile)
        {
            if (HasHealthStateChanged("skipped, no configuration profile"))
                _logger.LogDebug("Server health: skipped, no configuration profile set");
            return;
        }

        var serverParametersToCheck = profile.GetServerParameters(ActiveServerType);
        if (string.IsNullOrEmpty(serverParametersToCheck.Endpoint))
        {
            if (HasHealthStateChanged($"skipped, no endpoint for {ActiveServerType}"))
                _logger.LogWarning("Profile '{ProfileName}': no endpoint configured for {ServerType}",
                    profile.Name, ActiveServerType);
            return;
        }

        // Captured before the counter changes, for the recovery log message.
        var failedAttemptsBeforeCheck = _unHealthyServerCount;
        Exception? unexpectedException = null;
        bool isHealthy;
        try
        {
            // iOS: Timeout on Connect does not work properly
            if (DeviceInfo.Platform == DevicePlatform.iOS)
            {
                // The gateway timeout is not relied on here: cancellation and an own delay of the
                // configured timeout race the check; losing to the delay counts as
                // ConnectionTimeout, losing to cancellation ends the check below.
                var cancelTcs = new TaskCompletionSource<object>();
                using var cancelRegistration = _cancellationTokenSource.Token.Register(() => cancelTcs.TrySetCanceled());

                var healthCheckTask = _serverGateway.CheckHealthAsync(_authenticationService.SessionToken, serverParametersToCheck.Endpoint,
                    serverParametersToCheck.Timeout, _cancellationTokenSource);

                var winner = await Task.WhenAny(healthCheckTask, cancelTcs.Task,
                    Task.Delay(TimeSpan.FromSeconds(serverParametersToCheck.Timeout)));
                // If cancellation won, ConnectionTimeout is assigned, but the cancellation check
                // below throws before it counts as a result.
                LastHealthCheckResult = winner == healthCheckTask
                    ? await healthCheckTask
                    : HealthCheckResult.ConnectionTimeout;
            }
            else
            {
                LastHealthCheckResult = await _serverGateway.CheckHealthAsync(_authenticationService.SessionToken,
                    serverParametersToCheck.Endpoint, serverParametersToCheck.Timeout, _cancellationTokenSource);
            }

            // A check cut short by a stop is no result; the loop ends on the cancellation.
            _cancellationTokenSource.Token.ThrowIfCancellationRequested();
            isHealthy = LastHealthCheckResult == HealthCheckResult.Healthy;
        }
        catch (HttpRequestException httpRequestException)
        {
            unexpectedException = httpRequestException;
            isHealthy = false;
            LastHealthCheckResult = HealthCheckResult.HttpRequestException;
        }
        catch (Exception e) when (e is not OperationCanceledException || !_cancellationTokenSource.IsCancellationRequested)
        {
            // The filter also catches an OperationCanceledException that did not come from a stop,
            // such as a request timeout, and counts it as GeneralError; one caused by a stop
            // passes on to PerformHealthCheck.
            unexpectedException = e;
            isHealthy = false;
            LastHealthCheckResult = HealthCheckResult.GeneralError;
        }

        // A version mismatch is reported at once, bypassing the retry counter, the server switch
        // and the IsServerHealthy update.
        if (LastHealthCheckResult == HealthCheckResult.VersionMismatch)
        {
            if (HasHealthStateChanged($"version not supported on {ActiveServerType}"))
                _logger.LogWarning("Profile '{ProfileName}': the version of {ServerType} is not supported", profile.Name, ActiveServerType);
            _onServerUnHealthy?.Invoke(ActiveServerType);
            return;
        }

        // Cleared on every evaluated result, so only the retry branch below sets it again.
        _isRetryingBeforeConnectionLoss = false;
        if (isHealthy)
        {
            InitialConnectionEstablished = true;
            _unHealthyServerCount = 0;
        }
        else
        {
            _unHealthyServerCount++;

            // On first loss of connection: try again immediately before switching to fallback server or showing error page.
            if (_unHealthyServerCount < 3 & wasPreviouslyHealthy)
            {
                // Because IsServerHealthy stays true, the next failure is retried too: after a
                // healthy state, failures one and two are retried at 2 s intervals and the third
                // is reported as unhealthy.
                isHealthy = true; // Do not inform that connection to server got lost.
                _isRetryingBeforeConnectionLoss = true;
                _logger.LogInformation("Profile '{ProfileName}': {ServerType} did not answer ({Result}), retrying before reporting a connection loss",
                    profile.Name, ActiveServerType, LastHealthCheckResult);
            }
        }
        var checkedServerType = ActiveServerType;

        if (!isHealthy)
        {
            // With a backup enabled, checks alternate between main and backup after each reported
            // failure; without one they always return to the main server.
            ActiveServerType = profile.IsBackupServerEnabled
                ? ActiveServerType == ServerType.MainServer ? ServerType.BackupServer : ServerType.MainServer
                : ServerType.MainServer;
            // Receives the server that failed, not the one chosen for the next check.
            _onServerUnHealthy?.Invoke(checkedServerType);
        }

        if (!_isRetryingBeforeConnectionLoss)
        {
            LogHealthTransition(checkedServerType, isHealthy, failedAttemptsBeforeCheck, unexpectedException);
        }
        // Called only on a change to healthy, so steady healthy results do not repeat the
        // callback.
        if (isHealthy && !wasPreviouslyHealthy)
            _onServerHealthy?.Invoke();

        IsServerHealthy = isHealthy;
    }

    /// <summary>
    /// Besides the gateway's own results, the service sets ConnectionTimeout, HttpRequestException
    /// and GeneralError itself.
    /// </summary>
    public enum HealthCheckResult
    {
        Healthy,
        ConnectionTimeout,
        VersionMismatch,
        GeneralError,
        ServerNotActive,
        HttpRequestException
    }

    public enum PollingMode
    {
        Foreground, // Fast polling (5 s): a UI page using the health state is in the foreground
        Background, // Slow polling (30 s): health state is still monitored
        /// <summary>
        /// Stops checks until SetPollingMode selects another mode or the loop is stopped.
        /// </summary>
        Paused
    }
}
