/*
 * One JavaScript constant whose window globals, a pending-request count and a last-activity time,
 * host code can read after injecting it.
 */
namespace Zenmetix.Vision.Model.Web;

/// <summary>
/// Script that counts pending fetch/XHR requests and records the time of the
/// last network activity.
/// </summary>
public static class PageReadySignalScript
{
    /// <summary>
    /// A window flag keeps the patches from applying twice. Wrapped fetch increments the pending
    /// count per call and decrements it when the promise settles or the call throws synchronously;
    /// patched XMLHttpRequest.open adds loadstart and loadend listeners that do the same. Each
    /// change refreshes the last-activity timestamp. Example: two fetches start, the count goes
    /// from 0 to 2, and after both resolve it returns to 0 with the timestamp set to the second
    /// settle.
    /// </summary>
    public const string Script = @"
(function () {
    if (window.__zenmetixReadyInstalled) return;
    window.__zenmetixReadyInstalled = true;
    window.__zenmetixNetworkPending = 0;
    window.__zenmetixLastNetworkActivity = Date.now();

    var touch = function () { window.__zenmetixLastNetworkActivity = Date.now(); };

    if (typeof window.fetch === 'function') {
        var origFetch = window.fetch;
        window.fetch = function () {
            window.__zenmetixNetworkPending++;
            touch();
            var settle = function () { window.__zenmetixNetworkPending--; touch(); };
            try {
                return origFetch.apply(this, arguments).then(
                    function (r) { settle(); return r; },
                    function (e) { settle(); throw e; }
                );
            } catch (err) { settle(); throw err; }
        };
    }

    if (window.XMLHttpRequest && XMLHttpRequest.prototype) {
        var origOpen = XMLHttpRequest.prototype.open;
        XMLHttpRequest.prototype.open = function () {
            try {
                this.addEventListener('loadstart', function () { window.__zenmetixNetworkPending++; touch(); });
                this.addEventListener('loadend',   function () { window.__zenmetixNetworkPending--; touch(); });
            } catch (err) { }
            return origOpen.apply(this, arguments);
        };
    }
})();
";
}
