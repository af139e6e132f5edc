/*
 * Implements the simple repository index at "simple", "simple/" and "simple/<name>/", for callers
 * holding ViewFeedDetails. It responds in JSON when the Accept header is exactly one of two PyPI
 * JSON media types, and in HTML otherwise. Without a name it lists project names from
 * GetSimpleProjectNamesAsync. With a name it lists every file of that project, with download URL,
 * requires-python, yanked state and hashes, or answers 404 when there are none. Every response is
 * written straight into the compressed output stream.
 */
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using System.Net;
using System.Text.Json;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Pypi
{
    internal sealed partial class SimpleIndexHandler : EndpointSubhandler<PypiFeed>
    {
        public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, PypiFeed feed, string relativeUrl)
        {
            // "simple" and "simple/" match with an empty group 1, "simple/Foo/" matches with
            // "Foo", and "simple/a/b" does not match.
            var match = SimpleIndexRegex().Match(relativeUrl);
            if (match.Success)
            {
                ValidatePrivileges(apiContext, feed, ProGetSecuredTask.ViewFeedDetails);

                // The name is used exactly as captured, with its letter case kept, and is passed
                // on as normalizedName without being normalized here.
                var name = match.Groups[1].Value;
                var accept = context.Request.Headers["Accept"];
                // The whole header value must equal one of these strings, so an Accept header that
                // lists several types or includes quality values gets HTML.
                if (accept == "application/vnd.pypi.simple.v1+json" || accept == "application/vnd.pypi.simple.latest+json")
                {
                    if (string.IsNullOrEmpty(name))
                    {
                        await JsonProcessPackageListRequestAsync(context, feed);
                    }
                    else
                    {
                        await JsonProcessPackageVersionsRequestAsync(context, feed, name);
                    }
                }
                else if (string.IsNullOrEmpty(name))
                {
                    await HtmlProcessPackageListRequestAsync(context, feed);
                }
                else
                {
                    await HtmlProcessPackageVersionsRequestAsync(context, feed, name);
                }

                return true;
            }

            return false;
        }

        /// <summary>
        /// Produces {"meta":{"api-version":"1.1"},"projects":[{"name":...},...]}, with names
        /// written in the order they are yielded.
        /// </summary>
        private static async Task JsonProcessPackageListRequestAsync(AhHttpContext context, PypiFeed feed)
        {
            context.Response.ContentType = "application/vnd.pypi.simple.v1+json";

            // Using declarations dispose in reverse order, so the JSON writer flushes into the
            // stream before the stream is closed.
            using var stream = context.GetOutputStreamWithCompression();
            using var writer = new Utf8JsonWriter(stream);

            writer.WriteStartObject();

            writer.WriteStartObject(Properties.Meta);
            writer.WriteString(Properties.ApiVersion, "1.1");
            writer.WriteEndObject();

            writer.WriteStartArray(Properties.Projects);
            await foreach (var name in feed.GetSimpleProjectNamesAsync(context.CancellationToken))
            {
                writer.WriteStartObject();
                writer.WriteString(Properties.Name, name);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();

            writer.WriteEndObject();
        }

        private static async Task JsonProcessPackageVersionsRequestAsync(AhHttpContext context, PypiFeed feed, string normalizedName)
        {
            // The package list is materialized before any output is written, so a 404 can still be
            // thrown instead of a partial response.
            var packages = await feed.GetPackagesAsync(new PackageNameId("pypi", normalizedName, null, null), null, true, context.CancellationToken).ToListAsync();
            if (packages.Count == 0)
            {
                throw new HttpException((int)HttpStatusCode.NotFound, "Package not found.");
            }

            context.Response.ContentType = "application/vnd.pypi.simple.v1+json";

            using (var stream = context.GetOutputStreamWithCompression())
            using (var writer = new Utf8JsonWriter(stream))
            {
                writer.WriteStartObject();

                writer.WriteStartObject(Properties.Meta);
                writer.WriteString(Properties.ApiVersion, "1.1");
                writer.WriteEndObject();

                // The name echoed back is the one from the URL, not one taken from the packages.
                writer.WriteString(Properties.Name, normalizedName);

                writer.WriteStartArray(Properties.Files);
                foreach (var package in packages)
                {
                    writer.WriteStartObject();
                    writer.WriteString(Properties.Filename, package.FileName);
                    // The absolute URL is formed by prefixing the feed's base URL to the package's
                    // relative download URL.
                    writer.WriteString(Properties.Url, feed.ProGetBaseUrl + package.DownloadUrl);
                    // The optional keys are omitted entirely when they are empty.
                    if (!string.IsNullOrEmpty(package.RequiresPython))
                        writer.WriteString(Properties.RequiresPython, package.RequiresPython);
                    // The JSON form takes yanked from the Yanked string, while the HTML form below
                    // derives it from Listed.
                    if (!string.IsNullOrEmpty(package.Yanked))
                        writer.WriteString(Properties.Yanked, package.Yanked);
                    var hashes = package.Hashes;
                    // A null hash map makes the comparison false, so the "hashes" object is
                    // skipped; each key, for example "sha256", becomes a property name.
                    if (hashes?.Count > 0)
                    {
                        writer.WriteStartObject(Properties.Hashes);
                        foreach (var hash in hashes)
                        {
                            writer.WriteString(hash.Key, hash.Value);
                        }
                        writer.WriteEndObject();
                    }
                    writer.WriteEndObject();
                }
                writer.WriteEndArray();

                writer.WriteEndObject();
            }
        }

        /// <summary>
        /// The HTML list links each project to "simple/&lt;normalized name&gt;/" under the feed's
        /// relative API URL.
        /// </summary>
        private static async Task HtmlProcessPackageListRequestAsync(AhHttpContext context, PypiFeed feed)
        {
            context.Response.ContentType = "text/html";

            using (var stream = context.GetOutputStreamWithCompression())
            using (var writer = new SlimHtmlTextWriter(new StreamWriter(stream, PrivobexLib.UTF8Encoding, 4096)))
            {
                writer.WriteLine("<!DOCTYPE html>");

                writer.WriteStartTag("html");
                writer.WriteStartTag("head");
                writer.WriteStartTag("title");
                writer.WriteEncodedText("Simple index");
                writer.WriteEndTag();
                writer.WriteEndTag();
                writer.WriteStartTag("body");
                await foreach (var normalizedName in feed.GetSimpleProjectNamesAsync(context.CancellationToken))
                {
                    writer.WriteStartTag("a");
                    // The href uses PypiFeed.NormalizeName of the yielded name, while the link
                    // text shows the name exactly as yielded.
                    writer.WriteAttribute("href", $"{feed.RelativeFeedApiUrl}simple/{PypiFeed.NormalizeName(normalizedName)}/");
                    writer.WriteEncodedText(normalizedName);
                    writer.WriteEndTag();
                }
                writer.WriteEndTag();
                writer.WriteEndTag();
            }
        }

        private static async Task HtmlProcessPackageVersionsRequestAsync(AhHttpContext context, PypiFeed feed, string normalizedName)
        {
            // As in the JSON form, the full list is loaded first so the 404 can happen before
            // headers or body are sent.
            var packages = await feed.GetPackagesAsync(new PackageNameId("pypi", normalizedName, null, null), null, true, context.CancellationToken).ToListAsync();
            if (packages.Count == 0)
            {
                throw new HttpException((int)HttpStatusCode.NotFound, "Package not found.");
            }

            context.Response.ContentType = "text/html";

            using (var stream = context.GetOutputStreamWithCompression())
            using (var writer = new SlimHtmlTextWriter(new StreamWriter(stream, PrivobexLib.UTF8Encoding, 4096)))
            {
                writer.WriteLine("<!DOCTYPE html>");

                writer.WriteStartTag("html");
                writer.WriteStartTag("head");
                writer.WriteStartTag("title");
                // The title and heading use the first package's possibly non-normalized name, not
                // the name from the URL.
                writer.WriteEncodedText("Links for " + packages[0].PossiblyNonnormalizedName);
                writer.WriteEndTag();
                writer.WriteEndTag();

                writer.WriteStartTag("body");
                writer.WriteStartTag("h1");
                writer.WriteEncodedText("Links for " + packages[0].PossiblyNonnormalizedName);
                writer.WriteEndTag();

                foreach (var package in packages)
                {
                    // The anchor is written by hand so the href and the data attributes can each
                    // be HTML-encoded explicitly.
                    writer.Write("<a href=\"");

                    var downloadUrl = feed.ProGetBaseUrl + package.DownloadUrl;
                    // Convert.ToHexString yields uppercase, so it is lowered; a 32-byte SHA-256
                    // adds "#sha256=" followed by 64 lowercase hex characters.
                    if (package.SHA256 is not null)
                        downloadUrl +=  "#sha256=" + Convert.ToHexString(package.SHA256).ToLowerInvariant();
                    // Encoding covers the whole URL, fragment included, so for instance "&"
                    // becomes "&amp;" inside the attribute.
                    writer.Write(System.Web.HttpUtility.HtmlEncode(downloadUrl));

                    writer.Write('"');
                    if (!string.IsNullOrWhiteSpace(package.RequiresPython))
                    {
                        writer.Write(" data-requires-python=\"");
                        writer.Write(System.Web.HttpUtility.HtmlEncode(package.RequiresPython));
                        writer.Write('"');
                    }
                    // Unlisted packages are marked as yanked with a fixed "true" value.
                    if (!package.Listed)
                        writer.Write(" data-yanked=\"true\"");
                    writer.Write('>');
                    writer.WriteEncodedText(package.FileName);
                    writer.Write("</a>");
                    writer.WriteStartTag("br");
                    writer.WriteEndTag();
                }
                writer.WriteEndTag();

                writer.WriteEndTag();
            }
        }

        /// <summary>
        /// IgnoreCase lets "SIMPLE/x" match, and ExplicitCapture limits captures to the named group
        /// 1 used above.
        /// </summary>
        [System.Text.RegularExpressions.GeneratedRegex("^simple(/(?<1>[^/]*)/?)?$", System.Text.RegularExpressions.RegexOptions.Compiled | System.Text.RegularExpressions.RegexOptions.CultureInvariant | System.Text.RegularExpressions.RegexOptions.ExplicitCapture | System.Text.RegularExpressions.RegexOptions.IgnoreCase)]
        private static partial System.Text.RegularExpressions.Regex SimpleIndexRegex();

        /// <summary>
        /// The property names are pre-encoded once and reused by every JSON response.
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
        }
    }
}
