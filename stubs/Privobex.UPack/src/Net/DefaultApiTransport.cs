// Stands in for Privobex.UPack.Net.DefaultApiTransport from the maker's UPack library: the HTTP
// settings a feed client sends its requests with.
namespace Privobex.UPack.Net;

public class DefaultApiTransport
{
    public string? UserAgent { get; set; }
    /// <summary>
    /// When set, makes the client for the feed at the given address instead of a new one with the
    /// user agent.
    /// </summary>
    public Func<Uri, HttpClient>? HttpClientFactory { get; set; }

    internal HttpClient CreateHttpClient(Uri feedUri)
    {
        if (this.HttpClientFactory != null)
            return this.HttpClientFactory(feedUri);

        var client = new HttpClient();
        if (!string.IsNullOrEmpty(this.UserAgent))
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", this.UserAgent);

        return client;
    }
}
