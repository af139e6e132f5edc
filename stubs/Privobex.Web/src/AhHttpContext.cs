// Stand-in for the maker's web framework: the request context handed to modules and handlers,
// wrapping ASP.NET Core's HttpContext.
using System.IO.Compression;
using System.Security.Principal;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Caching.Memory;

namespace Privobex.Web;

public sealed class AhHttpContext
{
    private static readonly AsyncLocal<AhHttpContext?> current = new();

    static AhHttpContext() => SDK.RequestBaseUrl = () => current.Value is { } c ? c.Request.Url.GetLeftPart(UriPartial.Authority) + c.NativeContext.Request.PathBase + "/" : null;

    public AhHttpContext(HttpContext nativeContext, AhHttpApplication? application = null)
    {
        this.NativeContext = nativeContext;
        this.Request = new AhHttpRequest(this);
        this.Response = new AhHttpResponse(this);
        this.Server = new AhHttpServerUtility(this);
        this.ApplicationInstance = application ?? new AhHttpApplication(this);
    }

    /// <summary>
    /// The context of the request the calling code runs for, or null outside a request.
    /// </summary>
    public static AhHttpContext? Current
    {
        get => current.Value;
        internal set => current.Value = value;
    }

    public HttpContext NativeContext { get; }
    /// <summary>
    /// The application-wide cache, shared by all requests.
    /// </summary>
    public AhHttpCache Cache => AhHttpCache.Instance;
    public AhHttpRequest Request { get; }
    public AhHttpResponse Response { get; }
    public AhHttpServerUtility Server { get; }
    public AhHttpApplication ApplicationInstance { get; }
    public IDictionary<object, object?> Items => this.NativeContext.Items;
    public IPrincipal? User { get; set; }
    public IHttpAsyncHandler? Handler { get; set; }
    public Exception? Error { get; internal set; }
    public CancellationToken CancellationToken => this.NativeContext.RequestAborted;

    /// <summary>
    /// The response body, compressed with gzip or Brotli when the client accepts it (the
    /// Content-Encoding header is set to match). Dispose it to finish the compressed data.
    /// </summary>
    public Stream GetOutputStreamWithCompression()
    {
        var modes = this.Request.GetSupportedCompressionModes();
        this.Response.AppendHeader("Vary", "Accept-Encoding");
        if (modes.HasFlag(ContentCompression.Gzip))
        {
            this.Response.AppendHeader("Content-Encoding", "gzip");
            return new GZipStream(this.Response.OutputStream, CompressionLevel.Fastest, true);
        }
        if (modes.HasFlag(ContentCompression.Brotli))
        {
            this.Response.AppendHeader("Content-Encoding", "br");
            return new BrotliStream(this.Response.OutputStream, CompressionLevel.Fastest, true);
        }

        return this.Response.OutputStream;
    }

    /// <summary>
    /// Sends Last-Modified (and the ETag, if given) for content last changed at
    /// <paramref name="lastModified"/>. Returns true, having answered 304 Not Modified, when the
    /// client's If-None-Match (or, without an ETag, If-Modified-Since) shows its copy is current;
    /// the caller then sends no body.
    /// </summary>
    public bool EnableCaching(DateTime lastModified, string? etag = null)
    {
        var modified = DateTimeOffset.FromUnixTimeSeconds(new DateTimeOffset(lastModified.ToUniversalTime()).ToUnixTimeSeconds());
        var headers = this.NativeContext.Response.Headers;
        headers.LastModified = modified.ToString("R");
        if (etag != null)
            headers.ETag = "\"" + etag + "\"";

        var request = this.NativeContext.Request.GetTypedHeaders();
        bool current = etag != null && request.IfNoneMatch.Count > 0
            ? request.IfNoneMatch.Any(t => t.Tag.Value == "\"" + etag + "\"" || t.Tag.Value == "*")
            : request.IfModifiedSince >= modified;

        if (current)
            this.Response.StatusCode = 304;

        return current;
    }
}

/// <summary>
/// Server helpers of a request: error clearing and path mapping.
/// </summary>
public sealed class AhHttpServerUtility
{
    private readonly AhHttpContext context;

    internal AhHttpServerUtility(AhHttpContext context) => this.context = context;

    /// <summary>
    /// Marks the current error as handled, so the pipeline sends no error response of its own.
    /// </summary>
    public void ClearError() => this.context.Error = null;

    /// <summary>
    /// Maps a virtual path ("/x/y") to a file path under the application's base directory.
    /// </summary>
    public string MapPath(string virtualPath)
    {
        var relative = virtualPath.TrimStart('~').TrimStart('/', '\\').Replace('/', Path.DirectorySeparatorChar);
        return Path.Combine(AppContext.BaseDirectory, relative);
    }
}

/// <summary>
/// An in-memory cache shared by all requests of the process.
/// </summary>
public sealed class AhHttpCache : IEnumerable<KeyValuePair<string, object>>
{
    internal static readonly AhHttpCache Instance = new();
    private readonly MemoryCache cache = new(new MemoryCacheOptions());

    private AhHttpCache()
    {
    }

    public object? this[string key] => this.cache.Get(key);
    public object? Get(string key, string? regionName = null) => this.cache.Get(key);

    /// <summary>
    /// Stores <paramref name="value"/> under <paramref name="key"/> until
    /// <paramref name="absoluteExpiration"/>. The cache has no regions: callers pass none.
    /// </summary>
    public void Add(string key, object value, DateTime absoluteExpiration, string? regionName = null) => this.cache.Set(key, value, new DateTimeOffset(absoluteExpiration.ToUniversalTime()));
    public void Remove(string key, string? regionName = null) => this.cache.Remove(key);

    /// <summary>
    /// The entries stored now (those that expired meanwhile are left out).
    /// </summary>
    public IEnumerator<KeyValuePair<string, object>> GetEnumerator()
    {
        foreach (var key in this.cache.Keys.OfType<string>().ToList())
        {
            if (this.cache.TryGetValue(key, out var value) && value is not null)
                yield return new(key, value);
        }
    }
    System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => this.GetEnumerator();
}
