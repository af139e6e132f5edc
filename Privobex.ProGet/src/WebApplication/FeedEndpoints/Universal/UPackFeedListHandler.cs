/*
 * Returns as a JSON array the names of Universal feeds that the caller's apiContext is authorized
 * to view.
 */
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.PageFree;
using Privobex.Web.Security;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Universal;

[CanonicalUrl("/upack")]
[AlternateUrl("/upack/", RedirectType = RedirectType.Permanent)]
internal sealed class UPackFeedListHandler : ProGetApiKeySecuredHandler
{
    protected override async Task ProcessRequestAsync(AhHttpContext context, Stream output, WebApiContext apiContext)
    {
        context.Response.ContentType = "application/json";
        // All feeds are fetched first and filtered in memory. The filter runs lazily as the array
        // is written, giving for example ["a","b"], or [] when no feed qualifies.
        var feeds = (await DB.Feeds_GetFeedsAsync((YNIndicator)false))
            .Where(f => f.FeedType_Name == "Universal" && apiContext.IsAuthorizedForTask(ProGetSecuredTask.FeedAccess_View, f.Feed_Id))
            .Select(f => f.Feed_Name);

        using JsonTextWriter jtw = new(context.Response.Output);
        jtw.WriteStartArray();
        foreach (var feedName in feeds)
            jtw.WriteValue(feedName);

        jtw.WriteEndArray();
    }
}
