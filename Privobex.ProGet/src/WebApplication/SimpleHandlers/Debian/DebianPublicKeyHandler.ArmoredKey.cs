/*
 * Serves a Debian feed's public signing keys as ASCII-armored text at /debian-feeds/<feed>.pub.
 * The feed name comes from the URL and the caller from basic auth. Checks run in order: 503 when
 * the API is disabled, then 401, 403 or 404 when the feed is missing, isn't Debian, or the caller
 * can't retrieve packages, then 400 when the feed has no keys. Only a request that passes every
 * check receives the armored keys.
 */
using System.Net.Mime;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.Signing;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Debian;

[RegexUrl("/debian-feeds/", @"(?<1>.+)\.pub")]
public sealed class DebianPublicKeyHandler : IHttpHandler
{
    /// <summary>
    /// Captures everything between the prefix and the trailing .pub, so /debian-feeds/main.pub
    /// yields the feed name "main".
    /// </summary>
    private static readonly LazyRegex UrlRegex = new("^/debian-feeds/(?<1>.+)\\.pub$");

    public bool IsReusable => true;

    public void ProcessRequest(AhHttpContext context)
    {
        if (ProGetConfig.Service.DisableApiAndJobs)
        {
            context.Response.StatusCode = 503;
            context.Response.Write("API is currently disabled.");
            return;
        }

        var match = UrlRegex.Match(context.Request.Url.AbsolutePath);
        var feedName = match.Groups[1].Value;

        var identity = WebApiContext.CreateFromBasicAuth(context);

        using var feed = DebianFeed.GetDebianFeed(feedName);

        context.Response.ContentType = MediaTypeNames.Text.Plain;
        // Any failure here ends the request. Only callers who may view feed contents learn the
        // exact reason.
        if (feed == null || feed.FeedType != FeedType.Debian || !identity.IsAuthorizedForTask(ProGetSecuredTask.RetrievePackages, feed.FeedId))
        {
            // feed?.FeedId passes null when no feed was found, and the check is then made without
            // a specific feed.
            if (identity.IsAuthorizedForTask(ProGetSecuredTask.ViewFeedContents, feed?.FeedId))
            {
                if (feed?.FeedType == FeedType.Debian)
                {
                    context.Response.StatusCode = 403; // Forbidden
                    context.Response.Write(identity.UsernameForDownloadRecords + " does not have permission to download packages from this feed.");
                }
                else
                {
                    context.Response.StatusCode = 404; // Not found
                    context.Response.Write("No such Debian feed.");
                }
            }
            else
            {
                // Callers without view rights get a basic-auth challenge and a message that does
                // not reveal whether the feed exists.
                context.Response.Headers.Add("WWW-Authenticate", "Basic realm=\"ProGet feed " + feedName + "\"");
                context.Response.StatusCode = 401; // Unauthorized
                context.Response.Write(identity.UsernameForDownloadRecords + " does not have permission to download packages from this feed, or there is no Debian feed with the name '" + feedName + "'.");
            }

            return;
        }

        if (feed.PublicKeys == null)
        {
            context.Response.StatusCode = 400;
            context.Response.Write("This feed does not have a signing key associated with it.");
            return;
        }

        // Keys are written through an armoring wrapper over the response stream, which the using
        // declaration disposes when the method returns.
        using var stream = new WorkingArmoredOutputStream(context.Response.OutputStream);
        feed.PublicKeys.Encode(stream);
    }
}
