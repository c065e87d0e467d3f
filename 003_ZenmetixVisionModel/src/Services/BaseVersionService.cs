using Microsoft.Maui.Storage;

#if ANDROID || IOS
using Microsoft.Maui.Devices;
#endif

#if ANDROID
using Android.OS;
#endif

#if IOS
#endif

namespace Zenmetix.Vision.Model.Services;

public abstract class BaseVersionService : IVersionService
{
    public abstract string UserAgent { get; set; }

    public abstract string WebViewVersion { get; set; }

    public string VersionName
    {
        get
        {
            var buildString = AppInfo.VersionString;
            var parts = buildString.Split(".");
            return parts.Length < 4 ? buildString : $"{parts[0]}.{parts[1]}.{parts[2]}"; // Drop demo identifier
        }
    }

    public virtual string BuildNumber => AppInfo.Current.BuildString;
}
