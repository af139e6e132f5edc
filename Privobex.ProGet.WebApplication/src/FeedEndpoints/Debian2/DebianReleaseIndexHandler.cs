/*
 * Serves a Debian distribution's Release file in three forms: plain, clear-signed as InRelease, or
 * as a detached Release.gpg signature, all built from the same cached release data. Signing keys
 * are loaded from the feed's key ring only for the signed forms, so a feed without keys can still
 * serve plain Release. The body is written only when the caching check on the release's generated
 * time reports false.
 */
using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.Debian2;
using Privobex.ProGet.Signing;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Debian2;

internal sealed partial class DebianReleaseIndexHandler : EndpointSubhandler<Debian2Feed>
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Debian2Feed feed, string relativeUrl)
    {
        var match = UrlRegex().Match(relativeUrl);
        if (!match.Success)
            return false;

        context.Request.EnsureMethod("GET", "HEAD");

        // The regex also admits "InRelease.gpg", which reaches the default arm and gets a 404.
        var filePart = match.Groups[2].ValueSpan switch
        {
            "InRelease" => IndexFile.InRelease,
            "Release" => IndexFile.Release,
            "Release.gpg" => IndexFile.ReleaseGpg,
            _ => throw new HttpException(404, $"Release index not found.")
        };

        // The distro segment is percent-decoded before lookup, so "my%20dist" becomes "my dist".
        var relDistro = Uri.UnescapeDataString(match.Groups[1].Value);

        using var index = await DebianIndexCache.Instance.GetReleaseAsync(feed, relDistro, context.CancellationToken) ?? throw new HttpException(404, "Release index not found.");

        if (!context.EnableCaching(index.Index.Generated.ToLocalTime()))
        {
            using var inFile = index.Index.OpenReleaseFile();
            context.Response.ContentType = "text/plain";
            using var output = context.GetOutputStreamWithCompression();
            
            switch (filePart)
            {
                case IndexFile.InRelease:
                    GetKeystore().ClearSign(inFile, output);
                    break;

                case IndexFile.Release:
                    inFile.CopyTo(output);
                    break;

                case IndexFile.ReleaseGpg:
                    GetKeystore().SignDetached(inFile, output);
                    break;

                default:
                    throw new InvalidOperationException();
            }
        }

        return true;

        // Built on each call and used only in the two signing branches, so an empty key ring
        // becomes a 404 for InRelease and Release.gpg but not for Release.
        PgpKeyCollection GetKeystore()
        {
            var k = new PgpKeyCollection(feed.FeedConfig.FeedSigningKeyRing);
            if (k.Count == 0)
                throw new HttpException(404, "Feed does not have any signing keys configured.");

            return k;
        }
    }

    [GeneratedRegex(@"^dists/(?<1>[^/]+)/(?<2>(In)?Release(\.gpg)?)$", RegexOptions.ExplicitCapture)]
    private static partial Regex UrlRegex();

    private enum IndexFile
    {
        InRelease,
        Release,
        ReleaseGpg
    }
}
