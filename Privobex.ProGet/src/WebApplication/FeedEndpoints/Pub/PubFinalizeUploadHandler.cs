/*
 * Answers the final step of a pub upload at api/packages/upload/finalize, ignoring trailing
 * slashes, with a publish-complete JSON body. Any other URL is declined so that the next
 * subhandler can try it.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using Privobex.ProGet.Feeds.Pub;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Pub;

internal sealed class PubFinalizeUploadHandler : EndpointSubhandler<PubFeed>
{
    public override Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, PubFeed feed, string relativeUrl)
    {
        if (!relativeUrl.AsSpan().TrimEnd('/').Equals("api/packages/upload/finalize", StringComparison.Ordinal))
            return Task.FromResult(false);

        context.Request.EnsureMethod("GET", "HEAD");
        context.Response.ContentType = "application/vnd.pub.v2+json";
        using var writer = new Utf8JsonWriter(context.Response.OutputStream, default);

        PubWriter.WritePublishCompleteInfo(writer);

        return Task.FromResult(true);
    }
}
