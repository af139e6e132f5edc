/*
 * Serves a Debian feed's public signing key at /debian-feeds/{feed}.pub. The request is rejected
 * with 503 when the API is disabled, and with 401 or 404 when the caller, checked through Basic
 * authentication, lacks ViewPackage on the named Debian feed. Otherwise the feed's stored secret
 * key data is parsed, and a public key block is built from its RSA key and a user ID. That block
 * is self-signed and written as the body, so the private key is never sent.
 */
using Privobex.ExecutionEngine;
using Privobex.LilPgp;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Debian
{
    [RegexUrl("/debian-feeds/", @"(?<1>.+)\.pub")]
    public sealed class DebianPublicKeyHandler : IHttpHandler, IHttpAsyncHandler
    {
        /// <summary>
        /// Group 1 captures everything between the prefix and the trailing .pub, for example "main"
        /// from /debian-feeds/main.pub.
        /// </summary>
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

            string? feedName = UrlRegex.Match(context.Request.Url.AbsolutePath).Groups[1].Value;
            var apiContext = WebApiContext.CreateFromBasicAuth(context);
            // The feed is disposed when the request ends; a null result means no feed has that
            // name.
            using var feed = DebianFeed.GetDebianFeed(feedName);

            context.Response.ContentType = "text/plain";
            // Serving the key requires ViewPackage on an existing Debian feed; anything else falls
            // through to the error responses below and returns.
            if (feed is null || feed.FeedType != FeedType.Debian || !apiContext.IsAuthorizedForTask(ProGetSecuredTask.ViewPackage, feed.FeedId))
            {
                // This check uses the feed id, which is null when no feed exists. A caller who
                // passes it gets 404 for a missing or non-Debian feed. A caller who fails gets 401
                // with a Basic challenge that names the feed.
                if (apiContext.IsAuthorizedForTask(ProGetSecuredTask.ViewPackage, feed?.FeedId))
                {
                    if (feed?.FeedType == FeedType.Debian)
                    {
                        context.Response.StatusCode = 403;
                        context.Response.Write(apiContext.UsernameForDownloadRecords + " does not have permission to download packages from this feed.");
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                        context.Response.Write("No such Debian feed.");
                    }
                }
                else
                {
                    context.Response.Headers.Add("WWW-Authenticate", "Basic realm=\"ProGet feed " + feedName + "\"");
                    context.Response.StatusCode = 401;
                    context.Response.Write(apiContext.UsernameForDownloadRecords + " does not have permission to download packages from this feed, or there is no Debian feed with the name '" + feedName + "'.");
                }

                return;
            }

            // The feed's stored secret key data is parsed as a PGP message so that individual
            // packets can be read from it.
            var message = new PgpMessage(feed.DebianFeedConfig.SecretKeys);
            // Without an RSA private key packet there is nothing to derive or sign a public key
            // from.
            if (!message.TryGetPacket(out PgpRsaPrivateKeyPacket? key))
            {
                context.Response.StatusCode = 400;
                context.Response.Write("This feed does not have a signing key associated with it.");
                return;
            }

            // When no user ID is stored, one is made from the feed name, for example "main@proget"
            // for feed "main".
            if (!message.TryGetPacket(out PgpUserIdPacket? uid))
            {
                uid = new PgpUserIdPacket
                {
                    UserId = feedName + "@proget"
                };
            }

            // The result holds the public half of the key, the user ID, and a SHA-256
            // self-signature over both made with the private key.
            var pubKey = PgpMessage.Create(
                [
                    key.GetPublicKeyPacket(),
                    uid,
                    PgpSignaturePacket.SelfSignPublicKey(key, uid, PgpHashAlgorithm.SHA256)
                ]
            );
            // The raw PGP bytes are written directly, with the text/plain type that was set before
            // the authorization check.
            context.Response.OutputStream.Write(pubKey.RawBytes.Span);
        }
    }
}
