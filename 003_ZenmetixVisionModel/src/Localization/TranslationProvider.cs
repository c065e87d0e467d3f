/*
 * Fetches localized strings from the assembly resources, using the current culture's neutral
 * language by default. Placeholders are filled with string.Format when arguments are passed.
 */
using System.Globalization;
using Zenmetix.Vision.Model.Resources;

namespace Zenmetix.Vision.Model.Localization;

public class TranslationProvider : ITranslationProvider
{
    private readonly IResourceDictionary _resourceDictionary;

    public TranslationProvider()
    {
        _resourceDictionary = new AssemblyResourceDictionary();
    }

    public CultureInfo CultureInfo => CultureInfo.GetCultureInfo(CultureInfo.CurrentCulture.TwoLetterISOLanguageName);

    public string GetValue(string key, params object[] parameters) => GetValue(key, CultureInfo, parameters);

    public string GetValue(string key, CultureInfo culture, params object[] parameters)
    {
        if (key == null)
            return string.Empty;

        string resource = _resourceDictionary.Get(key, culture);

        // A key with no resource comes back as itself, so a missing translation shows the key
        // rather than blank text.
        if (string.IsNullOrEmpty(resource))
            return key;

        if (parameters is { Length: > 0 })
            return string.Format(resource, parameters);

        return resource;
    }
}
