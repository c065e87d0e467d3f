// Stand-in for MAUI Essentials' DeviceInfo on the Windows platform host, for running the app headless:
// the device is a physical Windows desktop.
using System.Runtime.InteropServices;

namespace HeadlessPlatform;

public sealed class HeadlessDeviceInfo : IDeviceInfo
{
    public string Model => RuntimeInformation.OSDescription;

    public string Manufacturer => "Headless";

    public string Name => Environment.MachineName;

    public string VersionString => Environment.OSVersion.Version.ToString();

    public Version Version => Environment.OSVersion.Version;

    public DevicePlatform Platform => DevicePlatform.WinUI;

    public DeviceIdiom Idiom => DeviceIdiom.Desktop;

    public DeviceType DeviceType => DeviceType.Physical;
}
