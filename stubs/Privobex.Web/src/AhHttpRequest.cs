// Stand-in for the maker's web framework: the request of an AhHttpContext, wrapping ASP.NET Core's
// HttpRequest with the members the web application reads.
using System.Collections.Specialized;
using System.Net;
using System.Text;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.WebUtilities;
using Microsoft.Net.Http.Headers;

namespace Privobex.Web;

public sealed class AhHttpRequest
{
    private readonly AhHttpContext context;
    private NameValueCollection? queryString;
    private NameValueCollection? form;
    private NameValueCollection? headers;
    private AhHttpFileCollection? files;
    private AhHttpCookieCollection? cookies;
    private bool bodyBuffered;

    internal AhHttpRequest(AhHttpContext context) => this.context = context;

    public HttpRequest NativeRequest => this.context.NativeContext.Request;

    public Uri Url => new(this.NativeRequest.GetEncodedUrl());
    /// <summary>
    /// The path and query string as the client sent them.
    /// </summary>
    public string RawUrl => this.NativeRequest.PathBase + this.NativeRequest.Path + this.NativeRequest.QueryString;
    public string Path => this.NativeRequest.Path.Value ?? "/";
    public string HttpMethod => this.NativeRequest.Method;
    public string? UserAgent => this.Headers["User-Agent"];
    public string UserHostAddress => this.context.NativeContext.Connection.RemoteIpAddress?.ToString() ?? string.Empty;
    public Uri? UrlReferrer => Uri.TryCreate(this.Headers["Referer"], UriKind.Absolute, out var uri) ? uri : null;
    public string? ContentType => this.NativeRequest.ContentType;
    public long? ContentLength => this.NativeRequest.ContentLength;
    public Encoding ContentEncoding => MediaTypeHeaderValue.TryParse(this.NativeRequest.ContentType, out var type) && type.Encoding != null ? type.Encoding : Encoding.UTF8;
    /// <summary>
    /// The request body, buffered so that it can be rewound (Position = 0) and read again. As in the
    /// classic request, the whole body is read in at first use, so its Length is known and seeks
    /// (a tar reader's) land in it.
    /// </summary>
    public Stream InputStream
    {
        get
        {
            this.NativeRequest.EnableBuffering();
            if (!this.bodyBuffered)
            {
                var position = this.NativeRequest.Body.Position;
                this.NativeRequest.Body.DrainAsync(CancellationToken.None).GetAwaiter().GetResult();
                this.NativeRequest.Body.Position = position;
                this.bodyBuffered = true;
            }
            return this.NativeRequest.Body;
        }
    }
    public Stream GetBufferlessInputStream() => this.NativeRequest.Body;

    /// <summary>
    /// True when the client connects from this machine.
    /// </summary>
    public bool IsLocal
    {
        get
        {
            var connection = this.context.NativeContext.Connection;
            var remote = connection.RemoteIpAddress;
            return remote == null || IPAddress.IsLoopback(remote) || remote.Equals(connection.LocalIpAddress);
        }
    }

    public NameValueCollection QueryString => this.queryString ??= ToCollection(this.NativeRequest.Query);

    /// <summary>
    /// A value by name from the query string, else the posted form, else the cookies.
    /// </summary>
    public string? this[string key] => this.QueryString[key] ?? this.Form[key] ?? this.Cookies[key]?.Value;
    public NameValueCollection Headers => this.headers ??= ToCollection(this.NativeRequest.Headers);

    /// <summary>
    /// Posted form fields; empty unless the body is a form. The body is buffered while reading, so
    /// InputStream still reads it from the start afterwards.
    /// </summary>
    public NameValueCollection Form
    {
        get
        {
            if (this.form == null)
            {
                if (this.NativeRequest.HasFormContentType)
                {
                    this.NativeRequest.EnableBuffering();
                    var nativeForm = this.NativeRequest.ReadFormAsync().GetAwaiter().GetResult();
                    this.NativeRequest.Body.Position = 0;
                    this.form = ToCollection(nativeForm);
                    this.files = new AhHttpFileCollection(nativeForm.Files);
                }
                else
                {
                    this.form = [];
                }
            }

            return this.form;
        }
    }

    public AhHttpFileCollection Files
    {
        get
        {
            _ = this.Form;
            return this.files ??= new AhHttpFileCollection(null);
        }
    }

    public AhHttpCookieCollection Cookies => this.cookies ??= new AhHttpCookieCollection(this.NativeRequest.Cookies.Select(c => new AhHttpCookie(c.Key, c.Value)));

    /// <summary>
    /// Server variables; LOGON_USER holds the user name integrated authentication established.
    /// </summary>
    public NameValueCollection ServerVariables => new()
    {
        ["LOGON_USER"] = this.context.Items.TryGetValue("ORIGINAL_LOGON_USER", out var user) ? user?.ToString() : null
    };

    /// <summary>
    /// The compression methods the client accepts, from its Accept-Encoding header.
    /// </summary>
    public ContentCompression GetSupportedCompressionModes()
    {
        var result = ContentCompression.None;
        foreach (var value in this.NativeRequest.Headers.AcceptEncoding)
        {
            foreach (var encoding in (value ?? string.Empty).Split(','))
            {
                var name = encoding.Split(';')[0].Trim();
                if (name.Equals("gzip", StringComparison.OrdinalIgnoreCase))
                    result |= ContentCompression.Gzip;
                else if (name.Equals("deflate", StringComparison.OrdinalIgnoreCase))
                    result |= ContentCompression.Deflate;
                else if (name.Equals("br", StringComparison.OrdinalIgnoreCase))
                    result |= ContentCompression.Brotli;
            }
        }

        return result;
    }

    private static NameValueCollection ToCollection(IEnumerable<KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>> values)
    {
        var collection = new NameValueCollection(StringComparer.OrdinalIgnoreCase);
        foreach (var pair in values)
        {
            foreach (var value in pair.Value)
                collection.Add(pair.Key, value);
        }

        return collection;
    }
}

[Flags]
public enum ContentCompression
{
    None = 0,
    Gzip = 1,
    Deflate = 2,
    Brotli = 4
}

/// <summary>
/// A file posted in a multipart form.
/// </summary>
public sealed class AhHttpPostedFile
{
    private readonly IFormFile file;

    internal AhHttpPostedFile(IFormFile file) => this.file = file;

    public Stream InputStream => this.file.OpenReadStream();
    /// <summary>
    /// The file name the browser sent (it may include a client path).
    /// </summary>
    public string FileName => this.file.FileName;
}

public sealed class AhHttpFileCollection
{
    private readonly List<AhHttpPostedFile> files;

    internal AhHttpFileCollection(IFormFileCollection? files) => this.files = files?.Select(f => new AhHttpPostedFile(f)).ToList() ?? [];

    public int Count => this.files.Count;
    public AhHttpPostedFile this[int index] => this.files[index];
}
