/*
 * Builds a settings screen entirely in code and binds every control to a SettingsViewModel passed
 * in through the constructor. The second partial declaration creates the controls and their
 * bindings and places them in a three-row grid. The first declaration wires up page behaviour.
 * Scrolling the content cross-fades a large title into a bar title. Reappearing resets the scroll
 * position and both titles. A back handler tries Shell navigation first and falls back to the
 * navigation stack.
 */
using Zenmetix.Vision.UI.ViewModels;
using CommunityToolkit.Maui.Converters;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Graphics;
using System.Windows.Input;
namespace Zenmetix.Vision.UI.Views;
public partial class SettingsPage : ContentPage
{
    /// <summary>
    /// Controls are created before BindingContext is assigned. The typed bindings from
    /// BuildSettingsLayout then resolve against this view model as soon as it is set.
    /// </summary>
    public SettingsPage(SettingsViewModel settingsViewModel)
    {
        InitializeComponent();
        BindingContext = settingsViewModel;
    }
    protected override void OnAppearing()
    {
        base.OnAppearing();
        // The page may return after being scrolled, so it jumps back to the top without animation
        // and restores the title state the scroll handler would give at offset zero. The returned
        // task is not awaited.
        MainScroll.ScrollToAsync(0, 0, false);
        MainTitle.Opacity = 1;
        MainTitle.TranslationY = 0;
        BarTitle.Opacity = 0;
    }
    void OnMainScrolled(object sender, ScrolledEventArgs e)
    {
        // Scroll progress is clamped to 0..1 over the first 80 units. For example, ScrollY 40
        // gives 0.5: the main title is half transparent and raised 8, and the bar title is half
        // visible. At 80 or more the main title is fully hidden and raised 16. A negative offset
        // from overscroll clamps to 0.
        double progress = Math.Min(1, Math.Max(0, e.ScrollY / 80.0));
        MainTitle.Opacity = 1.0 - progress;
        MainTitle.TranslationY = -progress * 16;
        BarTitle.Opacity = progress;
    }
    private async void OnIosBackButtonClicked(object sender, EventArgs e)
    {
        // Navigates up one Shell level. If that throws, it pops the page from the navigation stack
        // instead, and a failure there is swallowed so this async void handler never throws.
        try { await Shell.Current.GoToAsync(".."); } catch { try { await Navigation.PopAsync(); } catch {} }
    }
}

public partial class SettingsPage : ContentPage
{
    /// <summary>
    /// Assigned during InitializeComponent and read by OnAppearing and OnMainScrolled, so they must
    /// exist before either runs.
    /// </summary>
    private ScrollView MainScroll;
    private Label MainTitle, BarTitle;

    /// <summary>
    /// BuildSettingsLayout must run before the grid is filled because it assigns MainScroll. The
    /// two title rows size to their content and the scroll row takes the remaining height.
    /// </summary>
    private void InitializeComponent()
    {
        BarTitle = new Label { Text = "Settings", FontSize = 20, Padding = 12 };
        MainTitle = new Label { Text = "Settings", FontAttributes = FontAttributes.Bold, Padding = new Thickness(12, 0) };

        BuildSettingsLayout();

        var root = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            }
        };
        root.Add(BarTitle, 0, 0);
        root.Add(MainTitle, 0, 1);
        root.Add(MainScroll, 0, 2);

        Content = root;
    }

    /// <summary>
    /// Every binding path is typed against SettingsViewModel. Entries, switches and the colour text
    /// use two-way mode so edits flow back. Everything else only mirrors view-model state.
    /// </summary>
    private void BuildSettingsLayout()
    {
        var saveItem = new ToolbarItem();
        // The command is cast to ICommand so the binding expression matches the CommandProperty
        // type.
        saveItem.SetBinding(MenuItem.CommandProperty, static (SettingsViewModel vm) => (ICommand)vm.SaveSettingsCommand);
        ToolbarItems.Add(saveItem);

        var protectionSwitch = new Switch();
        protectionSwitch.SetBinding(Switch.IsToggledProperty, static (SettingsViewModel vm) => vm.ProtectionEnabled, BindingMode.TwoWay);

        var passwordErrorLabel = new Label();
        passwordErrorLabel.SetBinding(Label.TextProperty, static (SettingsViewModel vm) => vm.PasswordError);

        var passwordEntry = new Entry { IsPassword = true };
        // Both password entries are enabled only while ProtectionEnabled is true. Their text and
        // placeholder colours follow FontColor.
        passwordEntry.SetBinding(VisualElement.IsEnabledProperty, static (SettingsViewModel vm) => vm.ProtectionEnabled);
        passwordEntry.SetBinding(Entry.TextColorProperty, static (SettingsViewModel vm) => vm.FontColor);
        passwordEntry.SetBinding(Entry.PlaceholderColorProperty, static (SettingsViewModel vm) => vm.FontColor);
        passwordEntry.SetBinding(Entry.TextProperty, static (SettingsViewModel vm) => vm.Password, BindingMode.TwoWay);

        // The error label is shown only when PasswordError holds a non-empty string, so a null or
        // empty error takes no space.
        passwordErrorLabel.SetBinding(VisualElement.IsVisibleProperty, static (SettingsViewModel vm) => vm.PasswordError, converter: new IsStringNotNullOrEmptyConverter());

        var repeatPasswordErrorLabel = new Label();
        repeatPasswordErrorLabel.SetBinding(Label.TextProperty, static (SettingsViewModel vm) => vm.RepeatPasswordError);

        var repeatPasswordEntry = new Entry { IsPassword = true };
        repeatPasswordEntry.SetBinding(VisualElement.IsEnabledProperty, static (SettingsViewModel vm) => vm.ProtectionEnabled);
        repeatPasswordEntry.SetBinding(Entry.TextColorProperty, static (SettingsViewModel vm) => vm.FontColor);
        repeatPasswordEntry.SetBinding(Entry.PlaceholderColorProperty, static (SettingsViewModel vm) => vm.FontColor);
        repeatPasswordEntry.SetBinding(Entry.TextProperty, static (SettingsViewModel vm) => vm.RepeatPassword, BindingMode.TwoWay);

        repeatPasswordErrorLabel.SetBinding(VisualElement.IsVisibleProperty, static (SettingsViewModel vm) => vm.RepeatPasswordError, converter: new IsStringNotNullOrEmptyConverter());

        var zoomSwitch = new Switch();
        zoomSwitch.SetBinding(Switch.IsToggledProperty, static (SettingsViewModel vm) => vm.ZoomEnabled, BindingMode.TwoWay);

        var zoomHintLabel = new Label();
        zoomHintLabel.SetBinding(VisualElement.IsVisibleProperty, static (SettingsViewModel vm) => vm.ShowZoomHint);

        var certificatesSwitch = new Switch();
        certificatesSwitch.SetBinding(Switch.IsToggledProperty, static (SettingsViewModel vm) => vm.AcceptUnknownCertificates, BindingMode.TwoWay);

        var appColorEntry = new Entry();
        appColorEntry.SetBinding(Entry.TextProperty, static (SettingsViewModel vm) => vm.AppColorHex, BindingMode.TwoWay);
        appColorEntry.SetBinding(Entry.TextColorProperty, static (SettingsViewModel vm) => vm.FontColor);
        appColorEntry.SetBinding(Entry.PlaceholderColorProperty, static (SettingsViewModel vm) => vm.FontColor);

        var appColorPreview = new BoxView();
        appColorPreview.SetBinding(BoxView.ColorProperty, static (SettingsViewModel vm) => vm.AppColorPreview);

        var colorPickerButton = new Button();
        colorPickerButton.SetBinding(Button.CommandProperty, static (SettingsViewModel vm) => (ICommand)vm.OpenColorPickerCommand);

        var removeCertificatesButton = new Button();
        // The button is disabled while IsRemovingCertificates is true, and the paired indicator
        // spins and shows on the same flag. The cache and log pairs below repeat this pattern with
        // their own flags.
        removeCertificatesButton.SetBinding(VisualElement.IsEnabledProperty, static (SettingsViewModel vm) => vm.IsRemovingCertificates, converter: new InvertedBoolConverter());
        removeCertificatesButton.SetBinding(Button.CommandProperty, static (SettingsViewModel vm) => (ICommand)vm.RemoveCertificatesCommand);

        var removeCertificatesIndicator = new ActivityIndicator();
        removeCertificatesIndicator.SetBinding(ActivityIndicator.IsRunningProperty, static (SettingsViewModel vm) => vm.IsRemovingCertificates);
        removeCertificatesIndicator.SetBinding(VisualElement.IsVisibleProperty, static (SettingsViewModel vm) => vm.IsRemovingCertificates);

        var clearCacheButton = new Button();
        clearCacheButton.SetBinding(VisualElement.IsEnabledProperty, static (SettingsViewModel vm) => vm.IsClearingCache, converter: new InvertedBoolConverter());
        clearCacheButton.SetBinding(Button.CommandProperty, static (SettingsViewModel vm) => (ICommand)vm.ClearWebCacheCommand);

        var clearCacheIndicator = new ActivityIndicator();
        clearCacheIndicator.SetBinding(ActivityIndicator.IsRunningProperty, static (SettingsViewModel vm) => vm.IsClearingCache);
        clearCacheIndicator.SetBinding(VisualElement.IsVisibleProperty, static (SettingsViewModel vm) => vm.IsClearingCache);

        var sendLogButton = new Button();
        sendLogButton.SetBinding(VisualElement.IsEnabledProperty, static (SettingsViewModel vm) => vm.IsSendingLog, converter: new InvertedBoolConverter());
        sendLogButton.SetBinding(Button.CommandProperty, static (SettingsViewModel vm) => (ICommand)vm.SendLogCommand);

        var sendLogIndicator = new ActivityIndicator();
        sendLogIndicator.SetBinding(ActivityIndicator.IsRunningProperty, static (SettingsViewModel vm) => vm.IsSendingLog);
        sendLogIndicator.SetBinding(VisualElement.IsVisibleProperty, static (SettingsViewModel vm) => vm.IsSendingLog);

        var openLogFolderButton = new Button();
        // Shown only when ShowOpenLogFolder is true, unlike the other buttons, which stay visible
        // and are only disabled.
        openLogFolderButton.SetBinding(VisualElement.IsVisibleProperty, static (SettingsViewModel vm) => vm.ShowOpenLogFolder);
        openLogFolderButton.SetBinding(Button.CommandProperty, static (SettingsViewModel vm) => (ICommand)vm.OpenLogFolderCommand);

        var layout = new VerticalStackLayout
        {
            Children =
            {
                protectionSwitch,
                passwordEntry,
                passwordErrorLabel,
                repeatPasswordEntry,
                repeatPasswordErrorLabel,
                zoomSwitch,
                zoomHintLabel,
                certificatesSwitch,
                appColorEntry,
                appColorPreview,
                colorPickerButton,
                removeCertificatesButton,
                removeCertificatesIndicator,
                clearCacheButton,
                clearCacheIndicator,
                sendLogButton,
                sendLogIndicator,
                openLogFolderButton
            }
        };

        MainScroll = new ScrollView { Content = layout };
        // Connects the scroll offset to the title cross-fade in OnMainScrolled.
        MainScroll.Scrolled += OnMainScrolled;
    }
}
