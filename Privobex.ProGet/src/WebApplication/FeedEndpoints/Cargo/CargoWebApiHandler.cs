/*
 * Implements the Cargo registry web API for a feed: publishing, search, per-crate version listing,
 * and yank/unyank. ProcessRequestAsync first tries the two fixed paths by exact string comparison,
 * then the three generated regexes in order. It returns false when nothing matches. Each branch
 * enforces the HTTP method and validates the feed privilege before the feed operation. It then
 * streams a JSON reply through a Utf8JsonWriter that is disposed, and so flushed, when the branch
 * returns.
 */
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Cargo;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Cargo;

internal sealed partial class CargoWebApiHandler : EndpointSubhandler<CargoFeed>
{
    private const string PublishApi = "api/v1/crates/new";
    private const string SearchApi = "api/v1/crates";

    /// <inheritdoc/>
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, CargoFeed feed, string relativeUrl)
    {
        // Exact, case-sensitive comparison: "api/v1/crates/new" is checked before any regex, so it
        // is never treated as a crate named "new".
        if (relativeUrl.Equals(PublishApi))
        {
            context.Request.EnsureMethod("PUT");
            apiContext.ValidatePrivileges(ProGetSecuredTask.FeedPublish, feed.FeedId);
            // Users without overwrite permission publish with CreateOnly, so re-publishing an
            // existing version goes through the feed with that restriction.
            await feed.AddPackageAsync(
                context.Request.InputStream,
                apiContext.CanOverwritePackage(feed.FeedId) ? InstallPackageOptions.None : InstallPackageOptions.CreateOnly,
                cancellationToken: default
            );

            using var jsonWriter = new Utf8JsonWriter(context.Response.OutputStream);
            jsonWriter.WriteStartObject();
            jsonWriter.WritePropertyName("ok");
            jsonWriter.WriteBooleanValue(true);
            jsonWriter.WriteEndObject();
            return true;
        }
        else if (relativeUrl.Equals(SearchApi))
        {
            context.Request.EnsureMethod("GET");
            apiContext.ValidatePrivileges(ProGetSecuredTask.FeedView, feed.FeedId);
            var query = context.Request.QueryString["q"];
            // When AH.ParseInt returns null, a page size of 10 is used.
            var perPage = AH.ParseInt(context.Request.QueryString["per_page"])
                ?? 10;
            var results = await feed.SearchLatestPackagesAsync(query ?? string.Empty, perPage, true);

            using var jsonWriter = new Utf8JsonWriter(context.Response.OutputStream);
            jsonWriter.WriteStartObject();
            jsonWriter.WritePropertyName("crates");
            jsonWriter.WriteStartArray();
            // Each search result is a group of package entries; only its first entry is reported
            // for the crate.
            foreach (var crate in results.Results)
            {
                var package = crate[0];
                jsonWriter.WriteStartObject();
                jsonWriter.WriteString("name", package.Name);
                jsonWriter.WriteString("max_version", package.Version.ToString());
                jsonWriter.WriteString("description", package.Summary ?? string.Empty);
                // Case-sensitive comparison with the raw query. When "q" is absent the query is
                // null and this is always false.
                jsonWriter.WriteBoolean("exact_match", package.Name.Equals(query));
                jsonWriter.WriteEndObject();
            }
            jsonWriter.WriteEndArray();
            jsonWriter.WritePropertyName("meta");
            jsonWriter.WriteStartObject();
            jsonWriter.WritePropertyName("total");
            // The total is the number of crates written in this response, not a count of all
            // matches in the feed.
            jsonWriter.WriteNumberValue(results.Results.Count());
            jsonWriter.WriteEndObject();
            jsonWriter.WriteEndObject();
            return true;
        }
        else if (VersionsRegex().Match(relativeUrl) is { Success: true } versionsMatch)
        {
            context.Request.EnsureMethod("GET");
            apiContext.ValidatePrivileges(ProGetSecuredTask.FeedView, feed.FeedId);

            var crateName = versionsMatch.Groups[1].Value;
            // Versions come from the feed and its connectors and are sorted ascending with the
            // default version comparer. For example, 1.2.0 is listed before 1.10.0 if that
            // comparer orders versions numerically.
            var packages = await feed.GetPackagesAsync(new(FeedType.Cargo, crateName, null), null, includeConnectors: true, context.CancellationToken)
                .OrderBy(p => p.Version, null)
                .ToListAsync();
            // A crate with no versions anywhere is reported as 404 rather than as an empty list.
            if (packages.Count == 0)
                throw new HttpException(404, "Could not find crate " + crateName);
            context.Response.ContentType = "application/json";

            using var jsonWriter = new Utf8JsonWriter(context.Response.OutputStream);

            jsonWriter.WriteStartObject();
            jsonWriter.WritePropertyName("versions");
            jsonWriter.WriteStartArray();
            foreach (var package in packages)
            {
                jsonWriter.WriteStartObject();
                // Optional fields are left out rather than written as null: checksum (lowercase or
                // uppercase hex as AH.FormatHex produces) only when a SHA-256 is known, and
                // crate_size only when the size is known.
                if (package.SHA256 != null)
                    jsonWriter.WriteString("checksum", AH.FormatHex(package.SHA256));
                jsonWriter.WriteString("crate", package.Name);
                jsonWriter.WriteString("num", package.Version.ToString());
                if (package.Size.HasValue)
                    jsonWriter.WriteNumber("crate_size", package.Size.Value);
                // Without a publish date, both timestamps fall back to the current UTC time, so
                // they change on every request.
                jsonWriter.WriteString("created_at", package.Published ?? DateTime.UtcNow);
                jsonWriter.WriteString("updated_at", package.Published ?? DateTime.UtcNow);
                // Trailing slashes are trimmed from the base URL to avoid a double slash. For
                // example, a base of "feeds/c/" and crate serde 1.0.0 give
                // "feeds/c/crates/serde/1.0.0/download".
                jsonWriter.WriteString("dl_path", feed.ProGetBaseUrl.TrimEnd('/') + $"/crates/{package.Name}/{package.Version}/download");
                jsonWriter.WriteNumber("downloads", package.Downloads ?? 0);
                // Each feature maps a name to an array of strings. The object is omitted when the
                // manifest or its feature map is missing.
                if (package.Manifest?.Features != null)
                {
                    jsonWriter.WritePropertyName("features");
                    jsonWriter.WriteStartObject();
                    foreach (var feature in package.Manifest.Features)
                    {
                        jsonWriter.WritePropertyName(feature.Key);
                        jsonWriter.WriteStartArray();
                        foreach (var value in feature.Value)
                            jsonWriter.WriteStringValue(value);
                        jsonWriter.WriteEndArray();
                    }
                    jsonWriter.WriteEndObject();
                }
                if (package.Manifest?.Features2 != null)
                {
                    jsonWriter.WritePropertyName("features2");
                    jsonWriter.WriteStartObject();
                    foreach (var feature in package.Manifest.Features2)
                    {
                        jsonWriter.WritePropertyName(feature.Key);
                        jsonWriter.WriteStartArray();
                        foreach (var value in feature.Value)
                            jsonWriter.WriteStringValue(value);
                        jsonWriter.WriteEndArray();
                    }
                    jsonWriter.WriteEndObject();
                }
                // Unlike rust_version below, license is always present and becomes JSON null when
                // the manifest or license is missing.
                jsonWriter.WriteString("license", package.Manifest?.License);
                if(!string.IsNullOrWhiteSpace(package.Manifest?.RustVersion))
                    jsonWriter.WriteString("rust_version", package.Manifest?.RustVersion);
                // Cargo's yanked flag is the inverse of the feed's listed state.
                jsonWriter.WriteBoolean("yanked", !package.Listed);
                jsonWriter.WriteEndObject();
            }
            jsonWriter.WriteEndArray();
            jsonWriter.WriteEndObject();

            return true;
        }
        else if (YankRegex().Match(relativeUrl) is { Success: true } yankMatch)
        {
            context.Request.EnsureMethod("DELETE");
            // Yanking requires the unlist privilege. It marks the version unlisted and does not
            // delete it.
            apiContext.ValidatePrivileges(ProGetSecuredTask.FeedUnlist, feed.FeedId);

            var crateName = yankMatch.Groups[1].Value;
            // Group 2 is the version segment exactly as it appears in the path.
            var version = yankMatch.Groups[2].Value;

            await feed.SetPackageStatusAsync(
                new PackageVersionId(new(FeedType.Cargo, crateName, null), version, default),
                new PackageStatus(Listed: false),
                true,
                context.CancellationToken
            );

            using var jsonWriter = new Utf8JsonWriter(context.Response.OutputStream);
            jsonWriter.WriteStartObject();
            jsonWriter.WritePropertyName("ok");
            jsonWriter.WriteBooleanValue(true);
            jsonWriter.WriteEndObject();
            return true;
        }
        else if (UnyankRegex().Match(relativeUrl) is { Success: true } unyankMatch)
        {
            // Unyank uses the same privilege as yank and relists the version through the same
            // status call.
            context.Request.EnsureMethod("PUT");
            apiContext.ValidatePrivileges(ProGetSecuredTask.FeedUnlist, feed.FeedId);

            var crateName = unyankMatch.Groups[1].Value;
            var version = unyankMatch.Groups[2].Value;

            await feed.SetPackageStatusAsync(
                new PackageVersionId(new(FeedType.Cargo, crateName, null), version, default),
                new PackageStatus(Listed: true),
                true,
                context.CancellationToken
            );

            using var jsonWriter = new Utf8JsonWriter(context.Response.OutputStream);
            jsonWriter.WriteStartObject();
            jsonWriter.WritePropertyName("ok");
            jsonWriter.WriteBooleanValue(true);
            jsonWriter.WriteEndObject();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Group 1 is a single path segment, so crate names cannot contain a slash.
    /// </summary>
    [GeneratedRegex(@"^api/v1/crates/(?<1>[^/]+)/versions", RegexOptions.ExplicitCapture)]
    private static partial Regex VersionsRegex();

    /// <summary>
    /// "yank" must directly follow the version segment, so an unyank path such as
    /// api/v1/crates/foo/1.0.0/unyank does not match here.
    /// </summary>
    [GeneratedRegex(@"^api/v1/crates/(?<1>[^/]+)/(?<2>[^/]+)/yank", RegexOptions.ExplicitCapture)]
    private static partial Regex YankRegex();

    [GeneratedRegex(@"^api/v1/crates/(?<1>[^/]+)/(?<2>[^/]+)/unyank", RegexOptions.ExplicitCapture)]
    private static partial Regex UnyankRegex();
}
