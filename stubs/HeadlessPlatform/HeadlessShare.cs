// Stand-in for MAUI Essentials' Share on the Windows platform host, for running the app headless:
// instead of opening the share UI it prints what would be shared.
using System.Diagnostics;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace HeadlessPlatform;

public sealed class HeadlessShare : IShare
{
    public Task RequestAsync(ShareTextRequest request)
    {
        Print($"[headless] share text: title={request.Title} subject={request.Subject} text={request.Text} uri={request.Uri}");
        return Task.CompletedTask;
    }

    public Task RequestAsync(ShareFileRequest request)
    {
        Print($"[headless] share file: title={request.Title} file={request.File?.FullPath}");
        return Task.CompletedTask;
    }

    public Task RequestAsync(ShareMultipleFilesRequest request)
    {
        var files = string.Join(", ", request.Files?.Select(f => f.FullPath) ?? []);
        Print($"[headless] share files: title={request.Title} files={files}");
        return Task.CompletedTask;
    }

    static void Print(string line)
    {
        Console.WriteLine(line);
        Trace.WriteLine(line);
    }
}
