/*
 * Serves one NuGet V3 catalog entry as JSON for a path of the form id/version.json. It answers 404
 * for any other shape or for an entry the feed does not have. The opening fields are written here,
 * and the rest, including vulnerabilities, goes to a shared metadata writer.
 */
using System.Text.Json;
using Privobex.Data;
using Privobex.Web;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Feeds.NuGet.V3;
using Privobex.ProGet.Vulnerabilities;
using Privobex.ProGet.WebApplication.Security;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.NuGet.V3;

internal sealed class CatalogHandler : NuGetV3Resource
{
    public CatalogHandler() : base("catalog", false)
    {
    }

    public override async Task ProcessRequestAsync(NuGetFeed feed, AhHttpContext context, WebApiContext apiContext, string relativeUrl)
    {
        var parts = relativeUrl.Split('/');
        // The path is split before unescaping, so exactly two segments are required.
        // Foo/1.2.0.json passes, while Foo/1.2.0 or a/b/c.json get 404.
        if (parts.Length != 2 || !parts[1].EndsWith(".json"))
        {
            context.Response.StatusCode = 404;
            return;
        }

        var catalogId = Uri.UnescapeDataString(parts[0]);
        // The slice drops the five characters of .json, so 1.2.0.json yields 1.2.0.
        var version = PackageVersion<NuGetVersion>.Parse(Uri.UnescapeDataString(parts[1][..^".json".Length]), null);

        var package = await feed.GetCatalogEntryAsync(catalogId, version);
        if (package == null)
        {
            context.Response.StatusCode = 404;
            return;
        }

        context.Response.ContentType = "application/json";

        await using var outputStream = context.GetOutputStreamWithCompression();
        await using var writer = new Utf8JsonWriter(outputStream);

        WriteCatalogEntry(feed, package, writer);
    }

    private static void WriteCatalogEntry(NuGetFeed feed, NuGetPackageV3CatalogEntry package, Utf8JsonWriter writer)
    {
        writer.WriteStartObject();
        // Entries with no publish time get a fixed early date.
        writer.WriteString("published", package.Published ?? new DateTime(1900, 1, 1));
        writer.WriteBoolean("isPrerelease", package.Version.IsPrerelease);

        var packageHash = package.GetPackageHash(PackageHashAlgorithm.SHA512);
        // The hash and its algorithm name are written together, or neither when no SHA512 hash is
        // available.
        if (packageHash != null)
        {
            writer.WriteBase64String("packageHash", packageHash);
            writer.WriteString("packageHashAlgorithm", "SHA512");
        }

        writer.WriteNumber("packageSize", package.Size);
        writer.WriteString("verbatimVersion", package.Version.OriginalString);

        // Vulnerabilities are looked up only when the feed has a configuration with them enabled;
        // otherwise an empty list is passed on.
        var vulnerabilities = (feed.FeedConfig?.VulnerabilitiesEnabled ?? false)
            ? VulnerabilityMan.GetVulnerabilitiesForPackageVersion(package.PUrl).ToList()
            : [];

        PackageMetadataHandler.WriteCatalogEntry(writer, feed, package, vulnerabilities, true);
        writer.WriteEndObject();
    }
}
