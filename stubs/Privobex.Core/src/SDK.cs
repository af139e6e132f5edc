// Stand-in for the maker's Privobex.SDK: what the running product says about itself (name,
// version, public base URL) and the HTTP client it uses for outgoing requests.
namespace Privobex;

public static class SDK
{
    public static string ProductName => PrivobexLib.ApplicationName;
    public static Version ProductVersion => PrivobexLib.ApplicationVersion;
    private static string? baseUrl;

    /// <summary>
    /// The product's public URL, set by the host; while it is not, the root URL of the request
    /// being served (null outside a request).
    /// </summary>
    public static string? BaseUrl
    {
        get => baseUrl ?? RequestBaseUrl?.Invoke();
        set => baseUrl = value;
    }

    /// <summary>
    /// The root URL of the request being served, or null outside one; given by the web stand-in.
    /// </summary>
    public static Func<string?>? RequestBaseUrl { get; set; }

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
