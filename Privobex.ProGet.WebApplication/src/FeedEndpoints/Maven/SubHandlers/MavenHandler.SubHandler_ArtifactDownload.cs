/*
 * Serves GET and HEAD requests for a Maven artifact whose path resolves to a package URL; any
 * other method or path returns false without touching the response. After a FeedView privilege
 * check, the package is looked up. Its file is then streamed, or for a checksum path a plain-text
 * hex hash is written. A missing package, file or hash ends in an HTTP 404 exception.
 */
using Privobex.ProGet.Feeds.Maven2;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Maven.SubHandlers;

internal sealed class ArtifactDownloadHandler : MavenRequestSubHandler
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Maven2Feed feed, ParsedMavenPath parsedUrl)
    {
        switch (context.Request.HttpMethod)
        {
            // GET/HEAD: Looking for artifact
            case "GET" or "HEAD" when parsedUrl.TryGetPUrl(out var pUrl):
                apiContext.ValidatePrivileges(ProGetSecuredTask.FeedView, feed.FeedId);

                var pkg = await feed.GetPackageAsync(pUrl, true, context.CancellationToken);
                if (pkg is null)
                    throw new HttpException(404, "File could not be located.");

                if (parsedUrl.HashExtension is null)
                {
                    // The using declaration disposes the stream once transmission finishes, and
                    // the stored package size is passed along with the file name.
                    using var fs = await feed.DownloadPackageAsync(pkg, apiContext, default, null, context.CancellationToken) ?? throw new HttpException(404, "File not found on disk.");

                    await context.Response.TransmitStreamAsync(fs, pkg.FileName!, "application/octet-stream", pkg.Size);
                }
                else
                {
                    // Stored hash bytes are preferred. An unknown extension or an empty stored
                    // value falls through to asking the package's connector, which must be a
                    // Maven2Connector or the request ends in 404.
                    byte[]? hashBytes = parsedUrl.HashExtension switch
                    {
                        ".sha1" => pkg.SHA1,
                        ".md5" => pkg.MD5,
                        ".sha256" => pkg.SHA256,
                        ".sha512" => pkg.SHA512,
                        _ => null
                    };

                    string hashString;

                    if (hashBytes is not null && hashBytes.Length > 0)
                    {
                        hashString = new HexString(hashBytes).ToString()!;
                    }
                    else
                    {
                        var connector = pkg.Connector as Maven2Connector
                            ?? throw new HttpException(404, "Unexpected connector type: " + pkg.Connector?.GetType()?.Name);

                        var hashFile = await connector.GetHashFileAsync(pUrl, parsedUrl.HashExtension, context.CancellationToken);

                        hashString = hashFile ?? throw new HttpException(404, "Connector did not return a hashfile");
                    }

                    context.Response.ContentType = "text/plain";
                    context.Response.Output.Write(hashString);
                    context.Response.StatusCode = 200;
                }

                return true;
            default: return false;
        }
    }
}
