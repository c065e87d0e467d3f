/*
 * Returns the given window unchanged so that calls can be chained.
 */
namespace Zenmetix.Vision.Model.Extensions;

public static class WindowExtensions
{
    public static Window TrackAppForeground(this Window window)
    {
        return window;
    }
}
