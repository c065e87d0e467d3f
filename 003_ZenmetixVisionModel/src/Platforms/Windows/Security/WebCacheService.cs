/*
 * Keeps a lock-guarded list of WinUI WebView2 controls so that browsing data can be wiped on
 * demand. DeleteWebCacheAsync copies the list and clears IndexedDB, local storage, cache storage,
 * cookies and disk cache through the profile of the first control whose core is initialised. It
 * then reloads every initialised control. Nothing is cleared while no registered control has a
 * core yet.
 */
using Microsoft.Web.WebView2.Core;
using Zenmetix.Vision.Model.Services;

namespace Zenmetix.Vision.Model.Platforms.Windows.Security;

public class WebCacheService : IWebCacheService {
    private readonly List<Microsoft.UI.Xaml.Controls.WebView2> _registeredWebViews = [];
    private readonly System.Threading.Lock _lock = new();

    public void RegisterNativeWebView(object webView) {
        if (webView is Microsoft.UI.Xaml.Controls.WebView2 wv) {
            using (_lock.EnterScope()) {
                // Repeated registrations of the same control are ignored, so a single unregister
                // call removes it.
                if (!_registeredWebViews.Contains(wv))
                    _registeredWebViews.Add(wv);
            }
        }
    }

    public void UnregisterNativeWebView(object webView) {
        if (webView is Microsoft.UI.Xaml.Controls.WebView2 wv) {
            using (_lock.EnterScope()) {
                _registeredWebViews.Remove(wv);
            }
        }
    }

    public async Task DeleteWebCacheAsync() {
        Microsoft.UI.Xaml.Controls.WebView2[] snapshot;
        // Working on a copy lets the awaits and reloads run without holding the lock, while other
        // code may still register or unregister controls.
        using (_lock.EnterScope()) {
            snapshot = _registeredWebViews.ToArray();
        }

        Microsoft.UI.Xaml.Controls.WebView2 anyCore = null;
        foreach (var wv in snapshot) {
            if (wv?.CoreWebView2 != null) { anyCore = wv; break; }
        }
        if (anyCore == null) return;

        // ClearBrowsingData is profile-wide (cookies + cache + storage).
        await anyCore.CoreWebView2.Profile.ClearBrowsingDataAsync(
            CoreWebView2BrowsingDataKinds.IndexedDb
            | CoreWebView2BrowsingDataKinds.LocalStorage
            | CoreWebView2BrowsingDataKinds.CacheStorage
            | CoreWebView2BrowsingDataKinds.Cookies
            | CoreWebView2BrowsingDataKinds.DiskCache);

        // Reload each registered control so its DOM/JS state also drops the now-empty cache.
        foreach (var wv in snapshot) {
            if (wv?.CoreWebView2 != null) {
                try { wv.CoreWebView2.Reload(); } catch { /* disposed mid-iteration */ }
            }
        }
    }
}
