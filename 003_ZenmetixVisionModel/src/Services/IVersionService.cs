/*
 * Exposes the app's version, build, user agent and web view version; FullVersion formats them as,
 * for example, "2.1 (45)".
 */
namespace Zenmetix.Vision.Model.Services;

public interface IVersionService
{
    string VersionName { get; }
    string BuildNumber { get; }

    public string FullVersion => VersionName + " (" + BuildNumber + ")";

    string UserAgent { get; set; }

    string WebViewVersion { get; set; }
}
