// Stand-in for the Windows start program (the WinUI application's launch), for running the app
// headless: installs the Essentials, starts the UI thread, builds the app with its own
// MauiProgram.CreateMauiApp() on that thread, creates the application and its window, prints the
// window title and each page the shell shows, and runs until standard input closes or Ctrl+C.
// Lines typed on standard input answer the app's dialogs. A link given as the first argument is
// delivered to the app as an app link, as the platform does when the app is opened with a link.
using HeadlessPlatform;

Headless.InstallEssentials(null, typeof(Zenmetix.Vision.MauiProgram).Assembly);
Headless.Start();
Console.WriteLine($"[headless] data folder: {Headless.DataFolder}");

var app = await HeadlessApp.StartAsync(Zenmetix.Vision.MauiProgram.CreateMauiApp);

await Headless.RunOnUiThreadAsync(() =>
{
    Console.WriteLine($"[headless] window title: {app.Window.Title}");
    app.Window.PropertyChanged += (_, e) =>
    {
        if (e.PropertyName == nameof(Window.Title))
            Console.WriteLine($"[headless] window title: {app.Window.Title}");
    };
    foreach (var page in app.ShownPages)
        PrintPage(page);
    app.PageShown += PrintPage;
    if (args.Length > 0 && Uri.TryCreate(args[0], UriKind.Absolute, out var link))
        ((Application)app.Application).SendOnAppLinkRequestReceived(link);
});

var stop = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
Console.CancelKeyPress += (_, e) =>
{
    e.Cancel = true;
    stop.TrySetResult();
};
await Task.WhenAny(HeadlessDialogs.StandardInputClosed, stop.Task);

Console.WriteLine("[headless] closing");
await app.ShutdownAsync();
Headless.Shutdown();

// Printed once the navigation that shows the page has finished, so the route is the new one.
void PrintPage(Page page) => Headless.Dispatcher.Dispatch(() =>
{
    var location = (app.Window.Page as Shell)?.CurrentState?.Location?.OriginalString;
    Console.WriteLine($"[headless] page: {location} ({page.GetType().FullName})");
});
