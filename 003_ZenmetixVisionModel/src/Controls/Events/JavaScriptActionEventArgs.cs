using Zenmetix.Vision.Model.Web;

namespace Zenmetix.Vision.Model.Controls.Events;

/// <summary>
/// An event args class containing the actual javascript action parameters.
/// </summary>
public class JavaScriptActionEventArgs : EventArgs
{
    /// <summary>
    /// Construct a new event.
    /// </summary>
    /// <param name="payload"></param>
    public JavaScriptActionEventArgs(WebViewPayload payload)
    {
        // Null is accepted and stored as given.
        Payload = payload;
    }

    /// <summary>
    /// Get the payload of the javascript action.
    /// </summary>
    public WebViewPayload Payload { get; private set; }
}
