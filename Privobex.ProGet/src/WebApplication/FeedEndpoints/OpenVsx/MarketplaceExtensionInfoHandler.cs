/*
 * Answers a request for the latest version of one extension. The path is matched against the
 * gallery pattern, the publisher and name are unescaped, and the feed's latest marketplace item is
 * written as compressed JSON, with a 404 when the feed has none.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.OpenVsx;
using Privobex.ProGet.Feeds.OpenVsx.MarketplaceApi;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.OpenVsx;

internal sealed partial class MarketplaceExtensionInfoHandler : MarketplaceHandlerBase
{
    protected override async Task<bool> ProcessMarketplaceRequestAsync(AhHttpContext context, WebApiContext apiContext, OpenVsxFeed feed, string relativeUrl)
    {
        var match = UrlRegex().Match(relativeUrl);
        if (!match.Success)
            return false;

        context.Request.EnsureMethod("GET", "HEAD");

        context.Response.AppendHeader("Access-Control-Allow-Origin", "*");
        context.Response.AppendHeader("Access-Control-Allow-Credentials", "true");

        var publisher = Uri.UnescapeDataString(match.Groups[1].ValueSpan);
        var name = Uri.UnescapeDataString(match.Groups[2].ValueSpan);

        var result = await feed.GetLatestMarketplaceItemAsync(new PackageNameId(FeedType.OpenVsx, name, publisher), context.CancellationToken);
        if (result == null)
            throw new HttpException(404, "Extension not found.");

        context.Response.ContentType = "application/json";
        using var outputStream = context.GetOutputStreamWithCompression();
        await JsonSerializer.SerializeAsync(outputStream, result, OpenVsxJsonContext.Default.MarketplaceExtension, context.CancellationToken);
        return true;
    }

    /// <summary>
    /// \A and \z anchor the whole string, and each captured segment excludes slashes. So
    /// "vscode/gallery/pub/ext/latest" captures pub and ext, while a path with extra segments fails
    /// the match and returns false.
    /// </summary>
    [GeneratedRegex("\\Avscode/gallery/(?<1>[^/]+)/(?<2>[^/]+)/latest\\z", RegexOptions.ExplicitCapture)]
    private static partial Regex UrlRegex();
}
