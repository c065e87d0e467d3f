using System.Web;
using Microsoft.Extensions.Logging;
using Zenmetix.Vision.Model.Configuration;
using Zenmetix.Vision.Model.Messaging;
using Zenmetix.Vision.Model.Messaging.Messages;
using Zenmetix.Vision.Model.Models;
using Zenmetix.Vision.Model.Server;

namespace Zenmetix.Vision.Model.Services;

/// <summary>
/// Sends the view size to the server and reloads views; requests are stacked so only the newest
/// size is sent.
/// </summary>
public class UpdateClientParamsService
{
    private readonly IAuthenticationService _authenticationService;
    private readonly IConfigurationProfileProvider _configurationProfileProvider;
    private readonly IServerGateway _serverGateway;
    private readonly IServerHealthCheckService _serverHealthCheckService;
    private readonly Stack<ViewPortResolution> _stack;
    private readonly IViewMenuEntryService _viewMenuEntryService;
    private readonly VisuService _visuService;
    private readonly AutoResetEvent _workInProgress;
    private ViewPortResolution? _transmittedResolution;
    /// <summary>
    /// Static, so all instances share one lock.
    /// </summary>
    private static readonly object _stackLock = new();

    public UpdateClientParamsService(IConfigurationProfileProvider configurationProfileProvider,
        IServerHealthCheckService serverHealthCheckService, IAuthenticationService authenticationService,
        IViewMenuEntryService viewMenuEntryService, IServerGateway serverGateway, VisuService visuService, IMessageHub messageHub)
    {
        _configurationProfileProvider = configurationProfileProvider;
        _serverHealthCheckService = serverHealthCheckService;
        _authenticationService = authenticationService;
        _viewMenuEntryService = viewMenuEntryService;
        _serverGateway = serverGateway;
        _visuService = visuService;
        _stack = new Stack<ViewPortResolution>();
        // Starts signalled so the first ExecuteLatestRequest gets in.
        _workInProgress = new AutoResetEvent(true);
        messageHub.Subscribe<ClientParamsTransmittedMessage>(OnClientParamsTransmitted);
        messageHub.Subscribe<CurrentProfileChangedMessage>(OnCurrentProfileChanged);
    }

    public void UpdateClientParams(int viewPortHeight, int viewPortWidth)
    {
        // The size is stored even when it is not sent, so a later transmitted message can resend
        // it.
        _visuService.ViewPortHeight = viewPortHeight;
        _visuService.ViewPortWidth = viewPortWidth;

        // A negative size is stored but never sent.
        if (viewPortHeight < 0 || viewPortWidth < 0) return;
        if (!_serverHealthCheckService.IsServerHealthy) return;

        lock (_stackLock)
        {
            _stack.Push(new ViewPortResolution
            {
                ViewPortHeight = viewPortHeight,
                ViewPortWidth = viewPortWidth
            });
        }

        _ = Task.Run(ExecuteLatestRequest);
    }

    private void OnClientParamsTransmitted(ClientParamsTransmittedMessage message)
    {
        _transmittedResolution = new ViewPortResolution { ViewPortWidth = message.ViewPortWidth, ViewPortHeight = message.ViewPortHeight };
        // A server-side transmission is re-checked against the current size; if they match,
        // ExecuteRequest skips the send.
        UpdateClientParams(_visuService.ViewPortHeight, _visuService.ViewPortWidth);
    }

    private void OnCurrentProfileChanged(CurrentProfileChangedMessage message)
    {
        // The old resolution belongs to the previous profile, so the next size is always sent.
        _transmittedResolution = null;
        lock (_stackLock)
            _stack.Clear();
    }

    /// <summary>
    /// Identifies a resize that was caused only because the on-screen (soft) keyboard appeared/disappeared:
    /// the width is unchanged, only the height differs. Used on Android/iOS only. Such resizes must not be
    /// forwarded to the server: the keyboard is not part of the client resolution and would otherwise trigger an
    /// endless reload loop.
    /// </summary>
    private bool IsSoftKeyboardResize(ViewPortResolution request)
    {
        if (!OperatingSystem.IsAndroid() && !OperatingSystem.IsIOS())
        {
            return false;
        }

        var previousResolution = _transmittedResolution;
        return previousResolution != null
               && previousResolution.ViewPortWidth == request.ViewPortWidth
               && previousResolution.ViewPortHeight != request.ViewPortHeight;
    }

    private async Task ExecuteLatestRequest()
    {
        // Guard to allow only one task executing at a time
        if (!_workInProgress.WaitOne(0)) return;

        try
        {
            while (true)
            {
                ViewPortResolution request;
                int stackCount;
                lock (_stackLock)
                {
                    if (_stack.Count == 0) return;
                    // Peek, not Pop: the request stays stacked until it or a newer one succeeds.
                    request = _stack.Peek();
                    stackCount = _stack.Count;
                }

                if (await ExecuteRequest(request))
                {
                    lock (_stackLock)
                    {
                        // Check that nothing was added while executing the request
                        if (stackCount == _stack.Count)
                        {
                            _stack.Clear();
                            return;
                        }
                    }
                }

                // After a failed send the same request is retried every 50 ms until it succeeds or
                // a newer one replaces it.
                await Task.Delay(TimeSpan.FromMilliseconds(50));
            }
        }
        finally
        {
            _workInProgress.Set();
            // A size pushed after the stack was found empty, but before the event was set, found
            // the guard closed; it is sent here.
            lock (_stackLock)
                if (_stack.Count > 0) _ = Task.Run(ExecuteLatestRequest);
        }
    }

    private async Task<bool> ExecuteRequest(ViewPortResolution request)
    {
        try
        {
            var configurationProfile = _configurationProfileProvider.GetCurrent();
            var viewMenuEntry = _viewMenuEntryService.SelectedViewEntry;
            // True means done: no profile or no healthy server drops the request without a retry.
            if (configurationProfile == null || !_serverHealthCheckService.IsServerHealthy) return true;

            // Check if client params were had been transmitted while client params update tas was waiting in queue
            var transmittedResolution = _transmittedResolution;
            if (transmittedResolution != null && transmittedResolution.ViewPortWidth == request.ViewPortWidth &&
                transmittedResolution.ViewPortHeight == request.ViewPortHeight) return true;

            // Ignore height changes caused by the on-screen (soft) keyboard so that it does not trigger
            // reload requests. See IsSoftKeyboardResize for details.
            if (IsSoftKeyboardResize(request)) return true;

            var serverParametersToCheck = configurationProfile.GetServerParameters(_serverHealthCheckService.ActiveServerType);
            if (!await _serverGateway.UpdateClientParams(serverParametersToCheck.Endpoint!, HttpUtility.UrlEncode(configurationProfile.DeviceName),
                    _authenticationService.SessionToken, viewMenuEntry.Identifier.ToString(),
                    serverParametersToCheck.Timeout, request.ViewPortWidth, request.ViewPortHeight))
                return false;

            // Stored only after the server accepted the size, so a failed send is retried.
            _transmittedResolution = request;
            _visuService.ReloadViews();
            return true;
        }
        catch (Exception)
        {
            return false;
        }
    }

    private class ViewPortResolution
    {
        public int ViewPortHeight { get; set; }

        public int ViewPortWidth { get; set; }
    }
}
