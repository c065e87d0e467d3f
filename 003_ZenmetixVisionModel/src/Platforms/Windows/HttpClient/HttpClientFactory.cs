/*
 * Builds the Windows HTTP handler for the shared client factory. Cookies are kept only when a
 * container is passed. Server certificates that the OS rejects are passed to the certificate trust
 * service together with the request host, so a pinned or user-approved certificate can still
 * connect.
 */
using System.Net;
using Zenmetix.Vision.Model.Security;
using Zenmetix.Vision.Model.Services;

namespace Zenmetix.Vision.Model.Platforms.Windows.HttpClient;

public class HttpClientFactory : BaseHttpClientFactory {
    private readonly ICertificateTrustService _trustService;

    public HttpClientFactory(IVersionService versionService, ICertificateTrustService trustService)
        : base(versionService) {
        _trustService = trustService;
    }

    protected override System.Net.Http.HttpClientHandler CreateHandler(CookieContainer cookieContainer, bool allowAutoRedirect)
    {
        var handler = cookieContainer != null
            ? new System.Net.Http.HttpClientHandler
              {
                  CookieContainer = cookieContainer,
                  UseCookies = true,
                  AllowAutoRedirect = allowAutoRedirect,
              }
            : new System.Net.Http.HttpClientHandler
              {
                  UseCookies = false,
                  AllowAutoRedirect = allowAutoRedirect,
              };

        // Any OS policy error, such as a broken chain or a name mismatch, reaches the trust
        // service. A missing request or URI gives an empty host.
        handler.ServerCertificateCustomValidationCallback = (request, cert, _, errors) =>
        {
            // Valid (chain + revocation checked by the OS)
            if (errors == System.Net.Security.SslPolicyErrors.None) return true;
            if (cert == null) return false;

            // Custom certificate gated by the user (same policy used by the WebView path)
            var host = request?.RequestUri?.Host ?? string.Empty;
            // ValidateSync blocks this callback until the async check ends, which can include
            // waiting for a user dialog. It turns any exception into a refusal.
            return _trustService.ValidateSync(host, cert);
        };

        return handler;
    }
}
