/*
 * Exception raised when a URL cannot be turned into a WebViewPayload, with the standard three
 * constructors.
 */
using System;

namespace Zenmetix.Vision.Model.Web
{
  public class WebViewPayloadParseException : Exception
  {
    public WebViewPayloadParseException()
    {
    }

    public WebViewPayloadParseException(string message)
        : base(message)
    {
    }

    public WebViewPayloadParseException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
  }
}
