/*
 * Talks to a NuGet OData V2 feed over HTTP and turns its Atom XML responses into package objects.
 * Every relative request is prefixed with a base URL that is resolved lazily and resolved again
 * whenever credentials change. A request whose full URL exceeds 2000 characters is sent instead as
 * a single GET wrapped in an OData $batch POST, and the inner response body is unpacked from the
 * reply. Query results parse the first page eagerly. During enumeration they can follow "next"
 * links page by page, rejecting any link that leaves the feed's scheme and server. Each Atom entry
 * becomes a package built from its typed data-service properties plus a few Atom fields.
 */
using System;
using System.Collections.Frozen;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Globalization;
using System.Xml;
using System.Xml.Linq;
using Privobex.IO;

#nullable enable

namespace Privobex.ProGet.Feeds.NuGet.V2;

internal sealed partial class NuGetFeedClient
{
    /// <summary>
    /// Maps the OData type names found in m:type attributes to the CLR types that property values
    /// are converted to. Lookups are exact and case-sensitive, and names not listed keep the string
    /// type in ParseProperties.
    /// </summary>
    private static readonly FrozenDictionary<string, Type> EdmTypes = 
        new Dictionary<string, Type>()
        {
            ["Edm.Boolean"] = typeof(bool),
            ["Edm.Byte"] = typeof(byte),
            ["Edm.DateTime"] = typeof(DateTime),
            ["Edm.Decimal"] = typeof(decimal),
            ["Edm.Double"] = typeof(double),
            ["Edm.Single"] = typeof(float),
            ["Edm.Guid"] = typeof(Guid),
            ["Edm.Int16"] = typeof(short),
            ["Edm.Int32"] = typeof(int),
            ["Edm.Int64"] = typeof(long),
            ["Edm.SByte"] = typeof(sbyte),
            ["Edm.String"] = typeof(string),
            ["Edm.Time"] = typeof(TimeSpan),
            ["Edm.DateTimeOffset"] = typeof(DateTimeOffset)
        }.ToFrozenDictionary();
    private readonly string originalFeedUrl;

    /// <summary>
    /// Not readonly because the Credentials setter swaps in a fresh instance, discarding any cached
    /// base URL so it is resolved again with the new credentials.
    /// </summary>
    private LazyWithRetry<string> actualBaseUrl;
    private ICredentials? credentials;
    /// <summary>
    /// Fetches a URL as text. A caller can inject it; otherwise the instance's own HTTP
    /// implementation is used. It is used only for URLs short enough not to need batching.
    /// </summary>
    private readonly Func<string, Task<TextReader>> getResponseAsync;

    /// <summary>
    /// Converted to whole milliseconds for each web request, so the default of 30 seconds becomes
    /// 30000.
    /// </summary>
    public TimeSpan Timeout { get; set; } = new(0, 0, 30);

    public NuGetFeedClient(string feedUrl, Func<string, Task<TextReader>>? getResponseAsync = null)
    {
        // Null and empty URLs are both rejected with the same exception type.
        if (string.IsNullOrEmpty(feedUrl))
            throw new ArgumentNullException(nameof(feedUrl));
        this.originalFeedUrl = feedUrl;
        this.actualBaseUrl = new LazyWithRetry<string>(this.GetBaseUrlAsync);
        this.getResponseAsync = getResponseAsync ?? this.GetResponseAsync;
    }

    /// <summary>
    /// Blocks the calling thread until the base URL is resolved, and surfaces a failed resolution
    /// wrapped in an AggregateException.
    /// </summary>
    public string BaseUrl => this.actualBaseUrl.Task.Result;
    public Task<string> BaseUrlAsync => this.actualBaseUrl.Task;

    public ICredentials? Credentials
    {
        get => this.credentials;
        set
        {
            this.credentials = value;
            this.actualBaseUrl = new LazyWithRetry<string>(this.GetBaseUrlAsync);
        }
    }

    public bool UseLegacyVersioning { get; set; }

    public bool OmitInvalidVersions { get; set; }

    public Task<ISequenceSubset<NuGetPackageV2>> QueryAsync(NuGetQueryOptions options) => this.GetQueryResultsAsync("Packages", options);

    /// <summary>
    /// The OData function name and its named parameters go to the shared query routine. Strings are
    /// quoted through EscapeQuotedString, while booleans are sent as bare lowercase literals.
    /// </summary>
    public Task<ISequenceSubset<NuGetPackageV2>> SearchAsync(NuGetQueryOptions options, string? searchTerm, string? targetFramework, bool includePrerelease)
    {
        return this.GetQueryResultsAsync(
            "Search",
            options,
            Tuple.Create("searchTerm", EscapeQuotedString(searchTerm)),
            Tuple.Create("targetFramework", EscapeQuotedString(targetFramework)),
            Tuple.Create("includePrerelease", includePrerelease ? "true" : "false")
        );
    }

    /// <summary>
    /// All six parameters are always sent; a null string arrives at the feed as an empty quoted
    /// literal.
    /// </summary>
    public Task<ISequenceSubset<NuGetPackageV2>> GetUpdatesAsync(NuGetQueryOptions options, string? packageIds, string? versions, string? targetFrameworks, bool includePrerelease, bool includeAllVersions, string? versionConstraints)
    {
        return this.GetQueryResultsAsync(
            "GetUpdates",
            options,
            Tuple.Create("packageIds", EscapeQuotedString(packageIds)),
            Tuple.Create("versions", EscapeQuotedString(versions)),
            Tuple.Create("targetFrameworks", EscapeQuotedString(targetFrameworks)),
            Tuple.Create("includePrerelease", includePrerelease ? "true" : "false"),
            Tuple.Create("includeAllVersions", includeAllVersions ? "true" : "false"),
            Tuple.Create("versionConstraints", EscapeQuotedString(versionConstraints))
        );
    }

    public Task<ISequenceSubset<NuGetPackageV2>> FindPackagesByIdAsync(NuGetQueryOptions options, string id) => this.GetQueryResultsAsync("FindPackagesById", options, Tuple.Create("id", EscapeQuotedString(id)));

    /// <summary>
    /// Produces an OData string literal by wrapping the text in single quotes and doubling any
    /// embedded quote, so O'Brien becomes 'O''Brien' and null becomes ''.
    /// </summary>
    private static string EscapeQuotedString(string? s) => "'" + (s ?? string.Empty).Replace("'", "''") + "'";

    /// <summary>
    /// Builds a package from one Atom entry. Typed values come from the m:properties element, and
    /// Id, Authors, LastUpdated and DownloadUrl come from the Atom title, author name, updated
    /// element and content src.
    /// </summary>
    private static NuGetPackageV2 ReadPackage(XElement entry)
    {
        var properties = entry.Element(M("properties"));

        var authorNode = entry.Element(A("author"));
        // Falls back to "Unknown" both when the author element is missing and when it lacks a name
        // child.
        string author = "Unknown";
        if (authorNode != null)
            author = (string?)authorNode.Element(A("name")) ?? "Unknown";

        var packageId = (string?)entry.Element(A("title"));

        // Stays empty when there is no content element, but becomes null when the content element
        // has no src attribute.
        string? downloadUrl = "";

        var contentNode = entry.Element(A("content"));
        if (contentNode != null)
            downloadUrl = (string?)contentNode.Attribute("src");

        var entryProperties = new[]
        {
            new NuGetPackagePropertyInfo("Id", typeof(string), packageId),
            new NuGetPackagePropertyInfo("Authors", typeof(string), author),
            new NuGetPackagePropertyInfo("LastUpdated", typeof(DateTime), (DateTime)entry.Element(A("updated"))!),
            new NuGetPackagePropertyInfo("DownloadUrl", typeof(string), downloadUrl)
        };

        // Union keeps the first occurrence of each name, and property infos compare by name
        // ignoring case, so a data-service property wins over the Atom-derived one. For example,
        // if m:properties already holds "Id", the Atom title is dropped.
        return new NuGetPackageV2(ParseProperties(properties!).Union(entryProperties));
    }

    /// <summary>
    /// Default fetcher: a GET with gzip decompression and the configured timeout. Explicit
    /// credentials are sent up front with PreAuthenticate; without them the process's default
    /// credentials are used.
    /// </summary>
    private async Task<TextReader> GetResponseAsync(string url)
    {
        var request = WebRequest.CreateHttp(url);
        request.AutomaticDecompression = DecompressionMethods.GZip;
        request.Timeout = (int)this.Timeout.TotalMilliseconds;

        if (this.Credentials != null)
        {
            request.UseDefaultCredentials = false;
            request.Credentials = this.Credentials;
            request.PreAuthenticate = true;
        }
        else
        {
            request.UseDefaultCredentials = true;
        }

        var response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false);
        // The response is packed into the wrapping stream together with its body stream instead of
        // being disposed here, so whoever disposes the returned reader owns it.
        var stream = new Privobex.IO.DisposingStream(
            response.GetResponseStream(),
            response
        );

        return new StreamReader(stream, Privobex.PrivobexLib.UTF8Encoding);
    }

    /// <summary>
    /// Resolves the prefix for all relative requests. For one redirecting host the URL is actually
    /// requested, and the final response URI after redirects is used; any other URL is taken as
    /// given. Either way a trailing slash is ensured, so .../api/v2 becomes .../api/v2/ and
    /// relative paths can be appended directly.
    /// </summary>
    private async Task<string> GetBaseUrlAsync()
    {
        if (this.originalFeedUrl.IndexOf("go.microsoft.com", StringComparison.OrdinalIgnoreCase) >= 0)
        {
            WebResponse? response;

            var request = WebRequest.Create(this.originalFeedUrl);
            request.Timeout = (int)this.Timeout.TotalMilliseconds;
            request.UseDefaultCredentials = this.Credentials == null;
            if (this.Credentials != null)
            {
                request.Credentials = this.Credentials;
                request.PreAuthenticate = true;
            }

            // The response is disposed as soon as its URI is read, since only the resolved
            // location is needed, not the body.
            using (response = await request.GetResponseAsync().ConfigureAwait(false))
            {
                string url = response.ResponseUri.ToString();
                return url.EndsWith('/') ? url : url + "/";
            }
        }
        else
        {
            string url = this.originalFeedUrl;
            return url.EndsWith('/') ? url : url + "/";
        }
    }

    /// <summary>
    /// Awaits the base URL, so the first request triggers its resolution. A failed resolution
    /// propagates from here, and the next call tries again.
    /// </summary>
    private async Task<TextReader> PerformRequestAsync(string relativeUrl)
    {
        var feedUrl = await this.BaseUrlAsync.ConfigureAwait(false);
        var fullUrl = feedUrl + relativeUrl;

        var response = await this.PerformRequestWithAbsoluteUrlAsync(fullUrl).ConfigureAwait(false);
        return response;
    }

    /// <summary>
    /// Every failure leaves this method as a NuGetConnectorException carrying the requested URL,
    /// including the InvalidOperationExceptions raised while parsing a batch reply.
    /// </summary>
    private async Task<TextReader> PerformRequestWithAbsoluteUrlAsync(string fullUrl)
    {
        try
        {
            // A full absolute URL longer than 2000 characters is sent inside an OData $batch POST
            // rather than as a direct GET.
            if (fullUrl.Length > 2000)
            {
                // A new boundary is generated for each request and must match the one named in the
                // Content-Type header.
                var boundary = "batch_" + Guid.NewGuid().ToString();
                // The batch endpoint sits directly under the resolved base URL.
                var requestUri = this.BaseUrl + "$batch";

                var request = WebRequest.CreateHttp(requestUri);
                request.AutomaticDecompression = DecompressionMethods.GZip;
                request.Timeout = (int)this.Timeout.TotalMilliseconds;
                request.Method = "POST";
                request.ContentType = "multipart/mixed; boundary=" + boundary;
                request.Accept = "application/atom+xml,application/xml";
                if (this.Credentials != null)
                {
                    request.UseDefaultCredentials = false;
                    request.Credentials = this.Credentials;
                    request.PreAuthenticate = true;
                }
                else
                {
                    request.UseDefaultCredentials = true;
                }

                using (var requestStream = await request.GetRequestStreamAsync().ConfigureAwait(false))
                using (var requestWriter = new StreamWriter(requestStream, Privobex.PrivobexLib.UTF8Encoding))
                {
                    // The body is one multipart part holding a raw HTTP GET for the full URL,
                    // closed by the end boundary. The using blocks flush and close the request
                    // stream before the response is requested.
                    await requestWriter.WriteLineAsync("--" + boundary).ConfigureAwait(false);
                    await requestWriter.WriteLineAsync("Content-Type: application/http").ConfigureAwait(false);
                    await requestWriter.WriteLineAsync("Content-Transfer-Encoding: binary").ConfigureAwait(false);
                    await requestWriter.WriteLineAsync().ConfigureAwait(false);
                    await requestWriter.WriteLineAsync("GET " + fullUrl + " HTTP/1.1").ConfigureAwait(false);
                    await requestWriter.WriteLineAsync().ConfigureAwait(false);
                    await requestWriter.WriteLineAsync("--" + boundary + "--").ConfigureAwait(false);
                }

                using (var response = (HttpWebResponse)await request.GetResponseAsync().ConfigureAwait(false))
                {
                    // Reads the reply's own boundary from its Content-Type; for example
                    // "multipart/mixed; boundary=batchresponse_1" yields "batchresponse_1",
                    // because the capture stops at the next semicolon.
                    var m = BoundaryRegex().Match(response.ContentType);
                    if (!m.Success) throw new InvalidOperationException();

                    var responseBoundary = m.Groups[1].Value;

                    using (var responseStream = response.GetResponseStream())
                    using (var responseReader = new StreamReader(responseStream, Privobex.PrivobexLib.UTF8Encoding))
                    {
                        string? s;

                        s = await responseReader.ReadLineAsync().ConfigureAwait(false);
                        // The reply must open directly with its boundary line; anything else,
                        // including an empty stream, is rejected.
                        if (s != "--" + responseBoundary) throw new InvalidOperationException();

                        // Skips the part headers up to the blank line that separates them from the
                        // embedded HTTP response; running out of lines first is an error.
                        s = await responseReader.ReadLineAsync().ConfigureAwait(false);
                        while (s != string.Empty && s != null) s = await responseReader.ReadLineAsync().ConfigureAwait(false);
                        if (s == null) throw new InvalidOperationException();

                        s = await responseReader.ReadLineAsync().ConfigureAwait(false);
                        // Parses the embedded status line, so "HTTP/1.1 404 Not Found" gives 404
                        // and "Not Found", and the description may be absent. A null line here
                        // makes Match throw, and that exception is wrapped like the other
                        // failures.
                        m = HttpHeadingRegex().Match(s!);
                        if (!m.Success) throw new InvalidOperationException();

                        int statusCode = int.Parse(m.Groups[1].Value);
                        string statusDescription = m.Groups[2].Value;

                        // Skips the embedded response's headers up to the blank line before its
                        // body.
                        do { s = await responseReader.ReadLineAsync().ConfigureAwait(false); }
                        while (s != string.Empty && s != null);
                        if (s == null) throw new InvalidOperationException();

                        // Collects body lines until the closing boundary. The lines are rejoined
                        // with the writer's newline, so the original line endings are normalised.
                        var subwriter = new StringWriter();
                        var endBoundary = "--" + responseBoundary + "--";
                        s = await responseReader.ReadLineAsync().ConfigureAwait(false);
                        while (s != endBoundary && s != null)
                        {
                            subwriter.WriteLine(s);
                            s = await responseReader.ReadLineAsync().ConfigureAwait(false);
                        }

                        subwriter.Flush();
                        var subbuffer = subwriter.GetStringBuilder();
                        // A non-null line means the end boundary was reached; the two trimmed
                        // chars are the newline written after the last body line, as emitted by
                        // the writer's WriteLine. If the stream ended before the boundary, nothing
                        // is trimmed.
                        if (s != null && subbuffer.Length > 0) subbuffer.Length -= subwriter.NewLine.Length;

                        // Only a 2xx embedded status returns the body. Any other status puts its
                        // code and description into the exception message, and the general catch
                        // below then wraps that exception.
                        if (statusCode >= 200 && statusCode < 300)
                            return new StringBuilderReader(subbuffer);

                        throw new InvalidOperationException(statusCode + " " + statusDescription);
                    }
                }
            }
            else
            {
                return await this.getResponseAsync(fullUrl).ConfigureAwait(false);
            }
        }
        catch (WebException ex)
        {
            // A WebException is first offered to the deprecation check, which may throw its own
            // exception; otherwise it is wrapped. Exceptions thrown inside this catch are not
            // caught by the following one.
            NuGetV2ConnectorApiDeprecatedException.ThrowIfApplicable(fullUrl, ex);
            throw new NuGetConnectorException(fullUrl, ex);
        }
        catch (Exception ex)
        {
            throw new NuGetConnectorException(fullUrl, ex);
        }
    }

    /// <summary>
    /// Serves the batch body straight from the buffer through a moving cursor. TextReader's
    /// inherited members, such as ReadLine, build on these overrides.
    /// </summary>
    private sealed class StringBuilderReader(System.Text.StringBuilder sb) : TextReader
    {
        private readonly System.Text.StringBuilder sb = sb;
        private int pos;

        public override int Read(char[] buffer, int index, int count)
        {
            // Returns 0 once the cursor reaches the end, which TextReader callers treat as end of
            // input.
            var len = Math.Min(count, this.sb.Length - this.pos);
            if (len > 0)
            {
                this.sb.CopyTo(this.pos, buffer, index, len);
                this.pos += len;
            }
            return len;
        }
        public override int Peek()
        {
            if (this.pos < this.sb.Length)
                return this.sb[this.pos];
            else
                return -1;
        }
        public override int Read()
        {
            if (this.pos < this.sb.Length)
                return this.sb[this.pos++];
            else
                return -1;
        }
        public override string ReadToEnd()
        {
            // Returns only the unread remainder and moves the cursor to the end, so later reads
            // return -1 or 0.
            var s = this.sb.ToString(this.pos, this.sb.Length - this.pos);
            this.pos = this.sb.Length;
            return s;
        }
    }
    /// <summary>
    /// Query result sequence. The first page is parsed at construction, and each enumeration starts
    /// again from that page. When following is enabled, it fetches later pages as it goes.
    /// </summary>
    private sealed class QueryResults : ISequenceSubset<NuGetPackageV2>
    {
        private readonly XDocument initialResults;
        private readonly NuGetFeedClient feed;
        private readonly bool followNext;

        public int? TotalCount { get; }

        public QueryResults(TextReader reader, NuGetFeedClient feed, bool followNext)
        {
            this.initialResults = XDocument.Load(reader);
#pragma warning disable CS8629
            // TotalCount is null when the document has no m:count element.
            this.TotalCount = (int?)this.initialResults.Root!.Element(M("count"));
#pragma warning restore CS8629
            this.feed = feed;
            this.followNext = followNext;
        }

        public IEnumerator<NuGetPackageV2> GetEnumerator()
        {
            var results = this.initialResults.Descendants(A("entry")).Select(NuGetFeedClient.ReadPackage);
            // The setting is read at enumeration time, so changing it on the client affects later
            // enumerations.
            if (this.feed.OmitInvalidVersions)
            {
                results = results.Where(p => p.Version.ParsedVersion is not InvalidNuGetVersion);
            }

            foreach (var result in results)
            {
                yield return result;
            }

            if (this.followNext)
            {
                // Resolved once per enumeration and used to validate every next link.
                var baseUrl = this.feed.BaseUrl;
                var nextUrl = GetNextUrl(this.initialResults, baseUrl);
                while (nextUrl != null)
                {
                    XDocument xdoc;
                    // Each further page is fetched synchronously, blocking the enumerating thread.
                    // It goes through the same long-URL batching and exception wrapping as other
                    // requests.
                    using (var reader = this.feed.PerformRequestWithAbsoluteUrlAsync(nextUrl).GetAwaiter().GetResult())
                        xdoc = XDocument.Load(reader);

                    results = xdoc.Descendants(A("entry")).Select(NuGetFeedClient.ReadPackage);
                    if (this.feed.OmitInvalidVersions)
                    {
                        results = results.Where(p => p.Version.ParsedVersion is not InvalidNuGetVersion);
                    }

                    foreach (var result in results)
                    {
                        yield return result;
                    }

                    nextUrl = GetNextUrl(xdoc, baseUrl);
                }
            }
        }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => this.GetEnumerator();

        /// <summary>
        /// Finds the root's direct link child whose rel is exactly "next" and resolves its href
        /// against the base URL, so "Packages?$skip=100" under .../api/v2/ becomes
        /// .../api/v2/Packages?$skip=100. A missing link or a blank href returns null, which ends
        /// pagination.
        /// </summary>
        private static string? GetNextUrl(XDocument xdoc, string baseUrl)
        {
            var root = xdoc.Root!;

            var linkNode = root.Elements(A("link")).FirstOrDefault(e => (string?)e.Attribute("rel") == "next");
            if (linkNode != null)
            {
                var url = (string?)linkNode.Attribute("href");
                if (!string.IsNullOrWhiteSpace(url))
                {
                    var baseUri = new Uri(baseUrl);
                    // Scheme, host and port must match the base URL, compared case-insensitively.
                    // A link to another server, or one that cannot be parsed, throws instead of
                    // being followed.
                    if (!Uri.TryCreate(baseUri, url, out var nextUri)
                        || Uri.Compare(baseUri, nextUri, UriComponents.SchemeAndServer, UriFormat.SafeUnescaped, StringComparison.OrdinalIgnoreCase) != 0)
                    {
                        throw new InvalidOperationException("The feed returned a next page link that is not on " + baseUri.GetLeftPart(UriPartial.Authority) + ".");
                    }

                    return nextUri.AbsoluteUri;
                }
            }

            return null;
        }
    }
    /// <summary>
    /// Result for queries that ask only for a count: it reports the count and enumerates nothing.
    /// </summary>
    private sealed class CountOnlyResults : ISequenceSubset<NuGetPackageV2>
    {
        internal CountOnlyResults(int count)
        {
            this.TotalCount = count;
        }
        public int? TotalCount { get; }

        public IEnumerator<NuGetPackageV2> GetEnumerator() => Enumerable.Empty<NuGetPackageV2>().GetEnumerator();
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => this.GetEnumerator();
    }

    /// <summary>
    /// Caches an asynchronously produced value only after the factory succeeds. A failed call
    /// stores nothing, so the next access runs the factory again.
    /// </summary>
    private sealed class LazyWithRetry<T>(Func<Task<T>> valueFactory)
    {
        private readonly object syncLock = new();
        private readonly Func<Task<T>> valueFactory = valueFactory;

        private T? value;
        private bool hasValue;

        public Task<T> Task => GetTask();

        private async Task<T> GetTask()
        {
            lock (syncLock)
            {
                if (this.hasValue)
                    return this.value!;
            }

            // The factory runs outside the lock, so callers arriving before the first completion
            // each start their own call, and the last one to finish sets the stored value.
            var v = await this.valueFactory().ConfigureAwait(false);

            lock (syncLock)
            {
                this.value = v;
                this.hasValue = true;
            }

            return v;
        }
    }

    private static class XmlSchemas
    {
        public const string Atom = "http://www.w3.org/2005/Atom";
        public const string DataServices = "http://schemas.microsoft.com/ado/2007/08/dataservices";
        public const string DataServicesMetadata = "http://schemas.microsoft.com/ado/2007/08/dataservices/metadata";
        public const string DataServicesScheme = "http://schemas.microsoft.com/ado/2007/08/dataservices/scheme";
    }

    /// <summary>
    /// Builds a name in the Atom namespace, used for entries, links and entry fields.
    /// </summary>
    private static XName A(string name) => XName.Get(name, XmlSchemas.Atom);

    /// <summary>
    /// Builds a name in the data-service metadata namespace, used for properties, count, type and
    /// null.
    /// </summary>
    private static XName M(string name) => XName.Get(name, XmlSchemas.DataServicesMetadata);

    /// <summary>
    /// Lazily turns each child of m:properties into a property info named by the element's local
    /// name.
    /// </summary>
    private static IEnumerable<NuGetPackagePropertyInfo> ParseProperties(XElement properties)
    {
        foreach (var property in properties.Elements())
        {
            // Version is always parsed into a version object whose runtime type becomes the
            // property type; any m:type attribute is ignored.
            if (property.Name.LocalName == "Version")
            {
                var version = PackageVersion<NuGetVersion>.Parse(property.Value, null);
                yield return new NuGetPackagePropertyInfo("Version", version);
                continue;
            }

            // default to string is type is not specified
            var type = typeof(string);
            var typeAttribute = (string?)property.Attribute(M("type"));

            // Unknown type names keep the string default.
            if (!string.IsNullOrEmpty(typeAttribute) && EdmTypes.TryGetValue(typeAttribute, out var mapped))
                type = mapped;

            // Only the presence of m:null is checked, not its value; such properties carry a null
            // value with their declared type.
            if (property.Attribute(M("null")) != null)
                yield return new NuGetPackagePropertyInfo(property.Name.LocalName, type, null);
            else
                yield return new NuGetPackagePropertyInfo(property.Name.LocalName, type, ConvertValue(property.Value, type));
        }
    }

    /// <summary>
    /// Guid, TimeSpan and DateTimeOffset are handled first because ChangeType needs IConvertible,
    /// which they lack. Parsing uses the invariant culture, so "3.5" typed Edm.Double yields 3.5
    /// whatever the current culture, and XmlConvert reads ISO 8601 durations such as "PT1H30M" as
    /// 90 minutes. Malformed text throws and is not caught here.
    /// </summary>
    private static object ConvertValue(string value, Type type)
    {
        if (type == typeof(Guid))
            return Guid.Parse(value);
        if (type == typeof(TimeSpan))
            return XmlConvert.ToTimeSpan(value);
        if (type == typeof(DateTimeOffset))
            return DateTimeOffset.Parse(value, CultureInfo.InvariantCulture);
        return Convert.ChangeType(value, type, CultureInfo.InvariantCulture);
    }

    [GeneratedRegex(@"\bboundary=(?<1>[^;]+)", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase)]
    private static partial Regex BoundaryRegex();

    [GeneratedRegex(@"^HTTP/1\.1 (?<1>[0-9]+)( (?<2>.*))?$", RegexOptions.Compiled | RegexOptions.ExplicitCapture)]
    private static partial Regex HttpHeadingRegex();
}
