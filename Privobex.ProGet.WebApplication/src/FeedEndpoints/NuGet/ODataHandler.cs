/*
 * Serves a NuGet V2 OData feed over HTTP. ProcessRequestAsync first checks the view privilege,
 * then handles either one request or a multipart $batch body that it splits into GET sub-requests;
 * each request goes through ProcessVirtualRequestAsync. That method strips a trailing $metadata or
 * $count, reads the method name and any parenthesised key list from the path, runs the matching
 * ODataQueryHandler query, and writes the results as JSON or Atom. All output goes through an
 * ODataResponseContext: the wrapped form buffers the whole body (gzipped if the client accepts it)
 * and sends it with a Content-Length in Complete, while a batched form buffers one part and copies
 * it, framed, into its parent. Complete must run once per context after all writing, children
 * before their parent.
 */
using System.Collections.Specialized;
using System.Diagnostics.CodeAnalysis;
using System.IO.Compression;
using System.Net;
using System.Runtime.CompilerServices;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Xml;
using System.Xml.Linq;
using Privobex.ProGet.Feeds.NuGet.V2;
using Privobex.ProGet.Feeds.NuGet.V2.OData;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.NuGet;

internal static partial class ODataHandler
{
    /// <summary>
    /// XML namespaces for the $metadata document: EDM for schema elements, EDMX for the outer
    /// wrapper, and the data-services metadata namespace for attributes such as HasStream,
    /// DataServiceVersion and the FC_ property mappings.
    /// </summary>
    private static readonly XNamespace EdmNamespace = XNamespace.Get("http://schemas.microsoft.com/ado/2006/04/edm");
    private static readonly XNamespace EdmxNamespace = XNamespace.Get("http://schemas.microsoft.com/ado/2007/06/edmx");
    private static readonly XNamespace DataServicesMetadataNamespace = XNamespace.Get("http://schemas.microsoft.com/ado/2007/08/dataservices/metadata");

    /// <summary>
    /// Neither document depends on the request, so each is built once on first use and the same
    /// byte array is written for every root or root $metadata request.
    /// </summary>
    private static readonly Lazy<byte[]> RootMetadata = new(GetMetadata);
    private static readonly Lazy<byte[]> FeedRoot = new(GetFeedRoot);

    /// <summary>
    /// Entry point for a feed's OData URL. Authorization is checked before the body is read:
    /// anonymous callers get 401, signed-in users without the privilege get 403, and both carry a
    /// Basic challenge naming the feed.
    /// </summary>
    public static async Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, Feeds.NuGet.NuGetFeed feed, string relativeUrl)
    {
        if (!apiContext.IsAuthorizedForTask(ProGetSecuredTask.Feeds_ViewFeed, feed.FeedId))
        {
            if (apiContext.IsAnonymous)
                WriteError(context, feed, 401, "You must log in to issue this request because the anonymous user does not have the Feeds_ViewFeed privilege.");
            else
                WriteError(context, feed, 403, "You are not authorized to view this feed because the user " + apiContext.UsernameForDownloadRecords + " does not have the Feeds_ViewFeed privilege.");

            // The challenge is added after WriteError has cleared the response and written the
            // error text, so the client can retry with credentials for this feed.
            context.Response.AppendHeader("WWW-Authenticate", "Basic realm=\"ProGet Feed " + feed.FeedName + "\"");
            return;
        }

        // Buffers the body in memory (gzipped when Accept-Encoding mentions gzip) until Complete
        // runs at the end of this method.
        var odataContext = ODataResponseContext.FromContext(context);
        context.Response.AddCacheResponseHeaders(HttpCacheability.Private);

        // Tested on the unescaped absolute path rather than relativeUrl; a $batch body holds
        // several GET requests, and each one is answered as one part of a multipart response.
        if (odataContext.AbsolutePath.EndsWith("$batch", StringComparison.OrdinalIgnoreCase))
        {
            var reader = new StreamReader(context.Request.InputStream, PrivobexLib.UTF8Encoding);

            // Takes the value after "boundary=" up to the next semicolon, e.g. "multipart/mixed;
            // boundary=batch_1" gives "batch_1".
            var match = BoundaryRegex().Match(context.Request.ContentType);
            if (!match.Success)
            {
                WriteError(odataContext, feed, 400, "Batch request is missing boundary identifier.");
                return;
            }

            var boundary = match.Groups[1].Value;
            // A new response boundary is made for each batch, separate from the one the client
            // sent.
            var responseBoundary = "batchresponse_" + Guid.NewGuid().ToString();
            context.Response.ContentType = "multipart/mixed; boundary=" + responseBoundary;

            // Each pass reads one part: delimiter line, part headers, request line, then the inner
            // request's headers. The loop ends only on the closing "--boundary--" line and returns
            // on the first malformed part.
            while (true)
            {
                var line = reader.ReadLine();
                // An opening delimiter falls through to parse the part below; only the closing
                // delimiter or anything else needs action.
                if (line == "--" + boundary)
                {

                }
                else if (line == "--" + boundary + "--")
                {
                    break;
                }
                else
                {
                    // Also reached at end of stream, where ReadLine returns null, so a body
                    // without its closing delimiter is rejected.
                    WriteError(odataContext, feed, 400, "Batch request does not begin with boundary.");
                    return;
                }

                // Part header names compare case-insensitively, and a repeated name keeps its last
                // value.
                var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

                line = reader.ReadLine();
                // Part headers end at the first empty line, or at end of stream.
                while (!string.IsNullOrEmpty(line))
                {
                    // Splits at the first colon and drops spaces after it, e.g. "Content-Type:
                    // application/http" gives "Content-Type" and "application/http".
                    var headerMatch = HeaderRegex().Match(line);
                    if (!headerMatch.Success)
                    {
                        WriteError(odataContext, feed, 400, "Batch request has invalid HTTP header.");
                        return;
                    }

                    headers[headerMatch.Groups[1].Value] = headerMatch.Groups[2].Value;
                    line = reader.ReadLine();
                }

                // A missing header yields null, which fails the comparison and rejects the part.
                if (!string.Equals(headers.GetValueOrDefault("Content-Type"), "application/http", StringComparison.OrdinalIgnoreCase))
                {
                    WriteError(odataContext, feed, 400, "Batch requests must have application/http Content-Type.");
                    return;
                }

                if (!string.Equals(headers.GetValueOrDefault("Content-Transfer-Encoding"), "binary", StringComparison.OrdinalIgnoreCase))
                {
                    WriteError(odataContext, feed, 400, "Batch requests must have binary Content-Transfer-Encoding.");
                    return;
                }

                line = reader.ReadLine();
                // The match ignores case, so "get" is accepted too. Group 1 is the target, e.g.
                // "GET Packages()?$top=5 HTTP/1.1" gives "Packages()?$top=5".
                match = HttpUrlRegex().Match(line ?? string.Empty);
                if (!match.Success)
                {
                    WriteError(odataContext, feed, 400, "Expected standard HTTP GET request.");
                    return;
                }

                // The inner request's headers are read and dropped up to its blank line, so the
                // next read expects the next delimiter.
                line = reader.ReadLine();
                while (!string.IsNullOrEmpty(line))
                {
                    line = reader.ReadLine();
                }

                // The target is resolved against the outer URL: "Packages()" becomes a sibling of
                // $batch, while an absolute target stays as it is.
                var batchContext = ODataResponseContext.ForBatch(odataContext, match.Groups[1].Value, responseBoundary);
                // The outer path without "$batch", e.g. "/nuget/feed/$batch" gives "/nuget/feed/".
                var batchBasePath = odataContext.AbsolutePath[..^"$batch".Length];
                // When the inner path is under that base, the "$batch" at the end of relativeUrl
                // is replaced by the remainder: relativeUrl "$batch" with inner path
                // "/nuget/feed/Packages()" gives "Packages()". Otherwise the absolute path is
                // passed on unchanged.
                var batchRelativeUrl = batchContext.AbsolutePath.StartsWith(batchBasePath, StringComparison.OrdinalIgnoreCase)
                    ? relativeUrl[..^"$batch".Length] + batchContext.AbsolutePath[batchBasePath.Length..]
                    : batchContext.AbsolutePath;
                await ProcessVirtualRequestAsync(batchContext, feed, batchRelativeUrl);
                // Copies this part, with its framing headers, into the outer buffer; it must
                // follow the sub-request so that all of its output is included.
                batchContext.Complete();
            }

            // The closing delimiter follows the last part.
            odataContext.Output.WriteLine();
            odataContext.Output.WriteLine("--" + responseBoundary + "--");
        }
        else
        {
            await ProcessVirtualRequestAsync(odataContext, feed, relativeUrl);
        }

        // Sends the buffered body with its Content-Length; nothing reaches the client before this
        // point.
        odataContext.Complete();
    }

    /// <summary>
    /// Handles one request through context, which is either the real response or one batch part, so
    /// it writes only through that abstraction and never to the HTTP response directly.
    /// </summary>
    private static async Task ProcessVirtualRequestAsync(ODataResponseContext context, Feeds.NuGet.NuGetFeed feed, string relativeUrl)
    {
        var absoluteUrl = relativeUrl;
        var isMetadata = false;
        var isCount = false;

        // The suffix is removed before the method is parsed, so "Packages()/$count" leaves
        // "Packages()/" and still names Packages.
        if (absoluteUrl.EndsWith("$metadata", StringComparison.OrdinalIgnoreCase))
        {
            isMetadata = true;
            absoluteUrl = absoluteUrl[..^"$metadata".Length];
        }
        else if (absoluteUrl.EndsWith("$count", StringComparison.OrdinalIgnoreCase))
        {
            isCount = true;
            absoluteUrl = absoluteUrl[..^"$count".Length];
        }

        // For $count the parsed options are copied with CountOnly set, and the copy is used from
        // here on.
        var queryOptions = QueryOptions.FromQueryString(context.QueryString);
        if (isCount)
            queryOptions = new NuGetQueryOptions(queryOptions) { CountOnly = true };

        // Group 1 is the leading letters (the method name), group 2 is a "(" right after them, and
        // group 3 is everything after the next slash. For
        // "Packages(Id='A',Version='1.0')/Description" they are "Packages", "(" and "Description".
        var match = UrlRegex().Match(absoluteUrl);

        if (!match.Success)
        {
            WriteError(context, feed, 400, "The OData URL was not properly formed.");
            return;
        }

        var methodName = Uri.UnescapeDataString(match.Groups[1].Value);

        // An empty method name is the feed root: the cached service document, or the cached EDMX
        // when $metadata was requested.
        if (string.IsNullOrEmpty(methodName))
        {
            context.ContentType = "text/xml";

            if (isMetadata)
                context.OutputStream.Write(RootMetadata.Value, 0, RootMetadata.Value.Length);
            else
                context.OutputStream.Write(FeedRoot.Value, 0, FeedRoot.Value.Length);
            return;
        }

        var encodedIdList = match.Groups[2];
        if (encodedIdList.Success)
        {
            // Starts one character past the "(": for "Packages(Id='A',Version='1.0')" the paren is
            // at index 8, so parsing begins at 9 and adds Id=A and Version=1.0 to PropertyValues.
            var offset = encodedIdList.Index + 1;
            ParseIdList(absoluteUrl, ref offset, queryOptions.PropertyValues);
        }

        // Created after the key list is parsed, so the key values are already in queryOptions when
        // the handler receives it.
        var service = new ODataQueryHandler(queryOptions, feed);

        ICombinedQueryResults<ProGetFeedPackageV2> packageResults;

        if (string.Equals(methodName, nameof(IODataEndpoint.Packages), StringComparison.OrdinalIgnoreCase))
        {
            packageResults = await service.Packages();
        }
        else if (string.Equals(methodName, "Search", StringComparison.OrdinalIgnoreCase))
        {
            // OData string arguments arrive quoted: searchTerm='json' becomes json. Trim removes
            // every leading and trailing apostrophe, and a missing argument becomes an empty
            // string.
            var searchTerm = (context.QueryString["searchTerm"] ?? string.Empty).Trim('\'');
            var targetFramework = (context.QueryString["targetFramework"] ?? string.Empty).Trim('\'');
            var includePrereleaseStr = context.QueryString["includePrerelease"] ?? string.Empty;
            // A missing or unparseable includePrerelease leaves the flag false; the same holds for
            // the other boolean arguments below.
            bool.TryParse(includePrereleaseStr, out var includePrereleaseParsed);

            packageResults = await service.Search(searchTerm, targetFramework, includePrereleaseParsed);
        }
        else if (string.Equals(methodName, "FindPackagesById", StringComparison.OrdinalIgnoreCase))
        {
            var idStr = (context.QueryString["id"] ?? string.Empty).Trim('\'');

            packageResults = await service.FindPackagesById(idStr);
        }
        else if (string.Equals(methodName, "GetUpdates", StringComparison.OrdinalIgnoreCase))
        {
            // Each GetUpdates argument is passed on as one string with only its outer quotes
            // removed.
            var packageIdsStr = (context.QueryString["packageIds"] ?? string.Empty).Trim('\'');
            var versionsStr = (context.QueryString["versions"] ?? string.Empty).Trim('\'');
            var includePrereleaseStr = context.QueryString["includePrerelease"] ?? string.Empty;
            var includeAllVersionsStr = context.QueryString["includeAllVersions"] ?? string.Empty;
            var targetFrameworksStr = (context.QueryString["targetFrameworks"] ?? string.Empty).Trim('\'');
            var versionConstraintsStr = (context.QueryString["versionConstraints"] ?? string.Empty).Trim('\'');
            bool.TryParse(includePrereleaseStr, out var includePrereleaseParsed);
            bool.TryParse(includeAllVersionsStr, out var includeAllVersionsParsed);

            packageResults = await service.GetUpdates(packageIdsStr, versionsStr, includePrereleaseParsed, includeAllVersionsParsed, targetFrameworksStr, versionConstraintsStr);
        }
        else if (string.Equals(methodName, "package-ids", StringComparison.OrdinalIgnoreCase))
        {
            // Answers with a plain JSON array of package ids rather than an OData feed.
            var partialIdStr = (context.QueryString["partialId"] ?? string.Empty).Trim('\'');
            var includePrereleaseStr = context.QueryString["includePrerelease"] ?? string.Empty;
            bool.TryParse(includePrereleaseStr, out var includePrereleaseParsed);

            packageResults = await service.Packages();

            // Filters the full package list: prerelease versions are kept only when asked for, ids
            // must contain partialId with an ordinal, case-sensitive match, and an empty partialId
            // matches every id. The result passes through ToSortedSet.
            var result = packageResults
                .Where(p => includePrereleaseParsed || !p.IsPrerelease)
                .Where(p => p.Id.Contains(partialIdStr))
                .Select(p => p.Id)
                .ToSortedSet()
                .ToArray();

            context.ContentType = "application/json";

            // Connector errors don't fail the request; their messages are joined into one response
            // header.
            if (packageResults.Errors.Any())
                context.AddHeader("x-pgconnectorerror", string.Join(", ", packageResults.Errors.Select(e => e.Message)));

            JsonSerializer.Serialize<string[]>(context.OutputStream, result);

            return;
        }
        else
        {
            // Any other method name gets a 404.
            WriteError(context, feed, 404, "OData method is not implemented.");
            return;
        }

        // Count mode writes only TotalCount as plain text, or 0 when no total is known.
        if (queryOptions.CountOnly)
        {
            context.ContentType = "text/plain";
            context.Output.Write(packageResults.TotalCount.GetValueOrDefault());
        }
        else
        {
            IPackageFormatter<ProGetFeedPackageV2> packageFormatter;
            // Only $format=json, in any case, picks JSON; any other value or no value gives Atom.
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

            // Links in the output are built from this base. Trailing slashes are trimmed, then
            // "/nuget/" and the escaped feed name with a slash are appended, so a feed named "My
            // Feed" ends in "/nuget/My%20Feed/".
            var baseUrl = AH.CoalesceString(ProGetConfig.Web.BaseUrl, context.Url.GetLeftPart(UriPartial.Authority)).TrimEnd('/') + "/nuget/";
            baseUrl += Uri.EscapeUriString(feed.FeedName) + "/";

            // Exactly Id and Version in the key list mean a lookup of one entity, written as a
            // single entry; any other set of key values is written as a query result.
            var singlePackage = queryOptions.PropertyValues.Count == 2
                && queryOptions.PropertyValues.ContainsKey(nameof(Metadata.Id))
                && queryOptions.PropertyValues.ContainsKey(nameof(Metadata.Version));

            // A path after the slash, such as "Description", writes only that property of the
            // results.
            var propertyMatch = match.Groups[3];
            if (propertyMatch.Success)
                packageFormatter.WriteProperty(packageResults, context.Output, baseUrl, feed.FeedName, propertyMatch.Value);
            else
                WriteQueryResults(packageFormatter, context, packageResults, methodName, baseUrl, feed.FeedName, queryOptions.InlineCount, GetSelectSet(queryOptions.Select), singlePackage);
        }

        // The body is still held in the context's buffer at this point, so this header can be
        // added after writing.
        if (packageResults.Errors.Any())
            context.AddHeader("x-pgconnectorerror", string.Join(", ", packageResults.Errors.Select(e => e.Message)));
    }

    /// <summary>
    /// In single-package mode, writes the first result or a 404 when there is none; passing a null
    /// feed keeps that 404 out of the feed log.
    /// </summary>
    private static void WriteQueryResults(IPackageFormatter<ProGetFeedPackageV2> packageFormatter, ODataResponseContext context, ISequenceSubset<ProGetFeedPackageV2> packageResults, string methodName, string baseUrl, string feedName, InlineCountMode inlineCount, ISet<string> select, bool singlePackage)
    {
        if (singlePackage)
        {
            var package = packageResults.FirstOrDefault();
            if (package == null)
            {
                WriteError(context, null, 404, "Package not found.");
                return;
            }

            packageFormatter.WritePackage(package, context.Output, baseUrl, feedName, select);
        }
        else
        {
            packageFormatter.WriteQuery(packageResults, context.Output, methodName, baseUrl, feedName, inlineCount, select);
        }
    }

    /// <summary>
    /// Splits $select at commas, trims each name and drops empty ones, e.g. "Id, Version,,Title"
    /// gives {Id, Version, Title} compared case-insensitively. A null or blank value returns null
    /// rather than an empty set.
    /// </summary>
    private static HashSet<string>? GetSelectSet(string? select)
    {
        if (string.IsNullOrWhiteSpace(select))
            return null;

        return select.Split(',').Select(p => p.Trim()).Where(p => !string.IsNullOrEmpty(p)).ToHashSet(StringComparer.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Logs only when a feed is given, joining message and fullMessage with a blank line; the body
    /// is fullMessage when given, else message. Output written earlier is discarded.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void WriteError(ODataResponseContext context, Feeds.NuGet.NuGetFeed? feed, int statusCode, string message, string? fullMessage = null)
    {
        if (feed != null)
            WUtil.LogFeedException(statusCode, feed, context.HttpContext, new HttpException(statusCode, message + "\n\n" + fullMessage));

        // For the wrapped response this also resets the buffer and the gzip stream, so only the
        // error text is sent; for a batch part it drops that part's body and extra headers.
        context.ClearResponse();
        context.StatusCode = statusCode;
        context.ContentType = "text/plain";
        context.Output.Write(fullMessage ?? message);
    }
    /// <summary>
    /// Same behaviour, but writes straight to the HTTP response; used for authorization failures,
    /// before any ODataResponseContext exists.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static void WriteError(AhHttpContext context, Feeds.NuGet.NuGetFeed? feed, int statusCode, string message, string? fullMessage = null)
    {
        if (feed != null)
            WUtil.LogFeedException(statusCode, feed, context, new HttpException(statusCode, message + "\n\n" + fullMessage));

        context.Response.Clear();
        context.Response.StatusCode = statusCode;
        context.Response.ContentType = "text/plain";
        context.Response.Output.Write(fullMessage ?? message);
    }

    /// <summary>
    /// Builds the AtomPub service document: one workspace titled "Default" holding a single
    /// "Packages" collection, written as unindented UTF-8.
    /// </summary>
    private static byte[] GetFeedRoot()
    {
        var atom = XNamespace.Get("http://www.w3.org/2005/Atom");
        var app = XNamespace.Get("http://www.w3.org/2007/app");

        using var stream = new MemoryStream();

        var settings = new XmlWriterSettings
        {
            Indent = false,
            Encoding = PrivobexLib.UTF8Encoding
        };

        // The writer is disposed before ToArray so all its bytes are flushed into the stream.
        using (var writer = XmlWriter.Create(stream, settings))
        {
            var doc = new XDocument(
                new XElement(
                    app + "service",
                    new XElement(
                        app + "workspace",
                        new XElement(
                            atom + "title",
                            "Default"
                        ),
                        new XElement(
                            app + "collection",
                            new XAttribute("href", "Packages"),
                            new XElement(
                                atom + "title",
                                "Packages"
                            )
                        )
                    )
                )
            );

            doc.Save(writer);
        }

        return stream.ToArray();
    }
    /// <summary>
    /// Builds the EDMX document: a V2FeedPackage entity keyed by Id and Version with its typed
    /// properties, a Packages entity set, and one GET FunctionImport per public IODataEndpoint
    /// method, with parameters taken by reflection.
    /// </summary>
    private static byte[] GetMetadata()
    {
        // Packages is left out because it is exposed as the entity set rather than as a function.
        var methods = typeof(IODataEndpoint).GetMethods().Where(m => m.Name != nameof(IODataEndpoint.Packages));

        using var stream = new MemoryStream();

        var settings = new XmlWriterSettings
        {
            Indent = false,
            Encoding = PrivobexLib.UTF8Encoding
        };

        using (var writer = XmlWriter.Create(stream, settings))
        {
            var doc = new XDocument(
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
                                    new XElement(
                                        EdmNamespace + "PropertyRef",
                                        new XAttribute("Name", nameof(Metadata.Id))
                                    ),
                                    new XElement(
                                        EdmNamespace + "PropertyRef",
                                        new XAttribute("Name", nameof(Metadata.Version))
                                    )
                                ),
                                GetProperty(nameof(Metadata.Id), typeof(string), false, "SyndicationTitle", "text", false),
                                GetProperty(nameof(Metadata.Version), typeof(string), false),
                                GetProperty(nameof(Metadata.NormalizedVersion), typeof(string), false),
                                GetProperty(nameof(Metadata.Title), typeof(string), true),
                                GetProperty(nameof(Metadata.Authors), typeof(string), true, "SyndicationAuthorName", "text", false),
                                GetProperty(nameof(Metadata.Icon), typeof(string), true),
                                GetProperty(nameof(Metadata.IconUrl), typeof(string), true),
                                GetProperty(nameof(Metadata.License), typeof(string), true),
                                GetProperty(nameof(Metadata.LicenseUrl), typeof(string), true),
                                GetProperty(nameof(Metadata.ProjectUrl), typeof(string), true),
                                GetProperty(nameof(Metadata.ReportAbuseUrl), typeof(string), true),
                                GetProperty(nameof(Metadata.GalleryDetailsUrl), typeof(string), true),
                                GetProperty(nameof(Metadata.DownloadCount), typeof(int), false),
                                GetProperty(nameof(Metadata.VersionDownloadCount), typeof(int), false),
                                GetProperty(nameof(Metadata.RequireLicenseAcceptance), typeof(bool), false),
                                GetProperty(nameof(Metadata.Description), typeof(string), true),
                                GetProperty(nameof(Metadata.Language), typeof(string), true),
                                GetProperty(nameof(Metadata.Summary), typeof(string), true, "SyndicationSummary", "text", false),
                                GetProperty(nameof(Metadata.ReleaseNotes), typeof(string), true),
                                GetProperty(nameof(Metadata.Published), typeof(DateTime), false),
                                GetProperty(nameof(Metadata.Created), typeof(DateTime), false),
                                GetProperty(nameof(Metadata.LastUpdated), typeof(DateTime), false, "SyndicationUpdated", "text", false),
                                GetProperty(nameof(Metadata.Dependencies), typeof(string), true),
                                GetProperty(nameof(Metadata.PackageHash), typeof(string), true),
                                GetProperty(nameof(Metadata.PackageSize), typeof(long), false),
                                GetProperty(nameof(Metadata.PackageHashAlgorithm), typeof(string), false),
                                GetProperty(nameof(Metadata.Copyright), typeof(string), true),
                                GetProperty(nameof(Metadata.Tags), typeof(string), true),
                                GetProperty(nameof(Metadata.IsAbsoluteLatestVersion), typeof(bool), false),
                                GetProperty(nameof(Metadata.IsLatestVersion), typeof(bool), false),
                                GetProperty(nameof(Metadata.IsPrerelease), typeof(bool), false),
                                GetProperty(nameof(Metadata.Listed), typeof(bool), false)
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
                                methods.Select(
                                    m => new XElement(
                                        EdmNamespace + "FunctionImport",
                                        new XAttribute("Name", m.Name),
                                        new XAttribute(DataServicesMetadataNamespace + "HttpMethod", "GET"),
                                        new XAttribute("EntitySet", "Packages"),
                                        new XAttribute("ReturnType", "Collection(NuGetGallery.V2FeedPackage)"),
                                        m.GetParameters().Select(
                                            p => new XElement(
                                                EdmNamespace + "Parameter",
                                                new XAttribute("Name", p.Name),
                                                new XAttribute("Type", "Edm." + p.ParameterType.Name)
                                            )
                                        )
                                    )
                                )
                            )
                        )
                    )
                )
            );

            doc.Save(writer);
        }

        return stream.ToArray();
    }

    /// <summary>
    /// Writes one EDM property whose type name is "Edm." plus the CLR type name: int gives
    /// Edm.Int32, long gives Edm.Int64, bool gives Edm.Boolean and string gives Edm.String.
    /// </summary>
    private static XElement GetProperty(string name, Type type, bool nullable)
    {
        return new(
            EdmNamespace + "Property",
            new XAttribute("Name", name),
            new XAttribute("Type", "Edm." + type.Name),
            new XAttribute("Nullable", nullable ? "true" : "false")
        );
    }
    /// <summary>
    /// Adds the feed-customisation attributes that map a property onto an Atom element; for
    /// example, Id is mapped to SyndicationTitle and is not kept in the content.
    /// </summary>
    private static XElement GetProperty(string name, Type type, bool nullable, string targetPath, string contentKind, bool keepInContent)
    {
        var el = GetProperty(name, type, nullable);
        el.SetAttributeValue(DataServicesMetadataNamespace + "FC_TargetPath", targetPath);
        el.SetAttributeValue(DataServicesMetadataNamespace + "FC_ContentKind", contentKind);
        el.SetAttributeValue(DataServicesMetadataNamespace + "FC_KeepInContent", keepInContent ? "true" : "false");
        return el;
    }

    /// <summary>
    /// Parses Name='value' pairs up to a closing ")", storing each pair in output and leaving
    /// offset just past the ")". Commas and whitespace between pairs are skipped. It throws
    /// InvalidOperationException for an empty name, an unquoted value, or ")" straight after "=".
    /// Without a ")", it stops at the end of the string and keeps only the pairs already closed.
    /// </summary>
    private static void ParseIdList(string idList, ref int offset, IDictionary<string, string> output)
    {
        var buffer = new StringBuilder();
        string? name = null;
        var quoted = false;

        while (offset < idList.Length)
        {
            char c = idList[offset];

            if (name == null)
            {
                if (c == ',' || char.IsWhiteSpace(c))
                {

                }
                else if (c == ')')
                {
                    offset++;
                    return;
                }
                else if (c == '=')
                {
                    name = buffer.ToString();
                    if (string.IsNullOrWhiteSpace(name))
                        throw new InvalidOperationException();
                    buffer.Clear();
                }
                else
                {
                    buffer.Append(c);
                }
            }
            else if (!quoted)
            {
                if (char.IsWhiteSpace(c))
                {

                }
                else if (c == ')')
                {
                    throw new InvalidOperationException();
                }
                else if (c != '\'')
                {
                    throw new InvalidOperationException();
                }
                else
                {
                    quoted = true;
                }
            }
            else
            {
                if (c == '\'')
                {
                    // A doubled apostrophe inside a value is one literal apostrophe, so 'O''Brien'
                    // gives O'Brien. This increment and the one at the loop end step over both
                    // characters.
                    if (offset < idList.Length - 1 && idList[offset + 1] == '\'')
                    {
                        buffer.Append('\'');
                        offset++;
                    }
                    else
                    {
                        // A closing apostrophe stores the pair; a repeated name overwrites its
                        // earlier value.
                        var value = buffer.ToString();
                        output[name] = value;
                        name = null;
                        quoted = false;
                        buffer.Clear();
                    }
                }
                else
                {
                    buffer.Append(c);
                }
            }

            offset++;
        }
    }
    private static string UnescapeUrlAbsolutePath(Uri url)
    {
        // This is similar to the naive "UnescapeDataString(url.AbsolutePath)", which
        // is problematic because it breaks URLs with escaped forward slashes (%2f).
        // So before unescaping, we escape the forward slashes; this theoretically
        // could cause a problem in the same scenario because escaped backslashes
        // will also be escaped, but the gains are bigger than the risks.

        var segments = url.AbsolutePath.Split('/');
        // Each segment is decoded separately with '+' turned into a space first, and a decoded
        // slash is re-escaped: "a%2fb" becomes "a/b" and then "a%2fb", so it stays inside one
        // segment.
        for (var i = 0; i < segments.Length; i++)
            segments[i] = Uri.UnescapeDataString(segments[i].Replace('+', ' ')).Replace("/", "%2f");

        return string.Join("/", segments);
    }

    [GeneratedRegex(@"^((?<1>[a-zA-Z]*)(?<2>\(?)[^/]*(/(?<3>.+))?)?", RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant)]
    private static partial Regex UrlRegex();

    [GeneratedRegex(@"\bboundary=(?<1>[^;]+)", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant)]
    private static partial Regex BoundaryRegex();

    [GeneratedRegex(@"^(?<1>[^:]+):\s*(?<2>.*)$", RegexOptions.ExplicitCapture | RegexOptions.Compiled)]
    private static partial Regex HeaderRegex();

    [GeneratedRegex(@"^GET\s+(?<1>.+)\sHTTP/1\.1$", RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant)]
    private static partial Regex HttpUrlRegex();

    /// <summary>
    /// Holds one request's URL, parsed once: AbsolutePath is decoded per segment, and QueryString
    /// is read from the raw query. The constructor is private, so only the two nested kinds exist,
    /// made through FromContext and ForBatch.
    /// </summary>
    private abstract class ODataResponseContext
    {
        private ODataResponseContext(Uri uri)
        {
            this.Url = uri;
            this.AbsolutePath = UnescapeUrlAbsolutePath(uri);

            this.QueryString = [];

            // Pairs without "=" are dropped, keys and values are decoded with UnescapeDataString
            // (which leaves '+' as it is), and a repeated key keeps its last value; "?id='A'&x"
            // gives only id = 'A'.
            var pairs = (uri.Query ?? string.Empty)
                .TrimStart('?')
                .Split('&')
                .Select(p => p.Split(['='], 2))
                .Where(p => p.Length == 2)
                .Select(p => new KeyValuePair<string, string>(Uri.UnescapeDataString(p[0]), Uri.UnescapeDataString(p[1])));

            foreach (var p in pairs)
                this.QueryString[p.Key] = p.Value;
        }

        public Uri Url { get; private set; }
        public string AbsolutePath { get; private set; }
        public NameValueCollection QueryString { get; private set; }

        public abstract int StatusCode { get; set; }
        public abstract string StatusDescription { get; }
        public abstract string ContentType { get; set; }
        public abstract TextWriter Output { get; }
        public abstract Stream OutputStream { get; }
        public abstract Stream InputStream { get; }
        internal abstract AhHttpContext HttpContext { get; }

        public abstract void ClearResponse();
        public abstract void AddHeader(string name, string value);
        public abstract void Complete();

        public static ODataResponseContext FromContext(AhHttpContext context)
        {
            return new WrappedResponse(context);
        }

        /// <summary>
        /// The batch target is resolved against the parent URL, so a relative target inherits its
        /// scheme, host and path.
        /// </summary>
        public static ODataResponseContext ForBatch(ODataResponseContext parent, string url, string boundary)
        {
            return new BatchedResponse(new Uri(parent.Url, url), parent, boundary);
        }

        /// <summary>
        /// Wraps the real response, collecting all body bytes in rawStream (through gzip when
        /// enabled) so the total length is known before anything is sent.
        /// </summary>
        private sealed class WrappedResponse : ODataResponseContext
        {
            private readonly AhHttpResponse response;
            private readonly AhHttpRequest request;
            private readonly bool gzip;
            private readonly MemoryStream rawStream = new();
            private GZipStream? gzipStream;
            private TextWriter? textWriter;

            public WrappedResponse(AhHttpContext context)
                : base(context.Request.Url)
            {
                this.response = context.Response;
                this.request = context.Request;
                this.HttpContext = context;

                var encoding = context.Request.Headers["Accept-Encoding"] ?? string.Empty;
                // Any occurrence of "gzip" in the header turns compression on; quality values are
                // not read.
                if (encoding.Contains("gzip", StringComparison.OrdinalIgnoreCase))
                    this.gzip = true;

                this.InitializeStreams();
            }

            public override int StatusCode
            {
                get => this.response.StatusCode;
                set => this.response.StatusCode = value;
            }
            public override string StatusDescription => this.response.StatusDescription;
            public override string ContentType
            {
                get => this.response.ContentType;
                set => this.response.ContentType = value;
            }
            /// <summary>
            /// Output wraps OutputStream, and text written through it reaches the buffer only when
            /// the writer flushes or is disposed.
            /// </summary>
            public override TextWriter Output => this.textWriter!;
            public override Stream OutputStream => (Stream?)this.gzipStream ?? this.rawStream;
            public override Stream InputStream => this.request.InputStream;
            internal override AhHttpContext HttpContext { get; }

            public override void ClearResponse()
            {
                this.response.Clear();
                this.InitializeStreams();
            }
            public override void AddHeader(string name, string value)
            {
                this.response.AddHeader(name, value);
            }
            /// <summary>
            /// Sends the buffered body once, with an explicit Content-Length and response buffering
            /// turned off.
            /// </summary>
            public override void Complete()
            {
                // Disposing the writer flushes it and closes the gzip stream, which writes the
                // gzip footer while rawStream stays open. Without gzip it closes rawStream, whose
                // ToArray still works after closing.
                this.Output.Dispose();
                var completedBytes = this.rawStream.ToArray();
                this.response.BufferOutput = false;
                this.response.AppendHeader("Content-Length", completedBytes.Length.ToString());
                this.response.OutputStream.Write(completedBytes, 0, completedBytes.Length);
            }

            /// <summary>
            /// Runs at construction and on every ClearResponse. It empties the buffer, starts a new
            /// GZipStream over it in gzip mode, and makes a new writer; text left unflushed in the
            /// previous writer is dropped.
            /// </summary>
            [MemberNotNull(nameof(textWriter))]
            private void InitializeStreams()
            {
                if (this.gzip)
                {
                    // A new compressor is needed because a GZipStream cannot be rewound after data
                    // was written through it.
                    this.gzipStream?.Dispose();
                    this.rawStream.SetLength(0);
                    this.rawStream.Position = 0;
                    this.gzipStream = new GZipStream(this.rawStream, CompressionLevel.Fastest, leaveOpen: true);
                    this.response.AppendHeader("Content-Encoding", "gzip");
                }
                else
                {
                    this.rawStream.SetLength(0);
                    this.rawStream.Position = 0;
                }
                this.textWriter = new StreamWriter(this.OutputStream, PrivobexLib.UTF8Encoding);
            }
        }

        /// <summary>
        /// One batch part's response, buffered in a temporary stream. It starts as 200 OK, and its
        /// extra headers are kept apart until Complete writes them into the part.
        /// </summary>
        private sealed class BatchedResponse : ODataResponseContext
        {
            private readonly Privobex.IO.TemporaryStream outputStream = new();
            private readonly StreamWriter output;
            private readonly Dictionary<string, string> additionalHeaders = [];
            private readonly ODataResponseContext parent;
            private readonly string boundary;

            public BatchedResponse(Uri uri, ODataResponseContext parent, string boundary)
                : base(uri)
            {
                // AutoFlush puts text in outputStream at once, so its Length stays right for
                // Content-Length and text keeps its order with bytes written directly to
                // OutputStream. This encoding writes no byte-order mark.
                this.output = new StreamWriter(outputStream, new UTF8Encoding(false)) { AutoFlush = true };
                this.parent = parent;
                this.boundary = boundary;
                this.StatusCode = 200;
                this.StatusDescription = "OK";
            }

            public override int StatusCode { get; set; }
            public override string StatusDescription { get; }
            public override string? ContentType { get; set; }
            public override TextWriter Output => this.output;
            public override Stream OutputStream => this.outputStream;
            public override Stream InputStream => throw new NotSupportedException();
            internal override AhHttpContext HttpContext => this.parent.HttpContext;

            public override void ClearResponse()
            {
                this.additionalHeaders.Clear();
                this.outputStream.Position = 0;
                this.outputStream.SetLength(0);
            }
            public override void AddHeader(string name, string value)
            {
                // Line breaks are removed so a header value can't break the part's header block.
                this.additionalHeaders[name] = (value ?? string.Empty).Replace('\n', ' ').Replace("\r", string.Empty);
            }
            /// <summary>
            /// Writes the part framing and the inner HTTP status and headers through the parent's
            /// text writer, then copies the body bytes into the parent's stream.
            /// </summary>
            public override void Complete()
            {
                var output = this.parent.Output;
                output.WriteLine("--" + this.boundary);
                output.WriteLine("Content-Type: application/http");
                output.WriteLine("Content-Transfer-Encoding: binary");
                output.WriteLine();
                output.WriteLine($"HTTP/1.1 {this.StatusCode} {this.StatusDescription}");
                output.WriteLine("Content-Type: " + this.ContentType);
                output.WriteLine("Content-Length: " + this.outputStream.Length);
                foreach (var additionalHeader in this.additionalHeaders)
                {
                    output.WriteLine(additionalHeader.Key + ": " + additionalHeader.Value);
                }
                output.WriteLine();
                // The framing text must be flushed before the raw bytes are copied, or the body
                // would land ahead of its own headers in the parent buffer.
                output.Flush();

                this.outputStream.Position = 0;
                this.outputStream.CopyTo(this.parent.OutputStream);
            }
        }
    }

    /// <summary>
    /// Exception that carries an HttpStatusCode alongside its message.
    /// </summary>
    private sealed class HandlerException(HttpStatusCode statusCode, string message) : Exception(message)
    {
        public HttpStatusCode StatusCode { get; } = statusCode;
    }
}
