// Stand-in for the Windows platform host's application and window (what the WinUI application does
// at launch), for running the app headless: it creates the app's Application and Window as the
// platform does, raises the window's lifecycle events, presents what the Shell shows (and popups)
// by giving their views handlers, and measures and arranges the shown page at the window's size.
// Everything runs on the headless UI thread.
using Microsoft.Extensions.DependencyInjection;
using Mopups.Events;
using Mopups.Services;

namespace HeadlessPlatform;

public sealed class HeadlessApp : IPlatformApplication
{
    public const double DefaultWidth = 1280;
    public const double DefaultHeight = 800;

    readonly List<Page> _shownPages = new();
    IServiceScope? _windowScope;
    Shell? _shell;
    Page? _lastShown;
    bool _layoutRequested;
    bool _inLayout;
    bool _layoutAgain;
    bool _stopped;

    HeadlessApp(MauiApp mauiApp)
    {
        MauiApp = mauiApp;
    }

    /// <summary>The running headless app, if any.</summary>
    public static HeadlessApp? Current { get; private set; }

    public MauiApp MauiApp { get; }

    public IServiceProvider Services => MauiApp.Services;

    public IApplication Application { get; private set; } = null!;

    public Window Window { get; private set; } = null!;

    /// <summary>The window's MauiContext, in which the shown views get their handlers.</summary>
    public IMauiContext WindowContext { get; private set; } = null!;

    /// <summary>The window's size (the shown page is arranged at it).</summary>
    public Size Size { get; private set; }

    /// <summary>The page shown: the Shell's current page, else the window's page.</summary>
    public Page? CurrentPage => Window?.Page is Shell shell ? shell.CurrentPage : Window?.Page;

    /// <summary>Every page shown so far, in order (a page shown again appears again).</summary>
    public IReadOnlyList<Page> ShownPages
    {
        get { lock (_shownPages) return _shownPages.ToList(); }
    }

    /// <summary>Raised on the UI thread each time another page is shown.</summary>
    public event Action<Page>? PageShown;

    /// <summary>Builds the app with <paramref name="createMauiApp"/> on the UI thread, then starts it.</summary>
    public static Task<HeadlessApp> StartAsync(Func<MauiApp> createMauiApp, double width = DefaultWidth, double height = DefaultHeight) =>
        Headless.RunOnUiThreadAsync(() => Launch(createMauiApp(), width, height));

    /// <summary>
    /// Creates the application, its handler and its window (Created, Activated) on the UI thread and
    /// shows the window's page at <paramref name="width"/> x <paramref name="height"/>.
    /// </summary>
    public static Task<HeadlessApp> StartAsync(MauiApp mauiApp, double width = DefaultWidth, double height = DefaultHeight) =>
        Headless.RunOnUiThreadAsync(() => Launch(mauiApp, width, height));

    /// <summary>Resizes the window (its Width/Height and SizeChanged) and arranges the shown page again.</summary>
    public Task ResizeAsync(double width, double height) =>
        Headless.RunOnUiThreadAsync(() =>
        {
            Size = new Size(width, height);
            ((IWindow)Window).FrameChanged(new Rect(0, 0, width, height));
            Layout();
        });

    /// <summary>Closes the window as the platform does (Deactivated, Stopped, Destroying).</summary>
    public Task ShutdownAsync() => Headless.RunOnUiThreadAsync(Stop);

    /// <summary>Blocking <see cref="ShutdownAsync"/> (runs inline on the UI thread).</summary>
    public void Shutdown()
    {
        if (Headless.Dispatcher.IsDispatchRequired)
            ShutdownAsync().GetAwaiter().GetResult();
        else
            Stop();
    }

    static HeadlessApp Launch(MauiApp mauiApp, double width, double height)
    {
        if (Current is { _stopped: false })
            throw new InvalidOperationException("A headless app is running already; shut it down first.");

        HeadlessHandlers.InstallPlatformViewFactories();
        var host = new HeadlessApp(mauiApp);
        Current = host;
        IPlatformApplication.Current = host;
        try
        {
            host.Launch(width, height);
        }
        catch
        {
            host._stopped = true;
            IPlatformApplication.Current = null;
            throw;
        }
        return host;
    }

    void Launch(double width, double height)
    {
        var applicationContext = new MauiContext(Services);
        var pageHandler = applicationContext.Handlers.GetHandlerType(typeof(ContentPage));
        if (pageHandler is null || !typeof(HeadlessContainerHandler).IsAssignableFrom(pageHandler))
            throw new InvalidOperationException("The headless handlers are not registered: call builder.UseHeadlessPlatform() after UseMauiApp<App>().");

        Application = Services.GetRequiredService<IApplication>();
        var applicationHandler = new HeadlessApplicationHandler();
        applicationHandler.SetMauiContext(applicationContext);
        applicationHandler.SetVirtualView(Application);

        _windowScope = Services.CreateScope();
        WindowContext = new MauiContext(_windowScope.ServiceProvider);
        foreach (var service in WindowContext.Services.GetServices<IMauiInitializeScopedService>())
            service.Initialize(WindowContext.Services);

        Window = Application.CreateWindow(new ActivationState(WindowContext)) as Window
            ?? throw new NotSupportedException("The application's window is not a Microsoft.Maui.Controls.Window.");
        Size = new Size(width, height);
        var windowHandler = new HeadlessWindowHandler();
        windowHandler.SetMauiContext(WindowContext);
        windowHandler.SetVirtualView(Window);
        ((IWindow)Window).FrameChanged(new Rect(0, 0, width, height));

        MopupService.Instance.Pushed += OnPopupPushed;
        ((IWindow)Window).Created();
        ((IWindow)Window).Activated();
        Present();
    }

    void Stop()
    {
        if (_stopped)
            return;
        _stopped = true;
        MopupService.Instance.Pushed -= OnPopupPushed;
        WatchShell(null);
        IWindow window = Window;
        if (Window.IsActivated)
            window.Deactivated();
        window.Stopped();
        window.Destroying();
        _windowScope?.Dispose();
        if (IPlatformApplication.Current == this)
            IPlatformApplication.Current = null;
    }

    /// <summary>The window's page changed (window handler's Content mapping).</summary>
    internal void OnWindowContentChanged(IWindow window)
    {
        if (!ReferenceEquals(window, Window))
            return;
        WatchShell(Window.Page as Shell);
        Present();
    }

    void WatchShell(Shell? shell)
    {
        if (_shell is not null)
        {
            _shell.Navigated -= OnShellNavigated;
            _shell.PropertyChanged -= OnShellPropertyChanged;
        }
        _shell = shell;
        if (shell is not null)
        {
            shell.Navigated += OnShellNavigated;
            shell.PropertyChanged += OnShellPropertyChanged;
        }
    }

    void OnShellNavigated(object? sender, ShellNavigatedEventArgs e) => Present();

    void OnShellPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(Shell.CurrentItem) or nameof(Shell.CurrentState))
            Present();
    }

    /// <summary>What a platform's Shell renderer does: build the current content and show the current page.</summary>
    void Present()
    {
        if (_stopped || Window is null)
            return;
        if (_shell?.CurrentItem?.CurrentItem?.CurrentItem is IShellContentController content)
            content.GetOrCreateContent();
        if (CurrentPage is not { } page)
            return;
        HeadlessHandlers.Realize(page, WindowContext);
        Layout();
        if (!ReferenceEquals(page, _lastShown))
        {
            _lastShown = page;
            lock (_shownPages)
                _shownPages.Add(page);
            PageShown?.Invoke(page);
        }
    }

    void OnPopupPushed(object? sender, PopupNavigationEventArgs e)
    {
        void Show()
        {
            if (_stopped)
                return;
            HeadlessHandlers.Realize(e.Page, WindowContext);
            Arrange(e.Page);
        }

        if (Headless.Dispatcher.IsDispatchRequired)
            Headless.Dispatcher.Dispatch(Show);
        else
            Show();
    }

    /// <summary>A view's measure was invalidated: arrange again once the UI thread is free.</summary>
    internal void RequestLayout()
    {
        if (_stopped || _layoutRequested)
            return;
        if (_inLayout)
        {
            _layoutAgain = true;
            return;
        }
        _layoutRequested = true;
        Headless.Dispatcher.Dispatch(() => Layout());
    }

    void Layout(int repeat = 0)
    {
        _layoutRequested = false;
        if (_stopped || Window?.Page is not { } root)
            return;
        _inLayout = true;
        try
        {
            // Arranging the Shell does not size its current page: that is arranged itself.
            Arrange(root);
            if (CurrentPage is { } page && !ReferenceEquals(page, root))
                Arrange(page);
            foreach (var popup in MopupService.Instance.PopupStack)
                Arrange(popup);
        }
        finally
        {
            _inLayout = false;
        }

        // What the pass itself changed (e.g. in OnSizeAllocated) gets a few more passes, not an endless loop.
        if (_layoutAgain)
        {
            _layoutAgain = false;
            if (repeat < 3 && !_layoutRequested)
            {
                _layoutRequested = true;
                Headless.Dispatcher.Dispatch(() => Layout(repeat + 1));
            }
        }
    }

    void Arrange(IView view)
    {
        view.Measure(Size.Width, Size.Height);
        view.Arrange(new Rect(0, 0, Size.Width, Size.Height));
    }
}
