/*
 * Serves NuGet OData (v2) requests under /nuget/<feed>/, including $metadata, $count, $batch and
 * the Packages, Search, FindPackagesById and GetUpdates methods. ProcessRequestAsync may consult a
 * per-user, per-URL output cache, then ProcessRequestInternalAsync wraps the HttpContext in an
 * ODataResponseContext and splits a $batch body into one virtual sub-request per part.
 * ProcessVirtualRequestAsync parses the URL, checks the feed view privilege, runs the query
 * through ODataQueryHandler and writes the results with a JSON or Atom formatter, piping them
 * through any OData feed adapters first. Output written through an ODataResponseContext stays
 * buffered until Complete sends it. Complete is also where a 200 reply with no added headers fills
 * the cache placeholder that concurrent requests for the same key are waiting on.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.ComponentModel;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using System.Web.Caching;
using System.Xml;
using System.Xml.Linq;
using Privobex;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Extensibility.Adapters;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Feeds.NuGet.OData;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.NuGet
{
    internal static class ODataHandler
    {
        /// <summary>
        /// XML namespaces of the EDM schema, the EDMX wrapper and the data-services metadata
        /// attributes, used when building the $metadata document.
        /// </summary>
        private static readonly XNamespace EdmNamespace = XNamespace.Get("http://schemas.microsoft.com/ado/2006/04/edm");
        private static readonly XNamespace EdmxNamespace = XNamespace.Get("http://schemas.microsoft.com/ado/2007/06/edmx");
        private static readonly XNamespace DataServicesMetadataNamespace = XNamespace.Get("http://schemas.microsoft.com/ado/2007/08/dataservices/metadata");

        /// <summary>
        /// Example: /nuget/Main/Packages(Id='A',Version='1.0')/Description gives group 1 Main,
        /// group 2 Packages, group 3 "(" and group 4 Description. Group 2 takes letters only, and
        /// group 3 may match the empty string when no parenthesis follows.
        /// </summary>
        private static readonly LazyRegex UrlRegex = new LazyRegex(@"^/nuget/(?<1>[^/]+)(/(?<2>[a-zA-Z]*)(?<3>\(?)[^/]*(/(?<4>.+))?)?", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase);
        /// <summary>
        /// Takes the boundary value up to the next ';', e.g. multipart/mixed; boundary=batch_x
        /// yields batch_x.
        /// </summary>
        private static readonly LazyRegex BoundaryRegex = new LazyRegex(@"\bboundary=(?<1>[^;]+)", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase);
        /// <summary>
        /// Matches one "Name: value" header line; the value may be empty.
        /// </summary>
        private static readonly LazyRegex HeaderRegex = new LazyRegex(@"^(?<1>[^:]+):\s*(?<2>.*)$", RegexOptions.Compiled | RegexOptions.ExplicitCapture);
        /// <summary>
        /// Accepts only GET with HTTP/1.1; group 1 is the request URL.
        /// </summary>
        private static readonly LazyRegex HttpUrlRegex = new LazyRegex(@"^GET\s+(?<1>.+)\sHTTP/1\.1$", RegexOptions.Compiled | RegexOptions.CultureInvariant | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase);

        /// <summary>
        /// Neither document depends on feed or user, so each is built on first use and the same
        /// bytes serve every feed's root and $metadata requests.
        /// </summary>
        private static readonly Lazy<byte[]> RootMetadata = new Lazy<byte[]>(GetMetadata);
        private static readonly Lazy<byte[]> FeedRoot = new Lazy<byte[]>(GetFeedRoot);

        /// <summary>
        /// Guards the lookup-and-insert of cache placeholders so exactly one of several concurrent
        /// misses for a key creates the placeholder.
        /// </summary>
        private static readonly object CacheLock = new object();
        /// <summary>
        /// Matches only a final _= parameter, so ...?a=1&amp;_=42 gets the same key as ...?a=1,
        /// while an _= in the middle of the query stays part of the key.
        /// </summary>
        private static readonly Regex CacheKeyRegex = new Regex(@"[&?]_=[^&]+$", RegexOptions.Compiled);


        /// <summary>
        /// Entry point for each request. With caching on, the first request for a key stores an
        /// unfinished CachedResponse and runs normally; concurrent requests for that key await its
        /// task, replaying the stored bytes if it ends true and running the request themselves if
        /// it ends false. Exceptions become plain-text error replies here, outside the context
        /// buffering.
        /// </summary>
        public static async Task ProcessRequestAsync(HttpContext context)
        {
            CachedResponse addedCached = null;

            try
            {
                // Cache period in seconds; zero or less skips the cache and every request goes
                // straight to ProcessRequestInternalAsync.
                var pd = ProGetConfig.Web.ODataOutputCachePeriod;
                if (pd > 0)
                {
                    
                    CachedResponse cached;

                    lock (CacheLock)
                    {
                        var cacheKey = GetCacheKey(context.Request.RawUrl);
                        cached = context.Cache.Get(cacheKey) as CachedResponse;
                        if (cached == null)
                        {
                            // use a placeholder
                            addedCached = new CachedResponse();
                            // The entry expires pd seconds after insertion whether or not it is
                            // used, e.g. 60 gives a one-minute window. On removal for any reason,
                            // HandleCacheItemRemoved releases still-waiting requests with false.
                            context.Cache.Add(
                                cacheKey,
                                addedCached,
                                null,
                                DateTime.UtcNow.AddSeconds(pd),
                                Cache.NoSlidingExpiration,
                                CacheItemPriority.Normal,
                                CachedResponse.HandleCacheItemRemoved
                            );
                        }
                    }

                    if (cached != null)
                    {
                        // Suspends until the producing request fills its placeholder or gives up.
                        // A placeholder that ended false stays cached until it expires, so later
                        // requests for that key take the uncached path below without adding a new
                        // placeholder.
                        var cacheHit = await cached.Task;
                        if (cacheHit)
                        {
                            await cached.WriteResponseAsync(context.Response);
                            return;
                        }
                    }
                }

                // Reached on a cache miss, on a false placeholder, or with caching off; on success
                // WrappedResponse.Complete fills whatever placeholder is stored under this
                // request's key.
                await ProcessRequestInternalAsync(context);
            }
            catch (HttpException ex)
            {
                // HttpException carries its own status code; the message doubles as the status
                // description after WUtil sanitizes it.
                WriteError(context, ex.GetHttpCode(), ex.Message);
            }
            catch (HandlerException handlerEx)
            {
                WriteError(context, (int)handlerEx.StatusCode, handlerEx.Message);
            }
            catch (ThreadAbortException)
            {
                // Rethrown unchanged so an ASP.NET thread abort is not turned into a 500 error
                // body.
                throw;
            }
            catch (Exception ex)
            {
                // The full exception text, stack trace included, is sent only when DebugLevel is
                // above zero; otherwise just the message.
                string detail = ProGetConfig.Web.DebugLevel > 0 ? ex.ToString() : ex.Message;
                WriteError(context, 500, ex.Message, detail);
            }
            finally
            {
                // Runs on every exit path: if this request created the placeholder but never
                // stored data (error, non-200 status, added headers), waiters are released with
                // false. TrySetResult leaves an earlier true result in place.
                addedCached?.EnsureTaskComplete();
            }
        }

        /// <summary>
        /// Keys the output cache by user name, gzip preference and URL, so different users get
        /// different keys and gzip bytes are stored apart from plain ones.
        /// </summary>
        private static string GetCacheKey(string url)
        {
            var userName = WebUserContext.UserInfo?.Name ?? string.Empty;
            // Gzip and plain replies are stored under separate keys.
            var gzipPrefix = (HttpContext.Current?.Request.Headers["Accept-Encoding"] ?? string.Empty).IndexOf("gzip", StringComparison.OrdinalIgnoreCase) >= 0 ? "gz_" : string.Empty;
            // The length prefix keeps names that contain ':' unambiguous. Example: user bob, gzip
            // accepted, URL /nuget/Main/Packages?$top=5&_=42 gives
            // odata_gz_3:bob:/nuget/Main/Packages?$top=5; an anonymous user gives 0:: after the
            // prefix.
            return "odata_" + gzipPrefix + userName.Length.ToString() + ":" + userName + ":" + CacheKeyRegex.Replace(url, string.Empty);
        }

        /// <summary>
        /// Wraps the live HttpContext in a buffering WrappedResponse. A path ending in $batch is
        /// read as a multipart/mixed batch of GET requests, each run as a virtual request whose
        /// reply becomes one part of the multipart response.
        /// </summary>
        private static async Task ProcessRequestInternalAsync(HttpContext context)
        {
            var odataContext = ODataResponseContext.FromContext(context);

            if (odataContext.AbsolutePath.EndsWith("$batch", StringComparison.OrdinalIgnoreCase))
            {
                // The body is read line by line; each part's embedded request line and headers are
                // consumed here, so ProcessVirtualRequestAsync never touches the input stream.
                var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);

                var boundaryMatch = BoundaryRegex.Match(context.Request.ContentType);
                if (!boundaryMatch.Success)
                {
                    WriteError(odataContext, 400, "Batch request is missing boundary identifier.");
                    return;
                }

                string boundary = boundaryMatch.Groups[1].Value;
                // The response uses its own fresh boundary rather than the request's, and every
                // part written by BatchedResponse.Complete is delimited with it.
                string responseBoundary = "batchresponse_" + Guid.NewGuid().ToString();

                context.Response.ContentType = "multipart/mixed; boundary=" + responseBoundary;

                // Each iteration expects a delimiter line: --boundary opens another part,
                // --boundary-- ends the batch, and anything else, end of stream (null) included,
                // rejects the batch with 400.
                while (true)
                {
                    var line = reader.ReadLine();
                    if (line == "--" + boundary)
                    {
                        // continue
                    }
                    else if (line == "--" + boundary + "--")
                    {
                        // end of the batch
                        break;
                    }
                    else
                    {
                        // WriteError clears the buffered output, so parts already answered are
                        // discarded together with the multipart body.
                        WriteError(odataContext, 400, "Batch request does not begin with boundary.");
                        return;
                    }

                    // start the payload
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    // Part headers run to the first empty line; names match case-insensitively and
                    // a repeated name keeps its last value.
                    line = reader.ReadLine();
                    while (!string.IsNullOrEmpty(line))
                    {
                        var headerMatch = HeaderRegex.Match(line);
                        if (!headerMatch.Success)
                        {
                            WriteError(odataContext, 400, "Batch request has invalid HTTP header.");
                            return;
                        }

                        headers[headerMatch.Groups[1].Value] = headerMatch.Groups[2].Value;

                        line = reader.ReadLine();
                    }

                    // Only application/http parts with binary transfer encoding are accepted; a
                    // missing header compares as null and fails.
                    if (!string.Equals(headers.GetValueOrDefault("Content-Type"), "application/http", StringComparison.OrdinalIgnoreCase))
                    {
                        WriteError(odataContext, 400, "Batch requests must have application/http Content-Type.");
                        return;
                    }

                    if (!string.Equals(headers.GetValueOrDefault("Content-Transfer-Encoding"), "binary", StringComparison.OrdinalIgnoreCase))
                    {
                        WriteError(odataContext, 400, "Batch requests must have binary Content-Transfer-Encoding.");
                        return;
                    }

                    // The first line of the embedded request must be GET <url> HTTP/1.1; other
                    // verbs are rejected.
                    line = reader.ReadLine();
                    var httpMatch = HttpUrlRegex.Match(line);
                    if (!httpMatch.Success)
                    {
                        WriteError(odataContext, 400, "Expected standard HTTP GET request.");
                        return;
                    }

                    // Headers of the embedded request are read and discarded up to the blank line,
                    // so nothing in them, such as Accept or Authorization, reaches the
                    // sub-request.
                    line = reader.ReadLine();
                    while (!string.IsNullOrEmpty(line))
                    {
                        line = reader.ReadLine();
                    }

                    // The captured URL goes through new Uri(string), which needs an absolute URL;
                    // a relative one throws UriFormatException and ends as a 500 from
                    // ProcessRequestAsync.
                    var batchContext = ODataResponseContext.ForBatch(odataContext, httpMatch.Groups[1].Value, responseBoundary);
                    await ProcessVirtualRequestAsync(batchContext);
                    // Appends this sub-request's status, headers and body as one part of the outer
                    // response even when it ended in an error, so a failing part does not stop the
                    // batch.
                    batchContext.Complete();
                }

                // Closing delimiter after the last part; the line break before it belongs to the
                // delimiter, not to the final part's body.
                var writer = odataContext.Output;
                writer.WriteLine();
                writer.WriteLine("--" + responseBoundary + "--");
            }
            else
            {
                await ProcessVirtualRequestAsync(odataContext);
            }

            // Sends the buffered body and may fill the cache placeholder; reached after a single
            // request, whether it succeeded or wrote an error, and after a batch that reached its
            // closing delimiter.
            odataContext.Complete();
        }

        /// <summary>
        /// Handles one OData request against either the real response or a batch part: normalizes
        /// the path, strips $metadata or $count, takes feed and method from UrlRegex, checks the
        /// feed privilege, then writes the query result as a count, a single property, a single
        /// package or a feed.
        /// </summary>
        private static async Task ProcessVirtualRequestAsync(ODataResponseContext context)
        {
            var absolutePath = context.AbsolutePath;

            if (ProGetConfig.Web.DebugLevel > 0)
            {
                // Debug-only echo of the URL as Base64 of its UTF-8 bytes; because it goes through
                // AddHeader it also keeps the reply out of the output cache.
                context.AddHeader("X-PGDebug-RawUrl", Convert.ToBase64String(PrivobexLib.UTF8Encoding.GetBytes(context.Url.ToString())));
            }

            if (!absolutePath.StartsWith(@"/nuget/", StringComparison.OrdinalIgnoreCase))
            {
                WriteError(context, 400, "Invalid URL.");
                return;
            }

            bool metadata = false;
            bool count = false;
            // The suffix is cut before matching so the rest looks like an ordinary request, e.g.
            // /nuget/Main/Packages/$count becomes /nuget/Main/Packages/ with CountOnly set, and
            // /nuget/Main/$metadata leaves no method name.
            if (absolutePath.EndsWith("$metadata", StringComparison.OrdinalIgnoreCase))
            {
                metadata = true;
                absolutePath = absolutePath.Substring(0, absolutePath.Length - "$metadata".Length);
            }
            else if (absolutePath.EndsWith("$count", StringComparison.OrdinalIgnoreCase))
            {
                count = true;
                absolutePath = absolutePath.Substring(0, absolutePath.Length - "$count".Length);
            }

            var queryOptions = QueryOptions.FromQueryString(context.QueryString);
            if (count)
            {
                // The parsed options are copied into NuGetQueryOptions with CountOnly set; the
                // output branch below then writes only TotalCount.
                queryOptions = new NuGetQueryOptions(queryOptions) { CountOnly = true };
            }

            var match = UrlRegex.Match(absolutePath);
            if (!match.Success)
            {
                WriteError(context, 400, "The OData URL was not properly formed.");
                return;
            }

            // Unescaped a second time: UnescapeUrlAbsolutePath rewrote decoded slashes as %2f, and
            // this turns them back into / inside the feed name.
            string feedName = Uri.UnescapeDataString(match.Groups[1].Value);
            // The feed context is disposed only after the query results and any error header have
            // been written.
            using (var packageContext = NuGetFeed.GetNuGetFeed(feedName))
            {
                // Authorization is per feed; the 401 message names the current user, or leaves the
                // name blank for anonymous requests.
                if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_ViewFeed, packageContext.FeedId))
                {
                    WriteError(
                        context,
                        401,
                        $"You are not authorized to view this feed because the user {WebUserContext.UserInfo?.Name} does not have the Feeds_ViewFeed privilege."
                    );

                    // Added after WriteError because WriteError clears the response and would drop
                    // an earlier header; the header also keeps the reply out of the cache.
                    context.AddHeader("WWW-Authenticate", $"Basic realm=\"ProGet Feed {feedName}\"");
                    return;
                }

                var methodName = Uri.UnescapeDataString(match.Groups[2].Value);
                // No method segment means the service root: the fixed $metadata document or the
                // AtomPub service document, written as prebuilt bytes straight to the output
                // stream.
                if (string.IsNullOrEmpty(methodName))
                {
                    context.ContentType = "text/xml";
                    if (metadata)
                    {
                        context.OutputStream.Write(RootMetadata.Value, 0, RootMetadata.Value.Length);
                    }
                    else
                    {
                        context.OutputStream.Write(FeedRoot.Value, 0, FeedRoot.Value.Length);
                    }

                    return;
                }

                var group3 = match.Groups[3];
                if (group3.Success)
                {
                    // Starts one character past group 3, i.e. after the parenthesis of
                    // Packages(Id='A',Version='1.0'), and adds Id=A and Version=1.0 to
                    // PropertyValues. Since group 3 can match empty, it succeeds whenever a method
                    // segment exists; parsing then starts past the method name and adds nothing
                    // unless name='value' text follows.
                    int offset = group3.Index + 1;
                    ParseIdList(absolutePath, ref offset, queryOptions.PropertyValues);
                }

                // Method names compare case-insensitively; each branch reads its own parameters
                // from the query string.
                var endpoint = new ODataQueryHandler(queryOptions, packageContext);
                ICombinedQueryResults<ProGetFeedPackage> query;
                if (string.Equals(methodName, "Packages", StringComparison.OrdinalIgnoreCase))
                {
                    query = await endpoint.Packages();
                }
                else if (string.Equals(methodName, "Search", StringComparison.OrdinalIgnoreCase))
                {
                    // OData string literals arrive quoted, so surrounding single quotes are
                    // trimmed, e.g. searchTerm='json' becomes json; a missing parameter becomes
                    // empty.
                    string searchTerm = (context.QueryString["searchTerm"] ?? string.Empty).Trim('\'');
                    string targetFramework = (context.QueryString["targetFramework"] ?? string.Empty).Trim('\'');
                    bool includePrerelease;
                    // A missing or unparsable includePrerelease leaves the flag false.
                    bool.TryParse(context.QueryString["includePrerelease"] ?? string.Empty, out includePrerelease);
                    query = await endpoint.Search(searchTerm, targetFramework, includePrerelease);
                }
                else if (string.Equals(methodName, "FindPackagesById", StringComparison.OrdinalIgnoreCase))
                {
                    string id = (context.QueryString["id"] ?? string.Empty).Trim('\'');
                    query = await endpoint.FindPackagesById(id);
                }
                else if (string.Equals(methodName, "GetUpdates", StringComparison.OrdinalIgnoreCase))
                {
                    // The quoted lists are passed through as single strings, unsplit; both flags
                    // default to false when absent or invalid.
                    string packageIds = (context.QueryString["packageIds"] ?? string.Empty).Trim('\'');
                    string versions = (context.QueryString["versions"] ?? string.Empty).Trim('\'');
                    string includePrereleaseValue = context.QueryString["includePrerelease"] ?? string.Empty;
                    string includeAllVersionsValue = context.QueryString["includeAllVersions"] ?? string.Empty;
                    string targetFrameworks = (context.QueryString["targetFrameworks"] ?? string.Empty).Trim('\'');
                    string versionConstraints = (context.QueryString["versionConstraints"] ?? string.Empty).Trim('\'');
                    bool includePrerelease;
                    bool.TryParse(includePrereleaseValue, out includePrerelease);
                    bool includeAllVersions;
                    bool.TryParse(includeAllVersionsValue, out includeAllVersions);
                    query = await endpoint.GetUpdates(packageIds, versions, includePrerelease, includeAllVersions, targetFrameworks, versionConstraints);
                }
                else
                {
                    // Any other name under the feed, including an unknown entity set, is a 404.
                    WriteError(context, 404, "OData method is not implemented.");
                    return;
                }

                if (queryOptions.CountOnly)
                {
                    context.ContentType = "text/plain";
                    // Count replies are plain text; a null TotalCount is written as 0.
                    context.Output.Write(query.TotalCount ?? 0);
                }
                else
                {
                    IPackageFormatter<ProGetFeedPackage> formatter;
                    // $format=json selects JSON; any other value, or none, gives Atom.
                    if (string.Equals(context.QueryString["$format"], "json", StringComparison.OrdinalIgnoreCase))
                    {
                        context.ContentType = "application/json";
                        formatter = PackageFormatters.Json;
                    }
                    else
                    {
                        context.ContentType = "application/atom+xml";
                        formatter = PackageFormatters.Atom;
                    }

                    var baseUrl = $"{AH.CoalesceStr(ProGetConfig.Web.BaseUrl, context.Url.GetLeftPart(UriPartial.Authority)).TrimEnd('/')}/nuget/";
                    baseUrl += Uri.EscapeUriString(feedName) + "/";

                    // Only a key of exactly Id and Version, as in Packages(Id='A',Version='1.0'),
                    // makes a single-entry request; an extra or missing key makes it a feed query.
                    bool singlePackage = 
                        queryOptions.PropertyValues.Count == 2 
                        && queryOptions.PropertyValues.ContainsKey("Id")
                        && queryOptions.PropertyValues.ContainsKey("Version");

                    // Group 4 is the path after the entity, e.g. Description in
                    // Packages(Id='A',Version='1.0')/Description, and asks for that property
                    // alone.
                    var group4 = match.Groups[4];
                    if (group4.Success)
                    {
                        formatter.WriteProperty(query, context.Output, baseUrl, feedName, group4.Value);
                    }
                    else
                    {
                        WriteQueryResults(
                            formatter,
                            context,
                            query,
                            packageContext.FeedId,
                            methodName,
                            baseUrl,
                            feedName,
                            queryOptions.InlineCount,
                            GetSelectSet(queryOptions.Select),
                            singlePackage
                        );
                    }
                }

                // output any errors from the query; they can be connector errors etc, regardless of what
                // the client is expecting (json, atom, xml), so just output as plaintext
                if (query.Errors.Any())
                {
                    // A header can still be added here because the body stays buffered until
                    // Complete; adding one also keeps this reply out of the output cache.
                    context.AddHeader("x-pgconnectorerror", string.Join(", ", query.Errors.Select(e => e.Message)));
                }
            }
        }

        /// <summary>
        /// Writes a single entry or a feed. Without OData adapters it writes straight to the
        /// context; with adapters the formatter output is buffered in memory and piped through each
        /// adapter in turn, each reading the previous stage's output, before the final text is
        /// copied to the context.
        /// </summary>
        private static void WriteQueryResults(
            IPackageFormatter<ProGetFeedPackage> packageFormatter, 
            ODataResponseContext context,
            ISequenceSubset<ProGetFeedPackage> packageResults,
            int feedId,
            string methodName,
            string baseUrl,
            string feedName,
            InlineCountMode inlineCount,
            ISet<string> select,
            bool singlePackage
        )
        {
            // Only adapters of the OData type take part, in the order they are returned for the
            // feed.
            var odataAdapters = DB.FeedAdapters_GetFeedAdapters(feedId).Where(a => a.FeedAdapterType_Code == FeedAdapterTypes.OData);
            if (!odataAdapters.Any())
            {
                if (singlePackage)
                {
                    // A single-entry request that matches nothing is a 404, not an empty feed.
                    var pkg = packageResults.FirstOrDefault();
                    if (pkg == null)
                    {
                        WriteError(context, 404, "Package not found.");
                        return;
                    }

                    packageFormatter.WritePackage(pkg, context.Output, baseUrl, feedName, select);
                    return;
                }
                else
                {
                    packageFormatter.WriteQuery(packageResults, context.Output, methodName, baseUrl, feedName, inlineCount, select);
                    return;
                }
            }

            // to support adapters, we need to serialize to memory and then run that through the adapter 
            var tempStream = new MemoryStream();
            // Adapters work on text, so the formatter first writes into a memory stream.
            var tempWriter = new StreamWriter(tempStream, PrivobexLib.UTF8Encoding);

            if (singlePackage)
            {
                var pkg = packageResults.FirstOrDefault();
                if (pkg == null)
                {
                    WriteError(context, 404, "Package not found.");
                    return;
                }

                packageFormatter.WritePackage(pkg, tempWriter, baseUrl, feedName, select);
            }
            else
            {
                packageFormatter.WriteQuery(packageResults, tempWriter, methodName, baseUrl, feedName, inlineCount, select);
            }

            // Flush and rewind before reading, otherwise the reader would miss characters still
            // held by the writer or start at the end.
            tempWriter.Flush();
            tempStream.Position = 0L;

            var tempReader = new StreamReader(tempStream, PrivobexLib.UTF8Encoding);
            foreach (var a in odataAdapters)
            {
                // Each adapter's configuration is deserialized from its stored XML on every
                // request; Adapt wraps the current reader, and its output is copied fully into a
                // new memory stream before the adapted reader is disposed.
                using (var c = ((ODataAdapter)Persistence.DeserializeFromPersistedObjectXml(a.FeedAdapter_Configuration)).Adapt(tempReader))
                {
                    var tempStream2 = new MemoryStream();
                    var tempWriter2 = new StreamWriter(tempStream2, PrivobexLib.UTF8Encoding);
                    Copy(c, tempWriter2);

                    tempStream2.Position = 0L;
                    // The next adapter, or the final copy, reads this stage's output; with two
                    // adapters the text passes formatter, first adapter, second adapter, then the
                    // response.
                    tempReader = new StreamReader(tempStream2, PrivobexLib.UTF8Encoding);
                }
            }

            Copy(tempReader, context.Output);
        }

        /// <summary>
        /// Turns $select into a case-insensitive set of property names, or null when $select is
        /// missing or blank.
        /// </summary>
        private static HashSet<string> GetSelectSet(string select)
        {
            if (string.IsNullOrWhiteSpace(select))
            {
                return null;
            }
            else
            {
                // Items are trimmed and empty ones dropped, e.g. " Id, version,," gives {Id,
                // version}, which also matches VERSION.
                return select.Split(',').Select(p => p.Trim()).Where(p => !string.IsNullOrEmpty(p)).ToHashSet(StringComparer.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// Replaces whatever the context has buffered with a plain-text error: the sanitized
        /// message becomes the status description and fullMessage, when given, the body. For a
        /// batch part only that part changes.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void WriteError(ODataResponseContext context, int statusCode, string message, string fullMessage = null)
        {
            context.ClearResponse();
            context.StatusCode = statusCode;
            context.StatusDescription = WUtil.GetSafeStatusDescription(message);
            context.ContentType = "text/plain";
            context.Output.Write(fullMessage ?? message);
        }

        /// <summary>
        /// Error writer for failures outside the buffered context; clearing the ASP.NET response
        /// drops its headers and body, including any Content-Encoding: gzip header that
        /// WrappedResponse added.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void WriteError(HttpContext context, int statusCode, string message, string fullMessage = null)
        {
            context.Response.Clear();
            context.Response.StatusCode = statusCode;
            context.Response.StatusDescription = WUtil.GetSafeStatusDescription(message);
            context.Response.ContentType = "text/plain";
            context.Response.Output.Write(fullMessage ?? message);
        }
        /// <summary>
        /// Builds the AtomPub service document: one workspace listing a single Packages collection.
        /// UTF8Encoding(false) keeps a byte order mark out of the bytes.
        /// </summary>
        private static byte[] GetFeedRoot()
        {
            XNamespace atomNamespace = XNamespace.Get("http://www.w3.org/2005/Atom");
            XNamespace atomsvcNamespace = XNamespace.Get("http://www.w3.org/2007/app");

            using (var ms = new SlimMemoryStream())
            {
                using (var writer = XmlWriter.Create(ms, new XmlWriterSettings { Indent = false, Encoding = new UTF8Encoding(false) }))
                {
                    var root = new XDocument(
                        new XElement(
                            atomsvcNamespace + "service",
                            new XElement(
                                atomsvcNamespace + "workspace",
                                new XElement(atomNamespace + "title", "Default"),
                                new XElement(
                                    atomsvcNamespace + "collection",
                                    new XAttribute("href", "Packages"),
                                    new XElement(atomNamespace + "title", "Packages")
                                )
                            )
                        )
                    );

                    root.Save(writer);
                }

                return ms.ToArray();
            }
        }
        /// <summary>
        /// Builds the EDMX $metadata document: a V2FeedPackage entity type keyed by Id and Version,
        /// a Packages entity set, and one GET function import per public IODataEndpoint method
        /// other than Packages.
        /// </summary>
        private static byte[] GetMetadata()
        {
            // Function imports come from reflection on IODataEndpoint, so changing its methods
            // changes the metadata; each parameter type is written as Edm. plus the CLR type name,
            // e.g. string gives Edm.String and bool gives Edm.Boolean.
            var odataMethods =  typeof(IODataEndpoint).GetMethods().Where(m => m.Name != "Packages");

            using (var ms = new SlimMemoryStream())
            {
                using (var writer = XmlWriter.Create(ms, new XmlWriterSettings { Indent = false, Encoding = new UTF8Encoding(false)}))
                {
                    var root = new XDocument(
                        new XElement(
                            EdmxNamespace + "Edmx",
                            new XAttribute("Version", "1.0"),
                            new XElement(
                                EdmxNamespace + "DataServices",
                                new XAttribute(DataServicesMetadataNamespace + "MaxDataServiceVersion", "2.0"),
                                new XAttribute(DataServicesMetadataNamespace + "DataServiceVersion", "2.0"),
                                new XElement(
                                    EdmNamespace + "Schema",
                                    new XAttribute("Namespace", "NuGetGallery"),
                                    new XElement(
                                        EdmNamespace + "EntityType",
                                        new XAttribute(DataServicesMetadataNamespace + "HasStream", "true"),
                                        new XAttribute("Name", "V2FeedPackage"),
                                        new XElement(
                                            EdmNamespace + "Key",
                                            new XElement(EdmNamespace + "PropertyRef", new XAttribute("Name", "Id")),
                                            new XElement(EdmNamespace + "PropertyRef", new XAttribute("Name", "Version"))
                                        ),
                                        GetProperty("Id", typeof(string), false, "SyndicationTitle", "text", false),
                                        GetProperty("Version", typeof(string), false),
                                        GetProperty("NormalizedVersion", typeof(string), false),
                                        GetProperty("Title", typeof(string), true),
                                        GetProperty("Authors", typeof(string), true, "SyndicationAuthorName", "text", false),
                                        GetProperty("IconUrl", typeof(string), true),
                                        GetProperty("LicenseUrl", typeof(string), true),
                                        GetProperty("ProjectUrl", typeof(string), true),
                                        GetProperty("ReportAbuseUrl", typeof(string), true),
                                        GetProperty("GalleryDetailsUrl", typeof(string), true),
                                        GetProperty("DownloadCount", typeof(int), false),
                                        GetProperty("VersionDownloadCount", typeof(int), false),
                                        GetProperty("RequireLicenseAcceptance", typeof(bool), false),
                                        GetProperty("Description", typeof(string), true),
                                        GetProperty("Language", typeof(string), true),
                                        GetProperty("Summary", typeof(string), true, "SyndicationSummary", "text", false),
                                        GetProperty("ReleaseNotes", typeof(string), true),
                                        GetProperty("Published", typeof(DateTime), false),
                                        GetProperty("Created", typeof(DateTime), false),
                                        GetProperty("LastUpdated", typeof(DateTime), false, "SyndicationUpdated", "text", false),
                                        GetProperty("Dependencies", typeof(string), true),
                                        GetProperty("PackageHash", typeof(string), true),
                                        GetProperty("PackageSize", typeof(long), false),
                                        GetProperty("PackageHashAlgorithm", typeof(string), false),
                                        GetProperty("Copyright", typeof(string), true),
                                        GetProperty("Tags", typeof(string), true),
                                        GetProperty("IsAbsoluteLatestVersion", typeof(bool), false),
                                        GetProperty("IsLatestVersion", typeof(bool), false),
                                        GetProperty("IsPrerelease", typeof(bool), false),
                                        GetProperty("Listed", typeof(bool), false)
                                    ),
                                    new XElement(
                                        EdmNamespace + "EntityContainer",
                                        new XAttribute("Name", "V2FeedContext"),
                                        new XAttribute(DataServicesMetadataNamespace + "IsDefaultEntityContainer", "true"),
                                        new XElement(
                                            EdmNamespace + "EntitySet",
                                            new XAttribute("Name", "Packages"),
                                            new XAttribute("EntityType", "NuGetGallery.V2FeedPackage")
                                        ),
                                        odataMethods.Select(
                                            m => new XElement(
                                                EdmNamespace + "FunctionImport",
                                                new XAttribute("Name", m.Name),
                                                new XAttribute(DataServicesMetadataNamespace + "HttpMethod", "GET"),
                                                new XAttribute("EntitySet", "Packages"),
                                                new XAttribute("ReturnType", "Collection(NuGetGallery.V2FeedPackage)"),
                                                m.GetParameters().Select(p => new XElement(EdmNamespace + "Parameter", new XAttribute("Name", p.Name), new XAttribute("Type", "Edm." + p.ParameterType.Name)))
                                            )
                                        )
                                    )
                                )
                            )
                        )
                    );

                    root.Save(writer);
                }

                return ms.ToArray();
            }
        }
        /// <summary>
        /// Plain EDM property whose type name comes from the CLR type, so int, long and DateTime
        /// give Edm.Int32, Edm.Int64 and Edm.DateTime.
        /// </summary>
        private static XElement GetProperty(string name, Type type, bool nullable)
        {
            return new XElement(
                EdmNamespace + "Property",
                new XAttribute("Name", name),
                new XAttribute("Type", "Edm." + type.Name),
                new XAttribute("Nullable", nullable ? "true" : "false")
            );
        }
        /// <summary>
        /// Adds OData feed-customization attributes mapping the property onto an Atom element, e.g.
        /// Id onto SyndicationTitle as text, with KeepInContent written as false.
        /// </summary>
        private static XElement GetProperty(string name, Type type, bool nullable, string targetPath, string contentKind, bool keepInContent)
        {
            var p = GetProperty(name, type, nullable);
            p.SetAttributeValue(DataServicesMetadataNamespace + "FC_TargetPath", targetPath);
            p.SetAttributeValue(DataServicesMetadataNamespace + "FC_ContentKind", contentKind);
            p.SetAttributeValue(DataServicesMetadataNamespace + "FC_KeepInContent", keepInContent ? "true" : "false");

            return p;
        }

        /// <summary>
        /// Copies text in 4096-character chunks until Read returns 0, then flushes so nothing stays
        /// in the writer's buffer.
        /// </summary>
        private static void Copy(TextReader reader, TextWriter writer)
        {
            var buffer = new char[4096];
            int length = reader.Read(buffer, 0, buffer.Length);
            while (length > 0)
            {
                writer.Write(buffer, 0, length);
                length = reader.Read(buffer, 0, buffer.Length);
            }

            writer.Flush();
        }

        /// <summary>
        /// Parses a key list such as Id='A',Version='1.0') from offset, stopping after the closing
        /// parenthesis or at the end of the string. Names run to '=', values must be single-quoted
        /// and a doubled quote stands for one quote. Empty names, unquoted values and ')' where a
        /// value is due throw InvalidOperationException, reported as 500; a repeated name keeps its
        /// last value.
        /// </summary>
        private static void ParseIdList(string idList, ref int offset, IDictionary<string, string> output)
        {
            var buffer = new StringBuilder();
            string name = null;
            bool inQuote = false;
            while (offset < idList.Length)
            {
                char c = idList[offset];
                // Commas and whitespace are skipped while reading a name, so spaces inside a name
                // vanish too; text without '=' before ')' is discarded.
                if (name == null)
                {
                    // currently parsing a property name
                    if (c == ',' || char.IsWhiteSpace(c))
                    {
                        // separator, skip
                    }
                    else if (c == ')')
                    {
                        // end of id list
                        offset++;
                        break;
                    }
                    else if (c == '=')
                    {
                        name = buffer.ToString();
                        if (string.IsNullOrWhiteSpace(name))
                        {
                            throw new InvalidOperationException();
                        }
                        buffer.Clear();
                    }
                    else
                    {
                        buffer.Append(c);
                    }
                }
                else
                {
                    // currently parsing value
                    if (!inQuote)
                    {
                        // skipping whitespace
                        if (char.IsWhiteSpace(c))
                        {
                            // whitespace, do nothing
                        }
                        else if (c == ')')
                        {
                            throw new InvalidOperationException();
                        }
                        else if (c == '\'')
                        {
                            inQuote = true;
                        }
                        else
                        {
                            throw new InvalidOperationException();
                        }
                    }
                    else
                    {
                        // inside quote
                        if (c == '\'')
                        {
                            // Example: 'it''s' yields it's; the offset++ here plus the one at the
                            // loop end step past both quotes.
                            if (offset < idList.Length - 1 && idList[offset + 1] == '\'')
                            {
                                // escaped quote
                                buffer.Append('\'');
                                offset++;
                            }
                            else
                            {
                                // A closing quote stores the pair and returns to name parsing, so
                                // a comma, whitespace or ')' may follow.
                                string value = buffer.ToString();
                                output[name] = value;
                                name = null;
                                inQuote = false;
                                buffer.Clear();
                            }
                        }
                        else
                        {
                            buffer.Append(c);
                        }
                    }
                }

                offset++;
            }
        }

        /// <summary>
        /// Decodes each path segment separately: '+' becomes a space first, and a slash produced by
        /// decoding is re-encoded as %2f so it cannot split a segment. Example:
        /// /nuget/My+Feed/Packages(Id='a%2Fb') gives /nuget/My Feed/Packages(Id='a%2fb'), while %2B
        /// decodes to +.
        /// </summary>
        private static string UnescapeUrlAbsolutePath(Uri url)
        {
            var segments = url.AbsolutePath.Split('/');

            for (int i = 0; i < segments.Length; i++)
            {
                segments[i] = Uri.UnescapeDataString(segments[i].Replace('+', ' ')).Replace("/", "%2f");
            }

            return string.Join("/", segments);
        }

        /// <summary>
        /// Exception whose status code and message ProcessRequestAsync turns into a plain-text
        /// error reply.
        /// </summary>
        private sealed class HandlerException : Exception
        {
            public HandlerException(HttpStatusCode statusCode, string message)
                : base(message)
            {
                this.StatusCode = statusCode;
            }

            public HttpStatusCode StatusCode { get; private set; }
        }

        /// <summary>
        /// Output-cache entry shared by the request that produces a reply and concurrent requests
        /// for the same key. Its task ends true once Complete stores the bytes, or false when the
        /// producer gives up or the entry leaves the cache; only the first result counts.
        /// </summary>
        private sealed class CachedResponse
        {
            private byte[] data;
            private string contentType;
            private bool compressed;

            private TaskCompletionSource<bool> task = new TaskCompletionSource<bool>();

            public CachedResponse()
            {
            }

            public Task<bool> Task => this.task.Task;

            /// <summary>
            /// Fields are assigned before the task resolves so a waiter resumed by TrySetResult
            /// sees them set; data is the body as sent, gzip-compressed when compressed is true.
            /// </summary>
            public void Complete(byte[] data, string contentType, bool compressed)
            {
                this.data = data;
                this.contentType = contentType;
                this.compressed = compressed;

                this.task.TrySetResult(true);
            }

            /// <summary>
            /// Called from ProcessRequestAsync's finally block; has no effect once Complete has
            /// resolved the task.
            /// </summary>
            public void EnsureTaskComplete()
            {
                this.task.TrySetResult(false);
            }

            /// <summary>
            /// Cache removal callback for expiry, eviction or replacement: releases waiters with
            /// false so none keep waiting on an entry that is gone.
            /// </summary>
            public static void HandleCacheItemRemoved(string key, object value, CacheItemRemovedReason reason)
            {
                (value as CachedResponse)?.task.TrySetResult(false);
            }
            /// <summary>
            /// Replays a stored reply with its content type, the gzip header when the bytes are
            /// compressed, and a Content-Length equal to the stored byte count, written unbuffered.
            /// </summary>
            public Task WriteResponseAsync(HttpResponse response)
            {
                response.BufferOutput = false;
                response.ContentType = this.contentType;
                if (this.compressed)
                {
                    response.AppendHeader("Content-Encoding", "gzip");
                }

                response.AppendHeader("Content-Length", this.data.Length.ToString());
                return response.OutputStream.WriteAsync(this.data, 0, this.data.Length);
            }
        }

        /// <summary>
        /// Abstraction over where a reply goes: WrappedResponse buffers the real HTTP reply,
        /// BatchedResponse one part of a $batch reply. Both parse URL and query string in the
        /// private constructor, which only the nested types can call.
        /// </summary>
        private abstract class ODataResponseContext
        {
            private ODataResponseContext(Uri uri)
            {
                this.Url = uri;
                this.AbsolutePath = UnescapeUrlAbsolutePath(uri);

                this.QueryString = new NameValueCollection();
                // Pairs split on '&' and on the first '=', both sides percent-decoded without
                // turning '+' into a space; items without '=' are skipped and a repeated key keeps
                // its last value, e.g. ?id='A'&flag gives only id='A'.
                var queryPairs = (uri.Query ?? string.Empty).TrimStart('?').Split('&');
                foreach (var pair in queryPairs.Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2).Select(p => new KeyValuePair<string, string>(Uri.UnescapeDataString(p[0]), Uri.UnescapeDataString(p[1]))))
                {
                    this.QueryString[pair.Key] = pair.Value;
                }
            }

            public Uri Url { get; private set; }
            public string AbsolutePath { get; private set; }
            public NameValueCollection QueryString { get; private set; }

            public static ODataResponseContext FromContext(HttpContext context)
            {
                return new WrappedResponse(context);
            }
            /// <summary>
            /// Context for one batch part; the URL comes from the part's GET line, the boundary
            /// from the outer response.
            /// </summary>
            public static ODataResponseContext ForBatch(ODataResponseContext parent, string url, string boundary)
            {
                return new BatchedResponse(new Uri(url), parent, boundary);
            }

            public abstract int StatusCode { get; set; }
            public abstract string StatusDescription { get; set; }
            public abstract string ContentType { get; set; }
            public abstract TextWriter Output { get; }
            public abstract Stream OutputStream { get; }
            public abstract Stream InputStream { get; }
            public abstract void ClearResponse();
            public abstract void AddHeader(string name, string value);
            public abstract void Complete();

            /// <summary>
            /// Buffers the whole reply, gzip-compressed when the client accepts gzip, so status and
            /// headers can still change until Complete sends the body with a Content-Length.
            /// </summary>
            private sealed class WrappedResponse : ODataResponseContext
            {
                private HttpResponse response;
                private HttpRequest request;
                private MemoryStream rawStream = new MemoryStream();
                private bool gzip;
                private GZipStream gzipStream;
                private TextWriter textWriter;
                private Cache cache;
                /// <summary>
                /// Set by AddHeader; any added header makes Complete skip the cache, which stores
                /// only body, content type and compression.
                /// </summary>
                private bool extraHeaders;

                public WrappedResponse(HttpContext context)
                    : base(context.Request.Url)
                {
                    this.response = context.Response;
                    this.request = context.Request;
                    this.cache = context.Cache;

                    // Same Accept-Encoding test as GetCacheKey, so the gz_ key prefix and the
                    // stored compression flag agree.
                    if ((context.Request.Headers["Accept-Encoding"] ?? string.Empty).IndexOf("gzip", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        this.gzip = true;
                    }

                    this.InitializeStreams();
                }

                public override int StatusCode
                {
                    get { return this.response.StatusCode; }
                    set { this.response.StatusCode = value; }
                }
                public override string StatusDescription
                {
                    get { return this.response.StatusDescription; }
                    // Sanitized here as well, so every path that sets the description goes through
                    // WUtil.
                    set { this.response.StatusDescription = WUtil.GetSafeStatusDescription(value); }
                }
                public override string ContentType
                {
                    get { return this.response.ContentType; }
                    set { this.response.ContentType = value; }
                }
                public override TextWriter Output
                {
                    get { return this.textWriter; }
                }

                /// <summary>
                /// Raw bytes written here go through the gzip stream when one exists; text from
                /// Output ends up in the same stream.
                /// </summary>
                public override Stream OutputStream => (Stream)this.gzipStream ?? this.rawStream;
                public override Stream InputStream => this.request.InputStream;

                /// <summary>
                /// Clears headers and body of the ASP.NET response and restarts the buffer;
                /// InitializeStreams re-adds Content-Encoding, which the clear removed.
                /// </summary>
                public override void ClearResponse()
                {
                    this.response.Clear();
                    this.InitializeStreams();
                }
                public override void AddHeader(string name, string value)
                {
                    this.response.AddHeader(name, value);
                    this.extraHeaders = true;
                }
                /// <summary>
                /// Sends the buffered body, then, for a 200 reply without added headers, completes
                /// whatever CachedResponse is stored under this request's cache key.
                /// </summary>
                public override void Complete()
                {
                    // Disposing the writer flushes it and closes the gzip stream, which writes the
                    // final compressed block; ToArray still works on a closed memory stream.
                    // Reading before this would send a truncated body.
                    this.Output.Dispose();
                    var data = this.rawStream.ToArray();

                    // The whole body goes out at once with an exact Content-Length instead of
                    // through ASP.NET buffering.
                    this.response.BufferOutput = false;
                    this.response.AppendHeader("Content-Length", data.Length.ToString());
                    this.response.OutputStream.Write(data, 0, data.Length);

                    // Only plain 200 replies are cached; the placeholder is found again through
                    // the cache key, and nothing happens if none is stored.
                    if (this.StatusCode == 200 && !this.extraHeaders)
                    {
                        (this.cache.Get(GetCacheKey(this.request.RawUrl)) as CachedResponse)?.Complete(data, this.ContentType, this.gzip);
                    }
                }
                /// <summary>
                /// Resets the buffer for a fresh body. In gzip mode the old compressor is disposed
                /// and a new one opened with leaveOpen true, so closing a compressor never closes
                /// rawStream.
                /// </summary>
                private void InitializeStreams()
                {
                    if (this.gzip)
                    {
                        this.gzipStream?.Dispose();
                        this.rawStream.SetLength(0L);
                        this.rawStream.Position = 0L;
                        this.gzipStream = new GZipStream(this.rawStream, CompressionLevel.Fastest, true);
                        this.response.AppendHeader("Content-Encoding", "gzip");
                    }
                    else
                    {
                        this.rawStream.SetLength(0L);
                        this.rawStream.Position = 0L;
                    }

                    // A new writer each time, since the previous one wraps a stream that was just
                    // replaced or reset.
                    this.textWriter = new StreamWriter(this.OutputStream, PrivobexLib.UTF8Encoding);
                }
            }
            /// <summary>
            /// Collects one sub-request's reply in memory and on Complete writes it into the parent
            /// as a multipart part: delimiter, part headers, an HTTP/1.1 status line, content
            /// headers, a blank line, then the body.
            /// </summary>
            private sealed class BatchedResponse : ODataResponseContext
            {
                private StreamWriter output;
                private SlimMemoryStream outputStream = new SlimMemoryStream();
                private Dictionary<string, string> additionalHeaders = new Dictionary<string, string>();
                private ODataResponseContext parent;
                private string boundary;

                public BatchedResponse(Uri uri, ODataResponseContext parent, string boundary)
                    : base(uri)
                {
                    // AutoFlush keeps outputStream current, so its Length is the true body size
                    // when Complete writes Content-Length, and no buffered text survives a
                    // ClearResponse.
                    this.output = new StreamWriter(this.outputStream, new UTF8Encoding(false)) { AutoFlush = true };
                    this.parent = parent;
                    this.boundary = boundary;

                    // Parts start as 200 OK; WriteError overrides these for a failed sub-request.
                    this.StatusCode = 200;
                    this.StatusDescription = "OK";
                }

                public override int StatusCode { get; set; }
                public override string StatusDescription { get; set; }
                public override string ContentType { get; set; }
                public override TextWriter Output => this.output;
                public override Stream OutputStream => this.outputStream;
                public override Stream InputStream
                {
                    get { throw new NotSupportedException(); }
                }

                /// <summary>
                /// Drops the body and extra headers but keeps status and content type, which
                /// WriteError sets right after.
                /// </summary>
                public override void ClearResponse()
                {
                    this.additionalHeaders.Clear();
                    this.outputStream.Position = 0L;
                    this.outputStream.SetLength(0L);
                }
                public override void AddHeader(string name, string value)
                {
                    // CR removed and LF turned into a space so a value cannot break the part's
                    // header block, e.g. a two-line connector error becomes one line.
                    this.additionalHeaders[name] = (value ?? string.Empty).Replace('\n', ' ').Replace("\r", string.Empty);
                }
                public override void Complete()
                {
                    var w = parent.Output;

                    w.WriteLine("--" + this.boundary);
                    w.WriteLine("Content-Type: application/http");
                    w.WriteLine("Content-Transfer-Encoding: binary");
                    w.WriteLine();

                    // Sanitized here because this context's StatusDescription setter stores the
                    // value as given.
                    w.WriteLine($"HTTP/1.1 {this.StatusCode} {WUtil.GetSafeStatusDescription(this.StatusDescription)}");
                    w.WriteLine("Content-Type: " + this.ContentType);
                    // Byte length of the buffered body, e.g. 1,234 bytes of JSON give
                    // Content-Length: 1234; a null ContentType writes an empty Content-Type value.
                    w.WriteLine("Content-Length: " + this.outputStream.Length.ToString());
                    foreach (var header in this.additionalHeaders)
                    {
                        w.WriteLine(header.Key + ": " + header.Value);
                    }
                    w.WriteLine();
                    // The parent's text writer must be flushed before raw bytes go to the parent's
                    // stream, or the part headers could land after the body.
                    w.Flush();

                    this.outputStream.Position = 0L;
                    // Rewind first, because the copy starts at the current position, which writing
                    // left at the end.
                    this.outputStream.CopyTo(parent.OutputStream);
                }
            }
        }
    }
}
