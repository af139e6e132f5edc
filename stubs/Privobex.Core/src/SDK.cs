// Stand-in for the maker's Privobex.SDK: what the running product says about itself (name,
// version, public base URL) and the HTTP client it uses for outgoing requests.
namespace Privobex;

public static class SDK
{
    public static string ProductName => PrivobexLib.ApplicationName;
    public static Version ProductVersion => PrivobexLib.ApplicationVersion;
    /// <summary>
    /// The product's public URL, set by the host; null until it is.
    /// </summary>
    public static string? BaseUrl { get; set; }

    /// <summary>
    /// A client that names the product in its User-Agent header and uses the default proxy.
    /// </summary>
    public static HttpClient CreateHttpClient()
    {
        var client = new HttpClient();
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"{ProductName.Replace(' ', '-')}/{ProductVersion}");
        return client;
    }
}
