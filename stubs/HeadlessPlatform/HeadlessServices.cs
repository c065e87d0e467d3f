// Stand-ins for the Windows platform host's certificate store (fingerprint of a WebView2 certificate),
// web cache service (clearing WebView2's browsing data) and full-screen service (the window's
// presenter), for running the app headless: the fingerprint is that of an X509Certificate2, the web
// cache is the headless browsers' cookie store, full screen is state only.
using System.Security.Cryptography.X509Certificates;
using Zenmetix.Vision.Model.Persistence;
using Zenmetix.Vision.Model.Security;
using Zenmetix.Vision.Model.Services;

namespace HeadlessPlatform;

/// <summary>The certificate pins of the app, with the fingerprint (SHA-1 thumbprint) of an X.509 certificate.</summary>
public sealed class HeadlessCertificateStore : DefaultCertificateStore
{
    public HeadlessCertificateStore(IDataContext dataContext)
        : base(dataContext)
    {
    }

    public override string GetFingerPrint(object certificate)
    {
        try
        {
            return certificate switch
            {
                X509Certificate2 cert => cert.Thumbprint,
                X509Certificate cert => X509CertificateLoader.LoadCertificate(cert.GetRawCertData()).Thumbprint,
                byte[] bytes => GetFingerPrint(bytes),
                _ => string.Empty,
            };
        }
        catch
        {
            return string.Empty;
        }
    }
}

/// <summary>Clears the headless browsers' cookies and reloads each registered browser, as clearing WebView2's browsing data does.</summary>
public sealed class HeadlessWebCacheService : IWebCacheService
{
    readonly List<HeadlessBrowser> _browsers = new();

    public Task DeleteWebCacheAsync()
    {
        HeadlessBrowser[] browsers;
        lock (_browsers)
            browsers = _browsers.ToArray();

        HeadlessBrowser.ClearBrowsingData();
        foreach (var browser in browsers)
            browser.Reload();
        return Task.CompletedTask;
    }

    public void RegisterNativeWebView(object webView)
    {
        if (webView is HeadlessBrowser browser)
        {
            lock (_browsers)
            {
                if (!_browsers.Contains(browser))
                    _browsers.Add(browser);
            }
        }
    }

    public void UnregisterNativeWebView(object webView)
    {
        if (webView is HeadlessBrowser browser)
        {
            lock (_browsers)
                _browsers.Remove(browser);
        }
    }
}

/// <summary>Full screen as state only: there is no window chrome to hide.</summary>
public sealed class HeadlessFullScreenService : IFullScreenService
{
    public bool IsFullScreen { get; private set; }

    public void EnterFullScreen() => IsFullScreen = true;

    public void ExitFullScreen() => IsFullScreen = false;
}
