/*
 * Serves a Debian feed's public signing keys at /debian-feeds/{name}.pub. A regex takes the feed
 * name from the path, the caller is identified from Basic credentials, and the feed is loaded for
 * the length of the request. Failed checks map to 404, 403 or 401, depending on whether the caller
 * may connect and whether the name is a real Debian feed. A feed without keys gets 400. Only after
 * every check passes are the keys encoded into the response through an armored output stream.
 */
using System.Linq;
using System.Web;
using Privobex.Data;
using Privobex.Data.Constraints;
using Privobex.Documentation;
using Privobex.Extensibility.Operations;
using Privobex.Extensions.Credentials;
using Privobex.Extensions.Operations.ProGet;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.PackageAndAuditing;
using Privobex.ProGet.Signing;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.PageFree;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Debian
{
    [RegexUrl("/debian-feeds/", "(?<1>.+)\\.pub")]
    public sealed class DebianPublicKeyHandler : IHttpHandler, IHttpAsyncHandler
    {
        /// <summary>
        /// Anchored copy of the route pattern; the greedy group takes everything before the final
        /// .pub, so /debian-feeds/a.b.pub gives the feed name a.b.
        /// </summary>
        private static readonly LazyRegex UrlRegex = new LazyRegex("^/debian-feeds/(?<1>.+)\\.pub$");

        /// <summary>
        /// Only the static regex is kept between calls, so one instance can serve many requests.
        /// </summary>
        public bool IsReusable => true;
        public void ProcessRequest(AhHttpContext context)
        {
            // Checked first, so no feed is loaded and no credentials are read while the API is
            // switched off.
            if (ProGetConfig.Service.DisableApiAndJobs)
            {
                context.Response.StatusCode = 503;
                context.Response.Write("API is currently disabled.");
                return;
            }

            // Group 1 is the feed name; for example /debian-feeds/main.pub yields main.
            var url = UrlRegex.Match(context.Request.Url.AbsolutePath);
            var feedName = url.Groups[1].Value;

            // One auth result serves both the download check and the connect check below.
            var auth = WebApiContext.CreateFromBasicAuth(context);
            // The using block disposes the feed on every early return as well as after the keys
            // are written.
            using (var feed = DebianFeed.GetDebianFeed(feedName))
            {
                context.Response.ContentType = "text/plain";
                // A missing feed, a non-Debian feed and a caller without download rights are all
                // handled alike here, so the response does not reveal which one applied.
                if (feed == null
                    || feed.FeedType != FeedType.Debian
                    || !auth.IsAuthorizedForTask(ProGetSecuredTask.DeployPackageDownload, feed.FeedId))
                {
                    // Callers allowed to connect get a definite 403 or 404; everyone else falls
                    // through to the 401 challenge. When no feed was found, feed?.FeedId passes
                    // null.
                    if (auth.IsAuthorizedForTask(ProGetSecuredTask.Connect, feed?.FeedId))
                    {
                        // Only a known Debian feed earns a 403; everything else reads as not
                        // found.
                        if (feed?.FeedType == FeedType.Debian)
                        {
                            context.Response.StatusCode = 403;
                            context.Response.Write(auth.UsernameForDownloadRecords + " does not have permission to download packages from this feed.");
                            return;
                        }
                        else
                        {
                            context.Response.StatusCode = 404;
                            context.Response.Write("No such Debian feed.");
                            return;
                        }
                    }

                    // The realm names the requested feed, so a feed called main gives realm
                    // "ProGet feed main", and the client can retry with credentials.
                    context.Response.Headers.Add("WWW-Authenticate", "Basic realm=\"ProGet feed " + feedName + "\"");
                    context.Response.StatusCode = 401;
                    context.Response.Write(auth.UsernameForDownloadRecords + " does not have permission to download packages from this feed, or there is no Debian feed with the name '" + feedName + "'.");
                    return;
                }

                // Reached only for an existing Debian feed that the caller may download from.
                if (feed.PublicKeys == null)
                {
                    context.Response.StatusCode = 400;
                    context.Response.Write("This feed does not have a signing key associated with it.");
                    return;
                }

                // The text/plain content type set above still applies to the armored key output.
                using (var output = new WorkingArmoredOutputStream(context.Response.OutputStream))
                {
                    feed.PublicKeys.Encode(output);
                }
            }
        }
    }
}
