// Stands in for Privobex.GlobalExtensions from the maker's core library: the cancellable forms of
// HttpWebRequest.GetResponseAsync and GetRequestStreamAsync.
using System.Net;

namespace Privobex;

public static class GlobalExtensions
{
    /// <summary>
    /// Gets the response; cancelling aborts the request.
    /// </summary>
    public static async Task<HttpWebResponse> GetResponseAsync(this HttpWebRequest request, CancellationToken cancellationToken)
    {
        using var registration = cancellationToken.Register(request.Abort);
        return (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false);
    }

    /// <summary>
    /// Gets the request body stream; cancelling aborts the request.
    /// </summary>
    public static async Task<Stream> GetRequestStreamAsync(this HttpWebRequest request, CancellationToken cancellationToken)
    {
        using var registration = cancellationToken.Register(request.Abort);
        return await request.GetRequestStreamAsync().ConfigureAwait(false);
    }
}
