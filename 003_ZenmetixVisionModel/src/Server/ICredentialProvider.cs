using System.Net;

namespace Zenmetix.Vision.Model.Server;

/// <summary>
/// Supplies the shared authentication cookies.
/// </summary>
public interface ICredentialProvider
{
    /// <summary>
    /// Shared cookie jar so login cookies reach every client and the web view.
    /// </summary>
    CookieContainer CookieContainer { get; }
}
