/*
 * Drives the visualisation page: it applies the current profile's branding, keeps a loading screen
 * up with translated status text, and shows the web view window that other components request
 * through the message hub. ShowLoadingPage raises the loading screen. WebViewRequested then either
 * closes it at once or starts a pending load. A pending load ends when VisualisationLoaded reports
 * the same window, or when a 30 second watchdog fires, and a generation counter keeps stale
 * watchdogs from closing a newer load. Viewport size changes are merged into one dispatcher pass
 * that sends both dimensions to UpdateClientParamsService. Events from services and the hub may
 * arrive on other threads, so updates to bound menu entries and mode flags are moved to the main
 * thread.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Diagnostics.CodeAnalysis;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using Microsoft.Extensions.Logging;
using Zenmetix.Vision.Model;
using Zenmetix.Vision.Model.Messaging;
using Zenmetix.Vision.Model.Messaging.Messages;
using Zenmetix.Vision.Model.Configuration;
using Zenmetix.Vision.Model.Constants;
using Zenmetix.Vision.Model.Localization;
using Zenmetix.Vision.Model.Models;
using Zenmetix.Vision.Model.Services;
using Zenmetix.Vision.Model.Settings;
using Zenmetix.Vision.Model.Web;
using Zenmetix.Vision.UI.Controls;

namespace Zenmetix.Vision.UI.ViewModels;

public partial class VisualisationViewModel : ViewModelBase
{
    private readonly IConfigurationProfileProvider _configurationProfileProvider;
    private readonly IMessageHub _messageHub;
    private readonly IServerHealthCheckService _serverHealthCheckService;
    private readonly UpdateClientParamsService _updateClientParamsService;
    /// <summary>
    /// Id of the profile whose branding was last applied by LoadCurrentProfile. The constructor and
    /// ConfigurationProfileUpdatedMessage reset it to 0, so the next NavigatedTo treats a profile
    /// with a nonzero id as new and reloads it.
    /// </summary>
    private int _activeProfileId;

    /// <summary>Generation counter for the pending page load; a newer request invalidates an older watchdog.</summary>
    private int _pendingLoadGeneration;
    /// <summary>
    /// The window whose navigation keeps the loading screen open. VisualisationLoaded only ends the
    /// load for this identifier, and it is null while no load is pending.
    /// </summary>
    private VisualisationWindowIdentifier? _pendingLoadIdentifier;

    /// <summary>Upper bound for the loading screen if the visualisation never reports in.</summary>
    private static readonly TimeSpan PendingLoadTimeout = TimeSpan.FromSeconds(30);

    /// <summary>Last logged loading state, avoids repeating the same line on subsequent in-place updates.</summary>
    private string? _lastLoggedLoadingState;

    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ChangeProfileCommand))]
    private bool _isByodMode;

    /// <summary>
    /// Both commands get CanExecuteChanged. Only ChangeProfileCommand has a CanExecute check,
    /// through CanChangeProfile.
    /// </summary>
    [ObservableProperty]
    [NotifyCanExecuteChangedFor(nameof(ChangeProfileCommand), nameof(GoToViewSelectionPageCommand))]
    private bool _isGoodByeMode;

    [ObservableProperty]
    private Microsoft.Maui.Controls.ImageSource _backgroundImageSource = null!;

    [ObservableProperty]
    private Zenmetix.Vision.Model.Services.ByodService _byodService = null!;

    [ObservableProperty]
    private string _goodByeMessage = string.Empty;

    public ITranslationProvider TranslationProvider { get; }

    /// <summary>
    /// False in BYOD mode and set true when goodbye mode starts. Close reads it to choose between
    /// popping back and building a fresh main page.
    /// </summary>
    [ObservableProperty]
    private bool _goToMainPageEnabled;

    /// <summary>
    /// Set by ShowLoadingPage. Cleared by EndPendingLoad or by passing a null message to
    /// ShowLoadingPage.
    /// </summary>
    [ObservableProperty]
    private bool _isLoading;

    [ObservableProperty]
    private LoadingMessage _loadingMessage = null!;

    /// <summary>
    /// The translated message, followed by a newline and the translated details when there are any.
    /// </summary>
    [ObservableProperty]
    private string _loadingMessageText = string.Empty;

    [ObservableProperty]
    private Microsoft.Maui.Graphics.Color _primaryTextColor;

    [ObservableProperty]
    private string _profileName = string.Empty;

    [ObservableProperty]
    private Microsoft.Maui.Graphics.Color? _splashColor;

    [ObservableProperty]
    private Microsoft.Maui.Controls.ImageSource? _splashImageSource;

    /// <summary>
    /// Height and width are always sent together, so a change to either one schedules a push of
    /// both.
    /// </summary>
    private int _viewPortHeight;

    public int ViewPortHeight
    {
        get => _viewPortHeight;
        set
        {
            // SetProperty returns false for an unchanged value, so setting the same size again
            // schedules nothing.
            if (SetProperty(ref _viewPortHeight, value))
            {
                SchedulePushViewport();
            }
        }
    }
    private int _viewPortWidth;

    public int ViewPortWidth
    {
        get => _viewPortWidth;
        set
        {
            if (SetProperty(ref _viewPortWidth, value))
            {
                SchedulePushViewport();
            }
        }
    }

    /// <summary>
    /// Coalesces layout-driven viewport changes into a single push pass so the
    /// resize storm at window scaling settles into one update
    /// instead of one per intermediate size.
    /// </summary>
    private void SchedulePushViewport()
    {
        // A queued pass reads the fields only when it runs, so it already carries later changes.
        // Example: width set to 800, then height to 600, before the dispatcher runs gives one
        // UpdateClientParams(600, 800) call.
        if (_viewportPushPending)
        {
            return;
        }

        _viewportPushPending = true;
        var dispatcher = Microsoft.Maui.Controls.Application.Current?.Dispatcher;
        // With no application dispatcher the push happens synchronously. The flag is cleared first
        // so later changes are not blocked forever.
        if (dispatcher is null)
        {
            _viewportPushPending = false;
            _updateClientParamsService.UpdateClientParams(_viewPortHeight, _viewPortWidth);
            return;
        }

        dispatcher.Dispatch(() =>
        {
            // The flag is cleared before the call, so a size change made during UpdateClientParams
            // schedules a new pass instead of being lost.
            _viewportPushPending = false;
            _updateClientParamsService.UpdateClientParams(_viewPortHeight, _viewPortWidth);
        });
    }

    private readonly VisuService _visuService;
    private readonly ILogger _logger;
    private readonly ISettingsStore _settingsStore;

    /// <summary>
    /// Coalesces layout-driven viewport pushes; set while a dispatcher round-trip is pending.
    /// </summary>
    private bool _viewportPushPending;

    /// <summary>
    /// Wires up service events and hub subscriptions, and gives ShowLoadingPage to the URL handler
    /// so it can raise the loading screen itself. The page starts covered by an "Initializing"
    /// loading screen with the default splash image.
    /// </summary>
    public VisualisationViewModel(
        ILogger<VisualisationViewModel> logger,
        ITranslationProvider translationProvider,
        IConfigurationProfileProvider configurationProfileProvider,
        IMessageHub messageHub,
        IHandleUrlService handleUrlService,
        VisuService visuService,
        IServerHealthCheckService serverHealthCheckService,
        ByodService byodService,
        UpdateClientParamsService updateClientParamsService,
        IViewMenuEntryService viewMenuEntryService,
        ISettingsStore settingsStore)
    {
        _logger = logger;
        TranslationProvider = translationProvider;
        _configurationProfileProvider = configurationProfileProvider;
        _messageHub = messageHub;
        _visuService = visuService;
        _visuService.PropertyChanged += VisuServiceOnPropertyChanged;
        _serverHealthCheckService = serverHealthCheckService;
        _settingsStore = settingsStore;

        ByodService = byodService;
        _updateClientParamsService = updateClientParamsService;
        ViewMenuEntryService = viewMenuEntryService;
        handleUrlService.ShowLoadingScreenAction = ShowLoadingPage;

        _configurationProfileProvider.PropertyChanged += ConfigurationProfileProviderOnPropertyChanged;
        _messageHub.Subscribe<VisualisationWindowRequestedMessage>(WebViewRequested);
        _messageHub.Subscribe<VisualisationLoadedMessage>(VisualisationLoaded);
        _messageHub.Subscribe<LoginPageRequestedMessage>(LoginPageRequested);
        _messageHub.Subscribe<VisualizationWindowClosedMessage>(OnVisualisationWindowClosed);
        _messageHub.Subscribe<ConfigurationProfileUpdatedMessage>((_) =>
        {
            _activeProfileId = 0;
        });

        GoToMainPageEnabled = !_visuService.IsByodMode;

        _activeProfileId = 0;
        ShowLoadingPage(new LoadingMessage(ConnectionStatus.Initializing.ToString(), []));
        SplashImageSource = ByodService.GetDefaultSplashImage();
    }

    /// <summary>
    /// Runs on every navigation to the page. It leaves goodbye mode and shows "LoadingProfile" when
    /// the screen is still loading or the current profile id differs from the applied one. Example:
    /// the applied id is 0 and the current id is 5, so newProfile is true and the profile text is
    /// shown. If no profile exists, a toast is shown and the page navigates back.
    /// </summary>
    [RelayCommand]
    private async Task NavigatedTo()
    {
        IsGoodByeMode = false;
        var currentProfile = _configurationProfileProvider.GetCurrent();
        var newProfile = currentProfile is not null && _activeProfileId != currentProfile.Id;
        if (IsLoading || newProfile)
        {
            ShowLoadingPage(new LoadingMessage(ConnectionStatus.LoadingProfile.ToString(), []));
        }

        if (!await LoadCurrentProfile())
        {
            ToastService.Show(TranslationProvider.GetValue("ProfileLoadError"));
            GoBackToMainView();
            return;
        }

        // If nothing has closed the loading screen yet, its text switches back to "Initializing"
        // once the profile is applied.
        if (IsLoading)
        {
            ShowLoadingPage(new LoadingMessage(ConnectionStatus.Initializing.ToString(), []));
        }

        // The connection check starts only now, so the statuses it reports are not replaced by the
        // loading texts above.
        await _visuService.RestartHealthCheckForCurrentProfileAsync();
    }

    /// <summary>
    /// The identifier is cast to an index into ViewMenuEntries, and out-of-range values are
    /// ignored. The source becomes about:blank, which VisualisationLoaded ignores, so closing a
    /// window never ends a pending load.
    /// </summary>
    private void OnVisualisationWindowClosed(VisualizationWindowClosedMessage message)
    {
        if ((int)message.Identifier < ViewMenuEntryService.ViewMenuEntries.Count)
        {
            if (MainThread.IsMainThread)
            {
                ViewMenuEntryService.ViewMenuEntries[(int)message.Identifier].Source = "about:blank";
            }
            else
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    ViewMenuEntryService.ViewMenuEntries[(int)message.Identifier].Source = "about:blank";
                });
            }
        }

    }

    private bool CanChangeProfile() => !IsByodMode && !IsGoodByeMode;

    /// <summary>
    /// A null property name is ignored. IsByodMode is mirrored, and GoToMainPageEnabled is set to
    /// its inverse. Entering goodbye mode enables GoToMainPage, while leaving goodbye mode leaves
    /// that flag as it was. Both goodbye branches reapply branding.
    /// </summary>
    private void VisuServiceOnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName == null)
        {
            return;
        }

        if (e.PropertyName.Equals(nameof(_visuService.IsByodMode)))
        {
            if (MainThread.IsMainThread)
            {
                IsByodMode = _visuService.IsByodMode;
                GoToMainPageEnabled = !_visuService.IsByodMode;
            }
            else
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    IsByodMode = _visuService.IsByodMode;
                    GoToMainPageEnabled = !_visuService.IsByodMode;
                });
            }
        }
        else if (e.PropertyName.Equals(nameof(_visuService.IsGoodByeMode)))
        {
            if (MainThread.IsMainThread)
            {
                IsGoodByeMode = _visuService.IsGoodByeMode;
                if (IsGoodByeMode)
                {
                    GoToMainPageEnabled = IsGoodByeMode;
                }

                // The task is not awaited. CustomizeLoadingScreen catches image loading errors
                // itself.
                _ = CustomizeLoadingScreen();
            }
            else
            {
                MainThread.BeginInvokeOnMainThread(() =>
                {
                    IsGoodByeMode = _visuService.IsGoodByeMode;
                    if (IsGoodByeMode)
                    {
                        GoToMainPageEnabled = IsGoodByeMode;
                    }

                    _ = CustomizeLoadingScreen();
                });
            }
        }
    }

    /// <summary>
    /// Any property change on the profile provider reapplies branding on the main thread, whatever
    /// the thread of the event.
    /// </summary>
    private void ConfigurationProfileProviderOnPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        MainThread.BeginInvokeOnMainThread(() =>
        {
            _ = CustomizeLoadingScreen();
        });
    }

    /// <summary>
    /// Loads the splash image and then the background image from ByodService, and saves the current
    /// profile through UpdateProfileAsync after each success. A splash failure falls back to the
    /// default splash image. A background failure keeps the previous background. Both failures are
    /// logged and shown as a toast. Colours and the goodbye message are applied afterwards in every
    /// case.
    /// </summary>
    private async Task CustomizeLoadingScreen()
    {
        try
        {
            SplashImageSource = await ByodService.GetSplashImageSource();
            var profile = _configurationProfileProvider.GetCurrent();
            if (profile is not null)
            {
                await _configurationProfileProvider.UpdateProfileAsync(profile);
            }
        }
        catch (Exception ex)
        {
            SplashImageSource = ByodService.GetDefaultSplashImage();
            _logger.LogWarning(ex, "Unable to load splash image");
            ToastService.Show(TranslationProvider.GetValue("ErrorLoadSplashImage"));
        }

        try
        {
            var backgroundImage = await ByodService.GetBackgroundImageSource();
            // A null background keeps the current image and skips the profile update.
            if (backgroundImage is not null)
            {
                BackgroundImageSource = backgroundImage;
                var profile = _configurationProfileProvider.GetCurrent();
                if (profile is not null)
                {
                    await _configurationProfileProvider.UpdateProfileAsync(profile);
                }
            }
        }
        catch (Exception ex)
        {
            _logger.LogWarning(ex, "Unable to load background image");
            ToastService.Show(TranslationProvider.GetValue("ErrorLoadBackgroundImage"));
        }

        SplashColor = ByodService.GetSplashColor();
        PrimaryTextColor = ByodService.GetPrimaryTextColor();
        GoodByeMessage = ByodService.GetGoodByeMessage();
    }

    /// <summary>
    /// A null message hides the loading screen and resets the log dedupe, so the next state is
    /// logged again. Example: message "Initializing" with details ["A", "B"] gives the translated
    /// message, a newline, then "A B " with a trailing space after each translated detail.
    /// </summary>
    private void ShowLoadingPage(LoadingMessage message)
    {
        IsLoading = message is not null;
        LoadingMessage = message!;

        if (message is null)
        {
            _lastLoggedLoadingState = null;
            return;
        }

        var text = TranslationProvider.GetValue(message.Message, message.FormatValues);
        if (message.Details.Count > 0)
        {
            text += "\n";
            foreach (var detail in message.Details)
            {
                text += $"{TranslationProvider?.GetValue(detail)} ";
            }
        }

        LoadingMessageText = text;
        LogLoadingState(message);
    }

    private void LogLoadingState(LoadingMessage message)
    {
        // Messages without a key are neither logged nor recorded as the last state.
        if (string.IsNullOrEmpty(message.Message))
        {
            return;
        }

        // Format values and details both go into the key, so "Initializing" with no values and
        // "Initializing (x)" are logged as different states.
        var values = message.FormatValues.Concat(message.Details).ToArray();
        var state = values.Length == 0
            ? message.Message
            : $"{message.Message} ({string.Join(", ", values)})";
        // Repeated calls with an identical state, such as progress updates that change nothing,
        // log only once.
        if (state == _lastLoggedLoadingState)
        {
            return;
        }

        _lastLoggedLoadingState = state;
        _logger.LogDebug("Loading screen: {State}", state);
    }

    /// <summary>
    /// ".." pops one level of the Shell navigation stack.
    /// </summary>
    private async Task GoBackToMainView() => await Shell.Current.GoToAsync("..");

    /// <summary>
    /// Being async void, this hub handler returns to the publisher at its first await, and the
    /// login carries on without being awaited.
    /// </summary>
    private async void LoginPageRequested(LoginPageRequestedMessage message)
    {
        // Only reconnect while the server answers.
        if (!_serverHealthCheckService.IsServerHealthy)
        {
            _logger.LogDebug("The visualisation returned to the login page while the server is not reachable, the login follows once it answers again");
            return;
        }

        _logger.LogInformation("The visualisation returned to the login page, performing a new login");
        await _visuService.PerformLoginAfterSessionLossAsync();
    }

    /// <summary>
    /// Returns false only when there is no current profile. For the already applied id it just
    /// refreshes the name. Otherwise it waits on first run, closes all popups, records the id,
    /// applies branding and mirrors BYOD mode.
    /// </summary>
    private async Task<bool> LoadCurrentProfile()
    {
        var currentProfile = _configurationProfileProvider.GetCurrent();
        if (currentProfile is null)
        {
            return false;
        }

        ProfileName = currentProfile.Name;
        if (_activeProfileId == currentProfile.Id)
        {
            return true;
        }

        // First run: give the visualisation backend time to come up
        // before the main window starts loading web views against it.
        var settings = _settingsStore.Get();
        if (settings.FirstRun)
        {
            // FirstRun is cleared and saved before waiting, so the wait below happens on at most
            // one launch.
            settings.FirstRun = false;
            _settingsStore.Save(settings);

            // Pings once per second for up to 20 seconds and stops at the first success. Loading
            // continues even when every ping failed. Each failure adds a 1 second delay, so there
            // are about 20 attempts plus the time each ping takes.
            var deadline = DateTime.UtcNow + TimeSpan.FromSeconds(20);
            while (DateTime.UtcNow < deadline)
            {
                try
                {
                    await _visuService.PingWebVisu(currentProfile);
                    break;
                }
                catch (Exception)
                {
                    await Task.Delay(TimeSpan.FromSeconds(1));
                }
            }
        }

        await Mopups.Services.MopupService.Instance.PopAllAsync();
        // From here on, a later call for the same profile returns early at the id check.
        _activeProfileId = currentProfile.Id;
        await CustomizeLoadingScreen();
        IsByodMode = _visuService.IsByodMode;
        GoToMainPageEnabled = !_visuService.IsByodMode;
        return true;
    }

    /// <summary>
    /// Gets the current view mode and enabled views
    /// </summary>
    public IViewMenuEntryService ViewMenuEntryService { get; set; }

    /// <summary>
    /// The popup is reused across openings until ClearViewSelectionPopupCache drops it.
    /// </summary>
    private ViewSelectionPopup? _cachedViewSelectionPopup;

    /// <summary>
    /// Pre-warm the ViewSelectionPopup during app startup so the first tap is instant.
    /// Creates and caches the popup without showing it.
    /// </summary>
    public void PreWarmViewSelectionPopup()
    {
        if (_cachedViewSelectionPopup != null)
        {
            return;
        }

        try
        {
            // A null view model leaves the cache empty, so GoToViewSelectionPage tries to create
            // it again.
            var viewModel = ServiceHelper.GetService<ViewSelectionPageViewModel>();
            if (viewModel != null)
            {
                _cachedViewSelectionPopup = new ViewSelectionPopup(viewModel);
            }
        }
        catch
        {
            // Fail silently — pre-warm is best-effort
        }
    }

    /// <summary>
    /// Clear the cached ViewSelectionPopup so next tap recreates it fresh.
    /// </summary>
    public void ClearViewSelectionPopupCache()
    {
        _cachedViewSelectionPopup = null;
    }

    /// <summary>
    /// Uses the cached popup or creates one. It publishes the capture and blur messages before
    /// pushing the popup. Publish errors are swallowed one at a time so the popup still opens, and
    /// any other error, including from PushAsync, is logged.
    /// </summary>
    [RelayCommand]
    private async Task GoToViewSelectionPage()
    {
        try
        {
            // Lazy-create if not pre-warmed
            if (_cachedViewSelectionPopup == null)
            {
                var viewModel = ServiceHelper.GetService<ViewSelectionPageViewModel>();
                if (viewModel == null)
                {
                    return;
                }

                _cachedViewSelectionPopup = new ViewSelectionPopup(viewModel);
            }

            var messageHub = ServiceHelper.GetService<IMessageHub>();
            // Before opening the popup: ask any scanning service/page to provide a cached frame if missing
            try
            {
                messageHub?.Publish(new QuickCaptureIfMissingMessage());
            }
            catch { }
            // Apply blur effect to the visu content while popup is open
            try
            {
                messageHub?.Publish(new SetVisuBlurMessage(true));
            }
            catch { }
            await Mopups.Services.MopupService.Instance.PushAsync(_cachedViewSelectionPopup);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Could not open ViewSelection popup");
        }
    }

    /// <summary>
    /// The payload identifier is cast to an index into ViewMenuEntries. ResetZoomMessage is
    /// published before the UI update when the request switches to a different window. The applied
    /// update enables the requested entry, makes it the only visible one, selects it and sets its
    /// source.
    /// </summary>
    private void WebViewRequested(VisualisationWindowRequestedMessage message)
    {
        var payloadIdentifierIndex = (int)message.Payload.Identifier;
        if (ViewMenuEntryService.SelectedViewEntry.Identifier != message.Payload.Identifier)
        {
            _messageHub.Publish(new ResetZoomMessage());
        }

        // ViewMenuEntries are updated on the main thread.
        if (MainThread.IsMainThread)
        {
            ApplyWebViewRequest();
        }
        else
        {
            MainThread.BeginInvokeOnMainThread(ApplyWebViewRequest);
        }

        void ApplyWebViewRequest()
        {
            ViewMenuEntryService.ViewMenuEntries[payloadIdentifierIndex].IsEnabled = true;
            foreach (var viewEntry in ViewMenuEntryService.ViewMenuEntries)
            {
                viewEntry.IsVisible = viewEntry.Identifier == message.Payload.Identifier;

                if (viewEntry.IsVisible)
                {
                    ViewMenuEntryService.SelectedViewEntry = viewEntry;
                    // Sends the current viewport whenever an entry becomes selected, so the shown
                    // view gets the current size.
                    _updateClientParamsService.UpdateClientParams(_viewPortHeight, _viewPortWidth);
                }
            }

            var targetEntry = ViewMenuEntryService.ViewMenuEntries[payloadIdentifierIndex];
            // Example: while loading, an entry showing about:blank receives a new non-empty URL,
            // so navigating is true and the watchdog starts. With the same or an empty URL the
            // loading screen closes at once.
            var navigating = !string.IsNullOrEmpty(message.Payload.Url)
                && !UrlUtility.IsSameUrl(targetEntry.Source, message.Payload.Url);
            targetEntry.Source = message.Payload.Url;
            if (IsLoading && navigating)
            {
                // The loading screen must survive until the navigation finished.
                BeginPendingLoad(message.Payload.Identifier);
            }
            else
            {
                EndPendingLoad();
            }
        }
    }

    /// <summary>
    /// Watchdog for a pending load. It captures the generation, waits 30 seconds and closes the
    /// screen only if no later BeginPendingLoad or EndPendingLoad changed the counter. Example: a
    /// request gets generation 1, then a reported load raises it to 2, so after the delay 2 differs
    /// from 1 and nothing happens.
    /// </summary>
    private async void BeginPendingLoad(VisualisationWindowIdentifier identifier)
    {
        var generation = ++_pendingLoadGeneration;
        _pendingLoadIdentifier = identifier;
        await Task.Delay(PendingLoadTimeout);

        // A newer request or a reported load has already taken over.
        if (_pendingLoadGeneration != generation)
        {
            return;
        }

        _logger.LogWarning("The visualisation did not report that it finished loading, the loading screen is closed after {Timeout} seconds", PendingLoadTimeout.TotalSeconds);
        EndPendingLoad();
    }

    /// <summary>
    /// Incrementing the generation invalidates any running watchdog. A null identifier makes
    /// VisualisationLoaded ignore all reports until the next pending load.
    /// </summary>
    private void EndPendingLoad()
    {
        _pendingLoadGeneration++;
        _pendingLoadIdentifier = null;
        IsLoading = false;
    }

    private void VisualisationLoaded(VisualisationLoadedMessage message)
    {
        // Ignores reports for other windows, empty URLs and about: pages, such as the about:blank
        // set when a window closes.
        if (_pendingLoadIdentifier != message.Identifier || string.IsNullOrEmpty(message.Url) || message.Url.StartsWith("about:", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        if (MainThread.IsMainThread)
        {
            EndPendingLoad();
        }
        else
        {
            MainThread.BeginInvokeOnMainThread(EndPendingLoad);
        }
    }

    [RelayCommand(CanExecute = nameof(CanChangeProfile))]
    private async Task ChangeProfile()
    {
    }

    /// <summary>
    /// Pops back only when the main page is enabled, the first entry is visible and the stack holds
    /// something to pop. Otherwise the absolute route //MainPage resets the Shell stack.
    /// </summary>
    [RelayCommand]
    private async Task Close()
    {
        if (GoToMainPageEnabled && ViewMenuEntryService.ViewMenuEntries[0].IsVisible && Shell.Current.Navigation.NavigationStack.Count > 1)
        {
            // Preserve menu configuration.
            await Shell.Current.GoToAsync("..");
        }
        else
        {
            // Create fresh main page.
            await Shell.Current.GoToAsync("//MainPage");
        }
    }
}
