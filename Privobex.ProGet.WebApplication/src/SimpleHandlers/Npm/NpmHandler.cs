/*
 * Routes every request under /npm/ for an npm feed. The first path segment names the feed, which
 * is looked up in the database, and the rest of the path is offered to a fixed list of
 * sub-handlers in turn until one reports that it handled the request. If none claims it, a path
 * under -/user/org.couchdb.user goes to a separate authentication handler. Exceptions become JSON
 * bodies with "error" and "reason" fields, and a request nobody handles ends as 404.
 */
using System;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Feeds.Npm;
using Privobex.Web.PageFree;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Npm
{
    [AuthenticationNotRequired]
    [RegexUrl("/npm/", "(?>[^/]+.*)")]
    internal sealed class NpmHandler : HttpTaskAsyncHandler
    {
        private static readonly LazyRegex FeedRegex = new LazyRegex(
            @"^/npm/(?<1>[^/]+)",
            RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant
        );

        /// <summary>
        /// Tried in this order, and the first whose ProcessRequestAsync returns true ends the
        /// search, so moving a handler earlier lets it claim a URL before the later ones see it.
        /// </summary>
        private static readonly NpmFeedHandlerBase[] Subhandlers =
        {
            new NpmPackageMetadataHandler(),
            new NpmPackageVersionMetadataHandler(),
            new NpmDistTagHandler(),
            new NpmPackageDownloadHandler(),
            new NpmTagHandler(),
            new NpmPackagePublishHandler(),
            new NpmAllPackageMetadataHandler(),
            new NpmFeedRootHandler()
        };

        public override async Task ProcessRequestAsync(HttpContext context)
        {
            var m = FeedRegex.Match(context.Request.Url.AbsolutePath);
            // The segment is unescaped before lookup, so a path segment "my%20feed" looks up the
            // feed "my feed".
            var feedName = Uri.UnescapeDataString(m.Groups[1].Value);

            Data.Tables.Feeds feed;
            using (var db = new Context())
            {
                feed = await db.Feeds_GetFeedAsync(null, feedName);
            }

            // An unknown feed answers 400 rather than 404, and no sub-handler runs.
            if (feed == null)
            {
                context.Response.StatusCode = (int)HttpStatusCode.BadRequest;
                return;
            }

            try
            {
                // The regex is anchored at the start of the path, so m.Length covers "/npm/<feed>"
                // exactly. For example, "/npm/main/lodash" leaves "/lodash" for the sub-handlers.
                var relativeUrl = context.Request.Url.AbsolutePath.Substring(m.Length);
                foreach (var handler in Subhandlers)
                {
                    if (await handler.ProcessRequestAsync(context, feed, relativeUrl))
                        return;
                }

                if (Regex.IsMatch(context.Request.Url.AbsolutePath, @"/npm/(?>[^/]+/-/user/org\.couchdb\.user.+)"))
                {
                    new NpmAuthenticationHandler().ProcessRequest(context);
                    return;
                }
            }
            catch (NpmException ex)
            {
                // Anything a sub-handler already wrote or set is discarded, so the JSON error
                // replaces a partial response.
                context.Response.Clear();
                context.Response.ClearHeaders();
                context.Response.ClearContent();

                context.Response.ContentType = "application/json";
                context.Response.StatusCode = ex.StatusCode;
                // A 401 carries a Basic challenge naming the feed, so clients know to send
                // credentials.
                if (ex.StatusCode == (int)HttpStatusCode.Unauthorized)
                {
                    context.Response.AddHeader("WWW-Authenticate", $"Basic realm=\"ProGet Feed {feed.Feed_Name}\"");
                }

                context.Response.ContentEncoding = PrivobexLib.UTF8Encoding;

                using (var writer = new JsonTextWriter(context.Response.Output))
                {
                    var json = new JObject(
                        new JProperty("error", ex.Error),
                        new JProperty("reason", ex.Reason)
                    );
                    json.WriteTo(writer);
                }

                return;
            }
            catch (Exception ex)
            {
                // Any other exception becomes a 500 whose body holds the exception's type name and
                // message.
                context.Response.Clear();
                context.Response.ClearHeaders();
                context.Response.ClearContent();

                context.Response.ContentType = "application/json";
                context.Response.StatusCode = (int)HttpStatusCode.InternalServerError;
                context.Response.ContentEncoding = Encoding.UTF8;

                var syncContextName = SynchronizationContext.Current?.GetType()?.Name;

                using (var writer = new JsonTextWriter(context.Response.Output))
                {
                    var json = new JObject(
                        new JProperty("error", ex.GetType().Name),
                        new JProperty("reason", ex.Message)
                    );
                    json.WriteTo(writer);
                }

                return;
            }

            // Reached only when no sub-handler and no authentication path matched.
            context.Response.StatusCode = (int)HttpStatusCode.NotFound;
        }
    }
}
