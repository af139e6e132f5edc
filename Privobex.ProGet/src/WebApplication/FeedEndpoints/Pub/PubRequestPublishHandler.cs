/*
 * Answers the Pub request to start a publish. It checks the AddPackages privilege and writes the
 * upload URL that PubPublishHandler matches, with an empty fields object.
 */
using System.Text.Json;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Pub;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Pub;

internal sealed class PubRequestPublishHandler : EndpointSubhandler<PubFeed>
{
    /// <summary>
    /// Nothing here awaits, so both outcomes are returned through Task.FromResult.
    /// </summary>
    public override Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, PubFeed feed, string relativeUrl)
    {
        if (!relativeUrl.TrimEnd('/').Equals("api/packages/versions/new", StringComparison.Ordinal))
            return Task.FromResult(false);

        context.Request.EnsureMethod("GET", "HEAD");

        apiContext.ValidatePrivileges(ProGetSecuredTask.AddPackages, feed.FeedId);

        context.Response.ContentType = "application/vnd.pub.v2+json";
        // This response is written to the raw output stream, without the compression the other Pub
        // handlers use.
        using var writer = new Utf8JsonWriter(context.Response.OutputStream);
        writer.WritePublishInfo(feed);

        return Task.FromResult(true);
    }
}
