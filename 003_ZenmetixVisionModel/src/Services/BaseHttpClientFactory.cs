/*
 * Builds HttpClient instances with a per-call timeout, a single Accept type and a User-Agent
 * carrying the app version, while subclasses supply the platform message handler.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;

namespace Zenmetix.Vision.Model.Services
{
  public abstract class BaseHttpClientFactory : IHttpClientFactory
  {
    private const string UserAgentKey = "User-Agent";
    private readonly IVersionService m_versionService;

    protected BaseHttpClientFactory(IVersionService versionService)
    {
      m_versionService = versionService;
    }

    public HttpClient CreateHttpClient(CookieContainer cookieContainer, string contentType, bool allowAutoRedirect, int timeout)
    {
      var handler = CreateHandler(cookieContainer, allowAutoRedirect);
      var httpClient = new HttpClient(handler);
      // The timeout argument is in seconds, so 30 gives a 30-second limit.
      httpClient.Timeout = TimeSpan.FromSeconds(timeout);
      // Clearing first leaves contentType as the only accepted media type.
      httpClient.DefaultRequestHeaders.Accept.Clear();
      httpClient.DefaultRequestHeaders.Accept.Add(new MediaTypeWithQualityHeaderValue(contentType));
      // The User-Agent is a fixed label followed by IVersionService.FullVersion.
      httpClient.DefaultRequestHeaders.Add(UserAgentKey, $"QualaTo Mobile App {m_versionService.FullVersion}");
      return httpClient;
    }

    protected abstract HttpMessageHandler CreateHandler(CookieContainer cookieContainer, bool allowAutoRedirect);
  }
}
