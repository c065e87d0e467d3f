using System;
using System.Linq;
using Microsoft.Extensions.Logging;
using Mopups.Services;
using Zenmetix.Vision.Model.Extensions;
using Zenmetix.Vision.Model.Helpers;
using Zenmetix.Vision.Model.Localization;
using Zenmetix.Vision.Model.Services;
using Zenmetix.Vision.Model.Settings;
using Zenmetix.Vision.UI.Controls;

#if WINDOWS
using Windows.Graphics;
using WinRT.Interop;
using Microsoft.UI;
using Microsoft.UI.Windowing;
#endif

namespace Zenmetix.Vision;

public partial class App : Application
{
    private readonly ByodService _byodService;
    private readonly ITranslationProvider _translationProvider;
    private readonly ILogger _logger;
    
    public App(
        ILogger<App> logger,
        ByodService byodService,
        ITranslationProvider translationProvider,
        ISettingsStore settingsStore,
        IVersionService versionService)
    {
        InitializeComponent();

        _logger = logger;
        _byodService = byodService;
        _translationProvider = translationProvider;

        InitializeApplication(settingsStore, versionService);

        ApplyUserPrimaryColor(settingsStore);
    }

    private void InitializeApplication(ISettingsStore settingsStore, IVersionService versionService)
    {
        var settings = settingsStore.Get();
        
        _logger.LogInformation("=================================");
        _logger.LogInformation("TorvoZa start");
        _logger.LogInformation("Version: {Version}", versionService.VersionName);
        _logger.LogInformation("Build: {Build}", versionService.BuildNumber);
        _logger.LogInformation("App directory: {Directory}", FileSystem.AppDataDirectory);
        _logger.LogInformation("=================================");
        
        if (settings.AppVersion != versionService.FullVersion)
        {
            _logger.LogInformation("First start after an update from {PreviousVersion}, the web cache will be cleared", settings.AppVersion);
            
            settings.AppVersion = versionService.FullVersion;
            settings.ClearWebCache = true;
            settings.FirstRun = true;

            settingsStore.Save(settings);
        }
        
        UserAppTheme = settings.Theme;
    }

    /// <summary>
    /// Derives the colour palette from the saved PrimaryColor / FontColorHex and applies it.
    /// Failures are swallowed — a bad settings value must not prevent the app from starting.
    /// </summary>
    private void ApplyUserPrimaryColor(ISettingsStore settingsStore)
    {
        try
        {
            var settings = settingsStore.Get();
            var palette = ColorPaletteHelper.Derive(settings.PrimaryColor, settings.FontColorHex);
            if (palette != null)
                ColorPaletteHelper.ApplyPalette(palette);
        }
        catch (Exception ex)
        {
            _logger?.LogError(ex, "Failed to apply persisted primary colour");
        }
    }

    protected override Window CreateWindow(IActivationState? activationState)
    {
        var shell = new AppShell();
        var window = new Window(shell)
        {
            Title = "TorvoZa",
            Width = 1600,
            Height = 1000,
            MinimumWidth = 900,
            MinimumHeight = 650
        };
    
        window.Created += (_, _) =>
        {
            shell.UpdateWindowTitle();
        };

        #if WINDOWS
        if (Application.Current?.Resources.TryGetValue("LightPrimaryColor", out var primaryColorResource) == true &&
            primaryColorResource is Color primaryColor &&
            Application.Current.Resources.TryGetValue("LightTextColor", out var textColorResource) &&
            textColorResource is Color textOnPrimary)
        {
            window.HandlerChanged += (sender, _) =>
            {
                if (sender is not Microsoft.Maui.Controls.Window mauiWindow)
                    return;

                if (mauiWindow.Handler?.PlatformView is not Microsoft.UI.Xaml.Window winUiWindow)
                    return;

                try
                {
                    var backgroundColor = global::Windows.UI.Color.FromArgb(
                        (byte)(primaryColor.Alpha * 255),
                        (byte)(primaryColor.Red   * 255),
                        (byte)(primaryColor.Green * 255),
                        (byte)(primaryColor.Blue  * 255));

                    // ── Centre the window on screen ──
                    try
                    {
                        var appWindow = winUiWindow.AppWindow;
                        var display   = DisplayArea.GetFromWindowId(appWindow.Id, DisplayAreaFallback.Primary);
                        if (display != null)
                        {
                            var workArea  = display.WorkArea;
                            var wndWidth  = appWindow.Size.Width;
                            var wndHeight = appWindow.Size.Height;
                            var x = workArea.X + (workArea.Width  - wndWidth)  / 2;
                            var y = workArea.Y + (workArea.Height - wndHeight) / 2;
                            appWindow.Move(new PointInt32(x, y));
                        }
                    }
                    catch { /* non-critical */ }

                    var titleBar = winUiWindow.AppWindow.TitleBar;

                    // App-level overrides (derived from PrimaryColor)
                    titleBar.BackgroundColor         = backgroundColor;
                    titleBar.InactiveBackgroundColor = backgroundColor;

                    // Window-control buttons (minimise / maximise / close)
                    titleBar.ButtonBackgroundColor         = backgroundColor;
                    titleBar.ButtonInactiveBackgroundColor = backgroundColor;

                    // Text + buttons foreground (FontColorHex)
                    var foregroundColor = global::Windows.UI.Color.FromArgb(
                        (byte)(textOnPrimary.Alpha * 255),
                        (byte)(textOnPrimary.Red   * 255),
                        (byte)(textOnPrimary.Green * 255),
                        (byte)(textOnPrimary.Blue  * 255));
                    titleBar.ForegroundColor         = foregroundColor;
                    titleBar.InactiveForegroundColor = foregroundColor;
                    titleBar.ButtonForegroundColor   = foregroundColor;
                    titleBar.ButtonInactiveForegroundColor = foregroundColor;
                }
                catch
                {
                    // If the TitleBar API is unavailable (older Windows build), ignore silently.
                }
            };
        }
        #endif
        return window.TrackAppForeground();
    }

    protected override async void OnAppLinkRequestReceived(Uri uri)
    {
        var loadingIndicator = new LoadingIndicatorPopup();
        try
        {
            // Show loading indicator
            await MopupService.Instance.PushAsync(loadingIndicator);

            var profile = await _byodService.LoadProfileFromAppLink(uri, true);

            if (profile != null)
            {
                // Navigate to the main page
                await Shell.Current.GoToAsync("//MainPage/VisualisationPage");
            }
            else
            {
                // Show a message to the user
                ToastService.Show(_translationProvider.GetValue("ProfileLoadError"));
                
                // Navigate to profile selection
                await Shell.Current.GoToAsync($"//{nameof(MainPage)}");
            }
        }
        catch (Exception ex)
        {
            ToastService.Show(_translationProvider.GetValue("ProfileLoadError"));
            _logger.LogError(ex, "Error loading profile from intent url");
        }
        finally
        {
            // Hide loading indicator, unless the opened visualisation has closed the popups already;
            // a toast shown meanwhile may be on top of it.
            if (MopupService.Instance.PopupStack.Contains(loadingIndicator))
            {
                await MopupService.Instance.RemovePageAsync(loadingIndicator);
            }
        }
    }
}
