/*
 * Returns, as a JSON array of names, every Universal feed that the caller is authorized to read.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ProGet.Data;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;
using Newtonsoft.Json;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Universal;

[CanonicalUrl("/upack")]
[AlternateUrl("/upack/", RedirectType = RedirectType.Application)]
internal sealed class UPackFeedListHandler : ProGetApiKeySecuredHandler
{
    protected override async Task ProcessRequestAsync(AhHttpContext context, ApiKeySecuredHandler.LoggedResponseStream output, WebApiContext apiContext)
    {
        context.Response.ContentType = "application/json";
        // The query is lazy, so the type filter and the per-feed ReadFeed check run while the
        // writer enumerates it. A caller with no readable feeds gets an empty array.
        var feedNames = (await DB.Feeds_GetFeedsAsync(false))
            .Where(f => f.FeedType_Name == "Universal" && apiContext.IsAuthorizedForTask(ProGetSecuredTask.ReadFeed, f.Feed_Id))
            .Select(f => f.Feed_Name);

        // Disposing the writer completes the array on the response output.
        using (var writer = new JsonTextWriter(context.Response.Output))
        {
            writer.WriteStartArray();
            foreach (var name in feedNames)
                writer.WriteValue(name);
            writer.WriteEndArray();
        }
    }
}
