/*
 * Serves the npm search endpoint. It reads the text and size query parameters and strips word:word
 * qualifier tokens from the text before asking the feed for its latest matching packages. It then
 * streams one JSON object whose "objects" array holds one "package" entry per result. Each entry
 * is built from the package's own fields plus properties copied from its raw JSON. Two local
 * helpers either copy a raw property unchanged or turn an npm person value into an object.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

/// <summary>
/// Handles /-/v1/search.
/// </summary>
internal sealed partial class NpmSearchMetadataHandler : NpmFeedHandlerBase
{
    /// <summary>
    /// Returns false without touching the response unless the path is exactly the search endpoint,
    /// compared case-insensitively; otherwise it writes a JSON body and returns true.
    /// </summary>
    protected override async ValueTask<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        if (!string.Equals(relativeUrl, "-/v1/search", StringComparison.OrdinalIgnoreCase))
            return false;

        var searchParameters = context.Request.QueryString;
        var textSearch = searchParameters["text"] ?? string.Empty;
        // A missing text parameter becomes an empty query; size goes through AH.ParseInt and is
        // passed to the feed as the result limit.
        var maxResults = AH.ParseInt(searchParameters["size"]);

        // Removes qualifier tokens together with the whitespace around them, so "react
        // author:someone" becomes "react".
        textSearch = SearchQualifierRegex().Replace(textSearch, string.Empty);

        var results = await feed.SearchLatestPackagesAsync(textSearch, maxResults, false, context.CancellationToken);

        context.Response.ContentType = "application/json";

        // The using declarations dispose the writer before the stream, so buffered JSON is flushed
        // into the compressed stream before it closes.
        using var outputStream = context.GetOutputStreamWithCompression();
        using var writer = new Utf8JsonWriter(outputStream);
        writer.WriteStartObject();
        writer.WriteStartArray("objects");

        // SelectMany flattens the nested result collections so each package yields one entry in
        // "objects".
        foreach (var package in results.Results.SelectMany(p => p))
        {
            writer.WriteStartObject();
            writer.WriteStartObject("package");

            writer.WriteString("name", package.Name);
            writer.WriteString("scope", package.PUrl.Name.Group ?? "unscoped");
            writer.WriteString("version", package.Version.ToString());
            writer.WriteString("description", package.Summary ?? string.Empty);

            // With no published time the date property is left out rather than written as null.
            if (package.Published.HasValue)
                writer.WriteString("date", package.Published.GetValueOrDefault());

            // links and keywords are copied unchanged from the raw JSON when present and skipped
            // otherwise.
            WriteProperty(writer, package.RawJson, "links");

            if (package.RawJson.TryGetProperty("author", out var author))
            {
                writer.WritePropertyName("author");
                WriteUser(writer, author);
            }

            WriteProperty(writer, package.RawJson, "keywords");

            // publisher comes from the raw JSON when present; otherwise packages that are not
            // Remote get a username object built from PublishedBy, and Remote packages get no
            // publisher.
            if (package.RawJson.TryGetProperty("publisher", out var publisher))
            {
                writer.WritePropertyName("publisher");
                WriteUser(writer, publisher);
            }
            else if (package.PackageState != FeedPackageState.Remote)
            {
                writer.WritePropertyName("publisher");
                writer.WriteStartObject();
                writer.WriteString("username", package.PublishedBy ?? "unknown");
                writer.WriteEndObject();
            }

            // maintainers follows the same rule, but its fallback is a one-element array.
            if (package.RawJson.TryGetProperty("maintainers", out var maintainers))
            {
                writer.WritePropertyName("maintainers");
                maintainers.WriteTo(writer);
            }
            else if (package.PackageState != FeedPackageState.Remote)
            {
                writer.WriteStartArray("maintainers");
                writer.WriteStartObject();
                writer.WriteString("username", package.PublishedBy ?? "unknown");
                writer.WriteEndObject();
                writer.WriteEndArray();
            }

            writer.WriteEndObject(); // package
            writer.WriteEndObject(); // object
        }

        writer.WriteEndArray();
        writer.WriteEndObject();

        return true;

        static void WriteProperty(Utf8JsonWriter writer, JsonElement root, string propertyName)
        {
            if (root.TryGetProperty(propertyName, out var element))
            {
                writer.WritePropertyName(propertyName);
                element.WriteTo(writer);
            }
        }
        static void WriteUser(Utf8JsonWriter writer, JsonElement element)
        {
            if (element.ValueKind == JsonValueKind.Object)
            {
                element.WriteTo(writer);
            }
            else
            {
                var str = element.ToString();
                var m = AuthorStringRegex().Match(str);
                var name = ReadOnlySpan<char>.Empty;
                var email = ReadOnlySpan<char>.Empty;
                if (m.Success)
                {
                    name = m.Groups[1].ValueSpan.Trim();
                    email = m.Groups[2].ValueSpan;
                }
                else
                {
                    name = str.AsSpan();
                }

                writer.WriteStartObject();
                writer.WriteString("name", name);
                if (!email.IsEmpty)
                    writer.WriteString("email", email);
                writer.WriteEndObject();
            }
        }
    }


    [GeneratedRegex(@"^(?<1>[^<]+)<(?<2>[^>]+)>", RegexOptions.ExplicitCapture)]
    private static partial Regex AuthorStringRegex();
    [GeneratedRegex(@"(^|\s+)[A-Za-z0-9]+:[A-Za-z0-9]+($|\s+)", RegexOptions.ExplicitCapture)]
    private static partial Regex SearchQualifierRegex();
}
