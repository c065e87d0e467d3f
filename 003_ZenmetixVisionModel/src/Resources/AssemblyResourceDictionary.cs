/*
 * Looks up translated strings in the assembly's embedded Translations resources. It uses the
 * thread's current culture unless one is passed, and a missing key gives an empty string.
 */
using System.Globalization;
using System.Resources;

namespace Zenmetix.Vision.Model.Resources;

public class AssemblyResourceDictionary : IResourceDictionary {
    private const string ResourceNamespace = "Zenmetix.Vision.Model.Resources.Translations";

    public string Get(string key) {
        return Get(key, CultureInfo.CurrentCulture);
    }

    public string Get(string key, CultureInfo culture) {

        var resourceManager = new ResourceManager(ResourceNamespace, typeof(AssemblyResourceDictionary).Assembly);
        return resourceManager.GetString(key, culture) ?? string.Empty;
    }
}
