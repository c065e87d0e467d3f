// Stand-in for the CommunityToolkit.Maui library: InvertedBoolConverter.
using System.Globalization;

namespace CommunityToolkit.Maui.Converters;

/// <summary>Converts a bool to its negation, both ways. Null counts as false.</summary>
public class InvertedBoolConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) => Invert(value);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) => Invert(value);

    private static bool Invert(object? value) => value switch
    {
        null => true,
        bool b => !b,
        _ => throw new ArgumentException($"Expected a bool, got {value.GetType().FullName}.", nameof(value)),
    };
}
