/*
 * Writes a JSON array of the names of universal feeds on which the current user may view packages,
 * e.g. ["internal","tools"], or [] when none qualify.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.SimpleHandlers
{
    [CanonicalUrl("/upack")]
    [AlternateUrl("/upack/", RedirectType=RedirectType.None)]
    internal sealed class FeedListHandler : ApiHandlerBase
    {
        protected override async Task ProcessRequestInternalAsync(HttpContext context)
        {
            context.Response.ContentType = "application/json";

            var db = new Context(false);
            var allFeeds = await db.Feeds_GetFeedsAsync(false);
            // This query is deferred, so the feed-type filter and the per-feed permission check
            // run while the loop below enumerates it, and a feed without view rights is never
            // written.
            var feedUrls =
                from f in allFeeds
                where f.FeedType_Name == FeedTypes.Universal &&
                    WebUserContext.IsAuthorizedForTask(ProGetSecuredTask.Feed_ViewPackages, f.Feed_Id)
                select f.Feed_Name;

            using (var writer = new JsonTextWriter(context.Response.Output))
            {
                writer.WriteStartArray();
                foreach (var name in feedUrls)
                {
                    writer.WriteValue(name);
                }
                writer.WriteEndArray();
            }
        }
    }
}
