using System.Globalization;

namespace Zenmetix.Vision.Model.Converters;

/// <summary>
/// True when the value is not a string or is an empty one.
/// </summary>
public class StringNullOrEmptyToBoolConverter : IValueConverter
{
    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
        => string.IsNullOrEmpty(value as string);

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
