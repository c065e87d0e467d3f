/*
 * String tokens for recognising and building visualisation URLs: page names, query parameter
 * names, schemes, a logout marker and the blank page.
 */
namespace Zenmetix.Vision.Model.Web;

public static class UrlKeywords
{
    public const string LoginPage = "login.html";

    public const string ViewIdentifierParameter = "viewid";

    public const string CaptionParameter = "caption";

    public const string UrlParameter = "url";

    public const string SessionTokenParameter = "sesstok";

    public const string ZenmetixWebScheme = "nxaweb";

    public const string SessionTerminated = "stop_reason=LogoutByUser";

    public const string ClientsPage = "clients.html";

    public const string Https = "https://";

    /// <summary>
    /// Includes the :// separator, unlike ZenmetixWebScheme, which is the bare scheme name.
    /// </summary>
    public const string UrlDataScheme = "byod.solvirel://";

    public const string BlankPage = "about:blank";
}
