// Stand-in for MAUI Essentials' FileSystem on the Windows platform host, for running the app headless.
// App data and cache folders live under one data folder; app package files are read from the
// app's base directory, as for an unpackaged Windows app.
namespace HeadlessPlatform;

public sealed class HeadlessFileSystem : IFileSystem
{
    public HeadlessFileSystem(string dataFolder)
    {
        AppDataDirectory = Path.Combine(dataFolder, "Data");
        CacheDirectory = Path.Combine(dataFolder, "Cache");
        Directory.CreateDirectory(AppDataDirectory);
        Directory.CreateDirectory(CacheDirectory);
    }

    public string AppDataDirectory { get; }

    public string CacheDirectory { get; }

    public Task<Stream> OpenAppPackageFileAsync(string filename) =>
        Task.FromResult<Stream>(File.OpenRead(PackagePath(filename)));

    public Task<bool> AppPackageFileExistsAsync(string filename) =>
        Task.FromResult(File.Exists(PackagePath(filename)));

    static string PackagePath(string filename)
    {
        ArgumentNullException.ThrowIfNull(filename);
        var relative = filename.Replace('\\', Path.DirectorySeparatorChar).Replace('/', Path.DirectorySeparatorChar);
        return Path.Combine(AppContext.BaseDirectory, relative);
    }
}
