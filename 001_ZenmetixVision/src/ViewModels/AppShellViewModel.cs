using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Zenmetix.Vision.Model.Configuration;
using Zenmetix.Vision.Model.Messaging;
using Zenmetix.Vision.Model.Messaging.Messages;
using Zenmetix.Vision.Model.Models;
using Zenmetix.Vision.Model.Services;
using Zenmetix.Vision.UI.ViewModels;
using Zenmetix.Vision.Model.Constants;

namespace Zenmetix.Vision.ViewModels;

/// <summary>
/// View model controlling Menu items and view switches also handling Visualization windows and close VisualizationViews after current work
/// </summary>
public partial class AppShellViewModel : ViewModelBase, IQueryAttributable
{
    private readonly ILogger _logger;
    private readonly IMessageHub _messageHub;
    private readonly IViewMenuEntryService _viewMenuEntryService;
    private readonly VisuService _visuService;

    /// <summary>
    /// The currently active configuration profile.
    /// </summary>
    [ObservableProperty]
    private ConfigurationProfile? activeProfile;

    private ConfigurationProfile? _selectedProfile;

    /// <summary>
    /// Gets or sets the currently selected configuration profile. Setting a new value triggers profile change logic.
    /// </summary>
    public ConfigurationProfile? SelectedProfile
    {
        get => _selectedProfile;
        set
        {
            // SetProperty returns false when the value is unchanged, so re-selecting the same
            // profile does not trigger a second profile change.
            if (SetProperty(ref _selectedProfile, value))
            {
                ChangeProfile();
            }
        }
    }

    /// <summary>
    /// Gets the profile provider for loading configuration profiles.
    /// </summary>
    public IConfigurationProfileProvider ProfileProvider { get; }

    /// <summary>
    /// Gets or sets the configuration profile provider that manages configuration profiles
    /// </summary>
    public IConfigurationProfileProvider ConfigurationProfileProvider { get; set; }


    /// <summary>
    /// Initializes a new instance of the <see cref="AppShellViewModel"/> class.
    /// </summary>
    /// <param name="logger">The application logger.</param>
    /// <param name="profileProvider">The configuration profile provider.</param>
    /// <param name="messageHub">The message hub.</param>
    /// <param name="configurationProfileProvider">Provides access to configuration profiles</param>
    /// <param name="visuService">Manages visualization windows and configuration profile changes</param>
    /// <param name="viewMenuEntryService">Controls visibility of views dynamically</param>
    public AppShellViewModel(ILogger<AppShellViewModel> logger,IConfigurationProfileProvider profileProvider, IMessageHub messageHub, IConfigurationProfileProvider configurationProfileProvider, VisuService visuService, IViewMenuEntryService viewMenuEntryService)
    {
        _logger = logger;
        ProfileProvider = profileProvider;
        _messageHub = messageHub;
        _visuService = visuService;
        ConfigurationProfileProvider = configurationProfileProvider;
        _viewMenuEntryService = viewMenuEntryService;
        ConfigurationProfileProvider.PropertyChanged += ConfigurationProfileProviderOnPropertyChanged;
    }

    /// <inheritdoc/>
    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
    }
    /// <summary>
    /// Async void because it runs from a property setter; every exception must be caught here,
    /// since one escaping would not reach the caller.
    /// </summary>
    private async void ChangeProfile()
    {
        try
        {
            // The true argument is passed on every change made through SelectedProfile.
            await _visuService.SetSelectedConfigurationProfile(SelectedProfile,true);
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Cannot change profile");
        }
    }

    /// <summary>
    /// Updates the AppShellViewModel when the profile provider reports a property change.
    /// </summary>
    /// <param name="sender">The sender.</param>
    /// <param name="e">The event arguments indicating which property changed.</param>
    private void ConfigurationProfileProviderOnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Any property change on the provider, whatever its name, re-reads the current profile, so
        // ActiveProfile follows the provider rather than SelectedProfile.
        ActiveProfile = ConfigurationProfileProvider.GetCurrent();
    }

    /// <summary>
    /// Close requested VisualizationView or WebView when viewMenuEntry item tapped again after current anchor is completed
    /// </summary>
    /// <param name="view">The requested view identifier with<see cref="VisualisationWindowIdentifier"/>.</param>
    [RelayCommand]
    private void CloseWebView(VisualisationWindowIdentifier view)
    {
        // The closed message is published before the bounds check, so subscribers are told even
        // when no menu entry exists for this identifier.
        _messageHub.Publish(new VisualizationWindowClosedMessage(view));
        
        // The enum value is used as a list index, so entries must be kept in the same order as
        // VisualisationWindowIdentifier; values at or past the end only publish the message.
        if ((int)view < _viewMenuEntryService.ViewMenuEntries.Count)
        {
            // Both disabled and hidden, so the entry can neither be tapped nor seen until
            // something enables it again.
            _viewMenuEntryService.ViewMenuEntries[(int)view].IsEnabled = false;
            _viewMenuEntryService.ViewMenuEntries[(int)view].IsVisible=false;
        }
    }
}
