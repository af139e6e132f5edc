/*
 * Answers NuGet V3 autocomplete requests as JSON, choosing by the id query parameter. Without id,
 * package ids matching q are listed with a total hit count. With id, the versions of that package
 * are listed.
 */
using Privobex.Web;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Security;
using System.Text.Json;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.NuGet.V3;

internal sealed class AutocompleteHandler : NuGetV3Resource
{
    public AutocompleteHandler() : base(
        "autocomplete",
        "Autocomplete endpoint of NuGet Search service",
        "SearchAutocompleteService",
        "SearchAutocompleteService/3.0.0-rc",
        "SearchAutocompleteService/3.0.0-beta"
    )
    {
    }

    public override Task ProcessRequestAsync(NuGetFeed feed, AhHttpContext context, WebApiContext apiContext, string relativeUrl)
    {
        context.Response.ContentType = "application/json";
        var packageId = context.Request.QueryString["id"];

        return string.IsNullOrEmpty(packageId)
            ? WritePackageIdsAsync(feed, context)
            : WritePackageVersionsAsync(feed, context, packageId);
    }

    private static async Task WritePackageIdsAsync(NuGetFeed feed, AhHttpContext context)
    {
        int? take = null;
        var query = context.Request.QueryString["q"];
        // Missing or unparsable paging values fall back: skip becomes 0 and take stays null, so
        // ?skip=abc&take=20 gives skip 0 and take 20.
        int.TryParse(context.Request.QueryString["skip"], out var skip);
        if (int.TryParse(context.Request.QueryString["take"], out var takeInt))
            take = takeInt;

        var packageIds = await feed.GetAutocompletePackageIds(query, skip, take);

        await using var outputStream = context.GetOutputStreamWithCompression();
        await using var writer = new Utf8JsonWriter(outputStream);
        writer.WriteStartObject();
        // A null total count is reported as 0 hits.
        writer.WriteNumber("totalHits", packageIds.TotalCount ?? 0);
        writer.WriteStartArray("data");

        foreach (var verbatimId in packageIds)
            writer.WriteStringValue(verbatimId);

        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    private static async Task WritePackageVersionsAsync(NuGetFeed feed, AhHttpContext context, string id)
    {
        // A missing or unparsable prerelease value reads as false, so only stable versions are
        // listed unless prerelease=true is sent.
        bool.TryParse(context.Request.QueryString["prerelease"], out var prerelease);
        var semVerLevel = context.Request.QueryString["semVerLevel"];

        var packages = await feed.GetPackageV3Async(id);

        // Versions are sorted by the version value itself rather than by their strings, then
        // written in normalized form.
        var versions = packages
            .Where(p => prerelease || !p.Version.IsPrerelease)
            .OrderBy(p => p.Version)
            .Select(p => p.Version.ToNormalizedUniqueString());

        await using var outputStream = context.GetOutputStreamWithCompression();
        await using var writer = new Utf8JsonWriter(outputStream);
        writer.WriteStartObject();
        writer.WriteStartArray("data");

        foreach (var version in versions)
            writer.WriteStringValue(version);

        writer.WriteEndArray();
        writer.WriteEndObject();
    }
}
