// Stand-in for the ValueConverters (ValueConverters.MAUI) library: StringIsNotNullOrEmptyConverter.
using System.Globalization;

namespace ValueConverters;

/// <summary>True when the value is a non-empty string. One way only.</summary>
public class StringIsNotNullOrEmptyConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        null => false,
        string s => !string.IsNullOrEmpty(s),
        _ => throw new ArgumentException($"Expected a string, got {value.GetType().FullName}.", nameof(value)),
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException("StringIsNotNullOrEmptyConverter converts one way only.");
}
