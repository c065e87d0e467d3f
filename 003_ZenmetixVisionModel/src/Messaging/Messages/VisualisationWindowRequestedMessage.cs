/*
 * Immutable message wrapping the one WebViewPayload passed to its primary constructor.
 */
using Zenmetix.Vision.Model.Web;

namespace Zenmetix.Vision.Model.Messaging.Messages;

public class VisualisationWindowRequestedMessage(WebViewPayload payload)
{
    public WebViewPayload Payload { get; } = payload;
}
