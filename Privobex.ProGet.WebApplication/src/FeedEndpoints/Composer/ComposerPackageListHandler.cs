/*
 * Answers the Composer repository root, package list and search requests for a feed, and returns
 * false for any other URL so that another subhandler can take it. Each of the three branches
 * checks feed-access privilege first and then streams JSON straight to the response. The root
 * document advertises URL templates built from the feed's base URL. The list merges locally stored
 * package names with names from every connector. Search delegates to the feed's own search and
 * adds download counts from each result's metadata.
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
    private const string PackageApiUrl = "packages.json";
    private const string PackageListUrl = "list.json";
    private const string PackageSearchUrl = "search.json";

    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, ComposerFeed feed, string relativeUrl)
    {
        // Matching ignores case and needs the whole relative URL to match, so a request such as
        // "packages.json?x" would only match if the query had already been removed.
        if (relativeUrl.Equals(PackageApiUrl, StringComparison.OrdinalIgnoreCase))
        {
            apiContext.ValidatePrivileges(ProGetSecuredTask.FeedAccess, feed.FeedId);
            context.Response.ContentType = "application/json";

            using var json = new Utf8JsonWriter(context.Response.OutputStream);
            json.WriteStartObject();

            json.WritePropertyName("packages");
            // The inline packages array is always empty. Clients are sent to the metadata,
            // provider, search and list URLs below instead.
            json.WriteStartArray();
            json.WriteEndArray();

            // The trailing slash is trimmed so that a base URL ending in "/" does not yield
            // "//providers". The %package% and %query% placeholders are written literally for the
            // client to fill in.
            json.WriteString("providers-api", feed.ProGetBaseUrl.TrimEnd('/') + "/providers/%package%.json");
            json.WriteString("metadata-url", feed.ProGetBaseUrl.TrimEnd('/') + "/p2/%package%.json");
            json.WriteString("search", feed.ProGetBaseUrl.TrimEnd('/') + "/search.json?q=%query%");
            json.WriteString("list", feed.ProGetBaseUrl.TrimEnd('/') + "/list.json");

            json.WritePropertyName("security-advisories");
            json.WriteStartObject();

            json.WriteBoolean("metadata", true);
            json.WriteString("api-url", feed.ProGetBaseUrl.TrimEnd('/') + "/security-advisories");

            json.WriteEndObject(); // security-advisories

            json.WriteEndObject();

            return true;
        }
        else if (relativeUrl.Equals(PackageListUrl, StringComparison.OrdinalIgnoreCase))
        {
            apiContext.ValidatePrivileges(ProGetSecuredTask.FeedAccess, feed.FeedId);
            var filter = context.Request.QueryString["filter"];

            // An empty filter parameter is turned into null, so "?filter=" lists everything, just
            // as if the parameter were absent.
            var proGetPackages = await DB.Packages_GetPackagesAsync(feed.FeedId.ToString(), filter: AH.NullIf(filter, string.Empty));
            // Names use the form vendor/package. The set ignores case, so "Vendor/Lib" stored
            // locally and "vendor/lib" from a connector give one entry, keeping the spelling added
            // first.
            var packages = proGetPackages.Select(p => $"{p.PackageGroup_Name}/{p.Package_Name}").ToHashSet(StringComparer.OrdinalIgnoreCase);

            // Every connector is queried in sequence with the same filter, and the request's
            // cancellation token stops the enumeration if the client goes away.
            foreach (var connector in feed.Connectors)
            {
                await foreach (var packageName in connector.GetPackageListAsync(AH.NullIf(filter, string.Empty), context.CancellationToken))
                    packages.Add(packageName);
            }

            context.Response.ContentType = "application/json";
            using var json = new Utf8JsonWriter(context.Response.OutputStream);

            json.WriteStartObject();
            json.WritePropertyName("packageNames");
            json.WriteStartArray();

            foreach (var packageName in packages)
                json.WriteStringValue(packageName);

            json.WriteEndArray();
            json.WriteEndObject();

            return true;
        }
        else if (relativeUrl.Equals(PackageSearchUrl, StringComparison.OrdinalIgnoreCase))
        {
            apiContext.ValidatePrivileges(ProGetSecuredTask.FeedAccess, feed.FeedId);

            context.Response.ContentType = "application/json";
            var query = context.Request.QueryString["q"];
            // When per_page is missing, an empty string is parsed. If AH.ParseInt yields null, the
            // search below uses a limit of 1000.
            var limit = AH.ParseInt(context.Request.QueryString["per_page"] ?? string.Empty);

            using var writer = new Utf8JsonWriter(context.Response.OutputStream);
            writer.WriteStartObject();
            writer.WritePropertyName("results");
            writer.WriteStartArray();

            var results = await feed.SearchPackagesAsync(query?.Replace("*", "%"), limit ?? 1000, fetchAndCacheMetadata: true);

            foreach (var package in results.Results)
            {
                writer.WriteStartObject();
                writer.WriteString("name", package.GroupAndName);
                writer.WriteString("description", package.Summary.Text);
                // Each URL points at the same p2 metadata path that packages.json advertises,
                // built from the package's group and name.
                writer.WriteString("url", feed.ProGetBaseUrl.TrimEnd('/') + $"/p2/{package.Group}/{package.Name}.json");
                var metadata = await package.GetMetadataAsync();
                writer.WriteNumber("downloads", metadata.Downloads);
                writer.WriteEndObject();
            }

            writer.WriteEndArray();
            // The total counts only the results written here, which is at most the limit, not the
            // number of matches overall.
            writer.WriteNumber("total", results.Results.Count());

            writer.WriteEndObject();
            return true;
        }
        else
        {
            // False means the URL is not one of these three files, so the owning feed handler
            // moves on.
            return false;
        }
    }
}
