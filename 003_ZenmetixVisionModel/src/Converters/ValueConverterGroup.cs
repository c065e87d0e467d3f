/*
 * Chains converters in list order, feeding each one's output into the next. One comma-separated
 * converter parameter is split so that each converter gets the piece at its own position.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Zenmetix.Vision.Model.Converters;

public class ValueConverterGroup : List<IValueConverter>, IValueConverter
{
    private string[]? _parameters;

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        _parameters = null;
        if (parameter != null)
        {
            // Splits only on commas with no backslash before them, so "a\,b,c" gives two pieces,
            // and Regex.Unescape later removes that backslash.
            _parameters = Regex.Split(parameter.ToString() ?? string.Empty, @"(?<!\\),");
        }
        return this.Aggregate(value, (current, converter) =>
            converter.Convert(current, targetType, GetParameter(converter), culture));
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    private string? GetParameter(IValueConverter converter)
    {
        if (_parameters == null)
            return null;

        var index = IndexOf(converter);

        string? parameter;
        // When there are fewer pieces than converters, the later converters get null.
        try
        {
            parameter = _parameters[index];
        }
        catch (IndexOutOfRangeException)
        {
            parameter = null;
        }

        if (parameter != null)
            parameter = Regex.Unescape(parameter);

        return parameter;
    }
}
