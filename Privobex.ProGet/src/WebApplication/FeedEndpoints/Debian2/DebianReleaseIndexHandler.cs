using System;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.LilPgp;
using Privobex.ProGet.Feeds.Debian2;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Debian2;

#nullable enable

internal sealed partial class DebianReleaseIndexHandler : EndpointSubhandler<Debian2Feed>
{
    private enum IndexFile
    {
        InRelease = 0,
        Release = 1,
        ReleaseGpg = 2
    }

    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Debian2Feed feed, string relativeUrl)
    {
        var indexMatch = UrlRegex().Match(relativeUrl);
        if (!indexMatch.Success)
            return false;

        context.Request.EnsureMethod("GET", "HEAD");

        // Only the three exact names are served: "InRelease.gpg" matches the regex but lands in
        // the 404 arm.
        var indexFile = indexMatch.Groups[2].ValueSpan switch
        {
            "InRelease" => IndexFile.InRelease,
            "Release" => IndexFile.Release,
            "Release.gpg" => IndexFile.ReleaseGpg,
            _ => throw new HttpException(404, "Release index not found.")
        };

        // Distro names arrive URL-escaped, so "stable%2Fupdates" becomes "stable/updates". The
        // greedy group also keeps any raw slashes.
        var distro = Uri.UnescapeDataString(indexMatch.Groups[1].ValueSpan);

        if (feed.FeedConfig.IndexPollRate > 0)
        {
            // The building flag separates an index that is still being generated from a distro
            // that does not exist.
            using var releaseIndex = DebianIndexMan.GetRelease(feed.FeedId, distro, out var building);
            if (releaseIndex is null)
            {
                if (building)
                    throw new HttpException(404, $"Index for {distro} distro is currently being built. Try again soon.");
                else
                    throw new HttpException(404, $"Distro {distro} not found.");
            }

            handleReleaseFile(releaseIndex.ReleaseFile);
        }
        else
        {
            using var cachedReleaseIndex = await DebianIndexCache.Instance.GetReleaseAsync(feed, distro, context.CancellationToken).ConfigureAwait(false)
                ?? throw new HttpException(404, "Release index not found.");

            handleReleaseFile(cachedReleaseIndex.Index);
        }


        void handleReleaseFile(DebianReleaseFile index)
        {
            // When EnableCaching returns true, the response ends here, before any body or signing
            // work.
            if (context.EnableCaching(index.Generated.ToLocalTime()))
                return;

            if (index.IsEmpty)
                throw new HttpException(404, "No packages in feed.");

            context.Response.ContentType = "text/plain";

            using var o = context.GetOutputStreamWithCompression();

            switch (indexFile)
            {
                case IndexFile.InRelease:
                    AsciiArmor.ClearTextSign(
                        index.GetReleaseFile().Span,
                        o,
                        getKey(),
                        PgpHashAlgorithm.Sha256,
                        index.Generated
                    );
                    break;
                case IndexFile.Release:
                    o.Write(index.GetReleaseFile().Span);
                    break;
                case IndexFile.ReleaseGpg:
                    var packet = PgpSignaturePacket.Sign(
                        index.GetReleaseFile().Span,
                        getKey(),
                        PgpHashAlgorithm.Sha256,
                        signingTime: index.Generated
                    );

                    AsciiArmor.Encode(PgpMessage.Create(packet), o);
                    break;
                default:
                    throw new InvalidOperationException();
            }
        }

        // The key ring is read only when a signed form is requested, so plain Release still works
        // on a feed that has no signing key.
        PgpRsaPrivateKeyPacket getKey()
        {
            if (new PgpMessage(feed.FeedConfig.FeedSigningKeyRing).TryGetPacket<PgpRsaPrivateKeyPacket>(out var signingKey))
                return signingKey;

            throw new HttpException(404, "Feed does not have a signing key configured.");
        }

        return true;
    }

    [GeneratedRegex("\\Adists/(?<1>.+)/(?<2>(In)?Release(\\.gpg)?)\\z", RegexOptions.ExplicitCapture | RegexOptions.Singleline)]
    private static partial Regex UrlRegex();
}
