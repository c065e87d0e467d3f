using CommunityToolkit.Maui.Converters;
using Microsoft.Maui.Controls;
using Zenmetix.Vision.UI.ViewModels;

namespace Zenmetix.Vision.UI.Views;

public partial class CreateProfilePage : ContentPage 
{
    private View BuildDeviceConfigurationSection()
    {
        // Each section is bound to one tab flag, so only the selected tab's section is shown; all
        // three stay built and keep their state.
        var section = new VerticalStackLayout();
        section.SetBinding(VisualElement.IsVisibleProperty, nameof(CreateProfilePageViewModel.IsDeviceTabSelected));
        // Rebinding BindingContext to the child view model makes every path below resolve against
        // that view model, not the page's.
        section.SetBinding(BindableObject.BindingContextProperty, nameof(CreateProfilePageViewModel.DeviceConfigurationPageViewModel));

        section.Children.Add(CreateValidatedEntry(
            nameof(DeviceConfigurationPageViewModel.DeviceUsername),
            nameof(DeviceConfigurationPageViewModel.DeviceUsernameError)));
        section.Children.Add(CreateValidatedEntry(
            nameof(DeviceConfigurationPageViewModel.DevicePassword),
            nameof(DeviceConfigurationPageViewModel.DevicePasswordError),
            isPassword: true));
        section.Children.Add(CreateValidatedEntry(
            nameof(DeviceConfigurationPageViewModel.DeviceName),
            nameof(DeviceConfigurationPageViewModel.DeviceNameError)));

        var discoverButton = new Button();
        discoverButton.SetBinding(Button.CommandProperty, nameof(DeviceConfigurationPageViewModel.DiscoverDevicesCommand));
        section.Children.Add(discoverButton);

        var loadingIndicator = new ActivityIndicator();
        // The indicator only reflects IsLoading; nothing on the page starts or stops it.
        loadingIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(DeviceConfigurationPageViewModel.IsLoading), BindingMode.TwoWay);
        section.Children.Add(loadingIndicator);

        return section;
    }

    private View BuildBackupConfigurationSection()
    {
        var section = new VerticalStackLayout();
        section.SetBinding(VisualElement.IsVisibleProperty, nameof(CreateProfilePageViewModel.IsBackupTabSelected));
        section.SetBinding(BindableObject.BindingContextProperty, nameof(CreateProfilePageViewModel.BackupConfigurationPageViewModel));

        var backupServerSwitch = new Switch();
        backupServerSwitch.SetBinding(Switch.IsToggledProperty, nameof(BackupConfigurationPageViewModel.IsBackupServerEnabled), BindingMode.TwoWay);
        section.Children.Add(backupServerSwitch);

        var getConfigButton = new Button();
        // The button is enabled only while the backup server is switched on, so the command cannot
        // run with the server turned off.
        getConfigButton.SetBinding(VisualElement.IsEnabledProperty, nameof(BackupConfigurationPageViewModel.IsBackupServerEnabled), BindingMode.TwoWay);
        getConfigButton.SetBinding(Button.CommandProperty, nameof(BackupConfigurationPageViewModel.GetBackupConfigCommand));
        section.Children.Add(getConfigButton);

        var serverSettings = new VerticalStackLayout();
        // Hidden settings keep their values, so turning the server off and on again does not clear
        // host, port or timeouts.
        serverSettings.SetBinding(VisualElement.IsVisibleProperty, nameof(BackupConfigurationPageViewModel.IsBackupServerEnabled), BindingMode.TwoWay);

        serverSettings.Children.Add(CreateValidatedEntry(
            nameof(BackupConfigurationPageViewModel.BackupServerHost),
            nameof(BackupConfigurationPageViewModel.BackupServerHostError)));
        // A numeric keyboard only limits input on screen; the value still arrives as text and
        // relies on the error property for range checks.
        serverSettings.Children.Add(CreateValidatedEntry(
            nameof(BackupConfigurationPageViewModel.BackupServerPort),
            nameof(BackupConfigurationPageViewModel.BackupServerPortError),
            keyboard: Keyboard.Numeric));

        var tlsSwitch = new Switch();
        tlsSwitch.SetBinding(Switch.IsToggledProperty, nameof(BackupConfigurationPageViewModel.IsTlsEnabledOnBackupServer), BindingMode.TwoWay);
        serverSettings.Children.Add(tlsSwitch);

        serverSettings.Children.Add(CreateValidatedEntry(
            nameof(BackupConfigurationPageViewModel.BackupServerTimeout),
            nameof(BackupConfigurationPageViewModel.BackupServerTimeoutError),
            keyboard: Keyboard.Numeric));
        serverSettings.Children.Add(CreateValidatedEntry(
            nameof(BackupConfigurationPageViewModel.BackupServerLoginTimeout),
            nameof(BackupConfigurationPageViewModel.BackupServerLoginTimeoutError),
            keyboard: Keyboard.Numeric));

        section.Children.Add(serverSettings);

        var loadingIndicator = new ActivityIndicator();
        loadingIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(BackupConfigurationPageViewModel.IsLoading), BindingMode.TwoWay);
        section.Children.Add(loadingIndicator);

        return section;
    }

    private View BuildAdvancedConfigurationSection()
    {
        var section = new VerticalStackLayout();
        section.SetBinding(VisualElement.IsVisibleProperty, nameof(CreateProfilePageViewModel.IsAdvancedTabSelected));
        section.SetBinding(BindableObject.BindingContextProperty, nameof(CreateProfilePageViewModel.AdvancedConfigurationPageViewModel));

        var basicAuthenticationSwitch = new Switch();
        basicAuthenticationSwitch.SetBinding(Switch.IsToggledProperty, nameof(AdvancedConfigurationPageViewModel.IsHttpBasicAuthenticationEnabled), BindingMode.TwoWay);
        section.Children.Add(basicAuthenticationSwitch);

        var basicAuthenticationSettings = new VerticalStackLayout();
        // When basic sign-in is off, its settings are hidden but stay bound and keep their state.
        basicAuthenticationSettings.SetBinding(VisualElement.IsVisibleProperty, nameof(AdvancedConfigurationPageViewModel.IsHttpBasicAuthenticationEnabled), BindingMode.TwoWay);

        var usernameErrorLabel = new Label();
        usernameErrorLabel.SetBinding(Label.TextProperty, nameof(AdvancedConfigurationPageViewModel.UsernameError));
        basicAuthenticationSettings.Children.Add(usernameErrorLabel);

        section.Children.Add(basicAuthenticationSettings);

        return section;
    }

    /// <summary>
    /// Returns the entry stacked over its error label, so each field shows its message directly
    /// below it.
    /// </summary>
    private static View CreateValidatedEntry(string valuePath, string errorPath, bool isPassword = false, Keyboard keyboard = null)
    {
        var entry = new Entry
        {
            IsPassword = isPassword,
            Keyboard = keyboard ?? Keyboard.Default
        };
        // Two-way binding sends every edit back to the view model, which is expected to refill the
        // error property.
        entry.SetBinding(Entry.TextProperty, valuePath, BindingMode.TwoWay);

        var errorLabel = new Label();
        errorLabel.SetBinding(Label.TextProperty, errorPath);
        // The label is visible only while the error text is non-empty, so a null or empty error
        // takes no space.
        errorLabel.SetBinding(VisualElement.IsVisibleProperty, errorPath, converter: new IsStringNotNullOrEmptyConverter());

        var layout = new VerticalStackLayout();
        layout.Children.Add(entry);
        layout.Children.Add(errorLabel);
        return layout;
    }
}
