// Stand-in for the ValueConverters (ValueConverters.MAUI) library: NullToBoolConverter.
using System.Globalization;

namespace ValueConverters;

/// <summary>null → true, anything else → false; the other way round when <see cref="IsInverted"/> is set. One way only.</summary>
public class NullToBoolConverter : IValueConverter
{
    public bool IsInverted { get; set; }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        (value is null) != IsInverted;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException("NullToBoolConverter converts one way only.");
}
