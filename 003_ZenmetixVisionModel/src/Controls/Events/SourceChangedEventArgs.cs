namespace Zenmetix.Vision.Model.Controls.Events;

/// <summary>
/// An event args class containing the actual source changed parameters.
/// </summary>
public class SourceChangedEventArgs : EventArgs
{
    /// <summary>
    /// Construct a new event.
    /// </summary>
    /// <param name="source"></param>
    public SourceChangedEventArgs(WebViewSource? source)
    {
        // Null is passed on when the source was cleared, as Refresh does briefly.
        Source = source;
    }

    /// <summary>
    /// Get the source.
    /// </summary>
    public WebViewSource? Source { get; private set; }
}
