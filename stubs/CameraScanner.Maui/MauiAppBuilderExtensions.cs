// Stand-in for the CameraScanner.Maui library: the app-builder hook MauiProgram calls.
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace CameraScanner.Maui;

public static class MauiAppBuilderExtensions
{
    /// <summary>
    /// Registers <see cref="ICameraPermissions"/> (a singleton that grants, see GrantedCameraPermissions)
    /// and minimal handlers for <see cref="CameraView"/> and <see cref="Controls.QRCodeOverlay"/>, so a
    /// host that gives every view of a page a handler can realize them. The views do their work without
    /// any handler.
    /// </summary>
    public static MauiAppBuilder UseCameraScanner(this MauiAppBuilder builder)
    {
        ArgumentNullException.ThrowIfNull(builder);
        builder.Services.TryAddSingleton<ICameraPermissions, GrantedCameraPermissions>();
        builder.ConfigureMauiHandlers(handlers =>
        {
            handlers.AddHandler<CameraView, StandInViewHandler<CameraView>>();
            handlers.AddHandler<Controls.QRCodeOverlay, StandInViewHandler<Controls.QRCodeOverlay>>();
        });
        return builder;
    }
}
