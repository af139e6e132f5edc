/*
 * Serves the CRAN PACKAGES index for GET or HEAD on URLs ending in /PACKAGES, optionally followed
 * by .gz or .rds. The prefix before /PACKAGES tells the feed which path to index. Plain requests
 * are written straight to the response, .gz requests are written through gzip, and .rds requests
 * are refused with 404.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.Cran;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Cran;

#nullable enable

internal sealed partial class CranPackageIndexHandler : EndpointSubhandler<CranFeed>
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, CranFeed feed, string relativeUrl)
    {
        if (context.Request.HttpMethod is not "GET" and not "HEAD")
            return false;

        var packageMatch = UrlRegex().Match(relativeUrl);
        if (!packageMatch.Success)
            return false;

        // For "/src/contrib/PACKAGES.gz" the path is "/src/contrib"; for a bare "/PACKAGES" it is
        // empty.
        string path = relativeUrl[..packageMatch.Index];

        switch (packageMatch.Groups[1].ValueSpan)
        {
            case ".gz":
                // Disposing the buffer and then the gzip stream flushes the last compressed bytes.
                // Because leaveOpen is not set, the gzip stream also closes the response output
                // stream.
                using (var gzip = new GZipStream(context.Response.OutputStream, CompressionLevel.Optimal))
                using (var buffer = new BufferedStream(gzip))
                {
                    await feed.WritePackageIndexAsync(buffer, path);
                }
                break;
            case ".rds":
                throw new HttpException(404, "PACKAGES.rds is not currently supported.");
            default:
                await feed.WritePackageIndexAsync(context.Response.OutputStream, path);
                break;
        }

        return true;
    }

    [GeneratedRegex("/PACKAGES(?<1>\\.gz|\\.rds)?\\z", RegexOptions.ExplicitCapture)]
    private static partial Regex UrlRegex();
}
