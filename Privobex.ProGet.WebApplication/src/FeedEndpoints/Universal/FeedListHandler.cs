/*
 * Returns, as a JSON array of strings, the names of the Universal feeds that the caller may view.
 * The handler answers at /upack, and /upack/ redirects there permanently. It filters the feed list
 * by type and by per-feed authorization, then streams each matching name straight to the response.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

[assembly: PageBuilder(typeof(Privobex.ProGet.WebApplication.FeedEndpoints.Universal.FeedListHandler))]

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Universal
{
    [CanonicalUrl("/upack")]
    [AlternateUrl("/upack/", RedirectType = RedirectType.Permanent)]
    internal sealed class FeedListHandler : ProGetApiKeySecuredHandler
    {
        protected override async Task ProcessRequestAsync(AhHttpContext context, LoggedResponseStream output, WebApiContext apiContext)
        {
            context.Response.ContentType = "application/json";

            // Only the fetch is awaited. The filter and projection run lazily as the loop below
            // enumerates them, so feeds the caller may not view are skipped, and no matches
            // produce [].
            IEnumerable<string> feeds = (await DB.Feeds_GetFeedsAsync(false)).Where(f => f.FeedType_Name == "Universal" && apiContext.IsAuthorizedForTask(ProGetSecuredTask.ViewFeedDetails, f.Feed_Id)).Select(f => f.Feed_Name);

            using (var writer = new JsonTextWriter(context.Response.Output))
            {
                writer.WriteStartArray();

                foreach (var feed in feeds)
                {
                    writer.WriteValue(feed);
                }

                writer.WriteEndArray();
            }
        }
    }
}
