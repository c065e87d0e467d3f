/*
 * Drives the app that MauiProgram assembles, running on the headless platform, through its first
 * page, the main page's commands, the profile list, the create-profile tabs, the password popup,
 * profile saving and the camera reader. Each test gets its app from TestApp.Get and moves between
 * pages with GoToAsync. It runs UI work through OnUi and waits on effects that come later with
 * TestApp.Until. The assembly turns test parallelization off, so these tests take turns on shared
 * static state such as MopupService.Instance and CameraView.InputFile. Several tests go back with
 * ".." at the end so that the next test does not begin on their page.
 */
using CameraScanner.Maui;
using HeadlessPlatform;
using Mopups.Services;
using Zenmetix.Vision.Model.Configuration;
using Zenmetix.Vision.Model.Services;
using Zenmetix.Vision.Model.Settings;
using Zenmetix.Vision.UI.Controls;
using Zenmetix.Vision.UI.ViewModels;
using Zenmetix.Vision.UI.Views;
using Zenmetix.Vision.ViewModels;

namespace Zenmetix.Vision.Tests;

/// <summary>The app's start, pages and view models as MauiProgram joins them, on the headless platform.</summary>
public class AppTests
{
    /// <summary>
    /// On the first start, the stored AppVersion must equal the version service's FullVersion, and
    /// the app must open on the visualisation page.
    /// </summary>
    [Fact]
    public async Task FirstStartAfterAnUpdateStoresTheVersionAndOpensTheAutoStartProfile()
    {
        var app = await TestApp.Get();

        Assert.IsType<VisualisationPage>(app.FirstPage);
        var settings = app.Get<ISettingsStore>().Get();
        Assert.Equal(app.Get<IVersionService>().FullVersion, settings.AppVersion);
        // The health check of the opened profile clears the web cache once and resets the flag.
        await TestApp.Until(() => !app.Get<ISettingsStore>().Get().ClearWebCache, "the web cache flag to be reset");
        // The range ?[..7] keeps only the first seven characters of the title. A null title gives
        // null and fails the comparison, and a title shorter than seven characters throws instead
        // of failing.
        Assert.Equal("TorvoZa", app.Host.Window.Title?[..7]);
    }

    [Fact]
    public async Task MainPageCommandsOpenTheSettingsCreateProfileAndScannerPages()
    {
        var app = await TestApp.Get();
        await app.GoToAsync("//MainPage");
        var main = app.Get<MainViewModel>();

        // Each pair holds a main-page command and the page it should open. After each check the
        // loop goes back with "..", so every command starts from MainPage.
        foreach (var (command, page) in new (Func<Task>, Type)[]
                 {
                     (() => main.OpenSettingsViewCommand.ExecuteAsync(null), typeof(SettingsPage)),
                     (() => main.AddProfileCommand.ExecuteAsync(null), typeof(CreateProfilePage)),
                     (() => main.ScanQrCodeCommand.ExecuteAsync(null), typeof(BarcodeReaderPage)),
                 })
        {
            await app.OnUi(command);
            Assert.IsType(page, app.Host.CurrentPage);
            await app.GoToAsync("..");
            Assert.IsType<MainPage>(app.Host.CurrentPage);
        }
    }

    [Fact]
    public async Task ProfileListShowsACardPerProfileAndTheAddTileInGridAndListMode()
    {
        var app = await TestApp.Get();
        await app.GoToAsync("//MainPage");
        // FindByName reads the page's visual tree, so it runs on the UI thread through OnUi.
        var view = await app.OnUi(() => ((MainPage)app.Host.CurrentPage!).FindByName<ProfileManagementView>("ProfileManagement"));
        var viewModel = Assert.IsType<ProfileManagementViewModel>(view.BindingContext);
        var profiles = app.Get<IConfigurationProfileProvider>().Profiles.ToList();
        // The view has exactly two layouts with a BindableLayout ItemsSource, and IsListView
        // decides which of the two is visible.
        var layouts = view.GetVisualTreeDescendants().OfType<Layout>().Where(l => BindableLayout.GetItemsSource(l) != null).ToList();
        Assert.Equal(2, layouts.Count);

        foreach (var listMode in new[] { false, true })
        {
            await app.OnUi(() => viewModel.IsListView = listMode);
            var shown = Assert.Single(layouts, l => l.IsVisible);
            var items = shown.Children.Cast<BindableObject>().Select(child => child.BindingContext).ToList();
            // The shown layout has one child per profile plus the add tile. For example, three
            // profiles give four children, and the last one's BindingContext is an AddProfileTile.
            Assert.Equal(profiles.Count + 1, items.Count);
            // OfType drops the tile, and the remaining ids must match the provider's profiles in
            // the same order.
            Assert.Equal(profiles.Select(p => p.Id), items.OfType<Model.Models.ConfigurationProfile>().Select(p => p.Id));
            Assert.IsType<AddProfileTile>(items[^1]);
        }
    }

    [Fact]
    public async Task CreateProfilePageTabsSwitchTheSections()
    {
        var app = await TestApp.Get();
        await app.GoToAsync("//MainPage");
        await app.GoToAsync("CreateProfilePage");
        var page = Assert.IsType<CreateProfilePage>(app.Host.CurrentPage);
        // The tab buttons are the buttons whose Command is the view model's SelectTabCommand, and
        // there must be exactly four.
        var tabs = page.GetVisualTreeDescendants().OfType<Button>().Where(b => b.Command is { } c && c == ((CreateProfilePageViewModel)page.BindingContext).SelectTabCommand).ToList();
        Assert.Equal(4, tabs.Count);
        // The sections are the children of the content of the first ScrollView. The cast to Layout
        // throws if that content is anything else.
        var sections = ((Layout)page.GetVisualTreeDescendants().OfType<ScrollView>().First().Content).Children.Cast<VisualElement>().ToList();

        // Clicking from the last tab down to the first means each click shows a different section
        // from the one before. For tab 2 the expected visibility is false, false, true, false.
        for (var tab = 3; tab >= 0; tab--)
        {
            await app.OnUi(((IButtonController)tabs[tab]).SendClicked);
            Assert.Equal(Enumerable.Range(0, 4).Select(i => i == tab), sections.Select(s => s.IsVisible));
        }

        await app.GoToAsync("..");
    }

    [Fact]
    public async Task PasswordPopupAcceptsTheStoredPasswordAndRefusesAWrongOne()
    {
        var app = await TestApp.Get();
        // The password is stored before the popup is built, and the popup compares the entry
        // against this stored value.
        app.Get<ISettingsStore>().Update(s => s.Password = "secret");
        var popup = await app.OnUi(() => new PasswordPopupPage());
        await app.OnUi(() => MopupService.Instance.PushAsync(popup));
        var entry = popup.FindByName<PasswordEntryControl>("Password");
        // The confirm button is taken to be the last Button in the popup's visual tree.
        var confirm = popup.GetVisualTreeDescendants().OfType<Button>().Last();

        await app.OnUi(() => entry.Password = "wrong");
        await app.OnUi(((IButtonController)confirm).SendClicked);
        var error = popup.FindByName<Label>("ErrorLabel");
        await TestApp.Until(() => error.IsVisible, "the error");
        Assert.Equal(app.Text("PasswordWrong"), error.Text);
        // A wrong password shows the error label and leaves the popup on the Mopups stack.
        Assert.Contains(popup, MopupService.Instance.PopupStack);

        await app.OnUi(() => entry.Password = "secret");
        await app.OnUi(((IButtonController)confirm).SendClicked);
        await TestApp.Until(() => !MopupService.Instance.PopupStack.Contains(popup), "the popup to close");
        // After the right password the popup leaves the stack with Canceled still false.
        Assert.False(popup.Canceled);
    }

    [Fact]
    public async Task CreatingAProfileStoresItAndRefusesAnEmptyHostOrADuplicateName()
    {
        var app = await TestApp.Get();
        var provider = app.Get<IConfigurationProfileProvider>();
        // Profiles stay in storage between runs, so six characters of a new Guid keep this name
        // apart from names stored earlier.
        var name = "Created " + Guid.NewGuid().ToString("N")[..6];

        // Fill takes a view model from the app and applies an empty set of query attributes, as
        // navigation would, before it sets the fields. A valid host then leaves the profile name
        // as the only thing that can make a save fail.
        async Task<CreateProfilePageViewModel> Fill(string profileName, string host)
        {
            var viewModel = app.Get<CreateProfilePageViewModel>();
            await app.OnUi(() =>
            {
                viewModel.ApplyQueryAttributes(new Dictionary<string, object>());
                var server = viewModel.ServerConfigurationViewModel;
                server.ProfileName = profileName;
                server.MainServerHost = host;
                server.MainServerPort = 8080;
                var device = viewModel.DeviceConfigurationPageViewModel;
                device.DeviceName = "Line1";
                device.DeviceUsername = "operator";
                device.DevicePassword = "op-1234";
            });
            return viewModel;
        }

        // With an empty host the save is refused: the host field shows ServerRequired, a
        // validation toast appears and nothing is stored under the name.
        var empty = await Fill(name, "");
        await app.OnUi(() => empty.SaveProfileCommand.ExecuteAsync(null));
        Assert.Equal(app.Text("ServerRequired"), empty.ServerConfigurationViewModel.MainServerHostError);
        await TestApp.Until(() => app.ToastShown(app.Text("SaveValidationErrors")), "the validation toast");
        Assert.DoesNotContain(provider.Profiles, p => p.Name == name);

        // Filling and saving run in one OnUi call. ContinueWith chains the save onto the filled
        // view model, and Unwrap lets OnUi await the save itself rather than only the fill.
        await app.OnUi(() => Fill(name, "line1.local").ContinueWith(t => t.Result.SaveProfileCommand.ExecuteAsync(null)).Unwrap());
        Assert.Equal(8080, Assert.Single(provider.Profiles, p => p.Name == name).MainServerPort);

        // A second profile with the same name but another host must be refused with the
        // ProfileNameExists toast, leaving a single stored profile.
        var duplicate = await Fill(name, "line2.local");
        await app.OnUi(() => duplicate.SaveProfileCommand.ExecuteAsync(null));
        await TestApp.Until(() => app.ToastShown(app.Text("ProfileNameExists")), "the duplicate name toast");
        Assert.Single(provider.Profiles, p => p.Name == name);
    }

    [Fact]
    public async Task ACodeSeenByTheCameraReachesTheBarcodeReader()
    {
        var app = await TestApp.Get();
        // The headless CameraView reads codes from InputFile. The file is emptied here so that
        // only the line appended afterwards is seen as a new code.
        CameraView.InputFile = Path.Combine(TestPlatform.EnsureInstalled(), "camera.txt");
        File.WriteAllText(CameraView.InputFile, "");
        await app.GoToAsync("//MainPage");
        await app.GoToAsync("BarcodeReaderPage");
        Assert.IsType<BarcodeReaderPage>(app.Host.CurrentPage);

        File.AppendAllText(CameraView.InputFile, "http://line1.local/visu.html?viewid=Main\n");

        // The InvalidQrCode toast shows that the appended line went through the barcode reader's
        // check.
        await TestApp.Until(() => app.ToastShown(app.Text("InvalidQrCode")), "the invalid code message");
        await app.GoToAsync("..");
    }
}
