// Stand-in for MAUI Essentials' Share on the Windows platform host, for running the app headless:
// instead of opening the share UI it prints what would be shared and keeps the requests for tests.
using System.Diagnostics;
using Microsoft.Maui.ApplicationModel.DataTransfer;

namespace HeadlessPlatform;

public sealed class HeadlessShare : IShare
{
    readonly List<ShareRequestBase> _requests = new();

    /// <summary>Every share request so far, in order (text, file or files request).</summary>
    public IReadOnlyList<ShareRequestBase> Requests
    {
        get { lock (_requests) return _requests.ToList(); }
    }

    public Task RequestAsync(ShareTextRequest request)
    {
        Record(request);
        Print($"[headless] share text: title={request.Title} subject={request.Subject} text={request.Text} uri={request.Uri}");
        return Task.CompletedTask;
    }

    public Task RequestAsync(ShareFileRequest request)
    {
        Record(request);
        Print($"[headless] share file: title={request.Title} file={request.File?.FullPath}");
        return Task.CompletedTask;
    }

    public Task RequestAsync(ShareMultipleFilesRequest request)
    {
        Record(request);
        var files = string.Join(", ", request.Files?.Select(f => f.FullPath) ?? []);
        Print($"[headless] share files: title={request.Title} files={files}");
        return Task.CompletedTask;
    }

    void Record(ShareRequestBase request)
    {
        lock (_requests)
            _requests.Add(request);
    }

    static void Print(string line)
    {
        Console.WriteLine(line);
        Trace.WriteLine(line);
    }
}
