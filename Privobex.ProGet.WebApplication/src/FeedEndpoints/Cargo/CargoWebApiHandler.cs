/*
 * Implements part of the Cargo registry web API for a feed: publishing a crate, searching, listing
 * a crate's versions, and yanking or unyanking a version. ProcessRequestAsync tests the relative
 * URL against two exact paths and then three regexes in turn. The first route that matches
 * enforces its HTTP method, checks the matching feed privilege, performs the feed operation and
 * writes a JSON reply. It returns true once a route has handled the request and false when none
 * matched.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Cargo;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

#nullable enable
namespace Privobex.ProGet.WebApplication.FeedEndpoints.Cargo;

internal sealed partial class CargoWebApiHandler : EndpointSubhandler<CargoFeed>
{
    /// <summary>
    /// Compared with string.Equals, which is ordinal and case-sensitive, so "API/v1/crates/new" or
    /// a trailing slash will not match.
    /// </summary>
    private const string PublishApi = "api/v1/crates/new";
    private const string SearchApi = "api/v1/crates";

    /// <summary>
    /// Anchored only at the start, so text after "versions" is still accepted. Group 1 is the crate
    /// name and cannot contain a slash.
    /// </summary>
    [GeneratedRegex("^api/v1/crates/(?<1>[^/]+)/versions", RegexOptions.ExplicitCapture)]
    private static partial Regex VersionsRegex();

    /// <summary>
    /// Group 1 is the crate and group 2 the version. "api/v1/crates/ffmpeg/3.4.0/unyank" does not
    /// match here, because "/unyank" does not begin with "/yank", so the yank and unyank routes
    /// never take each other's URLs.
    /// </summary>
    [GeneratedRegex("^api/v1/crates/(?<1>[^/]+)/(?<2>[^/]+)/yank", RegexOptions.ExplicitCapture)]
    private static partial Regex YankRegex();

    [GeneratedRegex("^api/v1/crates/(?<1>[^/]+)/(?<2>[^/]+)/unyank", RegexOptions.ExplicitCapture)]
    private static partial Regex UnyankRegex();

    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, CargoFeed feed, string relativeUrl)
    {
        // Checked before the regexes, though "api/v1/crates/new" would satisfy none of them, since
        // each needs more segments.
        if (relativeUrl.Equals(PublishApi))
        {
            context.Request.EnsureMethod("PUT");

            apiContext.ValidatePrivileges(ProGetSecuredTask.FeedPackagesAdd, feed.FeedId);

            // The request body is passed to the feed as the crate upload. Callers allowed to
            // overwrite replace an existing version, while for others the add fails if the version
            // already exists.
            await feed.AddPackageAsync(
                packageContents: context.Request.InputStream,
                options: apiContext.CanOverwritePackage(feed.FeedId) ? InstallPackageOptions.Overwrite : InstallPackageOptions.ThrowIfExists,
                returnInfo: true
            );

            // Utf8JsonWriter writes UTF-8 straight to the output stream, and disposal at the end
            // of the block flushes it. The body is complete only after that point. The reply is
            // {"ok":true}.
            using var writer = new Utf8JsonWriter(context.Response.OutputStream);

            writer.WriteStartObject();
            writer.WritePropertyName("ok");
            writer.WriteBooleanValue(true);
            writer.WriteEndObject();

            return true;
        }

        else if (relativeUrl.Equals(SearchApi))
        {
            context.Request.EnsureMethod("GET");

            apiContext.ValidatePrivileges(ProGetSecuredTask.FeedView, feed.FeedId);

            var query = context.Request.QueryString["q"]; // name of the crate to search for
            // When per_page parses to null, as when it is absent, 10 results are requested.
            var maxResults = AH.ParseInt(context.Request.QueryString["per_page"]) ?? 10; // Number of results to return. Defaults to 10.
            // A missing q is sent as an empty string, and onlyListed keeps yanked versions out of
            // the results.
            var searchResults = await feed.SearchPackagesAsync(query ?? string.Empty, maxResults, onlyListed: true);

            using var writer = new Utf8JsonWriter(context.Response.OutputStream);

            writer.WriteStartObject();
            writer.WritePropertyName("crates");
            writer.WriteStartArray();

            foreach (var result in searchResults.Results)
            {
                // https://doc.rust-lang.org/cargo/reference/registry-web-api.html#search-response
                writer.WriteStartObject();
                writer.WriteString("name", result.Name);
                writer.WriteString("max_version", result.Version.ToString());
                writer.WriteString("description", result.Summary?.Text ?? string.Empty);
                // Compares case-sensitively with the raw query, so "Serde" against crate "serde"
                // gives false. A missing query always gives false.
                writer.WriteBoolean("exact_match", result.Name.Equals(query));
                writer.WriteEndObject();
            }

            writer.WriteEndArray();

            writer.WritePropertyName("meta");
            writer.WriteStartObject();
            writer.WritePropertyName("total");
            // total is the count of results written, not of all matches, and getting it enumerates
            // Results a second time.
            writer.WriteNumberValue(searchResults.Results.Count());
            writer.WriteEndObject();
            writer.WriteEndObject();

            return true;
        }

        // 'versions' to get json of all releases of a particular crate
        var versionsRegex = VersionsRegex().Match(relativeUrl);
        if (versionsRegex.Success)
        {
            context.Request.EnsureMethod("GET");

            apiContext.ValidatePrivileges(ProGetSecuredTask.FeedView, feed.FeedId);

            var crateName = versionsRegex.Groups[1].Value;

            // Versions come back in ascending version order, e.g. 0.9.0, 1.0.0, 1.2.0.
            var packages = await 
            (
                from p in feed.GetPackagesAsync(new PackageNameId(FeedType.Cargo, crateName), null, true, context.CancellationToken)
                orderby p.Version
                select p
            ).ToListAsync();

            // An empty list is answered with 404 before any of the body is written.
            if (packages.Count <= 0)
                throw new HttpException(404, $"Could not find crate {crateName}");

            context.Response.ContentType = "application/json";

            using var writer = new Utf8JsonWriter(context.Response.OutputStream);

            writer.WriteStartObject();
            writer.WritePropertyName("versions");
            writer.WriteStartArray();

            foreach (var package in packages)
            {
                writer.WriteStartObject();

                // checksum is left out for packages with no stored SHA256 rather than written
                // empty.
                if (package.SHA256 != null)
                    writer.WriteString("checksum", AH.FormatHex(package.SHA256));

                writer.WriteString("crate", package.Name);
                writer.WriteString("num", package.Version.ToString());

                if (package.Size != null)
                    writer.WriteNumber("crate_size", package.Size.Value);

                // Both timestamps use the published date. When that is unknown, the current UTC
                // time is used, so the value changes on every request.
                writer.WriteString("created_at", package.Published ?? DateTime.UtcNow);
                writer.WriteString("updated_at", package.Published ?? DateTime.UtcNow);
                // Built from the feed's base URL with any trailing slash removed. A base ending
                // ".../cargo/" with crate serde 1.0.0 gives
                // ".../cargo/crates/serde/1.0.0/download".
                writer.WriteString("dl_path", $"{feed.ProGetBaseUrl.TrimEnd('/')}/crates/{package.Name}/{package.Version.ToString()}/download");

                writer.WriteNumber("downloads", package.Downloads ?? 0);
                // features is always written. It is an empty object when the manifest has no
                // features; otherwise each feature maps to an array of its entries.
                writer.WritePropertyName("features");
                writer.WriteStartObject();

                if (package.Manifest?.Features != null)
                {
                    foreach (var f in package.Manifest.Features)
                    {
                        writer.WritePropertyName(f.Key);
                        writer.WriteStartArray();
                        foreach (var v in f.Value)
                        {
                            writer.WriteStringValue(v);
                        }

                        writer.WriteEndArray();
                    }
                }

                writer.WriteEndObject();
                

                // A null license is written as JSON null, while rust_version is left out entirely
                // when blank.
                writer.WriteString("license", package.Manifest?.License);
                if (!String.IsNullOrWhiteSpace(package.Manifest?.RustVersion))
                    writer.WriteString("rust_version", package.Manifest?.RustVersion);
                // yanked is the inverse of the listed flag that the yank and unyank routes below
                // set.
                writer.WriteBoolean("yanked", !package.Listed);

                writer.WriteEndObject();

            }


            writer.WriteEndArray();
            writer.WriteEndObject();

            return true;
        }


        // Yanking a crate version makes the crate version unavailable to be downloaded. Requests for new crates to satisfy dependencies will not include yanked versions, but existing Cargo.lock files that need a yanked crate will continue to work. Additionally, cargo install and cargo new will continue to work.

        // DELETE /<version>/yank

        // /api/v1/crates/ffmpeg/3.4.0/yank 

        var yankRegex = YankRegex().Match(relativeUrl);
        // Unlisting needs delete rights, and the version text goes to the feed exactly as it
        // appears in the URL.
        if (yankRegex.Success)
        {
            context.Request.EnsureMethod("DELETE");

            apiContext.ValidatePrivileges(ProGetSecuredTask.FeedPackagesDelete, feed.FeedId);

            var crateName = yankRegex.Groups[1].Value;
            var version = yankRegex.Groups[2].Value;

            var id = new PackageVersionId(new PackageNameId(FeedType.Cargo, crateName), version);

            await feed.SetPackageStatusAsync(id, new PackageStatus(listed: false), context.CancellationToken);
            

            using var writer = new Utf8JsonWriter(context.Response.OutputStream);

            writer.WriteStartObject();
            writer.WritePropertyName("ok");
            writer.WriteBooleanValue(true);
            writer.WriteEndObject();

            return true;
        }

        // Mirrors the yank route but takes PUT and relists the version. It still requires the
        // delete privilege.
        var unyankRegex = UnyankRegex().Match(relativeUrl);
        if (unyankRegex.Success)
        {
            context.Request.EnsureMethod("PUT");

            apiContext.ValidatePrivileges(ProGetSecuredTask.FeedPackagesDelete, feed.FeedId);

            var crateName = unyankRegex.Groups[1].Value;
            var version = unyankRegex.Groups[2].Value;

            var id = new PackageVersionId(new PackageNameId(FeedType.Cargo, crateName), version);

            await feed.SetPackageStatusAsync(id, new PackageStatus(listed: true), context.CancellationToken);

            using var writer = new Utf8JsonWriter(context.Response.OutputStream);

            writer.WriteStartObject();
            writer.WritePropertyName("ok");
            writer.WriteBooleanValue(true);
            writer.WriteEndObject();

            return true;
        }

        // No route matched, and nothing has been written to the response.
        return false;
    }
}
