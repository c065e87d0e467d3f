// Stand-in for the Windows platform host's registrations (WinUI handlers, WebView2 handler, the
// Windows certificate store, web cache and full-screen services), for running the app headless.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Maui.Handlers;
using Zenmetix.Vision.Model.Security;
using Zenmetix.Vision.Model.Services;

namespace HeadlessPlatform;

public static class HeadlessPlatformExtensions
{
    /// <summary>
    /// Registers the headless platform: the Essentials and dispatcher, the stand-ins of
    /// ICertificateStore, IWebCacheService and IFullScreenService, the alert, action sheet and prompt
    /// answers, and the handlers (the web view's among them). Call it after UseMauiApp&lt;App&gt;().
    /// </summary>
    public static MauiAppBuilder UseHeadlessPlatform(this MauiAppBuilder builder)
    {
        builder.UseHeadlessEssentials();
        HeadlessHandlers.InstallPlatformViewFactories();

        var services = builder.Services;
        services.AddSingleton<ICertificateStore, HeadlessCertificateStore>();
        services.AddSingleton<IWebCacheService, HeadlessWebCacheService>();
        services.AddSingleton<IFullScreenService, HeadlessFullScreenService>();
        HeadlessDialogs.Register(services);

        builder.ConfigureMauiHandlers(handlers =>
        {
            handlers.AddHandler<Application, HeadlessApplicationHandler>();
            handlers.AddHandler<Window, HeadlessWindowHandler>();
            handlers.AddHandler<Page, HeadlessContainerHandler>();
            handlers.AddHandler<Layout, HeadlessContainerHandler>();
            handlers.AddHandler<ContentView, HeadlessContainerHandler>();
            handlers.AddHandler<Border, HeadlessContainerHandler>();
            handlers.AddHandler<ScrollView, HeadlessContainerHandler>();
            handlers.AddHandler<Zenmetix.Vision.Model.Controls.HybridWebView, HeadlessWebViewHandler>();
        });
        return builder;
    }
}
