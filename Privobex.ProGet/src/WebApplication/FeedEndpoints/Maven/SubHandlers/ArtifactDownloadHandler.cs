/*
 * Serves GET and HEAD requests for a Maven artifact or its checksum file, after checking read
 * privilege and looking the package up by its package URL. Without a hash extension the file is
 * streamed, unless caching applies. With one, a hex checksum is written as plain text, either from
 * stored hash bytes or from the Maven2 connector.
 */
using System;
using System.Data.Common;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Security;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Maven.SubHandlers;

/// <summary>
/// Processes download requests for an artifact (e.g. group/package-1.0.0.jar)
/// </summary>
internal sealed class ArtifactDownloadHandler : MavenRequestSubHandler
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Maven2Feed feed, ParsedMavenPath parsedUrl)
    {
        // Any other method returns false, so this handler leaves the request unhandled.
        if(context.Request.HttpMethod is not "GET" and not "HEAD")
            return false;

        // A path that yields no package URL is likewise reported as not handled.
        if(!parsedUrl.TryGetPUrl(out var purl))
            return false;

        apiContext.ValidatePrivileges(ProGetSecuredTask.V1ReadFeed, feed.FeedId);

        var package = await feed.GetPackageAsync(purl, true, context.CancellationToken) ?? throw new HttpException(404, "File could not be located.");

        if(parsedUrl.HashExtension == null)
        {
            // When the package has a publish date and EnableCaching returns true, no body is sent.
            // SHA256 bytes, if present, are passed as base64 text; otherwise null is passed. A
            // package with no publish date is always transmitted.
            if(!package.Published.HasValue || !context.EnableCaching(package.Published.Value, package.SHA256 != null ? Convert.ToBase64String(package.SHA256) : null))
            {
                // download the package, transmit it in the response
                using var packageOut = await feed.DownloadPackageAsync(package, apiContext, OpenPackageOptions.Default, context.CancellationToken) ?? throw new HttpException(404, "File not found on disk.");
                await context.Response.TransmitStreamAsync(packageOut, package.FileName, "application/octet-stream", packageOut.Length);
            }
        }
        else
        {
            // Unknown extensions map to null, which sends them to the connector path below.
            var hash = parsedUrl.HashExtension switch
            {
                ".sha1" => package.SHA1,
                ".md5" => package.MD5,
                ".sha256" => package.SHA256,
                ".sha512" => package.SHA512,
                _ => null
            };

            string hashStr;
            // Null and zero-length hash arrays are both treated as missing; for example, an empty
            // MD5 array falls through to the connector.
            if(hash?.Any() == true)
            {
                hashStr = new HexString(hash).ToString();
            }
            else
            {
                // Only a Maven2Connector can supply the hash file. Any other connector, or no
                // connector, gives a 404.
                if(package.Connector is not Maven2Connector m2sc)
                    throw new HttpException(404, "Unexpected connector type: " + package.Connector?.GetType()?.Name);

                hashStr = await m2sc.GetHashFileAsync(purl, parsedUrl.HashExtension, context.CancellationToken) ?? throw new HttpException(404, "Connector did not return a hashfile");
            }

            context.Response.ContentType = "text/plain";
            context.Response.Output.Write(hashStr);
            context.Response.StatusCode = 200;
        }
        return true;
    }
}
