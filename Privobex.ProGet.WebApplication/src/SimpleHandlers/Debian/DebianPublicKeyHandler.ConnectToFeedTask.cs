/*
 * Serves a Debian feed's public signing keys as ASCII-armored text from
 * "/debian-feeds/{name}.pub". The request first passes an API-enabled check and then Basic-auth
 * permission checks. A failed check returns 503, 404, 403 or 401 depending on what the caller is
 * allowed to do, and a feed without keys returns 400.
 */
using Privobex.Diagnostics;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.Signing;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Debian
{
    [RegexUrl("/debian-feeds/", @"(?<1>.+)\.pub")]
    public sealed class DebianPublicKeyHandler : IHttpHandler
    {
        /// <summary>
        /// The greedy group captures everything between the prefix and the final ".pub". For
        /// example, "/debian-feeds/main.pub" yields "main".
        /// </summary>
        private static readonly LazyRegex UrlRegex = new LazyRegex(@"^/debian-feeds/(?<1>.+)\.pub$");

        public bool IsReusable => true;

        public void ProcessRequest(AhHttpContext context)
        {
            // When the API is disabled, the handler returns 503 before parsing the URL or touching
            // any feed.
            if (ProGetConfig.Service.DisableApiAndJobs)
            {
                context.Response.StatusCode = 503;
                context.Response.Write("API is currently disabled.");
                return;
            }

            var feedName = UrlRegex.Match(context.Request.Url.AbsolutePath).Groups[1].Value;

            // The credentials come from the request's Basic authentication, and every permission
            // check below uses this context.
            var webApiContext = WebApiContext.CreateFromBasicAuth(context);

            using (var feed = DebianFeed.GetDebianFeed(feedName))
            {
                context.Response.ContentType = "text/plain";

                // Any of three conditions sends the request down the error path: the feed is
                // missing, the feed is not a Debian feed, or the caller lacks ConnectToFeed
                // permission.
                if (feed == null || feed.FeedType != FeedType.Debian || !webApiContext.IsAuthorizedForTask(ProGetSecuredTask.ConnectToFeed, feed.FeedId))
                {
                    // Callers with download rights get a definite 403 or 404 instead of an
                    // authentication challenge, and feed?.FeedId passes null when no feed was
                    // found.
                    if (webApiContext.IsAuthorizedForTask(ProGetSecuredTask.DownloadPackages, feed?.FeedId))
                    {
                        if (feed != null && feed.FeedType == FeedType.Debian)
                        {
                            context.Response.StatusCode = 403;
                            context.Response.Write(webApiContext.UsernameForDownloadRecords + " does not have permission to download packages from this feed.");
                            return;
                        }
                        else
                        {
                            context.Response.StatusCode = 404;
                            context.Response.Write("No such Debian feed.");
                            return;
                        }
                    }

                    // The 401 response with a Basic challenge prompts clients to resend
                    // credentials, and the realm includes the requested feed name.
                    context.Response.Headers.Add("WWW-Authenticate", "Basic realm=\"ProGet feed " + feedName + "\"");
                    context.Response.StatusCode = 401;
                    context.Response.Write(webApiContext.UsernameForDownloadRecords + " does not have permission to download packages from this feed, or there is no Debian feed with the name '" + feedName + "'.");
                    return;
                }

                // A Debian feed can exist without a signing key, and in that case the request
                // returns 400.
                if (feed.PublicKeys == null)
                {
                    context.Response.StatusCode = 400;
                    context.Response.Write("This feed does not have a signing key associated with it.");
                    return;
                }

                // Disposing the armored stream inside the using block completes the armored output
                // written to the response.
                using (var stream = new WorkingArmoredOutputStream(context.Response.OutputStream))
                {
                    feed.PublicKeys.Encode(stream);
                    return;
                }
            }
        }
    }
}
