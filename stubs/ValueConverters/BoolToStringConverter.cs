// Stand-in for the ValueConverters (ValueConverters.MAUI) library: BoolToStringConverter.
using System.Globalization;

namespace ValueConverters;

/// <summary>true → TrueValue, false (or null) → FalseValue; back by equality.</summary>
public class BoolToStringConverter : IValueConverter
{
    public string? TrueValue { get; set; }

    public string? FalseValue { get; set; }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BoolConversion.Select(value, TrueValue, FalseValue);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BoolConversion.SelectBack(value, TrueValue, FalseValue);
}
