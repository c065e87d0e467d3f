/*
 * Translates a bound value in XAML by using its text as a key in the translation provider. As a
 * markup extension it returns itself, so it can be written inline as the converter.
 */
using System.Globalization;
using Microsoft.Maui.Controls.Xaml;
using Zenmetix.Vision.Model.Services;

namespace Zenmetix.Vision.Model.Localization;

public class TranslationConverter : IMarkupExtension, IValueConverter
{
    private readonly ITranslationProvider _translationProvider;

    public TranslationConverter()
    {
        // The provider is taken from the service container once, when XAML creates the instance.
        _translationProvider = ServiceHelper.GetService<ITranslationProvider>();
    }

    public object Convert(object value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null value becomes an empty key.
        var key = System.Convert.ToString(value);

        return _translationProvider.GetValue(key ?? string.Empty);
    }

    public object ConvertBack(object value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();

    public object ProvideValue(IServiceProvider serviceProvider) => this;
}
