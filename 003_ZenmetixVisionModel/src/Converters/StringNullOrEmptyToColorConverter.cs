/*
 * Picks a color based on whether the bound value is a non-blank string. Blank values get the empty
 * color, which is looked up in the app resources first when a key is set and falls back to
 * EmptyColor. Non-blank strings get NotEmptyColor.
 */
using System.Globalization;

namespace Zenmetix.Vision.Model.Converters;

public class StringNullOrEmptyToColorConverter : IValueConverter
{
    public Microsoft.Maui.Graphics.Color EmptyColor { get; set; } = Microsoft.Maui.Graphics.Colors.White;
    public Microsoft.Maui.Graphics.Color NotEmptyColor { get; set; } = Microsoft.Maui.Graphics.Colors.Red;

    // Optional resource key — when set and found, the empty color is resolved at convert time from
    // Application.Current.Resources instead of using EmptyColor.
    public string? EmptyColorResource { get; set; }

    public object? Convert(object value, Type targetType, object parameter, CultureInfo culture)
    {
        // A non-string value casts to null here, so numbers and other objects count as empty too.
        if (string.IsNullOrWhiteSpace(value as string))
        {
            if (EmptyColorResource != null &&
                Microsoft.Maui.Controls.Application.Current?.Resources.TryGetValue(EmptyColorResource, out var resource) == true &&
                resource is Microsoft.Maui.Graphics.Color resolved)
            {
                return resolved;
            }

            return EmptyColor;
        }

        return NotEmptyColor;
    }

    /// <summary>
    /// Works one way only; converting back throws.
    /// </summary>
    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture)
        => throw new NotSupportedException();
}
