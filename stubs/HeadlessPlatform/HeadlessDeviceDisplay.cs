// Stand-in for MAUI Essentials' DeviceDisplay on the Windows platform host, for running the app headless:
// one fixed 1920x1080 landscape display at density 1; KeepScreenOn is state only.
namespace HeadlessPlatform;

public sealed class HeadlessDeviceDisplay : IDeviceDisplay
{
    public bool KeepScreenOn { get; set; }

    public DisplayInfo MainDisplayInfo { get; } =
        new(1920, 1080, 1, DisplayOrientation.Landscape, DisplayRotation.Rotation0, 60);

    // The display never changes, so this is never raised.
    public event EventHandler<DisplayInfoChangedEventArgs>? MainDisplayInfoChanged;
}
