/*
 * Serves a single NuGet V3 catalog entry as JSON for a URL of the form id/version.json. Any other
 * URL shape, or a version the feed does not have, gets a 404. The handler writes the hash, size,
 * version and publish fields itself, then passes the same open JSON object to
 * PackageMetadataHandler for the remaining metadata and any vulnerabilities found.
 */
using System.Net.Mail;
using System.Text.Json;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Feeds.NuGet.V3;
using Privobex.ProGet.Vulnerabilities;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization;
using Privobex.Web;

#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.NuGet.V3;

internal sealed class CatalogHandler : NuGetV3Resource
{
    /// <summary>
    /// Registered as unlisted under the catalog id.
    /// </summary>
    public CatalogHandler()
        : base("catalog", false)
    {

    }

    public async override Task ProcessRequestAsync(NuGetFeed feed, AhHttpContext context, WebApiContext apiContext, string relativeUrl)
    {
        string[] portions = relativeUrl.Split('/');
        // Requires exactly two path segments. For foo/1.2.0.json the id is foo, and the version
        // text is 1.2.0 once the .json suffix is cut off.
        if (portions.Length != 2 || !portions[1].EndsWith(".json"))
        {
            context.Response.StatusCode = 404;
            return;
        }

        string id = Uri.UnescapeDataString(portions[0]);
        var version = PackageVersion<NuGetVersion>.Parse(Uri.UnescapeDataString(portions[1][..^".json".Length]));

        var catalogEntry = await feed.GetCatalogEntryAsync(id, version);
        if (catalogEntry is null)
        {
            context.Response.StatusCode = 404;
            return;
        }

        context.Response.ContentType = "application/json";
        using var outputStream = context.GetOutputStreamWithCompression();

        using var writer = new Utf8JsonWriter(outputStream);
        WriteCatalogEntry(feed, catalogEntry, writer);

    }

    private static void WriteCatalogEntry(NuGetFeed feed, NuGetPackageV3CatalogEntry package, Utf8JsonWriter writer)
    {
        writer.WriteStartObject();
        // A package with no publish time gets a fixed early date, so the field is always present.
        writer.WriteString("published", package.Published ?? new DateTime(1900, 1, 1));
        writer.WriteBoolean("isPrerelease", package.Version.IsPrerelease);

        var packageHash = package.SHA512;
        // The hash and its algorithm name are written together or not at all.
        if (packageHash is not null)
        {
            writer.WriteBase64String("packageHash", packageHash);
            writer.WriteString("packageHashAlgorithm", "SHA512");
        }

        writer.WriteNumber("packageSize", package.Size);
        writer.WriteString("verbatimVersion", package.Version.OriginalString);

        // Vulnerabilities are looked up only when the feed has a configuration with vulnerability
        // scanning enabled; otherwise an empty list is passed on.
        var vulnerabilities = feed.FeedConfig is not null && feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.VulnerabilityScanning)
            ? VulnerabilityMan.EnumerateVulnerabilitiesForPackageVersion(package.PUrl).ToList()
            : [];

        PackageMetadataHandler.WriteCatalogEntry(writer, feed, package, vulnerabilities, true);

        writer.WriteEndObject();
    }
}
