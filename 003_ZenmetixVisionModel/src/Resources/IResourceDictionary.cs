/*
 * Looks up string resources by key, optionally for a given culture.
 */
using System.Globalization;

namespace Zenmetix.Vision.Model.Resources;

public interface IResourceDictionary
{
    string Get(string key);

    string Get(string key, CultureInfo culture);
}
