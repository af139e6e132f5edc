/*
 * Answers npm client requests to the feedless "/-/all" and "/-/all/since" paths by finding the
 * server's npm feeds. With exactly one npm feed, it redirects to the same path under that feed's
 * "/npm/{name}" prefix. With none or several, it writes a 400 JSON error.
 */
using System;
using System.Linq;
using System.Text;
using System.Web;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.Web;
using Privobex.Web.PageFree;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Npm
{
    [CanonicalUrl("/-/all")]
    [AlternateUrl("/-/all/since")]
    internal sealed class NpmWrongSearchUrlHandler : IHttpHandler
    {
        /// <summary>
        /// The handler keeps no per-request fields, so one instance can serve every request.
        /// </summary>
        public bool IsReusable => true;

        public void ProcessRequest(HttpContext context)
        {
            var feeds = DB.Feeds_GetFeeds(YN.No)
                .Where(n =>
                {
                    return n.FeedType_Name == FeedTypes.Npm;
                })
                .ToList();

            if (feeds.Count == 1)
            {
                var feed = feeds[0];
                // For a feed named "my feed" and a request to /-/all/since, this redirects to
                // /npm/my%20feed/-/all/since; AbsolutePath carries no query string.
                context.Response.RedirectAndCompleteRequest("/npm/" + Uri.EscapeUriString(feed.Feed_Name) + context.Request.Url.AbsolutePath);
            }
            else
            {
                string errorName;
                string message;

                if (feeds.Count == 0)
                {
                    errorName = "NoNpmFeeds";
                    message = "There are no active npm feeds on this server.";
                }
                else
                {
                    errorName = "MultipleNpmFeeds";
                    message = "The client is using the wrong search URL, and there are multiple npm feeds available, so ProGet cannot determine which feed to search.";
                }

                // A 400 response tells the client the search failed rather than returning an empty
                // result.
                context.Response.StatusCode = 400;
                context.Response.ContentType = "application/json";
                context.Response.ContentEncoding = PrivobexLib.UTF8Encoding;

                using (var writer = new JsonTextWriter(context.Response.Output))
                {
                    // The body looks like {"error":"NoNpmFeeds","reason":"..."}.
                    new JObject(
                        new JProperty("error", errorName),
                        new JProperty("reason", message)
                    ).WriteTo(writer);
                }
            }
        }
    }
}
