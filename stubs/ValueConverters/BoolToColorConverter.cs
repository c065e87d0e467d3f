// Stand-in for the ValueConverters (ValueConverters.MAUI) library: BoolToColorConverter.
using System.Globalization;

namespace ValueConverters;

/// <summary>
/// true → TrueValue, false (or null) → FalseValue; back by equality. XAML sets the colors as
/// "White", "#33FFFFFF", … through Color's type converter.
/// </summary>
public class BoolToColorConverter : IValueConverter
{
    public Color? TrueValue { get; set; }

    public Color? FalseValue { get; set; }

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BoolConversion.Select(value, TrueValue, FalseValue);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        BoolConversion.SelectBack(value, TrueValue, FalseValue);
}
