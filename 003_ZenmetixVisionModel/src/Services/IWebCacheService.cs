/*
 * Deletes the web cache and tracks native web views registered as untyped objects.
 */
using System.Threading.Tasks;

namespace Zenmetix.Vision.Model.Services;

public interface IWebCacheService
{
    Task DeleteWebCacheAsync();

    void RegisterNativeWebView(object webView);

    void UnregisterNativeWebView(object webView);
}
