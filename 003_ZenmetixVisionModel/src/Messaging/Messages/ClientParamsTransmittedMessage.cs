/*
 * Immutable message carrying a viewport width and height, each fixed once through the primary
 * constructor.
 */
namespace Zenmetix.Vision.Model.Messaging.Messages;

public class ClientParamsTransmittedMessage(int viewPortWidth, int viewPortHeight)
{
    public int ViewPortWidth { get; } = viewPortWidth;

    public int ViewPortHeight { get; } = viewPortHeight;
}
