// Stand-in for the maker's web framework: the response of an AhHttpContext, wrapping ASP.NET Core's
// HttpResponse. Output is buffered until the request ends (or BufferOutput is turned off), so it
// can still be cleared, for example to write an error page instead.
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.Net.Http.Headers;

namespace Privobex.Web;

public sealed class AhHttpResponse
{
    private readonly AhHttpContext context;
    private readonly MemoryStream buffer = new();
    private readonly OutputStreamWrapper outputStream;
    private bool bufferOutput = true;
    private Encoding contentEncoding = new UTF8Encoding(false);
    private StreamWriter? output;
    private AhHttpCookieCollection? cookies;

    internal AhHttpResponse(AhHttpContext context)
    {
        this.context = context;
        this.outputStream = new OutputStreamWrapper(this);
        this.Cache = new AhHttpCachePolicy(this);
    }

    public HttpResponse NativeResponse => this.context.NativeContext.Response;
    public IHeaderDictionary Headers => this.NativeResponse.Headers;
    public bool HeadersWritten => this.NativeResponse.HasStarted;
    public AhHttpCachePolicy Cache { get; }
    public Stream OutputStream => this.outputStream;
    public TextWriter Output => this.output ??= new StreamWriter(this.outputStream, this.contentEncoding, 4096, true) { AutoFlush = true };

    /// <summary>
    /// True once Redirect or End was called: later output is dropped and the pipeline skips to the
    /// end of the request.
    /// </summary>
    public bool IsEnded { get; private set; }

    public int StatusCode
    {
        get => this.NativeResponse.StatusCode;
        set => this.NativeResponse.StatusCode = value;
    }
    public string? StatusDescription
    {
        get => this.context.NativeContext.Features.Get<IHttpResponseFeature>()?.ReasonPhrase;
        set
        {
            var feature = this.context.NativeContext.Features.Get<IHttpResponseFeature>();
            if (feature != null)
                feature.ReasonPhrase = value;
        }
    }
    public string? ContentType
    {
        get => this.NativeResponse.ContentType;
        set => this.NativeResponse.ContentType = value;
    }
    public Encoding ContentEncoding
    {
        get => this.contentEncoding;
        set
        {
            this.contentEncoding = value;
            this.output?.Flush();
            this.output = null;
        }
    }
    /// <summary>
    /// When false, output goes straight to the client; whatever was buffered is sent first.
    /// </summary>
    public bool BufferOutput
    {
        get => this.bufferOutput;
        set
        {
            if (this.bufferOutput && !value)
            {
                this.output?.Flush();
                this.bufferOutput = false;
                this.FlushBuffer();
            }

            this.bufferOutput = value;
        }
    }

    public AhHttpCookieCollection Cookies => this.cookies ??= new AhHttpCookieCollection([], this.AppendCookie);

    public void Write(string? s) => this.Output.Write(s);
    public void Write(char c) => this.Output.Write(c);
    public void Write(object? obj) => this.Output.Write(obj);

    /// <summary>
    /// Minutes from now until the response expires, written as its Expires header.
    /// </summary>
    public int Expires
    {
        set => this.NativeResponse.Headers.Expires = DateTime.UtcNow.AddMinutes(value).ToString("R");
    }

    public void AddHeader(string name, string? value) => this.AppendHeader(name, value);
    public void AppendHeader(string name, string? value) => this.NativeResponse.Headers.Append(name, value);

    /// <summary>
    /// Discards buffered output; headers are kept. Fails once output has reached the client.
    /// </summary>
    public void Clear() => this.ClearContent();
    public void ClearContent()
    {
        if (this.NativeResponse.HasStarted)
            throw new InvalidOperationException("The response cannot be cleared after output has been sent.");

        this.output?.Flush();
        this.buffer.SetLength(0);
    }
    public void ClearHeaders()
    {
        if (this.NativeResponse.HasStarted)
            throw new InvalidOperationException("Headers cannot be cleared after they have been sent.");

        this.NativeResponse.Headers.Clear();
    }

    /// <summary>
    /// Answers with a 302 redirect to <paramref name="url"/> and ends the response.
    /// </summary>
    public void Redirect(string url) => this.Redirect(url, true);
    /// <summary>
    /// Answers with a 302 redirect to <paramref name="url"/>; with <paramref name="endResponse"/>
    /// false, the request goes on, and what it writes later is sent as the body.
    /// </summary>
    public void Redirect(string url, bool endResponse)
    {
        this.ClearContent();
        this.NativeResponse.StatusCode = 302;
        this.NativeResponse.Headers.Location = url;
        this.IsEnded = endResponse;
    }
    public void RedirectAndCompleteRequest(string url) => this.Redirect(url);
    public void End()
    {
        this.output?.Flush();
        this.IsEnded = true;
    }

    /// <summary>
    /// Sets cache headers: Cache-Control with the given cacheability and, if given, max-age in
    /// seconds.
    /// </summary>
    public void AddCacheResponseHeaders(HttpCacheability cacheability, int? maxAge = null)
    {
        this.Cache.SetCacheability(cacheability);
        if (maxAge.HasValue)
            this.Cache.AppendCacheExtension("max-age=" + maxAge.Value);
    }

    /// <summary>
    /// Sends <paramref name="stream"/> as the response body, unbuffered, as an attachment named
    /// <paramref name="fileName"/> when one is given.
    /// </summary>
    public async Task TransmitStreamAsync(Stream stream, string? fileName = null, string? contentType = null, long? length = null)
    {
        this.PrepareTransmit(stream, fileName, contentType, length);
        await stream.CopyToAsync(this.outputStream, this.context.CancellationToken).ConfigureAwait(false);
    }
    public void TransmitStream(Stream stream, string? fileName = null, string? contentType = null, long? length = null)
    {
        this.PrepareTransmit(stream, fileName, contentType, length);
        stream.CopyTo(this.outputStream);
    }
    public void TransmitFile(string fileName)
    {
        using var stream = File.OpenRead(fileName);
        this.TransmitStream(stream, null, this.ContentType, stream.Length);
    }

    internal void WriteBytes(ReadOnlySpan<byte> bytes)
    {
        if (this.IsEnded)
            return;

        if (this.bufferOutput)
            this.buffer.Write(bytes);
        else
            this.NativeResponse.Body.Write(bytes);
    }
    internal async ValueTask WriteBytesAsync(ReadOnlyMemory<byte> bytes, CancellationToken cancellationToken)
    {
        if (this.IsEnded)
            return;

        if (this.bufferOutput)
            this.buffer.Write(bytes.Span);
        else
            await this.NativeResponse.Body.WriteAsync(bytes, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends what is still buffered; called when the request ends.
    /// </summary>
    internal async Task CompleteAsync()
    {
        this.output?.Flush();
        if (this.buffer.Length > 0 && !this.NativeResponse.HasStarted)
            this.NativeResponse.ContentLength ??= this.buffer.Length;

        if (this.buffer.Length > 0)
        {
            this.buffer.Position = 0;
            await this.buffer.CopyToAsync(this.NativeResponse.Body).ConfigureAwait(false);
            this.buffer.SetLength(0);
        }
    }

    private void PrepareTransmit(Stream stream, string? fileName, string? contentType, long? length)
    {
        if (contentType != null)
            this.ContentType = contentType;
        else if (this.ContentType == null)
            this.ContentType = "application/octet-stream";

        if (!string.IsNullOrEmpty(fileName))
        {
            var disposition = new ContentDispositionHeaderValue("attachment");
            disposition.SetHttpFileName(fileName);
            this.NativeResponse.Headers.ContentDisposition = disposition.ToString();
        }

        if (length == null && stream.CanSeek)
            length = stream.Length - stream.Position;

        this.output?.Flush();
        if (this.buffer.Length == 0 && length.HasValue && !this.NativeResponse.HasStarted)
            this.NativeResponse.ContentLength = length;

        this.BufferOutput = false;
    }
    private void FlushBuffer()
    {
        if (this.buffer.Length == 0)
            return;

        this.buffer.Position = 0;
        this.buffer.CopyTo(this.NativeResponse.Body);
        this.buffer.SetLength(0);
    }
    private void AppendCookie(AhHttpCookie cookie)
    {
        if (cookie.Value == null)
        {
            this.NativeResponse.Cookies.Delete(cookie.Name, new CookieOptions { Path = cookie.Path });
        }
        else
        {
            this.NativeResponse.Cookies.Append(
                cookie.Name,
                cookie.Value,
                new CookieOptions { Path = cookie.Path, HttpOnly = cookie.HttpOnly, Expires = cookie.Expires, Secure = this.context.NativeContext.Request.IsHttps }
            );
        }
    }

    private sealed class OutputStreamWrapper(AhHttpResponse response) : Stream
    {
        public override bool CanRead => false;
        public override bool CanSeek => false;
        public override bool CanWrite => true;
        public override long Length => throw new NotSupportedException();
        public override long Position { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }

        public override void Write(byte[] buffer, int offset, int count) => response.WriteBytes(buffer.AsSpan(offset, count));
        public override void Write(ReadOnlySpan<byte> buffer) => response.WriteBytes(buffer);
        public override Task WriteAsync(byte[] buffer, int offset, int count, CancellationToken cancellationToken) => response.WriteBytesAsync(buffer.AsMemory(offset, count), cancellationToken).AsTask();
        public override ValueTask WriteAsync(ReadOnlyMemory<byte> buffer, CancellationToken cancellationToken = default) => response.WriteBytesAsync(buffer, cancellationToken);
        public override void Flush()
        {
            if (!response.bufferOutput && !response.IsEnded)
                response.NativeResponse.Body.Flush();
        }
        public override Task FlushAsync(CancellationToken cancellationToken)
        {
            return !response.bufferOutput && !response.IsEnded ? response.NativeResponse.Body.FlushAsync(cancellationToken) : Task.CompletedTask;
        }
        public override int Read(byte[] buffer, int offset, int count) => throw new NotSupportedException();
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
    }
}

public enum HttpCacheability
{
    NoCache,
    Private,
    Public
}

/// <summary>
/// Cache policy of a response, written to its Cache-Control and Last-Modified headers.
/// </summary>
public sealed class AhHttpCachePolicy
{
    private readonly AhHttpResponse response;
    private readonly List<string> extensions = [];
    private HttpCacheability? cacheability;

    internal AhHttpCachePolicy(AhHttpResponse response) => this.response = response;

    public void SetCacheability(HttpCacheability cacheability)
    {
        this.cacheability = cacheability;
        this.WriteCacheControl();
    }
    public void AppendCacheExtension(string extension)
    {
        this.extensions.Add(extension);
        this.WriteCacheControl();
    }
    public void SetLastModified(DateTime date)
    {
        this.response.NativeResponse.Headers.LastModified = date.ToUniversalTime().ToString("R");
    }

    private void WriteCacheControl()
    {
        var parts = new List<string>();
        if (this.cacheability.HasValue)
            parts.Add(this.cacheability.Value switch { HttpCacheability.NoCache => "no-cache", HttpCacheability.Private => "private", _ => "public" });

        parts.AddRange(this.extensions);
        this.response.NativeResponse.Headers.CacheControl = string.Join(", ", parts);
    }
}
