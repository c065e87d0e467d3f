using System;
using Microsoft.Maui;
using Microsoft.Maui.Controls;
using Microsoft.Maui.Controls.Xaml;
using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.PlatformConfiguration;
using Microsoft.Maui.Graphics;
using Microsoft.Maui.Storage;
using Microsoft.Maui.Layouts;
using Microsoft.Maui.ApplicationModel;
using Microsoft.Maui.Devices;
using Microsoft.Maui.Devices.Sensors;
using Zenmetix.Vision.Model.Localization;
namespace Zenmetix.Vision.UI.Views;

[global::Microsoft.Maui.Controls.Xaml.XamlFilePath("Views\\ProfileManagementView.xaml")]
public partial class ProfileManagementView : global::Microsoft.Maui.Controls.ContentView
{
    private View CreateProfileItemView()
    {
        var card = new Border
        {
            Margin = new Thickness(0, 4),
            Stroke = new SolidColorBrush(new Color(1f, 1f, 1f, 0.2f)),
            StrokeThickness = 1,
            Padding = new Thickness(0),
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(12) }
        };
        // A dynamic resource keeps the card background in step with theme changes at run time,
        // unlike a value read once.
        card.SetDynamicResource(VisualElement.BackgroundProperty, "LightCreateColor");

        var row = new Grid
        {
            Padding = OnIdiomValue(new Thickness(14, 10), new Thickness(18, 12), new Thickness(18, 14)),
            ColumnSpacing = OnIdiomValue(10d, 14d, 16d),
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Auto)
            }
        };

        var openArea = new Grid();
        // The tap area spans only the icon and details columns, so taps on the action buttons in
        // columns 2 to 4 do not also open the profile.
        Grid.SetColumnSpan(openArea, 2);
        var openTap = new TapGestureRecognizer();
        // Commands bind through the page root's BindingContext, because the card's own
        // BindingContext is the profile item, which is passed as the parameter through the "."
        // binding.
        openTap.SetBinding(TapGestureRecognizer.CommandProperty, new Binding("BindingContext.OpenProfileCommand", source: ProfileManagementPageRoot));
        openTap.SetBinding(TapGestureRecognizer.CommandParameterProperty, new Binding("."));
        openArea.GestureRecognizers.Add(openTap);

        var header = new Grid
        {
            ColumnSpacing = OnIdiomValue(10d, 14d, 16d),
            ColumnDefinitions =
            {
                new ColumnDefinition(GridLength.Auto),
                new ColumnDefinition(GridLength.Star)
            }
        };

        var icon = new Label
        {
            VerticalOptions = LayoutOptions.Center,
            FontFamily = "MaterialSymbols",
            FontSize = OnIdiomValue(26d, 28d, 28d)
        };
        Grid.SetColumn(icon, 0);
        icon.SetValue(Label.TextProperty, FindResource("Profile"));
        icon.SetDynamicResource(Label.TextColorProperty, "LightTextColor");
        header.Children.Add(icon);

        var details = new VerticalStackLayout
        {
            Spacing = 2,
            VerticalOptions = LayoutOptions.Center
        };
        Grid.SetColumn(details, 1);

        var nameLabel = new Label
        {
            FontFamily = "OpenSansSemibold",
            FontSize = OnIdiomValue(17d, 16d, 16d),
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1
        };
        nameLabel.SetBinding(Label.TextProperty, new Binding("Name"));
        nameLabel.SetDynamicResource(Label.TextColorProperty, "LightTextColor");
        details.Children.Add(nameLabel);

        var serverLabel = new Label
        {
            FontSize = OnIdiomValue(13d, 13d, 13d),
            Opacity = 0.7,
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1
        };
        serverLabel.SetDynamicResource(Label.TextColorProperty, "LightTextColor");
        // With host "example.org" and port 8080 the label reads "example.org : 8080".
        var serverBinding = new MultiBinding { StringFormat = "{0} : {1}" };
        serverBinding.Bindings.Add(new Binding("MainServerHost"));
        serverBinding.Bindings.Add(new Binding("MainServerPort"));
        serverLabel.SetBinding(Label.TextProperty, serverBinding);
        details.Children.Add(serverLabel);

        var autoStartHint = new Label
        {
            FontSize = OnIdiomValue(13d, 13d, 13d),
            LineBreakMode = LineBreakMode.TailTruncation,
            MaxLines = 1
        };
        autoStartHint.SetValue(Label.TextProperty, Translate("AutoStartProfileHint"));
        autoStartHint.SetBinding(VisualElement.IsVisibleProperty, new Binding("IsAutoStartEnabled"));
        autoStartHint.SetDynamicResource(Label.TextColorProperty, "LightTextColor");
        details.Children.Add(autoStartHint);

        header.Children.Add(details);
        openArea.Children.Add(header);
        row.Children.Add(openArea);

        row.Children.Add(CreateActionBorder(2, Color.FromArgb("#F2285A64"),
            CreateActionButton("BindingContext.EditProfileCommand", "Edit")));
        row.Children.Add(CreateActionBorder(3, Color.FromArgb("#EBD17873"),
            CreateActionButton("BindingContext.DeleteProfileCommand", "Delete")));

        var autoStartButton = CreateActionButton("BindingContext.ToggleAutoStartCommand", "PlayCircle");
        // A DataTrigger compares against a string here, so the bound bool is matched through its
        // text form; the trigger swaps the play glyph for stop while auto-start is on, and the
        // button keeps the same toggle command.
        var runningTrigger = new DataTrigger(typeof(ImageButton))
        {
            Binding = new Binding("IsAutoStartEnabled"),
            Value = "True"
        };
        runningTrigger.Setters.Add(new Setter
        {
            Property = ImageButton.SourceProperty,
            Value = CreateGlyphSource("StopCircle")
        });
        autoStartButton.Triggers.Add(runningTrigger);
        row.Children.Add(CreateActionBorder(4, Color.FromArgb("#F20F6E56"), autoStartButton));

        var loadingOverlay = new Grid();
        // The overlay shows only on the card whose Id matches the page's LoadingProfileId, so one
        // connecting profile never covers the other entries.
        var loadingVisibility = new MultiBinding
        {
            Converter = (IMultiValueConverter)FindResource("IdEqualsConverter")
        };
        loadingVisibility.Bindings.Add(new Binding("Id"));
        loadingVisibility.Bindings.Add(new Binding("BindingContext.LoadingProfileId", source: ProfileManagementPageRoot));
        loadingOverlay.SetBinding(VisualElement.IsVisibleProperty, loadingVisibility);

        loadingOverlay.Children.Add(new Border
        {
            BackgroundColor = new Color(0f, 0f, 0f, 0.6f),
            StrokeThickness = 0,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(12) }
        });

        var loadingContent = new HorizontalStackLayout
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Spacing = 10
        };

        var spinner = new ActivityIndicator
        {
            IsRunning = true,
            WidthRequest = 18,
            HeightRequest = 18
        };
        spinner.SetDynamicResource(ActivityIndicator.ColorProperty, "LightTextColor");
        loadingContent.Children.Add(spinner);

        var loadingLabel = new Label
        {
            FontSize = 14,
            VerticalOptions = LayoutOptions.Center
        };
        loadingLabel.SetValue(Label.TextProperty, Translate("Connecting"));
        loadingLabel.SetDynamicResource(Label.TextColorProperty, "LightTextColor");
        loadingContent.Children.Add(loadingLabel);

        loadingOverlay.Children.Add(loadingContent);

        // The overlay is added after the row so it draws on top and takes taps meant for the open
        // area and the action buttons while connecting.
        var layout = new Grid();
        layout.Children.Add(row);
        layout.Children.Add(loadingOverlay);
        card.Content = layout;
        return card;
    }

    private Border CreateActionBorder(int column, Color color, ImageButton button)
    {
        var border = new Border
        {
            BackgroundColor = color,
            StrokeThickness = 0,
            WidthRequest = OnIdiomValue(38d, 42d, 46d),
            HeightRequest = OnIdiomValue(40d, 42d, 46d),
            VerticalOptions = LayoutOptions.Center,
            StrokeShape = new Microsoft.Maui.Controls.Shapes.RoundRectangle { CornerRadius = new CornerRadius(9) },
            Content = button
        };
        Grid.SetColumn(border, column);
        // All three action borders share the page's DeleteActive flag, so edit, delete and
        // auto-start buttons appear and hide together.
        border.SetBinding(VisualElement.IsVisibleProperty, new Binding("BindingContext.DeleteActive", source: ProfileManagementPageRoot));
        return border;
    }

    private ImageButton CreateActionButton(string commandPath, string glyphKey)
    {
        var button = new ImageButton
        {
            Background = Brush.Transparent,
            BackgroundColor = Colors.Transparent,
            Padding = new Thickness(0),
            CornerRadius = 9,
            Aspect = Aspect.Center,
            MinimumHeightRequest = 0,
            MinimumWidthRequest = 0,
            HorizontalOptions = LayoutOptions.Fill,
            VerticalOptions = LayoutOptions.Fill,
            Source = CreateGlyphSource(glyphKey)
        };
        button.SetBinding(ImageButton.CommandProperty, new Binding(commandPath, source: ProfileManagementPageRoot));
        button.SetBinding(ImageButton.CommandParameterProperty, new Binding("."));
        return button;
    }

    private FontImageSource CreateGlyphSource(string glyphKey)
    {
        var glyph = new FontImageSource
        {
            FontFamily = "MaterialSymbols",
            FontAutoScalingEnabled = false,
            Size = OnIdiomValue(16d, 20d, 22d)
        };
        glyph.SetValue(FontImageSource.GlyphProperty, FindResource(glyphKey));
        glyph.SetDynamicResource(FontImageSource.ColorProperty, "LightTextColor");
        return glyph;
    }

    /// <summary>
    /// Local resources take priority over application resources; a key found in neither gives null,
    /// which leaves glyph text, the icon or the converter empty.
    /// </summary>
    private object FindResource(string key)
    {
        if (Resources != null && Resources.TryGetValue(key, out object value))
            return value;
        if (Application.Current?.Resources != null && Application.Current.Resources.TryGetValue(key, out value))
            return value;
        return null;
    }

    private static object Translate(string key)
    {
        // Translate reads the text once when the card is built, so these labels do not follow a
        // later change of language.
        return ((IMarkupExtension)new TranslationExtension { Key = key }).ProvideValue(null);
    }

    private static T OnIdiomValue<T>(T phone, T tablet, T desktop)
    {
        if (DeviceInfo.Idiom == DeviceIdiom.Phone)
            return phone;
        if (DeviceInfo.Idiom == DeviceIdiom.Tablet)
            return tablet;
        if (DeviceInfo.Idiom == DeviceIdiom.Desktop)
            return desktop;
        // Any idiom other than phone, tablet or desktop gets default(T), so padding and spacing
        // become zero and sizes 0 or NaN, not the phone value.
        return default;
    }
}
