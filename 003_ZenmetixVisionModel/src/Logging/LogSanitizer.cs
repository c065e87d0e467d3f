/*
 * Masks the values of the listed secret query parameters in a URL before logging, ignoring case,
 * so "?Token=abc&x=1" becomes "?Token=***&x=1"; null or empty gives an empty string.
 */
using System.Text.RegularExpressions;

namespace Zenmetix.Vision.Model.Logging;

public static partial class LogSanitizer
{
    const string Mask = "***";

    const string SensitiveParameterPattern = @"(?<parameter>[?&](?:sesstok|accessKey|password|pwd|token))=[^&#\s]*";

    [GeneratedRegex(SensitiveParameterPattern, RegexOptions.IgnoreCase)]
    private static partial Regex SensitiveParameters();

    public static string Url(string? url)
    {
        return string.IsNullOrEmpty(url)
            ? string.Empty
            : SensitiveParameters().Replace(url, $"${{parameter}}={Mask}");
    }
}
