/*
 * Message carrying the identifier of one visualisation window, kept in ViewPage and read-only
 * after construction.
 */
using Zenmetix.Vision.Model.Constants;

namespace Zenmetix.Vision.Model.Messaging.Messages;

public class OpenVisualisationWindowMessage
{
    public VisualisationWindowIdentifier ViewPage { get; }

    public OpenVisualisationWindowMessage(VisualisationWindowIdentifier viewName)
    {
        ViewPage = viewName;
    }
}
