/*
 * Accepts npm publish requests sent as PUT to a package path. After the push permission check,
 * ReadPackage pulls the package bytes and any dist-tags out of the JSON body. It first tries
 * streaming, decoding the large base64 data string through Base64BufferWriter into a
 * TemporaryStream. If the stream reader throws InvalidDataException, it rereads the whole body as
 * one JsonDocument instead. The package is then added to the feed, each dist-tag is stored against
 * its name, and a 201 JSON reply is written.
 */
using Privobex.Data;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using System.Buffers;
using System.Buffers.Text;
using System.Text.Json;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;


internal sealed class NpmPackagePublishHandler : NpmFeedHandlerBase
{
    protected override async ValueTask<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        if (context.Request.HttpMethod != "PUT")
            return false;

        // the npm client sometimes will use this path to clobber the entire contents of the feed
        // none of the other verbs are handled, so we can just assume any path that starts with -/ is a
        // clobber attempt, until we figure out otherwise
        if (relativeUrl.Length == 0 || relativeUrl.StartsWith('-') || relativeUrl.Contains("/-"))
            return false;

        ValidateTasks(apiContext, feed.FeedId, ProGetSecuredTask.Feeds_Operations_Push);

        // Callers who also hold the validate-packages task add with InstallPackageOptions.None;
        // all others add with CreateOnly.
        var unvalidated = apiContext.IsAuthorizedForTask(ProGetSecuredTask.Feeds_Management_ValidatePackages, feed.FeedId);

        var inputStream = new BufferedStream(context.Request.InputStream, 65536);
        Stream packageStream;
        Dictionary<string, string> distTags;

        using (inputStream)
        {
            // Both the streaming pass and the fallback set Position on the BufferedStream, which
            // only works when the request stream can seek.
            inputStream.Position = 0;

            packageStream = ReadPackage(inputStream, out distTags);
            using (packageStream)
            {
                var package = await feed.AddPackageAsync(packageStream, unvalidated ? Feeds.InstallPackageOptions.None : Feeds.InstallPackageOptions.CreateOnly);
                foreach (var tag in distTags)
                {
                    // Tags are stored after the add because they are keyed by the added package's
                    // name id. Each value is parsed as a semantic version and stored in normalized
                    // form.
                    DB.Npm_SetTagVersion(feed.FeedId, package.PUrl.Name.Id, tag.Key, PackageVersion<Feeds.SemanticVersion2>.Parse(tag.Value, null).ToNormalizedUniqueString());
                }


                context.Response.StatusCode = 201;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write("""{"ok":"created new entry"}"""u8);
                return true;
            }
        }
    }

    /// <summary>
    /// Reads the package data and any dist-tags from an npm publish request, either by streaming the
    /// base64 data property or by parsing the whole request as a single JSON document.
    /// </summary>
    private static Stream ReadPackage(Stream inputStream, out Dictionary<string, string> distTags)
    {
        // Tags are assigned by key, so the fallback parse overwrites tags the streaming pass
        // already read instead of duplicating them.
        distTags = [];
        TemporaryStream? outputStream = null;

        try
        {
            var reader = new Utf8JsonStreamReader(inputStream);
            using (reader)
            {

                while (reader.Read())
                {
                    if (reader.TokenType == JsonTokenType.PropertyName)
                    {
                        // Depth 1 is a property of the root object, so nested objects named
                        // dist-tags are ignored.
                        if (reader.CurrentDepth == 1 && reader.ValueTextEquals("dist-tags"u8))
                        {
                            // parse the dist-tags and save it to a dictionary
                            var value = reader.ParseValue();
                            if (value.ValueKind == JsonValueKind.Object)
                            {
                                foreach (var item in value.EnumerateObject())
                                    distTags[item.Name] = item.Value.ToString();
                            }
                        }
                        else if (reader.CurrentDepth == 3 && reader.ValueTextEquals("data"u8))
                        {
                            if (outputStream is not null)
                                throw new HttpException(400, "Object had more than one data property.");

                            // _attachments :: data parameter
                            // these are generally multi-MB Base64 strings fed from npm CLI
                            outputStream = new TemporaryStream();
                            using var writer = new Base64BufferWriter(outputStream);
                            // The string reaches the writer in chunks, so the base64 text is
                            // decoded as it arrives instead of being held whole. Position is then
                            // rewound for the caller.
                            reader.ReadChunkedStringValue(writer);
                            outputStream.Position = 0;
                        }
                    }
                }

                return outputStream ?? throw new HttpException(400, "Missing required property: _attachments.data");
            }
        }
        catch (InvalidDataException)
        {
            // the stream could not be read incrementally, so reread it as a whole document

            inputStream.Position = 0;

            // The fallback takes only the first attachment and decodes its data string in one step
            // into a MemoryStream. It answers 400 when _attachments, that entry or its string data
            // is missing.
            using var document = JsonDocument.Parse(inputStream);

            if (document.RootElement.TryGetProperty("dist-tags", out var distTagsEl) && distTagsEl.ValueKind == JsonValueKind.Object)
            {
                foreach (var item in distTagsEl.EnumerateObject())
                    distTags[item.Name] = item.Value.ToString();
            }

            if (!document.RootElement.TryGetProperty("_attachments", out var attachmentsRoot) || attachmentsRoot.ValueKind != JsonValueKind.Object)
                throw new HttpException(400, "Missing required property: _attachments.data");

            // get the first value; usually there will only be one, but who knows...
            var attachment = attachmentsRoot.EnumerateObject().FirstOrDefault().Value;

            if (attachment.ValueKind != JsonValueKind.Object)
                throw new HttpException(400, "Missing required property: _attachments.data");

            // _attachments :: data[n]
            // these are generally multi-MB Base64 strings fed from npm CLI
            if (!attachment.TryGetProperty("data", out var refValue) || refValue.ValueKind != JsonValueKind.String)
                throw new HttpException(400, "Missing required property: _attachments.data");

            return new MemoryStream(refValue.GetBytesFromBase64());
        }
        catch
        {
            // Any other failure in the streaming pass disposes the partly written temporary stream
            // before rethrowing.
            outputStream?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Receives base64 text from the JSON reader and writes the decoded bytes to Data. Base64 maps
    /// four characters to three bytes, so text is decoded only in whole groups of four. Up to three
    /// leftover characters wait at the start of a pooled buffer until more text arrives.
    /// </summary>
    private sealed class Base64BufferWriter : IBufferWriter<byte>, IDisposable
    {
        private byte[] buffer;
        private int writePos;

        public Base64BufferWriter(TemporaryStream stream)
        {
            buffer = ArrayPool<byte>.Shared.Rent(4096);
            this.Data = stream;
        }

        public TemporaryStream Data { get; }

        public void Advance(int count)
        {
            writePos += count;
            if (writePos >= 4)
            {
                // Example: writePos 10 gives remainder 2. The first 8 characters decode in place
                // to 6 bytes, which are written out. The last 2 characters move to the front, and
                // writePos becomes 2.
                var remainder = writePos % 4;
                Base64.DecodeFromUtf8InPlace(this.buffer.AsSpan(0, writePos - remainder), out var base64BytesDecoded);

                this.Data.Write(this.buffer.AsSpan(0, base64BytesDecoded));

                if (remainder > 0)
                    this.buffer.AsSpan(writePos - remainder, remainder).CopyTo(this.buffer.AsSpan(0, remainder));
                this.writePos = remainder;
            }
        }

        public Memory<byte> GetMemory(int sizeHint = 0)
        {
            // With no size hint, whatever space remains after writePos is handed out.
            if (sizeHint <= 0 && this.writePos < this.buffer.Length)
                return this.buffer.AsMemory(this.writePos);

            if (sizeHint > this.buffer.Length - this.writePos)
            {
                // A larger hint swaps in a pooled array of twice the length. The old contents,
                // including pending characters, are copied over, and the old array goes back to
                // the pool.
                var newBuffer = ArrayPool<byte>.Shared.Rent(this.buffer.Length * 2);
                this.buffer.AsSpan().CopyTo(newBuffer);
                ArrayPool<byte>.Shared.Return(this.buffer);
                this.buffer = newBuffer;
            }

            return this.buffer.AsMemory(this.writePos);
        }

        public Span<byte> GetSpan(int sizeHint = 0) => this.GetMemory(sizeHint).Span;

        /// <summary>
        /// Returns the pooled buffer only; the decoded data lives in the TemporaryStream, which the
        /// caller owns.
        /// </summary>
        public void Dispose() => ArrayPool<byte>.Shared.Return(this.buffer);
    }
}
