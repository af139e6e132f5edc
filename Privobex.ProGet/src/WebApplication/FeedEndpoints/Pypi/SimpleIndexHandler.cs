/*
 * Serves the PyPI simple repository index for simple, simple/ and simple/{name}, choosing JSON or
 * HTML from the Accept header. The root lists every project name the feed yields. A named URL
 * lists the package files for that name, drawn from the feed and its connectors, and answers 404
 * when there are none. JSON output carries meta.api-version 1.1 with projects, versions and files
 * arrays built from shared pre-encoded property names, while HTML output is a page of anchor links
 * with data attributes. Both forms write to the response's compression-aware output stream as they
 * go.
 */
using System.Text.Encodings.Web;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Web;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Pypi;

internal sealed partial class SimpleIndexHandler : EndpointSubhandler<PypiFeed>
{
    public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, PypiFeed feed, string relativeUrl)
    {
        var match = SimpleIndexRegex().Match(relativeUrl);
        if (!match.Success)
            return false;

        ValidatePrivileges(apiContext, feed, ProGetSecuredTask.ReadFeed);

        // For "simple" or "simple/" the group is empty, which selects the project list; for
        // "simple/Requests/" it is "Requests", passed on exactly as captured.
        var normalizedName = match.Groups[1].Value;

        var accept = context.Request.Headers["Accept"];
        // JSON is chosen only when Accept contains the v1 or latest JSON media type, compared
        // case-insensitively as a substring. A missing header or any other value, such as
        // text/html, gets HTML.
        var suggestsJsonResult = accept != null && (
            accept.Contains("application/vnd.pypi.simple.v1+json", StringComparison.OrdinalIgnoreCase) ||
            accept.Contains("application/vnd.pypi.simple.latest+json", StringComparison.OrdinalIgnoreCase)
        );

        if (suggestsJsonResult)
        {
            if (string.IsNullOrEmpty(normalizedName))
                await JsonProcessPackageListRequestAsync(context, feed);
            else
                await JsonProcessPackageVersionsRequestAsync(context, feed, normalizedName);
        }
        else
        {
            if (string.IsNullOrEmpty(normalizedName))
                await HtmlProcessPackageListRequestAsync(context, feed);
            else
                await HtmlProcessPackageVersionsRequestAsync(context, feed, normalizedName);
        }

        return true;
    }

    private static async Task JsonProcessPackageListRequestAsync(AhHttpContext context, PypiFeed feed)
    {
        context.Response.ContentType = "application/vnd.pypi.simple.v1+json";
        using var outputStream = context.GetOutputStreamWithCompression();
        // Relaxed escaping leaves non-ASCII characters and characters such as + and < unescaped in
        // the JSON output.
        using var writer = new Utf8JsonWriter(
            outputStream,
            new JsonWriterOptions()
            {
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            });

        writer.WriteStartObject();

        writer.WriteStartObject(Properties.Meta);
        writer.WriteString(Properties.ApiVersion, "1.1");
        writer.WriteEndObject();

        // Flushing every 512 names pushes buffered JSON to the stream while names are still
        // arriving, so the writer's buffer stays bounded on large feeds; the remainder is flushed
        // when the writer is disposed.
        int count = 0;
        writer.WriteStartArray(Properties.Projects);
        await foreach (var name in feed.GetSimpleProjectNamesAsync(context.CancellationToken))
        {
            writer.WriteStartObject();
            writer.WriteString(Properties.Name, name);
            writer.WriteEndObject();

            count++;
            if (count % 512 == 0)
                writer.Flush();
        }

        writer.WriteEndArray();

        writer.WriteEndObject();
    }
    private static async Task JsonProcessPackageVersionsRequestAsync(AhHttpContext context, PypiFeed feed, string normalizedName)
    {
        // All files for the name are fetched up front, so an empty result can become a 404 before
        // the content type is set or any output is written.
        var packages = await feed.GetPackagesAsync(new PackageNameId("pypi", normalizedName), null, includeConnectors: true, context.CancellationToken).ToListAsync();
        if (packages.Count == 0)
            throw new HttpException(404, "Package not found.");

        context.Response.ContentType = "application/vnd.pypi.simple.v1+json";
        using var outputStream = context.GetOutputStreamWithCompression();
        using var writer = new Utf8JsonWriter(
            outputStream,
            new JsonWriterOptions()
            {
                Encoder = JavaScriptEncoder.UnsafeRelaxedJsonEscaping,
            });

        writer.WriteStartObject();

        writer.WriteStartObject(Properties.Meta);
        writer.WriteString(Properties.ApiVersion, "1.1");
        writer.WriteEndObject();

        writer.WriteString(Properties.Name, normalizedName);

        writer.WriteStartArray(Properties.Versions);
        // A version with several files, for example a wheel and an sdist of 2.0, appears once
        // here, while each file gets its own entry under files.
        foreach (var version in packages.Select(p => p.Version).Distinct())
            writer.WriteStringValue(version.ToString());
        writer.WriteEndArray();

        writer.WriteStartArray(Properties.Files);

        foreach (var package in packages)
        {
            writer.WriteStartObject();

            writer.WriteString(Properties.Filename, package.FileName);
            // File URLs are absolute: the feed's base URL joined with the package's download path.
            writer.WriteString(Properties.Url, feed.ProGetBaseUrl + package.DownloadUrl);

            if (!string.IsNullOrEmpty(package.RequiresPython))
                writer.WriteString(Properties.RequiresPython, package.RequiresPython);

            if (!string.IsNullOrEmpty(package.Yanked))
            {
                // A yanked value that parses as a boolean is written as true only when it is true
                // and is omitted when false; any other text, such as a reason, is written as a
                // string.
                if (bool.TryParse(package.Yanked, out var yankedValue))
                {
                    if (yankedValue)
                        writer.WriteBoolean(Properties.Yanked, yankedValue);
                }
                else
                {
                    writer.WriteString(Properties.Yanked, package.Yanked);
                }
            }

            if (package.Size != null)
                writer.WriteNumber(Properties.Size, package.Size.GetValueOrDefault());

            if (package.Published != null)
                writer.WriteString(Properties.UploadTime, package.Published.GetValueOrDefault().ToString("yyyy'-'MM'-'dd'T'HH':'mm':'ss'.'ffffff'Z'"));

            // Only wheels with stored metadata bytes get a core-metadata entry, and its sha256 is
            // the lowercase hex digest of exactly those bytes.
            if (package.LocalPackageInfo?.Manifest_Bytes != null && (package.FileName?.EndsWith(".whl") ?? false))
            {
                // for our custom core-metadata (since its not returned in the whl file listing)
                writer.WriteStartObject(Properties.CoreMetadata);
                writer.WriteString(Properties.SHA256, Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(package.LocalPackageInfo.Manifest_Bytes)));
                writer.WriteEndObject();
            }

            var hashes = package.Hashes;
            if (hashes?.Count > 0)
            {
                // Each stored hash is written with its dictionary key as the property name and its
                // value as a string.
                writer.WriteStartObject(Properties.Hashes);

                foreach (var hash in hashes)
                    writer.WriteString(hash.Key, hash.Value);

                writer.WriteEndObject();
            }

            writer.WriteEndObject();
        }

        writer.WriteEndArray();

        writer.WriteEndObject();
    }
    private static async Task HtmlProcessPackageListRequestAsync(AhHttpContext context, PypiFeed feed)
    {
        context.Response.ContentType = "text/html";
        using var outputStream = context.GetOutputStreamWithCompression();
        // The page is written as UTF-8 through a StreamWriter with a 4 KB buffer over the
        // compression-aware stream.
        using var writer = new SlimHtmlTextWriter(new StreamWriter(outputStream, PrivobexLib.UTF8Encoding, bufferSize: 4096));

        writer.WriteLine("<!DOCTYPE html>");
        writer.WriteStartTag("html");
        writer.WriteStartTag("head");
        writer.WriteStartTag("title");
        writer.WriteEncodedText("Simple index");
        writer.WriteEndTag();
        writer.WriteEndTag();
        writer.WriteStartTag("body");

        await foreach (var name in feed.GetSimpleProjectNamesAsync(context.CancellationToken))
        {
            writer.WriteStartTag("a");
            // Each link points at the normalized name under the feed's simple path, while the
            // visible text keeps the name as the feed returned it.
            writer.WriteAttribute("href", feed.RelativeFeedApiUrl + "simple/" + PypiFeed.NormalizeName(name) + "/");
            writer.WriteEncodedText(name);
            writer.WriteEndTag();
        }

        writer.WriteEndTag();
        writer.WriteEndTag();
    }
    private static async Task HtmlProcessPackageVersionsRequestAsync(AhHttpContext context, PypiFeed feed, string normalizedName)
    {
        var packages = await feed.GetPackagesAsync(new PackageNameId("pypi", normalizedName), null, includeConnectors: true, context.CancellationToken).ToListAsync();
        if (packages.Count == 0)
            throw new HttpException(404, "Package not found.");

        context.Response.ContentType = "text/html";
        using var outputStream = context.GetOutputStreamWithCompression();
        using var writer = new SlimHtmlTextWriter(new StreamWriter(outputStream, PrivobexLib.UTF8Encoding, bufferSize: 4096));

        writer.WriteLine("<!DOCTYPE html>");
        writer.WriteStartTag("html");
        writer.WriteStartTag("head");
        writer.WriteStartTag("title");
        // The title uses the first file's possibly non-normalized name, so its casing comes from
        // whichever package the feed returned first.
        writer.WriteEncodedText("Links for " + packages[0].PossiblyNonnormalizedName);
        writer.WriteEndTag();
        writer.WriteEndTag();
        writer.WriteStartTag("body");
        writer.WriteStartTag("h1");
        writer.WriteEncodedText("Links for " + packages[0].PossiblyNonnormalizedName);
        writer.WriteEndTag();

        foreach (var package in packages)
        {
            // The anchor is written by hand so the href can carry a #sha256= fragment after the
            // download URL. The whole URL is HTML-encoded before it goes into the attribute.
            writer.Write("<a href=\"");
            var downloadUrl = feed.ProGetBaseUrl + package.DownloadUrl;
            if (package.SHA256 != null)
                downloadUrl += "#sha256=" + Convert.ToHexStringLower(package.SHA256);
            writer.Write(HttpUtility.HtmlEncode(downloadUrl));
            writer.Write('\"');

            if (!string.IsNullOrWhiteSpace(package.RequiresPython))
            {
                writer.Write(" data-requires-python=\"");
                writer.Write(HttpUtility.HtmlEncode(package.RequiresPython));
                writer.Write('\"');
            }

            // In HTML a file counts as yanked when it is not listed, whereas the JSON form reads
            // the separate Yanked value.
            if (!package.Listed)
                writer.Write(" data-yanked=\"true\"");

            if (package.LocalPackageInfo?.Manifest_Bytes != null && (package.FileName?.EndsWith(".whl") ?? false))
            {
                // custom extension: a way to retrieve the wheel metadata without downloading
                // the full wheel, since the stored metadata is already available here
                var sha256Hash = Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(package.LocalPackageInfo.Manifest_Bytes));
                writer.Write(" data-core-metadata=\"sha256=" + sha256Hash + "\"");
            }

            writer.Write('>');
            writer.WriteEncodedText(package.FileName);
            writer.Write("</a>");
            writer.WriteStartTag("br");
            writer.WriteEndTag();
        }

        writer.WriteEndTag();
        writer.WriteEndTag();
    }

    /// <summary>
    /// The pattern is case-insensitive and anchored at both ends: it matches simple, simple/,
    /// simple/name and simple/name/, but not deeper paths such as simple/name/extra.
    /// </summary>
    [GeneratedRegex(@"\Asimple(/(?<1>[^/]*)/?)?\z", RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex SimpleIndexRegex();

    /// <summary>
    /// Property names are encoded once and reused for every write, instead of being escaped on each
    /// call.
    /// </summary>
    private static class Properties
    {
        public static readonly JsonEncodedText Meta = JsonEncodedText.Encode("meta");
        public static readonly JsonEncodedText ApiVersion = JsonEncodedText.Encode("api-version");
        public static readonly JsonEncodedText Projects = JsonEncodedText.Encode("projects");
        public static readonly JsonEncodedText Name = JsonEncodedText.Encode("name");
        public static readonly JsonEncodedText Files = JsonEncodedText.Encode("files");
        public static readonly JsonEncodedText Filename = JsonEncodedText.Encode("filename");
        public static readonly JsonEncodedText Url = JsonEncodedText.Encode("url");
        public static readonly JsonEncodedText RequiresPython = JsonEncodedText.Encode("requires-python");
        public static readonly JsonEncodedText Yanked = JsonEncodedText.Encode("yanked");
        public static readonly JsonEncodedText Hashes = JsonEncodedText.Encode("hashes");
        public static readonly JsonEncodedText CoreMetadata = JsonEncodedText.Encode("core-metadata");
        public static readonly JsonEncodedText SHA256 = JsonEncodedText.Encode("sha256");
        public static readonly JsonEncodedText Size = JsonEncodedText.Encode("size");
        public static readonly JsonEncodedText UploadTime = JsonEncodedText.Encode("upload-time");
        public static readonly JsonEncodedText Versions = JsonEncodedText.Encode("versions");
    }
}
