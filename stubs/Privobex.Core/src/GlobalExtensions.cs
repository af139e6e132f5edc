// Stands in for Privobex.GlobalExtensions from the maker's core library: the cancellable forms of
// HttpWebRequest.GetResponseAsync and GetRequestStreamAsync, and reading a compressed response body.
using System.IO.Compression;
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

    /// <summary>
    /// The response body, decompressed when its Content-Encoding is br, gzip or deflate.
    /// </summary>
    public static async Task<Stream> GetPossiblyCompressedStreamAsync(this HttpResponseMessage response, CancellationToken cancellationToken)
    {
        var stream = await response.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        return response.Content.Headers.ContentEncoding.LastOrDefault()?.ToLowerInvariant() switch
        {
            "br" => new BrotliStream(stream, CompressionMode.Decompress),
            "gzip" => new GZipStream(stream, CompressionMode.Decompress),
            "deflate" => new DeflateStream(stream, CompressionMode.Decompress),
            _ => stream
        };
    }
}
