/*
 * Builds a profile-editing page in code and keeps its layout in step with size, scrolling and tab
 * changes. The header holds the title, a delete and a save button, and below it sit a large
 * caption, four tab buttons with selection bars and error badges, and one scroll view that holds a
 * section per tab. Each section is visible only while its tab flag is true and reads its fields
 * from a child view model. OnSizeAllocated trims tab captions and badges on phones, and scrolling
 * cross-fades the caption into the header title. The server host entry's font shrinks after a
 * short delay so long host names fit.
 */
using Microsoft.Maui.Controls;
using Microsoft.Maui.Devices;
using Zenmetix.Vision.UI.ViewModels;
using System.ComponentModel;
using CommunityToolkit.Maui.Converters;

namespace Zenmetix.Vision.UI.Views;

public partial class CreateProfilePage : ContentPage
{
    // Original text of the tab buttons, captured the first time OnSizeAllocated runs.
    // Used to restore the Text after it has been blanked on narrow phone widths.
    private string? _tab0Original;
    private string? _tab1Original;
    private string? _tab2Original;
    private string? _tab3Original;

    /// <summary>
    /// InitializeComponent must run first because it creates every element and assigns the named
    /// fields used by the handlers below. BindingContext is set after it, so all bindings created
    /// there resolve against this view model.
    /// </summary>
    public CreateProfilePage(CreateProfilePageViewModel createProfilePageViewModel)
    {
        InitializeComponent();
        BindingContext = createProfilePageViewModel;

        // Re-scroll the inner page-content scroll to the top whenever the active
        // tab changes so switching from Links to Host (or vice versa) doesn't
        // leave the user mid-scroll on top of the new tab's content.
        createProfilePageViewModel.PropertyChanged += OnViewModelPropertyChanged;
    }

    /// <summary>
    /// This runs on every size change, rotation included, so the captions are saved only once and
    /// can be restored later. Example: a phone at width 420 is compact and shows blank captions.
    /// Rotated to width 800, the saved captions come back. A tablet at width 400 is never compact,
    /// because only the phone idiom counts.
    /// </summary>
    protected override void OnSizeAllocated(double width, double height)
    {
        base.OnSizeAllocated(width, height);

        // Capture the original Text values once (first measure only).
        if (_tab0Original == null)
        {
            _tab0Original = Tab0Button?.Text;
            _tab1Original = Tab1Button?.Text;
            _tab2Original = Tab2Button?.Text;
            _tab3Original = Tab3Button?.Text;
        }

        var isPhone = DeviceInfo.Current.Idiom == DeviceIdiom.Phone;
        var compact = isPhone && width < 500;

        // Blank the tab labels on narrow phones; restore them otherwise.
        if (Tab0Button != null) Tab0Button.Text = compact ? string.Empty : _tab0Original;
        if (Tab1Button != null) Tab1Button.Text = compact ? string.Empty : _tab1Original;
        if (Tab2Button != null) Tab2Button.Text = compact ? string.Empty : _tab2Original;
        if (Tab3Button != null) Tab3Button.Text = compact ? string.Empty : _tab3Original;

        // Hide the badges on phones.
        if (BadgeText0 != null) BadgeText0.IsVisible = !isPhone;
        if (BadgeText1 != null) BadgeText1.IsVisible = !isPhone;
        if (BadgeText2 != null) BadgeText2.IsVisible = !isPhone;
        if (BadgeText3 != null) BadgeText3.IsVisible = !isPhone;
    }

    /// <summary>
    /// This runs each time the page is shown again, for example after returning from another page,
    /// so the scroll position and title state are reset every time. The scroll is started without
    /// awaiting, and the opacity values are set at once.
    /// </summary>
    protected override void OnAppearing()
    {
        base.OnAppearing();

        // Pre-position the compact header so there's no flash: scroll the
        // inner page-content to the top and keep the big block fully opaque.
        // When scrolling begins, OnMainScrolled fades it out and the compact
        // title fades in at the top.
        MainScroll.ScrollToAsync(0, 0, false);
        MainTitle.Opacity = 1;
        MainTitle.TranslationY = 0;
        BarTitle.Opacity = 0;
    }

    /// <summary>
    /// All tab sections share one scroll view and are switched only by visibility, so the offset
    /// would otherwise carry over between tabs. Other property names are ignored.
    /// </summary>
    private void OnViewModelPropertyChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName == nameof(CreateProfilePageViewModel.SelectedTabIndex))
        {
            MainScroll.ScrollToAsync(0, 0, false);
        }
    }

    private void OnMainScrolled(object? sender, ScrolledEventArgs e)
    {
        // iOS large-title behaviour: as soon as the user scrolls — even a little
        // — fade the big title out and the compact title in. The 80 px denominator
        // gives a ~80 px ramp of the fade.
        var progress = Math.Min(1d, Math.Max(0d, e.ScrollY / 80d));
        // Example: at ScrollY 40, progress is 0.5, so the big title is half transparent and raised 8
        // units. Past 80, progress stays at 1.
        MainTitle.Opacity = 1 - progress;
        MainTitle.TranslationY = -progress * 16;
        // The two opacities always add up to 1, so exactly one title is fully visible at each end
        // of the ramp.
        BarTitle.Opacity = progress;
    }

    /// <summary>
    /// This fires on every keystroke in the host field. Removing each handler before adding it
    /// leaves exactly one SizeChanged and one Loaded subscription, however often text changes.
    /// </summary>
    private void OnHostTextChanged(object? sender, TextChangedEventArgs e)
    {
        if (sender is not Entry entry)
        {
            return;
        }

        entry.SizeChanged -= OnHostEntrySizeChanged;
        entry.SizeChanged += OnHostEntrySizeChanged;
        entry.Loaded -= OnHostEntryLoaded;
        entry.Loaded += OnHostEntryLoaded;
        ScheduleFit(entry);
    }

    /// <summary>
    /// A width change alters the space available, so the font is fitted again for the current text.
    /// </summary>
    private void OnHostEntrySizeChanged(object? sender, EventArgs e)
    {
        if (sender is Entry entry)
        {
            ScheduleFit(entry);
        }
    }

    /// <summary>
    /// Text may be set by binding before the entry has a size, so loading triggers another fit once
    /// layout can produce a width.
    /// </summary>
    private void OnHostEntryLoaded(object? sender, EventArgs e)
    {
        if (sender is Entry entry)
        {
            ScheduleFit(entry);
        }
    }

    /// <summary>
    /// Each call queues its own fit, and several may run in turn. The lambda reads entry.Text when
    /// it runs, not when it is queued, so the last fit always uses the latest text.
    /// </summary>
    private void ScheduleFit(Entry entry)
    {
        // Defer so the measure/layout happens before we read entry.Width.
        Dispatcher.DispatchDelayed(TimeSpan.FromMilliseconds(50), () => FitHostFont(entry, entry.Text));
    }

    /// <summary>
    /// The font size is derived from the entry width and the text length, then clamped to a
    /// per-idiom range. Example on a phone at width 300 with 30 characters: available is 256, and
    /// fits is 256 / 21 ≈ 12.19. That is below the cap of 18 and above the floor of 12, so the font
    /// is 12.19. With 10 characters, fits is about 36.6, which is capped at 18.
    /// </summary>
    private static void FitHostFont(Entry entry, string? text)
    {
        var textLength = text?.Length ?? 0;
        if (textLength == 0)
        {
            // Empty: clear so the platform-default placeholder font applies.
            entry.ClearValue(Entry.FontSizeProperty);
            return;
        }

        double maxFont;
        double minFont;
        // Desktop and tablet have their own ranges. Every other idiom, phone, watch, TV or
        // unknown, falls to the last branch.
        if (DeviceInfo.Current.Idiom == DeviceIdiom.Desktop)
        {
            maxFont = 16;
            minFont = 11;
        }
        else if (DeviceInfo.Current.Idiom == DeviceIdiom.Tablet)
        {
            maxFont = 14;
            minFont = 10;
        }
        else
        {
            maxFont = 18;
            minFont = 12;
        }

        var width = entry.Width;
        // On non-phone idioms the font is left unchanged here. A later SizeChanged or Loaded event
        // schedules another fit once a width exists. Phone example: 40 characters give 18 − 12 ×
        // 0.35 = 13.8. 50 characters give 10.3, which is clamped to 12.
        if (width <= 0)
        {
            // No measurement yet; apply a length-based estimate on phones only.
            if (DeviceInfo.Current.Idiom != DeviceIdiom.Phone)
            {
                return;
            }

            var estimated = maxFont - Math.Max(0, textLength - 28) * 0.35;
            entry.FontSize = Math.Max(minFont, estimated);
            return;
        }

        const double horizontalPadding = 44d;
        var available = width - horizontalPadding;
        // An entry no wider than the padding falls back to its full width, so the divisor stays
        // positive. textLength is already known to be above zero, so the division below cannot
        // divide by zero.
        if (available <= 0)
        {
            available = width;
        }

        // Assume an average character width of 0.7 em.
        var fits = available / (textLength * 0.7);
        var newSize = Math.Min(maxFont, fits);
        if (newSize < minFont)
        {
            newSize = minFont;
        }

        entry.FontSize = newSize;
    }

    /// <summary>
    /// ".." asks Shell to go back one level. Any exception, including one from a missing
    /// Shell.Current, falls back to popping the navigation stack. Failures there are swallowed, so
    /// this async void handler never throws.
    /// </summary>
    private async void OnIosBackButtonClicked(object? sender, EventArgs e)
    {
        try
        {
            await Shell.Current.GoToAsync("..");
        }
        catch
        {
            try { await Navigation.PopAsync(); } catch { }
        }
    }
}

public partial class CreateProfilePage : ContentPage
{
    /// <summary>
    /// These are assigned only in InitializeComponent, the tab buttons and badges through
    /// BuildTab's out parameters. They are then read by the size, appearing and scroll handlers.
    /// </summary>
    private Button Tab0Button, Tab1Button, Tab2Button, Tab3Button;
    private Label BadgeText0, BadgeText1, BadgeText2, BadgeText3;
    private ScrollView MainScroll;
    private Label MainTitle, BarTitle;

    /// <summary>
    /// Title is bound twice, to the header label (BarTitle) and to the bold caption (MainTitle).
    /// This lets the scroll fade swap one for the other while the text stays the same. The three
    /// Auto rows take header, caption and tabs, and the Star row gives the scroll view all
    /// remaining height.
    /// </summary>
    private void InitializeComponent()
    {
        SetBinding(TitleProperty, new Binding(nameof(CreateProfilePageViewModel.Title)));
        // The back button asks before unsaved changes are dropped.
        var backButtonBehavior = new BackButtonBehavior();
        backButtonBehavior.SetBinding(BackButtonBehavior.CommandProperty, new Binding(nameof(CreateProfilePageViewModel.CancelCommand)));
        Shell.SetBackButtonBehavior(this, backButtonBehavior);

        var titleLabel = new Label { FontSize = 20, VerticalOptions = LayoutOptions.Center };
        titleLabel.SetBinding(Label.TextProperty, new Binding(nameof(CreateProfilePageViewModel.Title)));
        BarTitle = titleLabel;

        var deleteButton = new Button { Text = "Delete" };
        deleteButton.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(CreateProfilePageViewModel.DeleteActive)));
        deleteButton.SetBinding(Button.CommandProperty, new Binding(nameof(CreateProfilePageViewModel.DeleteProfileCommand)));

        var saveButton = new Button { Text = "Save" };
        saveButton.SetBinding(Button.CommandProperty, new Binding(nameof(CreateProfilePageViewModel.SaveProfileCommand)));

        var header = new Grid
        {
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            },
            ColumnSpacing = 8,
            Padding = 12
        };
        header.Add(titleLabel, 0, 0);
        header.Add(deleteButton, 1, 0);
        header.Add(saveButton, 2, 0);

        var captionLabel = new Label { FontAttributes = FontAttributes.Bold, Padding = new Thickness(12, 0) };
        captionLabel.SetBinding(Label.TextProperty, new Binding(nameof(CreateProfilePageViewModel.Title)));
        MainTitle = captionLabel;

        var tabs = new HorizontalStackLayout
        {
            Spacing = 4,
            Padding = new Thickness(12, 4)
        };
        tabs.Add(BuildTab("Server", "0",
            nameof(CreateProfilePageViewModel.IsServerTabSelected),
            nameof(CreateProfilePageViewModel.ServerConfigurationViewModel) + ".HasErrors", out Tab0Button, out BadgeText0));
        tabs.Add(BuildTab("Device", "1",
            nameof(CreateProfilePageViewModel.IsDeviceTabSelected),
            nameof(CreateProfilePageViewModel.DeviceConfigurationPageViewModel) + ".HasErrors", out Tab1Button, out BadgeText1));
        tabs.Add(BuildTab("Backup", "2",
            nameof(CreateProfilePageViewModel.IsBackupTabSelected),
            nameof(CreateProfilePageViewModel.BackupConfigurationPageViewModel) + ".HasErrors", out Tab2Button, out BadgeText2));
        tabs.Add(BuildTab("Advanced", "3",
            nameof(CreateProfilePageViewModel.IsAdvancedTabSelected),
            nameof(CreateProfilePageViewModel.AdvancedConfigurationPageViewModel) + ".HasErrors", out Tab3Button, out BadgeText3));

        var root = new Grid
        {
            RowDefinitions =
            {
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Auto),
                new RowDefinition(GridLength.Star)
            }
        };
        root.Add(header, 0, 0);
        root.Add(captionLabel, 0, 1);
        root.Add(tabs, 0, 2);
        var sections = new VerticalStackLayout { BuildServerSection(), BuildDeviceConfigurationSection(), BuildBackupConfigurationSection(), BuildAdvancedConfigurationSection() };
        MainScroll = new ScrollView { Content = sections };
        MainScroll.Scrolled += OnMainScrolled;
        root.Add(MainScroll, 0, 3);

        Content = root;
    }

    /// <summary>
    /// Each tab sends tabName ("0" to "3") as the parameter of SelectTabCommand. The blue bar
    /// follows selectedPath. hasErrorsPath is a dotted path such as
    /// "ServerConfigurationViewModel.HasErrors" that resolves against the page view model. Both
    /// parts are returned through the out parameters so the page can change them on resize.
    /// </summary>
    private static View BuildTab(string text, string tabName, string selectedPath, string hasErrorsPath, out Button tabButton, out Label badgeText)
    {
        var button = new Button { Text = text, CommandParameter = tabName };
        tabButton = button;
        button.SetBinding(Button.CommandProperty, new Binding(nameof(CreateProfilePageViewModel.SelectTabCommand)));

        var indicator = new BoxView { HeightRequest = 3, Color = Colors.DodgerBlue };
        indicator.SetBinding(VisualElement.IsVisibleProperty, new Binding(selectedPath));

        var errorMark = new Label
        {
            Text = "!",
            TextColor = Colors.Red,
            FontAttributes = FontAttributes.Bold,
            HorizontalOptions = LayoutOptions.End,
            VerticalOptions = LayoutOptions.Start
        };
        badgeText = errorMark;
        // The page shows or hides badgeText itself (OnSizeAllocated), so the error flag is bound
        // on a holder around it.
        var errorBadge = new ContentView { Content = errorMark, HorizontalOptions = LayoutOptions.End, VerticalOptions = LayoutOptions.Start };
        errorBadge.SetBinding(VisualElement.IsVisibleProperty, new Binding(hasErrorsPath));

        // The grid has no row or column definitions, so the button and badge share one cell. The
        // badge's End/Start alignment places it over the button's top-right corner.
        return new VerticalStackLayout
        {
            new Grid { button, errorBadge },
            indicator
        };
    }

    /// <summary>
    /// The server section; it shows while IsServerTabSelected is true.
    /// </summary>
    private View BuildServerSection()
    {
        // Here the outer section keeps the page view model as context, so its visibility binds
        // directly to the tab flag. Only the inner fields layout switches its context to
        // ServerConfigurationViewModel.
        var section = new VerticalStackLayout();
        section.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(CreateProfilePageViewModel.IsServerTabSelected)));

        var fields = new VerticalStackLayout { Spacing = 6, Padding = 12 };
        fields.SetBinding(BindingContextProperty, new Binding(nameof(CreateProfilePageViewModel.ServerConfigurationViewModel)));

        AddField(fields, "Profile name",
            nameof(ServerConfigurationViewModel.ProfileName),
            nameof(ServerConfigurationViewModel.ProfileNameError),
            Keyboard.Text);
        // AddField returns the Entry so that only the host field feeds the font fitting handlers.
        AddField(fields, "Server host",
            nameof(ServerConfigurationViewModel.MainServerHost),
            nameof(ServerConfigurationViewModel.MainServerHostError),
            Keyboard.Url).TextChanged += OnHostTextChanged;
        AddField(fields, "Server port",
            nameof(ServerConfigurationViewModel.MainServerPort),
            nameof(ServerConfigurationViewModel.MainServerPortError),
            Keyboard.Numeric);

        var tlsSwitch = new Switch();
        tlsSwitch.SetBinding(Switch.IsToggledProperty, new Binding(nameof(ServerConfigurationViewModel.IsTlsEnabledOnMainServer), BindingMode.TwoWay));
        fields.Add(new HorizontalStackLayout
        {
            Spacing = 8,
            Children =
            {
                new Label { Text = "Use TLS", VerticalOptions = LayoutOptions.Center },
                tlsSwitch
            }
        });

        AddField(fields, "Timeout",
            nameof(ServerConfigurationViewModel.MainServerTimeout),
            nameof(ServerConfigurationViewModel.MainServerTimeoutError),
            Keyboard.Numeric);
        AddField(fields, "Login timeout",
            nameof(ServerConfigurationViewModel.MainServerLoginTimeout),
            nameof(ServerConfigurationViewModel.MainServerLoginTimeoutError),
            Keyboard.Numeric);

        // The command resolves against ServerConfigurationViewModel, the context inherited from
        // the fields layout.
        var checkButton = new Button { Text = "Check server" };
        checkButton.SetBinding(Button.CommandProperty, new Binding(nameof(ServerConfigurationViewModel.CheckServerConfigurationCommand)));
        fields.Add(checkButton);

        // The indicator spins and takes space only while IsLoading is true.
        var loadingIndicator = new ActivityIndicator();
        loadingIndicator.SetBinding(ActivityIndicator.IsRunningProperty, new Binding(nameof(ServerConfigurationViewModel.IsLoading)));
        loadingIndicator.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(ServerConfigurationViewModel.IsLoading)));
        fields.Add(loadingIndicator);

        section.Add(fields);
        return section;
    }

    /// <summary>
    /// Adds three children in order: the caption, a two-way bound entry, and a red error label. The
    /// error label is visible only when the error string is non-empty. Example: an error of "" or
    /// null hides the label, and any text shows it. The entry is returned so callers can attach
    /// handlers.
    /// </summary>
    private static Entry AddField(Layout layout, string caption, string valuePath, string errorPath, Keyboard keyboard)
    {
        layout.Add(new Label { Text = caption });

        var entry = new Entry { Keyboard = keyboard };
        entry.SetBinding(Entry.TextProperty, new Binding(valuePath, BindingMode.TwoWay));
        layout.Add(entry);

        var errorLabel = new Label { TextColor = Colors.Red, FontSize = 12 };
        errorLabel.SetBinding(Label.TextProperty, new Binding(errorPath));
        errorLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding(errorPath, converter: new IsStringNotNullOrEmptyConverter()));
        layout.Add(errorLabel);
        return entry;
    }
}

public partial class CreateProfilePage : ContentPage 
{
    private View BuildDeviceConfigurationSection()
    {
        var section = new VerticalStackLayout();
        section.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext." + nameof(CreateProfilePageViewModel.IsDeviceTabSelected), source: this));
        // Rebinding BindingContext to the child view model makes every path on this section resolve
        // against that view model, not the page's; so the tab flag above is read through the page.
        section.SetBinding(BindableObject.BindingContextProperty, nameof(CreateProfilePageViewModel.DeviceConfigurationPageViewModel));

        // These entries have no caption labels and appear in the order added: username, masked
        // password, then name.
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
        // The command path resolves against DeviceConfigurationPageViewModel through the section's
        // rebound context.
        discoverButton.SetBinding(Button.CommandProperty, nameof(DeviceConfigurationPageViewModel.DiscoverDevicesCommand));
        section.Children.Add(discoverButton);

        var loadingIndicator = new ActivityIndicator();
        loadingIndicator.SetBinding(ActivityIndicator.IsRunningProperty, nameof(DeviceConfigurationPageViewModel.IsLoading), BindingMode.TwoWay);
        section.Children.Add(loadingIndicator);

        return section;
    }

    private View BuildBackupConfigurationSection()
    {
        var section = new VerticalStackLayout();
        // As with the device section, the tab flag is read through the page because the next line
        // replaces this section's context.
        section.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext." + nameof(CreateProfilePageViewModel.IsBackupTabSelected), source: this));
        section.SetBinding(BindableObject.BindingContextProperty, nameof(CreateProfilePageViewModel.BackupConfigurationPageViewModel));

        var backupServerSwitch = new Switch();
        backupServerSwitch.SetBinding(Switch.IsToggledProperty, nameof(BackupConfigurationPageViewModel.IsBackupServerEnabled), BindingMode.TwoWay);
        section.Children.Add(backupServerSwitch);

        var getConfigButton = new Button();
        // The button is usable only while the backup server switch is on.
        getConfigButton.SetBinding(VisualElement.IsEnabledProperty, nameof(BackupConfigurationPageViewModel.IsBackupServerEnabled), BindingMode.TwoWay);
        getConfigButton.SetBinding(Button.CommandProperty, nameof(BackupConfigurationPageViewModel.GetBackupConfigCommand));
        section.Children.Add(getConfigButton);

        var serverSettings = new VerticalStackLayout();
        // The host, port, TLS and timeout fields are shown only while the backup server switch is
        // on. Their values stay bound while hidden.
        serverSettings.SetBinding(VisualElement.IsVisibleProperty, nameof(BackupConfigurationPageViewModel.IsBackupServerEnabled), BindingMode.TwoWay);

        serverSettings.Children.Add(CreateValidatedEntry(
            nameof(BackupConfigurationPageViewModel.BackupServerHost),
            nameof(BackupConfigurationPageViewModel.BackupServerHostError)));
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
        // The tab flag again comes from the page's context, ahead of the rebinding to the advanced
        // view model.
        section.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext." + nameof(CreateProfilePageViewModel.IsAdvancedTabSelected), source: this));
        section.SetBinding(BindableObject.BindingContextProperty, nameof(CreateProfilePageViewModel.AdvancedConfigurationPageViewModel));

        var basicAuthenticationSwitch = new Switch();
        basicAuthenticationSwitch.SetBinding(Switch.IsToggledProperty, nameof(AdvancedConfigurationPageViewModel.IsHttpBasicAuthenticationEnabled), BindingMode.TwoWay);
        section.Children.Add(basicAuthenticationSwitch);

        var basicAuthenticationSettings = new VerticalStackLayout();
        // The username and password fields appear only while basic authentication is switched on.
        basicAuthenticationSettings.SetBinding(VisualElement.IsVisibleProperty, nameof(AdvancedConfigurationPageViewModel.IsHttpBasicAuthenticationEnabled), BindingMode.TwoWay);

        basicAuthenticationSettings.Children.Add(CreateValidatedEntry(
            nameof(AdvancedConfigurationPageViewModel.HttpBasicAuthenticationUsername),
            nameof(AdvancedConfigurationPageViewModel.UsernameError)));
        basicAuthenticationSettings.Children.Add(CreateValidatedEntry(
            nameof(AdvancedConfigurationPageViewModel.HttpBasicAuthenticationPassword),
            nameof(AdvancedConfigurationPageViewModel.PasswordError),
            isPassword: true));

        section.Children.Add(basicAuthenticationSettings);

        return section;
    }

    /// <summary>
    /// Keyboard is a class, so the default null is replaced by Keyboard.Default. Unlike AddField,
    /// this adds no caption and leaves the error label unstyled. It returns the wrapping layout
    /// rather than the entry, so callers cannot attach entry events. The error label hides when its
    /// string is empty or null.
    /// </summary>
    private static View CreateValidatedEntry(string valuePath, string errorPath, bool isPassword = false, Keyboard keyboard = null)
    {
        var entry = new Entry
        {
            IsPassword = isPassword,
            Keyboard = keyboard ?? Keyboard.Default
        };
        entry.SetBinding(Entry.TextProperty, valuePath, BindingMode.TwoWay);

        var errorLabel = new Label();
        errorLabel.SetBinding(Label.TextProperty, errorPath);
        errorLabel.SetBinding(VisualElement.IsVisibleProperty, errorPath, converter: new IsStringNotNullOrEmptyConverter());

        var layout = new VerticalStackLayout();
        layout.Children.Add(entry);
        layout.Children.Add(errorLabel);
        return layout;
    }
}
