using Serilog;
using System.Reflection;
using CameraScanner.Maui;
using CommunityToolkit.Maui;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Maui.Handlers;
using Mopups.Hosting;
using Zenmetix.Vision.Model.AppSettings;
using Zenmetix.Vision.Model.Configuration;
using Zenmetix.Vision.Model.Localization;
using Zenmetix.Vision.Model.Logging;
using Zenmetix.Vision.Model.Messaging;
using Zenmetix.Vision.Model.Persistence;
using Zenmetix.Vision.Model.Security;
using Zenmetix.Vision.Model.Server;
using Zenmetix.Vision.Model.Services;
using Zenmetix.Vision.Model.Settings;
#if WINDOWS
using Zenmetix.Vision.Zenmetix_Vision_XamlTypeInfo;
#else
using HeadlessPlatform;
#endif
 
namespace Zenmetix.Vision;

public static class MauiProgram
{
    public static MauiApp CreateMauiApp()
    {
        AppLogging.Initialize("TorvoZa-Log.txt");

        // Logging is set up before these handlers are attached, so a crash during the rest of
        // startup is still written to the log file.
        AppDomain.CurrentDomain.UnhandledException += (_, e) => LogUnhandledException(e.ExceptionObject as Exception);
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            LogUnhandledException(e.Exception);
            // Marking the exception observed keeps a faulted task that nobody awaited from
            // escalating once it has been logged.
            e.SetObserved();
        };

        var builder = MauiApp.CreateBuilder();

        // Only Serilog receives framework log output, so messages land in the same file as the
        // crash logs.
        builder.Logging.ClearProviders();
        builder.Logging.AddSerilog();

        // Configuration has to be added before the services that read AppSettings are registered
        // and resolved.
        AddBuildConfiguration(builder);

        builder.UseMauiApp<App>()
               .UseCameraScanner()
               .UseMauiCommunityToolkit()
               .ConfigureMopups()
               .ConfigureFonts(fonts =>
               {
                   fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
                   fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
                   fonts.AddFont("MaterialSymbolsOutlined.ttf", "MaterialSymbols");
               })
               .ConfigureMauiHandlers(handlers =>
               {
#if WINDOWS
                   handlers.AddHandler<Model.Controls.HybridWebView, Model.Platforms.Windows.Handlers.HybridWebViewHandler>();
#endif
               })
#if !WINDOWS
               .UseHeadlessPlatform()
#endif
               .RegisterServices()
               .RegisterViewModels()
               .RegisterViews();

        // Route names must match the strings passed to Shell navigation. A misspelt name fails
        // only at navigation time.
        Routing.RegisterRoute("BarcodeReaderPage", typeof(Zenmetix.Vision.UI.Views.BarcodeReaderPage));
        Routing.RegisterRoute("CreateProfilePage", typeof(Zenmetix.Vision.UI.Views.CreateProfilePage));
        Routing.RegisterRoute("ServerConfigurationPage", typeof(Zenmetix.Vision.UI.Views.ServerConfigurationPage));
        Routing.RegisterRoute("BackupConfigurationPage", typeof(Zenmetix.Vision.UI.Views.BackupConfigurationPage));
        Routing.RegisterRoute("AdvancedConfigurationPage", typeof(Zenmetix.Vision.UI.Views.AdvancedConfigurationPage));
        Routing.RegisterRoute("DeviceConfigurationPage", typeof(Zenmetix.Vision.UI.Views.DeviceConfigurationPage));
        Routing.RegisterRoute("VisualisationPage", typeof(Zenmetix.Vision.UI.Views.VisualisationPage));
        Routing.RegisterRoute("SettingsPage", typeof(Zenmetix.Vision.UI.Views.SettingsPage));

        var app = builder.Build();
        // ServiceHelper gets the built provider so code outside constructor injection can resolve
        // services. It is only usable after Build.
        ServiceHelper.Initialize(app.Services);

#if WINDOWS
        // Prevent the White border around editbox on dark theme
        // Microsoft/.Net6/Microsoft/.Net7 (https://github.com/dotnet/maui/issues/5474#issuecomment-1729595701)
        EntryHandler.Mapper.AppendToMapping("Borderless", (handler, view) =>
        {
            handler.PlatformView.BorderThickness = new Microsoft.UI.Xaml.Thickness(0);
            handler.PlatformView.Background = new Microsoft.UI.Xaml.Media.SolidColorBrush(Microsoft.UI.Colors.Transparent);
        });

        // Pickers use a null background, falling back to the control default, instead of the
        // transparent brush used for entries. Zero padding and corner radius keep them aligned
        // with borderless entries.
        PickerHandler.Mapper.AppendToMapping("Borderless", (handler, view) =>
        {
            handler.PlatformView.BorderThickness = new Microsoft.UI.Xaml.Thickness(0);
            handler.PlatformView.Background = null;
            handler.PlatformView.Padding = new Microsoft.UI.Xaml.Thickness(0);
            handler.PlatformView.CornerRadius = new Microsoft.UI.Xaml.CornerRadius(0);
        });
#endif

        return app;
    }

    private static void AddBuildConfiguration(MauiAppBuilder builder)
    {
        // A missing or broken settings resource is logged rather than thrown, so the app still
        // starts; AppSettings then falls back to its default values.
        try
        {
            using Stream? resourceStream = Assembly
                                          .GetAssembly(typeof(AppSettings))?
                                          .GetManifestResourceStream("Zenmetix.Vision.Model.AppSettings.appsettings.json");

            // GetAssembly or GetManifestResourceStream returns null when the resource name does
            // not match exactly, including its namespace prefix.
            if (resourceStream == null)
            {
                throw new FileNotFoundException("Embedded configuration file 'appsettings.json' not found in resources.");
            }

            IConfigurationRoot config = new ConfigurationBuilder()
                .AddJsonStream(resourceStream)
                .Build();

            builder.Configuration.AddConfiguration(config);

            // Only the "appsettings" section is bound to AppSettings; other top-level keys are
            // reachable only through builder.Configuration.
            var appSettingsSection = config.GetSection("appsettings");
            builder.Services.Configure<AppSettings>(appSettingsSection);
        }
        catch (Exception ex)
        {
            Log.Logger.Error(ex, "Could not load configuration file.");
        }
    }

    /// <summary>
    /// ExceptionObject can be a non-Exception object, which the cast turns into null, so that case
    /// gets its own message.
    /// </summary>
    private static void LogUnhandledException(Exception? ex)
    {
        if (ex == null)
        {
            Log.Logger.Error("Unhandled exception was raised without an exception object");
            return;
        }

        Log.Logger.Error(ex, "Unhandled exception");
    }

    /// <summary>
    /// Everything here is a singleton, so each service keeps one shared state for the lifetime of
    /// the app.
    /// </summary>
    public static MauiAppBuilder RegisterServices(this MauiAppBuilder mauiAppBuilder)
    {
        mauiAppBuilder.Services.AddSingleton<IConfigurationProfileProvider, ConfigurationProfileProvider>();
        mauiAppBuilder.Services.AddSingleton<IDataContext, SqliteDataContext>();
        mauiAppBuilder.Services.AddSingleton<IHandleUrlService, HandleUrlService>();
        mauiAppBuilder.Services.AddSingleton<IAuthenticationService, AuthenticationService>();

        mauiAppBuilder.Services.AddSingleton<IVersionService, Model.Platforms.Windows.Runtime.VersionService>();
        mauiAppBuilder.Services.AddSingleton<ICredentialProvider, CredentialProvider>();
#if WINDOWS
        mauiAppBuilder.Services.AddSingleton<ICertificateStore, Model.Platforms.Windows.Security.CertificateStore>();
#endif
        mauiAppBuilder.Services.AddSingleton<ICertificateTrustService, CertificateTrustService>();
#if WINDOWS
        mauiAppBuilder.Services.AddSingleton<IWebCacheService, Model.Platforms.Windows.Security.WebCacheService>();
#endif
        mauiAppBuilder.Services.AddSingleton<IServerGateway, HttpServerGateway>();
        mauiAppBuilder.Services.AddSingleton<ISettingsStore, ApplicationSettingsStore>();
        mauiAppBuilder.Services.AddSingleton<IDialogService, DialogService>();
        mauiAppBuilder.Services.AddSingleton<ITranslationProvider, TranslationProvider>();
        mauiAppBuilder.Services.AddSingleton<ByodService>();
        mauiAppBuilder.Services.AddSingleton<VisuService>();
        mauiAppBuilder.Services.AddSingleton<IServerHealthCheckService, ServerHealthCheckService>();
        mauiAppBuilder.Services.AddSingleton<IViewMenuEntryService, ViewMenuEntryService>();
        mauiAppBuilder.Services.AddSingleton<IMessageHub, MessageHub>();
        mauiAppBuilder.Services.AddSingleton<IPwdNavigationService, PwdNavigationService>();
        // A factory is used because Launcher.Default is an existing instance, not a type the
        // container can construct.
        mauiAppBuilder.Services.AddSingleton(_ => Microsoft.Maui.ApplicationModel.Launcher.Default);
        mauiAppBuilder.Services.AddSingleton<UpdateClientParamsService>();
        // The container hands out Mopups' own static instance, so injected and static use share
        // one popup stack.
        mauiAppBuilder.Services.AddSingleton<Mopups.Interfaces.IPopupNavigation>(Mopups.Services.MopupService.Instance);
        mauiAppBuilder.Services.AddSingleton<Model.Services.IHttpClientFactory, Zenmetix.Vision.Model.Platforms.Windows.HttpClient.HttpClientFactory>();
#if WINDOWS
        mauiAppBuilder.Services.AddSingleton<IFullScreenService, Zenmetix.Vision.Platforms.Windows.FullScreenService>();
#endif
        mauiAppBuilder.Services.AddSingleton<ILogFolderService, Model.Platforms.Windows.Diagnostics.LogFolderService>();
        
        return mauiAppBuilder;
    }

    /// <summary>
    /// CreateProfilePageViewModel is transient, so each resolve starts with empty fields. The rest
    /// keep their state between visits.
    /// </summary>
    public static MauiAppBuilder RegisterViewModels(this MauiAppBuilder mauiAppBuilder)
    {
        mauiAppBuilder.Services.AddSingleton<ViewModels.AppShellViewModel>();
        mauiAppBuilder.Services.AddSingleton<ViewModels.MainViewModel>();
        mauiAppBuilder.Services.AddSingleton<UI.ViewModels.BarcodeReaderViewModel>();
        // CreateProfilePage itself is registered as a singleton, so the page keeps whichever view
        // model it received the first time it was resolved.
        mauiAppBuilder.Services.AddTransient<UI.ViewModels.CreateProfilePageViewModel>();
        mauiAppBuilder.Services.AddSingleton<UI.ViewModels.ProfileManagementViewModel>();
        mauiAppBuilder.Services.AddSingleton<UI.ViewModels.ServerConfigurationViewModel>();
        mauiAppBuilder.Services.AddSingleton<UI.ViewModels.BackupConfigurationPageViewModel>();
        mauiAppBuilder.Services.AddSingleton<UI.ViewModels.AdvancedConfigurationPageViewModel>();
        mauiAppBuilder.Services.AddSingleton<UI.ViewModels.DeviceConfigurationPageViewModel>();
        mauiAppBuilder.Services.AddSingleton<UI.ViewModels.VisualisationViewModel>();
        mauiAppBuilder.Services.AddSingleton<UI.ViewModels.ViewSelectionPageViewModel>();
        mauiAppBuilder.Services.AddSingleton<UI.ViewModels.SettingsViewModel>();

        return mauiAppBuilder;
    }

    /// <summary>
    /// BarcodeReaderPage is transient, so every navigation builds a new page, for example to
    /// restart the camera.
    /// </summary>
    public static MauiAppBuilder RegisterViews(this MauiAppBuilder mauiAppBuilder)
    {
        mauiAppBuilder.Services.AddSingleton<AppShell>();
        mauiAppBuilder.Services.AddSingleton<MainPage>();
        mauiAppBuilder.Services.AddSingleton<UI.Views.ProfileManagementView>();
        mauiAppBuilder.Services.AddTransient<UI.Views.BarcodeReaderPage>();
        mauiAppBuilder.Services.AddSingleton<UI.Views.CreateProfilePage>();
        mauiAppBuilder.Services.AddSingleton<UI.Views.ServerConfigurationPage>();
        mauiAppBuilder.Services.AddSingleton<UI.Views.BackupConfigurationPage>();
        mauiAppBuilder.Services.AddSingleton<UI.Views.AdvancedConfigurationPage>();
        mauiAppBuilder.Services.AddSingleton<UI.Views.DeviceConfigurationPage>();
        mauiAppBuilder.Services.AddSingleton<UI.Views.VisualisationPage>();
        mauiAppBuilder.Services.AddSingleton<UI.Views.SettingsPage>();

        return mauiAppBuilder;
    }
}
