/*
 * Accepts an npm publish, a PUT of a JSON body carrying dist-tags and a base64 tarball under
 * _attachments. Push permission is required, and overwrite permission only decides whether an
 * existing version may be replaced. ReadPackage streams the body and decodes the tarball through
 * Base64BufferWriter into a temporary stream. If the streaming reader reports invalid data, it
 * rewinds and parses the whole body instead. The package is then added to the feed, each dist-tag
 * is stored against the new package name, and a 201 response is written.
 */
using System.Buffers;
using System.Buffers.Text;
using System.Text.Json;
using Privobex.Diagnostics;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Npm;
using Privobex.ProGet.Webs;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Npm;

internal sealed class NpmPackagePublishHandler : NpmFeedHandlerBase
{
    protected override async ValueTask<bool> TryProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, NpmFeed feed, string relativeUrl)
    {
        if (context.Request.HttpMethod != "PUT")
            return false;
        // Paths that are empty, start with '-' or contain "/-" are left for other handlers, such
        // as the unpublish route "name/-rev/…".
        if (relativeUrl.Length == 0 || relativeUrl.StartsWith('-') || relativeUrl.Contains("/-"))
            return false;

        ValidateTasks(apiContext, feed.FeedId, ProGetSecuredTask.PackagePush);
        var overwrite = apiContext.IsAuthorizedForTask(ProGetSecuredTask.PackageOverwrite, feed.FeedId);

        using var inputStream = new BufferedStream(context.Request.InputStream, 65536);
        // The fallback path in ReadPackage rewinds this stream to the start, so the request stream
        // must support seeking.
        inputStream.Position = 0;
        using var packageStream = ReadPackage(inputStream, out var distTags);

        var packageVersion = await feed.AddPackageAsync(packageStream, overwrite ? InstallPackageOptions.None : InstallPackageOptions.OverwriteForbidden);

        // Tags are stored only after the package is added, so a failure here leaves the package in
        // the feed.
        foreach (var tag in distTags)
        {
            var version = PackageVersion<SemanticVersion2>.Parse(tag.Value);
            DB.Npm_SetTagVersion(feed.FeedId, packageVersion.Name.Id, tag.Key, version.ToNormalizedUniqueString());
        }

        context.Response.StatusCode = 201;
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write("{\"ok\":\"created new entry\"}"u8);
        return true;
    }

    private static Stream ReadPackage(Stream inputStream, out Dictionary<string, string> distTags)
    {
        TemporaryStream? data = null;
        distTags = [];

        try
        {
            try
            {
                using var reader = new Privobex.IO.Utf8JsonStreamReader(inputStream);
                while (reader.Read())
                {
                    if (reader.TokenType != JsonTokenType.PropertyName)
                        continue;

                    // A top-level dist-tags value is parsed whole. Values are taken with ToString,
                    // so a non-string tag value becomes its JSON text.
                    if (reader.CurrentDepth == 1 && reader.ValueTextEquals("dist-tags"u8))
                    {
                        var element = reader.ParseValue();
                        if (element.ValueKind == JsonValueKind.Object)
                        {
                            foreach (var p in element.EnumerateObject())
                                distTags[p.Name] = p.Value.ToString();
                        }
                    }
                    else if (reader.CurrentDepth == 3 && reader.ValueTextEquals("data"u8))
                    {
                        if (data is not null)
                            throw new HttpException(400, "Object had more than one data property.");

                        data = new TemporaryStream();
                        var writer = new Base64BufferWriter(data);
                        // The string is streamed in chunks into the base64 decoder, so the whole
                        // encoded tarball never has to sit in memory at once.
                        reader.ReadChunkedStringValue(writer);
                        data.Position = 0;
                    }
                }

                return data ?? throw new HttpException(400, "Missing required property: _attachments.data");
            }
            catch (InvalidDataException)
            {
                // Fallback: the whole body is parsed as a document, and the first member of
                // _attachments supplies the data. Tags already found in the streaming pass are
                // overwritten by key.
                inputStream.Position = 0;
                using var json = JsonDocument.Parse(inputStream);

                if (json.RootElement.TryGetProperty("dist-tags", out var element) && element.ValueKind == JsonValueKind.Object)
                {
                    foreach (var p in element.EnumerateObject())
                        distTags[p.Name] = p.Value.ToString();
                }

                if (!json.RootElement.TryGetProperty("_attachments", out var attachments) || attachments.ValueKind != JsonValueKind.Object)
                    throw new HttpException(400, "Missing required property: _attachments.data");
                if (attachments.EnumerateObject().FirstOrDefault().Value is not { ValueKind: JsonValueKind.Object } dataObj)
                    throw new HttpException(400, "Missing required property: _attachments.data");
                if (!dataObj.TryGetProperty("data", out var dataValue) || dataValue.ValueKind != JsonValueKind.String)
                    throw new HttpException(400, "Missing required property: _attachments.data");

                // Decodes the whole tarball into memory and exposes it through a read-only stream.
                MemoryStream stream = new(dataValue.GetBytesFromBase64(), false);
                return stream;
            }
        }
        catch
        {
            // On any failure the temporary stream is disposed before rethrowing, since the caller
            // never receives it.
            data?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// A fixed 4096-byte buffer that the reader fills with base64 text. Advance decodes only whole
    /// 4-character groups in place and writes the bytes out. The 0–3 leftover characters move to
    /// the front for the next chunk. For example, with 10 characters buffered, 8 decode to 6 bytes
    /// and the last 2 are carried over, leaving writePos at 2. GetMemory and GetSpan ignore
    /// sizeHint and return the rest of the buffer.
    /// </summary>
    private sealed class Base64BufferWriter : IBufferWriter<byte>
    {
        private readonly byte[] buffer = new byte[4096];
        private int writePos;

        public Base64BufferWriter(TemporaryStream stream)
        {
            this.Data = stream;
        }

        public TemporaryStream Data { get; }

        public void Advance(int count)
        {
            writePos += count;
            // Fewer than 4 characters cannot be decoded yet, so they wait for the next chunk.
            if (writePos >= 4)
            {
                var remainder = writePos % 4;
                Base64.DecodeFromUtf8InPlace(this.buffer.AsSpan(0, writePos - remainder), out var bytesWritten);
                this.Data.Write(this.buffer.AsSpan(0, bytesWritten));
                if (remainder > 0)
                    this.buffer.AsSpan(writePos - remainder, remainder).CopyTo(this.buffer.AsSpan(0, remainder));
                writePos = remainder;
            }
        }

        public Memory<byte> GetMemory(int sizeHint = 0)
        {
            return this.buffer.AsMemory(this.writePos);
        }

        public Span<byte> GetSpan(int sizeHint = 0)
        {
            return this.buffer.AsSpan(this.writePos);
        }
    }
}
