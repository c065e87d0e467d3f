/*
 * Immutable description of a web view to open: its window identifier, URL and optional caption.
 */
using Zenmetix.Vision.Model.Constants;
using Zenmetix.Vision.Model.Models;

namespace Zenmetix.Vision.Model.Web
{
  public class WebViewPayload
  {
    public WebViewPayload(VisualisationWindowIdentifier identifier, string url, string caption = null, ConnectionStatus? connectionStatus = null)
    {
      Identifier = identifier;
      Url = url;
      Caption = caption;
      ConnectionStatus = connectionStatus;
    }

    public VisualisationWindowIdentifier Identifier { get; }

    public string Url { get; }

    public string Caption { get; }

    /// <summary>
    /// The only settable property, so a connection status can be attached after construction.
    /// </summary>
    public ConnectionStatus? ConnectionStatus { get; set; }
  }
}
