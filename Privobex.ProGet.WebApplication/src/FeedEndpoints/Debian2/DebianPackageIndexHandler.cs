/*
 * Serves the Packages index for one distribution, component and architecture of a Debian feed,
 * either as the stored gzip data or decompressed on the fly. The release comes from a shared cache
 * and is disposed after the response. Conditional caching is keyed on the release's generated time
 * and the SHA-256 of the chosen form. The body is written only when that check reports false.
 */
using System;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.Debian2;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Debian2;

internal sealed partial class DebianPackageIndexHandler : EndpointSubhandler<Debian2Feed>
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Debian2Feed feed, string relativeUrl)
    {
        // Example: "dists/bookworm/main/binary-amd64/Packages.gz" yields distro "bookworm",
        // component "main", arch "amd64" and group 4 ".gz".
        var match = UrlRegex().Match(relativeUrl);
        if (!match.Success)
            return false;

        // The method is checked only after the URL matches, so non-matching URLs fall through to
        // other subhandlers whatever their method.
        context.Request.EnsureMethod("GET", "HEAD");

        var distro = match.Groups[1].Value;
        var component = match.Groups[2].Value;
        var arch = match.Groups[3].Value;
        // Any other suffix, such as ".xz", is rejected with a 404 rather than falling through.
        var useGz = match.Groups[4].ValueSpan switch
        {
            "" => false,
            ".gz" => true,
            _ => throw new HttpException(404, $"Compression ({match.Groups[4].ValueSpan}) not available.")
        };

        using var index = await DebianIndexCache.Instance.GetReleaseAsync(feed, distro, context.CancellationToken) ?? throw new HttpException(404, "Distro not found.");

        if (index.Index.TryGetPackageIndex(component, arch, out var pkgIndex))
        {
            if (useGz)
            {
                if (!context.EnableCaching(index.Index.Generated, Convert.ToBase64String(pkgIndex.GZip.SHA256)))
                {
                    // Output is unbuffered and the exact length of the stored gzip data is
                    // declared up front, so the written body has to match that length.
                    context.Response.BufferOutput = false;
                    context.Response.AppendHeader("Content-Length", pkgIndex.GZip.Length.ToString());
                    await pkgIndex.WriteAsync(context.Response.OutputStream, context.CancellationToken);
                }
            }
            else
            {
                if (!context.EnableCaching(index.Index.Generated, Convert.ToBase64String(pkgIndex.Uncompressed.SHA256)))
                {
                    context.Response.BufferOutput = false;
                    context.Response.AppendHeader("Content-Length", pkgIndex.Uncompressed.Length.ToString());

                    // The stored data is gzip. It is written to a temporary stream and rewound so
                    // it can be decompressed into the response, whose declared length is the
                    // uncompressed size.
                    using var temp = new IO.TemporaryStream();
                    await pkgIndex.WriteAsync(temp, context.CancellationToken);

                    temp.Position = 0;
                    using var decompress = new GZipStream(temp, CompressionMode.Decompress);
                    await decompress.CopyToAsync(context.Response.OutputStream, context.CancellationToken);
                }
            }
        }
        else
        {
            throw new HttpException("Package index not found.");
        }

        return true;
    }

    [GeneratedRegex(@"^dists/(?<1>[^/]+)/(?<2>[^/]+)/binary-(?<3>[^/]+)/Packages(?<4>\.[^/]+)?$", RegexOptions.ExplicitCapture)]
    private static partial Regex UrlRegex();
}
