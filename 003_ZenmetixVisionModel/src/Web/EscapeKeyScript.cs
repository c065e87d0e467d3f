/*
 * One JavaScript constant for injection into hosted pages.
 */
namespace Zenmetix.Vision.Model.Web;

/// <summary>
/// Script that forwards Escape key presses from the page to the host.
/// </summary>
public static class EscapeKeyScript
{
    /// <summary>
    /// A window flag makes repeated injection install a single listener; it runs in the capture
    /// phase, matches the key name or legacy keyCode 27, and posts the marker through the WebView2
    /// postMessage channel when present, otherwise through invokeCSharpAction, ignoring errors from
    /// either.
    /// </summary>
    public const string Script = @"
(function () {
    if (window.__zenmetixEscListenerInstalled) return;
    window.__zenmetixEscListenerInstalled = true;
    document.addEventListener('keydown', function (e) {
        if (e.key === 'Escape' || e.keyCode === 27) {
            try {
                if (window.chrome && window.chrome.webview && typeof window.chrome.webview.postMessage === 'function') {
                    window.chrome.webview.postMessage('__zenmetix_esc');
                    return;
                }
            } catch (err) { }
            try {
                if (typeof invokeCSharpAction === 'function') {
                    invokeCSharpAction({ __zenmetix_esc: true });
                }
            } catch (err) { }
        }
    }, true);
})();
";
}
