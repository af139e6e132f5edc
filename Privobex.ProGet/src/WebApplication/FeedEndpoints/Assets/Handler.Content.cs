/*
 * Serves the content/ sub-route of an asset feed by mapping the HTTP method to a download, an
 * upload or a delete of one asset path, each after checking the matching feed privilege. Downloads
 * honour a single byte range and conditional caching, may redirect to a public URL, and fill in
 * any missing MD5/SHA hashes while streaming. Uploads either write the whole body in one request
 * or, with the multipart query argument, build a file from numbered parts. For multipart uploads
 * the resumable-upload state is kept in the database between requests, and a final complete call
 * finishes and registers the file.
 */
using System;
using System.Buffers;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.Data;
using Privobex.ExecutionEngine;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Extensibility.FileSystems;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Assets;

internal partial class AssetContentHandler : AssetSubHandler
{
    /// <summary>
    /// Claims only "content" or paths starting with "content/", so a path like "contents" returns
    /// false and is not handled here. Once claimed it always returns true, and failures surface as
    /// exceptions.
    /// </summary>
    protected override async Task<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, AssetFeed feed, string relativeUrl)
    {
        if (!relativeUrl.StartsWith("content/", StringComparison.OrdinalIgnoreCase) && !string.Equals(relativeUrl, "content", StringComparison.OrdinalIgnoreCase))
            return false;

        // Strips the prefix and surrounding slashes before unescaping, e.g.
        // "content/docs/a%20b.txt" becomes "docs/a b.txt" and bare "content" becomes an empty
        // path.
        string assetUrl = Uri.UnescapeDataString(relativeUrl["content".Length..].Trim('/'));
        await HandleHttpMethod(context, apiContext, feed, assetUrl);
        return true;
    }

    /// <summary>
    /// PUT only creates, POST creates or overwrites, and PATCH only overwrites an existing file;
    /// any method not listed yields 405. ignoreContentType makes uploads store no request content
    /// type.
    /// </summary>
    protected static Task HandleHttpMethod(AhHttpContext context, WebApiContext apiContext, AssetFeed feed, string assetUrl, bool ignoreContentType = false)
    {
        return context.Request.HttpMethod switch
        {
            "GET" => GetFileAsync(context, apiContext, feed, assetUrl, false),
            "HEAD" => GetFileAsync(context, apiContext, feed, assetUrl, true),
            "PUT" => UploadFileAsync(context, apiContext, feed, assetUrl, PutMode.CreateOnly, ignoreContentType),
            "POST" => UploadFileAsync(context, apiContext, feed, assetUrl, PutMode.Default, ignoreContentType),
            "PATCH" => UploadFileAsync(context, apiContext, feed, assetUrl, PutMode.ModifyOnly, ignoreContentType),
            "DELETE" => DeleteFileAsync(context, apiContext, feed, assetUrl),
            _ => throw new HttpException(405, "Method not supported.")
        };
    }

    /// <summary>
    /// Accepts exactly one range of the form bytes=start-end with either bound optional; multiple
    /// ranges or other units do not match and ParseRangeHeader rejects them with 416.
    /// </summary>
    [GeneratedRegex(@"\Abytes=(?<1>[0-9]+)?-(?<2>[0-9]+)?\z", RegexOptions.ExplicitCapture)]
    private static partial Regex RangeRegex();

    private static async Task GetFileAsync(AhHttpContext context, WebApiContext apiContext, AssetFeed feed, string url, bool headersOnly)
    {
        apiContext.ValidatePrivileges(ProGetSecuredTask.FeedDownload, feed.FeedId);

        // Set before any branching, so it is present on every response path, including redirects.
        context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

        var item = await feed.GetItemAsync(url);
        // Directories are treated like missing items: only files can be downloaded.
        if (item is null || item.IsDirectory)
            throw new AssetNotFoundException();

        // Incremented for every request that gets this far, including HEAD requests and those
        // later answered from cache.
        await DB.Assets_IncrementDownloadCountAsync(item.Id);

        // A stored content type wins; otherwise the type is derived from the file name.
        context.Response.ContentType = item.ContentType ?? MimeMapping.GetMimeMapping(item.Name);

        // Only user metadata flagged for headers is exposed, each entry as a response header named
        // by its key.
        foreach (var m in item.UserMetadata)
        {
            if (m.IncludeInResponseHeader_Boolean)
                context.Response.AppendHeader(m.Key_Name, m.Value_Text);
        }

        // A malformed or out-of-bounds Range throws 416 here, before any body is sent; null means
        // no range was requested.
        var rangeHeader = ParseRangeHeader(context.Request.Headers["Range"], item);
        if (rangeHeader.HasValue)
        {
            var (rangeStart, rangeCount) = rangeHeader.Value;
            context.Response.StatusCode = 206;
            // The header carries an inclusive end, hence the minus one: start 500 and count 500 of
            // a 1000-byte file give "bytes 500-999/1000".
            context.Response.AppendHeader("Content-Range", $"bytes {rangeStart}-{rangeStart + rangeCount - 1}/{item.Size}");
        }

        // Modified is assumed to have a value here. When EnableCaching returns true, the else
        // branch below writes only headers and no body.
        if (!context.EnableCaching(item.Modified!.Value.LocalDateTime, item.SHA1?.ToString()))
        {
            item.CacheConfigutration?.Value?.SetHeaders(context.Response);

            // A redirect is tried only for full GET requests; HEAD and ranged requests are always
            // served from here.
            if (!headersOnly && feed.FileSystem.UsePublicUrlForDownloads && !rangeHeader.HasValue)
            {
                var realItem = await feed.FileSystem.GetInfoAsync(url, default);
                if (realItem != null && !string.IsNullOrEmpty(realItem.PublicUrl))
                {
                    context.Response.Redirect(realItem.PublicUrl);
                    return;
                }
            }

            if (!rangeHeader.HasValue)
            {
                // HEAD uses Stream.Null so the file is never opened, yet Content-Length still
                // reports the full size.
                using var source = headersOnly ? Stream.Null : await openFileAsync();
                try
                {
                    // Output buffering is turned off so the file streams to the client as it is
                    // read rather than being held in memory first.
                    context.Response.BufferOutput = false;
                    context.Response.AppendHeader("Content-Length", item.Size.ToString());
                    if (!headersOnly)
                    {
                        // If any of the four stored hashes is missing, all four are computed in
                        // the same pass that sends the file and written back by item id, so later
                        // downloads take the plain copy path.
                        if (item.MD5 is null || item.SHA1 is null || item.SHA256 is null || item.SHA512 is null)
                        {
                            using var md5 = HashFactory.GetMD5();
                            using var sha1 = HashFactory.GetSHA1();
                            using var sha256 = HashFactory.GetSHA256();
                            using var sha512 = HashFactory.GetSHA512();

                            await MultiHasher.CopyAndComputeHashesAsync(source, context.Response.OutputStream, [md5, sha1, sha256, sha512]);

                            await DB.Assets_CreateOrUpdateItemAsync(
                                feedId: null,
                                fullName: null,
                                parent_AssetItemId: null,
                                size: null,
                                contentType: null,
                                md5: md5.Hash,
                                sha1: sha1.Hash,
                                sha256: sha256.Hash,
                                sha512: sha512.Hash,
                                created: null,
                                modified: null,
                                isDirectory: null,
                                AssetItemId: item.Id
                            );
                        }
                        else
                        {
                            await source.CopyToAsync(context.Response.OutputStream);
                        }
                    }
                }
                catch // context has been aborted
                {
                }
            }
            else
            {
                // For HEAD only the length of the requested slice is reported; no file is opened,
                // so the 416 for unseekable storage can only occur on GET.
                if (headersOnly)
                {
                    context.Response.AppendHeader("Content-Length", rangeHeader.Value.Count.ToString());
                }
                else
                {
                    // The RandomAccess hint is passed because the stream is positioned before
                    // reading.
                    using var source = await openFileAsync(FileAccessHints.RandomAccess);

                    if (!source.CanSeek)
                        throw new HttpException(416, "Range request not supported on this storage provider.");

                    // Start is zero-based, so after this seek the next byte read is the first
                    // requested byte.
                    source.Position = rangeHeader.Value.Start;

                    context.Response.BufferOutput = false;
                    context.Response.AppendHeader("Content-Length", rangeHeader.Value.Count.ToString());

                    // Hash computation is skipped for ranges, since only part of the file passes
                    // through.
                    await CopyRangeAsync(source, context.Response.OutputStream, rangeHeader.Value.Count);
                }
            }
        }
        else
        {
            // No body on this path; only cache headers and Last-Modified in RFC 1123 form, with
            // the current UTC time used when Modified is null.
            item.CacheConfigutration?.Value?.SetHeaders(context.Response);
            context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");
            context.Response.AppendHeader("Last-Modified", 
                (item.Modified?.ToUniversalTime() ?? DateTime.UtcNow)
                .ToString("R", DateTimeFormatInfo.InvariantInfo));
        }

        // Opens by the item's full name flagged as a physical path. A null stream or
        // FileNotFoundException becomes AssetNotFoundException, so a file missing from storage
        // reads as a missing asset.
        async Task<Stream> openFileAsync(FileAccessHints hints = FileAccessHints.Default)
        {
            try
            {
                var stream = await feed.OpenFileAsync(item.FullName, FileAccessHints.FullNameIsPhysicalPath | hints);
                return stream ?? throw new AssetNotFoundException();
            }
            catch (FileNotFoundException)
            {
                throw new AssetNotFoundException();
            }
        }
    }
    /// <summary>
    /// A multipart query argument takes precedence over mode: "upload" stores one part, "complete"
    /// finishes the upload, and any other non-empty value gives 400.
    /// </summary>
    private static async Task UploadFileAsync(AhHttpContext context, WebApiContext apiContext, AssetFeed feed, string url, PutMode mode, bool ignoreContentType)
    {
        apiContext.ValidatePrivileges(ProGetSecuredTask.FeedUpload, feed.FeedId);

        var multipart = context.Request.QueryString["multipart"];
        if (!string.IsNullOrEmpty(multipart))
        {
            if (string.Equals(multipart, "upload", StringComparison.OrdinalIgnoreCase))
            {
                await UploadPartAsync(context, apiContext, feed, url);
            }
            else if (string.Equals(multipart, "complete", StringComparison.OrdinalIgnoreCase))
            {
                await CompleteMultipartUploadAsync(context, feed, url, ignoreContentType);
            }
            else
            {
                throw new HttpException(400, "Invalid \"multipart\" argument value.");
            }

            return;
        }
        
        var contentType = ignoreContentType ? null : context.Request.ContentType;
        // The second CreateFileAsync argument is true for Default and false for CreateOnly.
        // ModifyOnly also passes true, but only after confirming a file already exists.
        if (mode == PutMode.Default)
        {
            await feed.CreateFileAsync(url, true, context.Request.GetBufferlessInputStream(), contentType);
        }
        else if (mode == PutMode.CreateOnly)
        {
            await feed.CreateFileAsync(url, false, context.Request.GetBufferlessInputStream(), contentType);
        }
        else if (mode == PutMode.ModifyOnly)
        {
            // PATCH on a path with no file, or on a directory, is a not-found error rather than a
            // create.
            var item = await feed.GetItemAsync(url).ConfigureAwait(false);
            if (item is null || item.IsDirectory)
                throw new AssetNotFoundException();

            await feed.CreateFileAsync(url, true, context.Request.GetBufferlessInputStream(), contentType);
        }
        else
        {
            throw new ArgumentOutOfRangeException(nameof(mode));
        }

        // 201 is returned for every successful single-request upload, including overwrites.
        context.Response.StatusCode = 201;
    }
    /// <summary>
    /// Deletes by the requested path after checking the delete privilege; the false argument is
    /// passed unchanged to the feed.
    /// </summary>
    private static Task DeleteFileAsync(AhHttpContext context, WebApiContext apiContext, AssetFeed feed, string url)
    {
        apiContext.ValidatePrivileges(ProGetSecuredTask.FeedDelete, feed.FeedId);
        return feed.DeleteFileAsync(url, false);
    }

    /// <summary>
    /// Parts must arrive in order: index 0 starts a new upload, and each later index must equal the
    /// number of parts already recorded. Each part's body must be exactly partSize bytes.
    /// </summary>
    private static async Task UploadPartAsync(AhHttpContext context, WebApiContext apiContext, AssetFeed feed, string url)
    {
        // Every query argument is validated before any storage work. A missing or non-numeric
        // value fails parsing and gives 400, as do negative values or a partSize or totalParts
        // below 1.
        string id = context.Request.QueryString["id"] ?? string.Empty;
        if (string.IsNullOrEmpty(id))
            throw new HttpException(400, "Missing required \"id\" parameter.");

        if (!int.TryParse(context.Request.QueryString["index"], out int partIndex) || partIndex < 0)
            throw new HttpException(400, "Missing or invalid \"index\" parameter.");

        if (!long.TryParse(context.Request.QueryString["offset"], out long partOffset) || partOffset < 0)
            throw new HttpException(400, "Missing or invalid \"offset\" parameter.");

        if (!long.TryParse(context.Request.QueryString["totalSize"], out long totalSize) || totalSize < 0)
            throw new HttpException(400, "Missing or invalid \"totalSize\" parameter.");

        if (!int.TryParse(context.Request.QueryString["partSize"], out int partSize) || partSize < 1)
            throw new HttpException(400, "Missing or invalid \"partSize\" parameter.");

        if (!int.TryParse(context.Request.QueryString["totalParts"], out int totalParts) || totalParts < 1)
            throw new HttpException(400, "Missing or invalid \"totalParts\" parameter.");

        // Looked up for both branches: part 0 requires that no upload with this id exists in the
        // feed, and later parts require that one does.
        var upload = await DB.ChunkedUploads_GetUploadAsync(feed.FeedId, id);
        if (partIndex == 0)
        {
            if (upload != null)
                throw new HttpException(400, "Upload " + id + " already exists.");

            var startDate = DateTime.UtcNow;

            byte[] additionalData;
            // An existing item is checked only when versioning is on or the caller lacks overwrite
            // rights. Finding one then demands FeedOverwrite, and with versioning the old file, or
            // the directory recursively, is deleted before the upload begins.
            if (feed.VersioningEnabled || !apiContext.CanOverwritePackage(feed.FeedId))
            {
                var existingItem = await feed.GetItemAsync(url);
                if (existingItem != null)
                {
                    apiContext.ValidatePrivileges(ProGetSecuredTask.FeedOverwrite, feed.FeedId);
                    if (feed.VersioningEnabled)
                    {
                        if (existingItem.IsDirectory)
                            await feed.DeleteDirectoryAsync(existingItem.FullName, true);
                        else
                            await feed.DeleteFileAsync(existingItem.FullName, false);
                    }
                }
            }
        
            // PositionStream wraps the storage stream so the bytes actually copied can be compared
            // with partSize once the request body ends.
            using var partStream = await feed.FileSystem.BeginResumableUploadAsync(url);
            using var positionStream = new PositionStream(partStream);
            await context.Request.GetBufferlessInputStream().CopyToAsync(positionStream);
            if (positionStream.Position != partSize)
                throw new HttpException(400, "Specified part size does not match request content length.");

            // CommitAsync returns the provider's resume state as bytes; it is saved with the
            // upload and passed back when continuing, completing or cancelling.
            additionalData = await partStream.CommitAsync();

            await DB.ChunkedUploads_StartUploadAsync(
                feedId: feed.FeedId,
                uploadId: id,
                totalSize: totalSize,
                startDate: startDate,
                additionalData: additionalData,
                partSize: partSize
            );
        }
        else
        {
            if (upload == null)
                throw new HttpException(400, "Upload " + id + " not found.");

            // Any failure on a later part, including an out-of-order index or a size mismatch,
            // cancels the resumable upload in storage before the error is rethrown.
            try
            {
                if (partIndex != upload.PartsReceived_Count)
                    throw new HttpException(400, $"Expected part {upload.PartsReceived_Count} next ({partIndex} received).");

                using var partStream = await feed.FileSystem.ContinueResumableUploadAsync(url, upload.AdditionalData_Bytes);
                using var positionStream = new PositionStream(partStream);

                await context.Request.GetBufferlessInputStream().CopyToAsync(positionStream);
                if (positionStream.Position != partSize)
                    throw new HttpException(400, "Specified part size does not match request content length.");

                var additionalData = await partStream.CommitAsync();

                // Reports this part's size to the database; the complete step later compares the
                // recorded byte count with the expected length.
                await DB.ChunkedUploads_AddPartAsync(
                    feedId: feed.FeedId,
                    uploadId: id,
                    bytesReceived: partSize,
                    additionalData: additionalData
                );
            }
            catch
            {
                await feed.FileSystem.CancelResumableUploadAsync(url, upload.AdditionalData_Bytes);
                throw;
            }
        }
    }

    /// <summary>
    /// Reads id from the request's combined collection rather than only the query string. Storage
    /// completion runs only when the recorded byte count equals the expected length, and a mismatch
    /// or failed completion cancels the upload and rethrows. Only after success is the file
    /// registered in the feed.
    /// </summary>
    private static async Task CompleteMultipartUploadAsync(AhHttpContext context, AssetFeed feed, string url, bool ignoreContentType)
    {
        string id = context.Request["id"] ?? string.Empty;
        if (string.IsNullOrEmpty(id))
            throw new HttpException(400, "Missing required \"id\" parameter.");

        var upload = await DB.ChunkedUploads_GetUploadAsync(feed.FeedId, id) 
            ?? throw new HttpException(400, "Upload " + id + " not found.");

        try
        {
            if (upload.BytesReceived_Count != upload.Expected_Length)
                throw new HttpException(400, "Size of completed upload does not match expected length.");

            await feed.FileSystem.CompleteResumableUploadAsync(url, upload.AdditionalData_Bytes);
        }
        catch
        {
            await feed.FileSystem.CancelResumableUploadAsync(url, upload.AdditionalData_Bytes);
            throw;
        }

        await feed.AddExistingFileAsync(url, ignoreContentType ? null : context.Request.ContentType);
    }

    /// <summary>
    /// Start is the zero-based first byte and Count the number of bytes, so the exclusive end is
    /// Start + Count.
    /// </summary>
    private readonly record struct ByteRange(long Start, long Count);

    /// <summary>
    /// Returns null when no Range header is present. For a 1000-byte item, "bytes=0-499" gives
    /// (0,500), "bytes=500-" gives (500,500) and "bytes=-200" gives (800,200). "bytes=1000-" and
    /// "bytes=-" throw 416.
    /// </summary>
    private static ByteRange? ParseRangeHeader(string? header, AssetItem item)
    {
        if (string.IsNullOrWhiteSpace(header))
            return null;

        var match = RangeRegex().Match(header);
        if (!match.Success || (!match.Groups[1].Success && !match.Groups[2].Success))
            throw new HttpException(416, "Invalid range.");

        long? byteStart = null;
        long? byteEnd = null;

        if (match.Groups[1].Success)
            byteStart = long.Parse(match.Groups[1].ValueSpan);
        if (match.Groups[2].Success)
            byteEnd = long.Parse(match.Groups[2].ValueSpan);

        // Bounds beyond the size, or an end before the start, are rejected before normalising.
        if ((byteStart > item.Size) || (byteEnd > item.Size) || (byteEnd < byteStart))
            throw new HttpException(416, "Invalid range.");
        
        // From here on byteEnd is treated as exclusive.
        if (byteStart != null && byteEnd == null)
        {
            byteEnd = item.Size;
        }
        else if (byteStart == null && byteEnd != null)
        {
            // A lone second number is a suffix length: the last byteEnd bytes are served, and a
            // suffix equal to the size starts at 0.
            byteStart = item.Size - byteEnd;
            byteEnd = item.Size;
        }
        else if (byteStart != null && byteEnd != null)
        {
            // A given end bound is inclusive in HTTP, so it is moved one past the last byte.
            byteEnd = Math.Min(byteEnd.Value + 1, item.Size.GetValueOrDefault(long.MaxValue));
        }

        // Rejects empty ranges, such as a start equal to the size.
        if (byteStart >= byteEnd)
            throw new HttpException(416, "Invalid range.");

        return new ByteRange(byteStart.GetValueOrDefault(), byteEnd.GetValueOrDefault() - byteStart.GetValueOrDefault());
    }

    /// <summary>
    /// Copies at most count bytes from the source's current position and stops early if the source
    /// ends. Each read is capped by both the buffer and the bytes still wanted, so the int cast
    /// never exceeds the buffer length.
    /// </summary>
    private static async Task CopyRangeAsync(Stream source, Stream target, long count)
    {
        // The pooled buffer is returned in finally even if writing to the client fails mid-copy.
        var buffer = ArrayPool<byte>.Shared.Rent(80 * 1024);
        try
        {
            var bytesRemaining = count;

            int n = await source.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, bytesRemaining)).ConfigureAwait(false);
            while (n > 0 && bytesRemaining > 0)
            {
                await target.WriteAsync(buffer, 0, n).ConfigureAwait(false);
                bytesRemaining -= n;
                n = await source.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, bytesRemaining)).ConfigureAwait(false);
            }
        }
        finally
        {
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Chooses how UploadFileAsync calls CreateFileAsync: Default and ModifyOnly pass true,
    /// CreateOnly passes false, and ModifyOnly also requires an existing file.
    /// </summary>
    private enum PutMode
    {
        Default,
        CreateOnly,
        ModifyOnly
    }
}
