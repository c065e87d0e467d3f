/*
 * Keeps the fixed set of visualisation view entries behind the view menu and tracks which one is
 * selected, with change notification from Prism's BindableBase. The constructor builds seven
 * entries and selects the main one. Closing an entry hides and disables it unless it is the main
 * view, tells the server the page unloaded when a session exists, blanks its source, publishes a
 * closed message and falls back to the main view if the closed entry was selected.
 * DiscardViewEntries does the same local reset with no server call or message, and ResetViewMenus
 * closes every entry in turn.
 */
using System.Collections.ObjectModel;
using System.Web;
using Zenmetix.Vision.Model.Configuration;
using Zenmetix.Vision.Model.Constants;
using Zenmetix.Vision.Model.Messaging;
using Zenmetix.Vision.Model.Messaging.Messages;
using Zenmetix.Vision.Model.Models;
using Zenmetix.Vision.Model.Server;
using Prism.Mvvm;

namespace Zenmetix.Vision.Model.Services;

public class ViewMenuEntryService : BindableBase, IViewMenuEntryService
{
    private readonly IAuthenticationService _authenticationService;
    private readonly IConfigurationProfileProvider _configurationProfileProvider;
    private readonly IMessageHub _messageHub;
    private readonly IServerGateway _serverGateway;
    private readonly IServerHealthCheckService _serverHealthCheckService;

    private VisualisationViewEntry? _selectedViewEntry;

    public VisualisationViewEntry? SelectedViewEntry
    {
        get => _selectedViewEntry;
        // SetProperty raises PropertyChanged only when the new value differs from the stored one.
        set => SetProperty(ref _selectedViewEntry, value);
    }

    /// <summary>
    /// Replaced only in InitializeViewEntries; after that the same entry instances are changed in
    /// place, and the collection itself raises no change events.
    /// </summary>
    public Collection<VisualisationViewEntry?> ViewMenuEntries { get; private set; } = new();

    public ViewMenuEntryService(
        IConfigurationProfileProvider configurationProfileProvider,
        IServerHealthCheckService serverHealthCheckService,
        IAuthenticationService authenticationService,
        IServerGateway serverGateway,
        IMessageHub messageHub)
    {
        _configurationProfileProvider = configurationProfileProvider;
        _serverHealthCheckService = serverHealthCheckService;
        _authenticationService = authenticationService;
        _serverGateway = serverGateway;
        _messageHub = messageHub;
        // Because this runs in the constructor, the main entry is already selected, enabled and
        // visible once construction finishes.
        InitializeViewEntries();
    }

    public async Task CloseViewEntry(VisualisationViewEntry? viewMenuEntry)
    {
        // Reset the view.
        if (viewMenuEntry.Identifier != VisualisationWindowIdentifier.Main)
        {
            // The main entry skips this step, so it stays enabled and visible after being closed.
            viewMenuEntry.IsEnabled = false;
            viewMenuEntry.IsVisible = false;
            viewMenuEntry.Identifier = viewMenuEntry.Identifier;
            viewMenuEntry.PreviewImage = null;
        }

        // The server unload is awaited before Source is blanked and before the closed message is
        // published.
        await PerformPageUnload(viewMenuEntry);
        viewMenuEntry.Source = "about:blank";

        _messageHub.Publish(new VisualizationWindowClosedMessage(viewMenuEntry.Identifier));

        // This is a reference comparison. If the main entry itself was selected and closed, it is
        // selected again and re-enabled.
        if (viewMenuEntry == SelectedViewEntry)
        {
            var mainViewEntry = ViewMenuEntries.FirstOrDefault(entry =>
                entry.Identifier == VisualisationWindowIdentifier.Main);

            if (mainViewEntry != null)
            {
                SelectedViewEntry = mainViewEntry;
                SelectedViewEntry.IsEnabled = true;
                SelectedViewEntry.IsVisible = true;
            }
        }
    }

    public void DiscardViewEntries()
    {
        // The main entry is only made visible here, not enabled. Unlike CloseViewEntry, nothing
        // here is sent to the server and no messages are published.
        foreach (var viewEntry in ViewMenuEntries)
            if (viewEntry.Identifier == VisualisationWindowIdentifier.Main)
            {
                viewEntry.IsVisible = true;
            }
            else
            {
                viewEntry.IsEnabled = false;
                viewEntry.IsVisible = false;
                viewEntry.PreviewImage = null;
                viewEntry.Source = "about:blank";
            }

        // The main entry is always present because InitializeViewEntries creates it, so this
        // lookup does not throw.
        SelectedViewEntry = GetViewEntryById(VisualisationWindowIdentifier.Main);
    }

    public async Task ResetViewMenus()
    {
        // Entries are closed one after another, and each close can wait on the server. The main
        // entry is closed too, so its page is also unloaded and blanked.
        foreach (var viewEntry in ViewMenuEntries) await CloseViewEntry(viewEntry);
    }

    public VisualisationViewEntry GetViewEntryById(VisualisationWindowIdentifier identifier)
    {
        // This is a linear search that returns the first match and throws rather than returning
        // null for an unknown identifier.
        foreach (var viewEntry in ViewMenuEntries)
            if (viewEntry.Identifier == identifier)
                return viewEntry;

        throw new ArgumentException($"Could not find view with the identifier [{identifier}]");
    }

    private void InitializeViewEntries()
    {
        // Order matters because index 0 is read below as the main view.
        ViewMenuEntries = new Collection<VisualisationViewEntry?>
        {
            // The first entry represents the main view.
            new(VisualisationWindowIdentifier.Main, true),
            new VisualisationViewEntry(VisualisationWindowIdentifier.View2),
            new VisualisationViewEntry(VisualisationWindowIdentifier.View3),
            new VisualisationViewEntry(VisualisationWindowIdentifier.MainWindow),
            new VisualisationViewEntry(VisualisationWindowIdentifier.SubWindow1),
            new VisualisationViewEntry(VisualisationWindowIdentifier.SubWindow2),
            new VisualisationViewEntry(VisualisationWindowIdentifier.SubWindow3)
        };

        SelectedViewEntry = ViewMenuEntries[0];
        SelectedViewEntry.IsEnabled = true;
        SelectedViewEntry.IsVisible = true;
    }

    private async Task PerformPageUnload(VisualisationViewEntry viewMenuEntry)
    {
        // Any exception is swallowed, so a failed unload never stops the entry from being closed.
        try
        {
            // Exit early if we are not logged in.
            if (string.IsNullOrEmpty(_authenticationService.SessionToken))
            {
                return;
            }

            // Skip if the view is irrelevant
            if (viewMenuEntry.Identifier != VisualisationWindowIdentifier.Main
                && viewMenuEntry.Identifier != VisualisationWindowIdentifier.View2
                && viewMenuEntry.Identifier != VisualisationWindowIdentifier.View3)
            {
                return;
            }
            
            // Get the server endpoint and timeout from the current profile
            var profile = _configurationProfileProvider.GetCurrent();
            if (profile == null)
            {
                return;
            }

            // Server parameters depend on whichever server type is active when the entry closes,
            // not when it was opened.
            var serverParameters = profile.GetServerParameters(_serverHealthCheckService.ActiveServerType);
            // The device name is URL-encoded, and the view is sent by its enum name, for example
            // "View2".
            await _serverGateway.PageUnload(serverParameters.Endpoint,
                HttpUtility.UrlEncode(profile.DeviceName), _authenticationService.SessionToken,
                viewMenuEntry.Identifier.ToString(), serverParameters.Timeout);
        }
        catch (Exception)
        {
        }
    }
}
