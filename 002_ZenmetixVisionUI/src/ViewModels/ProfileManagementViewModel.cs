/*
 * Backs a page that lists the configuration profiles held by the profile provider. It offers them
 * as a flat list ending in an add tile or as rows of four, plus commands to open, edit, delete and
 * mark a profile for auto start. Changes to the provider's collection re-raise every derived
 * property so bindings refresh. Opening a profile reloads it through VisuService only when needed,
 * then navigates to the visualisation. A hint about the missing auto-start profile stays expanded
 * for a fixed period, and each new call cancels the previous wait.
 */
using System.Collections.ObjectModel;
using System.ComponentModel.Design;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Networking;
using Mopups.Services;
using Zenmetix.Vision.Model.Configuration;
using Zenmetix.Vision.Model.Localization;
using Zenmetix.Vision.Model.Messaging;
using Zenmetix.Vision.Model.Messaging.Messages;
using Zenmetix.Vision.Model.Models;
using Zenmetix.Vision.Model.Services;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.DependencyInjection;
using Zenmetix.Vision.UI.Views;

namespace Zenmetix.Vision.UI.ViewModels;

public partial class ProfileManagementViewModel : ViewModelBase, IQueryAttributable
{
    private readonly IConfigurationProfileProvider _configurationProfileProvider;
    private readonly ILogger _logger;
    private readonly VisuService _visuService;
    private readonly ITranslationProvider _translationProvider;
    private ConfigurationProfile? _selectedProfile;
    private const int AutoStartHintVisibleMilliseconds = 3000;
    private CancellationTokenSource? _autoStartHintCancellation;
    /// <summary>
    /// Set by the profile-update message and cleared by OpenProfile just before it reloads, so an
    /// edited profile is reloaded even when its id matches the current one.
    /// </summary>
    private bool _refreshOnNextClick;

    public ProfileManagementViewModel(ILogger<ProfileManagementViewModel> logger,
        IConfigurationProfileProvider configurationProfileProvider,
        VisuService visuService,
        IMessageHub messageHub,
        ITranslationProvider translationProvider)
    {
        _logger = logger;
        _configurationProfileProvider = configurationProfileProvider;
        _visuService = visuService;
        _translationProvider = translationProvider;
        // Attaches to the collection instance the provider returns at construction time.
        Profiles.CollectionChanged += OnProfilesCollectionChanged;
        messageHub.Subscribe<ConfigurationProfileUpdatedMessage>(_ => _refreshOnNextClick = true);
        // A changed auto-start choice can hide or show the hint, so both derived flags are
        // re-raised before the hint timer restarts.
        messageHub.Subscribe<AutoStartProfileChangedMessage>(message =>
        {
            OnPropertyChanged(nameof(HasNoAutoStartProfile));
            OnPropertyChanged(nameof(IsAutoStartHintCollapsed));
            ShowAutoStartHint();
        });
    }

    /// <summary>
    /// Acts as a delete mode: while true, delete and auto-start toggling can run and opening
    /// cannot, because CanOpenProfile returns its inverse.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(DeleteProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(OpenProfileCommand))]
    [NotifyCanExecuteChangedFor(nameof(ToggleAutoStartCommand))]
    public partial bool DeleteActive { get; set; }

    [ObservableProperty]
    public partial bool IsLoadingProfile { get; set; }

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(IsAutoStartHintCollapsed))]
    public partial bool IsAutoStartHintExpanded { get; set; }

    /// <summary>
    /// Holds the id of the profile being loaded, and 0 whenever no load is running.
    /// </summary>
    [ObservableProperty]
    [SuppressMessage("", "MVVMTK0034")]
    public partial int LoadingProfileId { get; set; }

    [ObservableProperty]
    public partial bool IsListView { get; set; }

    public bool IsGridView => !IsListView;

    public ObservableCollection<ConfigurationProfile> Profiles
    {
        get => _configurationProfileProvider.Profiles;
    }

    public bool HasProfiles => Profiles.Count > 0;
    /// <summary>
    /// An AutoStartProfileId of 0 is treated as no auto-start profile chosen.
    /// </summary>
    public bool HasNoAutoStartProfile => HasProfiles && _configurationProfileProvider.AutoStartProfileId == 0;
    public bool IsAutoStartHintCollapsed => HasNoAutoStartProfile && !IsAutoStartHintExpanded;

    public IList<IList<object>> ProfileRows
    {
        get
        {
            var rows = new List<IList<object>>();
            var profiles = Profiles.ToList();
            // Slices the profiles into groups of four; nine profiles give rows of 4, 4 and 1, and
            // an empty collection gives no rows.
            for (int i = 0; i < profiles.Count; i += 4)
            {
                rows.Add(profiles.Skip(i).Take(4).Cast<object>().ToList());
            }

            return rows;
        }
    }

    public IList<object> DisplayItems
    {
        get
        {
            var items = new List<object>(Profiles.Count + 1);
            items.AddRange(Profiles.Cast<object>());
            // The add tile always comes last, so with no profiles the list holds only the tile.
            items.Add(AddProfileTile.Instance);

            return items;
        }
    }

    /// <summary>
    /// Every property derived from the collection is re-raised, because none of them stores a value
    /// of its own.
    /// </summary>
    private void OnProfilesCollectionChanged(object? sender, System.Collections.Specialized.NotifyCollectionChangedEventArgs e)
    {
        OnPropertyChanged(nameof(ProfileRows));
        OnPropertyChanged(nameof(DisplayItems));
        OnPropertyChanged(nameof(HasProfiles));
        OnPropertyChanged(nameof(HasNoAutoStartProfile));
        OnPropertyChanged(nameof(IsAutoStartHintCollapsed));
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        OnPropertyChanged("ConfigurationProfileProvider");
        ShowAutoStartHint();
        // An existing selection is cleared when the provider has no profiles or still contains it,
        // and otherwise falls back to the first profile. With no selection, the first profile is
        // picked if one exists.
        if (_selectedProfile != null)
        {
            _selectedProfile = !_configurationProfileProvider.Profiles.Any() || _configurationProfileProvider.Profiles.Contains(_selectedProfile) ? null : _configurationProfileProvider.Profiles.FirstOrDefault();
        }
        else 
        {
            if (_configurationProfileProvider.Profiles.Any())
            {
                _selectedProfile = _configurationProfileProvider.Profiles.FirstOrDefault();
            }   
        }  
    }

    [RelayCommand(CanExecute = nameof(DeleteActive))]
    private async Task DeleteProfile(ConfigurationProfile? profile)
    {
        try
        {
            if (profile != null)
            {
                // The current profile is unloaded from VisuService before it is removed from the
                // provider.
                var current = _configurationProfileProvider.GetCurrent();
                if (current != null && profile.Id == current.Id)
                {
                    await _visuService.UnloadCurrentConfigurationProfile();
                }

                await _configurationProfileProvider.RemoveProfileAsync(profile);
                ToastService.Show(_translationProvider.GetValue("ProfileDeleted"));
            }

            // Delete mode ends after every attempt, including a null profile and the failure path
            // below.
            DeleteActive = false;
            // The hint task is started without being awaited, so its three-second timer runs on
            // its own.
            ShowAutoStartHint();
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Unable to delete the profile");
            DeleteActive = false;
        }
    }

    [RelayCommand(CanExecute = nameof(CanOpenProfile))]
    private async Task OpenProfile(ConfigurationProfile profile)
    {
        // Ignores clicks while a load is already running, so two loads never overlap through this
        // command.
        if (IsLoadingProfile)
            return;

        var currentProfileId = _configurationProfileProvider.GetCurrent()?.Id ?? 0;
        // For example, clicking profile 5 while 5 is current, with no pending refresh and an
        // established session, skips loading and only navigates.
        if (profile.Id != currentProfileId || _refreshOnNextClick || !_visuService.IsSessionEstablished)
        {
            LoadingProfileId = profile.Id;
            IsLoadingProfile = true;
            try
            {
                _refreshOnNextClick = false;
                await _visuService.SetSelectedConfigurationProfile(profile, false);
            }
            finally
            {
                // The loading state is reset even when the load throws, so the progress indicator
                // cannot stay on.
                IsLoadingProfile = false;
                LoadingProfileId = 0;
            }
        }

        // OpenApp navigates only if the provider has at least one profile.
        OpenAppCommand.Execute(null);
    }

    [RelayCommand(CanExecute = nameof(DeleteActive))]
    private void ToggleAutoStart(ConfigurationProfile profile)
    {
        // Passes true when the profile is not yet the auto-start profile and false when it already
        // is, so a second tap turns it off.
        _configurationProfileProvider.SetAutoStartProfile(profile, _configurationProfileProvider.AutoStartProfileId != profile.Id);
        DeleteActive = false;
    }

    [RelayCommand]
    private async Task ShowAutoStartHint()
    {
        // Cancelling the pending wait makes the earlier call end in its catch without collapsing
        // the hint that this call shows.
        _autoStartHintCancellation?.Cancel();

        if (!HasNoAutoStartProfile)
        {
            IsAutoStartHintExpanded = false;
            return;
        }

        var cancellation = new CancellationTokenSource();
        _autoStartHintCancellation = cancellation;
        IsAutoStartHintExpanded = true;

        try
        {
            await Task.Delay(AutoStartHintVisibleMilliseconds, cancellation.Token);
            IsAutoStartHintExpanded = false;
        }
        catch (TaskCanceledException)
        {
            // A newer call restarted the display period.
        }
        finally
        {
            // Clears the field only if it still holds this call's source, so a newer call's source
            // is not dropped.
            if (_autoStartHintCancellation == cancellation)
            {
                _autoStartHintCancellation = null;
            }

            cancellation.Dispose();
        }
    }

    [RelayCommand]
    private void ToggleViewMode()
    {
        IsListView = !IsListView;
    }

    [RelayCommand]
    private void ShowGridView()
    {
        IsListView = false;
    }

    [RelayCommand]
    private void ShowListView()
    {
        IsListView = true;
    }

    [RelayCommand]
    private async Task OpenApp()
    {
        try
        {
            if (_configurationProfileProvider.Profiles.Any())
            {
                await Shell.Current.GoToAsync("//VisualisationPage");
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Unable to open the visualisation");
        }
    }

    private bool CanOpenProfile()
    {
        return !DeleteActive;
    }

    /// <summary>
    /// The page always receives EditExisting and gets a profile entry only when one is selected.
    /// </summary>
    private async Task ChangeToConfigurationPage(bool editExisting)
    {
        var navigationParam = new Dictionary<string, object>
        {
            { "EditExisting", editExisting }
        };
        if (_selectedProfile != null)
            navigationParam.Add("profile", _selectedProfile);
        await Shell.Current.GoToAsync($"CreateProfilePage", navigationParam);
    }

    [RelayCommand]
    private async Task EditProfile(ConfigurationProfile profile)
    {
        _selectedProfile = profile;
        await ChangeToConfigurationPage(true);
    }

    /// <summary>
    /// Generated hook for IsListView changes; IsGridView is computed from it and needs its own
    /// notification.
    /// </summary>
    partial void OnIsListViewChanged(bool value)
    {
        OnPropertyChanged(nameof(IsGridView));
    }
}
