// Stand-in for the ValueConverters (ValueConverters.MAUI) library: BoolInverter.
using System.Globalization;

namespace ValueConverters;

/// <summary>Negates a bool, both ways. Null counts as false.</summary>
public class BoolInverter : IValueConverter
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
