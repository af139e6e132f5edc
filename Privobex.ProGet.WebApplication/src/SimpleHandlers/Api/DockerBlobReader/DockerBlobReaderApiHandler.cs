/*
 * Streams a stored Docker blob, found by the digest in the URL path, to a caller whose API key
 * allows the Docker blob reader API. The key comes from the API_Key query argument and is
 * unescaped and looked up. Its stored configuration is then deserialized and must have
 * AllowDockerBlobReaderApi set. Key checks run before the URL is parsed, so a bad key yields 403
 * even when the URL is malformed. Both the blob's database row and its content stream must exist:
 * the row supplies media type and size, and the stream supplies the bytes.
 */
using System.Text.RegularExpressions;
using Privobex.Diagnostics;
using Privobex.ProGet.ApiKeys;
using Privobex.ProGet.Feeds.Docker;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.DockerBlobReader;

[RegexUrl(Path, ".*")]
internal sealed class DockerBlobReaderApiHandler : SimpleAsyncHandler
{
    private const string Path = "/api/docker-blobs/download/";

    /// <summary>
    /// Trimming the slashes from Path gives "^/api/docker-blobs/download/(?&lt;1&gt;[^/]+)/?$", so
    /// exactly one non-empty segment, with an optional trailing slash, is captured;
    /// "/api/docker-blobs/download/sha256%3Aabc" yields "sha256%3Aabc".
    /// </summary>
    private static readonly LazyRegex UrlRegex = new(@"^/" + Path.TrimStart('/').TrimEnd('/') + @"/(?<1>[^/]+)/?$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled);

    protected override async Task ProcessRequestAsync(AhHttpContext context)
    {
        var apiKey = context.Request.QueryString["API_Key"];

        if (string.IsNullOrEmpty(apiKey))
            throw new HttpException(403, "An API key is required to download Docker blobs.");

        var (key, _) = await Data.DB.ApiKeys_GetApiKeyByKeyAsync(Uri.UnescapeDataString(apiKey));

        if (key == null)
            throw new HttpException(403, "The specified API key does not permit access to the Docker Blob Reader API.");

        ApiKey persistedApiKey;
        try
        {
            // A configuration that fails to deserialize, or that is not an ApiKey (the as-cast
            // then gives null), is answered with the same 403 as a missing key.
            persistedApiKey = Persistence.DeserializeFromPersistedObjectXml(key.ApiKey_Configuration) as ApiKey;
        }
        catch (Exception)
        {
            throw new HttpException(403, "The specified API key does not permit access to the Docker Blob Reader API.");
        }

        if (persistedApiKey is null or not { AllowDockerBlobReaderApi: true })
            throw new HttpException(403, "The specified API key does not permit access to the Docker Blob Reader API.");

        var m = UrlRegex.Match(context.Request.Url.AbsolutePath);
        if (!m.Success)
            throw new HttpException(400, "Invalid URL.");

        // The segment is unescaped here, so "sha256%3Aabc" becomes "sha256:abc" before the lookup
        // and before DockerDigest.Parse.
        var digest = Uri.UnescapeDataString(m.Groups[1].Value);

        if (string.IsNullOrWhiteSpace(digest))
            throw new HttpException(400, "Missing required \"digest\" argument.");

        // This database row is needed even though the content is opened separately, because it is
        // the source of the response's media type and length.
        var blob = await Data.DB.DockerBlobs_GetBlobAsync(digest);
        if (blob is null)
            throw new HttpException(404, "Blob not found.");

        using var blobStream = await DockerFeed.OpenBlobGlobalAsync(DockerDigest.Parse(digest));

        if (blobStream is null)
            throw new HttpException(404, "Blob not found.");

        // A blob row with no media type name falls back to the Docker gzip layer type.
        context.Response.ContentType = AH.CoalesceString(blob.MediaType_Name, "application/vnd.docker.image.rootfs.diff.tar.gzip");
        // Output is unbuffered and Content-Length is taken from the stored size rather than the
        // stream, so the bytes are copied straight to the client.
        context.Response.BufferOutput = false;
        context.Response.AppendHeader("Content-Length", blob.Blob_Size.ToString());

        await blobStream.CopyToAsync(context.Response.OutputStream);
    }
}
