/*
 * Sets the global Serilog logger to write Information and above to a file in the app data Logs
 * folder. It rolls to a new file at 5,000,000 bytes, keeps 20 files, and flushes every second. On
 * process exit, buffered entries are flushed.
 */
using Serilog;
using Serilog.Events;

namespace Zenmetix.Vision.Model.Logging;

public static class AppLogging
{
    const long FileSizeLimitBytes = 5_000_000;

    const int RetainedFileCount = 20;

    const string OutputTemplate = "{Timestamp:yyyy-MM-dd HH:mm:ss} [{Level:u3}] {Message:l}{NewLine}{Exception}";

    public static string LogDirectory => Path.Combine(FileSystem.AppDataDirectory, "Logs");

    public static void Initialize(string logFileName)
    {
        // Shared mode lets several processes append to the same file.
        Log.Logger = new LoggerConfiguration()
            .MinimumLevel.Information()
            .WriteTo.File(
                Path.Combine(LogDirectory, logFileName),
                outputTemplate: OutputTemplate,
                fileSizeLimitBytes: FileSizeLimitBytes,
                shared: true,
                flushToDiskInterval: TimeSpan.FromSeconds(1),
                rollOnFileSizeLimit: true,
                retainedFileCountLimit: RetainedFileCount)
            .CreateLogger();

        AppDomain.CurrentDomain.ProcessExit += (_, _) => Log.CloseAndFlush();
    }
}
