// Stands in for Privobex.UPack.Net.DefaultApiTransport from the maker's UPack library: the HTTP
// settings a feed client sends its requests with.
namespace Privobex.UPack.Net;

public class DefaultApiTransport
{
    public string? UserAgent { get; set; }

    internal HttpClient CreateHttpClient()
    {
        var client = new HttpClient();
        if (!string.IsNullOrEmpty(this.UserAgent))
            client.DefaultRequestHeaders.TryAddWithoutValidation("User-Agent", this.UserAgent);

        return client;
    }
}
