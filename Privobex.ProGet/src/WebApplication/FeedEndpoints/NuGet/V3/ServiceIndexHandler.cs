/*
 * Serves a NuGet V3 feed's service index and routes every other V3 path to its resource handler.
 * Each request first passes a feed permission check. "index.json" returns a JSON document listing
 * each listed resource plus fixed URI templates, publish endpoints and entries that depend on the
 * feed's features. Any other path is sent to the handler whose id matches its first segment, or
 * gets a 404.
 */
using System.Text.Json;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.NuGet.V3;

internal static class ServiceIndexHandler
{
    /// <summary>
    /// Routing and index writing share this table, so a handler added here receives requests and,
    /// when Listed, is also advertised.
    /// </summary>
    private static readonly NuGetV3Resource[] resources =
    [
        new SearchHandler(),
        new AutocompleteHandler(),
        new PackageMetadataHandler(false),
        new PackageMetadataHandler(true),
        new PackageBaseAddressHandler(),
        new CatalogHandler(),
        new VulnerabilitiesHandler()
    ];

    public static Task ProcessRequestAsync(NuGetFeed feed, WebApiContext apiContext, AhHttpContext context, string relativeUrl)
    {
        // Runs before any path matching, so index.json and unknown paths also need feed
        // permission.
        apiContext.ValidatePrivileges(ProGetSecuredTask.PackageFeeds_FeedPermission, feed.FeedId);

        if (string.Equals(relativeUrl, "index.json", StringComparison.OrdinalIgnoreCase))
        {
            context.Response.ContentType = "application/json";
            WriteIndex(feed, context);
            return Task.CompletedTask;
        }

        // "registrations/foo/index.json" yields apiId "registrations"; a path without a slash is
        // used whole.
        var firstUrlSegment = relativeUrl.IndexOf('/');
        var apiId = firstUrlSegment >= 0 ? relativeUrl[..firstUrlSegment] : relativeUrl;

        foreach (var resource in resources)
        {
            // A trailing slash on the id is ignored and case is ignored; the first match wins. The
            // handler receives the remainder with slashes trimmed, here "foo/index.json".
            if (string.Equals(resource.Id.TrimEnd('/'), apiId, StringComparison.OrdinalIgnoreCase))
                return resource.ProcessRequestAsync(feed, context, apiContext, relativeUrl[apiId.Length..].Trim('/'));
        }

        context.Response.StatusCode = (int)System.Net.HttpStatusCode.NotFound;
        return Task.CompletedTask;
    }

    private static void WriteIndex(NuGetFeed feed, AhHttpContext context)
    {
        context.Response.ContentType = "application/json";

        // Disposing the writer when the method returns flushes the buffered JSON to the response
        // stream.
        using var writer = new Utf8JsonWriter(context.Response.OutputStream);

        writer.WriteStartObject();

        writer.WriteString("version", "3.0.0");

        writer.WriteStartArray("resources");

        foreach (var resource in resources)
        {
            // Unlisted resources stay routable but are left out of the index.
            if (resource.Listed)
                WriteResource(feed.ProGetBaseUrl + "v3/" + resource.Id, resource.Comment, resource.Types);
        }

        WriteResource(feed.ProGetFeedBrowseUrl + "{id}/{version}", "URI template used by NuGet Client to construct details URL for packages", ["PackageDetailsUriTemplate/5.1.0"]);
        WriteResource(feed.ProGetBaseUrl + "v3/registrations/{id-lower}/index.json", "URI template used by NuGet Client to construct display metadata for Packages using ID", ["PackageDisplayMetadataUriTemplate/3.0.0-rc"]);
        WriteResource(feed.ProGetBaseUrl + "v3/registrations/{id-lower}/{version-lower}.json", "URI template used by NuGet Client to construct display metadata for Packages using ID, Version", ["PackageVersionDisplayMetadataUriTemplate/3.0.0-rc"]);
        WriteResource(feed.ProGetBaseUrl, null, ["LegacyGallery", "LegacyGallery/2.0.0"]);
        WriteResource(feed.ProGetBaseUrl + "package", null, ["PackagePublish/2.0.0"]);
        // The symbol publish endpoint is advertised only when the symbol server is enabled.
        if (feed.SymbolServerEnabled)
            WriteResource(feed.ProGetBaseUrl + "symbolpackage", null, ["SymbolPackagePublish/4.9.0"]);
        if (feed.FeedConfig.FeedFeatures.HasFlag(FeedFeatures.VulnerabilityScanning))
            WriteResource(feed.ProGetBaseUrl + "v3/vulnerabilities/index.json", "The endpoint for discovering information about vulnerabilities (based on assessment types) of packages in this feed.", ["VulnerabilityInfo/6.7.0"]);

        writer.WriteEndArray();

        writer.WriteEndObject();

        // Writes one entry per type, each repeating the same @id, so the LegacyGallery call emits
        // two entries. A null types array writes nothing, and the comment is left out when it is
        // empty.
        void WriteResource(string id, string? comment, string[]? types)
        {
            if (types != null)
            {
                foreach (var type in types)
                {
                    writer.WriteStartObject();
                    writer.WriteString("@id", id);
                    writer.WriteString("@type", type);
                    if (!string.IsNullOrEmpty(comment))
                        writer.WriteString("comment", comment);
                    writer.WriteEndObject();
                }
            }
        }
    }
}
