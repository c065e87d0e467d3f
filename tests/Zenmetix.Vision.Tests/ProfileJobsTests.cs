/*
 * Works through the user's tasks from start to end on the headless app and checks the results in
 * storage, on the pages and in the toasts and dialogs that follow. The VisuServer behind
 * app.Server answers server checks, device discovery, backup configuration and guest profile
 * links. The helper methods wait for pages, dialogs and popups and type in passwords, so the tests
 * themselves read as the user's steps. Storage and static UI state such as the Mopups stack,
 * HeadlessDialogs and CameraView.InputFile carry over between tests. For that reason each test
 * restores profiles, settings, the auto-start profile and the Byod mode in its finally block.
 */
using System.IO.Compression;
using System.Reflection;
using CameraScanner.Maui;
using HeadlessPlatform;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Mopups.Services;
using VisuServer;
using Zenmetix.Vision.Model.Configuration;
using Zenmetix.Vision.Model.Helpers;
using Zenmetix.Vision.Model.Logging;
using Zenmetix.Vision.Model.Models;
using Zenmetix.Vision.Model.Security;
using Zenmetix.Vision.Model.Services;
using Zenmetix.Vision.Model.Settings;
using Zenmetix.Vision.UI.Controls;
using Zenmetix.Vision.UI.ViewModels;
using Zenmetix.Vision.UI.Views;
using Zenmetix.Vision.ViewModels;

namespace Zenmetix.Vision.Tests;

/// <summary>The user's jobs with profiles, password protection, settings, QR code and app link, through the app's pages and view models.</summary>
public class ProfileJobsTests
{
    /// <summary>The app, with the toasts of earlier tests forgotten, so a toast a test waits for is its own.</summary>
    private static async Task<TestApp> Start()
    {
        var app = await TestApp.Get();
        // Toasts is cleared under the same lock that the assertions take when they read it.
        lock (app.Toasts)
        {
            app.Toasts.Clear();
        }

        return app;
    }

    /// <summary>
    /// SendClicked through IButtonController fires the button's click and command the way a tap
    /// would, on the UI thread.
    /// </summary>
    private static Task Click(TestApp app, Button button) => app.OnUi(((IButtonController)button).SendClicked);

    private static async Task<T> Shown<T>(TestApp app) where T : Page
    {
        // Shown waits until the current page has the requested type and only then casts it.
        await TestApp.Until(() => app.Host.CurrentPage is T, typeof(T).Name + " to be shown");
        return (T)app.Host.CurrentPage!;
    }

    private static async Task<HeadlessDialog> Dialog(string title)
    {
        // Dialog waits for an unanswered dialog with the given title and then returns the newest
        // one, so an answered dialog with the same title from an earlier step is not picked.
        await TestApp.Until(() => HeadlessDialogs.Shown.Any(d => d.Title == title && !d.IsAnswered), "the dialog " + title);
        return HeadlessDialogs.Shown.Last(d => d.Title == title);
    }

    private static async Task<T> Popup<T>() where T : Mopups.Pages.PopupPage
    {
        await TestApp.Until(() => MopupService.Instance.PopupStack.OfType<T>().Any(), typeof(T).Name + " to be pushed");
        return MopupService.Instance.PopupStack.OfType<T>().Last();
    }

    /// <summary>Types a password into the open password popup and presses OK; true when the popup closed.</summary>
    private static async Task<bool> EnterPassword(TestApp app, string password)
    {
        var popup = await Popup<PasswordPopupPage>();
        await app.OnUi(() => popup.FindByName<PasswordEntryControl>("Password").Password = password);
        // The last Button in the popup is taken as OK. The method then waits for either the error
        // label or the popup's removal and reports which one happened, so a wrong password returns
        // false.
        await Click(app, popup.GetVisualTreeDescendants().OfType<Button>().Last());
        var error = popup.FindByName<Label>("ErrorLabel");
        await TestApp.Until(() => error.IsVisible || !MopupService.Instance.PopupStack.Contains(popup), "the password to be checked");
        return !MopupService.Instance.PopupStack.Contains(popup);
    }

    private static async Task<CreateProfilePageViewModel> OpenCreateProfilePage(TestApp app)
    {
        await app.GoToAsync("//MainPage");
        await app.OnUi(() => app.Get<MainViewModel>().AddProfileCommand.ExecuteAsync(null));
        return (CreateProfilePageViewModel)(await Shown<CreateProfilePage>(app)).BindingContext;
    }

    private static async Task RemoveProfiles(TestApp app, Func<ConfigurationProfile, bool> which)
    {
        var provider = app.Get<IConfigurationProfileProvider>();
        // ToList copies the matching profiles before any are removed, because removing them
        // changes Profiles.
        foreach (var profile in provider.Profiles.Where(which).ToList())
        {
            await app.OnUi(() => provider.RemoveProfileAsync(profile));
        }

        // Removing the auto-start profile clears the setting, so the app's own AutoStartProfile is
        // marked as auto start again afterwards.
        await app.OnUi(() => provider.SetAutoStartProfile(app.AutoStartProfile, true));
    }

    private static Task Tap(TestApp app, View view) => app.OnUi(() =>
    {
        var tap = view.GestureRecognizers.OfType<TapGestureRecognizer>().Single();
        // SendTapped is called through reflection with the view and a null parameter, which fires
        // the recognizer as a tap on that view would.
        typeof(TapGestureRecognizer).GetMethod("SendTapped", BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public)!.Invoke(tap, [view, null]);
    });

    private static async Task<SettingsViewModel> OpenSettings(TestApp app)
    {
        await app.GoToAsync("//MainPage");
        await app.OnUi(() => app.Get<MainViewModel>().OpenSettingsViewCommand.ExecuteAsync(null));
        return (SettingsViewModel)(await Shown<SettingsPage>(app)).BindingContext;
    }

    private static async Task LeaveByodMode(TestApp app)
    {
        var visu = app.Get<VisuService>();
        // The guest profiles are deleted, and the Byod flag is cleared both on the VisuService and
        // in the stored settings, since tests read each one on its own.
        await app.OnUi(visu.DeleteByodProfiles);
        await app.OnUi(() => visu.IsByodMode = false);
        app.Get<ISettingsStore>().Update(s => s.ByodMode = false);
        await app.GoToAsync("//MainPage");
    }

    /// <summary>Opens a guest profile link; the visualisation page shows the guest's branding and its device's page.</summary>
    private static async Task AssertGuestVisualisation(TestApp app, Func<Task> open, string accessKey, string device, string color, string goodBye)
    {
        var provider = app.Get<IConfigurationProfileProvider>();
        // The count of browser loads taken before opening lets the final wait look only at loads
        // that came after this link was opened.
        var loads = HeadlessBrowser.Loads.Count;
        await open();
        await TestApp.Until(() => provider.GetCurrent()?.AccessKey == accessKey, "the guest profile " + accessKey);
        // Exactly one profile may carry a non-empty AccessKey, so a new guest profile must have
        // replaced any earlier one.
        var guest = Assert.Single(provider.Profiles, p => p.AccessKey != "");
        Assert.Equal(accessKey, guest.AccessKey);
        Assert.Same(guest, provider.GetCurrent());
        Assert.True(app.Get<VisuService>().IsByodMode);
        await Shown<VisualisationPage>(app);
        var visualisation = app.Get<VisualisationViewModel>();
        await TestApp.Until(() => visualisation.GoodByeMessage == goodBye && Equals(visualisation.SplashColor, Color.FromArgb(color)), "the guest branding");
        // The device's page counts as loaded only when a new browser load starts with the server
        // URL, then the device name, then visu.html.
        await TestApp.Until(() => HeadlessBrowser.Loads.Skip(loads).Any(l => l.Url.StartsWith($"{app.Server.Url}/{device}/visu.html")), "the guest's visualisation");
    }

    [Fact]
    public async Task CreatingAProfileThroughAllFourTabsChecksTheServerDiscoversTheDeviceAndReadsTheBackup()
    {
        var app = await Start();
        var provider = app.Get<IConfigurationProfileProvider>();
        var port = new Uri(app.Server.Url).Port;
        var name = "Tabs " + Guid.NewGuid().ToString("N")[..6];
        // The first profile: with none stored the list has no grid/list switch; it shows once the profile is saved.
        var stored = provider.Profiles.ToList();
        var viewSwitch = app.Get<MainPage>().FindByName<View>("ViewSwitch");
        try
        {
            foreach (var profile in stored)
            {
                await app.OnUi(() => provider.RemoveProfileAsync(profile));
            }

            Assert.False(viewSwitch.IsVisible);
            var page = await OpenCreateProfilePage(app);
            Assert.Equal(app.Text("ProfileCreate"), page.Title);

            // Server tab: an empty name and host and an out-of-range timeout are shown at their fields, as is the empty device.
            var server = page.ServerConfigurationViewModel;
            await app.OnUi(() =>
            {
                server.MainServerHost = "";
                server.MainServerPort = port;
                // A timeout of 601 is shown as ServerTimeout at its field, and setting 5 later
                // clears that error.
                server.MainServerTimeout = 601;
                server.MainServerLoginTimeout = 30;
            });
            Assert.Equal(app.Text("ServerRequired"), server.MainServerHostError);
            Assert.Equal(app.Text("ServerTimeout"), server.MainServerTimeoutError);
            await app.OnUi(() => page.SaveProfileCommand.ExecuteAsync(null));
            await TestApp.Until(() => app.ToastShown(app.Text("SaveValidationErrors")), "the validation toast");
            Assert.Equal(("A profile name is required.", "A device is required."), (server.ProfileNameError, page.DeviceConfigurationPageViewModel.DeviceNameError));
            await app.OnUi(() => (server.ProfileName, server.MainServerHost, server.MainServerTimeout) = (name, "127.0.0.1", 5));
            Assert.Equal("", server.MainServerTimeoutError);
            await app.OnUi(() => server.CheckServerConfigurationCommand.ExecuteAsync(null));
            await TestApp.Until(() => app.ToastShown(app.Text("ServerReachable")), "the server check toast");
            // A second server with Data.Active set to false must produce ServerNotActive. The port
            // is set back to the main test server before await using disposes this one.
            await using (var inactive = await VisuServerHost.StartAsync())
            {
                inactive.Data.Active = false;
                await app.OnUi(() => server.MainServerPort = new Uri(inactive.Url).Port);
                await app.OnUi(() => server.CheckServerConfigurationCommand.ExecuteAsync(null));
                await TestApp.Until(() => app.ToastShown(app.Text("ServerNotActive")), "the inactive server toast");
                await app.OnUi(() => server.MainServerPort = port);
            }

            // Device tab: discovery with the device credentials offers the devices, the user picks one.
            await app.OnUi(() => page.SelectTabCommand.Execute("1"));
            var device = page.DeviceConfigurationPageViewModel;
            await app.OnUi(() => (device.DeviceUsername, device.DevicePassword) = ("operator", "op-1234"));
            // Discovery is started without being awaited because it waits for the action sheet. It
            // is awaited only after Answer has picked a device.
            var discovery = app.OnUi(() => device.DiscoverDevicesCommand.ExecuteAsync(null));
            var sheet = await Dialog(app.Text("Devices") + ":");
            // Every sheet button except Cancel is a discovered device name.
            Assert.Equal(["Line1", "Line2"], sheet.Buttons.Where(b => b != sheet.Cancel));
            HeadlessDialogs.Answer("Line2");
            await discovery;
            Assert.Equal("Line2", device.DeviceName);

            // Backup tab: switched on, its configuration is read from the server.
            await app.OnUi(() => page.SelectTabCommand.Execute("2"));
            var backup = page.BackupConfigurationPageViewModel;
            await app.OnUi(() => (backup.IsBackupServerEnabled, backup.IsTlsEnabledOnBackupServer) = (true, true));
            await app.OnUi(() => backup.GetBackupConfigCommand.ExecuteAsync(null));
            // Reading the backup configuration fills in the host, port and timeout that the server
            // reports.
            Assert.Equal(("127.0.0.2", port, 5), (backup.BackupServerHost, backup.BackupServerPort, backup.BackupServerTimeout));

            // Advanced tab: auto start, auto full screen and basic authentication, typed into its entries.
            await app.OnUi(() => page.SelectTabCommand.Execute("3"));
            var advanced = page.AdvancedConfigurationPageViewModel;
            await app.OnUi(() => (advanced.IsAutoStartEnabled, advanced.IsAutoFullScreenEnabled, advanced.IsHttpBasicAuthenticationEnabled) = (true, true, true));
            // The advanced tab's entries are found by their BindingContext. The first is treated
            // as the user name and the second as the password.
            var entries = app.Host.CurrentPage!.GetVisualTreeDescendants().OfType<Entry>().Where(e => e.BindingContext == advanced).ToList();
            await app.OnUi(() => (entries[0].Text, entries[1].Text) = ("proxy", "proxy-pw"));

            await app.OnUi(() => page.SaveProfileCommand.ExecuteAsync(null));
            await Shown<MainPage>(app);
            await TestApp.Until(() => app.ToastShown(app.Text("ProfileSaved")), "the saved toast");
            var saved = Assert.Single(provider.Profiles, p => p.Name == name);
            Assert.Equal(("127.0.0.1", port, 5, 30), (saved.MainServerHost, saved.MainServerPort, saved.MainServerTimeout, saved.MainServerLoginTimeout));
            Assert.Equal(("Line2", "operator", "op-1234"), (saved.DeviceName, saved.DeviceUsername, saved.DevicePassword));
            // TLS on the backup server was switched on before the configuration was read, yet it
            // is stored as false, so the values read from the server replaced it.
            Assert.Equal((true, "127.0.0.2", port, false), (saved.IsBackupServerEnabled, saved.BackupServerHost, saved.BackupServerPort, saved.IsTlsEnabledOnBackupServer));
            Assert.Equal(saved.Id, provider.AutoStartProfileId);
            // The auto full screen choice is stored in the settings under the saved profile's id,
            // not in the profile.
            Assert.True(app.Get<ISettingsStore>().Get().DesktopAutoFullScreen[saved.Id]);
            Assert.Equal((true, "proxy", "proxy-pw"), (saved.IsHttpBasicAuthenticationEnabled, saved.HttpBasicAuthenticationUsername, saved.HttpBasicAuthenticationPassword));
            // Now that a profile exists, the grid/list switch that was hidden at the start is
            // visible.
            Assert.True(viewSwitch.IsVisible);

            // The same name again is refused; the back button asks whether to discard.
            page = await OpenCreateProfilePage(app);
            await app.OnUi(() =>
            {
                page.ServerConfigurationViewModel.ProfileName = name;
                page.ServerConfigurationViewModel.MainServerHost = "line2.local";
            });
            await app.OnUi(() => page.SelectTabCommand.Execute("1"));
            await app.OnUi(() => (page.DeviceConfigurationPageViewModel.DeviceName, page.DeviceConfigurationPageViewModel.DeviceUsername, page.DeviceConfigurationPageViewModel.DevicePassword) = ("Line1", "operator", "op-1234"));
            await app.OnUi(() => page.SaveProfileCommand.ExecuteAsync(null));
            await TestApp.Until(() => app.ToastShown(app.Text("ProfileNameExists")), "the duplicate name toast");
            Assert.Single(provider.Profiles, p => p.Name == name);

            // The back button asks whether to discard the changes. Answering No keeps the create
            // page, and answering Yes leaves it.
            foreach (var answer in new[] { app.Text("No"), app.Text("Yes") })
            {
                await app.OnUi(() => Shell.Current.SendBackButtonPressed());
                Assert.Equal(app.Text("DiscardChangesContent"), (await Dialog(app.Text("DiscardChangesTitle"))).Message);
                HeadlessDialogs.Answer(answer);
                // The test waits for CancelCommand to finish, so the current page is checked only
                // after the answer has been handled.
                await TestApp.Until(() => !page.CancelCommand.IsRunning, "the back button's question to be answered");
                Assert.Equal(answer == app.Text("No"), app.Host.CurrentPage is CreateProfilePage);
            }

            await Shown<MainPage>(app);
        }
        finally
        {
            // Only the profiles that are missing from the provider are registered again.
            foreach (var profile in stored.Where(p => !provider.Profiles.Contains(p)))
            {
                await app.OnUi(() => provider.RegisterNewProfileAsync(profile));
            }

            // Stored again under a new id.
            app.AutoStartProfile.Id = stored.Single(p => p.Name == app.AutoStartProfile.Name).Id;
            await RemoveProfiles(app, p => p.Name == name);
        }
    }

    [Fact]
    public async Task EditingAProfileShowsAndSavesItsValuesAndDeletingWorksFromTheEditPageAndTheList()
    {
        var app = await Start();
        var provider = app.Get<IConfigurationProfileProvider>();
        var list = app.Get<ProfileManagementViewModel>();
        var main = app.Get<MainViewModel>();
        // Both profiles end with this tag, and the finally block removes them by it.
        var tag = Guid.NewGuid().ToString("N")[..6];
        try
        {
            // With TLS on, the main and backup servers keep their own ports.
            var withTls = TestApp.LineProfile(app.Server.Url, "Edit " + tag);
            (withTls.IsTlsEnabledOnMainServer, withTls.IsBackupServerEnabled, withTls.IsTlsEnabledOnBackupServer, withTls.BackupServerHost, withTls.BackupServerPort) = (true, true, true, "127.0.0.2", 8444);
            foreach (var stored in new[] { withTls, TestApp.LineProfile(app.Server.Url, "List " + tag) })
            {
                await app.OnUi(() => provider.RegisterNewProfileAsync(stored));
            }

            // The list's edit mode opens the edit page with the profile's values.
            await app.GoToAsync("//MainPage");
            // The main page's EditProfileCommand switches the list into its edit and delete mode,
            // which shows as DeleteActive.
            await app.OnUi(() => main.EditProfileCommand.ExecuteAsync(null));
            Assert.True(list.DeleteActive);
            var profile = await app.OnUi(() => provider.Profiles.Single(p => p.Name == "Edit " + tag));
            await app.OnUi(() => list.EditProfileCommand.ExecuteAsync(profile));
            var page = (CreateProfilePageViewModel)(await Shown<CreateProfilePage>(app)).BindingContext;
            Assert.Equal((app.Text("ProfileEdit"), true), (page.Title, page.DeleteActive));
            Assert.Equal((profile.Name, profile.MainServerHost, profile.MainServerPort, 8444), (page.ServerConfigurationViewModel.ProfileName, page.ServerConfigurationViewModel.MainServerHost, page.ServerConfigurationViewModel.MainServerPort, profile.BackupServerPort));
            await app.OnUi(() => page.SelectTabCommand.Execute("1"));
            Assert.Equal(("Line1", "operator"), (page.DeviceConfigurationPageViewModel.DeviceName, page.DeviceConfigurationPageViewModel.DeviceUsername));

            // Saved: the list shows the new values.
            await app.OnUi(() => page.DeviceConfigurationPageViewModel.DeviceName = "Line2");
            await app.OnUi(() => page.SelectTabCommand.Execute("0"));
            await app.OnUi(() => page.ServerConfigurationViewModel.ProfileName = "Edited " + tag);
            await app.OnUi(() => page.SaveProfileCommand.ExecuteAsync(null));
            await Shown<MainPage>(app);
            await TestApp.Until(() => app.ToastShown(app.Text("ProfileSaved")), "the saved toast");
            var edited = Assert.Single(list.Profiles, p => p.Id == profile.Id);
            // After saving, the edited profile keeps its id and gets the new name and device. Its
            // main port stays the test server's and its backup port stays 8444.
            Assert.Equal(("Edited " + tag, "Line2", new Uri(app.Server.Url).Port, 8444), (edited.Name, edited.DeviceName, edited.MainServerPort, edited.BackupServerPort));
            Assert.Contains(edited, list.DisplayItems);

            // Deleted from the edit page.
            await app.OnUi(() => list.EditProfileCommand.ExecuteAsync(edited));
            page = (CreateProfilePageViewModel)(await Shown<CreateProfilePage>(app)).BindingContext;
            await app.OnUi(() => page.DeleteProfileCommand.ExecuteAsync(null));
            await Shown<MainPage>(app);
            await TestApp.Until(() => app.ToastShown(app.Text("ProfileDeleted")), "the deleted toast");
            Assert.DoesNotContain(provider.Profiles, p => p.Id == profile.Id);

            // Deleted from the list's edit mode, which then ends.
            await app.OnUi(() => main.EditProfileCommand.ExecuteAsync(null));
            var other = await app.OnUi(() => provider.Profiles.Single(p => p.Name == "List " + tag));
            await app.OnUi(() => list.DeleteProfileCommand.ExecuteAsync(other));
            Assert.DoesNotContain(other, list.Profiles);
            // Deleting from the list also ends the edit mode.
            Assert.False(list.DeleteActive);
        }
        finally
        {
            await RemoveProfiles(app, p => p.Name.EndsWith(tag));
        }
    }

    [Fact]
    public async Task TheAutoStartProfileIsMarkedAndUnmarkedFromTheListWithTheHint()
    {
        var app = await Start();
        var provider = app.Get<IConfigurationProfileProvider>();
        var list = app.Get<ProfileManagementViewModel>();
        var name = "Auto " + Guid.NewGuid().ToString("N")[..6];
        try
        {
            await app.OnUi(() => provider.RegisterNewProfileAsync(TestApp.LineProfile(app.Server.Url, name)));
            var profile = provider.Profiles.Single(p => p.Name == name);
            await app.GoToAsync("//MainPage");
            var view = await app.OnUi(() => ((MainPage)app.Host.CurrentPage!).FindByName<ProfileManagementView>("ProfileManagement"));
            await app.OnUi(() => list.IsListView = true);
            // Hint finds the label bound to this profile that shows the auto-start hint, and
            // Single throws unless exactly one such label exists.
            Label Hint() => view.GetVisualTreeDescendants().OfType<Label>().Single(l => l.BindingContext == profile && l.Text == app.Text("AutoStartProfileHint"));

            await app.OnUi(() => app.Get<MainViewModel>().EditProfileCommand.ExecuteAsync(null));
            // Toggling on moves auto start to this profile and shows its hint.
            await app.OnUi(() => list.ToggleAutoStartCommand.Execute(profile));
            Assert.Equal(profile.Id, provider.AutoStartProfileId);
            Assert.True(profile.IsAutoStartEnabled && Hint().IsVisible);
            // The app's own auto-start profile loses the flag. The toggle also ends edit mode and
            // collapses the hint.
            Assert.False(provider.GetProfile(app.AutoStartProfile.Id).IsAutoStartEnabled || list.DeleteActive || list.IsAutoStartHintExpanded);

            await app.OnUi(() => app.Get<MainViewModel>().EditProfileCommand.ExecuteAsync(null));
            await app.OnUi(() => list.ToggleAutoStartCommand.Execute(profile));
            // Toggling the same profile again leaves no auto-start profile, shown by id 0, and
            // expands the hint.
            Assert.Equal(0, provider.AutoStartProfileId);
            Assert.False(profile.IsAutoStartEnabled || Hint().IsVisible);
            Assert.True(list.HasNoAutoStartProfile && list.IsAutoStartHintExpanded);
        }
        finally
        {
            // The list is put back into grid mode, and RemoveProfiles marks the app's auto-start
            // profile again.
            await app.OnUi(() => list.IsListView = false);
            await RemoveProfiles(app, p => p.Name == name);
        }
    }

    [Fact]
    public async Task PasswordProtectionIsEnabledInTheSettingsAndThenGuardsSettingsEditModeAddProfileAndQrScan()
    {
        var app = await Start();
        var store = app.Get<ISettingsStore>();
        var main = app.Get<MainViewModel>();
        try
        {
            var settings = await OpenSettings(app);
            // A pair that does not match and an empty pair are each refused at the repeat field,
            // and protection stays off after both.
            foreach (var (password, repeat, error) in new[] { ("pw-1", "pw-2", "PasswordMismatch"), ("", "", "PasswordRequired") })
            {
                await app.OnUi(() => (settings.ProtectionEnabled, settings.Password, settings.RepeatPassword) = (true, password, repeat));
                await app.OnUi(() => settings.SaveSettingsCommand.ExecuteAsync(null));
                Assert.Equal(app.Text(error), settings.RepeatPasswordError);
                Assert.False(store.Get().IsProtectionEnabled);
            }

            await TestApp.Until(() => app.ToastShown(app.Text("SaveValidationErrorsSettings")), "the validation toast");
            await app.OnUi(() => (settings.Password, settings.RepeatPassword) = ("pw-1", "pw-1"));
            await app.OnUi(() => settings.SaveSettingsCommand.ExecuteAsync(null));
            await Shown<MainPage>(app);
            Assert.Equal((true, "pw-1"), (store.Get().IsProtectionEnabled, store.Get().Password));

            // Each guarded action must first reject a wrong password and must not continue. After
            // the right password it goes on to its page or to edit mode.
            foreach (var (command, done) in new (Func<Task>, Func<bool>)[]
                     {
                         (() => main.OpenSettingsViewCommand.ExecuteAsync(null), () => app.Host.CurrentPage is SettingsPage),
                         (() => main.EditProfileCommand.ExecuteAsync(null), () => app.Get<ProfileManagementViewModel>().DeleteActive),
                         (() => main.AddProfileCommand.ExecuteAsync(null), () => app.Host.CurrentPage is CreateProfilePage),
                         (() => main.ScanQrCodeCommand.ExecuteAsync(null), () => app.Host.CurrentPage is BarcodeReaderPage),
                     })
            {
                await app.GoToAsync("//MainPage");
                await app.OnUi(command);
                Assert.False(await EnterPassword(app, "wrong"));
                // The user takes a while: the toasts shown before leave the popup stack meanwhile.
                await TestApp.Until(() => MopupService.Instance.PopupStack.Count == 1, "the toasts to go");
                Assert.False(done());
                Assert.True(await EnterPassword(app, "pw-1"));
                await TestApp.Until(done, "the guarded action to continue");
            }
        }
        finally
        {
            // Protection is switched off and the password cleared directly in the store, so later
            // tests are not asked for it.
            store.Update(s => (s.IsProtectionEnabled, s.Password) = (false, null));
            await app.GoToAsync("//MainPage");
        }
    }

    [Fact]
    public async Task SettingsAreSavedOrCancelledAndTheirMaintenanceActionsRun()
    {
        var app = await Start();
        var store = app.Get<ISettingsStore>();
        var before = store.Get();
        try
        {
            // Cancel keeps the stored settings, and the page shows them again when reopened.
            var settings = await OpenSettings(app);
            // SelectedThemeIndex is the integer value of the stored AppTheme.
            Assert.Equal(((int)before.Theme, before.EnableZoom), (settings.SelectedThemeIndex, settings.ZoomEnabled));
            // Index 2 is AppTheme.Dark, which the saved settings confirm further on.
            await app.OnUi(() => (settings.ZoomEnabled, settings.SelectedThemeIndex) = (!before.EnableZoom, 2));
            await app.OnUi(() => settings.CancelCommand.ExecuteAsync(null));
            await Shown<MainPage>(app);
            Assert.Equal((before.Theme, before.EnableZoom), (store.Get().Theme, store.Get().EnableZoom));
            settings = await OpenSettings(app);
            Assert.Equal(((int)before.Theme, before.EnableZoom), (settings.SelectedThemeIndex, settings.ZoomEnabled));

            // The colour picker popup: a swatch and a font colour, confirmed.
            await app.OnUi(() => { _ = settings.OpenColorPickerCommand.ExecuteAsync(null); });
            var picker = await Popup<ColorPickerPopup>();
            // Swatch finds the view whose tap recognizer has the given hex string as its
            // CommandParameter.
            View Swatch(string hex) => picker.GetVisualTreeDescendants().OfType<View>().Single(v => v.GestureRecognizers.OfType<TapGestureRecognizer>().Any(t => Equals(t.CommandParameter, hex)));
            await Tap(app, Swatch("#D9817B"));
            // The first tap picks the primary colour and the second picks the font colour, which
            // the saved settings show as PrimaryColor and FontColorHex.
            await Tap(app, Swatch("#000000"));
            await Click(app, picker.GetVisualTreeDescendants().OfType<Button>().Single(b => b.Text == app.Text("Ok")));
            await TestApp.Until(() => settings.AppColorHex == "#D9817B", "the picked colour");
            Assert.DoesNotContain(picker, MopupService.Instance.PopupStack);

            await app.OnUi(() => (settings.SelectedThemeIndex, settings.ZoomEnabled, settings.AcceptUnknownCertificates) = (2, true, false));
            await app.OnUi(() => settings.SaveSettingsCommand.ExecuteAsync(null));
            await Shown<MainPage>(app);
            await TestApp.Until(() => app.ToastShown(app.Text("SettingsSaved")), "the saved toast");
            var saved = store.Get();
            Assert.Equal((AppTheme.Dark, true, false, "#D9817B", "#000000"), (saved.Theme, saved.EnableZoom, saved.AcceptUnknownCertificates, saved.PrimaryColor, saved.FontColorHex));
            var resources = Application.Current!.Resources;
            // Saving applies the theme to the application and writes the palette into its
            // resources. #000000 is the same colour as Colors.Black.
            Assert.Equal((AppTheme.Dark, Color.FromArgb("#D9817B"), Colors.Black), (Application.Current.UserAppTheme, (Color)resources["LightPrimaryColor"], (Color)resources["LightTextColor"]));

            // Maintenance: certificates removed, web cache cleared, the log folder shared as an archive.
            var certificates = app.Get<ICertificateStore>();
            // A certificate is stored first so that removing certificates has something to remove.
            await certificates.SaveCertificate("line1.local", "AB12");
            settings = await OpenSettings(app);
            await app.OnUi(() => settings.RemoveCertificatesCommand.ExecuteAsync(null));
            await TestApp.Until(() => app.ToastShown(app.Text("CertificatesRemovedMessage")), "the certificates toast");
            Assert.False(await certificates.CertificateExists("line1.local"));
            await app.OnUi(() => settings.ClearWebCacheCommand.ExecuteAsync(null));
            await TestApp.Until(() => app.ToastShown(app.Text("WebCacheClearedMessage")), "the web cache toast");
            await app.OnUi(() => settings.SendLogCommand.ExecuteAsync(null));
            Assert.Single(app.Host.CurrentPage!.GetVisualTreeDescendants().OfType<Button>(), b => b.Command == settings.OpenLogFolderCommand);
            var shared = Assert.IsType<ShareFileRequest>(Headless.Share!.Requests[^1]);
            using var archive = ZipFile.OpenRead(shared.File!.FullPath);
            // The shared archive must hold exactly the .txt files of the log folder, compared by
            // name in any order.
            Assert.Equal(Directory.GetFiles(AppLogging.LogDirectory, "*.txt").Select(Path.GetFileName).Order(), archive.Entries.Select(e => e.Name).Order());
            Assert.NotEmpty(archive.Entries);
        }
        finally
        {
            // The finally block puts back the stored settings and then reapplies the earlier theme
            // and palette on the UI thread, since saving changed the live resources too.
            store.Update(s => (s.Theme, s.EnableZoom, s.AcceptUnknownCertificates, s.PrimaryColor, s.FontColorHex) = (before.Theme, before.EnableZoom, before.AcceptUnknownCertificates, before.PrimaryColor, before.FontColorHex));
            await app.OnUi(() =>
            {
                Application.Current!.UserAppTheme = before.Theme;
                ColorPaletteHelper.ApplyPalette(ColorPaletteHelper.Derive(before.PrimaryColor, before.FontColorHex)!);
            });
            await app.GoToAsync("//MainPage");
        }
    }

    [Fact]
    public async Task AProfileLinkSeenByTheCameraIsLoadedInByodModeAndBadCodesOfferARetry()
    {
        var app = await Start();
        // A new camera file for each run means lines written by earlier tests are not read again.
        CameraView.InputFile = Path.Combine(TestPlatform.EnsureInstalled(), "camera-" + Guid.NewGuid().ToString("N") + ".txt");
        File.WriteAllText(CameraView.InputFile, "");
        // Link builds a guest profile link for the test server with the given access key.
        string Link(string key) => $"{app.Server.Url}/?accessKey={key}&env=prod";
        async Task<BarcodeReaderViewModel> Scan()
        {
            await app.GoToAsync("//MainPage");
            await app.OnUi(() => app.Get<MainViewModel>().ScanQrCodeCommand.ExecuteAsync(null));
            return (BarcodeReaderViewModel)(await Shown<BarcodeReaderPage>(app)).BindingContext;
        }

        try
        {
            await LeaveByodMode(app);
            var reader = await Scan();
            File.AppendAllText(CameraView.InputFile, "not a link\n");
            await TestApp.Until(() => app.ToastShown(app.Text("InvalidQrCode")), "the invalid code message");
            // A code that is not a link leaves the scanner visible and running.
            Assert.True(reader.ScannerVisible && !reader.ScannerPaused);

            // An unknown access key: the error offers a retry, which asks the server again.
            File.AppendAllText(CameraView.InputFile, Link("UNKNOWN") + "\n");
            // The first error is answered with Retry, which asks the server again and brings a
            // second error. That one is answered with Cancel.
            foreach (var answer in new[] { app.Text("Retry"), app.Text("Cancel") })
            {
                var error = await Dialog(app.Text("Error"));
                Assert.Equal((app.Text("ProfileLoadError"), app.Text("Retry")), (error.Message, error.Buttons[0]));
                HeadlessDialogs.Answer(answer);
            }

            await TestApp.Until(() => app.ToastShown(app.Text("ProfileLoadError")) && reader.ScannerVisible && !reader.ScannerPaused, "the scanner to read again");
            lock (app.Toasts)
            {
                // Start cleared the toasts, so a single InvalidQrCode toast means the link with
                // the unknown access key was not reported as an invalid code.
                Assert.Single(app.Toasts, toast => toast == app.Text("InvalidQrCode"));
            }

            await AssertGuestVisualisation(app, () => File.AppendAllTextAsync(CameraView.InputFile, Link("LINE2-GUEST") + "\n"), "LINE2-GUEST", "Line2", "#FFFFFF", "Goodbye from Line 2.");

            // A second guest profile replaces the first one.
            await Scan();
            await AssertGuestVisualisation(app, () => File.AppendAllTextAsync(CameraView.InputFile, Link("LINE1-GUEST") + "\n"), "LINE1-GUEST", "Line1", "#0A5FA8", "Thank you for visiting Line 1.");
            // The current guest profile's ByodLogo must equal the bytes of the server's logo.png,
            // decoded from Base64.
            Assert.Equal(Convert.FromBase64String(app.Server.Data.Images["logo.png"]), app.Get<IConfigurationProfileProvider>().GetCurrent()!.ByodLogo);
        }
        finally
        {
            await LeaveByodMode(app);
        }
    }

    [Fact]
    public async Task AnAppLinkImportsTheProfileInByodModeAndOpensItsVisualisation()
    {
        var app = await Start();
        // Console.Error is redirected to a synchronized writer so that reports written from other
        // threads while the link is handled are captured.
        var (errors, standardError) = (new StringWriter(), Console.Error);
        Console.SetError(TextWriter.Synchronized(errors));
        try
        {
            // A guest profile of the same access key left current would only be selected again.
            await LeaveByodMode(app);
            var link = new Uri($"{app.Server.Url}/?accessKey=LINE1-GUEST&env=prod");
            // SendOnAppLinkRequestReceived hands the link to the application in the same way the
            // platform does when a link opens the app.
            await AssertGuestVisualisation(app, () => app.OnUi(() => Application.Current!.SendOnAppLinkRequestReceived(link)), "LINE1-GUEST", "Line1", "#0A5FA8", "Thank you for visiting Line 1.");
            Assert.True(app.Get<ISettingsStore>().Get().ByodMode);
            await TestApp.Until(() => !MopupService.Instance.PopupStack.OfType<LoadingIndicatorPopup>().Any(), "the loading indicator to close");
            // Closing the loading indicator did not fail (the headless UI thread reports what escapes).
            await app.OnUi(() => { });
            Assert.DoesNotContain("unhandled exception", errors.ToString());
        }
        finally
        {
            // The standard error writer is restored before the cleanup, which can still fail.
            Console.SetError(standardError);
            await LeaveByodMode(app);
        }
    }
}
