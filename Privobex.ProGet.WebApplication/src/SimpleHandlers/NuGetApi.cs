/*
 * Serves a NuGet-style package endpoint over HTTP: GET downloads a .nupkg, PUT publishes one, and
 * DELETE removes one. ProcessRequest first checks the license, then lets RequestData.Parse resolve
 * the feed, package ID and version from the URL path, and then dispatches by HTTP method. Failures
 * surface as HandlerException and become a status code plus a status description with control
 * characters replaced. Downloads go through either NuGetFeed2 or the feed's package store,
 * depending on the feed's Legacy_Indicator. On the way the stream may pass through download
 * adapters, symbol stripping and, for deploy feeds, a rewrite that adds an install script, before
 * it is transmitted and the download is recorded. Uploads authenticate with a feed API key or a
 * user:password header, run push adapters, then install the package.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Runtime.CompilerServices;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Web;
using System.Web.SessionState;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Data.StoredProcedures;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Extensibility.Adapters.Feeds;
using Privobex.ProGet.Extensibility.PackageStores;
using Privobex.ProGet.Packages;
using Privobex.ProGet.Web;
using Privobex.ProGet.WebApplication.Security;
using Privobex.ProGet.WebApplication.Security.UserDirectory;
using Privobex.NuGet.Packages;
using Privobex.NuGet;
using Privobex.Web.PageFree;
using System.Text.RegularExpressions;
using Privobex.Web.Handlers;
using Privobex.IO;
using ICSharpCode.SharpZipLib.Zip;
using System.IO;
using Privobex.Data;
using Privobex.ProGet.Extensibility;
using System.IO.Packaging;

namespace Privobex.ProGet.WebApplication.SimpleHandlers
{
    /// <summary>
    /// Routes /api/v2/package requests here. The regex attribute captures a feed name and an
    /// optional ID/version pair from the path after the root, the same shape that UrlRegex parses
    /// again in RequestData.Parse.
    /// </summary>
    [AlternateUrl("/api/v2/package", RedirectType = RedirectType.PreserveMethod)]
    [RegexUrl("/api/v2/package", @"/(?<1>[^/]+)(/(?<2>[^/]+)/(?<3>[^/]+)/?)?/?$")]
    [CanonicalUrl("/api/v2/package/")]
    internal sealed class NuGetApi : IHttpHandler
    {
        private const string RootUrl = "/api/v2/package";
        private const string UrlRegexText = @"/(?<1>[^/]+)(/(?<2>[^/]+)/(?<3>[^/]+)/?)?/?$";

        /// <summary>
        /// Accepts paths under either /api/v2/package or /nuget, ignoring case. Group 1 is the feed
        /// name; groups 2 and 3 (ID and version) sit inside one optional group, so they match
        /// together or not at all. Example: /nuget/Main/Foo/1.2.3/ gives feed Main, ID Foo and
        /// version 1.2.3, while /api/v2/package/Main gives only the feed. ExplicitCapture keeps the
        /// outer alternation groups unnumbered, so the numbered groups stay 1 to 3.
        /// </summary>
        private static readonly LazyRegex UrlRegex = new LazyRegex(
            @"^((/api/v2/package)|(/nuget))/(?<1>[^/]+)(/(?<2>[^/]+)/(?<3>[^/]+)/?)?/?$",
            RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant
        );
        /// <summary>
        /// Selects the zip entries that StripSymbols removes: anything under src/, and .pdb files
        /// under lib/. For example, src/Foo/Bar.cs and lib/net45/Foo.pdb match, but
        /// lib/net45/Foo.dll does not. It is matched against the zip entry name, which has no
        /// leading slash.
        /// </summary>
        private static readonly LazyRegex StripSymbolRegex = new LazyRegex(
            @"^((src/.*$)|(lib/.*\.pdb$))",
            RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant
        );
        /// <summary>
        /// Matches the package part URIs that the deploy conversion leaves in place: relationship
        /// parts under /_rels/, a top-level .nuspec or .nuspecx, the content-types part, and
        /// anything under /package/services/metadata/. Part URIs start with a slash, hence the
        /// leading one here. Every other part is moved, so /lib/a.dll becomes
        /// /tools/files/lib/a.dll.
        /// </summary>
        private static readonly LazyRegex ExcludeDeployRegex = new LazyRegex(
            @"^/((_rels/.*)|([^/]+\.nuspecx?)|(\[Content_Types\]\.xml)|(package/services/metadata/.+))$",
            RegexOptions.IgnoreCase | RegexOptions.ExplicitCapture | RegexOptions.Compiled | RegexOptions.CultureInvariant
        );

        /// <summary>
        /// Header carrying either the feed API key that AuthenticateUser compares or, when the feed
        /// has no key, a user:password pair. RequestData also copies its raw value into ApiKey.
        /// </summary>
        private const string ApiKeyHeader = "X-NUGET-APIKEY";

        /// <summary>
        /// The handler keeps no instance state. Every member below is static and works only on the
        /// HttpContext it is given, so one instance can serve many requests.
        /// </summary>
        bool IHttpHandler.IsReusable => true;

        /// <summary>
        /// Entry point for every request. The license is checked before the URL is parsed, so an
        /// invalid license yields 503 even for malformed paths. Parse flags differ per method: GET
        /// requires an ID, PUT requires neither ID nor version because the package comes from the
        /// request body, and DELETE requires both.
        /// </summary>
        public void ProcessRequest(HttpContext context)
        {
            try
            {
                if (!WUtil.Licensing.IsLicenseValid())
                    throw new HandlerException(HttpStatusCode.ServiceUnavailable, "The license key is invalid.");

                switch (context.Request.HttpMethod)
                {
                    case "GET":
                        ProcessGetRequest(context, RequestData.Parse(context, true, false));
                        break;
                    case "PUT":
                        ProcessPutRequest(context, RequestData.Parse(context, false, false));
                        break;
                    case "DELETE":
                        ProcessDeleteRequest(context, RequestData.Parse(context, true, true));
                        break;
                    default:
                        // Other methods get a 400 without throwing, so the response-clearing of
                        // the error paths below does not run.
                        context.Response.StatusCode = 400;
                        context.Response.StatusDescription = "Only GET, PUT, and DELETE are supported.";
                        break;
                }
            }
            catch (ThreadAbortException)
            {
                // ASP.NET raises ThreadAbortException for Response.End and similar calls.
                // Rethrowing here keeps it away from the general handler below, which would
                // otherwise rewrite the response as a 500.
                throw;
            }
            catch (HandlerException hex)
            {
                // Clearing the body and headers drops anything written before the failure, so the
                // response carries only the error status.
                context.Response.Clear();
                context.Response.ClearHeaders();
                context.Response.StatusCode = (int)hex.StatusCode;
                // The message goes into the HTTP status line, so it passes through
                // GetSafeStatusDescription first.
                context.Response.StatusDescription = GetSafeStatusDescription("There was an error processing the request: " + hex.Message);
            }
            catch (Exception ex)
            {
                context.Response.Clear();
                context.Response.ClearHeaders();
                // Any exception that is not a HandlerException becomes a 500, with the exception
                // message in the description.
                context.Response.StatusCode = 500;
                context.Response.StatusDescription = GetSafeStatusDescription("There was an error processing the request: " + ex.Message);
            }
        }

        /// <summary>
        /// Replaces control characters with spaces so the text can serve as a status description:
        /// every char from 0 to 31 except tab, plus 127. Example: "bad\r\ninput" becomes "bad
        /// input" with two spaces, so the length is kept at one space per replaced char. Null or
        /// empty input returns an empty string, and a string without control characters is returned
        /// as the same instance.
        /// </summary>
        internal static string GetSafeStatusDescription(string s)
        {
            if (string.IsNullOrEmpty(s))
                return string.Empty;

            // The list is created only when the first control character is found, so the common
            // case with none allocates nothing.
            List<int> controlCharIndexes = null;
            for (int i = 0; i < s.Length; i++)
            {
                var c = s[i];
                if ((c <= 31 && c != '\t') || c == 127)
                {
                    if (controlCharIndexes == null)
                        controlCharIndexes = new List<int>();

                    controlCharIndexes.Add(i);
                }
            }

            if (controlCharIndexes == null)
                return s;

            // Replacement happens in a copy. The recorded positions stay valid because each char
            // is swapped for exactly one space.
            var buffer = new StringBuilder(s);
            foreach (var index in controlCharIndexes)
            {
                buffer[index] = ' ';
            }

            return buffer.ToString();
        }

        /// <summary>
        /// Serves a package download. It needs Feeds_DownloadPackage on the feed, looks the package
        /// up, then takes one of two paths chosen by the feed's Legacy_Indicator. Non-legacy feeds
        /// go through NuGetFeed2; legacy feeds use the feed's package store with a file-name cache.
        /// Both paths can fall back to downloading from the package's connector URL.
        /// </summary>
        private static void ProcessGetRequest(HttpContext context, RequestData urlData)
        {
            var feedContext = PackageContext.GetFeedPackageContext(urlData.Feed.Feed_Name);

            // An unauthorized request gets a 401 with a Basic challenge naming the feed, so
            // clients can retry with credentials. This branch returns instead of throwing, so the
            // error body written by WriteError is kept.
            if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_DownloadPackage, feedContext.FeedId))
            {
                WriteError(context, 401, $"You are not authorized to view this feed because the user {WebUserContext.UserInfo.UserName} does not have the Feeds_ViewFeed privilege.");
                context.Response.AddHeader("WWW-Authenticate", $"Basic realm=\"ProGet Feed {urlData.Feed.Feed_Name}\"");
                return;
            }

            // Without a URL version, the lookup filters on the ID and IsLatestVersion, with single
            // quotes doubled so that O'Brien becomes 'O''Brien' inside the filter literal. With a
            // version, it matches the ID and the version's original string. Either lookup can
            // leave this null, and each branch below treats that differently.
            ProGetFeedPackage package;

            // If they are asking for the latest, then use the database to find it; a version is not necessarily specified in this case.
            if (urlData.PackageVersion == null)
            {
                package = feedContext.Query(new PackageQueryOptions
                {
                    Filter = $"(Id eq '{urlData.PackageId.Replace("'", "''")}') and IsLatestVersion",
                    Top = 1
                }).FirstOrDefault();
            }
            else
            {
                package = feedContext.Query(
                    new PackageQueryOptions
                    {
                        PropertyValues =
                    {
                        { nameof(ProGetFeedPackage.Id), urlData.PackageId },
                        { nameof(ProGetFeedPackage.Version), urlData.PackageVersion.OriginalString }
                    }
                    }
                ).FirstOrDefault();
            }
            // The Feeds row is loaded because the feed type, symbol, legacy and cache indicators
            // read below live there. First throws on an empty result, which ends as a 500.
            var feed = StoredProcs.Feeds_GetFeed(feedContext.FeedId).Execute().Feeds.First();

            // The URL's version text takes precedence over the stored version, and it is null when
            // neither exists. Example: ID Foo with version 1.2.3 gives the file name
            // Foo.1.2.3.nupkg.
            var packageVersionText = urlData.PackageVersion != null ? urlData.PackageVersion.OriginalString : package?.Version.ToString();
            var packageFileName = (package?.Id ?? urlData.PackageId) + "." + packageVersionText + ".nupkg";
            // True means symbols are kept: stripping happens below only when this is false. It is
            // true for cached packages, for feeds whose type is not NuGet, for feeds with
            // StripSymbolFiles_Indicator off, or when the query string's includeSymbols equals
            // YN.Yes, compared ignoring case.
            var stripSymbols = (package != null && package.IsCached) || feed.FeedType_Code != FeedTypes.NuGet || !(bool)(YNIndicator)feed.StripSymbolFiles_Indicator || string.Equals(context.Request.QueryString["includeSymbols"], YN.Yes, StringComparison.OrdinalIgnoreCase);

            // On the non-legacy path the package row must exist, since every step below reads its
            // flags.
            if (!(bool)(YNIndicator)feed.Legacy_Indicator)
            {
                if (package == null)
                    throw new HandlerException(HttpStatusCode.NotFound, "The package could not be located.");

                // Project packages are built from deployment data when a matching project and
                // release exist; otherwise the normal download continues. A successful project
                // transmission returns before RecordPackageDownload.
                if (package.IsProjectPackage)
                {
                    if (TransmitProjectPackageStream(context, urlData, feed, packageFileName))
                        return;
                }

                using (var packageFeed = new NuGetFeed2(feed))
                {
                    // While true, the package is fetched through its connector further down. Local
                    // packages turn it off, unless the store has no file and the package is marked
                    // cached.
                    var checkCache = true;

                    if (package.IsLocalPackage)
                    {
                        checkCache = false;

                        using (var stream = packageFeed.OpenPackage(package.Id, package.Version))
                        {
                            if (stream != null)
                            {
                                // Deploy feeds get the install-script rewrite, so download
                                // adapters and symbol stripping are not applied on this branch.
                                if (feed.FeedType_Code == FeedTypes.ProGetDeploy)
                                {
                                    var deployPackage = GetProGetDeployPackage(stream, package, feed);

                                    context.Response.TransmitStream(deployPackage, packageFileName, "application/zip");
                                }
                                else
                                {
                                    // Cached copies of remote packages go out unchanged, without
                                    // adapters or stripping.
                                    if (package.IsCached)
                                    {
                                        context.Response.TransmitStream(stream, packageFileName, "application/zip");
                                    }
                                    else
                                    {
                                        // Download adapters run first; symbols are then removed
                                        // from the adapted result only when stripSymbols is false.
                                        using (var adaptedStream = AdaptPackage(stream, feed))
                                        {
                                            if (!stripSymbols)
                                            {
                                                using (var strippedStream = StripSymbols(adaptedStream))
                                                {
                                                    context.Response.TransmitStream(strippedStream, packageFileName, "application/zip");
                                                }
                                            }
                                            else
                                            {
                                                context.Response.TransmitStream(adaptedStream, packageFileName, "application/zip");
                                            }
                                        }
                                    }
                                }
                            }
                            else if (!package.IsCached)
                            {
                                // A local package that is not cached is expected in the store, so
                                // a missing file counts as a server error rather than a 404.
                                throw new HandlerException(HttpStatusCode.InternalServerError, "Cannot find the package in the package store.");
                            }
                            else
                            {
                                // A cached package missing from the store is fetched again from
                                // its connector below.
                                checkCache = true;
                            }
                        }
                    }

                    if (checkCache)
                    {
                        // The download is buffered in a temporary stream sized from PackageSize so
                        // it can be rewound, once for caching and once for transmitting.
                        using (var packageStream = TemporaryStream.Create(package.PackageSize))
                        {
                            using (var downloader = new ConnectorWebClient(package))
                            {
                                try
                                {
                                    using (var stream = downloader.OpenRead(package.DownloadUrl))
                                    {
                                        stream.CopyTo(packageStream);
                                    }
                                }
                                catch
                                {
                                    // Any download failure is reported as 503, naming the
                                    // connector URL looked up from the package's connector ID
                                    // property, or the word connector when no row comes back.
                                    var connectorId = package.GetPropertyValueOrDefault<int?>("ProGetConnectorId");
                                    var connector = StoredProcs.Connectors_GetConnector(connectorId).Execute().Connectors_Extended.FirstOrDefault();
                                    var connectorNm = connector != null ? connector.Connector_Url : "connector";
                                    throw new HandlerException(HttpStatusCode.ServiceUnavailable, "Cannot download package from " + connectorNm);
                                }

                                // Caching is attempted only when the feed caches connector
                                // packages, and a failure there does not stop the transmission.
                                if ((bool)(YNIndicator)feed.Cache_Connectors_Indicator)
                                {
                                    // Rewound because copying the download left the position at
                                    // the end.
                                    packageStream.Position = 0;
                                    try
                                    {
                                        packageFeed.CachePackage(packageStream);
                                    }
                                    catch
                                    {
                                        // the download stream is already streamed and we can't go back, so the error is
                                        // merely ignored
                                    }
                                }

                                // Rewound again because caching may have read the stream to its
                                // end.
                                packageStream.Position = 0;
                                context.Response.TransmitStream(packageStream, packageFileName, "application/zip");
                            }
                        }
                    }
                }

                // Reached after every non-legacy transmission except the early return for project
                // packages.
                RecordPackageDownload(context, package, feed);
            }
            else
            {
                // Legacy path. Deploy feeds try the project package before the lookup result is
                // checked, so a project release can be served even when no package row exists.
                if (feed.FeedType_Code == FeedTypes.ProGetDeploy)
                {
                    if (TransmitProjectPackageStream(context, urlData, feed, packageFileName))
                        return;
                }

                // The store is created from the feed and disposed when the legacy path finishes.
                using (var packageStore = feed.CreatePackageStore())
                {
                    // Remote or unknown packages are first looked for in the store's cache under
                    // the computed file name, such as Foo.1.2.3.nupkg.
                    if (package == null || !package.IsLocalPackage)
                    {
                        using (var stream = packageStore.OpenReadFromCache(packageFileName))
                        {
                            if (stream != null)
                            {
                                context.Response.TransmitStream(stream, packageFileName, "application/zip");
                                // A cache hit for a package without a row is served but not
                                // recorded, because recording needs the package.
                                if (package != null)
                                    RecordPackageDownload(context, package, feed);
                                return;
                            }
                        }

                        // With no cache hit and no package row, there is nothing to serve.
                        if (package == null)
                            throw new HandlerException(HttpStatusCode.NotFound, "The package could not be located.");
                    }

                    if (package.IsLocalPackage)
                    {
                        // Declared outside the try so that the finally block disposes whichever
                        // stream is current after adapters, stripping or the deploy conversion
                        // replaced it.
                        Stream stream = null;

                        try
                        {
                            stream = packageStore.OpenRead(package.Id, package.Version);
                            // Same loop as AdaptPackage: each adapter reads the manifest and
                            // receives the rewound stream, and its output replaces the disposed
                            // previous stream.
                            var adapters = StoredProcs
                                .FeedAdapters_GetFeedAdapters(feed.Feed_Id)
                                .Execute()
                                .Where(a => a.FeedAdapterType_Code == FeedAdapterTypes.Download);
                            foreach (var setting in adapters)
                            {
                                var package2 = NuGetPackage.ReadFromNupkgFile(stream);
                                stream.Position = 0;
                                var adapter = (BeforeDownloadPackageAdapterBase)Persistence.DeserializeFromPersistedObjectXml(setting.FeedAdapter_Configuration);
                                var container = adapter.Adapt(new PackageContainer(package2, stream));
                                stream.Dispose();
                                stream = container.Stream;
                            }

                            // As on the non-legacy path, stripping runs only when stripSymbols is
                            // false. StripSymbols disposes its input only when it returns a new
                            // stream.
                            if (!stripSymbols)
                            {
                                stream = StripSymbols(stream);
                            }

                            // Rewound because the adapters and stripping can leave the position
                            // anywhere.
                            stream.Position = 0;

                            // Unlike the non-legacy path, the deploy conversion here runs after
                            // adapters and stripping have been applied.
                            if (feed.FeedType_Code == FeedTypes.ProGetDeploy)
                            {
                                stream = GetProGetDeployPackage(stream, package, feed);
                            }

                            context.Response.TransmitStream(stream, packageFileName, "application/zip");
                        }
                        finally
                        {
                            // Disposal errors are swallowed so they cannot replace the outcome of
                            // the transmission.
                            try
                            {
                                if (stream != null)
                                {
                                    stream.Dispose();
                                }
                            }
                            catch { }
                        }
                    }
                    else
                    {
                        // Holds the connector name used in the 503 message below.
                        var connectorNm = string.Empty;

                        try
                        {
                            var downloader = new ConnectorWebClient(package);
                            using (var origStream = downloader.OpenRead(package.DownloadUrl))
                            using (var tempMemoryStream = TemporaryStream.Create(package.PackageSize))
                            {
                                origStream.CopyTo(tempMemoryStream);
                                tempMemoryStream.Position = 0;

                                // cache first, since the stream will be processed by IIS after sending the response
                                if (feed.Cache_Connectors_Indicator == YN.Yes)
                                {
                                    using (var cache = packageStore.CreateInCache(packageFileName))
                                    {
                                        if (cache != null)
                                        {
                                            tempMemoryStream.CopyTo(cache);
                                            tempMemoryStream.Position = 0;
                                        }
                                    }
                                }

                                context.Response.TransmitStream(tempMemoryStream, packageFileName, "application/zip");
                            }
                        }
                        catch
                        {
                            // Every failure inside the try, including errors while writing the
                            // cache, becomes a 503 naming the connector URL, or the word connector
                            // when no row is found.
                            var connectorId = ((NuGetPackage)package).GetPropertyValueOrDefault<int?>("ProGetConnectorId");
                            var connector = StoredProcs.Connectors_GetConnector(connectorId).Execute().Connectors_Extended.FirstOrDefault();
                            connectorNm = connector != null ? connector.Connector_Url : "connector";
                            throw new HandlerException(HttpStatusCode.ServiceUnavailable, "Cannot download package from " + connectorNm);
                        }
                    }

                    // Reached for local packages and connector downloads; cache hits returned
                    // earlier.
                    RecordPackageDownload(context, package, feed);
                }
            }
        }

        /// <summary>
        /// Serves a package assembled from a project release instead of a stored file. Without a
        /// URL version, the version is recovered from the file name by cutting off .nupkg and then
        /// the ID plus its dot: Foo.1.2.3.nupkg with ID Foo yields 1.2.3. It returns false and
        /// writes nothing unless both a project and a release row come back, and callers then
        /// continue with the normal download.
        /// </summary>
        private static bool TransmitProjectPackageStream(HttpContext context, RequestData urlData, Feeds feed, string packageFileName)
        {
            var info = StoredProcs.Projects_GetDeploymentInfo(
                feed.Feed_Id,
                urlData.PackageId,
                urlData.PackageVersion != null
                    ? urlData.PackageVersion.ToString()
                    : packageFileName.Substring(0, packageFileName.Length - ".nupkg".Length).Substring(urlData.PackageId.Length + 1)
            ).Execute();

            var project = info.Projects_Extended.FirstOrDefault();
            var release = info.Releases_Extended.FirstOrDefault();

            if (project != null && release != null)
            {
                // The generated stream is disposed by the using block once transmission has been
                // issued.
                using (var stream = WUtil.PGDeploy.GetProjectPackage(project, release, info.ReleasePackages_Extended))
                {
                    context.Response.TransmitStream(stream, packageFileName, "application/zip");
                    return true;
                }
            }
            else
            {
                return false;
            }
        }

        /// <summary>
        /// Removes the entries matched by StripSymbolRegex. The first pass only reads, with
        /// IsStreamOwner false so that closing the zip leaves the stream open. With nothing to
        /// strip, the same stream is returned rewound. Otherwise the input is copied to a writable
        /// stream and disposed, and the edited copy is returned at position 0, so the caller owns
        /// only the returned stream.
        /// </summary>
        private static Stream StripSymbols(Stream packageStream)
        {
            var filesToStrip = new List<string>();

            using (var packageZip = new ZipFile(packageStream) { IsStreamOwner = false })
            {
                // Find the files to strip.
                foreach (ZipEntry entry in packageZip)
                {
                    // Directory entries are skipped; only file entries are candidates for removal.
                    if (entry.IsFile == false) continue;
                    var name = entry.Name;

                    if (StripSymbolRegex.IsMatch(name))
                        filesToStrip.Add(name);
                }
            }

            // Rewound so the stream starts at 0 on either return path, including the copy below.
            packageStream.Position = 0;

            // Return the stream as-is if there are no files to strip.
            if (filesToStrip.Count == 0)
                return packageStream;

            // Edits go to a writable copy because the input may not support writing. The input is
            // then disposed, since the copy replaces it.
            var writableStream = CreateWritableCopy(packageStream);
            packageStream.Dispose();

            using (var packageZipWrite = new ZipFile(writableStream) { IsStreamOwner = false })
            {
                // Deletions are queued after BeginUpdate and applied together by CommitUpdate.
                packageZipWrite.BeginUpdate();

                // Strip the files.
                foreach (var fileToDelete in filesToStrip)
                {
                    packageZipWrite.Delete(fileToDelete);
                }

                packageZipWrite.CommitUpdate();
            }

            writableStream.Position = 0;
            return writableStream;
        }

        /// <summary>
        /// Runs every Download-type adapter configured for the feed, in the order the stored
        /// procedure returns them. Each step reads the package manifest from the current stream,
        /// rewinds it, passes both to the deserialized adapter, disposes the old stream and
        /// continues with the adapter's output. With no adapters, the input is returned rewound;
        /// otherwise the input is already disposed and the caller owns the final adapter stream.
        /// </summary>
        private static Stream AdaptPackage(Stream packageStream, Feeds feed)
        {
            var adapters = StoredProcs.FeedAdapters_GetFeedAdapters(feed.Feed_Id).Execute().Where(a => a.FeedAdapterType_Code == FeedAdapterTypes.Download);
            foreach (var setting in adapters)
            {
                var package = NuGetPackage.ReadFromNupkgFile(packageStream);
                // Reading the manifest moves the position, so the adapter gets the stream back at
                // 0.
                packageStream.Position = 0;
                var adapter = (BeforeDownloadPackageAdapterBase)Persistence.DeserializeFromPersistedObjectXml(setting.FeedAdapter_Configuration);
                var container = adapter.Adapt(new PackageContainer(package, packageStream));
                packageStream.Dispose();
                packageStream = container.Stream;
            }

            packageStream.Position = 0;
            return packageStream;
        }

        /// <summary>
        /// Increments the download counter only for local packages. When statistics are enabled, it
        /// also logs the feed, ID, version, user name, client address and user agent, storing a
        /// null address or agent as an empty string.
        /// </summary>
        private static void RecordPackageDownload(HttpContext context, ProGetFeedPackage package, Feeds feed)
        {
            var version = package.Version.ToString();

            if (package.IsLocalPackage)
                StoredProcs.Packages_IncrementDownloadCount(package.Id, version).Execute();

            if (ProGetConfig.PackageStatisticsEnabled)
            {
                StoredProcs.PackageDownloads_AddDownload(
                    feed.Feed_Name,
                    package.Id,
                    version,
                    WebUserContext.UserInfo.UserName,
                    context.Request.UserHostAddress ?? "",
                    context.Request.UserAgent ?? ""
                ).Execute();
            }
        }

        /// <summary>
        /// Publishes one uploaded package. Authentication runs first so that the user it sets is
        /// the one checked for Feeds_AddPackage. The single posted file passes through the Push
        /// adapters and then NuGetFeed2.InstallPackage, which receives whether the user also holds
        /// Feeds_OverwritePackage. Success sets 201.
        /// </summary>
        private static void ProcessPutRequest(HttpContext context, RequestData urlData)
        {
            AuthenticateUser(context, urlData);

            if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_AddPackage, urlData.Feed.Feed_Id))
            {
                string message;

                // The anonymous user gets a longer message explaining how to authenticate with a
                // name:pass key.
                if (WebUserContext.UserInfo == BuiltInDirectory.AnonymousUser)
                {
                    message = "You are not authorized to add a package to this feed. By default, ProGet is not configured to allow unauthenticated users to publish packages to a feed. You will need to either authenticate (by using \"name:pass\" as your API Key) or give the Anonymous User the Feeds_AddPackage privilege.";
                }
                else
                {
                    message = $"You are not authorized to add a package to this feed because the user {WebUserContext.UserInfo.UserName} does not have the Feeds_AddPackage privilege.";
                }
                throw new HandlerException(HttpStatusCode.Forbidden, message);
            }

            // Zero files or several files are rejected with 400; the package must be the only file
            // in the request.
            if (context.Request.Files.Count != 1)
            {
                throw new HandlerException(HttpStatusCode.BadRequest, "There must be exactly one package.");
            }

            var adapters = StoredProcs.FeedAdapters_GetFeedAdapters(urlData.Feed.Feed_Id).Execute().Where(a => a.FeedAdapterType_Code == FeedAdapterTypes.Push);
            // This variable always holds the current package stream, so the finally block disposes
            // the last one, whichever adapter produced it.
            var stream = context.Request.Files[0].InputStream;

            try
            {
                foreach (var setting in adapters)
                {
                    var adapter = (AfterPushPackageAdapterBase)Persistence.DeserializeFromPersistedObjectXml(setting.FeedAdapter_Configuration);
                    // The manifest is read and the stream rewound before the adapter sees it, as
                    // in AdaptPackage.
                    var preAdaptPackage = NuGetPackage.ReadFromNupkgFile(stream);
                    stream.Position = 0;
                    var container = adapter.Adapt(new PackageContainer(preAdaptPackage, stream));
                    stream.Dispose();
                    // The adapter output is copied to a readable, seekable stream that the next
                    // adapter and the install step can rewind, and the container's own stream is
                    // then disposed.
                    stream = CreateReadableSeekableCopy(container.Stream);
                    container.Stream.Dispose();
                }

                try
                {
                    // An existing version surfaces as PackageAlreadyExistsException, which becomes
                    // a 403 below.
                    NuGetFeed2.InstallPackage(urlData.Feed, stream, WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_OverwritePackage, urlData.Feed.Feed_Id));
                }
                catch (PackageAlreadyExistsException ex)
                {
                    var message = new StringBuilder();
                    message.AppendFormat("The package {0}.{1} already exists and the user {2} does not have the Feeds_OverwritePackage privilege.", ex.PackageId, ex.PackageVersion, WebUserContext.UserInfo.UserName);
                    // When the exception flags a symbol mismatch, a note about pushing only the
                    // symbol package is appended.
                    if (ex.PackageSymbolMismatch)
                        message.Append(" If you are trying to push a symbol package, note that ProGet only requires the symbol package to be pushed; there is no need for a package with no symbols. See http://docs.example/support/kb/1036/using-progets-symbol-server for more information.");

                    throw new HandlerException(HttpStatusCode.Forbidden, message.ToString());
                }
                catch (InvalidPackageException ex)
                {
                    // Validation errors become 400 with the validator's message.
                    throw new HandlerException(HttpStatusCode.BadRequest, "Package validation failed: " + ex.Message);
                }

                context.Response.StatusCode = 201;
            }
            finally
            {
                stream.Dispose();
            }
        }

        /// <summary>
        /// Deletes one version from the feed's package store after authentication and a
        /// Feeds_DeletePackage check. The ID and version are present because Parse was called with
        /// both required.
        /// </summary>
        private static void ProcessDeleteRequest(HttpContext context, RequestData urlData)
        {
            AuthenticateUser(context, urlData);

            if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_DeletePackage, urlData.Feed.Feed_Id))
            {
                throw new HandlerException(HttpStatusCode.Forbidden, "You are not authorized to delete a package in this feed.");
            }

            using (var packageStore = urlData.Feed.CreatePackageStore())
            {
                packageStore.Delete(urlData.PackageId, urlData.PackageVersion);
            }
        }

        /// <summary>
        /// Establishes the caller for PUT and DELETE. A feed API key takes precedence: the header
        /// must equal it exactly, using an ordinal, case-sensitive comparison, or the request gets
        /// 403; on a match the current user is left as it was. Without a feed key and with
        /// integrated authentication off, the header must be user:password. With integrated
        /// authentication on and no feed key, nothing happens here.
        /// </summary>
        private static void AuthenticateUser(HttpContext context, RequestData urlData)
        {
            // If there is an API key for the feed, then use it.
            //
            // Feed API keys override all other credential mechanisms in ProGet.

            var feedApiKey = urlData.Feed.APIKey_Text;
            if (!string.IsNullOrEmpty(feedApiKey))
            {
                var requestedApiKey = urlData.ApiKey;
                // A missing header makes requestedApiKey null, which can never equal the non-empty
                // feed key.
                if (feedApiKey != requestedApiKey)
                {
                    throw new HandlerException(HttpStatusCode.Forbidden, "Invalid API key.");
                }
            }
            else if (!WebAppConfig.IntegratedAuthenticationEnabled)
            {
                // Splits at the first colon only, so passwords may contain colons: alice:pa:ss
                // gives alice and pa:ss. A missing header becomes an empty string, which splits
                // into one part and fails the check below.
                var credentialParts = (context.Request.Headers[ApiKeyHeader] ?? string.Empty).Split(new[] { ':' }, 2);

                if (credentialParts.Length != 2)
                {
                    throw new HandlerException(
                        HttpStatusCode.Forbidden,
                        "API Key not set; must specify username:password as API Key."
                    );
                }

                var user = WebUserContext.CurrentUserDirectory.GetUser(credentialParts[0], credentialParts[1]);
                if (user == null)
                {
                    throw new HandlerException(HttpStatusCode.Forbidden, "Invalid user name or password.");
                }

                // The request principal becomes a generic identity for the user name with no
                // roles, and the looked-up user record is placed in context.Items under a fixed
                // key.
                context.User = new GenericPrincipal(new GenericIdentity(credentialParts[0]), new string[] { });
                context.Items["Privobex.ProGet.WebApplication.Security.WebUserContext.CurrentUserInfo"] = WebUserContext.CurrentUserDirectory.GetUser(credentialParts[0]);
            }
        }

        /// <summary>
        /// Writes the message as both the status description and a plain-text body after clearing
        /// buffered output. Headers are not cleared, so the caller can still add headers
        /// afterwards.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        private static void WriteError(HttpContext context, int statusCode, string message)
        {
            context.Response.Clear();
            context.Response.StatusCode = statusCode;
            context.Response.StatusDescription = message;
            context.Response.ContentType = "text/plain";
            context.Response.Output.Write(message);
        }

        /// <summary>
        /// Returns a writable copy positioned at 0. A SlimMemoryStream is copied through its own
        /// CreateCopy(true). Any other stream is copied from its current position into a
        /// TemporaryStream sized by Length, so the source must support Length.
        /// </summary>
        private static Stream CreateWritableCopy(Stream stream)
        {
            if (stream is SlimMemoryStream memoryStream)
                return memoryStream.CreateCopy(true);

            var copy = TemporaryStream.Create(stream.Length);
            stream.CopyTo(copy);
            copy.Position = 0;
            return copy;
        }

        /// <summary>
        /// Works like CreateWritableCopy but passes false to CreateCopy for a SlimMemoryStream. It
        /// is used in the push path, where the copy only needs to be readable and seekable.
        /// </summary>
        private static Stream CreateReadableSeekableCopy(Stream stream)
        {
            if (stream is SlimMemoryStream memoryStream)
                return memoryStream.CreateCopy(false);

            var copy = TemporaryStream.Create(stream.Length);
            stream.CopyTo(copy);
            copy.Position = 0;
            return copy;
        }

        /// <summary>
        /// Turns a stored package into a self-installing one when the package has deployment steps
        /// for this feed; without steps, the source stream is returned untouched. Otherwise the
        /// source is copied, disposed and opened as an OPC package. Content parts move under
        /// /tools/files, a PowerShell install script is generated from the scripts and steps, and a
        /// module DLL from the application's probing path is added. The returned copy is rewound
        /// and owned by the caller.
        /// </summary>
        private static Stream GetProGetDeployPackage(Stream sourcePackageStream, ProGetFeedPackage package, Feeds feed)
        {
            var info = StoredProcs.DeployablePackages_GetDeploymentInfo(feed.Feed_Id, package.Id).Execute();
            if (!info.DeploymentSteps_Extended.Any())
            {
                return sourcePackageStream;
            }

            var packageStream = CreateWritableCopy(sourcePackageStream);
            sourcePackageStream.Dispose();

            using (var pack = Package.Open(packageStream, FileMode.Open, FileAccess.ReadWrite))
            {
                // ToList materializes the selection before the loop, because the loop creates and
                // deletes parts in the same collection.
                var partsToMove = pack.GetParts().Where(p => !ExcludeDeployRegex.IsMatch(p.Uri.ToString())).ToList();
                foreach (var part in partsToMove)
                {
                    // The new URI prefixes the old one and keeps its content type and compression,
                    // so /content/a.txt becomes /tools/files/content/a.txt. The old part is
                    // deleted after its bytes are copied.
                    var newPart = pack.CreatePart(new Uri("/tools/files" + part.Uri.ToString(), UriKind.Relative), part.ContentType, part.CompressionOption);
                    using (var sourceStream = part.GetStream(FileMode.Open, FileAccess.Read))
                    using (var destStream = newPart.GetStream(FileMode.Create, FileAccess.Write))
                    {
                        sourceStream.CopyTo(destStream);
                    }
                    pack.DeletePart(part.Uri);
                }

                // The install script is written as UTF-8 text under /tools.
                var mainPart = pack.CreatePart(new Uri("/tools/chocolateyInstall.ps1", UriKind.Relative), "text/plain", CompressionOption.Normal);
                using (var stream = mainPart.GetStream(FileMode.Create, FileAccess.Write))
                using (var writer = new StreamWriter(stream, Encoding.UTF8))
                {
                    // The script first loads the module added at the end of this method from the
                    // Modules folder next to the script, then initializes the environment and sets
                    // the package, version and feed variables.
                    writer.WriteLine("Import-Module -Name (Join-Path (Split-Path -Parent $MyInvocation.MyCommand.Definition) 'Modules\\ProGetDeploy.Remote')");
                    writer.WriteLine("Initialize-PGDeployEnvironment -IgnoreMissingVariables");
                    // IDs and feed names go inside single-quoted PowerShell strings, where a quote
                    // is written as two: Bob's becomes 'Bob''s'.
                    writer.WriteLine("$PGPackageName = '{0}'", package.Id.Replace("'", "''"));
                    writer.WriteLine("$PGPackageVersion = '{0}'", package.Version);
                    writer.WriteLine("$PGFeedName = '{0}'", feed.Feed_Name.Replace("'", "''"));
                    writer.WriteLine("$PGFeedId = {0}", feed.Feed_Id);

                    // A group join, so a script without parameters still appears with an empty
                    // param list; parameters are ordered by Sequence_Number.
                    var scripts =
                        from s in info.Scripts_Extended
                        join p in info.ScriptParameters on s.Script_Id equals p.Script_Id into parms
                        select new
                        {
                            Script = s,
                            Parameters = from p in parms orderby p.Sequence_Number select p
                        };

                    // Inside ${...}, braces and backticks need a backtick before them: a parameter
                    // named a}b is written as ${a`}b}.
                    Regex escapePowerShellParameterRegex = new Regex(@"(?<1>[{}`])", RegexOptions.ExplicitCapture);
                    foreach (var script in scripts)
                    {
                        writer.WriteLine("# {0}", script.Script.Script_Name);
                        // Each script becomes a function whose name is the fixed prefix followed
                        // by the script ID, and the step calls below use the same name.
                        writer.WriteLine("function ProGet:DeployScript{0} {{", script.Script.Script_Id);
                        // Null contents become an empty body. The text is split on LF or CRLF, and
                        // each line is written back tab-indented inside the function.
                        string[] contentLines = Regex.Split(Encoding.UTF8.GetString(script.Script.Latest_Contents ?? new byte[0]), @"\r?\n");
                        writer.Write("\tparam(");
                        bool first = true;
                        foreach (var param in script.Parameters)
                        {
                            if (first) first = false; else writer.Write(", ");
                            writer.Write("${{{0}}}", escapePowerShellParameterRegex.Replace(param.Parameter_Name, "`$1"));
                        }
                        writer.WriteLine(')');
                        foreach (var line in contentLines)
                        {
                            writer.Write('\t');
                            writer.WriteLine(line);
                        }
                        writer.WriteLine('}');
                        writer.WriteLine();
                    }

                    // Steps are grouped with their parameters like the scripts; step parameters
                    // are ordered by Parameter_Sequence_Number and passed positionally.
                    var deploymentSteps =
                        from s in info.DeploymentSteps_Extended
                        join p in info.DeploymentStepParameters_Extended on s.DeploymentStep_Id equals p.DeploymentStep_Id into parms
                        select new
                        {
                            Step = s,
                            Parameters = from p in parms orderby p.Parameter_Sequence_Number select p
                        };

                    // All steps run in one try block. Any failure reports through the failure
                    // command and is rethrown, while success runs the cleanup and success
                    // commands.
                    writer.WriteLine("try {");

                    foreach (var step in deploymentSteps)
                    {
                        // Each step call is guarded by Get-ShouldRunPGDeployStep, which is
                        // evaluated when the script runs.
                        writer.WriteLine("\tif((Get-ShouldRunPGDeployStep)) {");
                        writer.Write("\t\tProGet:DeployScript{0} ", step.Step.Script_Id);
                        bool first = true;
                        foreach (var param in step.Parameters)
                        {
                            if (first) first = false; else writer.Write(' ');
                            writer.Write('"');
                            // Values are wrapped in double quotes with embedded quotes
                            // backtick-escaped, so say "hi" becomes "say `"hi`"". Null values
                            // become "".
                            writer.Write((param.Parameter_Value ?? string.Empty).Replace("\"", "`\""));
                            writer.Write('"');
                        }
                        writer.WriteLine();
                        writer.WriteLine("\t}");
                    }

                    writer.WriteLine("\tRemove-PGDeployFiles -PackageId '{0}' -PackageVersion '{1}'", package.Id.Replace("'", "''"), package.Version);
                    writer.WriteLine("\tWrite-ChocolateySuccess '{0}'", package.Id);
                    writer.WriteLine("} catch {");
                    writer.WriteLine("\tWrite-ChocolateyFailure '{0}' $($_.Exception.Message)", package.Id);
                    writer.WriteLine("\tthrow");
                    writer.WriteLine("}");

                    // Flushed before the writer and part stream close, so the whole script lands
                    // in the part.
                    writer.Flush();
                }

                // The module DLL is read from the application domain's RelativeSearchPath. If it
                // is absent, File.OpenRead throws and the request fails with 500.
                using (var deploySrc = File.OpenRead(Path.Combine(AppDomain.CurrentDomain.RelativeSearchPath, "ProGetDeploy.Remote.dll")))
                {
                    var deployDest = pack.CreatePart(new Uri("/tools/Modules/ProGetDeploy.Remote/ProGetDeploy.Remote.dll", UriKind.Relative), "application/octet-stream", CompressionOption.Normal);
                    using (var stream = deployDest.GetStream(FileMode.Create, FileAccess.Write))
                    {
                        deploySrc.CopyTo(stream);
                    }
                }
            }

            // Rewound after disposing the package has written its changes back, so callers
            // transmit from the start.
            packageStream.Position = 0;
            return packageStream;
        }

        #region Nested Classes

        /// <summary>
        /// Carries the HTTP status that ProcessRequest returns. Throwing it anywhere in the request
        /// stops processing and replaces buffered output with that status and message.
        /// </summary>
        private sealed class HandlerException : Exception
        {
            public HandlerException(HttpStatusCode statusCode, string message)
                : base(message)
            {
                StatusCode = statusCode;
            }

            public HttpStatusCode StatusCode { get; }
        }

        /// <summary>
        /// Holds the feed, package ID, version and raw API key header taken from one request;
        /// instances come only from Parse.
        /// </summary>
        private sealed class RequestData
        {
            private RequestData()
            {
            }

            public Feeds Feed { get; private set; }
            public string PackageId { get; private set; }
            public SemanticVersion PackageVersion { get; private set; }
            public string ApiKey { get; private set; }

            /// <summary>
            /// Matches the absolute path against UrlRegex and resolves the URL-decoded feed name to
            /// a feed row, failing with 400 when the feed is unknown. The ID is used as captured,
            /// without URL-decoding, while the version is decoded and must parse as a semantic
            /// version. idRequired and versionRequired turn a missing segment into 400.
            /// </summary>
            public static RequestData Parse(HttpContext context, bool idRequired, bool versionRequired)
            {
                var match = UrlRegex.Match(context.Request.Url.AbsolutePath);
                var captureFeed = match.Groups[1];
                // A path that does not match leaves group 1 unsuccessful, so any malformed path is
                // reported as a missing feed.
                if (!captureFeed.Success)
                {
                    throw new HandlerException(HttpStatusCode.BadRequest, "Package feed was not specified.");
                }

                var feedName = HttpUtility.UrlDecode(captureFeed.Value);
                var feed = StoredProcs.Feeds_GetFeedByName(feedName).Execute().Feeds.FirstOrDefault();
                if (feed == null)
                {
                    throw new HandlerException(HttpStatusCode.BadRequest, "Invalid feed name was specified.");
                }

                string packageId = null;
                SemanticVersion version = null;

                var captureId = match.Groups.Count > 1 ? match.Groups[2] : null;

                if (idRequired && (captureId == null || !captureId.Success))
                {
                    throw new HandlerException(HttpStatusCode.BadRequest, "Package ID was not specified.");
                }
                if (captureId != null && captureId.Success)
                {
                    packageId = captureId.Value;
                }

                var captureVersion = match.Groups.Count > 2 ? match.Groups[3] : null;

                if (versionRequired && (captureVersion == null || !captureVersion.Success))
                {
                    throw new HandlerException(HttpStatusCode.BadRequest, "Package version was not specified.");
                }

                if (captureVersion != null && captureVersion.Success)
                {
                    // TryParse returns null for text it cannot parse, which produces the 400
                    // below.
                    if ((version = SemanticVersion.TryParse(HttpUtility.UrlDecode(captureVersion.Value))) == null)
                    {
                        throw new HandlerException(HttpStatusCode.BadRequest, "Invalid package version was specified.");
                    }
                }

                // ApiKey is the raw header value and stays null when the header is absent.
                return new RequestData
                {
                    Feed = feed,
                    PackageId = packageId,
                    PackageVersion = version,
                    ApiKey = (context.Request.Headers[ApiKeyHeader])
                };
            }
        }

        #endregion
    }
}
