/*
 * Keeps an in-memory, observable list of configuration profiles in step with the data context, and
 * stores the selected and auto start profile ids in the settings store, where 0 means no profile.
 * The constructor loads every profile before returning. Loading also resets the selected profile
 * and fills in missing login timeouts. Add, update and remove calls write to the data context
 * first and then change the list. Changes to the selected or auto start profile are saved to
 * settings and announced on the message hub.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using System.Collections.ObjectModel;
using Zenmetix.Vision.Model.Messaging;
using Zenmetix.Vision.Model.Messaging.Messages;
using Zenmetix.Vision.Model.Models;
using Zenmetix.Vision.Model.Persistence;
using Zenmetix.Vision.Model.Settings;

namespace Zenmetix.Vision.Model.Configuration;

public class ConfigurationProfileProvider : ObservableObject, IConfigurationProfileProvider
{
    private readonly IDataContext _dataContext;
    private readonly ILogger _logger;
    private readonly IMessageHub _messageHub;
    private readonly ISettingsStore _settingsStore;

    /// <summary>
    /// The id of the profile which should be opened automatically when the app starts, 0 when no profile is automatically opened on start
    /// </summary>
    public int AutoStartProfileId => _settingsStore.Get().AutoStartConfigurationProfileId;

    /// <summary>
    /// Replaced with a new instance on load; after that, list changes are made in place so bound
    /// views see them.
    /// </summary>
    public ObservableCollection<ConfigurationProfile> Profiles { get; private set; } = new();

    public ConfigurationProfileProvider(IDataContext dataContext, ISettingsStore settingsStore, IMessageHub messageHub, ILogger<ConfigurationProfileProvider> logger)
    {
        _dataContext = dataContext;
        _settingsStore = settingsStore;
        _messageHub = messageHub;
        _logger = logger;
        // Blocks until loading finishes, so Profiles is filled by the time the constructor
        // returns.
        Task.Run(LoadConfigurationProfilesAsync).Wait();
    }

    public async Task RegisterNewProfileAsync(ConfigurationProfile profile)
    {
        await _dataContext.Add(profile);
        Profiles.Add(profile);
        _logger.LogInformation("Profile '{ProfileName}' was created for {Host}:{Port}",
            profile.Name,
            profile.MainServerHost,
            profile.MainServerPort);
    }

    public async Task RemoveProfileAsync(ConfigurationProfile configurationProfile)
    {
        await _dataContext.Delete(configurationProfile);
        // Matches by Id rather than by reference, so a copy of a profile still removes the listed
        // instance.
        var profileToRemove = Profiles.FirstOrDefault(p => p.Id == configurationProfile.Id);
        if (profileToRemove != null)
        {
            Profiles.Remove(profileToRemove);
        }

        RemoveProfileScopedSettings(configurationProfile.Id);
        _logger.LogInformation("Profile '{ProfileName}' was deleted", configurationProfile.Name);
    }

    /// <summary>
    /// Cleans up the settings store entries that are scoped to the given profile:
    /// desktop auto full screen and the auto start profile selection.
    /// </summary>
    private void RemoveProfileScopedSettings(int profileId)
    {
        var settings = _settingsStore.Get();
        // Remove returns false when the profile had no entry, which lets the save below be
        // skipped.
        var hasDesktopAutoFullScreenEntry = settings.DesktopAutoFullScreen.Remove(profileId);
        var wasAutoStartProfile = settings.AutoStartConfigurationProfileId == profileId;
        if (wasAutoStartProfile)
        {
            settings.AutoStartConfigurationProfileId = 0;
        }

        // Settings are written only when something changed, so deleting a profile with no scoped
        // settings causes no save.
        if (hasDesktopAutoFullScreenEntry || wasAutoStartProfile)
        {
            _settingsStore.Save(settings);
        }

        if (wasAutoStartProfile)
        {
            _logger.LogInformation("The deleted profile was the auto start profile, no profile is opened on app start any more");
            // Published only when the auto start id was reset to 0, not for the full screen entry
            // alone.
            _messageHub.Publish(new AutoStartProfileChangedMessage());
        }
    }

    public ConfigurationProfile? GetProfile(int id)
    {
        return Profiles.FirstOrDefault(profile => profile.Id.Equals(id));
    }

    public void RegisterCurrentProfile(int id)
    {
        var settings = _settingsStore.Get();
        // Selecting the already selected id does nothing: no save and no
        // CurrentProfileChangedMessage.
        if (settings.SelectedConfigurationProfileId == id)
        {
            return;
        }

        settings.SelectedConfigurationProfileId = id;
        _settingsStore.Save(settings);
        _messageHub.Publish(new CurrentProfileChangedMessage());
    }

    public ConfigurationProfile? GetAutoStartProfile()
    {
        var autoStartProfileId = AutoStartProfileId;
        // An id of 0 means auto start is off, so the list is not searched.
        if (autoStartProfileId != 0)
        {
            return Profiles.FirstOrDefault(profile => profile.Id == autoStartProfileId);
        }

        return null;
    }

    public void SetAutoStartProfile(ConfigurationProfile profile, bool enabled)
    {
        // Disabling a profile that is not the auto start one does nothing. Example: with auto
        // start id 5, disabling profile 3 returns here, while disabling profile 5 sets the id to
        // 0.
        if (!enabled && AutoStartProfileId != profile.Id)
        {
            return;
        }

        var autoStartProfileId = enabled ? profile.Id : 0;
        var settings = _settingsStore.Get();
        settings.AutoStartConfigurationProfileId = autoStartProfileId;
        _settingsStore.Save(settings);

        if (enabled)
        {
            _logger.LogInformation("Profile '{ProfileName}' is now opened automatically on app start", profile.Name);
        }
        else
        {
            _logger.LogInformation("Profile '{ProfileName}' is no longer opened automatically on app start", profile.Name);
        }

        // Afterwards at most one profile has IsAutoStartEnabled set, and when disabled none has.
        foreach (var configurationProfile in Profiles)
        {
            configurationProfile.IsAutoStartEnabled = configurationProfile.Id == autoStartProfileId;
        }

        _messageHub.Publish(new AutoStartProfileChangedMessage());
    }

    public ConfigurationProfile? GetCurrent()
    {
        var currentId = _settingsStore.Get().SelectedConfigurationProfileId;
        if (currentId != 0)
        {
            return Profiles.FirstOrDefault(profile => profile.Id == currentId);
        }

        return null;
    }

    public async Task UpdateProfileAsync(ConfigurationProfile profile)
    {
        // With an empty list the profile is not written to the data context at all.
        if (!Profiles.Any())
        {
            return;
        }

        await _dataContext.Update(profile);
        // Single throws when no listed profile, or more than one, has this Id, so the profile must
        // already be registered.
        var index = Profiles.IndexOf(Profiles.Single(p => p.Id == profile.Id));
        // Replacing by index puts the passed instance in the list in place of the old one.
        Profiles[index] = profile;
        _logger.LogInformation("Profile '{ProfileName}' was saved for {Host}:{Port}", profile.Name, profile.MainServerHost, profile.MainServerPort);
    }

    private async Task LoadConfigurationProfilesAsync()
    {
        Profiles = new ObservableCollection<ConfigurationProfile>();
        var profiles = (await _dataContext.Fetch<ConfigurationProfile>()).ToList();
        var autoStartProfileId = _settingsStore.Get().AutoStartConfigurationProfileId;
        // Register the current profile to None
        RegisterCurrentProfile(0);
        foreach (var profile in profiles)
        {
            profile.IsAutoStartEnabled = profile.Id == autoStartProfileId;
            // The profile is added before any update below, because UpdateProfileAsync needs it in
            // the list.
            Profiles.Add(profile);
            // A stored timeout of 0 counts as unset and is replaced with the default and saved. A
            // profile with both timeouts at 0 is written twice.
            if (profile.MainServerLoginTimeout == 0)
            {
                profile.MainServerLoginTimeout = ConfigurationProfile.DefaultLoginTimeout;
                await UpdateProfileAsync(profile);
            }

            if (profile.BackupServerLoginTimeout == 0)
            {
                profile.BackupServerLoginTimeout = ConfigurationProfile.DefaultLoginTimeout;
                await UpdateProfileAsync(profile);
            }
        }

        // Logs _NONE_ when no auto start id is set or it matches no loaded profile.
        _logger.LogInformation("{ProfileCount} profiles loaded, auto start profile: '{AutoStartProfileName}'",
            Profiles.Count,
            GetAutoStartProfile()?.Name ?? "_NONE_");
    }
}
