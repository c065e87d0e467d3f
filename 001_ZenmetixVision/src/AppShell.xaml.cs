/*
 * Sets up the application shell: its view model and profile provider come from the platform
 * service container, and construction jumps straight to the visualisation item when an auto start
 * profile exists. The window title shows the current profile's name only while the visualisation
 * page is shown, and it is refreshed after each navigation and each profile message.
 */
using Microsoft.Extensions.Logging;
using Zenmetix.Vision.Model.Configuration;
using Zenmetix.Vision.Model.Messaging;    // IMessageHub
using Zenmetix.Vision.Model.Messaging.Messages;
using Zenmetix.Vision.UI.Views;
using Zenmetix.Vision.ViewModels;         // AppShellViewModel

namespace Zenmetix.Vision;

public partial class AppShell : Shell
{
    public const string ApplicationTitle = "TorvoZa";

    /// <summary>
    /// Null when no provider is registered, so the title stays the bare application title.
    /// </summary>
    private readonly IConfigurationProfileProvider? _configurationProfileProvider;

    public AppShell()
    {
        InitializeComponent();

        var services = IPlatformApplication.Current!.Services;

        // Resolve the view model
        BindingContext = services.GetService<AppShellViewModel>();
        _configurationProfileProvider = services.GetService<IConfigurationProfileProvider>();

        // The window title follows profile changes
        var hub = services.GetService<IMessageHub>();
        // Both messages can change the shown profile name, so each one triggers a title refresh.
        hub?.Subscribe<CurrentProfileChangedMessage>(_ => RequestWindowTitleUpdate());
        hub?.Subscribe<ConfigurationProfileUpdatedMessage>(_ => RequestWindowTitleUpdate());

        OpenAutoStartProfile(services);
    }

    private void OpenAutoStartProfile(IServiceProvider services)
    {
        try
        {
            var profileProvider = services.GetService<IConfigurationProfileProvider>();
            var autoStartProfile = profileProvider?.GetAutoStartProfile();
            // With no profile, or no visualisation item, the shell keeps its default item.
            if (autoStartProfile is null || VisuShellContent is null)
            {
                services.GetService<ILogger<AppShell>>()?.LogInformation(
                    "No auto start profile is configured, showing the start page");
                return;
            }

            var visuService = services.GetService<Model.Services.VisuService>();
            visuService?.SelectStartupProfile(autoStartProfile);
            CurrentItem = VisuShellContent;
        }
        catch (Exception ex)
        {
            services.GetService<ILogger<AppShell>>()?.LogError(ex, "Cannot open auto start profile");
        }
    }

    /// <summary>
    /// The title depends on the current page, so it is recomputed after every navigation.
    /// </summary>
    protected override void OnNavigated(ShellNavigatedEventArgs args)
    {
        base.OnNavigated(args);
        UpdateWindowTitle();
    }

    private void RequestWindowTitleUpdate()
    {
        if (MainThread.IsMainThread)
        {
            UpdateWindowTitle();
            return;
        }

        // Handlers may run off the UI thread, so the update is posted to the main thread.
        MainThread.BeginInvokeOnMainThread(UpdateWindowTitle);
    }

    public void UpdateWindowTitle()
    {
        if (Window is null)
        {
            return;
        }

        // For a profile named "Line A", the title becomes "<ApplicationTitle> - Line A"; a blank
        // name gives the title alone.
        var profileName = IsVisualisationShown() ? _configurationProfileProvider?.GetCurrent()?.Name : null;
        Window.Title = string.IsNullOrWhiteSpace(profileName)
            ? ApplicationTitle
            : $"{ApplicationTitle} - {profileName}";
    }

    private bool IsVisualisationShown()
    {
        if (CurrentState?.Location?.OriginalString.Contains("VisualisationPage", StringComparison.Ordinal) == true)
        {
            return true;
        }

        // Also counts a visualisation page that was pushed onto the stack instead of reached by
        // route.
        return Navigation?.NavigationStack.Any(page => page is VisualisationPage) == true;
    }
}
