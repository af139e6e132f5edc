/*
 * Serves the per-package Composer endpoints by matching the feed-relative URL against four
 * start-anchored patterns in turn: dev metadata, package metadata, zip download and providers.
 * Each branch checks a privilege, writes its response, and returns true. If no pattern matches it
 * returns false, so the feed handler can try the next subhandler or answer 404. The metadata
 * branch streams every stored version of the package as a Composer JSON object, with dependency
 * sections written through WriteDependencies. It also honours If-Modified-Since through
 * ComposerFeedHandler.CheckModified.
 */
using System;
using System.Linq;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Composer;
using Privobex.Security;
using Privobex.ProGet.Vulnerabilities;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Composer
{
    internal sealed partial class ComposerPackageHandler : EndpointSubhandler<ComposerFeed>
    {
        /// <summary>
        /// The "~dev" form must be tried before PackageMetadataRegex. A second segment such as
        /// "pkg~dev" contains no slash, so the plain pattern would also match it.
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
        /// Patterns are anchored only at the start, so any text after ".json" or ".zip" is ignored.
        /// </summary>
        public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, ComposerFeed feed, string relativeUrl)
        {
            var devMatch = DevPackageMetadataRegex().Match(relativeUrl);
            if (devMatch.Success)
            {
                // The view privilege is checked before the package lookup, so it applies whether
                // or not the package exists.
                apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_ViewFeed, feed.FeedId);
                var group = devMatch.Groups[1].Value;
                var name = devMatch.Groups[2].Value;
                // The constructor receives the second path segment and then the first, the same
                // order the metadata and download branches use.
                var nameId = new PackageNameId(FeedType.Composer, name, group);
                var packageVersions = feed.GetPackagesAsync(nameId, null, true, context.CancellationToken);

                var exists = await packageVersions.AnyAsync();
                if (!exists)
                {
                    throw new HttpException(404, "Package not found");
                }

                // Once the package is known to exist, the branch answers with an empty version
                // list under "vendor/package" and an empty advisory list.
                context.Response.ContentType = "application/json";

                using var writer = new Utf8JsonWriter(context.Response.OutputStream);
                writer.WriteStartObject();
                writer.WriteString("minified", "composer/2.0");
                writer.WritePropertyName("packages");
                writer.WriteStartObject();
                writer.WritePropertyName(group + "/" + name);
                writer.WriteStartArray();
                writer.WriteEndArray();
                writer.WriteEndObject();
                writer.WritePropertyName("security-advisories");
                writer.WriteStartArray();
                writer.WriteEndArray();
                writer.WriteEndObject();

                return true;
            }

            var metadataMatch = PackageMetadataRegex().Match(relativeUrl);
            if (metadataMatch.Success)
            {
                apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_ViewFeed, feed.FeedId);

                var name = metadataMatch.Groups[1].Value;
                var group = metadataMatch.Groups[2].Value;

                var nameId = new PackageNameId(FeedType.Composer, group, name);

                var packageVersions = feed.GetPackagesAsync(nameId, null, true, context.CancellationToken);

                var exists = await packageVersions.AnyAsync();
                if (!exists)
                {
                    throw new HttpException(404, "Package not found");
                }

                // Last-modified is the newest Published time across all versions, with
                // DateTime.Now standing in for any version that has none. The value feeds both the
                // 304 check and the Last-Modified header.
                var modified = await packageVersions.MaxAsync(
                    pv => pv.Published ?? DateTime.Now);

                if (ComposerFeedHandler.CheckModified(context, modified))
                {
                    // A 304 returns with no body and no content type.
                    context.Response.StatusCode = 304;
                    return true;
                }

                context.Response.Cache.SetLastModified(modified);
                context.Response.ContentType = "application/json";

                using var writer = new Utf8JsonWriter(context.Response.OutputStream);

                writer.WriteStartObject();
                writer.WritePropertyName("packages");
                writer.WriteStartObject();
                // The key is built from the first and second path segments in URL order, matching
                // the form the dev branch writes.
                writer.WritePropertyName(name + "/" + group);
                writer.WriteStartArray();
                // packageVersions is enumerated here for the third time, after AnyAsync and
                // MaxAsync, and each version becomes one object in the array.
                await foreach (var package in packageVersions)
                {
                    writer.WriteStartObject();
                    writer.WriteString("name", package.Name);
                    writer.WriteString("description", package.Description.Text);

                    writer.WritePropertyName("keywords");
                    writer.WriteStartArray();
                    foreach (var keyword in package.Manifest.Keywords ?? [])
                        writer.WriteStringValue(keyword);
                    writer.WriteEndArray();

                    writer.WriteString("homepage", package.Manifest.Homepage ?? string.Empty);
                    if (!string.IsNullOrWhiteSpace(package.Manifest.Readme))
                        writer.WriteString("readme", package.Manifest.Readme);

                    writer.WritePropertyName("license");
                    writer.WriteStartArray();
                    foreach (var license in package.Manifest.License ?? [])
                        writer.WriteStringValue(license);
                    writer.WriteEndArray();

                    writer.WritePropertyName("authors");
                    writer.WriteStartArray();
                    foreach (var author in package.Manifest.Authors ?? [])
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

                    writer.WriteString("version", package.Version.ToString());
                    if (package.Version is PackageVersion<ComposerVersion> composerVersion)
                    {
                        if (composerVersion.Valid)
                            writer.WriteString("version_normalized", composerVersion.ParsedVersion.ToLegacyVersionString());
                        else if (Version.TryParse(composerVersion.OriginalString, out var parsedVersion))
                            writer.WriteString("version_normalized", parsedVersion.ToString());
                        else
                            writer.WriteString("version_normalized", package.Version.ToString());
                    }
                    else
                    {
                        writer.WriteString("version_normalized", package.Version.ToString() + ".0");
                    }

                    writer.WritePropertyName("dist");
                    writer.WriteStartObject();
                    // Trimming both sides leaves exactly one slash at the join, whether the base
                    // URL ends in '/' and the download path starts with '/' or neither does.
                    writer.WriteString("url", feed.ProGetBaseUrl.TrimEnd('/') + "/" + package.DownloadUrl.TrimStart('/'));
                    writer.WriteString("type", "zip");
                    writer.WriteEndObject();

                    writer.WriteString("type", package.Manifest.PackageType.ToString());

                    // Each support field is written only when it has non-blank text, so an
                    // all-blank Support still yields an empty "support" object.
                    var support = package.Manifest.Support;
                    if (support != null)
                    {
                        writer.WritePropertyName("support");
                        writer.WriteStartObject();
                        if (!string.IsNullOrWhiteSpace(support.Email))
                            writer.WriteString("email", support.Email);
                        if (!string.IsNullOrWhiteSpace(support.Issues))
                            writer.WriteString("issues", support.Issues);
                        if (!string.IsNullOrWhiteSpace(support.Forum))
                            writer.WriteString("forum", support.Forum);
                        if (!string.IsNullOrWhiteSpace(support.Wiki))
                            writer.WriteString("wiki", support.Wiki);
                        if (!string.IsNullOrWhiteSpace(support.Irc))
                            writer.WriteString("irc", support.Irc);
                        if (!string.IsNullOrWhiteSpace(support.Source))
                            writer.WriteString("source", support.Source);
                        if (!string.IsNullOrWhiteSpace(support.Docs))
                            writer.WriteString("docs", support.Docs);
                        if (!string.IsNullOrWhiteSpace(support.Rss))
                            writer.WriteString("rss", support.Rss);
                        if (!string.IsNullOrWhiteSpace(support.Chat))
                            writer.WriteString("chat", support.Chat);
                        if (!string.IsNullOrWhiteSpace(support.Security))
                            writer.WriteString("security", support.Security);
                        writer.WriteEndObject();
                    }

                    // An unpublished version reports the current UTC time.
                    writer.WriteString("time", package.Published ?? DateTime.UtcNow);

                    var autoLoadJson = package.Manifest.AutoLoadJson;
                    if (!string.IsNullOrWhiteSpace(autoLoadJson))
                    {
                        writer.WritePropertyName("autoload");
                        // Autoload and extra are stored as JSON text and written raw. With
                        // validation left on, Utf8JsonWriter throws if the stored text is not a
                        // single valid JSON value, which aborts the response mid-stream.
                        writer.WriteRawValue(autoLoadJson, false);
                    }

                    var extraJson = package.Manifest.ExtraJson;
                    if (!string.IsNullOrWhiteSpace(extraJson))
                    {
                        writer.WritePropertyName("extra");
                        writer.WriteRawValue(extraJson, false);
                    }

                    if (package.Manifest.Bin is { Length: > 0 })
                    {
                        writer.WritePropertyName("bin");
                        writer.WriteStartArray();
                        foreach (var bin in package.Manifest.Bin)
                            writer.WriteStringValue(bin);
                        writer.WriteEndArray();
                    }

                    // Null dependency arrays become empty ones, and WriteDependencies omits any
                    // section that has no entries.
                    WriteDependencies("require", package.Manifest.Dependencies ?? [], writer);
                    WriteDependencies("require-dev", package.Manifest.DevDependencies ?? [], writer);
                    WriteDependencies("conflict", package.Manifest.ConflictDependencies ?? [], writer);
                    WriteDependencies("replace", package.Manifest.ReplaceDependencies ?? [], writer);
                    WriteDependencies("provide", package.Manifest.ProvideDependencies ?? [], writer);
                    WriteDependencies("suggest", package.Manifest.SuggestedDependencies ?? [], writer);
                    writer.WriteEndObject();
                }
                // This closes the versions array and then the "packages" object, so
                // "security-advisories" is written at the top level of the document.
                writer.WriteEndArray();
                writer.WriteEndObject();

                writer.WritePropertyName("security-advisories");
                writer.WriteStartArray();
                // Advisories are listed when the feed config enables them, or when there is no
                // feed config at all. The array itself is always written, even when empty.
                if (feed.FeedConfig?.VulnerabilitiesEnabled ?? true)
                {
                    var vulnerabilities = VulnerabilityMan.GetVulnerabilitiesForPackageName(nameId);
                    foreach (var vulnerability in vulnerabilities)
                    {
                        writer.WriteStartObject();
                        writer.WriteString("advisoryId", vulnerability.PgvdId);
                        writer.WriteString("affectedVersions", vulnerability.AffectedVersions.ToString("C", null));
                        writer.WriteEndObject();
                    }
                }
                writer.WriteEndArray();

                writer.WriteEndObject();

                return true;
            }

            var packageMatch = DownloadRegex().Match(relativeUrl);
            if (packageMatch.Success)
            {
                // Downloads need the download privilege rather than the view privilege the other
                // branches check.
                apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_DownloadPackage, feed.FeedId);

                var group = packageMatch.Groups[1].Value;
                var name = packageMatch.Groups[2].Value;
                var packageVersion = packageMatch.Groups[3].Value;

                var package = await feed.GetPackageAsync(new PackageVersionId(new PackageNameId(FeedType.Composer, name, group), packageVersion), 
                    true, 
                    context.CancellationToken);

                if (package == null)
                {
                    throw new HttpException(404, $"Package {group}/{name} {packageVersion} not found.");
                }

                // Last-Modified uses the publish time converted to UTC, or the current UTC time
                // when there is none.
                var lastModified = package.Published?.ToUniversalTime() ?? DateTime.UtcNow;

                // The package can be found in the feed yet still have no content stream, which is
                // also reported as 404. The stream is disposed when the branch returns, after it
                // has been transmitted.
                using var packageStream = await feed.DownloadPackageAsync(package, apiContext, cancellationToken: context.CancellationToken);
                if (packageStream == null)
                {
                    throw new HttpException(404, $"Package {name} {packageVersion} not found.");
                }

                context.Response.Cache.SetLastModified(lastModified);

                // The stored file name, a generic binary content type and the recorded size are
                // passed along with the stream.
                await context.Response.TransmitStreamAsync(packageStream, package.FileName, "application/octet-stream", package.Size);

                return true;
            }

            var providersMatch = ProvidersRegex().Match(relativeUrl);
            if (providersMatch.Success)
            {
                // Whatever the two path segments are, this branch returns an empty providers list.
                apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_ViewFeed, feed.FeedId);

                context.Response.ContentType = "application/json";

                using var writer = new Utf8JsonWriter(context.Response.OutputStream);
                writer.WriteStartObject();
                writer.WritePropertyName("providers");
                writer.WriteStartArray();
                writer.WriteEndArray();
                writer.WriteEndObject();

                return true;
            }

            return false;
        }

        /// <summary>
        /// Writes prop as an object that maps each dependency's FullName to its version constraint.
        /// When deps is empty, nothing is written, not even the property name.
        /// </summary>
        private static void WriteDependencies(string prop, ComposerManifest.ComposerDependency[] deps, Utf8JsonWriter writer)
        {
            if (deps.Length > 0)
            {
                writer.WritePropertyName(prop);
                writer.WriteStartObject();
                foreach (var dep in deps)
                {
                    writer.WriteString(dep.FullName, dep.Version);
                }
                writer.WriteEndObject();
            }
        }
    }
}
