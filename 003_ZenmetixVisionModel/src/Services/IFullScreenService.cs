/*
 * Enters or leaves full screen and reports whether it is active.
 */
namespace Zenmetix.Vision.Model.Services;

public interface IFullScreenService
{
    bool IsFullScreen { get; }

    void EnterFullScreen();

    void ExitFullScreen();
}
