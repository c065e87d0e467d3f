// Stand-in for the CameraScanner.Maui library: the handler of its views. There is no camera preview or
// overlay to draw here, so the platform view is an empty object of this library's own type (not `object`,
// so a host's factory hook for MAUI's own handlers does not apply to it).
using Microsoft.Maui.Handlers;

namespace CameraScanner.Maui;

internal sealed class StandInPlatformView
{
}

internal sealed class StandInViewHandler<TView> : ViewHandler<TView, StandInPlatformView>
    where TView : class, IView
{
    public StandInViewHandler()
        : base(ViewMapper, ViewCommandMapper)
    {
    }

    protected override StandInPlatformView CreatePlatformView() => new();
}
