/*
 * Immutable message pairing a visualisation window identifier with a URL string, both fixed when
 * constructed.
 */
using Zenmetix.Vision.Model.Constants;

namespace Zenmetix.Vision.Model.Messaging.Messages;

public class VisualisationLoadedMessage
{
    public VisualisationWindowIdentifier Identifier { get; }
    public string Url { get; }

    public VisualisationLoadedMessage(VisualisationWindowIdentifier identifier, string url)
    {
        Identifier = identifier;
        Url = url;
    }
}
