/*
 * Answers NuGet V3 autocomplete requests with JSON. When an id query parameter is present it lists
 * that package's versions; otherwise it lists package ids matching the q term, with skip and take
 * paging. Both branches stream their JSON straight into the compressed response.
 */
#nullable enable

using System.Text.Json;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.NuGet.V3;

internal sealed class AutocompleteHandler : NuGetV3Resource
{
    public AutocompleteHandler()
        : base("autocomplete", "Autocomplete endpoint of NuGet Search service", "SearchAutocompleteService", "SearchAutocompleteService/3.0.0-rc", "SearchAutocompleteService/3.0.0-beta")
    {

    }

    public override Task ProcessRequestAsync(NuGetFeed feed, AhHttpContext context, WebApiContext apiContext, string relativeUrl)
    {
        context.Response.ContentType = "application/json";

        // An empty id counts as absent, so a request with id= falls back to the package id search.
        string? packageId = context.Request.QueryString["id"];
        if (!string.IsNullOrEmpty(packageId))
        {
            return WritePackageVersionsAsync(feed, context, packageId);
        }
        else
        {
            return WritePackageIdsAsync(feed, context);
        }
    }

    private static async Task WritePackageIdsAsync(NuGetFeed feed, AhHttpContext context)
    {
        string? searchTerm = context.Request.QueryString["q"];
        // A missing or invalid skip parses to 0. A missing or invalid take stays null rather than
        // becoming 0, so no page size is passed to the feed.
        _ = int.TryParse(context.Request.QueryString["skip"], out var skip);
        int? take = null;
        if (int.TryParse(context.Request.QueryString["take"], out var takeInt))
        {
            take = takeInt;
        }

        var data = await feed.GetAutocompletePackageIds(searchTerm, skip, take);

        // Declared before the writer so that the writer is disposed first, flushing its buffered
        // JSON, before the stream closes.
        using var stream = context.GetOutputStreamWithCompression();

        using var writer = new Utf8JsonWriter(stream);

        writer.WriteStartObject();
        // Reports 0 when the feed gives no total count.
        writer.WriteNumber("totalHits", data.TotalCount ?? 0);
        writer.WriteStartArray("data");

        foreach (var packageId in data)
            writer.WriteStringValue(packageId);

        writer.WriteEndArray();
        writer.WriteEndObject();

    }

    private static async Task WritePackageVersionsAsync(NuGetFeed feed, AhHttpContext context, string id)
    {
        // Prerelease versions are included only when prerelease parses as true; a missing or
        // invalid value gives false.
        bool.TryParse(context.Request.QueryString["prerelease"], out var includePrerelease);
        var semVerLevel = context.Request.QueryString["semVerLevel"];

        var packages = await feed.GetPackageV3Async(id);
        // Versions are written in ascending version order as normalized strings. For example, with
        // prerelease false, a package with 1.0.0, 2.0.0-beta and 1.5.0 yields the 1.0.0 and 1.5.0
        // entries in that order.
        var versions = packages.Where(p => includePrerelease || !p.Version.IsPrerelease)
            .OrderBy(p => p.Version)
            .Select(p => p.Version.ToNormalizedUniqueString());

        using var stream = context.GetOutputStreamWithCompression();

        using (var writer = new Utf8JsonWriter(stream))
        {
            writer.WriteStartObject();
            writer.WriteStartArray("data");

            foreach (var v in versions)
                writer.WriteStringValue(v);

            writer.WriteEndArray();
            writer.WriteEndObject();
        }
    }
}
