/*
 * Serves the packages API for one feed. The path after /api/packages is split on '/'; the first
 * segment names the feed and the second selects an action. Callers must be able to view the feed,
 * and the feed must implement IPackageQueryableFeed. A bare feed path returns the feed's
 * description. "latest" and "versions" stream JSON arrays of packages, and "download", "upload"
 * and "delete" act on a single package. For every action, the permission check runs before the
 * HTTP method check. Package identity comes from a purl argument or from separate group, name,
 * version and qualifier arguments. Property names are encoded once in Properties, and WriteHex
 * renders hashes as lowercase hex.
 */
using System.Buffers;
using System.Collections.Specialized;
using System.Text.Json;
using System.Text.Json.Serialization;
using Privobex.Diagnostics;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Handlers.Api;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Api.Packages
{
    [RegexUrl(RootUrl, @"(/.*)?")]
    internal sealed class PackagesApiHandler : ProGetApiKeySecuredHandler
    {
        private const string RootUrl = "/api/packages";

        protected override async Task ProcessRequestAsync(AhHttpContext context, LoggedResponseStream output, WebApiContext apiContext)
        {
            var url = context.Request.Url.AbsolutePath;
            // For "/api/packages/myfeed/latest" this gives "myfeed/latest", and parts becomes
            // ["myfeed", "latest"].
            var afterRoot = url[RootUrl.Length..].TrimStart('/');

            var parts = afterRoot.Split('/');
            if (parts.Length == 0)
                throw new HttpException(400, "Invalid API endpoint.");

            // The feed is disposed when the request ends, after any streaming below has finished.
            using var feed = Feed.GetFeed(parts[0])
                ?? throw new HttpException(404, $"Feed {parts[0]} not found.");

            // Viewing is required for every action; download, upload and delete each add their own
            // permission on top.
            ThrowIfFalse(apiContext.CanViewFeed(feed.FeedId));

            if (feed is not IPackageQueryableFeed queryFeed)
                throw new HttpException(400, $"Feed {feed.FeedName} does not support the packages API.");

            // A path naming only the feed returns an object with its id, name, feed type and
            // package type.
            if (parts.Length == 1)
            {
                StandardApiHandler.EnsureMethod(context, "GET", "HEAD");

                using var writer = new Utf8JsonWriter(output);

                WriteFeedProperties(writer, feed, queryFeed);

                return;
            }

            switch (parts[1])
            {
                case "latest":
                {
                    StandardApiHandler.EnsureMethod(context, "GET", "HEAD");

                    // Empty query values become null, so an empty filter argument behaves as if it
                    // were absent.
                    var group = AH.NullIf(context.Request.QueryString["group"], string.Empty);
                    var name = AH.NullIf(context.Request.QueryString["name"], string.Empty);
                    // A missing or unparsable stableOnly value leaves it false.
                    _ = bool.TryParse(context.Request.QueryString["stableOnly"], out var stableOnly);
                    using var writer = new Utf8JsonWriter(output);

                    writer.WriteStartArray();

                    // Each package is written as it arrives from the feed: its properties followed
                    // by a "versions" array of version strings.
                    await foreach (var package in queryFeed.GetLatestPackagesAsync(group, name, stableOnly, context.CancellationToken))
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

                    break;
                }
                case "versions":
                {
                    StandardApiHandler.EnsureMethod(context, "GET", "HEAD");

                    var group = AH.NullIf(context.Request.QueryString["group"], string.Empty);
                    var name = AH.NullIf(context.Request.QueryString["name"], string.Empty);
                    var version = AH.NullIf(context.Request.QueryString["version"], string.Empty);
                    using var writer = new Utf8JsonWriter(output);

                    writer.WriteStartArray();

                    // An empty version argument is passed as null, leaving the filter to group and
                    // name.
                    await foreach (var package in queryFeed.GetPackageVersionsAsync(group, name, version, context.CancellationToken))
                    {
                        writer.WriteStartObject();

                        WritePackageProperties(writer, package);

                        writer.WriteEndObject();
                    }

                    writer.WriteEndArray();

                    break;
                }
                case "download":
                {
                    ThrowIfFalse(apiContext.CanDownloadPackage(feed.FeedId));

                    StandardApiHandler.EnsureMethod(context, "GET", "HEAD");

                    // The package is identified before it is opened; a missing name or version
                    // produces a 400 from GetPUrl.
                    var purl = GetPUrl(queryFeed, context.Request.QueryString);

                    using var package = await queryFeed.OpenPackageAsync(purl, context.CancellationToken)
                        ?? throw new HttpException(404, $"Package {purl} not found.");

                    // Unbuffered output with Content-Length taken from the package lets the stream
                    // be copied directly to the client.
                    context.Response.BufferOutput = false;
                    context.Response.AppendHeader("Content-Length", package.Length.ToString());
                    context.Response.ContentType = AH.CoalesceString(package.ContentType, "application/octet-stream");

                    // The download is marked as an attachment only when the feed reports a file
                    // name.
                    if (!string.IsNullOrEmpty(package.FileName))
                        context.Response.AppendHeader("Content-Disposition", $"attachment; filename=\"{package.FileName}\"");

                    await package.Stream.CopyToAsync(
                        context.Response.OutputStream,
                        context.CancellationToken
                    );

                    break;
                }
                case "upload":
                {
                    ThrowIfFalse(apiContext.CanAddPackage(feed.FeedId));

                    // Path segments after "upload" are unescaped one by one and rejoined, so
                    // ".../upload/a%20b/c.nupkg" gives "a b/c.nupkg"; with no segments there is no
                    // install context.
                    var fileName = string.Join<string>('/', parts[2..].Select(Uri.UnescapeDataString));
                    var ctx = string.IsNullOrEmpty(fileName) ? null : new PackageInstallContext { FileName = fileName };

                    StandardApiHandler.EnsureMethod(context, "PUT", "POST");

                    var options = InstallPackageOptions.None;

                    // Without overwrite permission the install is create-only, and an existing
                    // package surfaces as PackageAlreadyExistsException, which the catch below
                    // turns into 403.
                    if (!apiContext.CanOverwritePackage(feed.FeedId))
                        options |= InstallPackageOptions.CreateOnly;

                    try
                    {
                        // The body is passed as a bufferless stream, so it is read once while the
                        // feed consumes it.
                        await queryFeed.AddPackageAsync(
                            context.Request.GetBufferlessInputStream(),
                            options,
                            ctx,
                            context.CancellationToken
                        );
                    }
                    catch (PackageAlreadyExistsException upe)
                    {
                        throw new HttpException(403, $"The package {upe.PackageId} {upe.PackageVersion} already exists and the specified API key does not have overwrite permission.");
                    }
                    catch (InvalidPackageException ipe)
                    {
                        // The feed's explanation of why the package is invalid is returned to the
                        // caller with a 400.
                        throw new HttpException(400, ipe.Message, ipe);
                    }

                    break;
                }
                case "delete":
                {
                    ThrowIfFalse(apiContext.CanDeletePackage(feed.FeedId));
                    StandardApiHandler.EnsureMethod(context, "POST", "DELETE");

                    // Deletion uses the same identity rules as download.
                    var purl = GetPUrl(queryFeed, context.Request.QueryString);
                    await queryFeed.DeletePackageAsync(purl, context.CancellationToken);

                    break;
                }
                default:
                    // An action segment that matches none of the cases is answered with 404.
                    throw new HttpException(404, "Invalid API endpoint.");
            }
        }
        
        /// <summary>
        /// A non-empty purl argument takes precedence and must parse. Otherwise name and version
        /// are required, group and qualifier are optional, and the package type is the feed's own.
        /// Either way the result is converted to a PackageVersionId.
        /// </summary>
        private static PackageVersionId GetPUrl(IPackageQueryableFeed queryFeed, NameValueCollection queryString)
        {
            PUrl pUrl;

            if (queryString["purl"] is { Length: > 0 } purlArgument)
            {
                if (!PUrl.TryParse(purlArgument, out pUrl))
                    throw new HttpException(400, "Invalid purl specified.");
            }
            else
            {
                var group = AH.NullIf(queryString["group"], string.Empty);
                var name = AH.NullIf(queryString["name"], string.Empty) ?? throw new HttpException(400, "Missing \"name\" or \"purl\" argument.");
                var version = AH.NullIf(queryString["version"], string.Empty) ?? throw new HttpException(400, "Missing \"version\" or \"purl\" argument.");
                var qualifier = AH.NullIf(queryString["qualifier"], string.Empty);

                pUrl = new PUrl(queryFeed.PUrlPackageType, name, version, group, qualifier);
            }

            return (PackageVersionId)pUrl;
        }

        /// <summary>
        /// Optional fields are omitted rather than written as null: group, qualifier, publishedBy,
        /// hashes and allowDownload appear only when present, and listed appears only when it is
        /// false.
        /// </summary>
        private static void WritePackageProperties(Utf8JsonWriter writer, IFeedQueryPackage package)
        {
            var purl = package.PUrl;

            if (purl.Name.Group != null)
                writer.WriteString(Properties.Group, purl.Name.Group);

            writer.WriteString(Properties.Name, purl.Name.Name);
            writer.WriteString(Properties.Version, purl.Version);


            if (!purl.Qualifier.IsEmpty)
                writer.WriteString(Properties.Qualifier, (string)purl.Qualifier);

            writer.WriteNumber(Properties.TotalDownloads, package.TotalDownloads);
            writer.WriteNumber(Properties.Downloads, package.Downloads);
            writer.WriteString(Properties.Published, package.Published);

            if (!string.IsNullOrWhiteSpace(package.PublishedBy))
                writer.WriteString(Properties.PublishedBy, package.PublishedBy);
            
            writer.WriteNumber(Properties.Size, package.Size);
            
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
                writer.WriteBoolean(Properties.AllowDownload, package.Allow ?? false);

            // The deprecation object is written only when the package data has one. Inside it, the
            // reasons array is skipped when empty, and each other field is skipped when null.
            if (package.PackageData?.Deprecation is { } deprecation)
            {
                writer.WritePropertyName(Properties.Deprecation);
                writer.WriteStartObject();

                if (deprecation.Reasons is { Length: > 0 })
                {
                    writer.WritePropertyName(Properties.Reasons);
                    writer.WriteStartArray();

                    foreach (var reason in deprecation.Reasons)
                        writer.WriteStringValue(reason);

                    writer.WriteEndArray();
                }

                if (deprecation.Message is not null)
                    writer.WriteString(Properties.Message, deprecation.Message);

                if (deprecation.AlternateName is not null)
                    writer.WriteString(Properties.AlternateName, deprecation.AlternateName);

                if (deprecation.AlternateVersions is not null)
                    writer.WriteString(Properties.AlternateVersions, deprecation.AlternateVersions);

                writer.WriteEndObject();
            }
        }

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
        /// Writes the bytes as lowercase hex, two characters per byte with the high nibble first;
        /// for example 0x3F becomes "3f".
        /// </summary>
        private static void WriteHex(Utf8JsonWriter writer, JsonEncodedText propertyName, ReadOnlySpan<byte> data)
        {
            static byte getHexChar(int nibble)
            {
                if (nibble <= 9)
                    return (byte)(nibble + '0');
                else if (nibble < 16)
                    return (byte)((nibble - 10) + 'a');
                else
                    return 0;
            }

            // A rented array can be longer than requested, so only the first data.Length * 2 bytes
            // are written out.
            var rentedFromPool = ArrayPool<byte>.Shared.Rent(data.Length * 2);

            for (var i = 0; i < data.Length; i++)
            {
                var index = i * 2;
                // The unsigned shift takes the high four bits, and the mask below takes the low
                // four.
                rentedFromPool[index] = getHexChar(data[i] >>> 4);
                rentedFromPool[index + 1] = getHexChar(data[i] & 0x0F);
            }

            writer.WriteString(propertyName, rentedFromPool.AsSpan(..(data.Length * 2)));
            // The buffer goes back to the pool only after WriteString has consumed its bytes.
            ArrayPool<byte>.Shared.Return(rentedFromPool);
        }

        /// <summary>
        /// Every failed permission check gives the same 403 message, whichever permission was
        /// missing.
        /// </summary>
        private static void ThrowIfFalse(bool hasPermission)
        {
            if (!hasPermission)
                throw new HttpException(403, "The specified API key does not have the proper permissions to perform this action.");
        }

        /// <summary>
        /// Property names are encoded once as static JsonEncodedText, so each write reuses them
        /// instead of encoding the name again.
        /// </summary>
        private static class Properties
        {
            public static readonly JsonEncodedText Id = JsonEncodedText.Encode("id"u8);
            public static readonly JsonEncodedText Group = JsonEncodedText.Encode("group"u8);
            public static readonly JsonEncodedText Name = JsonEncodedText.Encode("name"u8);
            public static readonly JsonEncodedText Version = JsonEncodedText.Encode("version"u8);
            public static readonly JsonEncodedText Qualifier = JsonEncodedText.Encode("qualifier"u8);
            public static readonly JsonEncodedText TotalDownloads = JsonEncodedText.Encode("totalDownloads"u8);
            public static readonly JsonEncodedText Downloads = JsonEncodedText.Encode("downloads"u8);
            public static readonly JsonEncodedText Published = JsonEncodedText.Encode("published"u8);
            public static readonly JsonEncodedText PublishedBy = JsonEncodedText.Encode("publishedBy"u8);
            public static readonly JsonEncodedText Size = JsonEncodedText.Encode("size"u8);
            public static readonly JsonEncodedText Listed = JsonEncodedText.Encode("listed"u8);
            public static readonly JsonEncodedText MD5 = JsonEncodedText.Encode("md5"u8);
            public static readonly JsonEncodedText SHA1 = JsonEncodedText.Encode("sha1"u8);
            public static readonly JsonEncodedText SHA256 = JsonEncodedText.Encode("sha256"u8);
            public static readonly JsonEncodedText SHA512 = JsonEncodedText.Encode("sha512"u8);
            public static readonly JsonEncodedText Versions = JsonEncodedText.Encode("versions"u8);
            public static readonly JsonEncodedText AllowDownload = JsonEncodedText.Encode("allowDownload"u8);
            public static readonly JsonEncodedText FeedType = JsonEncodedText.Encode("feedType"u8);
            public static readonly JsonEncodedText PackageType = JsonEncodedText.Encode("packageType"u8);
            public static readonly JsonEncodedText Deprecation = JsonEncodedText.Encode("deprecation"u8);
            public static readonly JsonEncodedText Reasons = JsonEncodedText.Encode("reasons"u8);
            public static readonly JsonEncodedText Message = JsonEncodedText.Encode("message"u8);
            public static readonly JsonEncodedText AlternateName = JsonEncodedText.Encode("alternateName"u8);
            public static readonly JsonEncodedText AlternateVersions = JsonEncodedText.Encode("alternateVersions"u8);
        }
    }
}
