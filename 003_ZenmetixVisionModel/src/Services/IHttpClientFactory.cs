/*
 * Builds an HttpClient bound to a cookie container, content type, redirect policy and timeout.
 */
using System.Net;
using System.Net.Http;

namespace Zenmetix.Vision.Model.Services;

public interface IHttpClientFactory
{
    HttpClient CreateHttpClient(
        CookieContainer cookieContainer,
        string contentType,
        bool allowAutoRedirect,
        int timeout);
}
