/*
 * Serves the `content` endpoint of an asset feed, turning each HTTP verb into a download, upload
 * or delete of one stored file. GET and HEAD check the download privilege, then stream the whole
 * file, a single byte range, or only headers, and may redirect to a storage public URL instead.
 * PUT, POST and PATCH either write the request body as the file in one go or, with a `multipart`
 * query value, take part of a chunked upload. Chunked uploads keep their progress in the database
 * between requests, so the parts must arrive in index order and be followed by a `complete` call.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.ProGet.Extensibility.FeedUrlResolvers;
using Privobex.ProGet.Extensibility.UserDirectory;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.TableTypes;
using Privobex.ProGet.Extensibility.FileSystems;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.Feeds.WebServices;
using Privobex.ProGet.Jobs;
using Privobex.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.IO;
using Privobex.ProGet.Data.Tables;
using Privobex.Extensibility.FileSystems;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Assets
{
    internal class AssetContentHandler : AssetSubHandler
    {
        /// <summary>
        /// Accepts one range only, in the form `bytes=start-end` where either number may be
        /// missing. For example, `bytes=100-199` fills groups 1 and 2, and `bytes=-200` fills only
        /// group 2. ExplicitCapture keeps the numbered groups as the only captures.
        /// </summary>
        private static readonly LazyRegex RangeRegex = new LazyRegex("^bytes=(?<1>\\d+)?-(?<2>\\d+)?$", RegexOptions.ExplicitCapture | RegexOptions.Compiled);

        /// <summary>
        /// Returns false, so that another sub-handler can try the URL, unless it is exactly
        /// `content` or starts with `content/`. A URL such as `contents` does not match.
        /// </summary>
        protected override async Task<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, AssetFeed feed, string relativeUrl)
        {
            if (!relativeUrl.StartsWith("content/", StringComparison.OrdinalIgnoreCase) && !string.Equals(relativeUrl, "content", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }
            // Example: `content/docs/a%20b.txt` loses the `content` prefix and its slashes to give
            // `docs/a%20b.txt`, then unescapes to `docs/a b.txt`. A bare `content` gives an empty
            // asset URL.
            string assetUrl = Uri.UnescapeDataString(relativeUrl.Substring("content".Length).Trim('/'));
            await HandleHttpMethod(context, apiContext, feed, assetUrl).ConfigureAwait(false);
            return true;
        }

        /// <summary>
        /// PUT only creates a new file, POST creates or overwrites, and PATCH overwrites a file
        /// that already exists. Any other verb is rejected with 405. Callers can set
        /// ignoreContentType so that the request Content-Type is not stored with the file.
        /// </summary>
        protected static Task HandleHttpMethod(AhHttpContext context, WebApiContext apiContext, AssetFeed feed, string assetUrl, bool ignoreContentType = false)
        {
            return context.Request.HttpMethod switch
            {
                "GET" => GetFileAsync(context, apiContext, feed, assetUrl),
                "HEAD" => GetFileAsync(context, apiContext, feed, assetUrl, headersOnly: true),
                "PUT" => UploadFileAsync(context, apiContext, feed, assetUrl, PutMode.CreateOnly, ignoreContentType),
                "POST" => UploadFileAsync(context, apiContext, feed, assetUrl, PutMode.Default, ignoreContentType),
                "PATCH" => UploadFileAsync(context, apiContext, feed, assetUrl, PutMode.ModifyOnly, ignoreContentType),
                "DELETE" => DeleteFileAsync(context, apiContext, feed, assetUrl),
                _ => throw new HttpException(405, "Method not supported.")
            };
        }

        /// <summary>
        /// The download count goes up as soon as the item is found, before the caching, redirect
        /// and range decisions. This means HEAD requests, ranged requests and cached responses are
        /// counted too.
        /// </summary>
        private static async Task GetFileAsync(AhHttpContext context, WebApiContext apiContext, AssetFeed feed, string url, bool headersOnly = false)
        {
            apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_Download, feed.FeedId);
            context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

            var item = await feed.GetItemAsync(url).ConfigureAwait(false);
            if (item == null || item.IsDirectory)
            {
                throw new AssetNotFoundException();
            }

            await DB.Assets_IncrementDownloadCountAsync(item.Id).ConfigureAwait(false);

            // The content type stored with the item wins. When none is stored, the type is guessed
            // from the file name's extension.
            context.Response.ContentType = item.ContentType ?? MimeMapping.GetMimeMapping(item.Name);

            // Only user metadata entries flagged for inclusion are copied into the response
            // headers.
            foreach (var header in item.UserMetadata)
            {
                if (header.IncludeInResponseHeader_Boolean)
                {
                    context.Response.AppendHeader(header.Key_Name, header.Value_Text);
                }
            }

            // Range errors throw 416 here, before any body is written. A valid range switches the
            // response to 206.
            var range = ParseRangeHeader(context.Request.Headers["Range"], item);
            if (range != null)
            {
                context.Response.StatusCode = 206;
                // Content-Range holds an inclusive end. For example, `bytes=0-499` on a 1000-byte
                // file parses to start 0 and count 500, which gives `bytes 0-499/1000`.
                context.Response.AppendHeader("Content-Range", $"bytes {range.Value.Start}-{range.Value.Start + range.Value.Count - 1}/{item.Size}");
            }

            // When EnableCaching returns true, no body is sent; only the cache headers in the else
            // branch are set.
            if (!context.EnableCaching(item.Modified.Value.LocalDateTime, item.SHA1?.ToString()))
            {
                item.CacheConfigutration?.Value?.SetHeaders(context.Response);

                // The redirect is used only for a full GET, because a range or a HEAD has to be
                // answered by this server. It is skipped when the storage reports no public URL.
                if (!headersOnly && feed.FileSystem.UsePublicUrlForDownloads && range == null)
                {
                    var info = await feed.FileSystem.GetInfoAsync(url).ConfigureAwait(false);
                    if (!string.IsNullOrEmpty(info?.PublicUrl))
                    {
                        context.Response.Redirect(info.PublicUrl);
                        return;
                    }
                }

                if (range == null)
                {
                    // HEAD uses Stream.Null so that the real file is never opened, while
                    // Content-Length still reports the full size.
                    using (var source = headersOnly ? Stream.Null : await openFileAsync().ConfigureAwait(false))
                    {
                        // Output buffering is turned off so that large files stream straight to
                        // the client and are not held in memory.
                        context.Response.BufferOutput = false;
                        try
                        {
                            context.Response.AppendHeader("Content-Length", item.Size.ToString());
                            // If any of the four stored hashes is missing, a full GET computes all
                            // four while copying to the client. This fills the gap without reading
                            // the file a second time.
                            if (!headersOnly && (item.MD5 == null || item.SHA1 == null || item.SHA256 == null || item.SHA512 == null))
                            {
                                using (var md5 = HashFactory.GetMD5())
                                using (var sha1 = HashFactory.GetSHA1())
                                using (var sha256 = HashFactory.GetSHA256())
                                using (var sha512 = HashFactory.GetSHA512())
                                {
                                    await MultiHasher.CopyAndComputeHashesAsync(source, context.Response.OutputStream, md5, sha1, sha256, sha512).ConfigureAwait(false);
                                    // Only the hash columns and the item id are passed, and every
                                    // other field is null. The hashes reach the database only if
                                    // the whole copy finished without throwing, because the catch
                                    // below skips this call.
                                    await DB.Assets_CreateOrUpdateItemAsync(null, null, null, null, null, md5.Hash, sha1.Hash, sha256.Hash, sha512.Hash, assetItem_Id: item.Id).ConfigureAwait(false);
                                }
                            }
                            else
                            {
                                await source.CopyToAsync(context.Response.OutputStream).ConfigureAwait(false);
                            }
                        }
                        catch
                        {
                            //ignore the error
                        }
                    }

                    return;
                }

                // A HEAD with a range needs only the range length as Content-Length, so the file
                // is not opened.
                if (headersOnly)
                {
                    context.Response.AppendHeader("Content-Length", range.Value.Count.ToString());
                    return;
                }

                // The RandomAccess hint is added because the stream is repositioned to the range
                // start.
                using (var source = await openFileAsync(FileAccessHints.RandomAccess).ConfigureAwait(false))
                {
                    // A stream that cannot seek cannot jump to Start, so the range request fails
                    // with 416 and no partial body is sent.
                    if (!source.CanSeek)
                    {
                        throw new HttpException(416, "Range request not supported on this storage provider.");
                    }

                    source.Position = range.Value.Start;

                    context.Response.BufferOutput = false;
                    context.Response.AppendHeader("Content-Length", range.Value.Count.ToString());
                    // CopyRangeAsync stops after Count bytes even though the stream continues past
                    // them.
                    await CopyRangeAsync(source, context.Response.OutputStream, range.Value.Count).ConfigureAwait(false);
                }
            }
            else
            {
                item.CacheConfigutration?.Value?.SetHeaders(context.Response);
                context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");
                // The "R" format writes the RFC 1123 date form that HTTP headers need. When the
                // item has no modified time, the current time is used.
                context.Response.AppendHeader("Last-Modified", (item.Modified?.ToUniversalTime() ?? DateTime.UtcNow).ToString("R", DateTimeFormatInfo.InvariantInfo));
            }

            // Always adds the CanUseMemory hint to any caller hints. A null stream and
            // FileNotFoundException both become AssetNotFoundException, so a file that vanishes
            // after GetItemAsync is reported the same way as a missing item.
            async Task<Stream> openFileAsync(FileAccessHints hints = FileAccessHints.None)
            {
                try
                {
                    return await feed.OpenFileAsync(item.FullName, FileAccessHints.CanUseMemory | hints).ConfigureAwait(false)
                        ?? throw new AssetNotFoundException();
                }
                catch (FileNotFoundException)
                {
                    throw new AssetNotFoundException();
                }
            }

        }

        /// <summary>
        /// Needs publish rights for every mode, including multipart parts. A successful
        /// single-request upload answers 201; the multipart paths return without setting that
        /// status here.
        /// </summary>
        private static async Task UploadFileAsync(AhHttpContext context, WebApiContext apiContext, AssetFeed feed, string url, PutMode mode, bool ignoreContentType)
        {
            apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_Publish, feed.FeedId);

            // Any non-empty `multipart` value routes to the chunked flow and skips PutMode
            // entirely: `upload` sends one part, `complete` finalizes, and anything else gives
            // 400.
            string multipart = context.Request.QueryString["multipart"];
            if (!string.IsNullOrEmpty(multipart))
            {
                if (string.Equals(multipart, "upload", StringComparison.OrdinalIgnoreCase))
                {
                    await UploadPartAsync(context, apiContext, feed, url).ConfigureAwait(false);
                }
                else if (string.Equals(multipart, "complete", StringComparison.OrdinalIgnoreCase))
                {
                    await CompleteMultipartUploadAsync(context, feed, url, ignoreContentType).ConfigureAwait(false);
                }
                else
                {
                    throw new HttpException(400, "Invalid \"multipart\" argument value.");
                }

                return;
            }

            string contentType = ignoreContentType ? null : context.Request.ContentType;

            switch (mode)
            {
                case PutMode.Default:
                    await feed.CreateFileAsync(url, true, context.Request.GetBufferlessInputStream(), contentType).ConfigureAwait(false);
                    break;

                case PutMode.CreateOnly:
                    await feed.CreateFileAsync(url, false, context.Request.GetBufferlessInputStream(), contentType).ConfigureAwait(false);
                    break;

                // PATCH refuses to create a file: a missing path or a directory raises not-found
                // before the body is read.
                case PutMode.ModifyOnly:
                    var item = await feed.GetItemAsync(url).ConfigureAwait(false);
                    if (item == null || item.IsDirectory)
                    {
                        throw new AssetNotFoundException();
                    }

                    // Overwrite is passed as true because existence was checked just above.
                    await feed.CreateFileAsync(url, true, context.Request.GetBufferlessInputStream(), contentType).ConfigureAwait(false);
                    break;

                default:
                    throw new ArgumentOutOfRangeException(nameof(mode));
            }

            context.Response.StatusCode = 201;
        }

        private static Task DeleteFileAsync(AhHttpContext context, WebApiContext apiContext, AssetFeed feed, string url)
        {
            apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_Unpublish, feed.FeedId);
            return feed.DeleteFileAsync(url, permanent: false);
        }

        /// <summary>
        /// Takes one part of a chunked upload, with all of its settings read from the query string.
        /// Part 0 creates the storage upload and the database record. Each later part continues the
        /// upload using the AdditionalData bytes that the previous commit stored.
        /// </summary>
        private static async Task UploadPartAsync(AhHttpContext context, WebApiContext apiContext, AssetFeed feed, string url)
        {
            string id = context.Request.QueryString["id"];
            if (string.IsNullOrEmpty(id))
            {
                throw new HttpException(400, "Missing required \"id\" parameter.");
            }

            // Negative numbers are rejected, and so are part and total counts below 1. For
            // example, `partSize=0` gives 400.
            if (!int.TryParse(context.Request.QueryString["index"], out int partIndex) || partIndex < 0)
            {
                throw new HttpException(400, "Missing or invalid \"index\" parameter.");
            }

            if (!long.TryParse(context.Request.QueryString["offset"], out long offset) || offset < 0)
            {
                throw new HttpException(400, "Missing or invalid \"offset\" parameter.");
            }

            if (!long.TryParse(context.Request.QueryString["totalSize"], out long totalSize) || totalSize < 0)
            {
                throw new HttpException(400, "Missing or invalid \"totalSize\" parameter.");
            }

            if (!int.TryParse(context.Request.QueryString["partSize"], out int partSize) || partSize < 1)
            {
                throw new HttpException(400, "Missing or invalid \"partSize\" parameter.");
            }

            if (!int.TryParse(context.Request.QueryString["totalParts"], out int totalParts) || totalParts < 1)
            {
                throw new HttpException(400, "Missing or invalid \"totalParts\" parameter.");
            }

            // Looked up by feed and client-chosen id, so the same id can be reused in different
            // feeds.
            var upload = await DB.ChunkedUploads_GetUploadAsync(feed.FeedId, id).ConfigureAwait(false);

            // Part 0 starts a new upload, so an existing record with this id is an error.
            if (partIndex == 0)
            {
                if (upload != null)
                {
                    throw new HttpException(400, "Upload " + id + " already exists.");
                }

                var startDate = DateTime.UtcNow;

                // The existing target is checked only when versioning is on or the caller lacks
                // overwrite rights. In that case, finding an item requires the overwrite
                // privilege.
                if (feed.VersioningEnabled || !apiContext.CanOverwritePackage(feed.FeedId))
                {
                    var item = await feed.GetItemAsync(url).ConfigureAwait(false);
                    if (item != null)
                    {
                        apiContext.ValidatePrivileges(ProGetSecuredTask.Feeds_OverwritePackage, feed.FeedId);

                        // With versioning on, the existing file or folder is deleted
                        // non-permanently before the new upload starts. A folder is deleted
                        // recursively.
                        if (feed.VersioningEnabled)
                        {
                            if (item.IsDirectory)
                            {
                                await feed.DeleteDirectoryAsync(item.FullName, true).ConfigureAwait(false);
                            }
                            else
                            {
                                await feed.DeleteFileAsync(item.FullName, permanent: false).ConfigureAwait(false);
                            }
                        }
                    }
                }

                using (var partStream = await feed.FileSystem.BeginResumableUploadAsync(url).ConfigureAwait(false))
                using (var positionStream = new PositionStream(partStream))
                {
                    // PositionStream counts the bytes written, so the count can be compared with
                    // the declared part size.
                    await context.Request.GetBufferlessInputStream().CopyToAsync(positionStream).ConfigureAwait(false);

                    // The body length must equal partSize exactly. For example, partSize=1048576
                    // with 1048000 bytes received gives 400.
                    if (positionStream.Position != partSize)
                    {
                        throw new HttpException(400, "Specified part size does not match request content length.");
                    }

                    // The commit result is opaque storage state. It is saved with the upload
                    // record and handed back on the next part and on completion.
                    byte[] additionalData = await partStream.CommitAsync().ConfigureAwait(false);
                    // totalSize is stored as the expected length, which
                    // CompleteMultipartUploadAsync checks later.
                    await DB.ChunkedUploads_StartUploadAsync(feed.FeedId, id, totalSize, startDate, additionalData, partSize).ConfigureAwait(false);
                }
            }
            else
            {
                if (upload == null)
                {
                    throw new HttpException(400, "Upload " + id + " not found.");
                }

                try
                {
                    // Parts must arrive strictly in order. After parts 0 and 1
                    // (PartsReceived_Count is 2), index 3 is rejected with "Expected part 2 next".
                    if (partIndex != upload.PartsReceived_Count)
                    {
                        throw new HttpException(400, $"Expected part {upload.PartsReceived_Count} next ({partIndex} received).");
                    }

                    using (var partStream = await feed.FileSystem.ContinueResumableUploadAsync(url, upload.AdditionalData_Bytes).ConfigureAwait(false))
                    using (var positionStream = new PositionStream(partStream))
                    {
                        await context.Request.GetBufferlessInputStream().CopyToAsync(positionStream).ConfigureAwait(false);

                        if (positionStream.Position != partSize)
                        {
                            throw new HttpException(400, "Specified part size does not match request content length.");
                        }

                        byte[] additionalData = await partStream.CommitAsync().ConfigureAwait(false);
                        await DB.ChunkedUploads_AddPartAsync(feed.FeedId, id, partSize, additionalData).ConfigureAwait(false);
                    }
                }
                catch
                {
                    await feed.FileSystem.CancelResumableUploadAsync(url, upload.AdditionalData_Bytes).ConfigureAwait(false);
                    throw;
                }
            }
        }

        /// <summary>
        /// Finalizes a chunked upload after all parts have been sent. Storage completion happens
        /// first; AddExistingFileAsync then registers the assembled file in the feed, with the
        /// request content type unless that is ignored.
        /// </summary>
        private static async Task CompleteMultipartUploadAsync(AhHttpContext context, AssetFeed feed, string url, bool ignoreContentType)
        {
            // Reads `id` through the combined request collection rather than only the query
            // string.
            string id = context.Request["id"];
            if (string.IsNullOrEmpty(id))
            {
                throw new HttpException(400, "Missing required \"id\" parameter.");
            }

            var upload = await DB.ChunkedUploads_GetUploadAsync(feed.FeedId, id).ConfigureAwait(false);
            if (upload == null)
            {
                throw new HttpException(400, "Upload " + id + " not found.");
            }

            try
            {
                // The bytes received must equal the totalSize declared on part 0. For example,
                // 5000 expected and 4096 received gives 400 and cancels the upload.
                if (upload.BytesReceived_Count != upload.Expected_Length)
                {
                    throw new HttpException(400, "Size of completed upload does not match expected length.");
                }

                await feed.FileSystem.CompleteResumableUploadAsync(url, upload.AdditionalData_Bytes).ConfigureAwait(false);
            }
            catch
            {
                // Cancelling on any failure, including the size mismatch, discards the partial
                // storage upload before the exception is rethrown.
                await feed.FileSystem.CancelResumableUploadAsync(url, upload.AdditionalData_Bytes).ConfigureAwait(false);
                throw;
            }

            await feed.AddExistingFileAsync(url, ignoreContentType ? null : context.Request.ContentType).ConfigureAwait(false);
        }

        /// <summary>
        /// Returns null when no header is present. Otherwise it returns Start and Count, where
        /// Count = end - start + 1 for an explicit end. Example: "bytes=100-" on a 1000-byte file gives start 100, count
        /// 900; "bytes=-200" gives start 800, count 200.
        /// </summary>
        private static ByteRange? ParseRangeHeader(string header, AssetItem item)
        {
            if (string.IsNullOrWhiteSpace(header))
            {
                return null;
            }

            var match = RangeRegex.Match(header);
            // A match with neither number, such as `bytes=-`, is rejected, and so is any
            // multi-range or malformed header.
            if (!match.Success || ((!match.Groups[1].Success) && (!match.Groups[2].Success)))
            {
                throw new HttpException(416, "Invalid range.");
            }

            long? start = null;
            long? end = null;

            if (match.Groups[1].Success)
            {
                start = long.Parse(match.Groups[1].Value);
            }

            if (match.Groups[2].Success)
            {
                end = long.Parse(match.Groups[2].Value);
            }

            // A start equal to the size passes this check and later yields a count of 0.
            if (start != null && start > item.Size)
            {
                throw new HttpException(416, "Invalid range.");
            }
            // For a suffix range, start is null, so `end < start` is false and only the size bound
            // applies.
            if (end != null && (end > item.Size || end < start))
            {
                throw new HttpException(416, "Invalid range.");
            }

            if (start != null && end == null)
            {
                end = item.Size;
            }
            else if (start == null && end != null)
            {
                // A suffix range turns into the last N bytes. For example, size 1000 with `-200`
                // gives start 800 and end 1000.
                start = item.Size - end;
                end = item.Size;
            }
            else if (start != null && end != null)
            {
                // The end is made exclusive and clamped. For example, `bytes=0-999` on 1000 bytes
                // gives min(1000, 1000) = 1000, so the count is 1000.
                end = Math.Min(end.Value + 1, item.Size);
            }

            // Every branch leaves end as an exclusive bound, so the count is simply end minus
            // start.
            return new ByteRange(start.GetValueOrDefault(), end.GetValueOrDefault() - start.GetValueOrDefault());
        }

        /// <summary>
        /// Copies at most count bytes in chunks of up to 81920. For example, count 200000 reads
        /// 81920, 81920, then 36160. It stops early if the source ends first.
        /// </summary>
        private static async Task CopyRangeAsync(Stream source, Stream target, long count)
        {
            byte[] buffer = new byte[81920];

            long bytesRemaining = count;

            int n = await source.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, bytesRemaining)).ConfigureAwait(false);
            while (n > 0 && bytesRemaining > 0)
            {
                await target.WriteAsync(buffer, 0, n).ConfigureAwait(false);
                bytesRemaining -= n;

                // Once bytesRemaining reaches 0, the read asks for 0 bytes and returns 0, which
                // ends the loop.
                n = await source.ReadAsync(buffer, 0, (int)Math.Min(buffer.Length, bytesRemaining)).ConfigureAwait(false);
            }
        }

        /// <summary>
        /// Default allows create or overwrite, CreateOnly refuses an existing file, and ModifyOnly
        /// refuses a missing one.
        /// </summary>
        private enum PutMode
        {
            Default,
            CreateOnly,
            ModifyOnly
        }

        /// <summary>
        /// Start is a zero-based offset, and Count is the number of bytes to send from it.
        /// </summary>
        private readonly struct ByteRange
        {
            public ByteRange(long start, long count)
            {
                this.Start = start;
                this.Count = count;
            }

            public long Start { get; }
            public long Count { get; }
        }
    }
}
