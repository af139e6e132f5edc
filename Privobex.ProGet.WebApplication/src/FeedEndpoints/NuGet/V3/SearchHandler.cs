/*
 * Answers NuGet v3 search queries for a NuGet feed. It reads q, skip, take and prerelease from the
 * query string, runs the feed's search, and streams a JSON result through the compression-aware
 * output stream. Each hit lists its versions with download counts, and its total downloads are the
 * sum of those counts.
 */
using System.Text.Json;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Feeds.NuGet.V3;
using Privobex.ProGet.WebApplication.Api;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.NuGet.V3;

internal sealed class SearchHandler : NuGetV3Resource
{
    public SearchHandler() 
        : base(
            "search", 
            "Query endpoint of NuGet Search service", 
            ["SearchQueryService", "SearchQueryService/3.0.0-rc", "SearchQueryService/3.0.0-beta"])
    { }

    public override async Task ProcessRequestAsync(NuGetFeed feed, AhHttpContext context, WebApiContext apiContext, string relativeUrl)
    {
        context.Response.ContentType = "application/json";

        // When take is absent or not a number, null is passed; skip and prerelease fall back to 0
        // and false when missing or invalid.
        int? take = null;
        var q = context.Request.QueryString["q"];
        int.TryParse(context.Request.QueryString["skip"], out int skip);
        if (int.TryParse(context.Request.QueryString["take"], out int kaTake))
            take = kaTake;
        bool.TryParse(context.Request.QueryString["prerelease"], out bool prerelease);
        var semVerLevel = context.Request.QueryString["semVerLevel"];

        // The null-forgiving operator only affects compiler checks; if q is missing, null is still
        // passed to the search.
        var packages = await feed.SearchV3Async(q!, skip, take, prerelease);
        using var response = context.GetOutputStreamWithCompression();
        using var writer = new Utf8JsonWriter(response);

        writer.WriteStartObject();
        // A search result with no total count reports 0.
        writer.WriteNumber("totalHits", packages.TotalCount.GetValueOrDefault());
        writer.WriteStartArray("data");

        foreach (var package in packages)
        {
            writer.WriteStartObject();
            writer.WriteString("id", package.Id);
            writer.WriteString("version", package.Version.ToNormalizedUniqueString());
            writer.WriteString("description", package.Description, true);

            writer.WriteStartArray("versions");
            foreach (var version in package.Versions)
            {
                writer.WriteStartObject();
                writer.WriteString("version", version.Version.ToNormalizedUniqueString());
                writer.WriteNumber("downloads", version.Downloads);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();

            // Authors are omitted when empty; owners and tags below are written without this
            // check.
            if (package.Authors.Count > 0)
                writer.WriteOneOrArray("authors", package.Authors);

            // Every hit reports a single package type, "Dependency", regardless of its content.
            writer.WriteStartArray("packageTypes");
            writer.WriteStartObject();
            writer.WriteString("name", "Dependency"); // https://docs.microsoft.com/en-us/nuget/schema/nuspec
            writer.WriteEndObject();
            writer.WriteEndArray();

            writer.WriteString("iconUrl", package.IconUrl, true);
            writer.WriteString("licenseUrl", package.LicenseUrl, true);
            writer.WriteOneOrArray("owners", package.Owners);
            writer.WriteString("projectUrl", package.ProjectUrl, true);
            // The registration link always uses the uncompressed "registrations/" path.
            writer.WriteString("registration", $"{feed.ProGetBaseUrl}v3/registrations/{package.Id.ToLowerInvariant()}/index.json");
            writer.WriteString("summary", package.Summary, true);
            writer.WriteOneOrArray("tags", package.Tags);
            writer.WriteString("title", package.Title, true);
            // Adds up the per-version counts written above; versions with 10 and 5 downloads give
            // 15.
            writer.WriteNumber("totalDownloads", package.Versions.Sum(v => v.Downloads));

            writer.WriteEndObject();
        }
        writer.WriteEndArray();
        writer.WriteEndObject();
    }
}
