/*
 * Routes NuGet v3 requests for a feed. After a feed privilege check, "index.json" produces the
 * service index, and any other path is dispatched by its first segment to the matching resource
 * handler with that segment removed. The service index lists each listed resource once per service
 * type, followed by fixed template, legacy and publish entries.
 */
using System.Text.Json;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.NuGet.V3;

internal static class ServiceIndexHandler
{
    /// <summary>
    /// Dispatch checks these in order, and the first match wins. The two registration handlers
    /// differ only in the gzip flag, so their IDs differ.
    /// </summary>
    private static readonly NuGetV3Resource[] resources =
    [
        new SearchHandler(),
        new AutocompleteHandler(),
        new PackageMetadataHandler(false),
        new PackageMetadataHandler(true),
        new PackageBaseAddressHandler(),
        new CatalogHandler()
    ];

    public static Task ProcessRequestAsync(NuGetFeed feed, WebApiContext apiContext, AhHttpContext context, string relativeUrl)
    {
        // Runs before every route, including the index, so no handler is reached without the feed
        // privilege.
        apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_Feed, feed.FeedId);

        if (string.Equals(relativeUrl, "index.json", StringComparison.OrdinalIgnoreCase))
        {
            context.Response.ContentType = "application/json";
            WriteIndex(feed, context);
            return Task.CompletedTask;
        }

        // Takes the first segment; "registrations-gz/my.pkg/index.json" gives "registrations-gz".
        var index = relativeUrl.IndexOf('/');
        string path;
        if (index >= 0)
            path = relativeUrl[..index];
        else
            path = relativeUrl;

        foreach (var resource in resources)
        {
            // Resource IDs may end with '/', as the registration ones do, so the slash is trimmed
            // before comparing.
            if (string.Equals(resource.Id.TrimEnd('/'), path, StringComparison.OrdinalIgnoreCase))
            {
                var substringStart = path.Length;
                // Drops the matched segment and any surrounding slashes; the example above passes
                // "my.pkg/index.json" to the handler.
                return resource.ProcessRequestAsync(feed, context, apiContext, relativeUrl[substringStart..].Trim('/'));
            }
        }

        // A first segment that matches no resource gets a 404.
        context.Response.StatusCode = 404;
        return Task.CompletedTask;
    }

    private static void WriteIndex(NuGetFeed feed, AhHttpContext context)
    {
        context.Response.ContentType = "application/json";
        using var writer = new Utf8JsonWriter(context.Response.OutputStream);
        writer.WriteStartObject();
        writer.WriteString("version", "3.0.0");
        writer.WriteStartArray("resources");

        foreach (var resource in resources)
        {
            // Only resources marked Listed are advertised, but dispatch above also reaches
            // resources that are not listed.
            if (resource.Listed)
                Write(feed.ProGetBaseUrl + "v3/" + resource.Id, resource.Comment, resource.Types);
        }

        Write(feed.ProGetFeedBrowseUrl + "{id}/{version}", "URI template used by NuGet Client to construct details URL for packages", ["PackageDetailsUriTemplate/5.1.0"]);
        Write(feed.ProGetBaseUrl + "v3/registrations/{id-lower}/index.json", "URI template used by NuGet Client to construct display metadata for Packages using ID", ["PackageDisplayMetadataUriTemplate/3.0.0-rc"]);
        Write(feed.ProGetBaseUrl + "v3/registrations/{id-lower}/{version-lower}.json", "URI template used by NuGet Client to construct display metadata for Packages using ID, Version", ["PackageVersionDisplayMetadataUriTemplate/3.0.0-rc"]);
        Write(feed.ProGetBaseUrl, null, ["LegacyGallery", "LegacyGallery/2.0.0"]);
        Write(feed.ProGetBaseUrl + "package", null, ["PackagePublish/2.0.0"]);

        // Symbol publishing is advertised only when the feed enables its symbol server.
        if (feed.SymbolServerEnabled)
            Write(feed.ProGetBaseUrl + "symbolpackage", null, ["SymbolPackagePublish/4.9.0"]);

        writer.WriteEndArray();
        writer.WriteEndObject();

        // Writes one object per type, all with the same @id. For example, the gzip registration
        // resource yields two entries. The comment property is omitted when null or empty.
        void Write(string id, string? comment, string[] types)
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
