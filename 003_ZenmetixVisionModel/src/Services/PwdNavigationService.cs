/*
 * Gates navigation behind a password when protection is enabled in the settings. Navigate
 * publishes the request directly when unlocked. Otherwise it keeps the request and publishes a
 * request for the password popup. After VerifyPassword succeeds, NavigateAfterUnlock replays the
 * kept request through Navigate, so the CanNavigate and lock checks apply again. Setting
 * CanNavigate to false silently drops every request to Navigate.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Controls;
using Zenmetix.Vision.Model.Configuration;
using Zenmetix.Vision.Model.Constants;
using Zenmetix.Vision.Model.Logging;
using Zenmetix.Vision.Model.Messaging;
using Zenmetix.Vision.Model.Messaging.Messages;
using Zenmetix.Vision.Model.Settings;

namespace Zenmetix.Vision.Model.Services;

public class PwdNavigationService : IPwdNavigationService
{
    private readonly IConfigurationProfileProvider _configurationProfileProvider;
    private readonly ILogger<PwdNavigationService> _logger;
    private readonly IMessageHub _messageHub;
    private readonly ISettingsStore _settingsStore;

    private bool _isUnlocked;


    public bool CanNavigate
    {
        get;
        set;
    }


    private NavigateToMessage? _navigateAfterUnlock;


    public PwdNavigationService(ILogger<PwdNavigationService> logger, IMessageHub messageHub, ISettingsStore settingsStore, IConfigurationProfileProvider configurationProfileProvider)
    {
        _logger = logger;
        _messageHub = messageHub;
        _settingsStore = settingsStore;
        _configurationProfileProvider = configurationProfileProvider;

        // The lock state is read from the settings once, at construction; a later change to
        // IsProtectionEnabled does not alter it here.
        _isUnlocked = !_settingsStore.Get().IsProtectionEnabled;
        CanNavigate = true;
    }

    public void Navigate(NavigateToMessage navigateToMessage)
    {
        if (CanNavigate == false)
        {
            return;
        }

        if (_isUnlocked)
        {
            _messageHub.Publish(navigateToMessage);
        }
        else
        {
            // Only the latest blocked request is kept; a newer one overwrites it.
            _navigateAfterUnlock = navigateToMessage;
            _messageHub.Publish(new NavigateToMessage(NavigationConstants.PasswordPopup, true));
        }
    }

    public void NavigateAfterUnlock()
    {
        if (_navigateAfterUnlock == null)
        {
            return;
        }

        Navigate(_navigateAfterUnlock);
    }

    public bool VerifyPassword(string? password)
    {
        var settings = _settingsStore.Get();
        // A wrong password also relocks, since the comparison result replaces the flag.
        _isUnlocked = settings.Password == password;
        return _isUnlocked;
    }

    /// <summary>
    /// Declared async void, so exceptions are caught and logged here because no caller could
    /// observe them.
    /// </summary>
    public async void NavigateToCurrentProfileConfiguration()
    {
        try
        {
            var settings = _settingsStore.Get();
            // if no profiles
            if (settings.SelectedConfigurationProfileId == 0)
            {
                await Shell.Current.GoToAsync("MainPage");
            }
            else
            {
                var shellNavigationQueryParameters = new ShellNavigationQueryParameters();
                shellNavigationQueryParameters.Add("profile", _configurationProfileProvider.GetCurrent());
                await Shell.Current.GoToAsync("ProfileConfigurationPage", shellNavigationQueryParameters);
            }
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Unable to navigate to the profile configuration");
        }
    }
}
