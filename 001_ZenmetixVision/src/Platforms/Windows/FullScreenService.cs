using Microsoft.UI.Windowing;
using Zenmetix.Vision.Model.Services;

namespace Zenmetix.Vision.Platforms.Windows;

/// <summary>
/// Full screen of the app's window through its AppWindow presenter: FullScreen to enter,
/// Overlapped to leave. IsFullScreen reads the presenter kind, so a window that is not there yet
/// reports false.
/// </summary>
public class FullScreenService : IFullScreenService
{
    public bool IsFullScreen => GetAppWindow()?.Presenter.Kind == AppWindowPresenterKind.FullScreen;

    public void EnterFullScreen()
    {
        var appWindow = GetAppWindow();
        if (appWindow is not null && appWindow.Presenter.Kind != AppWindowPresenterKind.FullScreen)
        {
            appWindow.SetPresenter(AppWindowPresenterKind.FullScreen);
        }
    }

    public void ExitFullScreen()
    {
        var appWindow = GetAppWindow();
        if (appWindow is not null && appWindow.Presenter.Kind == AppWindowPresenterKind.FullScreen)
        {
            appWindow.SetPresenter(AppWindowPresenterKind.Overlapped);
        }
    }

    private static AppWindow? GetAppWindow() =>
        (Microsoft.Maui.Controls.Application.Current?.Windows.FirstOrDefault()?.Handler?.PlatformView
            as Microsoft.UI.Xaml.Window)?.AppWindow;
}
