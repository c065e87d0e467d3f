/*
 * Runs a view-selection page with profiles, view menu entries and commands that switch to or close
 * a visualisation view. Both commands index the menu entries by the identifier's numeric value, so
 * entry order must match identifier values. Closing always refreshes the client viewport
 * parameters.
 */
using System;
using System.Collections.ObjectModel;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Mopups.Services;
using Zenmetix.Vision.Model.Configuration;
using Zenmetix.Vision.Model.Constants;
using Zenmetix.Vision.Model.Messaging;
using Zenmetix.Vision.Model.Messaging.Messages;
using Zenmetix.Vision.Model.Models;
using Zenmetix.Vision.Model.Services;

namespace Zenmetix.Vision.UI.ViewModels;

public partial class ViewSelectionPageViewModel : ViewModelBase
{
    private readonly IConfigurationProfileProvider _profileProvider;
    private readonly IViewMenuEntryService _viewMenuEntryService;
    private readonly VisuService _visuService;
    private readonly UpdateClientParamsService _updateClientParamsService;
    private readonly IMessageHub _messageHub;
    private readonly ILogger<ViewSelectionPageViewModel> _logger;
    public ViewSelectionPageViewModel(
        IConfigurationProfileProvider profileProvider,
        IViewMenuEntryService viewMenuEntryService,
        VisuService visuService,
        UpdateClientParamsService updateClientParamsService,
        IMessageHub messageHub,
        ILogger<ViewSelectionPageViewModel> logger)
    {
        _profileProvider = profileProvider;
        _viewMenuEntryService = viewMenuEntryService;
        _visuService = visuService;
        _updateClientParamsService = updateClientParamsService;
        _messageHub = messageHub;
        _logger = logger;
    }

    public ObservableCollection<ConfigurationProfile> Profiles => _profileProvider.Profiles;

    public Collection<VisualisationViewEntry> ViewMenuEntries => _viewMenuEntryService.ViewMenuEntries;

    [RelayCommand]
    private void GoToView(VisualisationWindowIdentifier identifier)
    {
        // Unlike in CloseView, no range check guards this index, so an out-of-range identifier
        // throws ArgumentOutOfRangeException.
        VisualisationViewEntry menuEntry = _viewMenuEntryService.ViewMenuEntries[(int)identifier];
        // The Main view can always be shown; any other view is skipped while its entry is
        // disabled.
        if (identifier != VisualisationWindowIdentifier.Main && menuEntry.IsEnabled == false)
            return;

        // The comparison uses the previous selection, so choosing the view that is already
        // selected keeps its zoom.
        if (_viewMenuEntryService.SelectedViewEntry.Identifier != identifier)
            _messageHub.Publish(new ResetZoomMessage());

        // Every entry whose identifier differs from the target is hidden, so only the requested
        // view stays visible.
        foreach (var entry in _viewMenuEntryService.ViewMenuEntries)
        {
            entry.IsVisible = entry.Identifier == identifier;
        }

        _viewMenuEntryService.SelectedViewEntry = _viewMenuEntryService.ViewMenuEntries[(int)identifier];
    }

    [RelayCommand]
    private async Task CloseView(VisualisationWindowIdentifier identifier)
    {
        bool wasSelected = false;
        try
        {
            // An out-of-range identifier skips the close but still reaches the finally block,
            // which refreshes the client parameters.
            if ((int)identifier < _viewMenuEntryService.ViewMenuEntries.Count)
            {
                var viewMenuEntry = _viewMenuEntryService.ViewMenuEntries[(int)identifier];
                // This is captured before the await, so it reflects the selection at the moment
                // the close was requested.
                wasSelected = viewMenuEntry == _viewMenuEntryService.SelectedViewEntry;
                await _viewMenuEntryService.CloseViewEntry(viewMenuEntry);
            }
        }
        catch (Exception ex)
        {
            // The failure is logged and swallowed, and wasSelected keeps whatever value it had
            // when the exception was thrown.
            _logger.LogError(ex, "Unable to close view entry");
        }
        finally
        {
            // This runs after success, failure or a skipped close, and passes the current viewport
            // height and width.
            _updateClientParamsService.UpdateClientParams(_visuService.ViewPortHeight, _visuService.ViewPortWidth);
        }
        if (wasSelected)
        {
            try
            {
                // This pops the topmost popup with animation, and any exception it raises is
                // ignored.
                await MopupService.Instance.PopAsync(true);
            }
            catch { }
        }
    }
}
