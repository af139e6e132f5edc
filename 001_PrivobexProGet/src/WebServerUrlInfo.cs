using System.Text.RegularExpressions;

#nullable enable

namespace Privobex.ProGet;

/// <summary>
/// One web server URL split into its parts; "*" as host name means any host.
/// </summary>
public sealed partial record WebServerUrlInfo(string Url, bool IsHttps, string HostName)
{
    public static WebServerUrlInfo Parse(string url)
    {
        var match = UrlRegex().Match(url);
        return new WebServerUrlInfo(
            url,
            match.Groups[1].Value.Equals("https", StringComparison.OrdinalIgnoreCase),
            match.Groups[2].Value
        );
    }

    /// <summary>
    /// Matches scheme and host, e.g. "https://*:8625/" gives https and *.
    /// </summary>
    [GeneratedRegex(@"^(\w+)://(\[[^\]]*\]|[^:/]*)")]
    private static partial Regex UrlRegex();
}
