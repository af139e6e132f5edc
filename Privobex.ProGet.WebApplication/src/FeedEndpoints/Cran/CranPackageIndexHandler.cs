/*
 * Writes a CRAN PACKAGES index for GET or HEAD requests whose URL ends in /PACKAGES or
 * /PACKAGES.gz, using the text before that segment as the repository path. PACKAGES.rds gets a
 * 404, and other URLs return false so other subhandlers can try.
 */
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.Cran;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Cran
{
    internal sealed partial class CranPackageIndexHandler : EndpointSubhandler<CranFeed>
    {
        public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, CranFeed feed, string relativeUrl)
        {
            if (context.Request.HttpMethod is not "GET" and not "HEAD")
                return false;

            var match = UrlRegex().Match(relativeUrl);
            if (!match.Success)
                return false;

            // For "src/contrib/PACKAGES.gz" the match starts at the slash, so path is
            // "src/contrib" and useGz is true.
            var path = relativeUrl[..match.Index];
            // Group 1 is empty for a plain PACKAGES URL, so the default arm serves it
            // uncompressed.
            var useGz = match.Groups[1].ValueSpan switch
            {
                ".gz" => true,
                ".rds" => throw new HttpException(404, "PACKAGES.rds is not currently supported."),
                _ => false
            };

            if (useGz)
            {
                // The buffer is disposed before the gzip stream, in reverse declaration order,
                // which pushes buffered index text through the compressor before its trailer is
                // written.
                using var gzip = new GZipStream(context.Response.OutputStream, CompressionLevel.Optimal);
                using var buffer = new BufferedStream(gzip);
                await feed.WritePackageIndexAsync(buffer, path);
            }
            else
            {
                await feed.WritePackageIndexAsync(context.Response.OutputStream, path.NullIf("src/contrib"));
            }

            return true;
        }

        [GeneratedRegex(@"/PACKAGES(?<1>\.gz|\.rds)?$", RegexOptions.ExplicitCapture | RegexOptions.Compiled)]
        private static partial Regex UrlRegex();
    }
}
