// Stand-in for MAUI Essentials' Launcher on the Windows platform host, for running the app headless:
// instead of opening an app or file it prints what would be opened and reports success.
using System.Diagnostics;

namespace HeadlessPlatform;

public sealed class HeadlessLauncher : ILauncher
{
    public Task<bool> CanOpenAsync(Uri uri)
    {
        Print($"[headless] can open uri: {uri}");
        return Task.FromResult(true);
    }

    public Task<bool> OpenAsync(Uri uri)
    {
        Print($"[headless] open uri: {uri}");
        return Task.FromResult(true);
    }

    public Task<bool> TryOpenAsync(Uri uri) => OpenAsync(uri);

    public Task<bool> OpenAsync(OpenFileRequest request)
    {
        Print($"[headless] open file: title={request.Title} file={request.File?.FullPath}");
        return Task.FromResult(true);
    }

    static void Print(string line)
    {
        Console.WriteLine(line);
        Trace.WriteLine(line);
    }
}
