/*
 * Turns a URL into a WebViewPayload and throws WebViewPayloadParseException when the URL is not
 * absolute or lacks a required query parameter.
 */
using System;
using System.Web;
using Zenmetix.Vision.Model.Constants;

namespace Zenmetix.Vision.Model.Web
{
  public static class WebViewPayloadParser
  {
    public static WebViewPayload Parse(string url)
    {
      var processedUrl = url;
      if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
      {
        throw new WebViewPayloadParseException($"Could not parse URL [{url}].");
      }

      // For an nxaweb URL the target is the decoded url query parameter, but viewid and caption
      // are still read from the outer URI.
      if (uri.Scheme == "nxaweb")
      {
        processedUrl = UrlUtility.GetQueryParameterValue(uri, "url");
        if (string.IsNullOrEmpty(processedUrl))
        {
          throw new WebViewPayloadParseException(
            $"Can not open view since query parameter [url] is not present in URI [{uri}].");
        }
      }
      var viewId = UrlUtility.GetQueryParameterValue(uri, "viewid");
      if (string.IsNullOrEmpty(viewId))
      {
        throw new WebViewPayloadParseException(
          $"Can not open view since query parameter [viewid] is not present in URI [{uri}].");
      }

      var caption = UrlUtility.GetQueryParameterValue(uri, "caption");

      // A viewid that names no identifier leaves the enum's default value instead of failing.
      _ = Enum.TryParse(viewId, out VisualisationWindowIdentifier visualisationWindowIdentifier);

      return new WebViewPayload(visualisationWindowIdentifier, processedUrl, caption);
    }
  }
}
