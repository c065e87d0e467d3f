/*
 * Starts one shared app for the whole test run and hands the same instance to every caller of Get.
 * Before the app starts, a local server is started on a free port and a profile marked for auto
 * start is stored through a separately built profile provider. The app is then started headlessly,
 * its first shown page is kept, and every environment URL is pointed at the server. The helpers
 * run code on the UI thread, resolve services, and poll until a condition holds.
 */
using HeadlessPlatform;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;
using Mopups.Services;
using VisuServer;
using Zenmetix.Vision.Model.AppSettings;
using Zenmetix.Vision.Model.Configuration;
using Zenmetix.Vision.Model.Localization;
using Zenmetix.Vision.Model.Messaging;
using Zenmetix.Vision.Model.Models;
using Zenmetix.Vision.Model.Persistence;
using Zenmetix.Vision.Model.Settings;

namespace Zenmetix.Vision.Tests;

/// <summary>
/// The app as the start program runs it (MauiProgram on the headless platform), once per test run,
/// with a server stand-in on a free port and an auto-start profile stored before the start.
/// </summary>
public sealed class TestApp
{
    /// <summary>
    /// Lazy keeps the start task, so StartAsync runs only once; if the start fails, every later Get
    /// returns the same faulted task.
    /// </summary>
    private static readonly Lazy<Task<TestApp>> Instance = new(StartAsync);

    private TestApp(HeadlessApp host, RunningVisuServer server, ConfigurationProfile autoStartProfile)
    {
        Host = host;
        Server = server;
        AutoStartProfile = autoStartProfile;
    }

    public HeadlessApp Host { get; }
    public RunningVisuServer Server { get; }
    public ConfigurationProfile AutoStartProfile { get; }
    public IServiceProvider Services => Host.Services;
    public Page FirstPage { get; private set; } = null!;
    public List<string> Toasts { get; } = [];

    public static Task<TestApp> Get() => Instance.Value;

    public T Get<T>() where T : notnull => Services.GetRequiredService<T>();

    /// <summary>The translated text the user sees for a key.</summary>
    public string Text(string key) => Get<ITranslationProvider>().GetValue(key);

    public static ConfigurationProfile LineProfile(string url, string name, string password = "op-1234")
    {
        var uri = new Uri(url);
        return new ConfigurationProfile
        {
            Name = name, MainServerHost = uri.Host, MainServerPort = uri.Port, MainServerTimeout = 2,
            DeviceName = "Line1", DeviceUsername = "operator", DevicePassword = password,
        };
    }

    /// <summary>Points the profile server environments of appsettings.json at the given server.</summary>
    public void UseProfileServer(string url)
    {
        var environments = Get<IOptions<AppSettings>>().Value.Environments;
        // The keys are copied to a list first, so the loop does not enumerate the collection it
        // writes to.
        foreach (var key in environments.Keys.ToList())
        {
            environments[key] = url;
        }
    }

    public Task OnUi(Func<Task> action) => Headless.RunOnUiThreadAsync(action);

    public Task OnUi(Action action) => Headless.RunOnUiThreadAsync(action);

    public Task<T> OnUi<T>(Func<T> func) => Headless.RunOnUiThreadAsync(func);

    public Task GoToAsync(string route) => OnUi(() => Shell.Current.GoToAsync(route));

    /// <summary>
    /// Checks every 50 ms. The deadline is tested only after a failed check, and the timeout
    /// message names what was awaited.
    /// </summary>
    public static async Task Until(Func<bool> condition, string what, int seconds = 30)
    {
        var end = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            if (DateTime.UtcNow > end)
            {
                throw new TimeoutException("Waited in vain for " + what);
            }

            await Task.Delay(50);
        }
    }

    private static async Task<TestApp> StartAsync()
    {
        // The platform is installed first, so the SQLite context and settings store built below
        // work in this run's data folder.
        TestPlatform.EnsureInstalled();
        HeadlessDialogs.ReadStandardInput = false;
        var server = await VisuServerHost.StartAsync("http://127.0.0.1:0");

        // The profile is stored before the app starts, so the app finds an auto-start profile on
        // its first launch.
        var provider = new ConfigurationProfileProvider(new SqliteDataContext(), new ApplicationSettingsStore(),
            new MessageHub(), NullLogger<ConfigurationProfileProvider>.Instance);
        var profile = LineProfile(server.Url, "Auto start line");
        await provider.RegisterNewProfileAsync(profile);
        provider.SetAutoStartProfile(profile, true);

        var host = await HeadlessApp.StartAsync(MauiProgram.CreateMauiApp);
        var app = new TestApp(host, server, profile) { FirstPage = host.ShownPages[0] };
        app.UseProfileServer(server.Url);
        // Each popup pushed through Mopups appends the texts of all its labels. ToastShown takes
        // the same lock, so a read never overlaps an append.
        MopupService.Instance.Pushed += (_, e) =>
        {
            lock (app.Toasts)
            {
                app.Toasts.AddRange(e.Page.GetVisualTreeDescendants().OfType<Label>().Select(label => label.Text));
            }
        };
        return app;
    }

    public bool ToastShown(string text)
    {
        lock (Toasts)
        {
            return Toasts.Contains(text);
        }
    }
}
