/*
 * Serves the public keys from the feed's signing key ring at keys/<escaped feed name>.asc, as an
 * attachment named after the feed.
 */
using System;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds.Debian2;
using Privobex.ProGet.Signing;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Debian2;

internal sealed class DebianPublicKeyHandler : EndpointSubhandler<Debian2Feed>
{
    public override Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Debian2Feed feed, string relativeUrl)
    {
        if (!relativeUrl.StartsWith("keys/"))
            return Task.FromResult(false);

        context.Request.EnsureMethod("GET", "HEAD");

        var expectedUrl = "keys/" + Uri.EscapeDataString(feed.FeedName) + ".asc";
        // The comparison ignores case, so "keys/MyFeed.asc" and "keys/myfeed.asc" both match a
        // feed named MyFeed. Any other keys/ URL is a 404 rather than falling through.
        if (!string.Equals(relativeUrl, expectedUrl, StringComparison.OrdinalIgnoreCase))
            throw new HttpException(404, "Key not found.");

        var keystore = new PgpKeyCollection(feed.FeedConfig.FeedSigningKeyRing);
        // An empty key ring yields a 404 instead of an empty file.
        if (keystore.Count == 0)
            throw new HttpException(404, "Feed does not have any signing keys configured.");

        context.Response.AppendHeader("Content-Disposition", "attachment; filename=\"" + feed.FeedName + ".asc\"");

        using var outputStream = context.GetOutputStreamWithCompression();
        keystore.WritePublicKeys(outputStream);

        return Task.FromResult(true);
    }
}
