// Stand-in for the CommunityToolkit.Maui library: IsStringNotNullOrEmptyConverter.
using System.Globalization;

namespace CommunityToolkit.Maui.Converters;

/// <summary>True when the value is a string that is neither null nor empty. One way only.</summary>
public class IsStringNotNullOrEmptyConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => value switch
    {
        null => false,
        string s => !string.IsNullOrEmpty(s),
        _ => throw new ArgumentException($"Expected a string, got {value.GetType().FullName}.", nameof(value)),
    };

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException("IsStringNotNullOrEmptyConverter converts one way only.");
}
