/*
 * Answers the Open VSX extension search endpoint. It reads search filters and paging from the
 * query string, asks the feed for matching extensions and writes them as a JSON QueryResult with
 * the total count and the offset. Requests for any other path are left unhandled by returning
 * false.
 */
using System.Text.Json;
using System.Threading;
using Privobex.ProGet.Feeds.OpenVsx;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.ProGet.Feeds.OpenVsx.OpenVsxApi;

#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.OpenVsx;

internal sealed class OpenVsxSearchHandler : EndpointSubhandler<OpenVsxFeed>
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, OpenVsxFeed feed, string relativeUrl)
    {
        // Only the exact path api/-/search, in any letter case, is handled here.
        if (!relativeUrl.Equals("api/-/search", StringComparison.OrdinalIgnoreCase))
            return false;

        string? query = context.Request.QueryString["query"];
        string? category = context.Request.QueryString["category"];
        string? targetPlatform = context.Request.QueryString["targetPlatform"];
        // size defaults to 50 and offset to 0 when ParseInt yields null.
        int size = AH.ParseInt(context.Request.QueryString["size"]) ?? 50;
        int offset = AH.ParseInt(context.Request.QueryString["offset"]) ?? 0;
        string? sortOrder = context.Request.QueryString["sortOrder"];
        string? sortBy = context.Request.QueryString["sortBy"];

        // includeAllVersions is true only for a value that bool.TryParse reads as true, such as
        // true or TRUE; a missing value or other text means false.
        bool includeAllVersions = (bool.TryParse(context.Request.QueryString["includeAllVersions"], out var includeAll)) && includeAll;

        // Set by the callback passed to the search, so it holds the total match count rather than
        // the size of this page; it stays 0 if the callback never runs.
        long totalCount = 0;

        // Take(size) caps the page even if the search yields more; e.g. size=20 and offset=40
        // return at most 20 extensions, with Offset 40 in the result.
        var extensions = await feed.SearchExtensionsAsync(
            query,
            category,
            targetPlatform,
            size,
            offset,
            sortOrder,
            sortBy,
            includeAllVersions,
            t => totalCount = t,
            context.CancellationToken
        ).Take(size).Select(e => e.Extension).ToArrayAsync(context.CancellationToken);

        context.Response.ContentType = "application/json";

        // The possibly compressed output stream is disposed asynchronously once serialization has
        // finished.
        await using var output = context.GetOutputStreamWithCompression();

        // Serialized with the source-generated OpenVsxJsonContext metadata, and the request's
        // cancellation token is honoured.
        await JsonSerializer.SerializeAsync(
            output,
            new QueryResult
            {
                Extensions = [.. extensions],
                Offset = offset,
                TotalSize = totalCount
            },
            OpenVsxJsonContext.Default.QueryResult,
            context.CancellationToken);

        return true;
    }
}
