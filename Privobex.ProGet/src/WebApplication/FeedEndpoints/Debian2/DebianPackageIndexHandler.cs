/*
 * Serves the Packages index for one distro, component and architecture, either gzip-compressed or
 * plain. The release file comes from DebianIndexMan when the feed polls to build indexes, and from
 * DebianIndexCache otherwise; it is disposed once the response is written. In both cases the
 * nested writer finds the component/architecture index in that release and lets cache validation
 * short-circuit the response. Otherwise it streams the bytes with a Content-Length taken from that
 * index.
 */
using System;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.IO;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian2;
using Privobex.Security;
using Privobex.Web;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Debian2
{
    internal sealed partial class DebianPackageIndexHandler : EndpointSubhandler<Debian2Feed>
    {
        // Url Pattern: "/dists/<distro>/<component>/binary-<architecture>/Packages" or "/dists/<distro>/<component>/binary-<architecture>/Packages.<sfx>"

        public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Debian2Feed feed, string relativeUrl)
        {
            // Group 1 is greedy and may span slashes. For example,
            // dists/a/b/main/binary-amd64/Packages.gz yields distro "a/b", component "main", arch
            // "amd64" and suffix ".gz".
            var match = UrlRegex().Match(relativeUrl);
            if (!match.Success)
                return false;

            context.Request.EnsureMethod("GET", "HEAD");

            var distro = match.Groups[1].Value;
            var component = match.Groups[2].Value;
            var arch = match.Groups[3].Value;
            // No suffix serves the plain index and ".gz" serves the compressed one. Any other
            // suffix, such as ".xz", gets a 404.
            var gzip = match.Groups[4].ValueSpan switch
            {
                [] => false,
                ['.', 'g', 'z'] => true,
                _ => throw new HttpException(404, $"Compression ({match.Groups[4].ValueSpan}) not available.")
            };

            // Both release sources share this writer, so caching and output rules stay identical.
            // It must run while the release object is still undisposed.
            async Task upd(DebianReleaseFile index)
            {
                if (!index.TryGetPackageIndex(component, arch, out var packageIndex))
                    throw new HttpException(404, "Package index not found.");

                if (gzip)
                {
                    // The validator is the index generation time plus the hash of the exact
                    // representation being sent, so the gzip and plain responses validate
                    // separately.
                    if (!context.EnableCaching(index.Generated, Convert.ToBase64String(packageIndex.GZip.SHA256)))
                    {
                        // Buffering is turned off and Content-Length is set from the index
                        // metadata before any bytes are written.
                        context.Response.BufferOutput = false;
                        context.Response.AppendHeader("Content-Length", packageIndex.GZip.Length.ToString());
                        await packageIndex.WriteAsync(context.Response.OutputStream, context.CancellationToken);
                    }
                }
                else
                {
                    if (!context.EnableCaching(index.Generated, Convert.ToBase64String(packageIndex.Uncompressed.SHA256)))
                    {
                        context.Response.BufferOutput = false;
                        context.Response.AppendHeader("Content-Length", packageIndex.Uncompressed.Length.ToString());

                        // WriteAsync produces gzip bytes, so the plain variant writes them to a
                        // temporary stream and decompresses from there.
                        using var temp = new TemporaryStream();
                        await packageIndex.WriteAsync(temp, context.CancellationToken);
                        // Rewinds to the start. Without this, the GZipStream would read from the
                        // end and send nothing.
                        temp.Position = 0;
                        using var gzipStream = new GZipStream(temp, CompressionMode.Decompress);
                        await gzipStream.CopyToAsync(context.Response.OutputStream, context.CancellationToken);
                    }
                }
            }

            // if polling enabled use the DebianIndexMan fragment so we get the same version that the index was built with
            // (otherwise there can be times that the Packages.gzip doesn't match the sha advertised in the Release file, which is bad)
            if (feed.FeedConfig.IndexPollRate > 0)
            {
                // isBuilding separates a build still in progress from a distro that does not
                // exist, and each gets its own 404 message.
                var release = DebianIndexMan.GetRelease(feed.FeedId, distro, out var isBuilding);
                if (release == null)
                    throw new HttpException(404, isBuilding ? $"Index for {distro} distro is currently being built. Try again soon." : $"Distro {distro} not found.");

                using (release)
                    await upd(release.ReleaseFile);
            }
            // in dynamic mode, the fragment has the same cache validation and will regenerate if needed
            else
            {
                // A null result means the distro is unknown.
                var rel = await DebianIndexCache.Instance.GetReleaseAsync(feed, distro, context.CancellationToken);
                if (rel == null)
                    throw new HttpException(404, "Distro not found.");

                using (rel.Value)
                    await upd(rel.Value.Index);
            }

            return true;
        }

        [GeneratedRegex(@"\Adists/(?<1>.+)/(?<2>[^/]+)/binary-(?<3>[^/]+)/Packages(?<4>\.[^/]+)?\z", RegexOptions.ExplicitCapture | RegexOptions.Singleline)]
        private static partial Regex UrlRegex();
    }
}
