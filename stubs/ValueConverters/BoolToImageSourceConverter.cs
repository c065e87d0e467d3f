// Stand-in for the ValueConverters (ValueConverters.MAUI) library: BoolToImageSourceConverter.
using System.Globalization;

namespace ValueConverters;

/// <summary>
/// true → TrueValue, false (or null) → FalseValue. The values are what XAML gives: a string (a file
/// name, URI or glyph name, e.g. FalseValue="flashlight_on") or an ImageSource. The result is shaped
/// to the binding's target: an ImageSource target gets an ImageSource (a string is read as a file name
/// or URI), a string target (e.g. a FontImageSource's Glyph) gets the name itself.
/// </summary>
public class BoolToImageSourceConverter : IValueConverter
{
    private static readonly ImageSourceConverter ImageSourceConverter = new();

    public object? TrueValue { get; set; }

    public object? FalseValue { get; set; }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var result = BoolConversion.Select(value, TrueValue, FalseValue);
        if (result is null || targetType is null || targetType.IsInstanceOfType(result))
        {
            return result;
        }

        if (result is string text && typeof(ImageSource).IsAssignableFrom(targetType))
        {
            return ImageSourceConverter.ConvertFromInvariantString(text);
        }

        if (targetType == typeof(string))
        {
            return result switch
            {
                FileImageSource file => file.File,
                UriImageSource uri => uri.Uri?.ToString(),
                _ => result.ToString(),
            };
        }

        return result;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BoolConversion.SelectBack(value, TrueValue, FalseValue);
}
