/*
 * Serves NuGet V3 registration documents for one feed, either as plain JSON or, when constructed
 * with gzip true, gzip-compressed under a separate resource path that advertises different service
 * types. ProcessRequestAsync reads a two-segment relative URL made of a package name and a file
 * name, and loads every stored version of that name. It then writes either an index that lists all
 * versions with inline catalog entries, or a single-version leaf. Catalog entries come from the
 * static WriteCatalogEntry, which adds vulnerability entries through WriteCatalogVulns; both are
 * non-private and static, so they can be called without a handler instance. Links back into this
 * resource are built by Url, so they keep the handler's own path prefix.
 */
using System.IO.Compression;
using System.Text.Json;
using Privobex.Extensions.NuGet;
using Privobex.ProGet;
using Privobex.ProGet.Feeds; 
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Feeds.NuGet.V3;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.Vulnerabilities;
using Privobex.ProGet.WebApplication;
using Privobex.ProGet.WebApplication.FeedEndpoints;
using Privobex.ProGet.WebApplication.Pages.Vulnerabilities;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization;
using Privobex.Web;

#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.NuGet.V3;

/// <summary>
/// The gzip flag picks both the resource path passed to the base class and, through
/// GetServiceTypes, the service types it advertises; the description text is the same for both
/// variants.
/// </summary>
internal sealed class PackageMetadataHandler(bool gzip) : NuGetV3Resource(gzip ? "registrations-gz/" : "registrations/", "Base URL of Azure storage where NuGet package registration info is stored in GZIP format. This base URL includes SemVer 2.0.0 packages.", GetServiceTypes(gzip))
{
    /// <summary>
    /// Kept so that GetResponseStream and Url can choose compression and the matching path prefix
    /// after construction.
    /// </summary>
    private readonly bool gzipFormat = gzip;

    public override async Task ProcessRequestAsync(NuGetFeed feed, AhHttpContext context, WebApiContext apiContext, string relativeUrl)
    {
        // A name and a file segment are both required: 'newtonsoft.json/index.json' splits into
        // two parts, while a bare name or a deeper path gives another count and ends in 404.
        var components = relativeUrl.Split('/');
        if (components.Length != 2)
        {
            context.Response.StatusCode = 404;
            return;
        }

        // The name segment arrives URL-escaped and is unescaped before the lookup; the file
        // segment is compared as it is.
        var name = Uri.UnescapeDataString(components[0]);

        context.Response.ContentType = "application/json";

        // All versions of the name are fetched once and reused by both branches, and an unknown
        // name returns 404 before any body is written.
        var packages = await feed.GetPackageV3Async(name);
        if (packages.Count <= 0)
        {
            context.Response.StatusCode = 404;
            return;
        }

        if (components[1].Equals("index.json", StringComparison.OrdinalIgnoreCase))
        {
            // The writer is declared inside the stream's using, so it is disposed first and
            // flushes its JSON before the stream, and in gzip mode the compressor, is closed.
            using (var outputStream = GetResponseStream(context.Response))
            using (var writer = new Utf8JsonWriter(outputStream))
            {
                // https://api.nuget.org/v3/registrations2/newtonsoft.json/index.json means return all versions
                // https://api.nuget.org/v3/registrations2/newtonsoft.json/12.0.1.json means return only 12.0.1
                // https://api.nuget.org/v3/registrations2/newtonsoft.json means return all? but no...
                writer.WriteStartObject();
                // The index holds exactly one page, so the outer count is 1, and the page's own
                // count is the number of versions inlined in it.
                writer.WriteNumber("count", 1);
                writer.WriteStartArray("items");
                writer.WriteStartObject();
                writer.WriteNumber("count", packages.Count);

                // The lowest and highest versions are tracked during the loop and written after
                // the items: for versions 1.0.0, 2.0.0 and 1.5.0 the page gets lower 1.0.0 and
                // upper 2.0.0. The list is non-empty here, so both end up set.
                PackageVersion<NuGetVersion>? lower = null;
                PackageVersion<NuGetVersion>? upper = null;

                // Vulnerabilities are loaded once for the whole package name, and only when the
                // feed configuration has the scanning feature. Otherwise the empty list still
                // reaches WriteCatalogEntry, which then writes no vulnerabilities array.
                var vulns = feed.FeedConfig?.FeedFeatures.HasFlag(FeedFeatures.VulnerabilityScanning) == true
                    ? VulnerabilityMan.EnumerateVulnerabilitiesForPackageName(new PackageNameId(FeedType.NuGet, name)).ToList()
                    : [];

                writer.WriteStartArray("items");
                foreach (var p in packages)
                {
                    if (lower == null || p.Version < lower)
                        lower = p.Version;
                    if (upper == null || p.Version > upper)
                        upper = p.Version;

                    // Narrows the name-wide list to records that name this package and whose
                    // affected ranges include this version.
                    var vulnsForPackage = vulns.Where(v => v.Packages!.Any(n => n.NameId == p.PUrl.Name && n.AffectedVersions.IsVersionAffected(p.Version))).ToList();

                    this.WriteCatalogEntryWithLeaves(feed, writer, p, vulnsForPackage);
                }
                writer.WriteEndArray();

                // The parent link points back at this index, with the name lowercased.
                writer.WriteString("parent", this.Url(feed.ProGetBaseUrl, name.ToLowerInvariant() + "/index.json"));
                writer.WriteString("lower", lower?.ToString());
                writer.WriteString("upper", upper?.ToString());
                writer.WriteEndObject();
                writer.WriteEndArray();
                writer.WriteEndObject();
            }
        }
        else if (components[1].EndsWith(".json", StringComparison.OrdinalIgnoreCase))
        {
            // [..^5] strips the five-character '.json' suffix, so '12.0.1.json' becomes '12.0.1'.
            var version = PackageVersion<NuGetVersion>.Parse(components[1][..^5]);
            // The requested version must equal a stored version; if none matches, the response is
            // 404.
            var package = packages.FirstOrDefault(p => p.Version == version);
            if (package != null)
            {
                using (var outputStream = this.GetResponseStream(context.Response))
                using (var writer = new Utf8JsonWriter(outputStream))
                {
                    this.WriteRegistrationData(feed, writer, package);
                }
            }
            else
            {
                context.Response.StatusCode = 404;
            }
        }
        else
        {
            // A file segment that doesn't end in .json names no registration document.
            context.Response.StatusCode = 404;
        }
    }

    /// <summary>
    /// Writes the catalog PackageDetails object for one version. With propertiesOnly true, the
    /// caller owns the enclosing object and only its properties are written. A null vulns omits the
    /// vulnerabilities property altogether, while an empty list reaches WriteCatalogVulns, which
    /// then writes nothing.
    /// </summary>
    public static void WriteCatalogEntry(Utf8JsonWriter writer, NuGetFeed feed, NuGetPackageV3 package, IList<PgvdVulnerability>? vulns, bool propertiesOnly = false)
    {
        if (!propertiesOnly)
        {
            writer.WriteStartObject();
        }

        // The id and the normalized version are lowercased and escaped, so the catalog URL is the
        // same whatever casing the package was stored with.
        writer.WriteString("@id", $"{feed.ProGetBaseUrl}v3/catalog/{Uri.EscapeUriString(package.Id.ToLowerInvariant())}/{Uri.EscapeUriString(package.Version.ToNormalizedUniqueString().ToLowerInvariant())}.json");
        writer.WriteString("@type", "PackageDetails");
        writer.WriteOneOrArray("authors", package.Authors);

        // dependencyGroups is left out when there are none; each dependency range is written with
        // the "N" format.
        if (package.DependencyGroups.Count > 0)
        {
            writer.WriteStartArray("dependencyGroups");

            foreach (var g in package.DependencyGroups)
            {
                writer.WriteStartObject();
                writer.WriteString("targetFramework", g.TargetFramework, true);

                writer.WriteStartArray("dependencies");
                foreach (var p in g.Dependencies)
                {
                    writer.WriteStartObject();
                    writer.WriteString("id", p.Id);
                    writer.WriteString("range", p.Range.ToString("N"));
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();

                writer.WriteEndObject();
            }

            writer.WriteEndArray();
        }

        if (package.Deprecation != null)
        {
            writer.WriteStartObject("deprecation");
            if (package.Deprecation != null)
            {
                writer.WriteStartArray("reasons");
                foreach (var r in package.Deprecation.Reasons)
                    writer.WriteStringValue(r);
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
        // listed is written only for unlisted packages, so a missing property means the package is
        // listed.
        if (!package.Listed)
            writer.WriteBoolean("listed", false);
        writer.WriteString("minClientVersion", package.MinClientVersion, true);
        writer.WriteString("projectUrl", package.ProjectUrl, true);
        // Unlisted packages always get the fixed fallback date instead of their real publish time,
        // and listed packages with no recorded date get the same fallback.
        writer.WriteString("published", package.Listed ? (package.Published ?? new(1900, 1, 1)) : new(1900, 1, 1));
        if (package.RequireLicenseAcceptance)
            writer.WriteBoolean("requireLicenseAcceptance", true);
        writer.WriteString("summary", package.Summary, true);
        writer.WriteOneOrArray("tags", package.Tags);
        writer.WriteString("title", package.Title, true);
        // Unlike the lowercased @id URL, the version property keeps its normalized casing.
        writer.WriteString("version", package.Version.ToNormalizedUniqueString());

        if (vulns != null)
            WriteCatalogVulns(feed, writer, package, vulns);

        if (!propertiesOnly)
        {
            writer.WriteEndObject();
        }
    }

    /// <summary>
    /// In gzip mode the Content-Encoding header is appended before any body bytes, and the output
    /// is wrapped in a fastest-level GZipStream behind an 8 KB buffer; disposing the returned
    /// stream flushes the buffer and completes the gzip data. Otherwise the raw response stream is
    /// returned, and the caller's using disposes it directly.
    /// </summary>
    private Stream GetResponseStream(AhHttpResponse response)
    {
        if (this.gzipFormat)
        {
            response.AppendHeader("Content-Encoding", "gzip");
            return new BufferedStream(new GZipStream(response.OutputStream, CompressionLevel.Fastest), 8192);
        }
        else
        {
            return response.OutputStream;
        }
    }
    /// <summary>
    /// Builds links under this handler's own path: in gzip mode, base + 'v3/registrations-gz/' +
    /// 'foo/index.json'. Links written from a compressed document therefore stay compressed.
    /// </summary>
    private string Url(string baseUrl, string relativeUrl) => baseUrl + "v3/" + (this.gzipFormat ? "registrations-gz/" : "registrations/") + relativeUrl;

    /// <summary>
    /// Writes the single-version leaf. Unlike the entries inside the index, catalogEntry here is a
    /// URL string rather than an inline object, and listed is always written.
    /// </summary>
    private void WriteRegistrationData(NuGetFeed feed, Utf8JsonWriter writer, NuGetPackageV3 package)
    {
        writer.WriteStartObject();
        writer.WriteString("@id", this.Url(feed.ProGetBaseUrl, Uri.EscapeUriString(package.Id.ToLowerInvariant()) + "/" + Uri.EscapeUriString(package.Version.ToNormalizedUniqueString().ToLowerInvariant()) + ".json"));
        writer.WriteString("@type", "Package");
        writer.WriteString("catalogEntry", $"{feed.ProGetBaseUrl}v3/catalog/{Uri.EscapeUriString(package.Id.ToLowerInvariant())}/{Uri.EscapeUriString(package.Version.ToNormalizedUniqueString().ToLowerInvariant())}.json");
        writer.WriteBoolean("listed", package.Listed);
        writer.WriteString("packageContent", PackageBaseAddressHandler.GetPackageContentUrl(feed, package.Id, package.Version.ToNormalizedUniqueString()));
        writer.WriteString("published", package.Listed ? (package.Published ?? new(1900, 1, 1)) : new(1900, 1, 1));
        writer.WriteString("registration", this.Url(feed.ProGetBaseUrl, Uri.EscapeUriString(package.Id.ToLowerInvariant()) + "/index.json"));
        writer.WriteEndObject();
    }
    /// <summary>
    /// Static because its result is needed in the base-constructor call, before any instance
    /// exists.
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
    /// One item of the index page: the leaf's links plus the full catalog entry, written inline as
    /// an object under catalogEntry.
    /// </summary>
    private void WriteCatalogEntryWithLeaves(NuGetFeed feed, Utf8JsonWriter writer, NuGetPackageV3 package, IList<PgvdVulnerability> vulns)
    {
        writer.WriteStartObject();
        writer.WriteString("@id", this.Url(feed.ProGetBaseUrl, Uri.EscapeUriString(package.Id.ToLowerInvariant()) + "/" + Uri.EscapeUriString(package.Version.ToNormalizedUniqueString().ToLowerInvariant()) + ".json"));
        writer.WriteString("@type", "Package");
        writer.WritePropertyName("catalogEntry");
        WriteCatalogEntry(writer, feed, package, vulns);
        writer.WriteString("packageContent", PackageBaseAddressHandler.GetPackageContentUrl(feed, package.Id, package.Version.ToNormalizedUniqueString()));
        writer.WriteString("registration", this.Url(feed.ProGetBaseUrl, Uri.EscapeUriString(package.Id.ToLowerInvariant()) + "/index.json"));
        writer.WriteEndObject();
    }

    /// <summary>
    /// Writes the vulnerabilities array only when at least one record is passed. An exception while
    /// building it is logged under the NuGet category and not rethrown.
    /// </summary>
    internal static void WriteCatalogVulns(NuGetFeed feed, Utf8JsonWriter writer, NuGetPackageV3 package, IList<PgvdVulnerability> vulns)
    {
        try
        {
            if (vulns.Count > 0)
            {
                writer.WriteStartArray("vulnerabilities");
                // Free or invalid licensing replaces all details with one entry that points at the
                // free-edition page at the highest severity, however many records there are.
                if (LicensingInformation.IsFreeEditionOrInvalid)
                {
                    writer.WriteStartObject();
                    writer.WriteString("advisoryUrl", SDK.BaseUrl.TrimEnd('/') + VulnerabilityDetailsFreePage.BuildUrl());
                    writer.WriteNumber("severity", 3);
                    writer.WriteEndObject();
                }
                else
                {
                    foreach (var v in vulns)
                    {
                        // Records that don't match this package's name and version are skipped.
                        if (v.Packages!.Any(p => p.NameId == package.PUrl.Name && p.AffectedVersions.IsVersionAffected(package.Version)))
                        {
                            // Severity comes from this feed's assessment of the record: the
                            // letters C, H, M and L map to 3, 2, 1 and 0. A missing assessment or
                            // any other letter leaves severity null, and then no entry is written.
                            var assessment = v.GetAssessment(new FeedId(feed.FeedId, feed.FeedName));
                            int? severity = assessment?.EmittedSeverity switch
                            {
                                "C" => 3,
                                "H" => 2,
                                "M" => 1,
                                "L" => 0,
                                _ => null
                            };

                            if (severity != null)
                            {
                                writer.WriteStartObject();
                                writer.WriteString("advisoryUrl", SDK.BaseUrl.TrimEnd('/') + VulnerabilityDetailsPage.BuildUrl(v.PgvdId, feed.FeedId, package.Id, null, package.Version.ToNormalizedUniqueString()));
                                writer.WriteNumber("severity", (int)severity);
                                writer.WriteEndObject();
                            }
                        }
                    }
                }
                writer.WriteEndArray();
            }
        }
        catch (Exception ex)
        {
            Privobex.Diagnostics.Logger.Log(Privobex.Diagnostics.MessageLevel.Error, "Failed to generate vulnerability detail. " + ex.Message, "NuGet", ex.ToString());
        }

    }
}
