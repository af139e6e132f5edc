/*
 * Serves a Composer repository's root metadata, package name list and search endpoints for a feed.
 * ProcessRequestAsync compares the relative URL case-insensitively against three fixed names and
 * returns false for anything else. Each branch checks the ViewFeed privilege before writing
 * anything, then streams a JSON document straight to the response stream. The root document
 * advertises URL templates that Composer clients fill in and call back on, including the
 * search.json and list.json endpoints served here.
 */
using System.Text.Json;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Composer;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Composer;

internal sealed class ComposerPackageListHandler : EndpointSubhandler<ComposerFeed>
{
    private const string PackageApiUrl = "packages.json";   // metadata and overall configuration
    private const string PackageListUrl = "list.json";
    private const string PackageSearchUrl = "search.json";   // search

    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, ComposerFeed feed, string relativeUrl)
    {
        if (relativeUrl.Equals(PackageApiUrl, StringComparison.OrdinalIgnoreCase))
        {
            apiContext.ValidatePrivileges(ProGetSecuredTask.ViewFeed, feed.FeedId);

            context.Response.ContentType = "application/json";

            using (var writer = new Utf8JsonWriter(context.Response.OutputStream))
            {
                writer.WriteStartObject();

                // The packages array is left empty, so the root document inlines no package data;
                // packages are reached through the templates below.
                writer.WritePropertyName("packages");
                writer.WriteStartArray();
                writer.WriteEndArray();

                // %package% and %query% are placeholders that the client replaces. The base URL's
                // trailing slash is trimmed so each path gets exactly one slash.
                writer.WriteString("providers-api", feed.ProGetBaseUrl.TrimEnd('/') + "/providers/%package%.json");
                writer.WriteString("metadata-url", feed.ProGetBaseUrl.TrimEnd('/') + "/p2/%package%.json");
                writer.WriteString("search", feed.ProGetBaseUrl.TrimEnd('/') + "/search.json?q=%query%");
                writer.WriteString("list", feed.ProGetBaseUrl.TrimEnd('/') + "/list.json");

                // Advertises that advisory metadata is served at security-advisories under the
                // same feed base URL.
                writer.WritePropertyName("security-advisories");
                writer.WriteStartObject();
                writer.WriteBoolean("metadata", true);
                writer.WriteString("api-url", feed.ProGetBaseUrl.TrimEnd('/') + "/security-advisories");
                writer.WriteEndObject();

                writer.WriteEndObject();
            }

            return true;
        }
        else if (relativeUrl.Equals(PackageListUrl, StringComparison.OrdinalIgnoreCase))
        {
            apiContext.ValidatePrivileges(ProGetSecuredTask.ViewFeed, feed.FeedId);

            var query = context.Request.QueryString["filter"];
            // An empty filter is passed as null, so "?filter=" lists everything, just like sending
            // no filter.
            IList<FeedPackageVersions_Extended> dbPackages = await DB.Packages_GetPackagesAsync(feed.FeedId.ToString(), AH.NullIf(query, string.Empty));

            // Names are vendor/name strings in a case-insensitive set, so a remote name that
            // differs from a local one only by case adds nothing. For example, local "acme/log"
            // and remote "Acme/Log" give one entry, spelled as the local one.
            var packages = dbPackages
                .Select(p => p.PackageGroup_Name + "/" + p.Package_Name).ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Each connector's remote list is read in turn and merged into the same set. The
            // response is the union of local and upstream names, in set order rather than any
            // sorted order.
            foreach (var connector in feed.Connectors)
            {
                await foreach (var p in connector.GetPackageListAsync(AH.NullIf(query, string.Empty), context.CancellationToken))
                    packages.Add(p);
            }

            context.Response.ContentType = "application/json";

            using (var writer = new Utf8JsonWriter(context.Response.OutputStream))
            {
                writer.WriteStartObject();

                writer.WritePropertyName("packageNames");
                writer.WriteStartArray();
                foreach (var p in packages)
                    writer.WriteStringValue(p);
                writer.WriteEndArray();

                writer.WriteEndObject();
            }

            return true;
        }
        else if (relativeUrl.Equals(PackageSearchUrl, StringComparison.OrdinalIgnoreCase))
        {
            apiContext.ValidatePrivileges(ProGetSecuredTask.ViewFeed, feed.FeedId);

            context.Response.ContentType = "application/json";

            string? q = context.Request.QueryString["q"];
            // A missing per_page is parsed from an empty string; when no number comes back, the
            // search below falls back to 1000 results.
            int? perPage = AH.ParseInt(context.Request.QueryString["per_page"] ?? "");

            using (var writer = new Utf8JsonWriter(context.Response.OutputStream))
            {
                writer.WriteStartObject();

                writer.WritePropertyName("results");
                writer.WriteStartArray();

                // Any * in the query is rewritten as % before searching.
                var results = await feed.SearchLatestPackagesAsync(q?.Replace("*", "%"), perPage ?? 1000, true, default);
                foreach (var pkg in results.Results)
                {
                    // Each result groups one package's versions, and its first element supplies
                    // the name, summary, URL and downloads written for that package.
                    var latest = pkg[0];

                    writer.WriteStartObject();
                    writer.WriteString("name", latest.Name);
                    writer.WriteString("description", latest.Summary);
                    // The url points at the p2 metadata document for group/name, matching the
                    // metadata-url template in the root document.
                    writer.WriteString("url", feed.ProGetBaseUrl.TrimEnd('/') + $"/p2/{latest.PUrl.Name.Group}/{latest.PUrl.Name.Name}.json");
                    // A null download count is written as 0.
                    writer.WriteNumber("downloads", latest.Downloads ?? 0);
                    writer.WriteEndObject();
                }

                writer.WriteEndArray();

                // total is the count of entries written in results above.
                writer.WriteNumber("total", results.Results.Count());

                writer.WriteEndObject();
            }

            return true;
        }

        // false signals that this URL was not handled here.
        return false;
    }
}
