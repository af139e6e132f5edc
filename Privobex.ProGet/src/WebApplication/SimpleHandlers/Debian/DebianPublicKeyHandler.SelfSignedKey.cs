/*
 * Serves a Debian feed's public signing key at /debian-feeds/{name}.pub. It first refuses requests
 * while the API is disabled or the caller lacks read access to an existing Debian feed. It then
 * parses the feed's stored secret keys, takes the RSA private key and derives its public key
 * packet. It pairs that packet with the stored user ID, or a generated one, and a fresh SHA-256
 * self-signature, and writes the resulting PGP message bytes.
 */
using Privobex.LilPgp;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Debian;

[RegexUrl("/debian-feeds/", @"(?<1>.+)\.pub")]
public sealed class DebianPublicKeyHandler : IHttpHandler
{
    private static readonly LazyRegex UrlRegex = new(@"^/debian-feeds/(?<1>.+)\.pub$");

    public bool IsReusable => true;

    public void ProcessRequest(AhHttpContext context)
    {
        if (ProGetConfig.Service.DisableApiAndJobs)
        {
            context.Response.StatusCode = 503;
            context.Response.Write("API is currently disabled.");
            return;
        }

        // The greedy group takes everything between the prefix and the final ".pub", so
        // "/debian-feeds/a/b.pub" yields "a/b".
        var feedName = UrlRegex.Match(context.Request.Url.AbsolutePath).Groups[1].Value;

        var webContext = WebApiContext.CreateFromBasicAuth(context);
        using var feed = DebianFeed.GetDebianFeed(feedName);

        context.Response.ContentType = "text/plain";
        if (feed == null || feed.FeedType != FeedType.Debian || !webContext.IsAuthorizedForTask(ProGetSecuredTask.ReadFeed, feed.FeedId))
        {
            // Callers with download rights get a precise 403 (feed exists) or 404 (no such Debian
            // feed). Anyone else gets a 401 whose text covers both a missing feed and missing
            // permission.
            if (webContext.IsAuthorizedForTask(ProGetSecuredTask.DownloadPackage, feed?.FeedId))
            {
                if (feed?.FeedType == FeedType.Debian)
                {
                    context.Response.StatusCode = 403; //Forbidden
                    context.Response.Write(webContext.UsernameForDownloadRecords + " does not have permission to download packages from this feed.");
                }
                else
                {
                    context.Response.StatusCode = 404; //Not Found
                    context.Response.Write("No such Debian feed.");
                }
            }
            else
            {
                // since we have a 401 response, the WWW-Authenticate header needs to be present so the browser will prompt for credentials
                context.Response.Headers.Add("WWW-Authenticate", "Basic realm=\"ProGet feed " + feedName + "\"");
                context.Response.StatusCode = 401; //Unauthorized
                context.Response.Write(webContext.UsernameForDownloadRecords + " does not have permission to download packages from this feed, or there is no Debian feed with the name '" + feedName + "'.");
            }

            return;
        }

        var pgpMessage = new PgpMessage(feed.DebianFeedConfig.SecretKeys);
        // A feed with no RSA private key packet cannot produce a public key, so the request ends
        // with 400.
        if (!pgpMessage.TryGetPacket<PgpRsaPrivateKeyPacket>(out var privateKey))
        {
            context.Response.StatusCode = 400;
            context.Response.Write("This feed does not have a signing key associated with it.");
            return;
        }

        if (!pgpMessage.TryGetPacket<PgpUserIdPacket>(out var userId))
        {
            // Without a stored user ID, one is made from the feed name, e.g. feed "main" gives
            // "main@proget".
            userId = new PgpUserIdPacket
            {
                UserId = feedName + "@proget"
            };
        }

        var publicKeyMessage = PgpMessage.Create(
            privateKey.GetPublicKeyPacket(),
            userId,
            PgpSignaturePacket.SelfSignPublicKey(privateKey, userId, PgpHashAlgorithm.Sha256, default)
        );

        context.Response.OutputStream.Write(publicKeyMessage.RawBytes.Span);
    }
}
