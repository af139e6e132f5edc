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
    /// The port the URL names, else the scheme's default port.
    /// </summary>
    public int Port => PortRegex().Match(this.Url) is { Success: true } match ? int.Parse(match.Groups[1].Value) : this.IsHttps ? 443 : 80;

    [GeneratedRegex(@"^\w+://(?:\[[^\]]*\]|[^:/]*):(\d+)")]
    private static partial Regex PortRegex();

    /// <summary>
    /// Matches scheme and host, e.g. "https://*:8625/" gives https and *.
    /// </summary>
    [GeneratedRegex(@"^(\w+)://(\[[^\]]*\]|[^:/]*)")]
    private static partial Regex UrlRegex();
}
