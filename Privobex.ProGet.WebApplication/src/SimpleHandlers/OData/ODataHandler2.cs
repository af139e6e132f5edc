/*
 * Serves the NuGet OData feed API: it parses a feed URL into feed name, collection or function
 * name, key arguments and an optional trailing property, checks that the user may view the feed,
 * runs the query and writes Atom, JSON, plain-count or XML service documents. PUT requests go to
 * NuGetApi instead. A `$batch` POST is split into its GET parts, and each part is run through the
 * same ProcessVirtualRequest path against a BatchedResponse that buffers its output and then
 * appends it as one multipart section of the real response. Query output can also be piped in
 * order through each OData feed adapter configured for the feed before it reaches the client.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;

using Privobex.ExecutionEngine.Executer;
using Privobex.IO;
using Privobex.NuGet.Packages;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Extensibility;
using Privobex.ProGet.Extensibility.Adapters.Feeds;
using Privobex.ProGet.OData;
using Privobex.ProGet.Packages;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.OData
{
    /// <summary>
    /// OData endpoint for NuGet.
    /// </summary>
    internal sealed class ODataHandler2 : SimpleHandler
    {
        /// <summary>
        /// XML namespaces for the EDMX service metadata document built by GetMetadata and
        /// GetProperty.
        /// </summary>
        private static readonly XNamespace EdmNamespace = XNamespace.Get("http://schemas.microsoft.com/ado/2006/04/edm");
        private static readonly XNamespace EdmxNamespace = XNamespace.Get("http://schemas.microsoft.com/ado/2007/06/edmx");
        private static readonly XNamespace DataServicesMetadataNamespace = XNamespace.Get("http://schemas.microsoft.com/ado/2007/08/dataservices/metadata");

        /// <summary>
        /// The `$metadata` and service-root documents are built on first use, then kept as UTF-8
        /// bytes and written unchanged to every request for any feed.
        /// </summary>
        private static readonly Lazy<byte[]> RootMetadata = new Lazy<byte[]>(GetMetadata);
        private static readonly Lazy<byte[]> FeedRoot = new Lazy<byte[]>(GetFeedRoot);
        /// <summary>
        /// Group 1 is the feed name, group 2 the collection or function name, group 3 an optional
        /// opening parenthesis and group 4 the rest after the next slash. For
        /// /nuget/Main/Packages(Id='A',Version='1.0')/Dependencies this gives Main, Packages, "("
        /// and Dependencies. Once a collection segment is present, group 3 succeeds even if it
        /// captured nothing.
        /// </summary>
        private static readonly LazyRegex UrlRegex = new LazyRegex(@"^/nuget/(?<1>[^/]+)(/(?<2>[a-zA-Z]*)(?<3>\(?)[^/]*(/(?<4>.+))?)?", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Takes the boundary token from a multipart Content-Type, so "multipart/mixed;
        /// boundary=batch_1" yields "batch_1".
        /// </summary>
        private static readonly LazyRegex BoundaryRegex = new LazyRegex(@"\bboundary=(?<1>[^;]+)", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);
        /// <summary>
        /// Splits a part header at its first colon into name and value, with leading whitespace
        /// removed from the value.
        /// </summary>
        private static readonly LazyRegex HeaderRegex = new LazyRegex(@"^(?<1>[^:]+):\s*(?<2>.*)$", RegexOptions.ExplicitCapture | RegexOptions.Compiled);
        /// <summary>
        /// Matches a batch part's request line and captures the URL between GET and HTTP/1.1.
        /// </summary>
        private static readonly LazyRegex HttpUrlRegex = new LazyRegex(@"^GET\s+(?<1>.+)\sHTTP/1\.1$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Processes the request.
        /// </summary>
        /// <param name="context">Context.</param>
        protected override void ProcessRequest(System.Web.HttpContext context)
        {
            // Uploads use PUT and are handled entirely by NuGetApi; nothing below runs for them.
            if (context.Request.HttpMethod == "PUT")
            {
                new NuGetApi().ProcessRequest(context);
                return;
            }

            // Wraps the real HttpContext so the shared request path can write either to it or to a
            // buffered batch part.
            var responseContext = ODataResponseContext.FromContext(context);

            // A path ending in `$batch` holds several GET requests in one multipart body; every
            // other path is one request.
            if (responseContext.AbsolutePath.EndsWith("$batch", StringComparison.OrdinalIgnoreCase))
            {
                var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8);
                // Without a boundary the body can't be split into parts, so the whole batch is
                // rejected with 400.
                var batchMatch = BoundaryRegex.Match(context.Request.ContentType);
                if (!batchMatch.Success)
                {
                    WriteError(responseContext, 400, "Batch request is missing boundary identifier.");
                    return;
                }

                // Each part delimiter in the body is the declared boundary prefixed by two dashes,
                // and the final one ends with two more dashes.
                string receivedBoundary = "--" + batchMatch.Groups[1].Value;

                string line;
                // The response uses its own fresh boundary, so it never depends on the client's
                // choice.
                string sentBoundary = "batchresponse_" + Guid.NewGuid().ToString();

                context.Response.ContentType = "multipart/mixed; boundary=" + sentBoundary;

                // Each pass handles one part. It reads a delimiter, the part headers, the request
                // line and the inner headers, then runs the request. The closing delimiter is the
                // only way out of the loop apart from an error.
                while (true)
                {
                    line = reader.ReadLine();
                    // At the end of the stream ReadLine gives null, which matches neither
                    // delimiter and is reported as a missing boundary.
                    if (line == receivedBoundary)
                    {
                        // first line -- start of part
                    }
                    else if (line == receivedBoundary + "--")
                    {
                        // last line -- end of batch request
                        break;
                    }
                    else
                    {
                        WriteError(responseContext, 400, "Batch request does not begin with boundary.");
                        return;
                    }

                    // Part header names are compared case-insensitively; a repeated name keeps its
                    // last value.
                    var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                    line = reader.ReadLine();
                    while (!string.IsNullOrEmpty(line))
                    {
                        var match = HeaderRegex.Match(line);
                        if (!match.Success)
                        {
                            WriteError(responseContext, 400, "Batch request has invalid HTTP header.");
                            return;
                        }

                        headers[match.Groups[1].Value] = match.Groups[2].Value;
                        line = reader.ReadLine();
                    }

                    // Both checks require these part headers to be present with these values. A
                    // missing header yields null and fails the comparison.
                    if (!string.Equals(headers.GetValueOrDefault("Content-Type"), "application/http", StringComparison.OrdinalIgnoreCase))
                    {
                        WriteError(responseContext, 400, "Batch requests must have application/http Content-Type.");
                        return;
                    }

                    if (!string.Equals(headers.GetValueOrDefault("Content-Transfer-Encoding"), "binary", StringComparison.OrdinalIgnoreCase))
                    {
                        WriteError(responseContext, 400, "Batch requests must have binary Content-Transfer-Encoding.");
                        return;
                    }

                    line = reader.ReadLine();

                    // Only GET is accepted inside a batch, and the request line must end in
                    // HTTP/1.1.
                    var urlMatch = HttpUrlRegex.Match(line);
                    if (!urlMatch.Success)
                    {
                        WriteError(responseContext, 400, "Expected standard HTTP GET request.");
                        return;
                    }

                    // The inner request's headers are read and ignored up to the blank line. The
                    // next line read must then be a boundary, so a part can carry no body.
                    line = reader.ReadLine();
                    while (!string.IsNullOrEmpty(line))
                    {
                        line = reader.ReadLine();
                    }


                    // The captured URL is passed to new Uri(string), so it must be absolute. The
                    // part has its own path and query string but shares the outgoing boundary.
                    var batchContext = ODataResponseContext.ForBatch(responseContext, urlMatch.Groups[1].Value, sentBoundary);
                    this.ProcessVirtualRequest(batchContext);
                    // Complete appends this part's status, headers and buffered body to the real
                    // response before the next part is read.
                    batchContext.Complete();
                }

                // After the last part, the closing delimiter of the response's own boundary ends
                // the multipart body.
                responseContext.Output.WriteLine();
                responseContext.Output.WriteLine("--" + sentBoundary + "--");
            }
            else
            {
                this.ProcessVirtualRequest(responseContext);
            }

            // For the wrapped HTTP response Complete does nothing; the buffered flush is only
            // meaningful for batch parts.
            responseContext.Complete();
        }

        #region Request Processors

        /// <summary>
        /// Handles one OData GET against any response context. It strips `$metadata` or `$count`,
        /// matches the URL, checks the feed permission, chooses the collection or function, runs
        /// the query and writes the results in the chosen format. Any failure before output is
        /// written goes through WriteError and returns early.
        /// </summary>
        private void ProcessVirtualRequest(ODataResponseContext context)
        {
            var absolutePath = context.AbsolutePath;

            // When debugging is on, the full request URL is echoed Base64-encoded (UTF-8, no byte
            // order mark) so odd characters survive in a header.
            if (WebAppConfig.DebugLevel > 0)
                context.AddHeader("X-PGDebug-RawUrl", Convert.ToBase64String(
                    new UTF8Encoding(false).GetBytes(context.Url.ToString())));

            /* Determine whether or not the request is for metadata. Unfortunately, NuGet
             * appends this to the end of the URL path, which means any URL routing we
             * do is completely and totally useless. :p
             * 
             * Note that we also strip that off now to make matching the rest of the URL
             * easier; feed regex will not match anything including this filter.
             */

            if (!absolutePath.StartsWith("/nuget/", StringComparison.OrdinalIgnoreCase))
            {
                ODataHandler2.WriteError(context, 400, "Invalid URL.");
                return;
            }

            bool isMetadataRequest = false;
            bool isCountRequest = false;

            if (absolutePath.EndsWith("$metadata", StringComparison.OrdinalIgnoreCase))
            {
                isMetadataRequest = true;
                // Removing the suffix lets UrlRegex match the rest. /nuget/Main/$metadata becomes
                // /nuget/Main/ with an empty collection name, and /nuget/Main/Packages/$count
                // becomes /nuget/Main/Packages/, where group 4 fails because nothing follows the
                // slash.
                absolutePath = absolutePath.Substring(0, absolutePath.Length - "$metadata".Length);
            }
            else if (absolutePath.EndsWith("$count", StringComparison.OrdinalIgnoreCase))
            {
                isCountRequest = true;
                absolutePath = absolutePath.Substring(0, absolutePath.Length - "$count".Length);
            }

            /*
             * We store information that was passed in the query string in an
             * OData query options object so that we pull out common information
             * about the query in a consistent manner.
             */

            var modifiedQuery = Privobex.ProGet.OData.QueryOptions.FromQueryString(context.QueryString);
            // A count request keeps the parsed options but is marked count-only, which later
            // switches the output to a plain number.
            if (isCountRequest)
                modifiedQuery = new PackageQueryOptions(modifiedQuery) { CountOnly = true };

            /*
             * The third thing to establish is the feed we're querying. This is contained
             * in the URL itself.
             */

            var match = UrlRegex.Match(absolutePath);
            if (!match.Success)
            {
                ODataHandler2.WriteError(context, 400, "The OData URL was not properly formed.");
                return;
            }

            // UnescapeUrlAbsolutePath left slashes as %2f; this unescape turns them back into real
            // slashes inside the feed name.
            string feedName = Uri.UnescapeDataString(match.Groups[1].Value);
            var feedContext = PackageContext.GetFeedPackageContext(feedName);

            // The caller needs Feeds_ViewFeed on this specific feed. Otherwise a 401 with a Basic
            // challenge is returned.
            if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_ViewFeed, feedContext.FeedId))
            {
                WriteError(
                    context,
                    401,
                    string.Format(
                        "You are not authorized to view this feed because the user {0} does not have the Feeds_ViewFeed privilege.",
                        WebUserContext.UserInfo.UserName
                    )
                );
                // The challenge header is added after WriteError because WriteError clears the
                // response first and would drop it.
                context.AddHeader("WWW-Authenticate", string.Format("Basic realm=\"ProGet Feed {0}\"", feedName));
                return;
            }

            string collectionName = Uri.UnescapeDataString(match.Groups[2].Value);
            // With no collection segment, the request is for the feed root: either the EDMX
            // metadata or the Atom service document. Both are the same for every feed.
            if (string.IsNullOrEmpty(collectionName))
            {
                if (isMetadataRequest)
                {
                    context.ContentType = "text/xml";
                    context.OutputStream.Write(RootMetadata.Value, 0, RootMetadata.Value.Length);
                }
                else
                {
                    context.ContentType = "text/xml";
                    context.OutputStream.Write(FeedRoot.Value, 0, FeedRoot.Value.Length);
                }

                return;
            }

            /*
             * Parse any additional arguments passed in the method call, assume
             * that all named arguments are strings by removing all quotes for now.
             */

            var methodArgs = match.Groups[3];
            // Key arguments such as (Id='A',Version='1.0') are parsed into the query's property
            // values. Parsing starts one character past group 3. When group 3 captured nothing at
            // the end of the path, that start lies past the end and nothing is read.
            if (methodArgs.Success)
            {
                int idListIndex = methodArgs.Index + 1;
                ParseIdList(absolutePath, ref idListIndex, modifiedQuery.PropertyValues);
            }

            /*
             * Fetch the actual data and load it into the template.
             */

            ICombinedQueryResults<ProGetFeedPackage> packageResults;

            // The query handler combines the parsed query options with the feed context, and each
            // branch below calls one of its methods.
            var odata = new ODataQueryHandler(modifiedQuery, feedContext);

            // Collection and function names are matched case-insensitively. Anything other than
            // these four gets a 404.
            if (string.Equals(collectionName, "Packages", StringComparison.OrdinalIgnoreCase))
            {
                packageResults = odata.Packages();
            }
            else if (string.Equals(collectionName, "Search", StringComparison.OrdinalIgnoreCase))
            {
                // OData string literals arrive quoted, so the surrounding single quotes are
                // trimmed: 'json' becomes json. A missing parameter becomes an empty string.
                string searchTerm = (context.QueryString["searchTerm"] ?? string.Empty).Trim(new char[] { '\'' });
                string targetFramework = (context.QueryString["targetFramework"] ?? string.Empty).Trim(new char[] { '\'' });
                string includePrereleaseString = context.QueryString["includePrerelease"] ?? string.Empty;
                bool includePrerelease;
                // The flag is not quote-trimmed, so only a bare true or false parses. Anything
                // else, or no value, leaves it false.
                bool.TryParse(includePrereleaseString, out includePrerelease);

                packageResults = odata.Search(searchTerm, targetFramework, includePrerelease);
            }
            else if (string.Equals(collectionName, "FindPackagesById", StringComparison.OrdinalIgnoreCase))
            {
                string id = (context.QueryString["id"] ?? string.Empty).Trim(new char[] { '\'' });
                packageResults = odata.FindPackagesById(id);
            }
            else if (string.Equals(collectionName, "GetUpdates", StringComparison.OrdinalIgnoreCase))
            {
                // GetUpdates receives its package IDs, versions, frameworks and constraints as the
                // raw delimited strings, with only the outer quotes removed.
                string packageIds = (context.QueryString["packageIds"] ?? string.Empty).Trim(new char[] { '\'' });
                string versions = (context.QueryString["versions"] ?? string.Empty).Trim(new char[] { '\'' });
                string includePrereleaseString = context.QueryString["includePrerelease"] ?? string.Empty;
                string includeAllVersionsString = context.QueryString["includeAllVersions"] ?? string.Empty;
                string targetFrameworks = (context.QueryString["targetFrameworks"] ?? string.Empty).Trim(new char[] { '\'' });
                string versionConstraints = (context.QueryString["versionConstraints"] ?? string.Empty).Trim(new char[] { '\'' });
                bool includePrerelease;
                bool includeAllVersions;
                bool.TryParse(includePrereleaseString, out includePrerelease);
                bool.TryParse(includeAllVersionsString, out includeAllVersions);

                packageResults = odata.GetUpdates(packageIds, versions, includePrerelease, includeAllVersions, targetFrameworks, versionConstraints);
            }
            else
            {
                ODataHandler2.WriteError(context, 404, "OData method is not implemented.");
                return;
            }

            // A count-only query writes just the total as plain text and ignores format, select
            // and adapters.
            if (modifiedQuery.CountOnly)
            {
                context.ContentType = "text/plain";
                context.Output.Write(packageResults.TotalCount.Value);
            }
            else
            {
                IPackageFormatter<ProGetFeedPackage> packageFormatter;
                // JSON is used only when `$format=json` is given. Every other value, or none,
                // gives Atom XML.
                if (string.Equals(context.QueryString["$format"], "json", StringComparison.OrdinalIgnoreCase))
                {
                    context.ContentType = "application/json";
                    packageFormatter = PackageFormatters.Json;
                }
                else
                {
                    context.ContentType = "application/atom+xml";
                    packageFormatter = PackageFormatters.Atom;
                }

                /* base URL is the base at which we listen escaped with additional nuget routes;
                 * this should rarely be overridden unless in a reverse proxy configuration where
                 * the internal address is different than external   */
                string baseUrl = ProGetConfig.ODataBaseUrl;
                if (string.IsNullOrEmpty(baseUrl))
                {
                    baseUrl = context.Url.GetLeftPart(UriPartial.Authority) + "/nuget/";
                }
                else if (!baseUrl.EndsWith("/"))
                {
                    baseUrl += "/";
                }

                // The feed name is re-escaped for use in links, so a feed named My Feed appears as
                // My%20Feed/.
                baseUrl = baseUrl + Uri.EscapeUriString(feedName) + "/";

                // A key of exactly Id and Version, as in Packages(Id='A',Version='1.0'), selects
                // one entry rather than a feed. Any other key set is still written as a list.
                bool singlePackage = modifiedQuery.PropertyValues.Count == 2
                            && modifiedQuery.PropertyValues.ContainsKey("Id")
                            && modifiedQuery.PropertyValues.ContainsKey("Version");

                var propertyMatch = match.Groups[4];
                // A trailing segment after the collection, such as /Dependencies, asks for one
                // property value, and the formatter writes only that.
                if (propertyMatch.Success)
                {
                    packageFormatter.WriteProperty(
                        packages: packageResults,
                        output: context.Output,
                        baseUrl: baseUrl,
                        feedName: feedName,
                        propertyName: propertyMatch.Value
                    );
                }
                else
                {
                    ODataHandler2.WriteQueryResults(
                        packageFormatter,
                        context,
                        packageResults,
                        feedContext.FeedId,
                        collectionName,
                        baseUrl,
                        feedName,
                        modifiedQuery.InlineCount,
                        GetSelectSet(modifiedQuery.Select),
                        singlePackage
                    );
                }
            }

            // Errors collected while querying are reported together in one header, as their
            // messages joined with commas, after the body has been written.
            if (packageResults.Errors.Any())
            {
                context.AddHeader(
                    "x-pgconnectorerror",
                    string.Join(", ", packageResults.Errors.Select(e => e.Message))
                );
            }
        }
        #endregion

        #region Static Methods

        /// <summary>
        /// Writes a single entry or a feed of entries. When the feed has OData adapters, the
        /// formatted text is passed through each adapter in turn before it reaches the client. When
        /// singlePackage is set and no package matched, it sends a 404 instead.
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
            bool singlePackage)
        {
            // Only adapters of the OData type take part, in the order the stored procedure returns
            // them.
            var adapters = StoredProcs.FeedAdapters_GetFeedAdapters(feedId)
                                      .Execute()
                                      .Where(a => a.FeedAdapterType_Code == FeedAdapterTypes.OData);

            if (!adapters.Any())
            {
                /* 
                 * No adapters need to be executed, so we can simply transform
                 * the data to the stream and exit.
                 */

                if (singlePackage)
                {
                    // In a single-package request, only the first result is written, and an empty
                    // result becomes a 404.
                    var package = packageResults.FirstOrDefault();
                    if (package == null)
                    {
                        ODataHandler2.WriteError(context, 404, "Package not found.");
                        return;
                    }

                    packageFormatter.WritePackage(package, context.Output, baseUrl, feedName, select);
                    return;
                }
                else
                {
                    packageFormatter.WriteQuery(packageResults, context.Output, methodName, baseUrl, feedName, inlineCount, select);
                }
            }
            else
            {
                /*
                 * The data needs to be translated by each adapter (in order) which requires
                 * an intermediary stream...
                 */

                var tempStream = new MemoryStream();
                // Adapters read text, so the formatter writes into a UTF-8 buffer first instead of
                // into the response.
                var tempWriter = new StreamWriter(tempStream, Encoding.UTF8);

                if (singlePackage)
                {
                    var package = packageResults.FirstOrDefault();
                    if (package == null)
                    {
                        ODataHandler2.WriteError(context, 404, "Package not found.");
                        return;
                    }
                    packageFormatter.WritePackage(package, tempWriter, baseUrl, feedName, select);
                }
                else 
                {
                    packageFormatter.WriteQuery(packageResults, tempWriter, methodName, baseUrl, feedName, inlineCount, select);
                }

                // The writer is flushed and the buffer rewound so the first adapter reads
                // everything from the start.
                tempWriter.Flush();
                tempStream.Position = 0;

                var currentStream = new StreamReader(tempStream, Encoding.UTF8);

                // Each adapter consumes the current reader and returns a reader. The result is
                // copied into a new buffer, which becomes the input of the next adapter. With
                // adapters A then B, the path is formatter, then A, then B, then the response.
                foreach (var a in adapters)
                {
                    // Each adapter object is rebuilt from the configuration XML stored for it,
                    // once per request.
                    var adapter = (ODataAdapterBase)Persistence.DeserializeFromPersistedObjectXml(a.FeedAdapter_Configuration);

                    using (var result = adapter.Adapt(currentStream))
                    {
                        var adaptedStream = new MemoryStream();
                        var adaptedWriter = new StreamWriter(adaptedStream, Encoding.UTF8);
                        ODataHandler2.Copy(result, adaptedWriter);
                        adaptedStream.Position = 0;
                        // The copied output is rewound and wrapped as the input for the next
                        // adapter, or for the final copy to the response.
                        currentStream = new StreamReader(adaptedStream, Encoding.UTF8);
                    }
                }

                ODataHandler2.Copy(currentStream, context.Output);
            }
        }

        /// <summary>
        /// Turns a `$select` list into a case-insensitive set: " Id, Version,,Title " gives Id,
        /// Version and Title. An empty or whitespace value gives null.
        /// </summary>
        private static HashSet<string> GetSelectSet(string select)
        {
            if (string.IsNullOrWhiteSpace(select))
                return null;

            var segments = select.Split(',');
            var properties = segments.Select(p => p.Trim()).Where(p => !string.IsNullOrEmpty(p));
            return properties.ToHashSet(StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Discards anything already written or added to the context, then sets the status code and
        /// description and writes the message as the plain-text body. In a batch this replaces only
        /// the current part.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void WriteError(ODataResponseContext context, int statusCode, string message)
        {
            context.ClearResponse();
            context.StatusCode = statusCode;
            context.StatusDescription = message;
            context.ContentType = "text/plain";
            context.Output.Write(message);
        }

        /// <summary>
        /// Builds the Atom service document: one workspace titled Default, holding one collection
        /// whose href is Packages. It is saved without indentation as UTF-8 with no byte order
        /// mark.
        /// </summary>
        private static byte[] GetFeedRoot()
        {
            var atom = XNamespace.Get("http://www.w3.org/2005/Atom");
            var app = XNamespace.Get("http://www.w3.org/2007/app");

            using (var ms = new SlimMemoryStream())
            using (var writer = XmlWriter.Create(ms, new XmlWriterSettings { Indent = false, Encoding = new UTF8Encoding(false) }))
            {
                var doc = new XDocument(
                    new XElement(app + "service",
                        new XElement(app + "workspace",
                            new XElement(atom + "title", "Default"),
                            new XElement(app + "collection",
                                new XAttribute("href", "Packages"),
                                new XElement(atom + "title", "Packages")
                            )
                        )
                    )
                );


                doc.Save(writer);
                writer.Flush();

                return ms.ToArray();
            }
        }

        /// <summary>
        /// Builds the EDMX metadata that NuGet clients read. One entity type, V2FeedPackage, is
        /// keyed by Id and Version, and there is one entity set, Packages. Every other method of
        /// IODataEndpoint is listed as a GET function import returning a collection of packages.
        /// </summary>
        private static byte[] GetMetadata()
        {
            // Packages is excluded because it is already described by the Packages entity set
            // rather than as a function.
            var methods = from m in typeof(IODataEndpoint<ProGetFeedPackage>).GetMethods()
                          where m.Name != "Packages"
                          select m;

            using (var ms = new SlimMemoryStream())
            using (var writer = XmlWriter.Create(ms, new XmlWriterSettings { Indent = false, Encoding = new UTF8Encoding(false) }))
            {
                // Parameter types are written as Edm. plus the CLR type name, so string becomes
                // Edm.String and bool becomes Edm.Boolean. The properties use the same rule,
                // giving for example Edm.Int32 and Edm.DateTime.
                var doc = new XDocument(
                    new XElement(EdmxNamespace + "Edmx", new XAttribute("Version", "1.0"),
                        new XElement(EdmxNamespace + "DataServices",
                            new XAttribute(DataServicesMetadataNamespace + "MaxDataServiceVersion", "2.0"),
                            new XAttribute(DataServicesMetadataNamespace + "DataServiceVersion", "2.0"),
                            new XElement(EdmNamespace + "Schema", new XAttribute("Namespace", "NuGetGallery"),
                                new XElement(EdmNamespace + "EntityType",
                                    new XAttribute(DataServicesMetadataNamespace + "HasStream", "true"),
                                    new XAttribute("Name", "V2FeedPackage"),
                                    new XElement(EdmNamespace + "Key",
                                        new XElement(EdmNamespace + "PropertyRef", new XAttribute("Name", "Id")),
                                        new XElement(EdmNamespace + "PropertyRef", new XAttribute("Name", "Version"))
                                    ),
                                    GetProperty("Id", typeof(string), false, "SyndicationTitle", "text", false),
                                    GetProperty("Version", typeof(string), false),
                                    GetProperty("Title", typeof(string), true),
                                    GetProperty("Authors", typeof(string), true, "SyndicationAuthorName", "text", false),
                                    GetProperty("IconUrl", typeof(string), true),
                                    GetProperty("LicenseUrl", typeof(string), true),
                                    GetProperty("ProjectUrl", typeof(string), true),
                                    GetProperty("DownloadCount", typeof(int), false),
                                    GetProperty("RequireLicenseAcceptance", typeof(bool), false),
                                    GetProperty("Description", typeof(string), true),
                                    GetProperty("Summary", typeof(string), true, "SyndicationSummary", "text", false),
                                    GetProperty("ReleaseNotes", typeof(string), true),
                                    GetProperty("Published", typeof(DateTime), false),
                                    GetProperty("LastUpdated", typeof(DateTime), false, "SyndicationUpdated", "text", false),
                                    GetProperty("Dependencies", typeof(string), true),
                                    GetProperty("PackageHash", typeof(string), true),
                                    GetProperty("PackageSize", typeof(long), false),
                                    GetProperty("Copyright", typeof(string), true),
                                    GetProperty("Tags", typeof(string), true),
                                    GetProperty("IsAbsoluteLatestVersion", typeof(bool), false),
                                    GetProperty("IsLatestVersion", typeof(bool), false),
                                    GetProperty("Listed", typeof(bool), false)
                                ),
                                new XElement(EdmNamespace + "EntityContainer",
                                    new XAttribute("Name", "V2FeedContext"),
                                    new XAttribute(DataServicesMetadataNamespace + "IsDefaultEntityContainer", "true"),
                                    new XElement(EdmNamespace + "EntitySet",
                                        new XAttribute("Name", "Packages"),
                                        new XAttribute("EntityType", "NuGetGallery.V2FeedPackage")
                                    ),
                                    from m in methods
                                    select new XElement(EdmNamespace + "FunctionImport",
                                        new XAttribute("Name", m.Name),
                                        new XAttribute(DataServicesMetadataNamespace + "HttpMethod", "GET"),
                                        new XAttribute("EntitySet", "Packages"),
                                        new XAttribute("ReturnType", "Collection(NuGetGallery.V2FeedPackage)"),
                                        from p in m.GetParameters()
                                        select new XElement(EdmNamespace + "Parameter",
                                            new XAttribute("Name", p.Name),
                                            new XAttribute("Type", "Edm." + p.ParameterType.Name)
                                        )
                                    )
                                )
                            )
                        )
                    )
                );

                doc.Save(writer);
                writer.Flush();

                // The bytes are taken after the writer is flushed, so the whole document is
                // included.
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Declares one entity property; its EDM type comes from the CLR type name.
        /// </summary>
        private static XElement GetProperty(string name, Type type, bool nullable)
        {
            return new XElement(EdmNamespace + "Property",
                new XAttribute("Name", name),
                new XAttribute("Type", "Edm." + type.Name),
                new XAttribute("Nullable", nullable ? "true" : "false")
            );
        }

        /// <summary>
        /// Adds OData feed-customization attributes that map the property onto an Atom element,
        /// such as Id onto the entry title. When keepInContent is false, the value is also left out
        /// of the entry's property content.
        /// </summary>
        private static XElement GetProperty(string name, Type type, bool nullable, string targetPath, string contentKind, bool keepInContent)
        {
            var property = GetProperty(name, type, nullable);
            property.SetAttributeValue(DataServicesMetadataNamespace + "FC_TargetPath", targetPath);
            property.SetAttributeValue(DataServicesMetadataNamespace + "FC_ContentKind", contentKind);
            property.SetAttributeValue(DataServicesMetadataNamespace + "FC_KeepInContent", keepInContent ? "true" : "false");
            return property;
        }

        /// <summary>
        /// Copies all text from the reader in 4096-character chunks until Read returns 0. It
        /// flushes at the end so buffered characters reach the underlying stream before the caller
        /// rewinds or reads it.
        /// </summary>
        private static void Copy(TextReader reader, TextWriter writer)
        {
            var buffer = new Char[4096];
            int charsRead = reader.Read(buffer, 0, buffer.Length);
            while (charsRead > 0)
            {
                writer.Write(buffer, 0, charsRead);
                charsRead = reader.Read(buffer, 0, buffer.Length);
            }

            writer.Flush();
        }

        /// <summary>
        /// Unmarshals an OData method parameter into the PackageQueryOptions.
        /// </summary>
        /// <param name="idList">String containing method arguments.</param>
        /// <param name="offset">Position to start parsing from.</param>
        /// <param name="output">Dictionary to store identified values.</param>
        private static void ParseIdList(string idList, ref int offset, IDictionary<string, string> output)
        {
            // Works as a small state machine over the argument list. It reads a property name up
            // to '=' and then a single-quoted value, in which '' stands for one quote. Each
            // finished pair is stored in the output dictionary. On return, offset points just past
            // the closing ')' or at the end of the string. For Id='It''s',Version='1.0') the
            // result is Id = It's and Version = 1.0.
            var temp = new StringBuilder();
            string currentProperty = null;
            bool inString = false;

            while (offset < idList.Length)
            {
                char c = idList[offset];

                if (currentProperty == null /* in property name */)
                {
                    if (c == ',' || char.IsWhiteSpace(c))
                        /* NOOP, we skip these */;
                    else if (c == ')')
                    {
                        /* End of property list, increment past closing bracket and then exit */
                        offset++;
                        return;
                    }
                    else if (c == '=')
                    {
                        /* Start of a new value */
                        currentProperty = temp.ToString();
                        // An '=' with no name before it makes the argument list invalid, and an
                        // exception is thrown.
                        if (string.IsNullOrWhiteSpace(currentProperty))
                            throw new InvalidOperationException();
                        temp.Clear();
                    }
                    else
                    {
                        /* Append to current property name */
                        temp.Append(c);
                    }
                }
                else  /* not in property name, in property value */
                {
                    // After '=' only whitespace may come before the opening quote. An unquoted
                    // value or an immediate ')' throws.
                    if (!inString)
                    {
                        if (!char.IsWhiteSpace(c))
                        {
                            if (c == ')')
                                throw new InvalidOperationException();
                            else if (c != '\'')
                                throw new InvalidOperationException();
                            else
                                inString = true;
                        }
                    }
                    else
                    {
                        if (c == '\'')
                        {
                            // Two quotes in a row inside a value are one literal quote. The extra
                            // offset step skips the second quote.
                            if (offset < (idList.Length - 1) && idList[offset + 1] == '\'')
                            {
                                /* Literal character, insert it and move on */
                                temp.Append('\'');
                                offset++;
                            }
                            else
                            {
                                /* End of property value */
                                var value = temp.ToString();

                                // A repeated property name overwrites the earlier value.
                                output[currentProperty] = value;

                                currentProperty = null;
                                inString = false;
                                temp.Clear();
                            }
                        }
                        else
                        {
                            temp.Append(c);
                        }
                    }
                }

                // Every branch ends here by moving one character on, including the step past the
                // quote that opens a value.
                offset++;
            }
        }

        /// <summary>
        /// Converts and unescapes <see cref="Uri.AbsolutePath"/> (which leaves some characters
        /// escaped, like '+' and '/') to the actual underlying string.
        /// </summary>
        /// <param name="url">url to process</param>
        /// <returns>Unescaped absolute path</returns>
        private static string UnescapeUrlAbsolutePath(Uri url)
        {
            // Unescapes each path segment separately. '+' becomes a space before percent-decoding,
            // and a decoded slash is written back as %2f, so the result still splits on real
            // separators only. For example, a%2Fb becomes a%2fb and My+Feed becomes My Feed.
            string[] slashSegments = url.AbsolutePath.Split('/');

            for (int i = 0; i < slashSegments.Length; i++)
            {
                slashSegments[i] = Uri.UnescapeDataString(slashSegments[i].Replace('+', ' '))
                                    .Replace("/", "%2f");
            }

            return string.Join("/", slashSegments);
        }

        #endregion

        #region Response Contexts

        /// <summary>
        /// The private constructor means only the nested WrappedResponse and BatchedResponse can
        /// derive from this class. Both share its URL and query parsing and differ only in where
        /// output goes.
        /// </summary>
        private abstract class ODataResponseContext
        {
            private ODataResponseContext(Uri uri)
            {
                this.Url = uri;
                this.AbsolutePath = UnescapeUrlAbsolutePath(uri);
                this.QueryString = new NameValueCollection();

                // The query string is parsed by hand from the URL. Each pair is split at its first
                // '=' only, so a=b=c gives a with value b=c. A piece with no '=' is dropped, and a
                // later duplicate key replaces an earlier one.
                var query = (uri.Query ?? string.Empty).TrimStart(new char[] { '?' });
                var segments = query.Split('&');
                var splitBy = segments.Select(p => p.Split(new[] { '=' }, 2)).Where(p => p.Length == 2);
                // Keys and values are percent-decoded here, but '+' is not turned into a space.
                var queryPairs = splitBy.Select(p => new KeyValuePair<string, string>(Uri.UnescapeDataString(p[0]), Uri.UnescapeDataString(p[1])));

                foreach (var p in queryPairs)
                    this.QueryString[p.Key] = p.Value;
            }

            /// <summary>
            /// URL originally requested from client.
            /// </summary>
            public Uri Url { get; private set; }

            /// <summary>
            /// URL-decoded absolute path, except that slashes (/) are not decoded properly.
            /// </summary>
            /// <see cref="UnescapeUrlAbsolutePath"/>
            public string AbsolutePath { get; private set; }

            /// <summary>
            /// Query-string that is currently being queried; may differ from value in Url if
            /// this is a virtual response.
            /// </summary>
            public NameValueCollection QueryString { get; private set; }

            /// <summary>
            /// Creates a response context from the specified HTTP context.
            /// </summary>
            /// <param name="context">Wrapped context.</param>
            /// <returns>Response context.</returns>
            public static ODataResponseContext FromContext(System.Web.HttpContext context)
            {
                // Used once per HTTP request for the outer, real response.
                return new WrappedResponse(context);
            }

            /// <summary>
            /// Creates a response context for a batched response.
            /// </summary>
            /// <param name="parent">Parent response context.</param>
            /// <param name="url">Requested URL</param>
            /// <param name="boundary">Boundary for OutputStream content messages.</param>
            /// <returns>Response context.</returns>
            public static ODataResponseContext ForBatch(ODataResponseContext parent, string url, string boundary)
            {
                // Used once per batch part; the part's URL replaces the outer request's URL and
                // query string.
                return new BatchedResponse(new Uri(url), parent, boundary);
            }

            /// <summary>
            /// Gets or sets the HTTP status code of the output returned to the client.
            /// </summary>
            public abstract int StatusCode { get; set; }
            /// <summary>
            /// Gets or sets the HTTP status string of the output returned to the client.
            /// </summary>
            public abstract string StatusDescription { get; set; }
            /// <summary>
            /// Gets or sets the HTTP MIME type of the output stream.
            /// </summary>
            public abstract string ContentType { get; set; }
            /// <summary>
            /// Gets the text-based writer for writing output to the client.
            /// </summary>
            public abstract System.IO.TextWriter Output { get; }
            /// <summary>
            /// Gets access to the raw output stream.
            /// </summary>
            public abstract Stream OutputStream { get; }
            /// <summary>
            /// Gets access to the raw input stream.
            /// </summary>
            public abstract Stream InputStream { get; }

            /// <summary>
            /// Clear any HTTP headers or buffered messages.
            /// </summary>
            public abstract void ClearResponse();
            /// <summary>
            /// Add an HTTP header to the output stream.
            /// </summary>
            /// <param name="name">Name of the HTTP header.</param>
            /// <param name="value">Value for the HTTP header.</param>
            public abstract void AddHeader(string name, string value);
            /// <summary>
            /// Called to complete the response.
            /// </summary>
            public abstract void Complete();

            /// <summary>
            /// Passes each member straight to the ASP.NET request and response. Output therefore
            /// reaches the client directly, and Complete has nothing to do.
            /// </summary>
            private sealed class WrappedResponse : ODataResponseContext
            {
                private System.Web.HttpResponse response;
                private System.Web.HttpRequest request;

                public WrappedResponse(System.Web.HttpContext context) : base(context.Request.Url)
                {
                    this.response = context.Response;
                    this.request = context.Request;
                }

                public override int StatusCode 
                { 
                    get { return this.response.StatusCode; } 
                    set { this.response.StatusCode = value; }
                }
                public override string StatusDescription 
                { 
                    get { return this.response.StatusDescription; }
                    // The description is passed through NuGetApi.GetSafeStatusDescription before
                    // it is set on the response.
                    set { this.response.StatusDescription = NuGetApi.GetSafeStatusDescription(value); } 
                }
                public override string ContentType 
                { 
                    get { return this.response.ContentType; } 
                    set { this.response.ContentType = value; }
                }
                public override System.IO.TextWriter Output 
                { 
                    get { return this.response.Output; } 
                }
                public override Stream OutputStream 
                { 
                    get { return this.response.OutputStream; }
                }
                public override Stream InputStream
                {
                    get { return this.request.InputStream; }
                }
                public override void ClearResponse()
                {
                    this.response.Clear();
                }
                public override void AddHeader(string name, string value)
                {
                    this.response.AddHeader(name, value);
                }
                public override void Complete()
                {
                }
            }
            /// <summary>
            /// Buffers one batch part's body in memory, along with its status and extra headers.
            /// Complete writes the part's envelope and then the buffered bytes into the parent
            /// response.
            /// </summary>
            private sealed class BatchedResponse : ODataResponseContext
            {
                private StreamWriter output;
                private ODataResponseContext parent;
                private string boundary;
                /// <summary>
                /// Holds the part's body. Output writes into it as UTF-8 text, and OutputStream
                /// exposes the same bytes for raw writes such as the cached XML documents.
                /// </summary>
                private SlimMemoryStream outputStream = new SlimMemoryStream();
                private Dictionary<string, string> additionalHeaders = new Dictionary<string, string>();

                public BatchedResponse(Uri uri, ODataResponseContext parent, string boundary)
                    : base(uri)
                {
                    // AutoFlush keeps text written through Output in the stream at all times, so
                    // the Content-Length read in Complete counts it.
                    this.output = new StreamWriter(this.outputStream, new UTF8Encoding(false)) { AutoFlush = true };
                    this.parent = parent;
                    this.boundary = boundary;
                    // A part is 200 OK unless WriteError sets another status. ContentType starts
                    // null, which gives an empty Content-Type line.
                    this.StatusCode = 200;
                    this.StatusDescription = "OK";
                }

                public override int StatusCode { get; set; }
                public override string StatusDescription { get; set; }
                public override string ContentType { get; set; }
                public override TextWriter Output
                {
                    get { return this.output; }
                }
                public override Stream OutputStream
                {
                    get { return this.outputStream; }
                }
                public override Stream InputStream
                {
                    // Batch parts have no request body, so anything that tries to read one gets
                    // NotSupportedException.
                    get { throw new NotSupportedException(); }
                }

                /// <summary>
                /// Empties the buffer and drops added headers, but keeps the status, description
                /// and content type that WriteError then overwrites.
                /// </summary>
                public override void ClearResponse()
                {
                    this.additionalHeaders.Clear();
                    this.outputStream.Position = 0;
                    this.outputStream.SetLength(0);
                }
                public override void AddHeader(string name, string value)
                {
                    // Line breaks are removed from values so each header stays on a single line of
                    // the multipart body.
                    this.additionalHeaders[name] = (value ?? string.Empty).Replace('\n', ' ').Replace("\r", string.Empty);
                }
                /// <summary>
                /// Writes the part delimiter, the part headers, the part's HTTP status line and its
                /// headers into the parent's text output. It then copies the buffered body bytes
                /// straight to the parent's stream.
                /// </summary>
                public override void Complete()
                {
                    var writer = this.parent.Output;
                    writer.WriteLine("--" + boundary);
                    writer.WriteLine("Content-Type: application/http");
                    writer.WriteLine("Content-Transfer-Encoding: binary");
                    writer.WriteLine();
                    writer.WriteLine("HTTP/1.1 " + this.StatusCode + " " + NuGetApi.GetSafeStatusDescription(this.StatusDescription));
                    writer.WriteLine("Content-Type: " + this.ContentType);
                    // The length is the byte count of the buffered body, which AutoFlush has kept
                    // complete.
                    writer.WriteLine("Content-Length: " + this.outputStream.Length);
                    foreach (var pair in this.additionalHeaders)
                    {
                        writer.WriteLine(pair.Key + ": " + pair.Value);
                    }
                    writer.WriteLine();
                    // The parent's text writer must be flushed before raw bytes go to its stream,
                    // or the body could land ahead of the headers.
                    writer.Flush();
                    this.outputStream.Position = 0;
                    // The buffer is rewound first, because writing left its position at the end.
                    this.outputStream.CopyTo(this.parent.OutputStream);
                }
            }
        }

        #endregion
    }
}
