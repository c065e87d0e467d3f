using Microsoft.Maui.Controls.Shapes;
using Microsoft.Maui.Controls.Xaml;
using Zenmetix.Vision.Model.Localization;

namespace Zenmetix.Vision.UI.Views;

public partial class ProfileManagementView
{
    private View CreateAddProfileTile()
    {
        var addCommandTap = new TapGestureRecognizer();
        // The binding's source is the page root element, not the tile's own binding context, so
        // the tap reaches the screen's add-profile command even when the tile sits inside an item
        // template.
        addCommandTap.SetBinding(TapGestureRecognizer.CommandProperty,
            new Binding("AddProfileCommand", source: this.FindByName<Element>("ProfileManagementPageRoot")));

        var icon = new Label
        {
            FontFamily = "MaterialSymbols",
            FontSize = new OnIdiom<double> { Phone = 23, Tablet = 24, Desktop = 24 },
            Opacity = 0.75,
            VerticalOptions = LayoutOptions.Center
        };
        icon.SetValue(Label.TextProperty, FindStaticResource("AddCircle"));
        icon.SetDynamicResource(Label.TextColorProperty, "LightTextColor");

        var caption = new Label
        {
            FontSize = new OnIdiom<double> { Phone = 16, Tablet = 14, Desktop = 14 },
            Opacity = 0.75,
            VerticalOptions = LayoutOptions.Center
        };
        // The translation extension is evaluated once here with no service provider, so the
        // caption keeps the text it gets at creation.
        caption.SetValue(Label.TextProperty,
            ((IMarkupExtension)new TranslationExtension { Key = "NewProfileTile" }).ProvideValue(null));
        caption.SetDynamicResource(Label.TextColorProperty, "LightTextColor");

        var content = new HorizontalStackLayout
        {
            HorizontalOptions = LayoutOptions.Center,
            VerticalOptions = LayoutOptions.Center,
            Spacing = 8
        };
        content.Children.Add(icon);
        content.Children.Add(caption);

        var grid = new Grid
        {
            Padding = new OnIdiom<Thickness>
            {
                Phone = new Thickness(14, 12),
                Tablet = new Thickness(18, 14),
                Desktop = new Thickness(18, 16)
            }
        };
        // The tap is attached to the padded grid, so the whole tile inside the border is tappable,
        // not just the icon and caption.
        grid.GestureRecognizers.Add(addCommandTap);
        grid.Children.Add(content);

        return new Border
        {
            Margin = new Thickness(0, 4),
            BackgroundColor = Colors.Transparent,
            Stroke = new SolidColorBrush(Color.FromArgb("#55FFFFFF")),
            StrokeThickness = 1.5,
            StrokeDashArray = new DoubleCollection { 6, 4 },
            Padding = new Thickness(0),
            StrokeShape = new RoundRectangle { CornerRadius = new CornerRadius(12) },
            Content = grid
        };
    }

    private object FindStaticResource(string key)
    {
        if (Resources.TryGetValue(key, out var value))
        {
            return value;
        }
        // Page resources are checked first, then the application's; a key found in neither yields
        // null, which leaves the icon text empty.
        return Application.Current?.Resources.TryGetValue(key, out value) == true ? value : null;
    }
}

public class ProfileTileTemplateSelector : DataTemplateSelector
{
    public DataTemplate ProfileTemplate { get; set; }
    public DataTemplate AddTemplate { get; set; }

    protected override DataTemplate OnSelectTemplate(object item, BindableObject container)
    {
        if (item is AddProfileTile)
        {
            // Falls back to the normal profile template when no add template is set, so the
            // add-profile item still renders instead of getting a null template.
            return AddTemplate ?? ProfileTemplate;
        }
        return ProfileTemplate;
    }
}
