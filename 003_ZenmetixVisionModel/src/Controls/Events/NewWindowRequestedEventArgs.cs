using System.Web;
using Zenmetix.Vision.Model.Constants;

namespace Zenmetix.Vision.Model.Controls.Events;

/// <summary>
/// An event args class containing the actual source window parameters.
/// </summary>
public class NewWindowRequestedEventArgs : EventArgs
{
    /// <summary>
    /// The actual url.
    /// </summary>
    public string Url { get; set; } = string.Empty;
    /// <summary>
    /// Is an external window request.
    /// </summary>
    public bool IsExternalWindow { get; set; }
    /// <summary>
    /// Contains the url configuration.
    /// </summary>
    public string UrlShort { get; set; } = string.Empty;
    /// <summary>
    /// The session token to be used for the new window.
    /// </summary>
    public string SessionToken { get; set; } = string.Empty;
    /// <summary>
    /// Read from the "pid" query parameter; stays empty for external window requests.
    /// </summary>
    public string PageId { get; set; } = string.Empty;
    /// <summary>
    /// The window identifier of the new window.
    /// </summary>
    public VisualisationWindowIdentifier WindowIdentifier { get; set; } = VisualisationWindowIdentifier.None;

    public NewWindowRequestedEventArgs()
    {

    }

    public NewWindowRequestedEventArgs(string url)
    {
        Url = url;
        DecodeUrl(url);
    }

    private void DecodeUrl(string url)
    {

        // A url without "?" has no query part and so no parameters.
        var split = url.Split('?');
        var queryParams = HttpUtility.ParseQueryString(split.Length > 1 ? split[1] : string.Empty);
        // The external scheme carries the real target in the "url" parameter, so Url is replaced;
        // for other urls Url keeps the full input.
        if (split[0] == "nxaweb://")
        {
            IsExternalWindow = true;
            Url = queryParams["url"] ?? string.Empty;
        }
        else
        {
            IsExternalWindow = false;
            UrlShort = split[0];
            PageId = queryParams["pid"] ?? string.Empty;
        }

        WindowIdentifier = ParseViewId(queryParams["viewId"] ?? string.Empty);

        SessionToken = queryParams["sesstok"] ?? string.Empty;
    }

    private VisualisationWindowIdentifier ParseViewId(string viewId)
    {
        if (string.IsNullOrEmpty(viewId))
        {
            return VisualisationWindowIdentifier.None;
        }

        // Enum.Parse is case-sensitive here and throws on an unknown name; numeric strings parse
        // to their value even when undefined.
        return (VisualisationWindowIdentifier)Enum.Parse(typeof(VisualisationWindowIdentifier), viewId);
    }
}
