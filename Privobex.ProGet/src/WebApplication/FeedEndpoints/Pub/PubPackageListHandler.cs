/*
 * Lists every package in a Pub feed as {"packages":[{"name":...,"latest":{...}}]}. One entry per
 * latest version is streamed straight to the compressed output as the feed yields it.
 */
using System.Text.Json;
using Privobex.ProGet.Feeds.Pub;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Pub;

internal sealed class PubPackageListHandler : EndpointSubhandler<PubFeed>
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, PubFeed feed, string relativeUrl)
    {
        // Trailing slashes are trimmed, so "api/packages/" also matches, but the comparison is
        // case-sensitive.
        if (!relativeUrl.TrimEnd('/').Equals("api/packages", StringComparison.Ordinal))
            return false;

        context.Request.EnsureMethod("GET", "HEAD");

        context.Response.ContentType = "application/vnd.pub.v2+json";
        using var output = context.GetOutputStreamWithCompression();
        // Using declarations dispose in reverse order, so the writer flushes into output before
        // output itself is disposed.
        using var writer = new Utf8JsonWriter(output);
        writer.WriteStartObject();

        writer.WriteStartArray("packages");

        await foreach (var package in feed.GetLatestPackageVersionsAsync(true, context.CancellationToken))
        {
            writer.WriteStartObject();
            writer.WriteString("name", package.Name);
            writer.WritePropertyName("latest");
            writer.WritePackageInfo(package, feed, true);
            writer.WriteEndObject();
        }

        writer.WriteEndArray();

        writer.WriteEndObject();
        return true;
    }
}
