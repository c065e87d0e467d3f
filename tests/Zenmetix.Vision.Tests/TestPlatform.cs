using HeadlessPlatform;

namespace Zenmetix.Vision.Tests;

/// <summary>
/// Installs the headless Essentials once per test run, in a fresh data folder.
/// </summary>
public static class TestPlatform
{
    private static readonly Lazy<string> DataFolder = new(() =>
    {
        var folder = Path.Combine(Path.GetTempPath(), "zenmetix-vision-tests-" + Guid.NewGuid().ToString("N"));
        Headless.InstallEssentials(folder, typeof(Model.Models.ConfigurationProfile).Assembly);
        Headless.Start();
        return folder;
    });

    public static string EnsureInstalled() => DataFolder.Value;
}
