/*
 * Shows a nullable int as text and parses it back, turning blank, non-string or unparsable input
 * into null instead of a binding error.
 */
using System.Globalization;

namespace Zenmetix.Vision.Model.Converters;

public class NullableIntConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value?.ToString() ?? string.Empty;

    public object? ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
    {
        if (value is not string text || string.IsNullOrWhiteSpace(text) || !int.TryParse(text, out int result))
            return null;

        return result;
    }
}
