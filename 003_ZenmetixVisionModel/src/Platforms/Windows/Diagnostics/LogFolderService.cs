/*
 * Opens Windows Explorer on a log folder, creating the folder first. When a file path is supplied,
 * Explorer's /select switch highlights that file.
 */
using System.Diagnostics;
using Zenmetix.Vision.Model.Services;

namespace Zenmetix.Vision.Model.Platforms.Windows.Diagnostics;

public class LogFolderService : ILogFolderService
{
    public void Reveal(string folderPath, string? filePath)
    {
        Directory.CreateDirectory(folderPath);

        var arguments = filePath is null
            ? $"\"{folderPath}\""
            : $"/select,\"{filePath}\"";

        Process.Start(new ProcessStartInfo("explorer.exe", arguments) { UseShellExecute = true });
    }
}
