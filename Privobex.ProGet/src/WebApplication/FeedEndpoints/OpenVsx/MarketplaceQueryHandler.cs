/*
 * Handles the Marketplace extension query. A POST to vscode/gallery/extensionquery carries a JSON
 * body that is deserialized into a query, run against the feed, and returned wrapped in a results
 * array.
 */
using System.Text.Json;
using Privobex.ProGet.Feeds.OpenVsx;
using Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.OpenVsx;

internal sealed class MarketplaceQueryHandler : MarketplaceHandlerBase
{
    protected override async Task<bool> ProcessMarketplaceRequestAsync(AhHttpContext context, WebApiContext apiContext, OpenVsxFeed feed, string relativeUrl)
    {
        // The match is exact and case-insensitive, so a trailing slash or any extra segment makes
        // this handler return false.
        if (!relativeUrl.Equals("vscode/gallery/extensionquery", StringComparison.OrdinalIgnoreCase))
            return false;

        if (context.Request.HttpMethod != "POST")
            throw new HttpException(405, "This endpoint requires a POST.");

        context.Response.AppendHeader("Access-Control-Allow-Origin", "*");
        context.Response.AppendHeader("Access-Control-Allow-Credentials", "true");

        // A body consisting of the JSON literal null deserializes to null and is rejected with
        // 400. Malformed JSON throws a JsonException, which the base class does not convert.
        var query = await JsonSerializer.DeserializeAsync(context.Request.GetBufferlessInputStream(), OpenVsxJsonContext.Default.MarketplaceExtensionQuery, context.CancellationToken)
            ?? throw new HttpException(400, "Expected query object.");

        var results = await feed.MarketplaceQueryAsync(query, context.CancellationToken);
        // A null feed result becomes an empty array and any other result a one-element array, so
        // the wrapper holds zero or one entries.
        var response = new MarketplaceResultWrapper<MarketplaceExtensionQueryResults>((results == null) ? Array.Empty<MarketplaceExtensionQueryResults>() : new[] { results });

        context.Response.ContentType = "application/json";
        using var outputStream = context.GetOutputStreamWithCompression();
        await JsonSerializer.SerializeAsync(outputStream, response, OpenVsxJsonContext.Default.MarketplaceResultWrapperMarketplaceExtensionQueryResults, context.CancellationToken);

        return true;
    }
}
