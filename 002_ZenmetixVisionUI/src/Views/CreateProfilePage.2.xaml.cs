using CommunityToolkit.Maui.Converters;
using Zenmetix.Vision.UI.ViewModels;

namespace Zenmetix.Vision.UI.Views;

public partial class CreateProfilePage : ContentPage
{
    public CreateProfilePage(CreateProfilePageViewModel viewModel)
    {
        // Bindings are created before BindingContext is set, so they resolve once the view model
        // is assigned.
        InitializeComponent();
        BindingContext = viewModel;
    }

    private void InitializeComponent()
    {
        SetBinding(TitleProperty, new Binding(nameof(CreateProfilePageViewModel.Title)));

        var titleLabel = new Label { FontSize = 20, VerticalOptions = LayoutOptions.Center };
        titleLabel.SetBinding(Label.TextProperty, new Binding(nameof(CreateProfilePageViewModel.Title)));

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

        var tabs = new HorizontalStackLayout
        {
            Spacing = 4,
            Padding = new Thickness(12, 4)
        };
        tabs.Add(BuildTab("Server", "Server",
            nameof(CreateProfilePageViewModel.IsServerTabSelected),
            nameof(CreateProfilePageViewModel.ServerConfigurationViewModel) + ".HasErrors"));
        tabs.Add(BuildTab("Device", "Device",
            nameof(CreateProfilePageViewModel.IsDeviceTabSelected),
            nameof(CreateProfilePageViewModel.DeviceConfigurationPageViewModel) + ".HasErrors"));
        tabs.Add(BuildTab("Backup", "Backup",
            nameof(CreateProfilePageViewModel.IsBackupTabSelected),
            nameof(CreateProfilePageViewModel.BackupConfigurationPageViewModel) + ".HasErrors"));
        tabs.Add(BuildTab("Advanced", "Advanced",
            nameof(CreateProfilePageViewModel.IsAdvancedTabSelected),
            nameof(CreateProfilePageViewModel.AdvancedConfigurationPageViewModel) + ".HasErrors"));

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
        root.Add(new ScrollView { Content = BuildServerSection() }, 0, 3);

        Content = root;
    }

    /// <summary>
    /// Builds one tab: a button that sends tabName to SelectTabCommand, an underline shown while
    /// selectedPath is true, and a "!" shown while hasErrorsPath is true. Both paths resolve
    /// against the page's view model, so they must be property paths on it.
    /// </summary>
    private static View BuildTab(string text, string tabName, string selectedPath, string hasErrorsPath)
    {
        var button = new Button { Text = text, CommandParameter = tabName };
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
        errorMark.SetBinding(VisualElement.IsVisibleProperty, new Binding(hasErrorsPath));

        // The unnamed Grid puts button and errorMark in the same cell, so the mark overlays the
        // button's top-right corner instead of taking its own space.
        return new VerticalStackLayout
        {
            new Grid { button, errorMark },
            indicator
        };
    }

    /// <summary>
    /// Only the server section is built; it shows while IsServerTabSelected is true.
    /// </summary>
    private static View BuildServerSection()
    {
        var section = new VerticalStackLayout();
        section.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(CreateProfilePageViewModel.IsServerTabSelected)));

        var fields = new VerticalStackLayout { Spacing = 6, Padding = 12 };
        // Rebinding the context here makes every field path below relative to
        // ServerConfigurationViewModel, while the section above still reads IsServerTabSelected
        // from the page view model.
        fields.SetBinding(BindingContextProperty, new Binding(nameof(CreateProfilePageViewModel.ServerConfigurationViewModel)));

        AddField(fields, "Profile name",
            nameof(ServerConfigurationViewModel.ProfileName),
            nameof(ServerConfigurationViewModel.ProfileNameError),
            Keyboard.Text);
        AddField(fields, "Server host",
            nameof(ServerConfigurationViewModel.MainServerHost),
            nameof(ServerConfigurationViewModel.MainServerHostError),
            Keyboard.Url);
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

        var checkButton = new Button { Text = "Check server" };
        checkButton.SetBinding(Button.CommandProperty, new Binding(nameof(ServerConfigurationViewModel.CheckServerConfigurationCommand)));
        fields.Add(checkButton);

        var loadingIndicator = new ActivityIndicator();
        loadingIndicator.SetBinding(ActivityIndicator.IsRunningProperty, new Binding(nameof(ServerConfigurationViewModel.IsLoading)));
        // IsLoading drives both running and visibility so an idle indicator does not reserve
        // space.
        loadingIndicator.SetBinding(VisualElement.IsVisibleProperty, new Binding(nameof(ServerConfigurationViewModel.IsLoading)));
        fields.Add(loadingIndicator);

        section.Add(fields);
        return section;
    }

    private static void AddField(Layout layout, string caption, string valuePath, string errorPath, Keyboard keyboard)
    {
        layout.Add(new Label { Text = caption });

        var entry = new Entry { Keyboard = keyboard };
        entry.SetBinding(Entry.TextProperty, new Binding(valuePath, BindingMode.TwoWay));
        layout.Add(entry);

        var errorLabel = new Label { TextColor = Colors.Red, FontSize = 12 };
        errorLabel.SetBinding(Label.TextProperty, new Binding(errorPath));
        // The error label is hidden whenever the error text is null or empty, so an empty message
        // takes no space.
        errorLabel.SetBinding(VisualElement.IsVisibleProperty, new Binding(errorPath, converter: new IsStringNotNullOrEmptyConverter()));
        layout.Add(errorLabel);
    }
}
