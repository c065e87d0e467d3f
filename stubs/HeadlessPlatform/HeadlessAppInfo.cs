// Stand-in for MAUI Essentials' AppInfo on the Windows platform host, for running the app headless.
// Name, package name and version come from the app assembly, as for an unpackaged Windows app.
using System.Globalization;
using System.Reflection;

namespace HeadlessPlatform;

public sealed class HeadlessAppInfo : IAppInfo
{
    public HeadlessAppInfo(Assembly appAssembly)
    {
        var name = appAssembly.GetName();
        Name = name.Name ?? string.Empty;
        PackageName = Name;
        Version = name.Version ?? new Version(1, 0, 0, 0);
    }

    public string PackageName { get; }

    public string Name { get; }

    public Version Version { get; }

    /// <summary>Major.Minor.Build, e.g. "1.2.3".</summary>
    public string VersionString => Version.ToString(Version.Build >= 0 ? 3 : 2);

    /// <summary>The build number (third part of the version).</summary>
    public string BuildString => Math.Max(Version.Build, 0).ToString(CultureInfo.InvariantCulture);

    public AppTheme RequestedTheme => AppTheme.Light;

    public AppPackagingModel PackagingModel => AppPackagingModel.Unpackaged;

    public LayoutDirection RequestedLayoutDirection => LayoutDirection.LeftToRight;

    public void ShowSettingsUI() { }
}
