/*
 * Looks up localised strings by key with format parameters, in the provider's culture or a given
 * one.
 */
using System.Globalization;

namespace Zenmetix.Vision.Model.Localization;

public interface ITranslationProvider
{
    CultureInfo CultureInfo { get; }

    string GetValue(string key, params object[] parameters);

    string GetValue(string key, CultureInfo culture, params object[] parameters);
}
