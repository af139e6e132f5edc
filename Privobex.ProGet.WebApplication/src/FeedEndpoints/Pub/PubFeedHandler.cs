/*
 * Serves a Pub package feed over HTTP. PubFeedHandler checks that the caller may view the feed,
 * then offers the relative URL to each subhandler in array order until one returns true; if none
 * does, it answers 404. Each subhandler matches its path by exact text or a generated regex,
 * restricts the HTTP method and checks its own privileges, then writes a response of type
 * application/vnd.pub.v2+json through the PubWriter extensions. Publishing is three calls:
 * versions/new returns the upload URL, a POST to upload stores the file and answers 204 with a
 * Location pointing to finalize, and finalize returns a success message.
 */
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.ExecutionEngine.Transient;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.UPack.Packaging;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Pub;

internal sealed class PubFeedHandler : FeedHandler<Feeds.Pub.PubFeed>
{
    /// <summary>
    /// One shared instance serves all requests, so the subhandler array is shared too.
    /// </summary>
    public static readonly PubFeedHandler Instance = new();
    /// <summary>
    /// Order decides which handler wins. PubPublishHandler must come before PubPackageInfoHandler,
    /// because "api/packages/upload" also fits the package-info pattern and would otherwise be
    /// treated as a package named "upload".
    /// </summary>
    private readonly EndpointSubhandler<Feeds.Pub.PubFeed>[] subhandlers =
    [
        new PubRequestPublishHandler(),
        new PubPublishHandler(),
        new PubFinalizeUploadHandler(),
        new PubPackageListHandler(),
        new PubPackageInfoHandler(),
        new PubPackageDownloadHandler(),
        new PubPackageVersionInfoHandler()
    ];

    public override async Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Feeds.Pub.PubFeed feed, string relativeUrl)
    {
        // Runs before any subhandler, so every endpoint, publishing included, needs FeedView.
        // Download and upload handlers check their own privilege on top of this.
        apiContext.ValidatePrivileges(ProGetSecuredTask.FeedView, feed.FeedId);

        foreach (var subhandler in subhandlers)
        {
            // A false result means the path did not match, and the next subhandler is tried. A
            // matching handler either writes the response and returns true, or throws.
            bool processed = await subhandler.ProcessRequestAsync(context, apiContext, feed, relativeUrl);
            if (processed)
                return;
        }

        throw new HttpException(404, "Endpoint not available at this url.");
    }
    public override void HandleError(AhHttpContext context, Exception ex)
    {
        var statusCode = context.Response.StatusCode;
        context.Response.Clear();
        context.Response.StatusCode = statusCode;
        context.Response.ContentType = "application/json";

        // The status is read before Clear and restored after it, so the status already set for the
        // failure becomes the code text, for example 404 gives "NotFound".
        var code = ((HttpStatusCode)context.Response.StatusCode).ToString();

        if (context.Response.StatusCode is 401 or 403)
        {
            // sets the www-authenticate header per https://github.com/dart-lang/pub/blob/master/doc/repository-spec-v2.md#authenticated-requests
            var proGetUrl = AH.CoalesceString(ProGetConfig.Web.BaseUrl, context.Request.Url.GetLeftPart(UriPartial.Authority).TrimEnd('/'));
            // A 401 tells the client where to get a token. A 403 tells the client to ask for
            // permission instead.
            if (context.Response.StatusCode == 401)
                context.Response.Headers["WWW-Authenticate"] = $"Bearer realm=\"pub\", message=\"Obtain a token from \"{proGetUrl}/users/api-key\"";
            else
                context.Response.Headers["WWW-Authenticate"] = "Bearer realm=\"pub\", message=\"Request permission from your ProGet administrator to perform this task\"";
        }

        // The body repeats the code and message both inside "error" and at the top level, for
        // example {"error":{"code":"NotFound","message":"..."},"code":"NotFound","message":"..."}.
        // The message is the exception text.
        using var writer = new Utf8JsonWriter(context.Response.OutputStream);
        writer.WriteStartObject();
        writer.WriteStartObject("error");
        writer.WriteString("code", code);
        writer.WriteString("message", ex.Message);
        writer.WriteEndObject();
        writer.WriteString("code", code);
        writer.WriteString("message", ex.Message);
        writer.WriteEndObject();
    }

    /// <summary>
    /// A key found by the base lookup wins. Only when it yields no key data is the Authorization
    /// header read as a Bearer token.
    /// </summary>
    protected override WebApiContext CreateWebApiContext(AhHttpContext context, Feeds.Pub.PubFeed feed, string relativeUrl)
    {
        var baseContext = base.CreateWebApiContext(context, feed, relativeUrl);
        if (baseContext.KeyData != null)
            return baseContext;

        var authHeader = context.Request.Headers["Authorization"];
        if (!string.IsNullOrEmpty(authHeader) && authHeader.StartsWith("Bearer ", StringComparison.OrdinalIgnoreCase))
        {
            // Drops the seven characters of "Bearer " (the prefix check ignores case) and trims
            // whitespace, so "bearer  abc " gives the key "abc". The key is created with
            // allowShorthand set to true.
            var key = authHeader[7..].Trim();
            return WebApiContext.CreateFromKey(context, key, allowShorthand: true);
        }

        // With no usable key, the context has no key, and the later privilege checks decide what
        // the caller may do.
        return WebApiContext.CreateWithoutKey(context);
    }
}

    /// <summary>
    /// Extension methods that write the JSON shapes shared by the Pub endpoints. Property names are
    /// encoded once and reused on every call.
    /// </summary>
    internal static class PubWriter
    {
        private static readonly JsonEncodedText Version = JsonEncodedText.Encode("version");
        private static readonly JsonEncodedText Pubspec = JsonEncodedText.Encode("pubspec");
        private static readonly JsonEncodedText ArchiveUrl = JsonEncodedText.Encode("archive_url");
        private static readonly JsonEncodedText ArchiveSha256 = JsonEncodedText.Encode("archive_sha256");
        private static readonly JsonEncodedText Published = JsonEncodedText.Encode("published");
        private static readonly JsonEncodedText PackageUrl = JsonEncodedText.Encode("package_url");
        private static readonly JsonEncodedText Url = JsonEncodedText.Encode("url");

        /// <summary>
        /// Writes one version object. archive_url is the feed base URL followed by the package's
        /// download path. archive_sha256 and published appear only when the package has them. With
        /// writeMetadataLinks, it also adds package_url and a per-version url under api/packages.
        /// </summary>
        public static void WritePackageInfo(this Utf8JsonWriter writer, Feeds.Pub.IPubPackage package, Feeds.Pub.PubFeed feed, bool writeMetadataLinks = false)
        {
            writer.WriteStartObject();
            // Uses the version's original text rather than a reformatted value.
            writer.WriteString(Version, package.Version.OriginalString);
            writer.WritePropertyName(Pubspec);
            package.Pubspec.WriteTo(writer);
            writer.WriteString(ArchiveUrl, feed.ProGetBaseUrl + package.DownloadUrl);
            if (package.SHA256 != null)
                writer.WriteString(ArchiveSha256, AH.FormatHex(package.SHA256, false));
            if (package.Published != null)
                writer.WriteString(Published, package.Published.Value);

            if (writeMetadataLinks)
            {
                writer.WriteString(PackageUrl, feed.ProGetBaseUrl + "api/packages/" + package.Name);
                writer.WriteString(Url, $"{feed.ProGetBaseUrl}api/packages/{package.Name}/versions/{package.Version}");
            }

            writer.WriteEndObject();
        }
        /// <summary>
        /// Describes where the client should send the upload:
        /// {"url":"&lt;base&gt;api/packages/upload","fields":{}}.
        /// </summary>
        public static void WritePublishInfo(this Utf8JsonWriter writer, Feeds.Pub.PubFeed feed)
        {
            writer.WriteStartObject();
            writer.WriteString(Url, feed.ProGetBaseUrl + "api/packages/upload");
            writer.WriteStartObject("fields"); // must be empty object
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
        /// <summary>
        /// Writes {"success":{"message":"Package has been published."}}, the body returned by the
        /// finalize step.
        /// </summary>
        public static void WritePublishCompleteInfo(this Utf8JsonWriter writer)
        {
            writer.WriteStartObject();
            writer.WriteStartObject("success");
            writer.WriteString("message", "Package has been published.");
            writer.WriteEndObject();
            writer.WriteEndObject();
        }
    }

    /// <summary>
    /// Last publishing step. It keeps no upload state and only confirms, so a GET here succeeds
    /// whether or not an upload happened.
    /// </summary>
    internal sealed class PubFinalizeUploadHandler : EndpointSubhandler<Feeds.Pub.PubFeed>
    {
        public override Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Feeds.Pub.PubFeed feed, string relativeUrl)
        {
            // Trailing slashes are trimmed before the exact ordinal match, so
            // "api/packages/upload/finalize/" is accepted as well.
            if (!relativeUrl.AsSpan().TrimEnd('/').Equals("api/packages/upload/finalize", StringComparison.Ordinal))
                return Task.FromResult(false);

            context.Request.EnsureMethod("GET", "HEAD");
            context.Response.ContentType = "application/vnd.pub.v2+json";

            using var writer = new Utf8JsonWriter(context.Response.OutputStream);
            writer.WritePublishCompleteInfo();

            return Task.FromResult(true);
        }
    }
    internal sealed partial class PubPackageDownloadHandler : EndpointSubhandler<Feeds.Pub.PubFeed>
    {
        public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Feeds.Pub.PubFeed feed, string relativeUrl)
        {
            // Download paths have no "api/" prefix. For "packages/http/versions/1.2.0.tar.gz",
            // group 1 is "http" and group 2 is "1.2.0.tar.gz".
            var m = PackageDownloadRegex().Match(relativeUrl);
            if (!m.Success)
                return false;

            context.Request.EnsureMethod("GET", "HEAD");
            // Downloading needs PackageDownload in addition to the FeedView checked by the parent
            // handler.
            apiContext.ValidatePrivileges(ProGetSecuredTask.PackageDownload, feed.FeedId);

            var packageName = m.Groups[1].Value;
            // drop the .tar.gz postfix
            var packageVersion = m.Groups[2].ValueSpan[..^".tar.gz".Length].ToString();
            // Deleted versions can still be found. A missing package record or a missing content
            // stream both end in 404.
            var package = await feed.GetPackageAsync(new PackageVersionId(new PackageNameId(Feeds.FeedType.Pub, packageName), packageVersion), includeDeleted: true, context.CancellationToken)
                ?? throw new HttpException(404, $"Package {packageName} {packageVersion} not found.");
            using Stream? packageStream = await feed.DownloadPackageAsync(package, apiContext, context: default, cancellationToken: context.CancellationToken)
                ?? throw new HttpException(404, $"Package {packageName} {packageVersion} not found.");

            // The stream is sent with the package's file name and size.
            await context.Response.TransmitStreamAsync(packageStream, package.FileName, "application/octet-stream", package.Size);
            return true;
        }

        /// <summary>
        /// The lookbehind right after group 2 forces the version segment to end in ".tar.gz". Group
        /// 2 therefore always holds that suffix for the slice above to remove.
        /// </summary>
        [GeneratedRegex(@"^packages/(?<1>[^/]+)/versions/(?<2>[^/]+)(?<=\.tar\.gz)/?$", RegexOptions.ExplicitCapture)]
        private static partial Regex PackageDownloadRegex();
    }

    internal sealed partial class PubPackageInfoHandler : EndpointSubhandler<Feeds.Pub.PubFeed>
    {
        /// <summary>
        /// Lists every version of one package, deleted ones included, in a single object with
        /// "name", "latest" and "versions".
        /// </summary>
        public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Feeds.Pub.PubFeed feed, string relativeUrl)
        {
            var match = PackageInfoRegex().Match(relativeUrl);
            if (!match.Success)
                return false;

            context.Request.EnsureMethod("GET", "HEAD");

            var packageName = match.Groups[1].Value;

            // Sorting ascending by version puts the highest version last, which is where "latest"
            // is read from.
            var packages = await feed.GetPackagesAsync(new(Feeds.FeedType.Pub, packageName), includeDeleted: true, cancellationToken: context.CancellationToken)
                .OrderBy(p => p.Version)
                .ToListAsync(context.CancellationToken);

            // An unknown name, or a name with no versions, gives 404 rather than an empty list.
            if (packages.Count == 0)
                throw new HttpException(404, $"Could not find `package \"{packageName}\"`.");

            context.Response.ContentType = "application/vnd.pub.v2+json";
            using var stream = context.GetOutputStreamWithCompression();
            using var writer = new Utf8JsonWriter(stream);

            writer.WriteStartObject();
            writer.WriteString("name", packageName);
            writer.WritePropertyName("latest");
            // For stored versions 1.0.0 and 1.2.0, latest is 1.2.0, and versions lists 1.0.0 and
            // then 1.2.0.
            writer.WritePackageInfo(packages[^1], feed);

            writer.WriteStartArray("versions");
            foreach (var package in packages)
            {
                writer.WritePackageInfo(package, feed);
            }
            writer.WriteEndArray();

            writer.WriteEndObject();
            return true;
        }

        [GeneratedRegex(@"^api/packages/(?<1>[^/]+)/?$", RegexOptions.ExplicitCapture)]
        private static partial Regex PackageInfoRegex();
    }

    internal sealed class PubPackageListHandler : EndpointSubhandler<Feeds.Pub.PubFeed>
    {
        /// <summary>
        /// Writes {"packages":[...]} with one entry per package, holding its name and its latest
        /// version with metadata links. Entries are written to the compressed stream as the feed
        /// yields them.
        /// </summary>
        public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Feeds.Pub.PubFeed feed, string relativeUrl)
        {
            if (!relativeUrl.AsSpan().TrimEnd('/').Equals("api/packages", StringComparison.Ordinal))
                return false;

            context.Request.EnsureMethod("GET", "HEAD");
            context.Response.ContentType = "application/vnd.pub.v2+json";

            using var output = context.GetOutputStreamWithCompression();
            using var writer = new Utf8JsonWriter(output);

            writer.WriteStartObject();
            writer.WriteStartArray("packages");
            await foreach (var package in feed.GetLatestPackageVersionsAsync(true, context.CancellationToken))
            {
                writer.WriteStartObject();
                writer.WriteString("name", package.Name);
                writer.WritePropertyName("latest");
                writer.WritePackageInfo(package, feed, true);
                writer.WriteEndObject();
            }
            writer.WriteEndArray();
            writer.WriteEndObject();
            return true;
        }
    }

    internal sealed partial class PubPackageVersionInfoHandler : EndpointSubhandler<Feeds.Pub.PubFeed>
    {
        /// <summary>
        /// Returns one version object, without metadata links, for a path such as
        /// "api/packages/http/versions/1.2.0".
        /// </summary>
        public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Feeds.Pub.PubFeed feed, string relativeUrl)
        {
            var match = PackageVersionInfoRegex().Match(relativeUrl);
            if (!match.Success)
                return false;

            context.Request.EnsureMethod("GET", "HEAD");

            var packageName = match.Groups[1].Value;
            var packageVersion = match.Groups[2].Value;
            // The first package found for that name and version is used, and deleted versions are
            // included. No match gives 404.
            var package = await feed.GetPackagesAsync(new(Feeds.FeedType.Pub, packageName), packageVersion, includeDeleted: true, cancellationToken: context.CancellationToken).FirstOrDefaultAsync(context.CancellationToken)
                ?? throw new HttpException(404, $"Could not find `version \"{packageVersion}\"`.");

            context.Response.ContentType = "application/vnd.pub.v2+json";
            using var stream = context.GetOutputStreamWithCompression();
            using var writer = new Utf8JsonWriter(stream);

            writer.WritePackageInfo(package, feed);
            return true;
        }

        [GeneratedRegex(@"^api/packages/(?<1>[^/]+)/versions/(?<2>[^/]+)/?$", RegexOptions.ExplicitCapture)]
        private static partial Regex PackageVersionInfoRegex();
    }

    internal sealed class PubPublishHandler : EndpointSubhandler<Feeds.Pub.PubFeed>
    {
        /// <summary>
        /// Second publishing step. It takes the multipart upload sent to the URL returned by
        /// PubRequestPublishHandler.
        /// </summary>
        public override async Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Feeds.Pub.PubFeed feed, string relativeUrl)
        {
            if (!relativeUrl.AsSpan().TrimEnd('/').Equals("api/packages/upload", StringComparison.Ordinal))
                return false;

            context.Request.EnsureMethod("POST");
            // Exactly one uploaded file is required. This is checked before the upload privilege,
            // so a malformed request gets 400 even without FeedUpload.
            if (context.Request.Files.Count != 1)
                throw new HttpException(400, "Expected file form field.");

            // Needs FeedUpload. Replacing an existing version is additionally allowed only when
            // the caller may overwrite packages in this feed; otherwise DisallowOverwrite is
            // passed.
            apiContext.ValidatePrivileges(ProGetSecuredTask.FeedUpload, feed.FeedId);
            await feed.AddPackageAsync(
                context.Request.Files[0].InputStream,
                apiContext.CanOverwritePackage(feed.FeedId) ? Feeds.InstallPackageOptions.None : Feeds.InstallPackageOptions.DisallowOverwrite,
                null,
                null,
                true);

            // 204 with a Location header sends the client on to the finalize endpoint, which
            // completes the exchange.
            context.Response.StatusCode = 204; // No Content
            context.Response.AppendHeader("Location", feed.ProGetBaseUrl + "api/packages/upload/finalize");
            return true;
        }
    }

    internal sealed class PubRequestPublishHandler : EndpointSubhandler<Feeds.Pub.PubFeed>
    {
        /// <summary>
        /// First publishing step. It checks FeedUpload before telling the client where to send the
        /// upload.
        /// </summary>
        public override Task<bool> ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Feeds.Pub.PubFeed feed, string relativeUrl)
        {
            if (!relativeUrl.AsSpan().TrimEnd('/').Equals("api/packages/versions/new", StringComparison.Ordinal))
                return Task.FromResult(false);

            context.Request.EnsureMethod("GET", "HEAD");
            apiContext.ValidatePrivileges(ProGetSecuredTask.FeedUpload, feed.FeedId);

            context.Response.ContentType = "application/vnd.pub.v2+json";

            // Writes to the raw output stream without compression, unlike the package read
            // handlers.
            using var writer = new Utf8JsonWriter(context.Response.OutputStream);
            writer.WritePublishInfo(feed);

            return Task.FromResult(true);
        }
    }
