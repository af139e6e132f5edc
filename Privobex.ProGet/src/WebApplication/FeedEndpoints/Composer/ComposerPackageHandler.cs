/*
 * Serves the read and download requests of a Composer package feed by matching the feed-relative
 * URL against four start-anchored patterns in a fixed order and answering the first that matches.
 * Each matching branch first checks the caller's privilege on the feed. It then either streams a
 * JSON document straight to the response with a Utf8JsonWriter, or transmits the package archive.
 * Package data comes from the feed's package queries with connectors included, and the security
 * advisories come from VulnerabilityMan. When no pattern matches, the method returns false and
 * writes nothing.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Composer;
using Privobex.ProGet.Vulnerabilities;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Microsoft.AspNetCore.Http;

#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Composer;

/// <summary>
/// https://github.com/composer/composer/blob/main/doc/articles/vendor-repositories.md#packages
/// </summary>
internal sealed partial class ComposerPackageHandler : EndpointSubhandler<ComposerFeed>
{
    /// <summary>
    /// The patterns are tested in field order, and the dev pattern must come first: the plain
    /// metadata pattern's second group would also match a name such as "console~dev". None of the
    /// patterns has an end anchor. ExplicitCapture keeps only the groups named 1, 2 and 3.
    /// </summary>
    [GeneratedRegex("^p2/(?<1>[^/]+)/(?<2>[^/]+)~dev\\.json", RegexOptions.ExplicitCapture)]
    private static partial Regex DevPackageMetadataRegex();
    [GeneratedRegex("^p2/(?<1>[^/]+)/(?<2>[^/]+)\\.json", RegexOptions.ExplicitCapture)]
    private static partial Regex PackageMetadataRegex();
    [GeneratedRegex("^download/(?<1>[^/]+)/(?<2>[^/]+)/(?<3>[^/]+)\\.zip", RegexOptions.ExplicitCapture)]
    private static partial Regex DownloadRegex();
    [GeneratedRegex("^providers/(?<1>[^/]+)/(?<2>[^/]+)\\.json", RegexOptions.ExplicitCapture)]
    private static partial Regex ProvidersRegex();

    /// <summary>
    /// Returns true once a branch has written a response, and false when no pattern matched.
    /// Requests with no matching package throw HttpException(404) before any header or body is
    /// written.
    /// </summary>
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, ComposerFeed feed, string relativeUrl)
    {
        // https://repo.packagist.org/p2/symfony/console~dev.json is used for 'composer update foo/dev-main'

        var m = DevPackageMetadataRegex().Match(relativeUrl);
        if (m.Success)
        {
            // Reading metadata requires the PackageFeedDesign privilege. This check runs before
            // any lookup, so callers without it learn nothing about whether the package exists.
            apiContext.ValidatePrivileges(ProGetSecuredTask.PackageFeedDesign, feed.FeedId);

            var vendor = m.Groups[1].Value;
            var name = m.Groups[2].Value;

            // PackageNameId receives the second URL segment before the first. The metadata and
            // download branches pass the same order.
            var packages = feed.GetPackagesAsync(new PackageNameId(FeedType.Composer, name, vendor), null, includeConnectors: true, context.CancellationToken);

            // The dev document lists no versions at all. The lookup only decides between a 404 and
            // an empty, minified document for a package that exists.
            if (!await packages.AnyAsync().ConfigureAwait(false))
                throw new HttpException(404, "Package not found");

            context.Response.ContentType = "application/json";
            using var writer = new Utf8JsonWriter(context.Response.OutputStream);

            writer.WriteStartObject();
            writer.WriteString("minified", "composer/2.0");
            writer.WritePropertyName("packages");
            writer.WriteStartObject();
            writer.WritePropertyName(vendor + "/" + name);
            writer.WriteStartArray();

            // empty packageVersion for dev
            writer.WriteEndArray();

            writer.WriteEndObject();
            writer.WritePropertyName("security-advisories");
            writer.WriteStartArray();
            writer.WriteEndArray();
            writer.WriteEndObject();

            return true;
        }

        // https://repo.packagist.org/p2/symfony/console.json is used for normal updates and installs
        m = PackageMetadataRegex().Match(relativeUrl);
        if (m.Success)
        {
            apiContext.ValidatePrivileges(ProGetSecuredTask.PackageFeedDesign, feed.FeedId);

            // Here name holds the first URL segment and vendor the second, the reverse of the
            // other branches. The constructor therefore again gets the second segment first, and
            // the key written below is still first/second.
            var name = m.Groups[1].Value;
            var vendor = m.Groups[2].Value;
            var pnid = new PackageNameId(FeedType.Composer, vendor, name);
            var packages = feed.GetPackagesAsync(pnid, null, includeConnectors: true, context.CancellationToken);
            if (!await packages.AnyAsync().ConfigureAwait(false))
                throw new HttpException(404, "Package not found");

            // Versions without a Published date count as the current local time. A package with
            // any such version therefore always looks newly modified.
            var lastModified = await packages.Select(pv => pv.Published ?? DateTime.Now).MaxAsync().ConfigureAwait(false);
            // When CheckModified returns true, the branch answers 304 and returns before the
            // content type or any JSON is written.
            if (ComposerFeedHandler.CheckModified(context, lastModified))
            {
                context.Response.StatusCode = 304;
                return true;
            }

            context.Response.Cache.SetLastModified(lastModified);
            context.Response.ContentType = "application/json";

            using var writer = new Utf8JsonWriter(context.Response.OutputStream);

            writer.WriteStartObject();
            writer.WritePropertyName("packages");
            writer.WriteStartObject();
            writer.WritePropertyName(name + "/" + vendor);

            writer.WriteStartArray();

            // Writes one object per package version, in the order the query yields them. Null
            // manifest collections become empty arrays, and optional strings are left out when
            // blank.
            await foreach (var pv in packages)
            {
                writer.WriteStartObject();

                writer.WriteString("name", pv.Name);
                writer.WriteString("description", pv.Description.Text);

                writer.WritePropertyName("keywords");
                writer.WriteStartArray();
                foreach (var kw in pv.Manifest.Keywords ?? [])
                {
                    writer.WriteStringValue(kw);
                }
                writer.WriteEndArray();

                // Unlike readme and the author fields, homepage is always written, as an empty
                // string when missing.
                writer.WriteString("homepage", pv.Manifest.Homepage ?? string.Empty );

                if (!string.IsNullOrWhiteSpace(pv.Manifest.Readme))
                    writer.WriteString("readme", pv.Manifest.Readme);

                writer.WritePropertyName("license");
                writer.WriteStartArray();
                foreach (var li in pv.Manifest.License ?? [])
                {
                    writer.WriteStringValue(li);
                }
                writer.WriteEndArray();

                writer.WritePropertyName("authors");
                writer.WriteStartArray();
                foreach (var author in pv.Manifest.Authors ?? [])
                {
                    writer.WriteStartObject();
                    writer.WriteString("name", author.Name);

                    if (!string.IsNullOrWhiteSpace(author.Email))
                        writer.WriteString("email", author.Email);

                    if (!string.IsNullOrWhiteSpace(author.Homepage))
                        writer.WriteString("homepage", author.Homepage);

                    if (!string.IsNullOrWhiteSpace(author.Role))
                        writer.WriteString("role", author.Role);

                    writer.WriteEndObject();
                }
                writer.WriteEndArray();

                writer.WriteString("version", pv.Version.ToString());
                if (pv.Version is PackageVersion<ComposerVersion> cv)
                {
                    if (cv.Valid)
                        writer.WriteString("version_normalized", cv.ParsedVersion.ToLegacyVersionString());
                    else if (System.Version.TryParse(cv.OriginalString, out var v))
                        writer.WriteString("version_normalized", v.ToString());
                    else
                        writer.WriteString("version_normalized", pv.Version.ToString());
                }
                else
                {
                    writer.WriteString("version_normalized", pv.Version + ".0");
                }

                writer.WritePropertyName("dist");
                writer.WriteStartObject();
                // Trimming both sides joins the base URL and the download path with exactly one
                // slash, whether either side had one or not.
                writer.WriteString("url", feed.ProGetBaseUrl.TrimEnd('/') + "/" + pv.DownloadUrl.TrimStart('/'));
                writer.WriteString("type", "zip");
                writer.WriteEndObject();

                writer.WriteString("type", pv.Manifest.PackageType);
                if (pv.Manifest.Support != null)
                {
                    writer.WritePropertyName("support");
                    writer.WriteStartObject();
                    if (!string.IsNullOrWhiteSpace(pv.Manifest.Support.Email))
                        writer.WriteString("email", pv.Manifest.Support.Email);
                    if (!string.IsNullOrWhiteSpace(pv.Manifest.Support.Issues))
                        writer.WriteString("issues", pv.Manifest.Support.Issues);
                    if (!string.IsNullOrWhiteSpace(pv.Manifest.Support.Forum))
                        writer.WriteString("forum", pv.Manifest.Support.Forum);
                    if (!string.IsNullOrWhiteSpace(pv.Manifest.Support.Wiki))
                        writer.WriteString("wiki", pv.Manifest.Support.Wiki);
                    if (!string.IsNullOrWhiteSpace(pv.Manifest.Support.Irc))
                        writer.WriteString("irc", pv.Manifest.Support.Irc);
                    if (!string.IsNullOrWhiteSpace(pv.Manifest.Support.Source))
                        writer.WriteString("source", pv.Manifest.Support.Source);
                    if (!string.IsNullOrWhiteSpace(pv.Manifest.Support.Docs))
                        writer.WriteString("docs", pv.Manifest.Support.Docs);
                    if (!string.IsNullOrWhiteSpace(pv.Manifest.Support.Rss))
                        writer.WriteString("rss", pv.Manifest.Support.Rss);
                    if (!string.IsNullOrWhiteSpace(pv.Manifest.Support.Chat))
                        writer.WriteString("chat", pv.Manifest.Support.Chat);
                    if (!string.IsNullOrWhiteSpace(pv.Manifest.Support.Security))
                        writer.WriteString("security", pv.Manifest.Support.Security);
                    writer.WriteEndObject();
                }

                // A missing publish date is written as the current UTC time. The writer emits
                // DateTime values in ISO 8601 form.
                writer.WriteString("time", pv.Published ?? DateTime.UtcNow);

                // autoload and extra are stored as JSON text and copied verbatim with
                // WriteRawValue. Utf8JsonWriter validates raw values by default, so malformed
                // stored JSON throws partway through the response.
                if (pv.Manifest.AutoLoadJson is string autoLoadJson && !string.IsNullOrWhiteSpace(autoLoadJson))
                {
                    writer.WritePropertyName("autoload");
                    writer.WriteRawValue(autoLoadJson);
                }

                if (pv.Manifest.ExtraJson is string extraJson && !string.IsNullOrWhiteSpace(extraJson))
                {
                    writer.WritePropertyName("extra");
                    writer.WriteRawValue(extraJson);
                }

                if (pv.Manifest.Bin?.Length > 0)
                {
                    writer.WritePropertyName("bin");
                    writer.WriteStartArray();
                    foreach (var fp in pv.Manifest.Bin)
                    {
                        writer.WriteStringValue(fp);
                    }
                    writer.WriteEndArray();
                }

                // Each dependency group is written only when it has entries, so an empty require
                // list leaves no key at all.
                writeDeps("require", pv.Manifest.Dependencies ?? []);
                writeDeps("require-dev", pv.Manifest.DevDependencies ?? []);
                writeDeps("conflict", pv.Manifest.ConflictDependencies ?? []);
                writeDeps("replace", pv.Manifest.ReplaceDependencies ?? []);
                writeDeps("provide", pv.Manifest.ProvideDependencies ?? []);
                writeDeps("suggest", pv.Manifest.SuggestedDependencies ?? []);

                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();

            writer.WritePropertyName("security-advisories");
            writer.WriteStartArray();

            // The pattern is true when the feed has no FeedConfig, or when its features include
            // vulnerability scanning. The advisories array is written in every case and is simply
            // empty when scanning is disabled.
            if (feed.FeedConfig is not { } feedConfig || feedConfig.FeedFeatures.HasFlag(FeedFeatures.VulnerabilityScanning))
            {
                foreach (var vuln in VulnerabilityMan.EnumerateVulnerabilitiesForPackageName(pnid))
                {
                    writer.WriteStartObject();
                    writer.WriteString("advisoryId", vuln.PgvdId);
                    // Only the first affected package's range is used. When the vulnerability
                    // lists no packages, the null-conditional yields null and the writer emits a
                    // JSON null.
                    writer.WriteString("affectedVersions", vuln.Packages.FirstOrDefault()?.AffectedVersions.ToString("C", null));
                    writer.WriteEndObject();
                }
            }

            writer.WriteEndArray();
            writer.WriteEndObject();

            return true;

            // This local function writes into the enclosing writer, so it must only be called
            // while a version object is open. Each dependency becomes a property whose name is the
            // package name and whose value is its constraint.
            void writeDeps(string prop, ComposerManifest.ComposerDependency[] deps)
            {
                if (deps.Length > 0)
                {
                    writer.WritePropertyName(prop);
                    writer.WriteStartObject();
                    foreach (var d in deps)
                    {
                        writer.WriteString(d.FullName, d.Version);
                    }
                    writer.WriteEndObject();
                }
            }
        }

        // https://repo.packagist.org/download/symfony/console/7.3.0.zip
        m = DownloadRegex().Match(relativeUrl);
        if (m.Success)
        {
            // Downloads require PackageFeedDownload, unlike the metadata routes, which require
            // PackageFeedDesign.
            apiContext.ValidatePrivileges(ProGetSecuredTask.PackageFeedDownload, feed.FeedId);

            var vendor = m.Groups[1].Value;
            var name = m.Groups[2].Value;
            var version = m.Groups[3].Value;

            var package = await feed.GetPackageAsync(new PackageVersionId(new PackageNameId(FeedType.Composer, name, vendor), version), includeConnectors: true, context.CancellationToken).ConfigureAwait(false)
                ?? throw new HttpException(404, $"Package {vendor}/{name} {version} not found.");

            // lastModified is converted to UTC for the Last-Modified header. A missing publish
            // date becomes the time of the request.
            DateTime lastModified = (package.Published ?? DateTime.UtcNow).ToUniversalTime();
                
            // DownloadPackageAsync can return null even after the package record was found, which
            // also yields a 404. The using statement disposes the stream after transmission
            // finishes.
            using var stream = await feed.DownloadPackageAsync(package, apiContext, OpenPackageOptions.Default, context.CancellationToken).ConfigureAwait(false)
                ?? throw new HttpException(404, $"Package {name} {version} not found.");

            context.Response.Cache.SetLastModified(lastModified);
            // The package's stored file name and size are passed along with a generic binary
            // content type.
            await context.Response.TransmitStreamAsync(stream, package.FileName, "application/octet-stream", package.Size).ConfigureAwait(false);
            return true;
        }

        m = ProvidersRegex().Match(relativeUrl);
        if (m.Success)
        {
            // Every providers request gets the same empty list, whatever vendor and name it names.
            // The privilege check is the only work done with the feed.
            apiContext.ValidatePrivileges(ProGetSecuredTask.PackageFeedDesign, feed.FeedId);

            context.Response.ContentType = "application/json";
            using var writer = new Utf8JsonWriter(context.Response.OutputStream);

            writer.WriteStartObject();
            writer.WritePropertyName("providers");
            writer.WriteStartArray();
            writer.WriteEndArray();
            writer.WriteEndObject();

            return true;
        }

        // None of the four patterns matched, so nothing has been written to the response.
        return false;
    }
}
