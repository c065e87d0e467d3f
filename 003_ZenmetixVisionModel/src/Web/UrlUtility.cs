/*
 * String helpers for URL handling: reading query parameters, comparing URLs and filtering out
 * about: pages.
 */
using System;
using System.Web;

namespace Zenmetix.Vision.Model.Web
{
  public static class UrlUtility
  {
    /// <summary>
    /// A missing parameter gives an empty string instead of null.
    /// </summary>
    public static string GetQueryParameterValue(Uri uri, string parameter) =>
      HttpUtility.ParseQueryString(uri.Query)[parameter] ?? string.Empty;

    public static bool IsSameUrl(string first, string second)
    {
      if (string.IsNullOrEmpty(first) || string.IsNullOrEmpty(second))
      {
        return false;
      }

      if (string.Equals(first, second, StringComparison.OrdinalIgnoreCase))
      {
        return true;
      }

      return Uri.TryCreate(first, UriKind.Absolute, out var firstUri) && Uri.TryCreate(second, UriKind.Absolute, out var secondUri) &&
        string.Equals(firstUri.AbsoluteUri, secondUri.AbsoluteUri, StringComparison.OrdinalIgnoreCase);
    }

    public static bool IsRealPage(string url) =>
      !string.IsNullOrEmpty(url) && !url.StartsWith("about:", StringComparison.OrdinalIgnoreCase);
  }
}
