/*
 * Supplies Windows version details. User agent and WebView version read "unknown" until something
 * assigns them.
 */
using Zenmetix.Vision.Model.Services;

namespace Zenmetix.Vision.Model.Platforms.Windows.Runtime;

public class VersionService : BaseVersionService {
    public override string BuildNumber {
        get {
            var versionParts = Microsoft.Maui.ApplicationModel.AppInfo.VersionString.Split(".");
            // For a version string of "2.4.117", the third part "117" is returned; shorter strings
            // fall back to the platform build string.
            if (versionParts.Length < 3) {
                return Microsoft.Maui.ApplicationModel.AppInfo.Current.BuildString;
            }

            return versionParts[2];
        }
    }

    public override string UserAgent { get; set; } = "unknown";

    public override string WebViewVersion { get; set; } = "unknown";
}
