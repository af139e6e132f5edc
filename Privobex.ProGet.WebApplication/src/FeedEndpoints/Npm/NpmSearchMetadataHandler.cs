/*
 * Answers the npm registry search endpoint for a feed. It strips "key:value" qualifiers from the
 * text query, asks the feed for its latest packages, and streams back a JSON object whose
 * "objects" array holds one entry per package, each with a nested "package" object. Name, scope,
 * version, description and date come from the package record. Links, author, keywords, publisher
 * and maintainers are copied from the package's raw JSON when present. WriteIfExists copies a raw
 * property verbatim, while WriteAsObject turns a string author or publisher into an object.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;

#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

internal sealed partial class NpmSearchMetadataHandler : NpmFeedHandlerBase
{
    protected override async ValueTask<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        // The match is exact but case-insensitive; returning false leaves the request for other
        // handlers.
        if (!string.Equals(relativeUrl, "-/v1/search", StringComparison.OrdinalIgnoreCase))
            return false;

        var queryString = context.Request.QueryString;
        var text = queryString["text"] ?? string.Empty;
        var size = AH.ParseInt(queryString["size"]);

        // remove qualifiers such as "key:value" from the search text
        text = SearchQualifierRegex().Replace(text, string.Empty);

        var results = await feed.SearchLatestPackagesAsync(text, size, false, context.CancellationToken);

        context.Response.ContentType = "application/json";

        // Using-declarations dispose in reverse order, so the writer is disposed and flushes its
        // buffered JSON before the output stream is closed.
        using var responseStream = context.GetOutputStreamWithCompression();
        using var writer = new Utf8JsonWriter(responseStream);
        writer.WriteStartObject();

        writer.WriteStartArray("objects");

        // The search result is a sequence of groups; flattening it gives every package in every
        // group its own entry.
        foreach (var package in results.Results.SelectMany(p => p))
        {
            writer.WriteStartObject();
            writer.WriteStartObject("package");

            writer.WriteString("name", package.Name);
            // Packages whose URL has no group are reported with the literal scope "unscoped".
            writer.WriteString("scope", package.PUrl.Name.Group ?? "unscoped");
            writer.WriteString("version", package.Version.ToString());

            writer.WriteString("description", package.Summary ?? string.Empty);
            // The "date" property is omitted entirely when there is no publish time.
            if (package.Published != null)
                writer.WriteString("date", package.Published.Value);

            WriteIfExists(writer, package.RawJson, "links");

            if (package.RawJson.TryGetProperty("author", out var author))
            {
                writer.WritePropertyName("author");
                WriteAsObject(writer, author);
            }

            WriteIfExists(writer, package.RawJson, "keywords");

            if (package.RawJson.TryGetProperty("publisher", out var publisher))
            {
                writer.WritePropertyName("publisher");
                WriteAsObject(writer, publisher);
            }
            else if (package.PackageState != FeedPackageState.Active)
            {
                writer.WritePropertyName("publisher");
                writer.WriteStartObject();
                writer.WriteString("username", package.PublishedBy ?? "unknown");
                writer.WriteEndObject();
            }

            if (package.RawJson.TryGetProperty("maintainers", out var maintainers))
            {
                writer.WritePropertyName("maintainers");
                // Unlike author and publisher, maintainers are copied verbatim whatever their JSON
                // kind.
                maintainers.WriteTo(writer);
            }
            else if (package.PackageState != FeedPackageState.Active)
            {
                writer.WriteStartArray("maintainers");
                writer.WriteStartObject();
                writer.WriteString("username", package.PublishedBy ?? "unknown");
                writer.WriteEndObject();
                writer.WriteEndArray();
            }

            writer.WriteEndObject();
            writer.WriteEndObject();
        }

        writer.WriteEndArray();

        writer.WriteEndObject();

        return true;
    }

    internal static void WriteIfExists(Utf8JsonWriter writer, JsonElement root, string propertyName)
    {
        if (root.TryGetProperty(propertyName, out var element))
        {
            writer.WritePropertyName(propertyName);
            element.WriteTo(writer);
        }
    }

    internal static void WriteAsObject(Utf8JsonWriter writer, JsonElement element)
    {
        if (element.ValueKind == JsonValueKind.Object)
        {
            element.WriteTo(writer);
            return;
        }

        // For a string element, ToString returns the raw string; other kinds give their JSON text.
        var elementString = element.ToString();
        var match = AuthorStringRegex().Match(elementString);
        ReadOnlySpan<char> name;
        ReadOnlySpan<char> email = default;
        if (match.Success)
        {
            // The name is trimmed to drop the space before "<": "Name <mail>" gives name "Name"
            // and email "mail".
            name = match.Groups[1].ValueSpan.Trim();
            email = match.Groups[2].ValueSpan;
        }
        else
        {
            // If there is no "<...>" part, the whole string becomes the name and no email is
            // written.
            name = elementString;
        }

        writer.WriteStartObject();

        writer.WriteString("name", name);
        if (!email.IsEmpty)
        {
            writer.WriteString("email", email);
        }

        writer.WriteEndObject();
    }

    /// <summary>
    /// The pattern is anchored only at the start, so text after the closing "&gt;" (such as a URL)
    /// is ignored.
    /// </summary>
    [GeneratedRegex("^(?<1>[^<]+)<(?<2>[^>]+)>", RegexOptions.ExplicitCapture)]
    private static partial Regex AuthorStringRegex();

    /// <summary>
    /// For "scope:types react", the qualifier and its following whitespace are removed, leaving
    /// "react".
    /// </summary>
    [GeneratedRegex(@"(^|\s+)[A-Za-z0-9]+:[A-Za-z0-9]+($|\s+)", RegexOptions.ExplicitCapture)]
    private static partial Regex SearchQualifierRegex();
}
