/*
 * Implements the OpenVSX api/-/query endpoint. Query-string filters are passed straight to the
 * feed, which reports the total match count through a callback. One page of extensions is returned
 * as compressed JSON, together with the requested offset and that total.
 */
using System.Text.Json;
using Privobex.ProGet.Feeds.OpenVsx;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using OpenVsxApi = Privobex.ProGet.Feeds.OpenVsx.OpenVsxApi;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.OpenVsx;

internal sealed class OpenVsxQueryHandler : EndpointSubhandler<OpenVsxFeed>
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, OpenVsxFeed feed, string relativeUrl)
    {
        if (!relativeUrl.Equals("api/-/query", StringComparison.OrdinalIgnoreCase))
            return false;

        var publisher = context.Request.QueryString["namespaceName"];
        var name = context.Request.QueryString["extensionName"];
        var version = context.Request.QueryString["extensionVersion"];
        var targetPlatform = context.Request.QueryString["targetPlatform"];
        // When ParseInt yields null for a missing or unparsable value, size falls back to 50 and
        // offset to 0. includeAllVersions is false unless bool.TryParse accepts its value, e.g.
        // "true" or "False".
        var size = AH.ParseInt(context.Request.QueryString["size"]) ?? 50;

        var offset = AH.ParseInt(context.Request.QueryString["offset"]) ?? 0;

        var includeAllVersions = bool.TryParse(context.Request.QueryString["includeAllVersions"], out var qsIncludeAllVersions) ? qsIncludeAllVersions : false;

        // totalCount is set by the callback while the sequence is enumerated, so it is read only
        // after ToArrayAsync has finished. Take(size) caps the page even if the feed yields more,
        // e.g. size=10 returns at most ten extensions.
        var totalCount = 0L;
        var results = await feed.QueryExtensionsAsync(publisher, name, version, targetPlatform, offset, size, includeAllVersions, t => totalCount = t, context.CancellationToken)
            .Take(size)
            .Select(e => e.Extension)
            .ToArrayAsync(context.CancellationToken);

        context.Response.ContentType = "application/json";
        using var outputStream = context.GetOutputStreamWithCompression();
        await JsonSerializer.SerializeAsync(outputStream, new OpenVsxApi.QueryResult { Extensions = results, Offset = offset, TotalSize = totalCount }, OpenVsxJsonContext.Default.QueryResult, context.CancellationToken);

        return true;
    }
}
