// Stand-in for Privobex.SDK from the maker's core library: the running product's name, version and
// public URL, and HTTP clients that identify the product.
namespace Privobex;

public static class SDK
{
    public static string ProductName => PrivobexLib.ApplicationName;
    public static Version ProductVersion => PrivobexLib.ApplicationVersion;
    /// <summary>
    /// The product's public base URL, when the application has set one.
    /// </summary>
    public static string? BaseUrl { get; set; }

    public static HttpClient CreateHttpClient()
    {
        var client = new HttpClient();
        client.DefaultRequestHeaders.UserAgent.ParseAdd($"{ProductName.Replace(' ', '-')}/{ProductVersion}");
        return client;
    }
}
