/*
 * Looks up a translated string by Key when XAML loads, using the current culture's two-letter
 * language, and can pass it through a converter. A missing Key gives an empty string. If the
 * converter returns null, the plain translation is used.
 */
using System.Globalization;
using Microsoft.Maui.Controls.Xaml;
using Zenmetix.Vision.Model.Resources;
using Zenmetix.Vision.Model.Services;

namespace Zenmetix.Vision.Model.Localization;

[Microsoft.Maui.Controls.Xaml.AcceptEmptyServiceProvider]
[ContentProperty(nameof(Key))]
public class TranslationExtension : IMarkupExtension
{
    private readonly IResourceDictionary _resourceDictionary = new AssemblyResourceDictionary();

    public IValueConverter? Converter { get; set; }

    public object? ConverterParameter { get; set; }

    /// <summary>
    /// Only the neutral language is used, so en-GB and en-US both resolve to "en".
    /// </summary>
    private CultureInfo CultureInfo => CultureInfo.GetCultureInfo(CultureInfo.CurrentCulture.TwoLetterISOLanguageName);

    public string? Key { get; set; }

    public object ProvideValue(IServiceProvider serviceProvider)
    {
        if (Key == null) return "";

        string translation = _resourceDictionary.Get(Key, CultureInfo);

        if (Converter != null)
        {
            object convertedResult = Converter.Convert(translation, typeof(string), ConverterParameter, CultureInfo);
            if (convertedResult != null)
            {
                return convertedResult;
            }
        }

        return translation;
    }
}
