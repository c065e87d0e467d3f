/*
 * Immutable message carrying the identifier of a visualisation window, which its constructor sets
 * once.
 */
using Zenmetix.Vision.Model.Constants;

namespace Zenmetix.Vision.Model.Messaging.Messages;

public class VisualizationWindowClosedMessage
{
    public VisualisationWindowIdentifier Identifier { get; }

    public VisualizationWindowClosedMessage(VisualisationWindowIdentifier identifier)
    {
        Identifier = identifier;
    }
}
