/*
 * Supplies the branding for the splash and goodbye screens, and loads configuration profiles from
 * scanned QR codes or app links. The Get* methods read the current profile from the profile
 * provider. In BYOD mode they build images and colors from it and cache each result in a field, so
 * goodbye mode keeps returning the same value. The two load methods fetch a profile from the
 * server, clear those caches, mark custom images, then register and select the profile. On failure
 * they fall back to the previous profile. A single-slot semaphore keeps a second load from running
 * while one is in progress.
 */
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using Mopups.Services;
using Zenmetix.Vision.Model.AppSettings;
using Zenmetix.Vision.Model.Configuration;
using Zenmetix.Vision.Model.Logging;
using Zenmetix.Vision.Model.Localization;
using Zenmetix.Vision.Model.Messaging;
using Zenmetix.Vision.Model.Messaging.Messages;
using Zenmetix.Vision.Model.Models;
using Zenmetix.Vision.Model.Server;
using Zenmetix.Vision.Model.Settings;

namespace Zenmetix.Vision.Model.Services;

public class ByodService
{
    private readonly IConfigurationProfileProvider _configurationProfileProvider;
    private readonly IHandleUrlService _handleUrlService;
    private readonly ILogger _logger;
    private readonly IMessageHub _messageHub;
    private readonly IDialogService _pageDialogService;
    private readonly IServerGateway _serverGateway;
    private readonly ISettingsStore _settingsStore;
    private readonly ITranslationProvider _translationProvider;
    private readonly AppSettings.AppSettings _appSettings;
    private readonly VisuService _visuService;
    /// <summary>
    /// These caches are filled by the matching Get* methods and returned as they are while goodbye
    /// mode is on; both load methods reset them to null before switching profiles.
    /// </summary>
    private ImageSource? _backgroundImage;
    private string? _goodByeMessage;
    private Color? _primaryTextColor;
    private Color? _splashColor;
    private ImageSource? _splashImage;
    /// <summary>
    /// Held for the whole body of one load attempt and shared by both load methods, so a QR code
    /// load and an app link load cannot overlap.
    /// </summary>
    private readonly SemaphoreSlim _profileLoadingInProgress = new SemaphoreSlim(1, 1);

    public ByodService(VisuService visuService, IConfigurationProfileProvider configurationProfileProvider,
        IDialogService pageDialogService, IHandleUrlService handleUrlService,
        ITranslationProvider translationProvider, ILogger<ByodService> logger, IServerGateway serverGateway, ISettingsStore settingsStore, IOptions<AppSettings.AppSettings> options, IMessageHub messageHub)
    {
        _visuService = visuService;
        _configurationProfileProvider = configurationProfileProvider;
        _pageDialogService = pageDialogService;
        _translationProvider = translationProvider;
        _handleUrlService = handleUrlService;
        _logger = logger;
        _serverGateway = serverGateway;
        _settingsStore = settingsStore;
        _appSettings = options.Value;
        _messageHub = messageHub;
    }

    public async Task<ImageSource> GetSplashImageSource()
    {
        // Goodbye mode reuses the image cached by an earlier call without consulting the current
        // profile.
        if (_visuService.IsGoodByeMode && _splashImage != null)
        {
            return _splashImage;
        }

        var currentProfile = _configurationProfileProvider.GetCurrent();
        if (currentProfile == null)
        {
            return GetDefaultSplashImage();
        }

        if (_visuService.IsByodMode && currentProfile.HasCustomByodLogo)
        {
            // Logo bytes are not part of the fetched profile; they are downloaded the first time
            // they are found empty and stored on the profile, so later calls skip the download.
            if (currentProfile.ByodLogo.Length == 0
                && await LoadByodLogo(currentProfile) == false)
            {
                return GetDefaultSplashImage();
            }
            
            // FromStream takes a factory, so each image load opens a fresh MemoryStream over the
            // same byte array rather than reusing a stream that has already been read to its end.
            _splashImage = ImageSource.FromStream(
                () => new MemoryStream(currentProfile.ByodLogo!));

            return _splashImage;
        }

        return GetDefaultSplashImage();
    }

    /// <summary>
    /// Used whenever no custom BYOD logo applies: no current profile, not BYOD mode, or no custom
    /// logo.
    /// </summary>
    public static ImageSource GetDefaultSplashImage()
    {
        return ImageSource.FromFile("qualato_logo.png");
    }

    /// <summary>
    /// Follows the same steps as GetSplashImageSource, but returns null instead of a default image
    /// when no custom background applies.
    /// </summary>
    public async Task<ImageSource?> GetBackgroundImageSource()
    {
        if (_visuService.IsGoodByeMode && _backgroundImage != null)
        {
            return _backgroundImage;
        }

        var currentProfile = _configurationProfileProvider.GetCurrent();
        if (currentProfile == null)
        {
            return null;
        }

        if (_visuService.IsByodMode && currentProfile.HasCustomByodBackgroundImg)
        {
            if (currentProfile.ByodBackgroundImg.Length == 0
                && await LoadByodBackground(currentProfile) == false)
            {
                return null;
            }
            
            _backgroundImage = ImageSource.FromStream(
                () => new MemoryStream(currentProfile.ByodBackgroundImg!));

            return _backgroundImage;
        }

        return null;
    }

    public Color GetSplashColor()
    {
        if (_visuService.IsGoodByeMode
            && _splashColor != null)
        {
            return _splashColor;
        }

        var currentProfile = _configurationProfileProvider.GetCurrent();
        if (_visuService.IsByodMode 
            && currentProfile?.ByodColor != null)
        {
            // ByodColor is parsed as a hex color string; the parsed color is cached for goodbye
            // mode.
            _splashColor = Color.FromArgb(currentProfile.ByodColor);
            return _splashColor;
        }

        // Outside BYOD branding the color comes from the app's SplashColor resource, falling back
        // to White when there is no running application or no such resource.
        var currentApplication = Application.Current;
        if (currentApplication == null)
        {
            return Colors.White;
        }
        
        if (currentApplication.Resources.TryGetValue("SplashColor", out var color))
        {
            return (Color)color;
        }

        return Colors.White;
    }

    public Color GetPrimaryTextColor()
    {
        if (_visuService.IsGoodByeMode
            && _primaryTextColor != null)
        {
            return _primaryTextColor;
        }

        var currentProfile = _configurationProfileProvider.GetCurrent();
        if (_visuService.IsByodMode 
            && currentProfile?.ByodTextColor != null)
        {
            _primaryTextColor = Color.FromArgb(currentProfile.ByodTextColor);
            return _primaryTextColor;
        }

        // A non-white splash color gets black or white text chosen by ContrastColor; on a white
        // splash the fixed hex color below is used.
        if (GetSplashColor().Equals(Colors.White) == false)
        {
            return ContrastColor(GetSplashColor());
        }
        
        return Color.FromArgb("#333f48");
    }

    /// <summary>
    /// Unlike the color getters, it takes the message from the profile whether or not BYOD mode is
    /// on; the result is null when there is no current profile.
    /// </summary>
    public string GetGoodByeMessage()
    {
        if (_visuService.IsGoodByeMode
            && _goodByeMessage != null)
        {
            return _goodByeMessage;
        }

        var currentProfile = _configurationProfileProvider.GetCurrent();
        _goodByeMessage = currentProfile?.ByodGoodByeMessage;
        return _goodByeMessage!;
    }

    /// <summary>
    /// Loads the profile named by a QR code URL and switches to it. Returns the current profile
    /// when the scanned one has the same access key, and null when another load holds the semaphore
    /// or the user cancels after a failure.
    /// </summary>
    public async Task<ConfigurationProfile> LoadProfileFromQrCode(Uri uri)
    {
        var currentProfile = _configurationProfileProvider.GetCurrent();
        ConfigurationProfile? loadedProfile = null;
        var retry = false;
        do
        {
            // A zero timeout makes the call fail at once instead of queueing behind a running
            // load.
            var waitResult = await _profileLoadingInProgress.WaitAsync(TimeSpan.Zero);
            if (waitResult == false)
            {
                _logger.LogInformation("Profile loading was aborted by the user");
                return null!;
            }
            try
            {
                _logger.LogInformation("Loading a profile from a scanned QR code ({Url})", LogSanitizer.Url(uri.AbsoluteUri));

                loadedProfile = await GetProfileFromUrl(uri);
                
                if (loadedProfile == null)
                {
                    // Thrown so that a missing profile goes through the same retry-or-cancel
                    // dialog as a network or parsing failure.
                    throw new Exception("Unable to load profile");
                }

                // A matching access key means the same profile, so it is reselected rather than
                // registered a second time.
                if (currentProfile != null
                    && loadedProfile.AccessKey == currentProfile.AccessKey)
                {
                    await _visuService.SetSelectedConfigurationProfile(currentProfile, true);
                    return currentProfile;
                }

                // loaded profile => byod
                _visuService.IsByodMode = true;

                // delete old byod profiles
                await _visuService.DeleteByodProfiles();

                // Cleared so the Get* methods rebuild the branding from the new profile instead of
                // returning the previous one in goodbye mode.
                _splashImage = null;
                _splashColor = null;
                _backgroundImage = null;
                _primaryTextColor= null;
                _goodByeMessage = null;

                // A URL ending in '/' carries no file name, so only a non-empty URL that does not
                // end in '/' marks a custom logo; the bytes are fetched later by
                // GetSplashImageSource.
                if (!string.IsNullOrEmpty(loadedProfile!.ByodLogoUrl)
                    && !loadedProfile.ByodLogoUrl!.EndsWith("/"))
                {
                    loadedProfile.HasCustomByodLogo = true;
                }

                if (!string.IsNullOrEmpty(loadedProfile!.ByodBackgroundImgUrl)
                    && !loadedProfile.ByodBackgroundImgUrl!.EndsWith("/"))
                {
                    loadedProfile.HasCustomByodBackgroundImg = true;
                }

                await _configurationProfileProvider.RegisterNewProfileAsync(loadedProfile);
                
                await _visuService.SetSelectedConfigurationProfile(loadedProfile, false);
                retry = false;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Unable to retrieve profile");
                loadedProfile = null;

                // When no page is available, DialogService yields false, which takes the same path
                // as the user pressing Cancel.
                retry = await _pageDialogService.DisplayAlertAsync(_translationProvider.GetValue("Error"),
                    _translationProvider.GetValue("ProfileLoadError"),
                    _translationProvider.GetValue("Retry"), _translationProvider.GetValue("Cancel"));

                // When the user cancels, the loop ends and null is returned; the previous profile,
                // if any, is restored.
                if (!retry && currentProfile != null)
                {
                    _handleUrlService.ShowLoadingScreen(ConnectionStatus.ConnectingMainServer);
                    await _visuService.SetSelectedConfigurationProfile(currentProfile, true);
                }
            }
            finally
            {
                // Released after every attempt, including one that ends in a retry, so the next
                // pass of the loop can take the semaphore again despite its zero timeout.
                _profileLoadingInProgress.Release();
            }

        } while (retry);
        // Null after a cancelled failure, the newly loaded profile after success.
        return loadedProfile!;
    }

    /// <summary>
    /// Works like LoadProfileFromQrCode with four differences: byodMode decides the mode instead of
    /// always forcing BYOD, and old BYOD profiles are deleted only in BYOD mode. A null profile
    /// gets a single-button alert with no retry, and success also writes zoom off and the mode into
    /// the app settings.
    /// </summary>
    public async Task<ConfigurationProfile> LoadProfileFromAppLink(Uri uri, bool byodMode)
    {
        var currentProfile = _configurationProfileProvider.GetCurrent();
        ConfigurationProfile? loadedProfile = null;

        var retry = false;
        do
        {
            var waitResult = await _profileLoadingInProgress.WaitAsync(TimeSpan.Zero);
            if (waitResult == false)
            {
                _logger.LogInformation("Profile loading was aborted by the user");
                return null!;
            }

            try
            {
                _handleUrlService.ShowLoadingScreen(ConnectionStatus.CheckingIn);
                _logger.LogInformation("Loading a profile from an app link ({Url})", LogSanitizer.Url(uri.AbsoluteUri));

                loadedProfile = await GetProfileFromUrl(uri);
                if (loadedProfile == null)
                {
                    await _pageDialogService.DisplayAlertAsync(_translationProvider.GetValue("Error"),
                        _translationProvider.GetValue("ProfileLoadError"), _translationProvider.GetValue("Cancel"));
                    _handleUrlService.ShowLoadingScreen(ConnectionStatus.ProfileLoadError);
                    if (currentProfile != null)
                    {
                        await _visuService.SetSelectedConfigurationProfile(currentProfile, true);
                    }

                    return null!;
                }

                if (currentProfile != null && loadedProfile.AccessKey == currentProfile.AccessKey)
                {
                    await _visuService.SetSelectedConfigurationProfile(currentProfile, true);
                    return currentProfile;
                }

                _visuService.IsByodMode = byodMode;

                // delete old byod profiles
                if (_visuService.IsByodMode)
                {
                    await _visuService.DeleteByodProfiles();
                }

                _splashImage = null;
                _splashColor = null;
                _backgroundImage = null;
                _primaryTextColor= null;
                _goodByeMessage = null;

                if (!string.IsNullOrEmpty(loadedProfile!.ByodLogoUrl)
                    && !loadedProfile.ByodLogoUrl!.EndsWith("/"))
                {
                    loadedProfile.HasCustomByodLogo = true;
                }

                if (!string.IsNullOrEmpty(loadedProfile!.ByodBackgroundImgUrl)
                    && !loadedProfile.ByodBackgroundImgUrl!.EndsWith("/"))
                {
                    loadedProfile.HasCustomByodBackgroundImg = true;
                }

                await _configurationProfileProvider.RegisterNewProfileAsync(loadedProfile);

                
                await _visuService.SetSelectedConfigurationProfile(loadedProfile, true);

                // The saved settings and the published message carry the same zoom value, so
                // subscribers apply the change made here.
                var applicationSettings = _settingsStore.Get();
                applicationSettings.EnableZoom = false;
                applicationSettings.ByodMode = byodMode;
                _settingsStore.Save(applicationSettings);
                _messageHub.Publish(new ZoomSettingChangedMessage { IsZoomEnabled = applicationSettings.EnableZoom });

                retry = false;
            }
            catch (Exception e)
            {
                _logger.LogError(e, "Unable to retrieve profile");
                loadedProfile = null;
                _handleUrlService.ShowLoadingScreen(ConnectionStatus.ProfileLoadError);

                retry = await _pageDialogService.DisplayAlertAsync(_translationProvider.GetValue("Error"),
                    _translationProvider.GetValue("ProfileLoadError"),
                    _translationProvider.GetValue("Retry"), _translationProvider.GetValue("Cancel"));
                
                if (!retry && currentProfile != null)
                {
                    _handleUrlService.ShowLoadingScreen(ConnectionStatus.ConnectingMainServer);
                    await _visuService.SetSelectedConfigurationProfile(currentProfile, true);
                }
            }
            finally
            {
                _profileLoadingInProgress.Release();
            }
        } while (retry);
        return loadedProfile!;
    }

    /// <summary>
    /// Builds the server request from the link's query: accessKey is passed through unchanged and
    /// env selects a base address from the app settings.
    /// </summary>
    private async Task<ConfigurationProfile?> GetProfileFromUrl(Uri url)
    {
        var queryDic = System.Web.HttpUtility.ParseQueryString(url.Query);

        var accessKey = queryDic["accessKey"];
        var env = queryDic["env"];

        // Falls back to prod when env is absent or its entry is empty.
        if(string.IsNullOrEmpty(env) || !_appSettings.Environments[env].Any())
        {
            env = "prod";
        }

        var environment = _appSettings.Environments[env];

        // For example, ?accessKey=abc&env=test yields the test base address with the configured
        // endpoint as its path and accessKey=abc as its query.
        var uri = new UriBuilder(environment)
        {
            Path = _appSettings.Endpoint,
            Query = $"?accessKey={accessKey}"
        }.Uri;

        var configurationProfile = await _serverGateway.GetProfileFromUrl(uri);

        if (configurationProfile == null)
        {
            return null;
        }

        // Zero timeouts from the server are replaced by the values of a fresh default profile with
        // the same name; non-zero values are kept.
        var defaultProfile = ConfigurationProfile.New(configurationProfile.Name);
        configurationProfile.MainServerTimeout = configurationProfile.MainServerTimeout == 0 ? defaultProfile.MainServerTimeout : configurationProfile.MainServerTimeout;
        configurationProfile.MainServerLoginTimeout = configurationProfile.MainServerLoginTimeout == 0 ? defaultProfile.MainServerLoginTimeout : configurationProfile.MainServerLoginTimeout;
        configurationProfile.BackupServerTimeout = configurationProfile.BackupServerTimeout == 0 ? defaultProfile.BackupServerTimeout : configurationProfile.BackupServerTimeout;
        configurationProfile.BackupServerLoginTimeout = configurationProfile.BackupServerLoginTimeout == 0 ? defaultProfile.BackupServerLoginTimeout : configurationProfile.BackupServerLoginTimeout;

        return configurationProfile;
    }

    /// <summary>
    /// Fetches only when the profile claims a custom logo and holds no bytes yet. Returns true
    /// whenever a fetch was made, however many bytes came back, and false for a null profile or one
    /// that is already loaded.
    /// </summary>
    private async Task<bool> LoadByodLogo(ConfigurationProfile? profile)
    {
        var refreshPage = false;
        if (profile is { HasCustomByodLogo: true, ByodLogo.Length: 0 })
        {
            profile.ByodLogo = await _serverGateway.GetByodLogoAsync(profile!.ByodLogoUrl!);
            refreshPage = true;
        }

        return refreshPage;
    }

    /// <summary>
    /// Same as LoadByodLogo but for the background, fetched through the same gateway call using the
    /// background URL.
    /// </summary>
    private async Task<bool> LoadByodBackground(ConfigurationProfile? profile)
    {
        var refreshPage = false;
        if (profile is { HasCustomByodBackgroundImg: true, ByodBackgroundImg.Length: 0 })
        {
            profile.ByodBackgroundImg = await _serverGateway.GetByodLogoAsync(profile!.ByodBackgroundImgUrl!);
            refreshPage = true;
        }

        return refreshPage;
    }

    private Color ContrastColor(Color bg)
    {
        // red * 255 * 0.299,  green * 255 * 0.587, blue * 255 * 0.114
        // https://www.had2know.org/technology/rgb-convert-color-image-black-white-gray-formulas.html
        const int threshold = 105;
        int bgDelta = Convert.ToInt32((bg.Red * 255 * 0.299) +
                                      (bg.Green * 255 * 0.587) +
                                      (bg.Blue * 255 * 0.114));

        // White text when the weighted luminance is at most 150, black otherwise. White (1,1,1)
        // gives 255, and 255-255=0 < 105, so black. A mid gray of 0.5 gives 127.5, which rounds to
        // 128, and 255-128=127 >= 105, so white.
        return (255 - bgDelta >= threshold) ? Colors.White : Colors.Black;
    }
}
