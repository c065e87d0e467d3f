// Stand-in for the Windows platform host and MAUI Essentials, for running the app headless:
// installs working Essentials (Preferences, FileSystem, AppInfo, DeviceInfo, DeviceDisplay, Share,
// Launcher) and runs one UI thread with a dispatcher that MAUI and MainThread use.
using System.Reflection;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Maui.ApplicationModel.DataTransfer;
using Microsoft.Maui.Dispatching;

namespace HeadlessPlatform;

public static class Headless
{
    /// <summary>Environment variable naming the data folder.</summary>
    public const string DataFolderVariable = "ZENMETIX_VISION_DATA";

    static readonly object Lock = new();
    static HeadlessDispatcher? _dispatcher;
    static Assembly? _appAssembly;

    /// <summary>The data folder in use (null before <see cref="InstallEssentials"/>).</summary>
    public static string? DataFolder { get; private set; }

    public static HeadlessPreferences? Preferences { get; private set; }
    public static HeadlessFileSystem? FileSystem { get; private set; }
    public static HeadlessAppInfo? AppInfo { get; private set; }
    public static HeadlessDeviceInfo? DeviceInfo { get; private set; }
    public static HeadlessDeviceDisplay? DeviceDisplay { get; private set; }
    public static HeadlessShare? Share { get; private set; }
    public static HeadlessLauncher? Launcher { get; private set; }

    /// <summary>The UI thread's dispatcher (starts the UI thread if needed).</summary>
    public static IDispatcher Dispatcher => StartDispatcher();

    /// <summary>
    /// Creates the Essentials stand-ins and installs them as MAUI's static defaults. The data folder is
    /// <paramref name="dataFolder"/>, else $ZENMETIX_VISION_DATA, else ~/.local/share/Zenmetix.Vision;
    /// the app assembly is <paramref name="appAssembly"/>, else the entry assembly. Calling again with
    /// no arguments, or the same ones, changes nothing; other arguments install new instances.
    /// </summary>
    public static void InstallEssentials(string? dataFolder = null, Assembly? appAssembly = null)
    {
        lock (Lock)
        {
            if (DataFolder is not null
                && (dataFolder is null || Path.GetFullPath(dataFolder) == DataFolder)
                && (appAssembly is null || appAssembly == _appAssembly))
                return;

            var folder = Path.GetFullPath(dataFolder ?? DataFolder ?? DefaultDataFolder());
            var assembly = appAssembly ?? _appAssembly ?? Assembly.GetEntryAssembly() ?? typeof(Headless).Assembly;
            Directory.CreateDirectory(folder);

            DataFolder = folder;
            _appAssembly = assembly;
            Preferences = new HeadlessPreferences(Path.Combine(folder, "preferences.json"));
            FileSystem = new HeadlessFileSystem(folder);
            AppInfo = new HeadlessAppInfo(assembly);
            DeviceInfo = new HeadlessDeviceInfo();
            DeviceDisplay = new HeadlessDeviceDisplay();
            Share = new HeadlessShare();
            Launcher = new HeadlessLauncher();

            // The setters are internal to MAUI Essentials.
            CallInternal(typeof(Microsoft.Maui.Storage.Preferences), "SetDefault", Preferences);
            CallInternal(typeof(Microsoft.Maui.Storage.FileSystem), "SetCurrent", FileSystem);
            CallInternal(typeof(Microsoft.Maui.ApplicationModel.AppInfo), "SetCurrent", AppInfo);
            CallInternal(typeof(Microsoft.Maui.Devices.DeviceInfo), "SetCurrent", DeviceInfo);
            CallInternal(typeof(Microsoft.Maui.Devices.DeviceDisplay), "SetCurrent", DeviceDisplay);
            CallInternal(typeof(Microsoft.Maui.ApplicationModel.DataTransfer.Share), "SetDefault", Share);
            CallInternal(typeof(Microsoft.Maui.ApplicationModel.Launcher), "SetDefault", Launcher);
        }
    }

    /// <summary>
    /// Registers the Essentials stand-ins (installing them first if needed) and the UI dispatcher
    /// (starting the UI thread if needed) on the builder, so Build() keeps them and ties MainThread
    /// to the UI thread even when it runs on another thread.
    /// </summary>
    public static MauiAppBuilder UseHeadlessEssentials(this MauiAppBuilder builder)
    {
        InstallEssentials();
        var dispatcher = StartDispatcher();
        var services = builder.Services;
        services.AddSingleton<IPreferences>(Preferences!);
        services.AddSingleton<IFileSystem>(FileSystem!);
        services.AddSingleton<IAppInfo>(AppInfo!);
        services.AddSingleton<IDeviceInfo>(DeviceInfo!);
        services.AddSingleton<IDeviceDisplay>(DeviceDisplay!);
        services.AddSingleton<IShare>(Share!);
        services.AddSingleton<ILauncher>(Launcher!);
        services.AddSingleton<IDispatcherProvider>(dispatcher);
        services.AddKeyedSingleton<IDispatcher>(typeof(IApplication), dispatcher);
        return builder;
    }

    /// <summary>
    /// Starts the UI thread (if not running) and makes it MAUI's dispatcher and MainThread.
    /// </summary>
    public static void Start() => StartDispatcher();

    static HeadlessDispatcher StartDispatcher()
    {
        lock (Lock)
        {
            if (_dispatcher is { IsRunning: true })
                return _dispatcher;

            var dispatcher = new HeadlessDispatcher();
            _dispatcher = dispatcher;
            DispatcherProvider.SetCurrent(dispatcher);
            CallInternal(typeof(MainThread), "SetCustomImplementation",
                (Func<bool>)(() => dispatcher.IsUiThread),
                (Action<Action>)(action => dispatcher.Dispatch(action)));
            return dispatcher;
        }
    }

    /// <summary>Stops the UI thread after the actions already queued have run.</summary>
    public static void Shutdown()
    {
        HeadlessDispatcher? dispatcher;
        lock (Lock)
            dispatcher = _dispatcher;
        dispatcher?.Shutdown();
    }

    public static Task RunOnUiThreadAsync(Action action) =>
        RunOnUiThreadAsync<object?>(() => { action(); return Task.FromResult<object?>(null); });

    public static Task<T> RunOnUiThreadAsync<T>(Func<T> func) =>
        RunOnUiThreadAsync(() => Task.FromResult(func()));

    public static Task RunOnUiThreadAsync(Func<Task> func) =>
        RunOnUiThreadAsync<object?>(async () => { await func(); return null; });

    /// <summary>Runs <paramref name="func"/> on the UI thread (starting it if needed); its awaits stay there.</summary>
    public static Task<T> RunOnUiThreadAsync<T>(Func<Task<T>> func)
    {
        var dispatcher = StartDispatcher();
        var result = new TaskCompletionSource<T>(TaskCreationOptions.RunContinuationsAsynchronously);
        async void Run()
        {
            try
            {
                result.TrySetResult(await func());
            }
            catch (OperationCanceledException e)
            {
                result.TrySetCanceled(e.CancellationToken);
            }
            catch (Exception e)
            {
                result.TrySetException(e);
            }
        }
        if (dispatcher.IsUiThread)
            Run();
        else if (!dispatcher.Dispatch(Run))
            result.TrySetException(new InvalidOperationException("The headless UI thread has been shut down."));
        return result.Task;
    }

    static string DefaultDataFolder()
    {
        var fromEnvironment = Environment.GetEnvironmentVariable(DataFolderVariable);
        if (!string.IsNullOrWhiteSpace(fromEnvironment))
            return fromEnvironment;
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".local", "share", "Zenmetix.Vision");
    }

    static void CallInternal(Type type, string name, params object[] arguments)
    {
        var method = type.GetMethods(BindingFlags.Static | BindingFlags.NonPublic)
            .SingleOrDefault(m => m.Name == name && m.GetParameters().Length == arguments.Length)
            ?? throw new MissingMethodException(type.FullName, name);
        method.Invoke(null, arguments);
    }
}
