using System;

namespace Zenmetix.Vision.Model.Web
{
  // Decides whether the shared fit script should be injected for a given URL.
  // Only http(s) pages other than the login, client list and logout pages receive it.
  public static class VisuFitTargeting
  {
    private static readonly string[] NonVisualisationPages =
    {
      "login.html",
      "clients.html",
      "stop_reason=LogoutByUser"
    };

    public static bool ShouldInject(string url)
    {
      if (string.IsNullOrEmpty(url))
      {
        return false;
      }

      if (!Uri.TryCreate(url, UriKind.Absolute, out var uri))
      {
        return false;
      }

      var isHttp = uri.Scheme == "http" || uri.Scheme == "https";
      if (!isHttp)
      {
        return false;
      }

      foreach (var nonVisualisationPage in NonVisualisationPages)
      {
        // Substring match over the whole URL, query included. A link carrying "login.html"
        // anywhere also gets no script.
        if (url.Contains(nonVisualisationPage, StringComparison.OrdinalIgnoreCase))
        {
          return false;
        }
      }

      return true;
    }
  }
}
