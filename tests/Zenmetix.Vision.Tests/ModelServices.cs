using System.Security.Cryptography.X509Certificates;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Zenmetix.Vision.Model.AppSettings;
using Zenmetix.Vision.Model.Configuration;
using Zenmetix.Vision.Model.Localization;
using Zenmetix.Vision.Model.Messaging;
using Zenmetix.Vision.Model.Persistence;
using Zenmetix.Vision.Model.Security;
using Zenmetix.Vision.Model.Server;
using Zenmetix.Vision.Model.Services;
using Zenmetix.Vision.Model.Settings;

namespace Zenmetix.Vision.Tests;

/// <summary>
/// The model's services registered as MauiProgram.RegisterServices registers them (only those the
/// server jobs need), with AppSettings bound from the embedded appsettings.json whose environments
/// point at the given profile server.
/// </summary>
public static class ModelServices
{
    public static ServiceProvider Build(string profileServerUrl)
    {
        TestPlatform.EnsureInstalled();
        var services = new ServiceCollection();
        services.AddLogging();

        var json = new ConfigurationBuilder().AddJsonStream(typeof(AppSettings).Assembly
            .GetManifestResourceStream("Zenmetix.Vision.Model.AppSettings.appsettings.json")!).Build();
        var environments = json.GetSection("appsettings:Environments").GetChildren()
            .ToDictionary(e => e.Path, _ => (string?)profileServerUrl);
        var config = new ConfigurationBuilder().AddConfiguration(json).AddInMemoryCollection(environments).Build();
        services.Configure<AppSettings>(config.GetSection("appsettings"));

        services.AddSingleton<IConfigurationProfileProvider, ConfigurationProfileProvider>();
        services.AddSingleton<IDataContext, SqliteDataContext>();
        services.AddSingleton<IHandleUrlService, HandleUrlService>();
        services.AddSingleton<IAuthenticationService, AuthenticationService>();
        services.AddSingleton<IVersionService, Model.Platforms.Windows.Runtime.VersionService>();
        services.AddSingleton<ICredentialProvider, CredentialProvider>();
        // The Windows CertificateStore does not compile here; only TLS errors would reach it.
        services.AddSingleton<ICertificateStore, TestCertificateStore>();
        services.AddSingleton<ICertificateTrustService, CertificateTrustService>();
        services.AddSingleton<IServerGateway, HttpServerGateway>();
        services.AddSingleton<ISettingsStore, ApplicationSettingsStore>();
        services.AddSingleton<IDialogService, DialogService>();
        services.AddSingleton<ITranslationProvider, TranslationProvider>();
        services.AddSingleton<ByodService>();
        services.AddSingleton<VisuService>();
        services.AddSingleton<IServerHealthCheckService, ServerHealthCheckService>();
        services.AddSingleton<IViewMenuEntryService, ViewMenuEntryService>();
        services.AddSingleton<IMessageHub, MessageHub>();
        services.AddSingleton<Model.Services.IHttpClientFactory, Model.Platforms.Windows.HttpClient.HttpClientFactory>();

        var provider = services.BuildServiceProvider();
        ServiceHelper.Initialize(provider);
        return provider;
    }

    private sealed class TestCertificateStore(IDataContext dataContext) : DefaultCertificateStore(dataContext)
    {
        public override string GetFingerPrint(object certificate) => ((X509Certificate2)certificate).Thumbprint;
    }
}
