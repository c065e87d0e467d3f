using System.Globalization;

namespace Zenmetix.Vision.Model.Converters;

/// <summary>
/// True when the two bound values are equal: an item's Id and the LoadingProfileId of its view.
/// </summary>
public class IdEqualsConverter : IMultiValueConverter
{
    public object Convert(object[] values, Type targetType, object parameter, CultureInfo culture)
        => Equals(values[0], values[1]);

    public object[] ConvertBack(object value, Type[] targetTypes, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
