/*
 * Drives the running app from end to end through its profile list, then checks what the loading
 * screen, the headless browser and the local servers record. Each test starts its own server (two
 * in the backup test), gets the shared TestApp, and opens a freshly stored profile with OpenAsync.
 * Each test ends with CloseAsync, so the next one starts from the profile list with no profile
 * loaded. Status texts are gathered by subscribing to the view model before the steps being
 * checked. Taps and pointer events are raised by invoking the gesture recognizers' non-public send
 * methods through reflection.
 */
using HeadlessPlatform;
using Mopups.Services;
using VisuServer;
using Zenmetix.Vision.Model.Configuration;
using Zenmetix.Vision.Model.Constants;
using Zenmetix.Vision.Model.Models;
using Zenmetix.Vision.Model.Services;
using Zenmetix.Vision.Model.Settings;
using Zenmetix.Vision.UI.Controls;
using Zenmetix.Vision.UI.ViewModels;
using Zenmetix.Vision.UI.Views;

namespace Zenmetix.Vision.Tests;

/// <summary>Opening a profile's visualisation against the server stand-in, through the app as MauiProgram joins it.</summary>
public class VisualisationTests
{
    /// <summary>
    /// Loads is static and keeps loads from earlier opens and tests, so only the last main-window
    /// load counts.
    /// </summary>
    private static HeadlessPageLoad? MainLoad() =>
        HeadlessBrowser.Loads.LastOrDefault(load => load.Identifier == VisualisationWindowIdentifier.Main);

    /// <summary>The loading screen's texts from now on, as the user sees them change.</summary>
    private static List<string> Statuses(VisualisationViewModel viewModel)
    {
        // The handler is never removed, so the list keeps growing with later changes. Callers
        // create the list just before the steps they check, and appends share a lock with Saw's
        // reads.
        var statuses = new List<string>();
        viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(VisualisationViewModel.LoadingMessageText))
                lock (statuses) statuses.Add(viewModel.LoadingMessageText);
        };
        return statuses;
    }

    /// <summary>
    /// An ordinal prefix match, so a status counts when it begins with the translated text, even if
    /// more text follows.
    /// </summary>
    private static bool Saw(List<string> statuses, string text)
    {
        lock (statuses) return statuses.Any(status => status.StartsWith(text, StringComparison.Ordinal));
    }

    /// <summary>Stores a new profile for the server and opens it from the profile list, as a tap on its card does.</summary>
    private static async Task<ConfigurationProfile> OpenAsync(TestApp app, string url, string password = "op-1234",
        Action<ConfigurationProfile>? change = null)
    {
        // Out of a guest (BYOD) mode another test may have left, as the app leaves it.
        await app.OnUi(app.Get<VisuService>().ResetByodMode);
        // The random six-character suffix keeps profile names apart across tests that share one
        // app.
        var profile = TestApp.LineProfile(url, "Visu " + Guid.NewGuid().ToString("N")[..6], password);
        // The change runs before registration, so backup or TLS settings are stored with the
        // profile.
        change?.Invoke(profile);
        await app.Get<IConfigurationProfileProvider>().RegisterNewProfileAsync(profile);
        await app.GoToAsync("//MainPage");
        // Runs the same command that a tap on the profile card runs, and awaits it before the
        // current page is checked.
        await app.OnUi(() => app.Get<ProfileManagementViewModel>().OpenProfileCommand.ExecuteAsync(profile));
        Assert.IsType<VisualisationPage>(app.Host.CurrentPage);
        return profile;
    }

    /// <summary>
    /// The URL prefix includes the server's own URL and the profile's device name, so this also
    /// tells the main server's page from the backup server's page.
    /// </summary>
    private static Task ShownAsync(VisualisationViewModel viewModel, string url) =>
        TestApp.Until(() => !viewModel.IsLoading && MainLoad() is { IsSuccess: true } load && load.Url.StartsWith(url + "/Line1/visu.html?sesstok="),
            "the visualisation of " + url);

    /// <summary>Back to the profile list, the profile unloaded and deleted.</summary>
    private static async Task CloseAsync(TestApp app, ConfigurationProfile profile)
    {
        // The profile list is shown first, so the visualisation page is left before the profile is
        // unloaded and removed.
        await app.GoToAsync("//MainPage");
        await app.Get<VisuService>().UnloadCurrentConfigurationProfile();
        await app.Get<IConfigurationProfileProvider>().RemoveProfileAsync(profile);
    }

    [Fact]
    public async Task OpeningAProfileLogsInAndShowsTheVisualisationWithTheSessionToken()
    {
        // The server becomes active only once the page is shown, so the statuses follow one another.
        await using var server = await VisuServerHost.StartAsync();
        // The server starts inactive, so the app waits at the connection status long enough for
        // the cookie check.
        server.Data.Active = false;
        var app = await TestApp.Get();
        var viewModel = app.Get<VisualisationViewModel>();
        var statuses = Statuses(viewModel);
        // As after an update: the connection check's start clears the web views' cookies.
        app.Get<ISettingsStore>().Update(s => s.ClearWebCache = true);
        // This cookie for the server's host must be gone once the connection status appears.
        HeadlessBrowser.Cookies.Add(new System.Net.Cookie("old", "1", "/", "127.0.0.1"));

        var profile = await OpenAsync(app, server.Url);
        await TestApp.Until(() => viewModel.LoadingMessageText.StartsWith(app.Text("ConnectingMainServer")), "the connection status");
        Assert.Empty(HeadlessBrowser.Cookies.GetCookies(new Uri(server.Url)));
        server.Data.Active = true;
        await ShownAsync(viewModel, server.Url);

        var session = Assert.Single(server.Sessions.Values);
        // The session token comes from the one session on the server, followed by fixed query
        // parameters.
        Assert.Equal($"{server.Url}/Line1/visu.html?sesstok={session.Token}&clp=_nadj_-_csza_&cla=1&touch=true", MainLoad()!.Url);
        Assert.Contains("Line 1 - Filling", MainLoad()!.Body);
        // The login reported a client size of 1280 by 800.
        Assert.Equal(("1280", "800"), session.ClientSize);
        Assert.True(Saw(statuses, app.Text("LogIn")));
        await CloseAsync(app, profile);
    }

    [Fact]
    public async Task AWrongPasswordShowsTheLoginErrorAndAnOldServerTheVersionStatus()
    {
        await using var server = await VisuServerHost.StartAsync();
        // The server is inactive again, so the connection status is caught before the login
        // attempt.
        server.Data.Active = false;
        var app = await TestApp.Get();
        var viewModel = app.Get<VisualisationViewModel>();
        var statuses = Statuses(viewModel);

        var profile = await OpenAsync(app, server.Url, "wrong");
        await TestApp.Until(() => viewModel.LoadingMessageText.StartsWith(app.Text("ConnectingMainServer")), "the connection status");
        server.Data.Active = true;
        // With the wrong password, CredentialError appears and the server's login page is loaded,
        // and no session is created.
        await TestApp.Until(() => Saw(statuses, app.Text("CredentialError")), "the login error");
        await TestApp.Until(() => MainLoad()?.Url == $"{server.Url}/Line1/login.html", "the server's login page");
        Assert.Empty(server.Sessions);
        await CloseAsync(app, profile);

        // With this version set, the next open stays loading at VersionNotSupported and no login
        // happens.
        server.Data.Version = "4.1.1009";
        profile = await OpenAsync(app, server.Url);
        await TestApp.Until(() => viewModel.IsLoading && viewModel.LoadingMessageText == app.Text("VersionNotSupported"), "the version status");
        Assert.Empty(server.Sessions);
        await CloseAsync(app, profile);
    }

    [Fact]
    public async Task ALostMainServerMovesTheSessionToTheBackupServer()
    {
        await using var main = await VisuServerHost.StartAsync();
        await using var backup = await VisuServerHost.StartAsync();
        var app = await TestApp.Get();
        var viewModel = app.Get<VisualisationViewModel>();
        var statuses = Statuses(viewModel);
        // The backup fields mirror the main server's and point at the second server.
        var profile = await OpenAsync(app, main.Url, change: p =>
        {
            p.IsBackupServerEnabled = true;
            p.BackupServerHost = new Uri(backup.Url).Host;
            p.BackupServerPort = new Uri(backup.Url).Port;
            p.BackupServerTimeout = 2;
        });
        await ShownAsync(viewModel, main.Url);

        // Stopping the main server forces the switch; ShownAsync then waits for a load from the
        // backup's URL.
        await main.StopAsync();

        await ShownAsync(viewModel, backup.Url);
        Assert.True(Saw(statuses, app.Text("ReconnectingBackupServer")));
        Assert.Equal(ServerType.BackupServer, app.Get<IServerHealthCheckService>().ActiveServerType);
        var session = Assert.Single(backup.Sessions.Values);
        // The reloaded page carries the backup session's token.
        Assert.Contains(session.Token, MainLoad()!.Url);
        await CloseAsync(app, profile);
        // Checked after CloseAsync, because unloading the profile is what reports the Main page
        // unload to the backup server.
        Assert.Contains("Main", session.PageUnloads);
    }

    [Fact]
    public async Task WithoutABackupTheConnectionStatusIsShownUntilTheServerAnswersAgain()
    {
        await using var server = await VisuServerHost.StartAsync();
        var app = await TestApp.Get();
        var viewModel = app.Get<VisualisationViewModel>();
        var profile = await OpenAsync(app, server.Url);
        await ShownAsync(viewModel, server.Url);

        // With answering off and no backup configured, the status must stay on reconnecting to the
        // main server.
        server.Data.Answering = false;
        await TestApp.Until(() => viewModel.IsLoading && viewModel.LoadingMessageText.StartsWith(app.Text("ReconnectingMainServer")), "the connection status");
        server.Data.Answering = true;

        // Once the server answers again, the app logs in anew, which gives the second session.
        await TestApp.Until(() => server.Sessions.Count == 2, "a new login");
        await ShownAsync(viewModel, server.Url);
        await CloseAsync(app, profile);
    }

    [Fact]
    public async Task ResizingTheWindowSendsTheClientParameters()
    {
        await using var server = await VisuServerHost.StartAsync();
        var app = await TestApp.Get();
        var viewModel = app.Get<VisualisationViewModel>();
        var profile = await OpenAsync(app, server.Url);
        await ShownAsync(viewModel, server.Url);
        var session = Assert.Single(server.Sessions.Values);

        // After the resize, the server must receive width 1024, height 700 and view Main, and the
        // reloaded page must show the size.
        await app.Host.ResizeAsync(1024, 700);

        await TestApp.Until(() => session.ClientParams is not null, "setclientparams");
        Assert.Equal(("1024", "700", "Main"), (session.ClientParams!["clw"], session.ClientParams["clh"], session.ClientParamsViewId));
        await TestApp.Until(() => MainLoad()!.Body.Contains("1024x700"), "the reloaded visualisation");
        // The default size is restored because later tests share the host.
        await app.Host.ResizeAsync(HeadlessApp.DefaultWidth, HeadlessApp.DefaultHeight);
        await CloseAsync(app, profile);
    }

    /// <summary>A tap on the view, as the platform's gesture handling reports it (command and Tapped event).</summary>
    private static Task TapAsync(TestApp app, View view) => app.OnUi(() =>
        typeof(TapGestureRecognizer).GetMethod("SendTapped", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!
            .Invoke(view.GestureRecognizers.OfType<TapGestureRecognizer>().First(), [view, null]));

    /// <summary>A pointer press, move or release on the view at height y, as the platform reports it.</summary>
    private static Task PointerAsync(TestApp app, View view, string action, double y) => app.OnUi(() => Pointer(view, action, y));

    /// <summary>
    /// Finds the non-public method named "SendPointer" plus the action, so "Moved" calls
    /// SendPointerMoved. Its arguments are the view first, then a callback that returns (0, y),
    /// then each remaining parameter's default value.
    /// </summary>
    private static void Pointer(View view, string action, double y)
    {
        var send = typeof(PointerGestureRecognizer).GetMethod("SendPointer" + action, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)!;
        Func<IElement?, Point?> position = _ => new Point(0, y);
        // Single requires exactly one pointer recognizer on the view.
        send.Invoke(view.GestureRecognizers.OfType<PointerGestureRecognizer>().Single(), send.GetParameters().Select((p, i) => i == 0 ? view : i == 1 ? position : p.DefaultValue).ToArray());
    }

    [Fact]
    public async Task TheViewSelectionPopupShowsAndClosesTheViewsTheVisualisationOpened()
    {
        await using var server = await VisuServerHost.StartAsync();
        var app = await TestApp.Get();
        var viewModel = app.Get<VisualisationViewModel>();
        var entries = app.Get<IViewMenuEntryService>();
        var profile = await OpenAsync(app, server.Url);
        await ShownAsync(viewModel, server.Url);
        var page = (VisualisationPage)app.Host.CurrentPage!;
        // Reaches the headless platform view behind the first HybridWebView in the container, so
        // navigation can be driven as the page content would drive it.
        var browser = (HeadlessBrowser)page.FindByName<Grid>("WebViewContainer").Children.OfType<Model.Controls.HybridWebView>().First().Handler!.PlatformView!;

        // The visualisation's link to a second view, as a click on it.
        var link = System.Text.RegularExpressions.Regex.Match(MainLoad()!.Body, "href=\"(nxaweb://open\\?viewid=View2[^\"]*)\"").Groups[1].Value;
        // The href is HTML-decoded before navigation, because the value is taken from raw markup
        // in the body.
        await browser.NavigateAsync(System.Net.WebUtility.HtmlDecode(link));
        // Waits for a View2 load that contains its content; after that, the second menu entry must
        // be enabled and visible and the main entry hidden.
        await TestApp.Until(() => HeadlessBrowser.Loads.Any(l => l.Identifier == VisualisationWindowIdentifier.View2 && l.Body.Contains("Trends")), "the second view");
        Assert.True(entries.ViewMenuEntries[1] is { IsEnabled: true, IsVisible: true } && !entries.ViewMenuEntries[0].IsVisible);

        // Opens the popup through the view model's command and expects exactly one
        // ViewSelectionPopup on the Mopups stack.
        async Task<ViewSelectionPopup> OpenPopup()
        {
            await app.OnUi(() => viewModel.GoToViewSelectionPageCommand.ExecuteAsync(null));
            return Assert.Single(MopupService.Instance.PopupStack.OfType<ViewSelectionPopup>());
        }

        // Choosing the main view's tile shows it and closes the popup.
        var popup = await OpenPopup();
        // The tile is found by the Main identifier on its tap recognizer, not by its position.
        var mainTile = popup.GetVisualTreeDescendants().OfType<Border>().First(b => b.GestureRecognizers.OfType<TapGestureRecognizer>().Any(t => Equals(t.CommandParameter, VisualisationWindowIdentifier.Main)));
        await TapAsync(app, mainTile);
        await TestApp.Until(() => !MopupService.Instance.PopupStack.Contains(popup), "the popup to close");
        Assert.Same(entries.ViewMenuEntries[0], entries.SelectedViewEntry);
        Assert.True(entries.ViewMenuEntries[0].IsVisible && !entries.ViewMenuEntries[1].IsVisible);

        // Closing the second view (not the one shown) unloads it on the server and keeps the popup open.
        popup = await OpenPopup();
        // The close mark bound to View2, tapped while Main is the view shown.
        var close = popup.GetVisualTreeDescendants().OfType<Label>().First(l => l.Text == "✕" && l.GestureRecognizers.OfType<TapGestureRecognizer>().Any(t => Equals(t.CommandParameter, VisualisationWindowIdentifier.View2)));
        await TapAsync(app, close);
        // Assert.Single inside the condition throws if a second session appears, so the wait fails
        // at once instead of timing out.
        await TestApp.Until(() => Assert.Single(server.Sessions.Values).PageUnloads.Contains("View2"), "the page unload");
        Assert.False(entries.ViewMenuEntries[1].IsEnabled);
        Assert.Contains(popup, MopupService.Instance.PopupStack);
        // The popup stays open after the close, so it is popped here before cleanup.
        await app.OnUi(() => MopupService.Instance.PopAsync());
        await CloseAsync(app, profile);
    }

    [Fact]
    public async Task TheTitleBarTogglesFullScreenAndGoesBackToTheProfileList()
    {
        await using var server = await VisuServerHost.StartAsync();
        var app = await TestApp.Get();
        var fullScreen = app.Get<IFullScreenService>();
        var profile = await OpenAsync(app, server.Url);
        await ShownAsync(app.Get<VisualisationViewModel>(), server.Url);
        // The title bar is polled for, because it may not yet be a VisualisationTitleBar when the
        // page is shown.
        await TestApp.Until(() => app.Host.Window.TitleBar is VisualisationTitleBar, "the title bar");
        var titleBar = (VisualisationTitleBar)app.Host.Window.TitleBar!;
        var page = (VisualisationPage)app.Host.CurrentPage!;

        var fullScreenButton = titleBar.FindByName<Border>("FullScreenButton");
        await TapAsync(app, fullScreenButton);
        Assert.True(fullScreen.IsFullScreen);
        var (panel, dimmer, hint) = (page.FindByName<Border>("DesktopEdgePanel"), page.FindByName<View>("DesktopEdgeDimmer"), page.FindByName<View>("DesktopEdgeGrabHint"));
        // Pressing while the panel closes depends on timing, because the close may end before the
        // press. The loop therefore repeats, up to ten attempts, until one press lands during the
        // close.
        var (pressedWhileClosing, attempts) = (false, 0);
        (bool Visible, double Y, double OffScreen) dragged;
        do
        {
            // Pulled up from the bottom edge and let go near the top, the edge panel opens.
            await PointerAsync(app, hint, "Pressed", 700);
            // The move is relative to the panel's current offset. If startY is 400, the pointer
            // goes from 700 to 310, an upward pull of 390.
            var startY = panel.TranslationY;
            await PointerAsync(app, dimmer, "Moved", 710 - startY);
            await PointerAsync(app, dimmer, "Released", 710 - startY);
            await TestApp.Until(() => panel.IsVisible && panel.TranslationY == 0, "the open edge panel");
            // A press on the dimmer closes it, and a drag is started while it closes (again if the close ended first).
            await PointerAsync(app, dimmer, "Pressed", 300);
            // Blocks the test thread, for at most 5 seconds, until the panel has started moving
            // down.
            SpinWait.SpinUntil(() => panel.TranslationY > 0, 5000);
            // Checking and pressing in one UI-thread call keeps the close from finishing between
            // the two. Closing means the panel is visible and not yet past its height plus bottom
            // margin.
            pressedWhileClosing = await app.OnUi(() =>
            {
                var closing = panel.IsVisible && panel.TranslationY < panel.Height + panel.Margin.Bottom;
                Pointer(hint, "Pressed", 700);
                return closing;
            });
            // Taken right after the press, before the release ends the drag.
            dragged = await app.OnUi(() => (panel.IsVisible, panel.TranslationY, panel.Height + panel.Margin.Bottom));
            // Dragging down to 800 and releasing there closes the panel for the next attempt or
            // the checks below.
            await PointerAsync(app, dimmer, "Moved", 800);
            await PointerAsync(app, dimmer, "Released", 800);
            await TestApp.Until(() => !panel.IsVisible, "the closed edge panel");
        }
        while (!pressedWhileClosing && ++attempts < 10);

        // The drag takes the panel where it is, still on screen, not pushed down by its height and margin as a finished close does.
        Assert.True(pressedWhileClosing && dragged.Visible && dragged.Y < dragged.OffScreen, $"the dragged panel at {dragged.Y} of {dragged.OffScreen}, visible: {dragged.Visible}");

        // In full screen the edge panel's last button leaves it.
        var leave = panel.GetVisualTreeDescendants().OfType<Border>().Last();
        // Leaving through the edge panel must turn full screen off.
        await TapAsync(app, leave);
        Assert.False(fullScreen.IsFullScreen);

        // Full screen is turned on again, so the home button is shown to leave it too; the profile
        // list then appears with full screen off.
        await TapAsync(app, fullScreenButton);
        var home = titleBar.FindByName<Border>("HomeButton");
        await TapAsync(app, home);
        await TestApp.Until(() => app.Host.CurrentPage is MainPage, "the profile list");
        Assert.False(fullScreen.IsFullScreen);
        await CloseAsync(app, profile);
    }

    [Fact]
    public async Task AnUnknownCertificateIsAskedForARefusalIsKeptAndTheSettingsRemoveThePins()
    {
        await using var server = await VisuServerHost.StartAsync("https://127.0.0.1:0");
        var app = await TestApp.Get();
        var viewModel = app.Get<VisualisationViewModel>();
        var store = app.Get<Model.Security.ICertificateStore>();
        var settings = app.Get<ISettingsStore>();
        // The setting is saved here and restored at the end, because later tests share the
        // settings store.
        var accept = settings.Get().AcceptUnknownCertificates;
        settings.Update(s => s.AcceptUnknownCertificates = true);
        // Dialogs shown earlier in the run are counted and subtracted, so Questions counts only
        // this test's trust prompts.
        var asked = HeadlessDialogs.Shown.Count(d => d.Title == app.Text("Certificate"));
        int Questions() => HeadlessDialogs.Shown.Count(d => d.Title == app.Text("Certificate")) - asked;
        Task<ConfigurationProfile> Open() => OpenAsync(app, server.Url, change: p => p.IsTlsEnabledOnMainServer = true);

        var profile = await Open();
        await TestApp.Until(() => Questions() == 1, "the trust question");
        // Answering No stores a refusal whose key starts with the host and a bar.
        HeadlessDialogs.Answer(app.Text("No"));
        await TestApp.Until(() => viewModel.IsLoading && viewModel.LoadingMessageText == app.Text("SslErrorWithClearOption"), "the certificate status");
        Assert.Single(settings.Get().RejectedCertificates, key => key.StartsWith("127.0.0.1|"));
        await CloseAsync(app, profile);

        // Opened again, the refused certificate is not asked for again.
        var statuses = Statuses(viewModel);
        profile = await Open();
        await TestApp.Until(() => Saw(statuses, app.Text("SslErrorWithClearOption"))
            && viewModel.IsLoading && viewModel.LoadingMessageText == app.Text("SslErrorWithClearOption"), "the certificate status");
        // Still one question, because the stored refusal is applied without asking.
        Assert.Equal(1, Questions());
        await CloseAsync(app, profile);

        // Removing the certificates forgets the refusal: the question comes again, and a yes pins the certificate.
        var settingsViewModel = app.Get<SettingsViewModel>();
        // Removing the certificates also empties the list of refusals.
        await app.OnUi(() => settingsViewModel.RemoveCertificatesCommand.ExecuteAsync(null));
        Assert.Empty(settings.Get().RejectedCertificates);
        profile = await Open();
        await TestApp.Until(() => Questions() == 2, "the trust question");
        HeadlessDialogs.Answer(app.Text("Yes"));
        await ShownAsync(viewModel, server.Url);
        // Yes pins the certificate for the host, and the page loads.
        Assert.True(await store.CertificateExists("127.0.0.1"));

        await app.OnUi(() => settingsViewModel.RemoveCertificatesCommand.ExecuteAsync(null));
        // The second removal deletes the pin.
        Assert.False(await store.CertificateExists("127.0.0.1"));
        await CloseAsync(app, profile);
        // Restores the saved setting, so later tests see its value from before this test.
        settings.Update(s => s.AcceptUnknownCertificates = accept);
    }
}
