/*
 * Answers NuGet V3 search queries. Options are parsed from the query string and passed to the
 * feed's search, and each hit is written as a search result with its versions, download counts and
 * a registration link. Output goes through the context's compression-aware stream, so compression
 * is decided there rather than by a separate resource path as the registration handler does.
 */
using System.IO.Compression;
using System.Text.Json;
using Privobex.Extensions.NuGet;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Feeds.NuGet.V3;
using Privobex.ProGet.WebApplication.FeedEndpoints;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.NuGet.V3;

internal sealed class SearchHandler() : NuGetV3Resource("search", "Query endpoint of NuGet Search service", ["SearchQueryService", "SearchQueryService/3.0.0-rc", "SearchQueryService/3.0.0-beta"])
{
    public override async Task ProcessRequestAsync(NuGetFeed feed, AhHttpContext context, WebApiContext apiContext, string relativeUrl)
    {
        context.Response.ContentType = "application/json";

        int? take = null;

        var term = context.Request.QueryString["q"];
        // A missing or non-numeric skip falls back to 0 and prerelease falls back to false,
        // because TryParse leaves its out value at the default when it fails; take stays null
        // unless it parses.
        int.TryParse(context.Request.QueryString["skip"], out var skip);
        if (int.TryParse(context.Request.QueryString["take"], out var takeInt))
            take = takeInt;

        bool.TryParse(context.Request.QueryString["prerelease"], out var prerelease);

        // this param is always V2, ignore it

        var semVerLevel = context.Request.QueryString["semVerLevel"];

        // The parsed values go straight to the feed, which does the filtering and paging.
        var results = await feed.SearchV3Async(term, skip, take, prerelease);

        // The writer is disposed before the stream, so its JSON is flushed first.
        using (var outputStream = context.GetOutputStreamWithCompression())
        using (var writer = new Utf8JsonWriter(outputStream))
        {
            writer.WriteStartObject();
            // A result that carries no total count reports 0 hits.
            writer.WriteNumber("totalHits", results.TotalCount.GetValueOrDefault());
            writer.WriteStartArray("data");

            foreach (var p in results)
            {
                writer.WriteStartObject();
                writer.WriteString("id", p.Id);
                writer.WriteString("version", p.Version.ToNormalizedUniqueString());
                writer.WriteString("description", p.Description, true);                
                
                writer.WriteStartArray("versions");
                foreach (var v in p.Versions)
                {
                    writer.WriteStartObject();
                    writer.WriteString("version", v.Version.ToNormalizedUniqueString());
                    writer.WriteNumber("downloads", v.Downloads);
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();

                // authors is written only when there are some, while owners and tags are always
                // written.
                if (p.Authors.Count > 0)
                    writer.WriteOneOrArray("authors", p.Authors);

                // Every hit is reported with the single package type Dependency.
                writer.WriteStartArray("packageTypes");
                writer.WriteStartObject();
                writer.WriteString("name", "Dependency");
                writer.WriteEndObject();
                writer.WriteEndArray();

                writer.WriteString("iconUrl", p.IconUrl, true);
                writer.WriteString("licenseUrl", p.LicenseUrl, true);
                writer.WriteOneOrArray("owners", p.Owners);
                writer.WriteString("projectUrl", p.ProjectUrl, true);
                // The registration link always uses the uncompressed registrations path and the
                // lowercased id.
                writer.WriteString("registration", feed.ProGetBaseUrl + "v3/registrations/" + p.Id.ToLowerInvariant() + "/index.json");
                writer.WriteString("summary", p.Summary, true);
                writer.WriteOneOrArray("tags", p.Tags);
                writer.WriteString("title", p.Title, true);
                // totalDownloads is the sum of the per-version downloads written above.
                writer.WriteNumber("totalDownloads", p.Versions.Sum(v => v.Downloads));                                
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
        }
    }
}
