using System.ComponentModel;
using System.Globalization;
using CommunityToolkit.Mvvm.ComponentModel;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Platform;
#if WINDOWS
using Microsoft.UI;
using Microsoft.UI.Input;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;
#endif
using Zenmetix.Vision.Model.Constants;
using Zenmetix.Vision.Model.Controls;
using Zenmetix.Vision.Model.Messaging;
using Zenmetix.Vision.Model.Messaging.Messages;
using Zenmetix.Vision.Model.Configuration;
using Zenmetix.Vision.Model.Security;
using Zenmetix.Vision.Model.Services;
using Zenmetix.Vision.Model.Settings;
using Zenmetix.Vision.UI.Controls;
using Zenmetix.Vision.UI.ViewModels;
using Application = Microsoft.Maui.Controls.Application;
using Color = Microsoft.Maui.Graphics.Color;
using Colors = Microsoft.Maui.Graphics.Colors;
using HybridWebView = Zenmetix.Vision.Model.Controls.HybridWebView;
using PointerEventArgs = Microsoft.Maui.Controls.PointerEventArgs;
using TappedEventArgs = Microsoft.Maui.Controls.TappedEventArgs;
#if WINDOWS
using WinColor = Windows.UI.Color;
#endif

namespace Zenmetix.Vision.UI.Views;

public partial class VisualisationPage : ContentPage
{
    private double _lastDispatchedWidth = -1;
    private double _lastDispatchedHeight = -1;
    private double _lastWebViewWidth = -1;
    private double _lastWebViewHeight = -1;

    /// <summary>
    /// These are retries after the first attempt. The attempts run at roughly 150, 500 and 1200 ms
    /// after the first one.
    /// </summary>
    private static readonly int[] AutoFullScreenFollowUpDelays = [150, 350, 700];
    /// <summary>
    /// These are the waits before each attempt, so the attempts run at roughly 0, 150, 550 and 1450
    /// ms.
    /// </summary>
    private static readonly int[] WindowsChromeSetupDelays = [0, 150, 400, 900];
    private static readonly string FullscreenGlyph = "\uE5D0";
    private static readonly string FullscreenExitGlyph = "\uE5D1";
    private const string GrmsPackageName = "com.netxautomation.suiteview";

    private const double DesktopEdgePanelFallbackHeight = 120;
    private const double ScreenEdgeContactTolerance = 2;
    private const double EdgeTitleSideMargin = 24;
    private const double EdgeTitleFallbackHeight = 60;
    private const double EdgePanelOpenX = 0;
    private const double EdgePanelDimMax = 0.45;
    private const uint EdgePanelAnimMs = 180;
    /// <summary>
    /// The scripts catch their own errors, so a missing document body is silently ignored.
    /// </summary>
    private const string VisuBlurOn = "try{document.body.style.filter='blur(4px)';document.body.style.transition='filter 120ms ease-out';}catch(e){}";
    private const string VisuBlurOff = "try{document.body.style.filter='';}catch(e){}";

    private VisualisationTitleBar? _windowsTitleBar;
    private Microsoft.Maui.Controls.Window? _captionColorWindow;
#if WINDOWS
    private AppWindow? _presenterWatchWindow;
    private UIElement? _keyboardHost;
    private KeyEventHandler? _keyDownHandler;
#endif
    private bool _windowsTitleBarEnabled;
    private bool _windowsChromeSetupRunning;
    private bool _desktopEdgePanelOpen;
    private bool _desktopEdgePanelOpenedByPointer;
    private bool _desktopEdgeDragging;
    private double _desktopEdgeDragPointerY;
    private double _desktopEdgeDragStartY;
    private SubscriptionKey<SetVisuBlurMessage>? _visuBlurSub;
    private SubscriptionKey<ExitFullScreenRequestedMessage>? _exitFullScreenSub;
    private bool _isFullScreen;
    private readonly IFullScreenService? _fullScreenService;

    public VisualisationPage(VisualisationViewModel viewModel, IFullScreenService fullScreenService)
    {
        InitializeComponent();
        BindingContext = viewModel;
        _fullScreenService = fullScreenService;
    }

    protected override void OnAppearing()
    {
        base.OnAppearing();

        var trustService = ServiceHelper.GetService<ICertificateTrustService>();
        var serverHost = ServiceHelper.GetService<IConfigurationProfileProvider>()?.GetCurrent()?.MainServerHost;
        if (!string.IsNullOrEmpty(serverHost) && trustService is not null)
        {
            trustService.ArmOneShotPrompt(serverHost);
        }
        var visuService = ServiceHelper.GetService<VisuService>();
        if (visuService is not null)
        {
            visuService.SetVisualisationVisible(true);
        }

        ResetFullScreenState();
        ResetMobileEdgePanel();
        ApplyGrmsEdgePanelAdjustments();
        // Detaching before attaching keeps a single subscription across repeated appearances.
        SizeChanged -= OnPageSizeChanged;
        SizeChanged += OnPageSizeChanged;
        DeviceDisplay.MainDisplayInfoChanged -= OnMainDisplayInfoChanged;
        DeviceDisplay.MainDisplayInfoChanged += OnMainDisplayInfoChanged;

        var hub = ServiceHelper.GetService<IMessageHub>();
        // The blur subscription is kept only once. The existing key marks it as active.
        if (hub is not null && _visuBlurSub is null)
        {
            _visuBlurSub = hub.Subscribe<SetVisuBlurMessage>(OnSetVisuBlur);
        }
        if (hub is not null && _exitFullScreenSub is null)
        {
            _exitFullScreenSub = hub.Subscribe<ExitFullScreenRequestedMessage>(OnExitFullScreenRequested);
        }

        if (BindingContext is VisualisationViewModel vm)
        {
            if (vm.ViewMenuEntryService is INotifyPropertyChanged menuEntryService)
            {
                menuEntryService.PropertyChanged -= OnViewMenuServicePropertyChanged;
                menuEntryService.PropertyChanged += OnViewMenuServicePropertyChanged;
            }
            vm.PropertyChanged -= OnGrmsGoodByeModeChanged;
            vm.PropertyChanged += OnGrmsGoodByeModeChanged;
        }

        HookWindowsRefitTriggers(attach: true);

        if (IsAutoFullScreenEnabledForCurrentProfile())
        {
            ApplyAutoFullScreen();
        }
        else
        {
            ScheduleResizeFollowUp();
        }

        HideWindowsShellChrome();
        HookWindowsKeyboard();
        HookWindowsPresenterChanges();

        // The popup is pre-warmed after a delay, so it does not compete with the first load of the
        // visualisation.
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(800), () =>
        {
            if (BindingContext is VisualisationViewModel viewModel)
            {
                viewModel.PreWarmViewSelectionPopup();
            }
        });
    }

    protected override void OnDisappearing()
    {
        base.OnDisappearing();

        var trustService = ServiceHelper.GetService<ICertificateTrustService>();
        trustService?.DisarmOneShotPrompt();
        var visuService = ServiceHelper.GetService<VisuService>();
        visuService?.SetVisualisationVisible(false);
        // The zoom is reset when leaving, so the next visualisation starts unzoomed.
        ServiceHelper.GetService<IMessageHub>()?.Publish(new ResetZoomMessage());
        SizeChanged -= OnPageSizeChanged;
        DeviceDisplay.MainDisplayInfoChanged -= OnMainDisplayInfoChanged;
        if (_visuBlurSub is not null)
        {
            ServiceHelper.GetService<IMessageHub>()?.Unsubscribe(_visuBlurSub);
            _visuBlurSub = null;
        }
        if (_exitFullScreenSub is not null)
        {
            ServiceHelper.GetService<IMessageHub>()?.Unsubscribe(_exitFullScreenSub);
            _exitFullScreenSub = null;
        }
        if (BindingContext is VisualisationViewModel viewModel
            && viewModel.ViewMenuEntryService is INotifyPropertyChanged menuEntryService)
        {
            menuEntryService.PropertyChanged -= OnViewMenuServicePropertyChanged;
        }
        if (BindingContext is VisualisationViewModel vm)
        {
            vm.PropertyChanged -= OnGrmsGoodByeModeChanged;
            vm.ClearViewSelectionPopupCache();
        }
        DetachWindowsTitleBar();
        HookWindowsRefitTriggers(attach: false);

        // Full screen is left on the way out, so other pages are not stuck without window chrome.
        if (_isFullScreen)
        {
            _fullScreenService?.ExitFullScreen();
            _isFullScreen = false;
        }

        // The cached sizes are cleared, so the first size change on the next appearance always
        // dispatches.
        _lastDispatchedWidth = -1;
        _lastDispatchedHeight = -1;
        _lastWebViewWidth = -1;
        _lastWebViewHeight = -1;
    }

    private void OnExitFullScreenRequested(ExitFullScreenRequestedMessage _)
    {
        if (!_isFullScreen)
        {
            return;
        }

        // The state is checked again on the main thread because it may change before the callback
        // runs.
        Microsoft.Maui.ApplicationModel.MainThread.BeginInvokeOnMainThread(() =>
        {
            if (_isFullScreen)
            {
                ExitFullScreenInternal();
            }
        });
    }

    private void OnViewMenuServicePropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(IViewMenuEntryService.SelectedViewEntry))
        {
            // The new web view may only get its size after a few layout passes. The resize is
            // therefore repeated immediately, then at 80 ms and at 240 ms.
            Dispatcher.Dispatch(DispatchWebViewResize);
            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(80), DispatchWebViewResize);
            Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(240), DispatchWebViewResize);
        }
    }

    private void OnSetVisuBlur(SetVisuBlurMessage message)
    {
        try
        {
            if (WebViewContainer is null)
            {
                return;
            }

            // One request is shared by all visible web views. Script failures are swallowed, so a
            // web view that is not ready does not break the others.
            var request = new EvaluateJavaScriptAsyncRequest(message.Enabled ? VisuBlurOn : VisuBlurOff);
            foreach (var child in WebViewContainer.Children)
            {
                if (child is HybridWebView webView && webView.IsVisible)
                {
                    try
                    {
                        webView.EvaluateJavaScriptAsync(request);
                    }
                    catch
                    {
                    }
                }
            }
        }
        catch
        {
        }
    }

    private void ResetFullScreenState()
    {
        _isFullScreen = false;
        ApplyFullScreenChrome();
    }

    private void OnMainDisplayInfoChanged(object? sender, DisplayInfoChangedEventArgs e)
    {
        var density = e.DisplayInfo.Density;
        if (density <= 0)
        {
            return;
        }

        double width;
        double height;
        if (_lastWebViewWidth > 0 && _lastWebViewHeight > 0)
        {
            // The last measured web view size is stored with width and height swapped, on the
            // assumption that a display-info change is a rotation. For example, 800 x 1280 becomes
            // 1280 x 800. The new layout may not be measured yet, so this avoids waiting for it.
            width = _lastWebViewHeight;
            height = _lastWebViewWidth;
        }
        else
        {
            // When nothing has been measured yet, the display size is converted from pixels to
            // device-independent units. For example, 2560 x 1600 at density 2 gives 1280 x 800.
            width = e.DisplayInfo.Width / density;
            height = e.DisplayInfo.Height / density;
        }

        if (width <= 0 || height <= 0)
        {
            return;
        }

        DispatchWebViewResize(width, height);
    }

    private void OnPageSizeChanged(object? sender, EventArgs e)
    {
        if (Width <= 0 || Height <= 0)
        {
            return;
        }

        // Changes smaller than half a unit count as no change, so layout jitter does not flood the
        // web view with fit calls.
        if (Math.Abs(Width - _lastDispatchedWidth) < 0.5 && Math.Abs(Height - _lastDispatchedHeight) < 0.5)
        {
            return;
        }

        _lastDispatchedWidth = Width;
        _lastDispatchedHeight = Height;
        // The page's size is the viewport: the view model sizes the web views to it and sends it
        // to the server (login size and client parameters).
        if (BindingContext is VisualisationViewModel vm)
        {
            vm.ViewPortWidth = (int)Width;
            vm.ViewPortHeight = (int)Height;
        }
        DispatchWebViewResize();
    }

    private void OnFullScreenToggleTapped(object sender, TappedEventArgs e)
    {
        ToggleFullScreen();
    }

    private void ToggleFullScreen()
    {
        if (_isFullScreen)
        {
            ExitFullScreenInternal();
        }
        else
        {
            EnterFullScreenInternal();
        }
    }

    private void EnterFullScreenInternal()
    {
        _fullScreenService?.EnterFullScreen();
        // The state is read back from the service, not assumed, so a refused request leaves the
        // page in windowed mode.
        _isFullScreen = _fullScreenService?.IsFullScreen ?? false;
        ApplyFullScreenChrome();
        ScheduleResizeFollowUp();
    }

    private void ExitFullScreenInternal()
    {
        _fullScreenService?.ExitFullScreen();
        _isFullScreen = false;
        ApplyFullScreenChrome();
        ScheduleResizeFollowUp();
    }

    private async void ApplyAutoFullScreen()
    {
        try
        {
            EnterFullScreenInternal();

            foreach (var delay in AutoFullScreenFollowUpDelays)
            {
                await Task.Delay(delay);
                // Retrying stops as soon as full screen is reached or the profile setting has been
                // turned off in the meantime.
                if (!IsAutoFullScreenEnabledForCurrentProfile() || (_fullScreenService?.IsFullScreen ?? false))
                {
                    return;
                }
                EnterFullScreenInternal();
            }

            // Only the final state is logged. The intermediate failures are expected while the
            // window is still appearing.
            if (_fullScreenService?.IsFullScreen != true)
            {
                var failureLogger = ServiceHelper.GetService<ILogger<VisualisationPage>>();
                failureLogger?.LogWarning("The visualisation could not be opened in full screen");
            }
        }
        catch (Exception ex)
        {
            var catchLogger = ServiceHelper.GetService<ILogger<VisualisationPage>>();
            catchLogger?.LogError(ex, "Unable to open the visualisation in full screen");
        }
    }

    private static bool IsAutoFullScreenEnabledForCurrentProfile()
    {
        try
        {
            var settings = ServiceHelper.GetService<ISettingsStore>();
            var profileProvider = ServiceHelper.GetService<IConfigurationProfileProvider>();
            var id = profileProvider?.GetCurrent()?.Id ?? 0;
            // Profile ids of 0 or below, or profiles with no entry, count as "off".
            if (settings is not null && id > 0 && settings.Get().DesktopAutoFullScreen.TryGetValue(id, out var enabled))
            {
                return enabled;
            }
        }
        catch
        {
        }

        return false;
    }

    private void ApplyFullScreenChrome()
    {
        if (MobileFullScreenToggleIcon is not null)
        {
            MobileFullScreenToggleIcon.Text = _isFullScreen ? FullscreenExitGlyph : FullscreenGlyph;
        }
        ApplyWindowsFullScreenChrome();
    }

    private void HookWindowsRefitTriggers(bool attach)
    {
        if (WebViewContainer is null)
        {
            return;
        }
        WebViewContainer.SizeChanged -= OnWebViewContainerSizeChanged;
        if (attach)
        {
            WebViewContainer.SizeChanged += OnWebViewContainerSizeChanged;
        }
        var children = WebViewContainer.Children;
        for (var i = 0; i < children.Count; i++)
        {
            if (children[i] is HybridWebView webView)
            {
                webView.Navigated -= OnHybridWebViewNavigated;
                if (attach)
                {
                    webView.Navigated += OnHybridWebViewNavigated;
                }
            }
        }
    }

    private void OnWebViewContainerSizeChanged(object? sender, EventArgs e)
    {
        Dispatcher.Dispatch(DispatchWebViewResize);
    }

    private void OnHybridWebViewNavigated(object? sender, WebNavigatedEventArgs e)
    {
        Dispatcher.Dispatch(DispatchWebViewResize);
        // A second fit at 120 ms covers pages whose fit function only becomes available after
        // navigation completes.
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(120), DispatchWebViewResize);
    }

    /// <summary>
    /// Fits are repeated at 0, 80, 200 and 400 ms to follow the window as it settles after a
    /// full-screen change.
    /// </summary>
    private async void ScheduleResizeFollowUp()
    {
        DispatchWebViewResize();
        try
        {
            await Task.Delay(80);
            DispatchWebViewResize();
            await Task.Delay(120);
            DispatchWebViewResize();
            await Task.Delay(200);
            DispatchWebViewResize();
        }
        catch
        {
        }
    }

    private void DispatchWebViewResize() => DispatchWebViewResize(null, null);

    private void DispatchWebViewResize(double? overrideWidth, double? overrideHeight)
    {
        if (WebViewContainer is null)
        {
            return;
        }
        HybridWebView? visible = null;
        foreach (var child in WebViewContainer.Children)
        {
            // Only the first visible web view that has a source is resized. The hidden ones are
            // left untouched.
            if (child is HybridWebView webView && webView.IsVisible && webView.Source is not null)
            {
                visible = webView;
                break;
            }
        }
        if (visible is null)
        {
            return;
        }
        var width = overrideWidth ?? visible.Width;
        var height = overrideHeight ?? visible.Height;
        if (width <= 0 || height <= 0)
        {
            return;
        }
        // Only real measurements are recorded. Overridden sizes would otherwise feed back into the
        // rotation swap in OnMainDisplayInfoChanged.
        if (overrideWidth is null && overrideHeight is null)
        {
            _lastWebViewWidth = visible.Width;
            _lastWebViewHeight = visible.Height;
        }
        // The invariant culture keeps a dot as the decimal separator. For example, 1280.5 written
        // with a comma would become two JavaScript arguments.
        var widthText = width.ToString(CultureInfo.InvariantCulture);
        var heightText = height.ToString(CultureInfo.InvariantCulture);
        // The fit function is only called if the loaded page defines it. Other pages ignore the
        // call.
        var script = $"if(typeof __zenmetixFit==='function')__zenmetixFit({widthText},{heightText});";
        try
        {
            var request = new EvaluateJavaScriptAsyncRequest(script);
            visible.EvaluateJavaScriptAsync(request);
        }
        catch
        {
        }
    }

    private static bool IsGrmsApp()
    {
        return string.Equals(AppInfo.Current.PackageName, GrmsPackageName, StringComparison.OrdinalIgnoreCase);
    }

    private void ApplyGrmsEdgePanelAdjustments()
    {
        if (!IsGrmsApp())
        {
            return;
        }
        if (MobileToolbarDivider is not null)
        {
            MobileToolbarDivider.IsVisible = false;
        }
        if (MobileEdgePanel is not null)
        {
            MobileEdgePanel.ClearValue(VisualElement.HeightRequestProperty);
        }
        if (MobileVisButton is not null)
        {
            // The binding is removed first. Otherwise IsGoodByeMode would disable the button again
            // on its next change.
            MobileVisButton.RemoveBinding(VisualElement.IsEnabledProperty);
            MobileVisButton.IsEnabled = true;
            MobileVisButton.Opacity = 1;
        }
    }

    private void UpdateMobileEdgeTitle()
    {
        if (MobileEdgeTitleLabel is null)
        {
            return;
        }

        var profileProvider = ServiceHelper.GetService<IConfigurationProfileProvider>();
        MobileEdgeTitleLabel.Text = profileProvider?.GetCurrent()?.Name ?? string.Empty;
    }

    private void ResetMobileEdgePanel()
    {
        UpdateMobileEdgeTitle();

        if (MobileEdgePanel is not null)
        {
            MobileEdgePanel.IsVisible = false;
            MobileEdgePanel.TranslationX = EdgePanelClosedX;
        }

        if (MobileEdgeDimmer is not null)
        {
            MobileEdgeDimmer.Opacity = 0;
            MobileEdgeDimmer.IsVisible = false;
        }

        if (MobileEdgeTitle is not null)
        {
            MobileEdgeTitle.TranslationY = EdgeTitleClosedY;
        }

        if (MobileEdgeGrabHint is not null)
        {
            MobileEdgeGrabHint.IsVisible = true;
        }
    }

    private void OnMobileEdgePanUpdated(object? sender, PanUpdatedEventArgs e)
    {
        if (MobileEdgePanel is null)
        {
            return;
        }

        switch (e.StatusType)
        {
            case GestureStatus.Started:
                UpdateMobileEdgeTitle();
                // The panel is placed at the closed position before it is shown, so it never
                // flashes open for a frame.
                if (!MobileEdgePanel.IsVisible)
                {
                    MobileEdgePanel.TranslationX = EdgePanelClosedX;
                    MobileEdgePanel.IsVisible = true;
                }
                if (MobileEdgeDimmer is not null && !MobileEdgeDimmer.IsVisible)
                {
                    MobileEdgeDimmer.Opacity = 0;
                    MobileEdgeDimmer.IsVisible = true;
                }
                if (MobileEdgeGrabHint is not null)
                {
                    MobileEdgeGrabHint.IsVisible = false;
                }
                // The drag starts from the panel's current position, so a pan that begins while
                // the panel is partly open continues from there and does not jump.
                _edgePanelStartX = MobileEdgePanel.TranslationX;
                break;
            case GestureStatus.Running:
                // The panel position is clamped to the range between closed and open, so it can
                // never be dragged past either end.
                var newX = Math.Clamp(_edgePanelStartX + e.TotalX, EdgePanelClosedX, EdgePanelOpenX);
                MobileEdgePanel.TranslationX = newX;
                var panelTravel = EdgePanelWidth + EdgePanelLeftOffset;
                // Progress runs from 0 when closed to 1 when open. With a travel of 74 and newX =
                // -37, progress is 37 / 74 = 0.5, which gives a dimmer opacity of 0.225.
                var progress = (newX - EdgePanelClosedX) / panelTravel;
                if (MobileEdgeDimmer is not null)
                {
                    MobileEdgeDimmer.Opacity = progress * EdgePanelDimMax;
                }
                if (MobileEdgeTitle is not null)
                {
                    // The title slides in as the panel does. With EdgeTitleClosedY = -68 and
                    // progress 0.5, the title sits at -34.
                    MobileEdgeTitle.TranslationY = EdgeTitleClosedY * (1 - progress);
                }
                break;
            case GestureStatus.Completed:
            case GestureStatus.Canceled:
                // EdgePanelClosedX is negative, so the panel snaps open once it has travelled past
                // half its range. On a phone with no safe area, the closed position is -(66 + 8) =
                // -74, so any TranslationX above -37 opens the panel.
                if (MobileEdgePanel.TranslationX > EdgePanelClosedX / 2)
                {
                    _ = OpenMobileEdgePanel();
                }
                else
                {
                    _ = CloseMobileEdgePanel();
                }
                break;
        }
    }

    private async Task OpenMobileEdgePanel()
    {
        if (MobileEdgePanel is null || MobileEdgeDimmer is null)
        {
            return;
        }

        MobileEdgePanel.IsVisible = true;
        MobileEdgeDimmer.IsVisible = true;
        try
        {
            var tasks = new List<Task>
            {
                MobileEdgePanel.TranslateToAsync(EdgePanelOpenX, 0, EdgePanelAnimMs, Easing.CubicOut),
                MobileEdgeDimmer.FadeToAsync(EdgePanelDimMax, EdgePanelAnimMs, Easing.CubicOut),
            };
            if (MobileEdgeTitle is not null)
            {
                tasks.Add(MobileEdgeTitle.TranslateToAsync(0, 0, EdgePanelAnimMs, Easing.CubicOut));
            }
            await Task.WhenAll(tasks);
        }
        catch
        {
        }
    }

    private async Task CloseMobileEdgePanel()
    {
        if (MobileEdgePanel is null || MobileEdgeDimmer is null)
        {
            return;
        }

        try
        {
            var tasks = new List<Task>
            {
                MobileEdgePanel.TranslateToAsync(EdgePanelClosedX, 0, EdgePanelAnimMs, Easing.CubicIn),
                MobileEdgeDimmer.FadeToAsync(0, EdgePanelAnimMs, Easing.CubicIn),
            };
            if (MobileEdgeTitle is not null)
            {
                tasks.Add(MobileEdgeTitle.TranslateToAsync(0, EdgeTitleClosedY, EdgePanelAnimMs, Easing.CubicIn));
            }
            await Task.WhenAll(tasks);
        }
        catch
        {
        }

        // The panel and dimmer are hidden after the animation, even if it threw, so the grab hint
        // is always usable again.
        if (MobileEdgePanel is not null)
        {
            MobileEdgePanel.IsVisible = false;
        }
        if (MobileEdgeDimmer is not null)
        {
            MobileEdgeDimmer.IsVisible = false;
        }
        if (MobileEdgeGrabHint is not null)
        {
            MobileEdgeGrabHint.IsVisible = true;
        }
    }

    private void OnMobileEdgeDimmerTapped(object? sender, TappedEventArgs e)
    {
        _ = CloseMobileEdgePanel();
    }

    private void OnMobileVisualizationsTapped(object? sender, TappedEventArgs e)
    {
        _ = CloseMobileEdgePanel();
        if (BindingContext is VisualisationViewModel vm)
        {
            // In GRMS, the button's enabled state no longer follows GoodBye mode, so the check is
            // made here instead.
            if (IsGrmsApp() && vm.IsGoodByeMode)
            {
                return;
            }
            if (vm.GoToViewSelectionPageCommand.CanExecute(null))
            {
                vm.GoToViewSelectionPageCommand.Execute(null);
            }
        }
    }

    private void OnMobileHomeTapped(object? sender, TappedEventArgs e)
    {
        if (BindingContext is VisualisationViewModel vm && vm.CloseCommand.CanExecute(null))
        {
            vm.CloseCommand.Execute(null);
        }
        _ = CloseMobileEdgePanel();
    }

    private void OnMobileFullScreenToggleTapped(object? sender, TappedEventArgs e)
    {
        OnFullScreenToggleTapped(sender!, e);
        _ = CloseMobileEdgePanel();
    }

    /// <summary>
    /// In GRMS, hides the HybridWebViews as soon as the view model enters GoodBye
    /// mode, without drawing a replacement overlay.
    /// </summary>
    private void OnGrmsGoodByeModeChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (!IsGrmsApp())
        {
            return;
        }
        if (e.PropertyName != nameof(VisualisationViewModel.IsGoodByeMode))
        {
            return;
        }
        if (sender is not VisualisationViewModel vm || !vm.IsGoodByeMode)
        {
            // The page acts only on entering GoodBye mode. Leaving it does not make the web views
            // visible again.
            return;
        }

        MainThread.BeginInvokeOnMainThread(() =>
        {
            if (WebViewContainer is null)
            {
                return;
            }
            foreach (var child in WebViewContainer.Children)
            {
                if (child is HybridWebView webView)
                {
                    webView.IsVisible = false;
                }
            }
        });
    }

    private void OnDesktopEdgeDimmerPressed(object? sender, PointerEventArgs e)
    {
        // The dimmer becomes visible when a drag starts. A press on it during a drag must not
        // close the panel that is being pulled.
        if (_desktopEdgeDragging)
        {
            return;
        }

        _ = CloseDesktopEdgePanel();
    }

    private void OnDesktopEdgePanelButtonTapped(object? sender, TappedEventArgs e)
    {
        _ = CloseDesktopEdgePanel();
    }

    private void OnDesktopEdgeDragStarted(object? sender, PointerEventArgs e)
    {
        if (!_isFullScreen || DesktopEdgePanel is null)
        {
            return;
        }

        if (e.GetPosition(this) is not Point point)
        {
            return;
        }

        UpdateDesktopEdgeTitle();
        // Running animations are cancelled, so the drag does not fight an open or close animation
        // that is still in flight.
        DesktopEdgePanel.CancelAnimations();
        DesktopEdgeDimmer?.CancelAnimations();
        DesktopEdgeTitle?.CancelAnimations();
        // The panel is placed at the closed position before it becomes visible, which avoids a
        // flash at the open position.
        if (!DesktopEdgePanel.IsVisible)
        {
            DesktopEdgePanel.TranslationY = DesktopEdgePanelClosedY;
            DesktopEdgePanel.IsVisible = true;
        }

        if (DesktopEdgeDimmer is not null && !DesktopEdgeDimmer.IsVisible)
        {
            DesktopEdgeDimmer.Opacity = 0;
            DesktopEdgeDimmer.IsVisible = true;
        }

        if (DesktopEdgeGrabHint is not null)
        {
            DesktopEdgeGrabHint.IsVisible = false;
        }

        // While dragging, the panel ignores input, so pointer moves over it reach the dimmer and
        // the grab hint. Their handlers continue the drag and finish it on release.
        DesktopEdgePanel.InputTransparent = true;
        _desktopEdgeDragPointerY = point.Y;
        _desktopEdgeDragStartY = DesktopEdgePanel.TranslationY;
        _desktopEdgeDragging = true;
        // A drag-opened panel is not auto-closed when the mouse leaves. Only a hover-opened panel
        // is.
        _desktopEdgePanelOpenedByPointer = false;
    }

    private void OnDesktopEdgeHintPointerMoved(object? sender, PointerEventArgs e)
    {
        if (!_isFullScreen || _desktopEdgeDragging || _desktopEdgePanelOpen)
        {
            return;
        }

        if (!IsMousePointer(e))
        {
            return;
        }

        if (e.GetPosition(this) is not Point point)
        {
            return;
        }

        // The hover-open only fires when the mouse is within 2 units of the bottom edge. The grab
        // hint itself is 8 units tall.
        if (point.Y < Height - ScreenEdgeContactTolerance)
        {
            return;
        }

        _desktopEdgePanelOpenedByPointer = true;
        _ = OpenDesktopEdgePanel();
    }

    private void OnDesktopEdgeDragMoved(object? sender, PointerEventArgs e)
    {
        if (DesktopEdgePanel is null)
        {
            return;
        }

        if (!_desktopEdgeDragging)
        {
            CloseDesktopEdgePanelWhenPointerLeft(e);
            return;
        }

        if (e.GetPosition(this) is not Point point)
        {
            return;
        }

        var closedY = DesktopEdgePanelClosedY;
        // The offset is the pointer's travel since the press, added to the panel's start position.
        // It is clamped to the range from open (0) to closed (closedY).
        var newY = Math.Clamp(_desktopEdgeDragStartY + (point.Y - _desktopEdgeDragPointerY), 0, closedY);
        DesktopEdgePanel.TranslationY = newY;
        // Progress runs from 0 when closed to 1 when open. For example, newY = 36 with closedY =
        // 144 gives 1 - 0.25 = 0.75. If closedY is zero, progress counts as fully open, which
        // avoids dividing by zero.
        var progress = closedY > 0 ? 1 - (newY / closedY) : 1;
        if (DesktopEdgeDimmer is not null)
        {
            DesktopEdgeDimmer.Opacity = progress * EdgePanelDimMax;
        }
        if (DesktopEdgeTitle is not null)
        {
            DesktopEdgeTitle.TranslationY = DesktopEdgeTitleClosedY * (1 - progress);
        }
    }

    private void OnDesktopEdgeDragReleased(object? sender, PointerEventArgs e)
    {
        if (!_desktopEdgeDragging || DesktopEdgePanel is null)
        {
            return;
        }

        _desktopEdgeDragging = false;
        DesktopEdgePanel.InputTransparent = false;

        // DesktopEdgePanelClosedY is positive and 0 means fully open. The panel opens when it is
        // dragged above half that distance. With the fallback height, that is 120 + 24 = 144, so
        // the threshold is 72.
        if (DesktopEdgePanel.TranslationY < DesktopEdgePanelClosedY / 2)
        {
            _ = OpenDesktopEdgePanel();
        }
        else
        {
            _ = CloseDesktopEdgePanel();
        }
    }

    private double DesktopEdgePanelClosedY
    {
        get
        {
            if (DesktopEdgePanel is null)
            {
                return DesktopEdgePanelFallbackHeight;
            }

            var height = DesktopEdgePanel.Height > 0 ? DesktopEdgePanel.Height : DesktopEdgePanelFallbackHeight;
            // The closed offset pushes the panel fully below the screen: its height plus its
            // bottom margin. Before the first layout, the height is 0, so the fallback of 120 is
            // used, giving 120 + 24 = 144.
            return height + DesktopEdgePanel.Margin.Bottom;
        }
    }

    /// <summary>
    /// How far up the title has to move to leave the screen, computed like
    /// <see cref="DesktopEdgePanelClosedY"/>.
    /// </summary>
    private double DesktopEdgeTitleClosedY
    {
        get
        {
            if (DesktopEdgeTitle is null)
            {
                return -EdgeTitleFallbackHeight;
            }

            var height = DesktopEdgeTitle.Height > 0 ? DesktopEdgeTitle.Height : EdgeTitleFallbackHeight;
            // The result is negative because the title moves upward. With the fallback it is -(60
            // + 12) = -72.
            return -(height + DesktopEdgeTitle.Margin.Top);
        }
    }

    private static bool IsMousePointer(PointerEventArgs e)
    {
#if WINDOWS
        var platformArgs = e.PlatformArgs;

        return platformArgs?.PointerRoutedEventArgs?.Pointer?.PointerDeviceType == PointerDeviceType.Mouse;
#else
        return false;
#endif
    }

    private void CloseDesktopEdgePanelWhenPointerLeft(PointerEventArgs e)
    {
        if (!_desktopEdgePanelOpen || !_desktopEdgePanelOpenedByPointer)
        {
            return;
        }

        if (!IsMousePointer(e))
        {
            return;
        }

        if (e.GetPosition(this) is not Point point)
        {
            return;
        }

        // A hover-opened panel stays open while the pointer is inside the bottom band, which is as
        // tall as the panel plus its margin. It closes once the pointer moves above that band.
        if (point.Y >= Height - DesktopEdgePanelClosedY)
        {
            return;
        }

        _ = CloseDesktopEdgePanel();
    }

    /// <summary>
    /// Mirrors the window's AppWindow presenter changes into the in-page
    /// full-screen UI.
    /// </summary>
    private void HookWindowsPresenterChanges()
    {
#if WINDOWS
        if (_presenterWatchWindow is not null)
        {
            return;
        }

        var appWindow = GetWindowsAppWindow();
        if (appWindow is null)
        {
            return;
        }

        _presenterWatchWindow = appWindow;
        appWindow.Changed += OnWindowsAppWindowChanged;
#endif
    }

    private void UnhookWindowsPresenterChanges()
    {
#if WINDOWS
        if (_presenterWatchWindow is null)
        {
            return;
        }

        _presenterWatchWindow.Changed -= OnWindowsAppWindowChanged;
        _presenterWatchWindow = null;
#endif
    }

#if WINDOWS
    private void OnWindowsAppWindowChanged(AppWindow sender, AppWindowChangedEventArgs args)
    {
        if (!args.DidPresenterChange)
        {
            return;
        }

        var isFullScreen = sender.Presenter?.Kind == AppWindowPresenterKind.FullScreen;
        // Changes that only echo the page's own full-screen requests are ignored here, so they do
        // not loop back into Enter or Exit.
        if (isFullScreen == _isFullScreen)
        {
            return;
        }

        // Apply on the UI dispatch queue and re-check there.
        Dispatcher.Dispatch(() =>
        {
            // The state may have changed between the event and this callback, so it is checked
            // again.
            if (isFullScreen == _isFullScreen)
            {
                return;
            }

            if (isFullScreen)
            {
                EnterFullScreenInternal();
            }
            else
            {
                ExitFullScreenInternal();
            }
        });
    }
#endif

    private void HookWindowsKeyboard()
    {
#if WINDOWS
        if (_keyboardHost is not null)
        {
            return;
        }

        var nativeWindow = Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
        if (nativeWindow?.Content is not UIElement content)
        {
            return;
        }

        // The same delegate instance is kept, so RemoveHandler can match the one that was added.
        _keyDownHandler ??= OnWindowsKeyDown;
        // With handledEventsToo, Escape is still seen when a child element, such as a web view,
        // has already handled the key.
        content.AddHandler(UIElement.KeyDownEvent, _keyDownHandler, handledEventsToo: true);
        _keyboardHost = content;
#endif
    }

    private void UnhookWindowsKeyboard()
    {
#if WINDOWS
        if (_keyboardHost is null || _keyDownHandler is null)
        {
            return;
        }

        _keyboardHost.RemoveHandler(UIElement.KeyDownEvent, _keyDownHandler);
        _keyboardHost = null;
#endif
    }

#if WINDOWS
    private void OnWindowsKeyDown(object sender, KeyRoutedEventArgs e)
    {
        if (e.Key != Windows.System.VirtualKey.Escape || !_isFullScreen)
        {
            return;
        }

        ExitFullScreenInternal();
        e.Handled = true;
    }
#endif

    private void DetachWindowsTitleBar()
    {
        _windowsTitleBarEnabled = false;
        // The hooks are removed before the title bar, so no activation or presenter event can
        // reapply chrome while it is being torn down.
        UnhookWindowsKeyboard();
        UnhookWindowsPresenterChanges();
        UnhookWindowActivation();
        ResetDesktopEdgePanel();
        RemoveWindowsTitleBar();
        RestoreWindowsShellBackButton();
    }

    private void ApplyWindowsFullScreenChrome()
    {
        // Any full-screen change resets the edge panel. The grab hint is shown only in full
        // screen.
        ResetDesktopEdgePanel();

        // In full screen the custom title bar is not installed. The edge panel takes over the
        // navigation role.
        if (_isFullScreen)
        {
            return;
        }

        _windowsTitleBarEnabled = true;
        EnsureWindowsChrome();
    }

    // Shell can set its own AppWindow caption colours after a single apply pass,
    // so the title bar and caption colours are reapplied in a bounded retry wave.
    private async void EnsureWindowsChrome()
    {
        // This guard prevents overlapping retry waves when the chrome is requested several times
        // in quick succession.
        if (_windowsChromeSetupRunning)
        {
            return;
        }

        _windowsChromeSetupRunning = true;
        try
        {
            var applied = false;
            foreach (var delay in WindowsChromeSetupDelays)
            {
                if (delay > 0)
                {
                    await Task.Delay(delay);
                }
                // Each step aborts if the title bar has been detached or full screen has been
                // entered during the delay.
                if (!_windowsTitleBarEnabled || _isFullScreen)
                {
                    return;
                }
                RestoreWindowsTitleBar();
                HookWindowActivation();
                // A single successful pass is enough to avoid the warning.
                applied |= ApplyWindowsCaptionColors();
            }
            if (!applied)
            {
                var logger = ServiceHelper.GetService<ILogger<VisualisationPage>>();
                logger?.LogWarning("The window caption buttons could not be adapted to the title bar colours");
            }
        }
        finally
        {
            _windowsChromeSetupRunning = false;
        }
    }

    private void HookWindowActivation()
    {
        var window = Application.Current?.Windows.FirstOrDefault();
        if (window is null || ReferenceEquals(_captionColorWindow, window))
        {
            return;
        }
        UnhookWindowActivation();
        _captionColorWindow = window;
        window.Activated += OnWindowActivated;
    }

    private void UnhookWindowActivation()
    {
        if (_captionColorWindow is null)
        {
            return;
        }
        _captionColorWindow.Activated -= OnWindowActivated;
        _captionColorWindow = null;
    }

    private void OnWindowActivated(object? sender, EventArgs e)
    {
        if (!_windowsTitleBarEnabled || _isFullScreen)
        {
            return;
        }
        ApplyWindowsCaptionColors();
    }

    /// <summary>
    /// Puts the visualisation title bar, with the current profile name, into the
    /// window title bar while keeping the native min/max/close buttons.
    /// </summary>
    private void RestoreWindowsTitleBar()
    {
        // A title bar that already exists is not replaced, because the retry wave calls this
        // method repeatedly.
        if (!_windowsTitleBarEnabled
            || _isFullScreen
            || _windowsTitleBar is not null)
        {
            return;
        }

        var window = Application.Current?.Windows.FirstOrDefault();
        if (window is null)
        {
            return;
        }

        try
        {
            var titleBar = new VisualisationTitleBar { BindingContext = BindingContext };
            titleBar.FullScreenRequested += OnWindowsTitleBarFullScreenRequested;
            window.TitleBar = titleBar;
            _windowsTitleBar = titleBar;
            if (BindingContext is INotifyPropertyChanged inpc)
            {
                // Unsubscribing before subscribing keeps the handler attached only once across
                // repeated restores.
                inpc.PropertyChanged -= OnViewModelPropertyChangedForTitleBar;
                inpc.PropertyChanged += OnViewModelPropertyChangedForTitleBar;
            }
            UpdateWindowsTitleBarText();
        }
        catch (Exception ex)
        {
            var logger = ServiceHelper.GetService<ILogger<VisualisationPage>>();
            logger?.LogError(ex, "The toolbar could not be added to the window title bar");
        }
    }

    private void RemoveWindowsTitleBar()
    {
        var window = Application.Current?.Windows.FirstOrDefault();
        if (window is not null)
        {
            window.TitleBar = null;
        }
        ResetWindowsCaptionColors();

        // The page unsubscribes from the view model even when no title bar was created, so a
        // handler can never be left attached.
        if (BindingContext is INotifyPropertyChanged inpc)
        {
            inpc.PropertyChanged -= OnViewModelPropertyChangedForTitleBar;
        }

        if (_windowsTitleBar is null)
        {
            return;
        }

        _windowsTitleBar.FullScreenRequested -= OnWindowsTitleBarFullScreenRequested;
        _windowsTitleBar = null;
    }

    private void OnViewModelPropertyChangedForTitleBar(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(VisualisationViewModel.ProfileName))
        {
            return;
        }

        UpdateWindowsTitleBarText();
    }

    private void UpdateWindowsTitleBarText()
    {
        if (_windowsTitleBar is null)
        {
            return;
        }

        var profileProvider = ServiceHelper.GetService<IConfigurationProfileProvider>();
        _windowsTitleBar.TitleText = profileProvider?.GetCurrent()?.Name ?? string.Empty;
    }

    private static bool ApplyWindowsCaptionColors()
    {
#if WINDOWS
        var captionBar = GetWindowsCaptionBar();
        if (captionBar is null)
        {
            return false;
        }

        var captionBackground = ResolveThemeColor("LightTitleBarBackgroundColor", "DarkTitleBarBackgroundColor");
        var captionForeground = ResolveThemeColor("LightTitleBarForegroundColor", "DarkTitleBarForegroundColor");
        var captionHover = ResolveThemeColor("LightTitleBarButtonHoverColor", "DarkTitleBarButtonHoverColor");
        var captionPressed = ResolveThemeColor("LightTitleBarButtonPressedColor", "DarkTitleBarButtonPressedColor");
        captionBar.ButtonBackgroundColor = captionBackground.ToWindowsColor();
        captionBar.ButtonInactiveBackgroundColor = captionBackground.ToWindowsColor();
        captionBar.ButtonHoverBackgroundColor = captionHover.ToWindowsColor();
        captionBar.ButtonPressedBackgroundColor = captionPressed.ToWindowsColor();
        captionBar.ButtonForegroundColor = captionForeground.ToWindowsColor();
        captionBar.ButtonHoverForegroundColor = captionForeground.ToWindowsColor();
        captionBar.ButtonPressedForegroundColor = captionForeground.ToWindowsColor();
        // Inactive caption glyphs use the foreground colour at 60% alpha.
        captionBar.ButtonInactiveForegroundColor = captionForeground.WithAlpha(0.6f).ToWindowsColor();
        return true;
#else
        return false;
#endif
    }

    private static void ResetWindowsCaptionColors()
    {
#if WINDOWS
        var captionBar = GetWindowsCaptionBar();
        if (captionBar is null)
        {
            return;
        }

        // The backgrounds go back to transparent. The other values are set to null, which returns
        // them to the system defaults.
        captionBar.ButtonBackgroundColor = Colors.Transparent.ToWindowsColor();
        captionBar.ButtonInactiveBackgroundColor = Colors.Transparent.ToWindowsColor();
        captionBar.ButtonHoverBackgroundColor = null;
        captionBar.ButtonPressedBackgroundColor = null;
        captionBar.ButtonForegroundColor = null;
        captionBar.ButtonHoverForegroundColor = null;
        captionBar.ButtonPressedForegroundColor = null;
        captionBar.ButtonInactiveForegroundColor = null;
#endif
    }

#if WINDOWS
    private static AppWindow? GetWindowsAppWindow()
    {
        var nativeWindow = Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
        return nativeWindow?.AppWindow;
    }
#endif

#if WINDOWS
    private static AppWindowTitleBar? GetWindowsCaptionBar()
    {
        return GetWindowsAppWindow()?.TitleBar;
    }
#endif

    private static Color ResolveThemeColor(string lightKey, string darkKey)
    {
        var key = Application.Current?.RequestedTheme == AppTheme.Dark ? darkKey : lightKey;
        // A missing resource, or one that is not a Color, falls back to Transparent.
        return Application.Current?.Resources.TryGetValue(key, out var value) == true
            ? value as Color ?? Colors.Transparent
            : Colors.Transparent;
    }

    private void OnWindowsTitleBarFullScreenRequested(object? sender, EventArgs e)
    {
        if (_isFullScreen)
        {
            return;
        }

        EnterFullScreenInternal();
    }

    private async Task OpenDesktopEdgePanel()
    {
        if (!_isFullScreen || DesktopEdgePanel is null || DesktopEdgeDimmer is null)
        {
            return;
        }

        UpdateDesktopEdgeTitle();
        if (!DesktopEdgePanel.IsVisible)
        {
            // The panel is placed at the closed position before it is shown, so it animates in
            // from below.
            DesktopEdgePanel.TranslationY = DesktopEdgePanelClosedY;
            DesktopEdgePanel.IsVisible = true;
        }

        DesktopEdgeDimmer.IsVisible = true;

        if (DesktopEdgeGrabHint is not null)
        {
            DesktopEdgeGrabHint.IsVisible = false;
        }

        try
        {
            var tasks = new List<Task>
            {
                DesktopEdgePanel.TranslateToAsync(0, 0, EdgePanelAnimMs, Easing.CubicOut),
                DesktopEdgeDimmer.FadeToAsync(EdgePanelDimMax, EdgePanelAnimMs, Easing.CubicOut),
            };
            if (DesktopEdgeTitle is not null)
            {
                tasks.Add(DesktopEdgeTitle.TranslateToAsync(0, 0, EdgePanelAnimMs, Easing.CubicOut));
            }
            await Task.WhenAll(tasks);
        }
        catch
        {
        }

        // The open flag is set only after the animation. Until then, hover and pointer-leave logic
        // treat the panel as closed.
        _desktopEdgePanelOpen = true;
    }

    private async Task CloseDesktopEdgePanel()
    {
        if (DesktopEdgePanel is null || DesktopEdgeDimmer is null)
        {
            return;
        }

        // The flags are cleared before animating, so a reopen during the animation wins the check
        // that follows the await.
        _desktopEdgePanelOpen = false;
        _desktopEdgePanelOpenedByPointer = false;
        var interrupted = false;

        try
        {
            var tasks = new List<Task>
            {
                DesktopEdgePanel.TranslateToAsync(0, DesktopEdgePanelClosedY, EdgePanelAnimMs, Easing.CubicIn),
                DesktopEdgeDimmer.FadeToAsync(0, EdgePanelAnimMs, Easing.CubicIn),
            };
            if (DesktopEdgeTitle is not null)
            {
                tasks.Add(DesktopEdgeTitle.TranslateToAsync(0, DesktopEdgeTitleClosedY, EdgePanelAnimMs, Easing.CubicIn));
            }
            await Task.WhenAll(tasks);
            interrupted = ((Task<bool>)tasks[0]).Result;
        }
        catch
        {
        }

        // A drag or hover can reopen the panel while the close animation runs, which cancels the
        // slide; a cancelled slide leaves the panel to that drag or opening.
        if (!_desktopEdgePanelOpen && !interrupted)
        {
            DesktopEdgePanel.IsVisible = false;
            DesktopEdgeDimmer.IsVisible = false;
            if (DesktopEdgeGrabHint is not null)
            {
                DesktopEdgeGrabHint.IsVisible = _isFullScreen;
            }
        }
    }

    private void ResetDesktopEdgePanel()
    {
        _desktopEdgePanelOpen = false;
        _desktopEdgePanelOpenedByPointer = false;
        _desktopEdgeDragging = false;
        UpdateDesktopEdgeTitle();

        if (DesktopEdgePanel is not null)
        {
            DesktopEdgePanel.CancelAnimations();
            DesktopEdgePanel.InputTransparent = false;
            DesktopEdgePanel.IsVisible = false;
            DesktopEdgePanel.TranslationY = DesktopEdgePanelClosedY;
        }

        if (DesktopEdgeDimmer is not null)
        {
            DesktopEdgeDimmer.CancelAnimations();
            DesktopEdgeDimmer.Opacity = 0;
            DesktopEdgeDimmer.IsVisible = false;
        }

        if (DesktopEdgeTitle is not null)
        {
            DesktopEdgeTitle.CancelAnimations();
            DesktopEdgeTitle.TranslationY = DesktopEdgeTitleClosedY;
        }

        if (DesktopEdgeGrabHint is not null)
        {
            DesktopEdgeGrabHint.IsVisible = _isFullScreen;
        }
    }

    private void UpdateDesktopEdgeTitle()
    {
        if (DesktopEdgeTitleLabel is null)
        {
            return;
        }

        var profileProvider = ServiceHelper.GetService<IConfigurationProfileProvider>();
        DesktopEdgeTitleLabel.Text = profileProvider?.GetCurrent()?.Name ?? string.Empty;
    }

    private void HideWindowsShellChrome()
    {
        // The navigation view may not exist yet on the first call, so the change is repeated at 50
        // and 250 ms.
        ApplyWindowsShellChrome();
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(50), ApplyWindowsShellChrome);
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(250), ApplyWindowsShellChrome);
    }

    private static void ApplyWindowsShellChrome()
    {
#if WINDOWS
        var navigationView = FindShellNavigationView();
        if (navigationView is null)
        {
            return;
        }

        // Together these settings collapse the Shell pane and hide its toggle and back buttons, so
        // only the page content remains.
        navigationView.PaneDisplayMode = NavigationViewPaneDisplayMode.LeftMinimal;
        navigationView.IsPaneVisible = false;
        navigationView.IsPaneToggleButtonVisible = false;
        navigationView.CompactPaneLength = 0;
        navigationView.OpenPaneLength = 0;
        navigationView.IsBackButtonVisible = NavigationViewBackButtonVisible.Collapsed;
#endif
    }

    private static void RestoreWindowsShellBackButton()
    {
#if WINDOWS
        var navigationView = FindShellNavigationView();
        if (navigationView is null)
        {
            return;
        }

        navigationView.IsBackButtonVisible = NavigationViewBackButtonVisible.Auto;
#endif
    }

#if WINDOWS
    private static NavigationView? FindShellNavigationView()
    {
        var nativeWindow = Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView as Microsoft.UI.Xaml.Window;
        return FindNavigationView(nativeWindow?.Content);
    }
#endif

#if WINDOWS
    /// <summary>
    /// The search is depth-first, and the first NavigationView found is returned.
    /// </summary>
    private static NavigationView? FindNavigationView(DependencyObject? parent)
    {
        if (parent is null)
        {
            return null;
        }

        if (parent is NavigationView navigationView)
        {
            return navigationView;
        }

        var childrenCount = VisualTreeHelper.GetChildrenCount(parent);
        for (var i = 0; i < childrenCount; i++)
        {
            var found = FindNavigationView(VisualTreeHelper.GetChild(parent, i));
            if (found is not null)
            {
                return found;
            }
        }

        return null;
    }
#endif

    private static double EdgePanelBaseWidth =>
        DeviceInfo.Current.Idiom == DeviceIdiom.Tablet
            ? 100
            : 66;

    private static double EdgePanelLeftMargin =>
        DeviceInfo.Current.Idiom == DeviceIdiom.Tablet
            ? 12
            : 8;

    private double EdgePanelWidth => EdgePanelBaseWidth;
    private double _edgePanelStartX;

    private double _barLeftSafeArea;

    /// <summary>
    /// The margins here mirror the OnIdiom values in the markup. If they differ, the closed
    /// position will not match the layout.
    /// </summary>
    private double EdgePanelLeftOffset => EdgePanelLeftMargin + _barLeftSafeArea;

    private static double EdgeTitleTopMargin =>
        DeviceInfo.Current.Idiom == DeviceIdiom.Tablet
            ? 12
            : 8;

    private double EdgeTitleClosedY
    {
        get
        {
            if (MobileEdgeTitle is null)
            {
                return -EdgeTitleFallbackHeight;
            }

            var titleHeight = MobileEdgeTitle.Height > 0 ? MobileEdgeTitle.Height : EdgeTitleFallbackHeight;
            // The result is negative. For a 44-unit-tall title with a top margin of 8 on a phone,
            // it is -52.
            return -(titleHeight + MobileEdgeTitle.Margin.Top);
        }
    }

    /// <summary>
    /// The closed position hides the panel completely to the left. On a tablet with no safe area it
    /// is -(100 + 12) = -112.
    /// </summary>
    private double EdgePanelClosedX => -(EdgePanelWidth + EdgePanelLeftOffset);
}
