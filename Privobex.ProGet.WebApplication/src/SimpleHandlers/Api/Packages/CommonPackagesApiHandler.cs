/*
 * Serves the package endpoints under /api/packages for one feed at a time. The first path segment
 * picks the feed, and the second picks the action: feed details, latest packages, version listing,
 * download, upload, delete, status update or audit. Each action checks its API-key permission and
 * HTTP verb. JSON replies are streamed through a Utf8JsonWriter using the pre-encoded names in
 * Properties. GetPUrl turns query arguments into a canonical package version id for the actions
 * that target a single package. Every failure is reported by throwing HttpException with a status
 * code.
 */
using System;
using System.Buffers;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Net.Mime;
using System.Text.Json;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Maven2;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.SimpleHandlers.Api.Bom;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Packages;

/// <summary>
/// Handles paths matching <c>/api/packages/*</c> and routes them to
/// the appropriate handler.
/// </summary>
[RegexUrl(RootUrl, "(/.*)?")]
internal sealed class CommonPackagesApiHandler : ProGetApiKeySecuredHandler
{
    /// <summary>
    /// Static, so one instance is shared by every request this handler serves. It is checked only
    /// on the delete action, and only when the license is free edition or invalid.
    /// </summary>
    public static readonly Limiter DeleteLimiter = new(10);

    /// <summary>
    /// Used both in the RegexUrl route pattern and to cut the route prefix off the request path, so
    /// the two always agree.
    /// </summary>
    private const string RootUrl = "/api/packages";

    /// <summary>
    /// Every request goes through the same steps before the action switch. The feed is resolved
    /// from the first segment, or the request ends in 404. View permission is checked next, giving
    /// 403. The feed must then be queryable, giving 400. A key without view rights therefore gets
    /// 403 even for a feed that does not support this API.
    /// </summary>
    protected override async Task ProcessRequestAsync(AhHttpContext context, LoggedResponseStream output, WebApiContext apiContext)
    {
        string path = context.Request.Url.AbsolutePath;
        // Strips the prefix and leading slashes, then splits on '/'. For example,
        // "/api/packages/main/latest" becomes "main/latest" and then the tokens ["main",
        // "latest"]. The first token is the feed name, and the second is the action.
        string path2 = path[RootUrl.Length..].TrimStart('/');
        string[] pathToks = path2.Split('/');
        if (pathToks.Length is 0)
            throw new HttpException(400, "Invalid API endpoint.");

        using Feed feed = Feed.GetFeed(pathToks[0]) ?? 
            throw new HttpException(404, $"Feed {pathToks[0]} not found.");

        ThrowIfFalse(apiContext.CanViewFeed(feed.FeedId));

        var queryFeed = feed as IPackageQueryableFeed ?? 
            throw new HttpException(400, $"Feed {feed.FeedName} does not support the packages API.");

        // GET /api/packages/<feed>
        if (pathToks.Length == 1)
        {
            EnsureMethod(context, "GET", "HEAD");
            context.Response.ContentType = MediaTypeNames.Application.Json;
            // Disposing the writer at the end of the using scope flushes the JSON object into the
            // output stream.
            using var writer = new Utf8JsonWriter(output);
            WriteFeedProperties(writer, feed, queryFeed);
            return;
        }

        switch (pathToks[1])
        {
            case "latest":
                EnsureMethod(context, "GET", "HEAD");
                context.Response.ContentType = MediaTypeNames.Application.Json;

                // An empty query value is mapped to null, so "?group=" behaves the same as leaving
                // group out.
                var queryGroup = AH.NullIf(context.Request.QueryString["group"], string.Empty);
                var queryName = AH.NullIf(context.Request.QueryString["name"], string.Empty);
                // bool.TryParse leaves the value false when stableOnly is missing or not a valid
                // boolean, so unstable versions are included by default.
                bool.TryParse(context.Request.QueryString["stableOnly"], out var queryStableOnly);

                using (var writer = new Utf8JsonWriter(output))
                {
                    writer.WriteStartArray();

                    // Results are streamed one at a time into a JSON array. Each entry holds the
                    // package fields plus a "versions" array of plain version strings.
                    await foreach (var package in queryFeed.GetLatestPackagesAsync(queryGroup, queryName, queryStableOnly, context.CancellationToken))
                    {
                        writer.WriteStartObject();
                        WritePackageProperties(writer, package.Package);
                        writer.WritePropertyName(Properties.Versions);
                        writer.WriteStartArray();
                        foreach (var version in package.Versions)
                            writer.WriteStringValue(version);
                        writer.WriteEndArray();
                        writer.WriteEndObject();
                    }

                    writer.WriteEndArray();
                }
                break;

            case "versions":
                EnsureMethod(context, "GET", "HEAD");
                context.Response.ContentType = MediaTypeNames.Application.Json;

                // These variables reuse the locals declared in the "latest" case, because all
                // sections of a switch share one scope.
                queryGroup = AH.NullIf(context.Request.QueryString["group"], string.Empty);
                queryName = AH.NullIf(context.Request.QueryString["name"], string.Empty);
                var queryVersion = AH.NullIf(context.Request.QueryString["version"], string.Empty);

                using (var writer = new Utf8JsonWriter(output))
                {
                    writer.WriteStartArray();

                    // Unlike "latest", each element here is a single package version with no
                    // nested versions array.
                    await foreach (var package in queryFeed.GetPackageVersionsAsync(queryGroup, queryName, queryVersion, context.CancellationToken))
                    {
                        writer.WriteStartObject();
                        WritePackageProperties(writer, package);
                        writer.WriteEndObject();
                    }

                    writer.WriteEndArray();
                }
                break;

            case "download":
                // The download permission is checked before the verb, so a key without rights gets
                // 403 whatever method it uses.
                ThrowIfFalse(apiContext.CanDownloadPackage(feed.FeedId));
                EnsureMethod(context, "GET", "HEAD");

                // Throws 400 when neither a valid purl nor name and version are given. A package
                // that cannot be opened gives 404 on the next line.
                var pid = GetPUrl(queryFeed, context.Request.QueryString);

                using (var file = await queryFeed.OpenPackageAsync(pid, context.CancellationToken) ?? throw new HttpException(404, $"Package {pid} not found."))
                {
                    // Content-Length comes from the file object, and the content type falls back
                    // to application/octet-stream when the file reports none.
                    context.Response.AppendHeader("Content-Length", file.Length.ToString());
                    context.Response.ContentType = AH.CoalesceString(file.ContentType, "application/octet-stream");
                    if (!string.IsNullOrEmpty(file.FileName))
                        context.Response.AppendHeader("Content-Disposition", "attachment; filename=\"" + file.FileName + "\"");

                    // Set just before the body copy, so the package bytes are not recorded by the
                    // logging response stream.
                    output.SkipLoggingResponse = true;
                    
                    await file.Stream.CopyToAsync(output, context.CancellationToken);
                }
                break;

            case "upload":
                // Set first, before any check can throw, so the request body is not recorded in
                // the log.
                output.SkipLoggingRequest = true;
                ThrowIfFalse(apiContext.CanAddPackage(feed.FeedId));
                // Each remaining path segment is unescaped on its own and then rejoined with '/'.
                // For example, "upload/a%20b/c.jar" gives "a b/c.jar". An escaped "%2F" inside one
                // segment becomes a real slash in the result.
                var artifactPath = string.Join('/', pathToks.Skip(2).Select(Uri.UnescapeDataString));

                PackageInstallContext? installContext = null;

                // installContext stays null when there is no artifact path and no distribution. In
                // that case AddPackageAsync gets no context at all.
                if (!string.IsNullOrEmpty(artifactPath))
                {
                    installContext = new();
                    // For non-Maven feeds the path is used only as a file name. For Maven2 feeds
                    // it must parse into a purl, or the request fails with 400.
                    if (feed.FeedType != FeedType.Maven2)
                    {
                        installContext.FileName = artifactPath;
                    }
                    else if (new ParsedMavenPath(artifactPath).TryGetPUrl(out var mavenPUrl))
                    {
                        installContext.PUrl = mavenPUrl;
                    }
                    else
                    {
                        throw new HttpException(400, "An invalid artifactPath was specified");
                    }
                }

                // A non-empty distribution value creates the context if the path did not already
                // create one, and is added to it.
                if (context.Request["distribution"] is { Length: > 0 } distribution)
                {
                    installContext ??= new();
                    installContext.Distribution = distribution;
                }

                // The verb is checked only after the artifact path is parsed, so a bad Maven path
                // is reported even for the wrong verb.
                EnsureMethod(context, "PUT", "POST");

                // Options start empty, and DisableOverwrite is added only for keys without
                // overwrite permission. The resulting PackageAlreadyExistsException is then turned
                // into the 403 below.
                var options = default(InstallPackageOptions);

                if (!apiContext.CanOverwritePackage(feed.FeedId))
                    options |= InstallPackageOptions.DisableOverwrite;

                try
                {
                    // The body is handed over as a bufferless stream. The package is read from the
                    // request as it arrives rather than loaded first.
                    await queryFeed.AddPackageAsync(context.Request.GetBufferlessInputStream(), options, installContext, context.CancellationToken);
                }
                catch (PackageAlreadyExistsException ex)
                {
                    throw new HttpException(403, $"The package {ex.PackageId} {ex.PackageVersion} already exists and the specified API key does not have overwrite permission.");
                }
                catch (Exception ex) when (ex is InvalidPackageException or InvalidDataException)
                {
                    throw new HttpException(400, $"Invalid package: {ex.Message}", ex);
                }
                break;

            case "delete":
                ThrowIfFalse(apiContext.CanDeletePackage(feed.FeedId));
                // Accepts POST or DELETE, after the delete permission check.
                EnsureMethod(context, "POST", "DELETE");

                if (LicensingInformation.IsFreeEditionOrInvalid)
                    DeleteLimiter.Check();

                // Nothing is written to the response after the delete call.
                var id = GetPUrl(queryFeed, context.Request.QueryString);
                await queryFeed.DeletePackageAsync(id, context.CancellationToken);
                break;

            case "status":
                // Changing status requires the same permission as uploading, not a separate one.
                ThrowIfFalse(apiContext.CanAddPackage(feed.FeedId));
                EnsureMethod(context, "POST", "PUT");

                var vid = GetPUrl(queryFeed, context.Request.QueryString);

                // The body is read with the source-generated PackagesApiJsonContext. A body
                // holding the JSON literal null gives a null result, which the next check turns
                // into 400.
                var data = JsonSerializer.Deserialize<PackageStatus>(context.Request.InputStream, PackagesApiJsonContext.Default.PackageStatus);
                if (data == null)
                    throw new HttpException(400, "Expected PackageStatus object.");

                using (var db = new DB.Context())
                {
                    // The lookup and the update run inside one transaction, which is committed
                    // only when both succeed. The not-found throw leaves the using block before
                    // the commit is reached.
                    db.BeginTransaction();

                    // The version is looked up by feed id, purl type, group, name, version and
                    // qualifier. The canonical id from GetPUrl is what makes this match stored
                    // rows.
                    var version = await db.FeedPackageVersions_GetPackageVersionAsync(feed.FeedId, default, vid.Name.Type, vid.Name.Group, vid.Name.Name, vid.Version, (string)vid.Qualifier);
                    if (version is null)
                        throw new HttpException(400, $"{vid} not found in {feed.FeedName} feed.");

                    // A flag that is absent in the body is passed as null. clearAllow is true only
                    // when Allow was marked as specified but has no value; for example, allow
                    // given as null with AllowSpecified true gives allow null and clearAllow true.
                    await db.FeedPackageVersions_CreateOrUpdatePackageVersionAsync(
                        feed.FeedId,
                        version.PackageVersion_Id,
                        listed: data.Listed.HasValue ? (YNIndicator)data.Listed.GetValueOrDefault() : null,
                        allow: data.Allow.HasValue ? (YNIndicator)data.Allow.GetValueOrDefault() : null,
                        deprecated: data.Deprecated.HasValue ? (YNIndicator)data.Deprecated.GetValueOrDefault() : null,
                        deprecatedReason: data.DeprecationReason,
                        clearAllow: !data.Allow.HasValue && data.AllowSpecified);

                    await db.CommitTransactionAsync();
                }

                break;

            case "audit":
                // Only POST is accepted. Apart from the feed view check at the top, no per-key
                // permission is tested for this action.
                EnsureMethod(context, "POST");
                ScaApiHandler.ValidateLimit();

                // The package id is resolved before the feed-type check, so a bad id gives 400
                // even on a feed that cannot audit.
                vid = GetPUrl(queryFeed, context.Request.QueryString);

                if (feed is not IStandardPackageFeed standardPackageFeed)
                    throw new HttpException(400, "Audit is not supported on this feed.");

                var pv = await feed.GetStandardPackageMetadataAsync(vid) ?? throw new HttpException(404, $"{vid} not found in {feed.FeedName} feed.");
                // The analysis runs with isResultSaved set to false and a null log sink, and it
                // honors the request's cancellation token.
                var analysis = await standardPackageFeed.GetPackageAnalysisAsync(pv, isResultSaved: false, logSink: LogSinkShim.Null, cancellationToken: context.CancellationToken);

                context.Response.ContentType = MediaTypeNames.Application.Json;
                using (var writer = new Utf8JsonWriter(output))
                {
                    writer.WriteStartObject();
                    // With no analysis, the object holds only a statusText saying the package was
                    // not analyzed. Otherwise it holds the code, date, optional detail and the
                    // code's display name.
                    if (analysis is not null)
                    {
                        writer.WriteString("resultCode", analysis.Result_Code);
                        writer.WriteString("analysisDate", analysis.Analysis_Date);
                        if (analysis.Detail_Text != null)
                            writer.WriteString("detail", analysis.Detail_Text);
                        writer.WriteString("statusText", Data.Domains.PackageAnalysisResults.GetName(analysis.Result_Code));
                    }
                    else
                    {
                        writer.WriteString("statusText", "Package has not been analyzed.");
                    }
                    writer.WriteEndObject();
                }
                break;
            default:
                throw new HttpException(404, "Invalid API endpoint.");
        }
    }

    /// <summary>
    /// A non-empty purl argument wins, and the separate fields are ignored when it is present.
    /// Otherwise name and version are required, and group and qualifier are optional. For example,
    /// "?name=foo&amp;version=1.0" builds a purl with the feed's package type, name foo, version
    /// 1.0 and no group or qualifier. Both paths pass through the feed's canonicalization before
    /// returning.
    /// </summary>
    private static PackageVersionId GetPUrl(IPackageQueryableFeed queryFeed, NameValueCollection queryString)
    {
        PUrl id;
        if (queryString["purl"] is { Length: > 0 } raw)
        {
            if (!PUrl.TryParse(raw, out id))
                throw new HttpException(400, "Invalid purl specified.");
        }
        else
        {
            var group = AH.NullIf(queryString["group"], string.Empty);
            var name = AH.NullIf(queryString["name"], string.Empty) ?? throw new HttpException(400, "Missing \"name\" or \"purl\" argument.");
            var version = AH.NullIf(queryString["version"], string.Empty) ?? throw new HttpException(400, "Missing \"version\" or \"purl\" argument.");
            var qualifier = AH.NullIf(queryString["qualifier"], string.Empty);

            id = new PUrl(queryFeed.PUrlPackageType, name, version, group, qualifier);
        }

        return queryFeed.GetCanonicalPackageVersionId(id);
    }
    /// <summary>
    /// Writes properties only. The caller must open and close the JSON object around this call, as
    /// the "latest" and "versions" cases do.
    /// </summary>
    private static void WritePackageProperties(Utf8JsonWriter writer, IFeedQueryPackage package)
    {
        var id = package.PUrl;

        writer.WriteString(Properties.Purl, id.ToString());

        // Optional fields are left out rather than written as null: group when null, qualifier
        // when empty, publishedBy when blank, each hash when null and allowDownload when Allow is
        // null.
        if (id.Name.Group is not null)
            writer.WriteString(Properties.Group, id.Name.Group);

        writer.WriteString(Properties.Name, id.Name.Name);
        writer.WriteString(Properties.Version, id.Version);

        if (!id.Qualifier.IsEmpty)
            writer.WriteString(Properties.Qualifier, (string)id.Qualifier);

        writer.WriteNumber(Properties.TotalDownloads, package.TotalDownloads);
        writer.WriteNumber(Properties.Downloads, package.Downloads);

        writer.WriteString(Properties.Published, package.Published);

        if (!string.IsNullOrWhiteSpace(package.PublishedBy))
            writer.WriteString(Properties.PublishedBy, package.PublishedBy);

        writer.WriteNumber(Properties.Size, package.Size);

        // listed is written only when it is false, so a client should treat a missing listed
        // property as true.
        if (!package.Listed)
            writer.WriteBoolean(Properties.Listed, package.Listed);

        if (package.MD5 is not null)
            WriteHex(writer, Properties.MD5, package.MD5);

        if (package.SHA1 is not null)
            WriteHex(writer, Properties.SHA1, package.SHA1);

        if (package.SHA256 is not null)
            WriteHex(writer, Properties.SHA256, package.SHA256);

        if (package.SHA512 is not null)
            WriteHex(writer, Properties.SHA512, package.SHA512);

        if (package.Allow is not null)
            writer.WriteBoolean(Properties.AllowDownload, package.Allow.GetValueOrDefault());

        // deprecated is written only when true. deprecationReason is written only inside that
        // branch, when it is not null.
        if (package.Deprecated)
        {
            writer.WriteBoolean(Properties.Deprecated, true);
            if (package.DeprecationReason is not null)
                writer.WriteString(Properties.DeprecationReason, package.DeprecationReason);

        }
    }
    /// <summary>
    /// Unlike WritePackageProperties, this method opens and closes its own object, so the feed
    /// route calls it directly on a fresh writer.
    /// </summary>
    private static void WriteFeedProperties(Utf8JsonWriter writer, Feed feed, IPackageQueryableFeed queryFeed)
    {
        writer.WriteStartObject();

        writer.WriteNumber(Properties.Id, feed.FeedId);
        writer.WriteString(Properties.Name, feed.FeedName);
        writer.WriteString(Properties.FeedType, feed.FeedTypeName);
        writer.WriteString(Properties.PackageType, queryFeed.PUrlPackageType);

        writer.WriteEndObject();
    }
    /// <summary>
    /// Writes the bytes as lowercase hex, two characters per byte. For example, byte 0xAB splits
    /// into nibbles 10 and 11, which become 'a' and 'b', giving "ab". The characters are built as
    /// UTF-8 bytes in a pooled buffer, so no intermediate string is created.
    /// </summary>
    private static void WriteHex(Utf8JsonWriter writer, JsonEncodedText propertyName, ReadOnlySpan<byte> data)
    {
        // The input is always a 4-bit nibble (0 to 15), so only the first two switch arms are
        // reached.
        static byte getHexChar(int nibble) => nibble switch
        {
            >= 0 and < 10 => (byte)('0' + nibble),
            >= 10 and < 16 => (byte)('a' + (nibble - 10)),
            _ => 0
        };

        // ArrayPool may return a larger array than requested, so only the first data.Length * 2
        // bytes are written out.
        var buffer = ArrayPool<byte>.Shared.Rent(data.Length * 2);

        for (int k = 0; k < data.Length; k++)
        {
            var index = k * 2;
            buffer[index] = getHexChar(data[k] >>> 4);
            buffer[index + 1] = getHexChar(data[k] & 0xF);
        }
        // The buffer is returned to the pool only after the writer has used it.
        writer.WriteString(propertyName, buffer.AsSpan(0, data.Length * 2));

        ArrayPool<byte>.Shared.Return(buffer);
    }
    /// <summary>
    /// Every permission check in this handler goes through here and gives the same 403 message.
    /// </summary>
    private static void ThrowIfFalse(bool hasPermission)
    {
        if (!hasPermission)
            throw new HttpException(403, "The specified API key does not have the proper permissions to perform this action.");
    }

    /// <summary>
    /// The names are encoded once and reused on every write, so each property name is not
    /// re-encoded per package.
    /// </summary>
    private static class Properties
    {
        /// <summary>
        /// Numeric identifier of the entity.
        /// </summary>
        public static readonly JsonEncodedText Id = JsonEncodedText.Encode("id"u8);
        /// <summary>
        /// Package URL (purl) of the entity.
        /// </summary>
        public static readonly JsonEncodedText Purl = JsonEncodedText.Encode("purl"u8);
        /// <summary>
        /// Namespace of the package, associated with <c>purl</c>.
        /// </summary>
        public static readonly JsonEncodedText Group = JsonEncodedText.Encode("group"u8);
        /// <summary>
        /// Package name or feed name.
        /// </summary>
        public static readonly JsonEncodedText Name = JsonEncodedText.Encode("name"u8);
        /// <summary>
        /// Version of the package, associated with <c>purl</c>.
        /// </summary>
        public static readonly JsonEncodedText Version = JsonEncodedText.Encode("version"u8);
        /// <summary>
        /// Qualifier of the package, associated with <c>purl</c>.
        /// </summary>
        public static readonly JsonEncodedText Qualifier = JsonEncodedText.Encode("qualifier"u8);
        /// <summary>
        /// Total downloads of the package.
        /// </summary>
        public static readonly JsonEncodedText TotalDownloads = JsonEncodedText.Encode("totalDownloads"u8);
        /// <summary>
        /// Downloads of the package version.
        /// </summary>
        public static readonly JsonEncodedText Downloads = JsonEncodedText.Encode("downloads"u8);
        /// <summary>
        /// Date the package was published, as an ISO-8601 string.
        /// </summary>
        public static readonly JsonEncodedText Published = JsonEncodedText.Encode("published"u8);
        /// <summary>
        /// User who published the package.
        /// </summary>
        public static readonly JsonEncodedText PublishedBy = JsonEncodedText.Encode("publishedBy"u8);
        /// <summary>
        /// Size of the package, as a number of bytes.
        /// </summary>
        public static readonly JsonEncodedText Size = JsonEncodedText.Encode("size"u8);
        /// <summary>
        /// <c>true</c> if the package is listed; otherwise <c>false</c>.
        /// </summary>
        public static readonly JsonEncodedText Listed = JsonEncodedText.Encode("listed"u8);
        /// <summary>
        /// Package hash, as a lowercase hex string.
        /// </summary>
        public static readonly JsonEncodedText MD5 = JsonEncodedText.Encode("md5"u8);
        /// <summary>
        /// Package hash, as a lowercase hex string.
        /// </summary>
        public static readonly JsonEncodedText SHA1 = JsonEncodedText.Encode("sha1"u8);
        /// <summary>
        /// Package hash, as a lowercase hex string.
        /// </summary>
        public static readonly JsonEncodedText SHA256 = JsonEncodedText.Encode("sha256"u8);
        /// <summary>
        /// Package hash, as a lowercase hex string.
        /// </summary>
        public static readonly JsonEncodedText SHA512 = JsonEncodedText.Encode("sha512"u8);
        /// <summary>
        /// Versions of the package.
        /// </summary>
        public static readonly JsonEncodedText Versions = JsonEncodedText.Encode("versions"u8);
        /// <summary>
        /// <c>true</c> if the package can be downloaded; otherwise <c>false</c>.
        /// </summary>
        public static readonly JsonEncodedText AllowDownload = JsonEncodedText.Encode("allowDownload"u8);
        /// <summary>
        /// The feed type of the associated feed.
        /// </summary>
        public static readonly JsonEncodedText FeedType = JsonEncodedText.Encode("feedType"u8);
        /// <summary>
        /// The package type (and related protocol) of the associated feed.
        /// </summary>
        public static readonly JsonEncodedText PackageType = JsonEncodedText.Encode("packageType"u8);
        /// <summary>
        /// <c>true</c> if the package is deprecated; otherwise <c>false</c>.
        /// </summary>
        public static readonly JsonEncodedText Deprecated = JsonEncodedText.Encode("deprecated"u8);
        /// <summary>
        /// Why the package is deprecated.
        /// </summary>
        public static readonly JsonEncodedText DeprecationReason = JsonEncodedText.Encode("deprecationReason"u8);
        public static readonly JsonEncodedText Reasons = JsonEncodedText.Encode("reasons"u8);
        public static readonly JsonEncodedText Message = JsonEncodedText.Encode("message"u8);
        public static readonly JsonEncodedText AlternateName = JsonEncodedText.Encode("alternateName"u8);
        public static readonly JsonEncodedText AlternateVersions = JsonEncodedText.Encode("alternateVersions"u8);
    }
}
