using System.Globalization;

namespace Zenmetix.Vision.Model.Converters;

/// <summary>
/// Appends After to the value's text, e.g. a " *" after a required field's label.
/// </summary>
public class StringConcatConverter : IValueConverter
{
    public string After { get; set; } = string.Empty;

    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => value + After;

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
