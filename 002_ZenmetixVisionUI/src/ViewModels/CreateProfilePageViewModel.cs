/*
 * Backs a page that creates or edits one configuration profile by spreading a single master
 * profile across four shared tab view models. On navigation, ApplyQueryAttributes picks or builds
 * the profile and hands it to every tab. On each tab switch, the outgoing tab's copy is promoted
 * back into the master before the incoming tab is re-initialised from it. Saving repeats that
 * promotion, validates all four tabs and checks the name is unique. It then registers or updates
 * the profile, writes the per-profile full-screen and auto-start settings, and navigates back;
 * deleting unloads the profile first when it is the active one.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Linq;
using System.Threading.Tasks;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using Zenmetix.Vision.Model.Localization;
using Zenmetix.Vision.Model.Configuration;
using Zenmetix.Vision.Model.Services;
using Zenmetix.Vision.Model.Settings;
using Zenmetix.Vision.Model.Models;
using Zenmetix.Vision.Model.Messaging;
using Zenmetix.Vision.Model.Messaging.Messages;

namespace Zenmetix.Vision.UI.ViewModels;

/// <summary>
/// View model for creating or editing a configuration profile.
/// Uses shared sub-ViewModels (from DI) to reduce code duplication.
/// </summary>
public partial class CreateProfilePageViewModel : ViewModelBase, IQueryAttributable
{
    // Services (passed to shared sub-ViewModels)
    private readonly ITranslationProvider _translationProvider;
    private readonly VisuService _visuService;
    private readonly ISettingsStore _settingsStore;
    private readonly ILogger<CreateProfilePageViewModel> _logger;

    // Shared (Singleton) sub-ViewModels from DI
    private readonly ServerConfigurationViewModel _serverConfigurationViewModel;
    private readonly DeviceConfigurationPageViewModel _deviceConfigurationPageViewModel;
    private readonly BackupConfigurationPageViewModel _backupConfigurationPageViewModel;
    private readonly AdvancedConfigurationPageViewModel _advancedConfigurationPageViewModel;

    private readonly IMessageHub _messageHub;

    /// <summary>
    /// Bound to the delete button's label; it is filled only when an existing profile is opened.
    /// </summary>
    [ObservableProperty]
    private string _deleteProfileString = "";

    /// <summary>
    /// Also serves as the CanExecute source of DeleteProfileCommand, so it must be followed by
    /// NotifyCanExecuteChanged whenever it changes.
    /// </summary>
    [ObservableProperty]
    private bool _deleteActive;

    [ObservableProperty]
    private int _selectedTabIndex;

    /// <summary>
    /// Exposed so the page can bind each tab's content to its shared sub-view-model.
    /// </summary>
    public ServerConfigurationViewModel ServerConfigurationViewModel => _serverConfigurationViewModel;
    public DeviceConfigurationPageViewModel DeviceConfigurationPageViewModel => _deviceConfigurationPageViewModel;
    public BackupConfigurationPageViewModel BackupConfigurationPageViewModel => _backupConfigurationPageViewModel;
    public AdvancedConfigurationPageViewModel AdvancedConfigurationPageViewModel => _advancedConfigurationPageViewModel;

    /// <summary>
    /// Computed from SelectedTabIndex, so OnSelectedTabIndexChanged raises their change
    /// notifications by hand; an index outside 0 to 3 leaves all four false.
    /// </summary>
    public bool IsServerTabSelected => SelectedTabIndex == 0;
    public bool IsDeviceTabSelected => SelectedTabIndex == 1;
    public bool IsBackupTabSelected => SelectedTabIndex == 2;
    public bool IsAdvancedTabSelected => SelectedTabIndex == 3;

    private string _title = "";
    public string Title
    {
        get => _title;
        set => SetProperty(ref _title, value);
    }


    /// <summary>
    /// Master copy of the profile being edited; tab view models may swap in their own instance,
    /// which PromoteTabProfileToMaster copies back here.
    /// </summary>
    private ConfigurationProfile? _profile;
    private readonly IConfigurationProfileProvider _configurationProfileProvider;

    public CreateProfilePageViewModel(
        ITranslationProvider translationProvider,
        IConfigurationProfileProvider configurationProfileProvider,
        VisuService visuService,
        ISettingsStore settingsStore,
        ILogger<CreateProfilePageViewModel> logger,
        ServerConfigurationViewModel serverConfigurationViewModel,
        DeviceConfigurationPageViewModel deviceConfigurationPageViewModel,
        BackupConfigurationPageViewModel backupConfigurationPageViewModel,
        AdvancedConfigurationPageViewModel advancedConfigurationPageViewModel,
        IMessageHub messageHub)
    {
        _translationProvider = translationProvider;
        _configurationProfileProvider = configurationProfileProvider;
        _visuService = visuService;
        _settingsStore = settingsStore;
        _logger = logger;
        _serverConfigurationViewModel = serverConfigurationViewModel;
        _deviceConfigurationPageViewModel = deviceConfigurationPageViewModel;
        _backupConfigurationPageViewModel = backupConfigurationPageViewModel;
        _advancedConfigurationPageViewModel = advancedConfigurationPageViewModel;
        _messageHub = messageHub;
    }

    public void ApplyQueryAttributes(IDictionary<string, object> query)
    {
        // Reset first so a create visit after an edit visit never leaves delete enabled.
        DeleteActive = false;

        if (query.TryGetValue("profile", out var value) && value is ConfigurationProfile profile)
        {
            _profile = profile;
            // An Id of 0 marks a profile that has not been registered yet, so it is treated as a
            // create even when passed in.
            if (_profile.Id != 0)
            {
                Title = _translationProvider.GetValue("ProfileEdit");
                DeleteProfileString = _translationProvider.GetValue("Delete");
                DeleteActive = true;
            }
            else
            {
                Title = _translationProvider.GetValue("ProfileCreate");
            }
        }
        else
        {
            Title = _translationProvider.GetValue("ProfileCreate");
            _profile = ConfigurationProfile.New("");
        }

        // Restore BYOD full-screen as per-profile setting (only for existing profiles)
        _profile.IsAutoFullScreenEnabled = _settingsStore.Get().DesktopAutoFullScreen.TryGetValue(_profile.Id, out var autoFullScreen) && autoFullScreen;

        // The same dictionary goes to all four tabs so they start from one shared profile
        // reference.
        var profileQuery = new Dictionary<string, object> { { "profile", _profile } };
        _serverConfigurationViewModel.ApplyQueryAttributes(profileQuery);
        _deviceConfigurationPageViewModel.ApplyQueryAttributes(profileQuery);
        _backupConfigurationPageViewModel.ApplyQueryAttributes(profileQuery);
        _advancedConfigurationPageViewModel.ApplyQueryAttributes(profileQuery);

        _serverConfigurationViewModel.ValidateProperties();
        _deviceConfigurationPageViewModel.ValidateProperties();
        _backupConfigurationPageViewModel.ValidateProperties();
        _advancedConfigurationPageViewModel.ValidateProperties();

        // The change callback only fires if the index differs; returning on tab 2, for example,
        // promotes tab 2's profile and reloads tab 0.
        SelectedTabIndex = 0;

        // Notify commands for initial state
        SaveProfileCommand.NotifyCanExecuteChanged();
        DeleteProfileCommand.NotifyCanExecuteChanged();
    }

    /// <summary>
    /// Example, switching from 1 to 3: the device tab's CurrentProfile becomes the master, then the
    /// advanced tab is reloaded from that master.
    /// </summary>
    partial void OnSelectedTabIndexChanged(int oldValue, int newValue)
    {
        // Promote-before-switch: persist edits from the outgoing tab before re-initializing the new one
        PromoteTabProfileToMaster(oldValue);

        if (_profile != null)
        {
            var profileQuery = new Dictionary<string, object> { { "profile", _profile } };
            var subVm = GetSubViewModel(newValue);
            if (subVm is IQueryAttributable queryAttributable)
            {
                queryAttributable.ApplyQueryAttributes(profileQuery);
            }
        }

        OnPropertyChanged(nameof(IsServerTabSelected));
        OnPropertyChanged(nameof(IsDeviceTabSelected));
        OnPropertyChanged(nameof(IsBackupTabSelected));
        OnPropertyChanged(nameof(IsAdvancedTabSelected));
    }

    /// <summary>
    /// Any index outside 0 to 3 yields null, which makes both promotion and tab re-initialisation
    /// no-ops.
    /// </summary>
    private ConfigurationViewModelBase? GetSubViewModel(int tabIndex)
    {
        return tabIndex switch
        {
            0 => _serverConfigurationViewModel,
            1 => _deviceConfigurationPageViewModel,
            2 => _backupConfigurationPageViewModel,
            3 => _advancedConfigurationPageViewModel,
            _ => null
        };
    }

    private void PromoteTabProfileToMaster(int tabIndex)
    {
        var subVm = GetSubViewModel(tabIndex);
        // A tab with no CurrentProfile leaves the master untouched rather than clearing it.
        if (subVm?.CurrentProfile != null)
        {
            _profile = subVm.CurrentProfile;
        }
    }

    [RelayCommand]
    public async Task Cancel()
    {
        // If no window or page exists, the command ends without asking and without navigating.
        var window = Application.Current?.Windows.FirstOrDefault();
        if (window?.Page is { } page)
        {
            var discard = await page.DisplayAlertAsync(
                _translationProvider.GetValue("DiscardChangesTitle"),
                _translationProvider.GetValue("DiscardChangesContent"),
                _translationProvider.GetValue("Yes"),
                _translationProvider.GetValue("No"));

            if (discard)
            {
                await Shell.Current.GoToAsync("..");
            }
        }
    }

    /// <summary>
    /// Deletes the current profile. If it is the active profile, unload it first.
    /// </summary>
    [RelayCommand(CanExecute = nameof(DeleteActive))]
    private async Task DeleteProfile()
    {
        bool deleted = false;
        if (_profile is { } profile)
        {
            // The active profile is unloaded before removal so the running configuration is not
            // left pointing at a deleted profile.
            var active = _configurationProfileProvider.GetCurrent();
            if (active != null && profile.Id == active.Id)
            {
                await _visuService.UnloadCurrentConfigurationProfile();
            }

            await _configurationProfileProvider.RemoveProfileAsync(profile);
            deleted = true;
        }

        // Navigation back happens even when there was no profile, but the toast is shown only
        // after an actual removal.
        await Shell.Current.GoToAsync("..");
        if (deleted)
        {
            ToastService.Show(_translationProvider.GetValue("ProfileDeleted"));
        }
    }

    [RelayCommand]
    private void SelectTab(string tabIndex)
    {
        // Non-numeric input is ignored; a number such as "5" is still assigned and then selects no
        // tab.
        if (int.TryParse(tabIndex, out var index))
        {
            SelectedTabIndex = index;
        }
    }

    /// <summary>
    /// Validates and saves the profile. Shows validation alert or success toast and navigates back.
    /// Validation is on-demand (no live binding validation).
    /// </summary>
    [RelayCommand]
    public async Task SaveProfile()
    {
        if (_profile == null)
        {
            _logger.LogError("SaveProfile: profile is null");
            return;
        }

        // Promote any unsaved edits from the active sub-ViewModel into our master reference
        PromoteTabProfileToMaster(SelectedTabIndex);

        // On-demand validation against _profile (tab promote already done)
        await _serverConfigurationViewModel.ValidateProperties();
        await _deviceConfigurationPageViewModel.ValidateProperties();
        await _backupConfigurationPageViewModel.ValidateProperties();
        await _advancedConfigurationPageViewModel.ValidateProperties();

        // Any single tab with errors blocks the save; nothing is written before this point.
        if (_serverConfigurationViewModel.HasErrors || _deviceConfigurationPageViewModel.HasErrors ||
            _backupConfigurationPageViewModel.HasErrors || _advancedConfigurationPageViewModel.HasErrors)
        {
            ToastService.Show(_translationProvider.GetValue("SaveValidationErrors"));
            return;
        }

        // Check name uniqueness manually (not part of INotifyDataErrorInfo validation)
        if (_configurationProfileProvider.Profiles.Any(profile => profile.Id != _profile.Id && profile.Name.Equals(_profile.Name)))
        {
            ToastService.Show(_translationProvider.GetValue("ProfileNameExists"));
            return;
        }

        // BYOD: regular profile save turns off BYOD mode
        if (_profile?.Id == 0)
        {
            await _configurationProfileProvider.RegisterNewProfileAsync(_profile);
            // Exit BYOD: plain save (not BYOD-protected save)
            var settingsAfterSave = _settingsStore.Get();
            settingsAfterSave.ByodMode = false;
            _settingsStore.Save(settingsAfterSave);
            _visuService.IsByodMode = false;
        }
        else if (_profile != null)
        {
            // Only updates of existing profiles publish ConfigurationProfileUpdatedMessage.
            await _configurationProfileProvider.UpdateProfileAsync(_profile);
            _messageHub.Publish(new ConfigurationProfileUpdatedMessage());
        }

        // Save per-profile BYOD-only settings (full-screen)
        SaveAutoFullScreenSetting(_profile);

        // Save AutoStart setting
        SaveAutoStartSetting(_profile);

        // A navigation failure is logged and swallowed, so the saved toast still appears.
        try
        {
            await Shell.Current.GoToAsync("..");
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "SaveProfile: navigation back failed");
        }

        ToastService.Show(_translationProvider.GetValue("ProfileSaved"));
    }

    /// <summary>
    /// Skipped while the Id is still 0; the flag itself is read from the advanced tab view model,
    /// not from the profile.
    /// </summary>
    private void SaveAutoStartSetting(ConfigurationProfile? profile)
    {
        if (profile == null || profile.Id == 0)
        {
            return;
        }

        _configurationProfileProvider.SetAutoStartProfile(profile, _advancedConfigurationPageViewModel.IsAutoStartEnabled);
    }

    /// <summary>
    /// Skipped while the Id is still 0, because settings are keyed by profile Id.
    /// </summary>
    private void SaveAutoFullScreenSetting(ConfigurationProfile? profile)
    {
        if (profile == null || profile.Id == 0)
        {
            return;
        }

        var settings = _settingsStore.Get();
        // Only enabled profiles keep an entry; disabling removes the key, which
        // ApplyQueryAttributes later reads as false.
        if (profile.IsAutoFullScreenEnabled)
        {
            settings.DesktopAutoFullScreen[profile.Id] = true;
        }
        else
        {
            settings.DesktopAutoFullScreen.Remove(profile.Id);
        }

        _settingsStore.Save(settings);
    }

}
