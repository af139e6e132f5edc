/*
 * Serves a Debian feed's public signing keys as ASCII-armored OpenPGP text at
 * /debian-feeds/{feed}.pub. The feed name comes from the URL and the credentials from HTTP basic
 * auth. The keys are written only when the feed exists, is a Debian feed, and the caller may view
 * it. Otherwise the caller's metadata permission decides between a 401, 403 or 404 text response.
 */
using System.Linq;
using System.Text.RegularExpressions;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian;
using Privobex.Web;
using Privobex.ProGet.WebApplication.Security;
using Org.BouncyCastle.Bcpg;
using Org.BouncyCastle.Bcpg.OpenPgp;
using Privobex.Security;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Debian
{
    [Privobex.Web.PageFree.RegexUrl("/debian-feeds/", UrlSuffixPattern)]
    public sealed class DebianPublicKeyHandler : IHttpHandler, IHttpAsyncHandler
    {
        /// <summary>
        /// Group 1 captures everything before the trailing .pub, so /debian-feeds/main.pub gives
        /// the feed name main.
        /// </summary>
        internal const string UrlSuffixPattern = @"(?<1>.+)\.pub";
        internal static readonly LazyRegex UrlRegex = new LazyRegex($"^/debian-feeds/{UrlSuffixPattern}$");

        public bool IsReusable => true;

        public void ProcessRequest(AhHttpContext context)
        {
            var feedName = DebianPublicKeyHandler.UrlRegex.Match(context.Request.Url.AbsolutePath).Groups[1].Value;
            var apiContext = WebApiContext.CreateFromBasicAuth(context);

            using (var feed = DebianFeed.GetDebianFeed(feedName))
            {
                context.Response.ContentType = "text/plain";

                if (feed == null || feed.FeedType != ProGetFeedType.Debian || !apiContext.IsAuthorizedForTask(ProGetSecuredTask.Feed_View, feed.FeedId))
                {
                    // Without metadata permission the caller gets 401 and a basic-auth challenge
                    // whether or not the feed exists, and the message covers both cases. The feed
                    // id passed here is null when no feed was found.
                    if (!apiContext.IsAuthorizedForTask(ProGetSecuredTask.Feed_ViewMetadata, feed?.FeedId))
                    {
                        context.Response.Headers.Add("WWW-Authenticate", $"Basic realm=\"ProGet feed {feedName}\"");
                        context.Response.StatusCode = 401;
                        context.Response.Write($"{apiContext.UsernameForDownloadRecords} does not have permission to download packages from this feed, or there is no Debian feed with the name '{feedName}'.");
                    }
                    else if (feed != null && feed.FeedType == ProGetFeedType.Debian)
                    {
                        context.Response.StatusCode = 403;
                        context.Response.Write($"{apiContext.UsernameForDownloadRecords} does not have permission to download packages from this feed.");
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                        context.Response.Write("No such Debian feed.");
                    }
                }
                else
                {
                    if (feed.PublicKeys == null)
                    {
                        context.Response.StatusCode = 400;
                        context.Response.Write("This feed does not have a signing key associated with it.");
                    }
                    else
                    {
                        // Disposing the armored stream writes the closing armor line, so the using
                        // block must end for the key text to be complete.
                        using (var os = new ArmoredOutputStream(context.Response.OutputStream))
                            feed.PublicKeys.Encode(os);
                    }
                }
            }
        }
    }
}
