/*
 * Serves NuGet v3 registration documents for a NuGet feed. ProcessRequestAsync splits the path
 * into a package ID and a file name, loads every version of that ID, and writes either the whole
 * registration index or a single version's leaf with Utf8JsonWriter. The index path calls
 * WritePackage for each version, which nests the full catalog entry from WriteCatalogEntry,
 * including vulnerability entries when the feed enables them. Url and GetResponseStream both
 * follow the gzipFormat flag fixed in the constructor, so each instance serves only the plain or
 * only the gzip URL space.
 */
using System.Text.Json;
using Privobex.Diagnostics;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Feeds.NuGet.V3;
using Privobex.ProGet.Vulnerabilities.VulnerabilityMan;
using Privobex.ProGet.WebApplication.Api;
using Privobex.ProGet.WebApplication.Pages.Vulnerabilities;
using Privobex.ProGet.WebApplication.Security;
using Privobex.SDK;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.NuGet.V3;

internal sealed class PackageMetadataHandler : NuGetV3Resource
{
    /// <summary>
    /// Set once in the constructor; it decides both the URL segment that Url builds and whether
    /// GetResponseStream compresses the body.
    /// </summary>
    private readonly bool gzipFormat;

    /// <summary>
    /// The gzip flag chooses the resource ID passed to the base ("registrations-gz/" or
    /// "registrations/") and, through GetServiceTypes, the service types that are advertised.
    /// </summary>
    public PackageMetadataHandler(bool gzip)
        : base(
            gzip ? "registrations-gz/" : "registrations/",
            "Base URL of Azure storage where NuGet package registration info is stored in GZIP format. This base URL includes SemVer 2.0.0 packages.",
            GetServiceTypes(gzip)
        )
    {
        this.gzipFormat = gzip;
    }

    public override async Task ProcessRequestAsync(NuGetFeed feed, AhHttpContext context, WebApiContext apiContext, string relativeUrl)
    {
        // Expects exactly "{id}/{file}"; "my.pkg/index.json" gives ["my.pkg", "index.json"], while
        // "my.pkg" or "a/b/c" fail the length check and get a 404.
        var parts = relativeUrl.Split(['/'], StringSplitOptions.None);
        if (parts.Length != 2)
        {
            context.Response.StatusCode = 404;
            return;
        }

        // The ID segment arrives percent-encoded, so it is unescaped before the feed lookup.
        var id = Uri.UnescapeDataString(parts[0]);
        context.Response.ContentType = "application/json";
        var packages = await feed.GetPackageV3Async(id);
        // An ID with no versions in the feed gets a 404 for both the index and the single-version
        // URLs.
        if (packages.Count <= 0)
        {
            context.Response.StatusCode = 404;
            return;
        }

        // The file name is compared case-insensitively, so "INDEX.JSON" also returns the full
        // index.
        if (parts[1].Equals("index.json", StringComparison.OrdinalIgnoreCase))
        {
            // can be one large response because every version is listed; this is subpar compared to using "pages"
            // and besides, JSON is not great for streaming since the UTF8Writer is not async
            using (var stream = GetResponseStream(context.Response))
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();
                // The index always holds exactly one page, and every version is inlined in it.
                writer.WriteNumber("count", 1);
                writer.WriteStartArray("items");
                writer.WriteStartObject();
                writer.WriteNumber("count", packages.Count);

                // Because packages is non-empty here, the loop below always assigns both bounds,
                // and they become the page's lower and upper values.
                PackageVersion<NuGetVersion>? lowestVersion = null;
                PackageVersion<NuGetVersion>? highestVersion = null;

                // Find any vulnerable versions
                var vulnerabilitiesForPackageName = (feed.FeedConfig?.VulnerabilitiesEnabled ?? false) ? VulnerabilityMan.GetVulnerabilitiesForPackageName(new PackageNameId(Feeds.FeedType.NuGet, id)).ToList() : [];

                writer.WriteStartArray("items");
                foreach (var package in packages)
                {
                    // Uses the comparison operators of PackageVersion<NuGetVersion>, so the order
                    // does not depend on the feed's ordering; with versions 1.0.0, 2.0.0 and 1.5.0
                    // the bounds end up as 1.0.0 and 2.0.0.
                    if (lowestVersion == null || package.Version < lowestVersion)
                        lowestVersion = package.Version;
                    if (highestVersion == null || package.Version > highestVersion)
                        highestVersion = package.Version;

                    // Narrows the package-wide advisory list to the ones whose affected range
                    // covers this version. When vulnerabilities are disabled, the list is empty
                    // rather than null, so WriteCatalogEntry writes no vulnerabilities array.
                    var packageVulns = vulnerabilitiesForPackageName
                        .Where(v => v.AffectedVersions.IsVersionAffected(package.Version))
                        .ToList();
                    WritePackage(feed, writer, package, packageVulns);
                }
                writer.WriteEndArray();
                // The parent link uses the lower-cased ID so it matches the registration URLs
                // written per package.
                writer.WriteString("parent", Url(feed.ProGetBaseUrl, id.ToLowerInvariant() + "/index.json"));
                writer.WriteString("lower", lowestVersion?.ToString());
                writer.WriteString("upper", highestVersion?.ToString());
                writer.WriteEndObject();
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
            return;
        }
        else if (parts[1].EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            // Any other file ending in .json is treated as a version leaf, for example
            // "1.2.3.json".
            var versionStr = parts[1];
            // Strips the five-character ".json" suffix, turning "1.2.3.json" into "1.2.3" before
            // parsing.
            var version = PackageVersion<NuGetVersion>.Parse(versionStr[..^".json".Length]);
            // Matches by version equality, so a request only finds a version that the feed
            // actually returned for this ID.
            var package = packages.FirstOrDefault(p => p.Version == version);
            if (package != null)
            {
                using (var stream = GetResponseStream(context.Response))
                using (var writer = new Utf8JsonWriter(stream))
                {
                    // The return inside the using blocks still disposes the writer and stream,
                    // which flushes the JSON and, in gzip mode, finishes the compressed data.
                    WriteRegistrationData(feed, writer, package);
                    return;
                }
            }
        }

        // Reached when the file name does not end in .json or when no version matches the parsed
        // one.
        context.Response.StatusCode = 404;
    }

    /// <summary>
    /// Writes a catalog entry for one package version. When propertiesOnly is true, the caller must
    /// already have an object open, because only properties are written. When vulns is null, the
    /// vulnerabilities property is skipped entirely.
    /// </summary>
    public static void WriteCatalogEntry(Utf8JsonWriter writer, Feeds.NuGet.NuGetFeed feed, NuGetPackageV3 package, IList<PackageVulnerability>? vulns, bool propertiesOnly = false)
    {
        // Failures while building vulnerability data are logged at debug level and swallowed, so
        // the rest of the catalog entry is still written.
        void writeVulnerabilityData(Feeds.NuGet.NuGetFeed feed, Utf8JsonWriter writer, NuGetPackageV3 package, IList<PackageVulnerability> vulns)
        {
            try
            {
                // With an empty list, no vulnerabilities property is written at all.
                if (vulns.Count > 0)
                {
                    writer.WriteStartArray("vulnerabilities");

                    // On the free edition or an invalid license, a single entry with severity 3
                    // links to the free details page, however many advisories matched.
                    if (Privobex.ProGet.Licensing.LicensingInformation.IsFreeEditionOrInvalid)
                    {
                        writer.WriteStartObject();
                        writer.WriteString("advisoryUrl", ConfigurationBase.BaseUrl.TrimEnd('/') + VulnerabilityDetailsFreePage.BuildUrl());
                        writer.WriteNumber("severity", 3);
                        writer.WriteEndObject();
                    }
                    else
                    {
                        foreach (var vuln in vulns)
                        {
                            int severity;
                            // Maps the advisory's severity code: "E" gives 3, "W" gives 2, "C"
                            // gives 3 or 1 depending on the block-download flag, an unknown code
                            // gives 1, and "N" writes no entry. If every advisory is "N", the
                            // array is still written but left empty.
                            switch (vuln.VulnerabilityInfo.Severity_Code)
                            {
                                case "E":
                                    severity = 3;
                                    break;
                                case "W":
                                    severity = 2;
                                    break;
                                case "N":
                                    continue;
                                case "C":
                                    if (vuln.VulnerabilityInfo.BlockDownload_Indicator == YNIndicator.Yes)
                                        severity = 3;
                                    else
                                        severity = 1;
                                    break;
                                case null:
                                    // Without a code, the score text decides: Critical 3, High 2,
                                    // Medium 1, Low 0, and any other text 1.
                                    switch (vuln.VulnerabilityInfo.ScoreSeverity_Text)
                                    {
                                        case "Critical":
                                            severity = 3;
                                            break;
                                        case "High":
                                            severity = 2;
                                            break;
                                        case "Medium":
                                            severity = 1;
                                            break;
                                        case "Low":
                                            severity = 0;
                                            break;
                                        default:
                                            severity = 1;
                                            break;
                                    }
                                    break;
                                default:
                                    severity = 1;
                                    break;
                            }

                            writer.WriteStartObject();
                            // Each entry links to the details page for this advisory, feed,
                            // package ID and normalized version.
                            writer.WriteString("advisoryUrl", ConfigurationBase.BaseUrl.TrimEnd('/') + VulnerabilityDetailsPage.BuildUrl(vuln.VulnerabilityInfo.Pgvd_Id, feed.FeedId, package.Id, packageVersion: package.Version.ToNormalizedUniqueString()));
                            writer.WriteNumber("severity", severity);
                            writer.WriteEndObject();
                        }
                    }

                    writer.WriteEndArray();
                }
            }
            catch (Exception ex)
            {
                Logger.Log(MessageLevel.Debug, "Failed to generate vulnerability detail. " + ex.Message, "NuGet", ex.ToString());
            }
        }

        // Paired with the check at the end; both must see the same flag, or the writer's objects
        // will not balance.
        if (!propertiesOnly)
            writer.WriteStartObject();

        // this is the same ID as metadata to support the fetch and stat APIs
        writer.WriteString("@id", $"{feed.ProGetBaseUrl}v3/catalog/{Uri.EscapeUriString(package.Id.ToLowerInvariant())}/{Uri.EscapeUriString(package.Version.ToNormalizedUniqueString().ToLowerInvariant())}.json");

        writer.WriteString("@type", "PackageDetails");
        writer.WriteOneOrArray("authors", package.Authors);
        // The dependencyGroups property is omitted entirely for packages with no groups.
        if (package.DependencyGroups.Count > 0)
        {
            writer.WriteStartArray("dependencyGroups");
            foreach (var depGroup in package.DependencyGroups)
            {
                writer.WriteStartObject();

                writer.WriteString("targetFramework", depGroup.TargetFramework, true);

                writer.WriteStartArray("dependencies");
                foreach (var dependency in depGroup.Dependencies)
                {
                    writer.WriteStartObject();

                    writer.WriteString("id", dependency.Id);
                    writer.WriteString("range", dependency.Range.ToString("N"));

                    writer.WriteEndObject();
                }
                writer.WriteEndArray();

                writer.WriteEndObject();
            }
            writer.WriteEndArray();
        }
        // The deprecation object is written only when the package carries deprecation data; the
        // alternate package is included only when it has a name.
        if (package.Deprecation != null)
        {
            writer.WriteStartObject("deprecation");
            if (package.Deprecation != null)
            {
                writer.WriteStartArray("reasons");
                foreach (var reason in package.Deprecation.Reasons)
                {
                    writer.WriteStringValue(reason);
                }
                writer.WriteEndArray();

                writer.WriteString("message", package.Deprecation.Message, true);
                if (package.Deprecation.AlternateName != null)
                {
                    writer.WriteStartObject("alternatePackage");
                    writer.WriteString("id", package.Deprecation.AlternateName);
                    writer.WriteString("range", package.Deprecation.AlternateVersions, true);
                    writer.WriteEndObject();
                }
            }
            writer.WriteEndObject();
        }
        writer.WriteString("description", package.Description, true);
        writer.WriteString("iconUrl", package.IconUrl, true);
        writer.WriteString("language", package.Language, true);
        writer.WriteString("id", package.Id);
        writer.WriteString("licenseUrl", package.LicenseUrl, true);
        writer.WriteString("licenseExpression", package.LicenseValue, true);
        // Listed packages omit the property, and only unlisted ones carry listed:false.
        if (!package.Listed)
            writer.WriteBoolean("listed", false);
        writer.WriteString("minClientVersion", package.MinClientVersion, true);
        writer.WriteString("projectUrl", package.ProjectUrl, true);
        // Unlisted packages, and listed ones without a publish time, get the same fixed
        // placeholder date.
        writer.WriteString("published", package.Listed ? (package.Published ?? new DateTime(1900 ,1 ,1)) : new DateTime(1900, 1, 1));
        // Written only when true; otherwise the property is left out.
        if (package.RequireLicenseAcceptance)
            writer.WriteBoolean("requireLicenseAcceptance", true);
        writer.WriteString("summary", package.Summary, true);
        writer.WriteOneOrArray("tags", package.Tags);
        writer.WriteString("title", package.Title, true);
        writer.WriteString("version", package.Version.ToNormalizedUniqueString());

        // A null list means the caller did not ask for vulnerability data, which is different from
        // an empty list.
        if (vulns != null)
        {
            writeVulnerabilityData(feed, writer, package, vulns);
        }

        if (!propertiesOnly)
            writer.WriteEndObject();
    }

    /// <summary>
    /// The caller owns the returned stream and must dispose it. In gzip mode, disposal flushes the
    /// buffer and completes the compressed output.
    /// </summary>
    private Stream GetResponseStream(Web.AhHttpResponse response)
    {
        if (this.gzipFormat)
        {
            // The encoding header is appended before any body bytes are written through the
            // wrapper.
            response.AppendHeader("Content-Encoding", "gzip");
            // use a buffered stream because a gzip stream seems to perform badly if you write lots of small pieces
            return new BufferedStream(new System.IO.Compression.GZipStream(response.OutputStream, System.IO.Compression.CompressionLevel.Fastest), 8192);
        }

        return response.OutputStream;
    }

    /// <summary>
    /// Builds registration URLs under the segment matching this instance; with gzip, Url(base,
    /// "my.pkg/index.json") gives base + "v3/registrations-gz/my.pkg/index.json".
    /// </summary>
    private string Url(string baseUrl, string relativeUrl)
    {
        return baseUrl + "v3/" + (this.gzipFormat ? "registrations-gz/" : "registrations/") + relativeUrl;
    }
    

    /// <summary>
    /// Writes the standalone leaf for one version. Unlike WritePackage, it links to the catalog
    /// entry by URL instead of inlining it, and it includes listed and published.
    /// </summary>
    private void WriteRegistrationData(NuGetFeed feed, Utf8JsonWriter writer, NuGetPackageV3 package)
    {

        writer.WriteStartObject();
        // must match url in index
        writer.WriteString("@id", Url(feed.ProGetBaseUrl, $"{Uri.EscapeUriString(package.Id.ToLowerInvariant())}/{Uri.EscapeUriString(package.Version.ToNormalizedUniqueString().ToLowerInvariant())}.json"));
        writer.WriteString("@type", "Package");
        // Builds the same address that WriteCatalogEntry writes as the catalog entry's @id, so
        // both documents point to one catalog URL.
        writer.WriteString("catalogEntry", $"{feed.ProGetBaseUrl}v3/catalog/{Uri.EscapeUriString(package.Id.ToLowerInvariant())}/{Uri.EscapeUriString(package.Version.ToNormalizedUniqueString().ToLowerInvariant())}.json");
        writer.WriteBoolean("listed", package.Listed);
        writer.WriteString("packageContent", PackageBaseAddressHandler.GetPackageContentUrl(feed, package.Id, package.Version.ToNormalizedUniqueString()));
        writer.WriteString("published", package.Listed ? (package.Published ?? new DateTime(1900 ,1 ,1)) : new DateTime(1900, 1, 1));
        writer.WriteString("registration", Url(feed.ProGetBaseUrl, Uri.EscapeUriString(package.Id.ToLowerInvariant()) + "/index.json"));
        writer.WriteEndObject();
    }
    /// <summary>
    /// The gzip instance advertises the 3.4.0 and 3.6.0 registration types, and the plain instance
    /// advertises the unversioned, rc and beta types. ServiceIndexHandler writes one index entry
    /// per type.
    /// </summary>
    private static string[] GetServiceTypes(bool gzip)
    {
        if (gzip)
        {
            return ["RegistrationsBaseUrl/3.4.0", "RegistrationsBaseUrl/3.6.0"];
        }
        else
        {
            return ["RegistrationsBaseUrl", "RegistrationsBaseUrl/3.0.0-rc", "RegistrationsBaseUrl/3.0.0-beta"];
        }
    }
    
    /// <summary>
    /// Writes one item of the index page, with the catalog entry nested inline and this version's
    /// filtered advisories passed through.
    /// </summary>
    private void WritePackage(NuGetFeed feed, Utf8JsonWriter writer, NuGetPackageV3 package, IList<PackageVulnerability> vulns)
    {
        writer.WriteStartObject();
        // must match url in index
        writer.WriteString("@id", Url(feed.ProGetBaseUrl, $"{Uri.EscapeUriString(package.Id.ToLowerInvariant())}/{Uri.EscapeUriString(package.Version.ToNormalizedUniqueString().ToLowerInvariant())}.json"));
        writer.WriteString("@type", "Package");
        // The property name is written first because WriteCatalogEntry, with propertiesOnly false,
        // opens its own object as that property's value.
        writer.WritePropertyName("catalogEntry");
        WriteCatalogEntry(writer, feed, package, vulns);
        writer.WriteString("packageContent", PackageBaseAddressHandler.GetPackageContentUrl(feed, package.Id, package.Version.ToNormalizedUniqueString()));
        writer.WriteString("registration", Url(feed.ProGetBaseUrl, Uri.EscapeUriString(package.Id.ToLowerInvariant()) + "/index.json"));
        writer.WriteEndObject();
    }
}
