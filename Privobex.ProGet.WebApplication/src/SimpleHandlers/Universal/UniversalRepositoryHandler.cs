/*
 * Serves a universal package feed's HTTP API under /upack/: the first path segment names the feed,
 * an optional second segment picks the endpoint, and the rest of the path names a package.
 * ProcessRequestInternalAsync resolves the feed, checks view permission and dispatches to one
 * handler per endpoint. Those handlers write JSON, stream archives or accept uploads, and
 * ResolvePackageAsync turns a group/name/version path into a stored package version for download,
 * icons and delete. Uploads go through the nested PackageUploadMetadata, which gathers properties
 * and content from the URL, query, form or JSON body and turns upack, nupkg, zip or tgz data into
 * a zip holding upack.json plus package/ entries. A successful download is then counted by
 * RecordPackageDownloadAsync.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.Data;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Web;
using ICSharpCode.SharpZipLib.Tar;
using Privobex.Common.WebApplication.SimpleHandlers.Api;
using Privobex.Data;
using Privobex.IO;
using static Privobex.ProGet.Data.DB;
using Privobex.ProGet.Data.Domains;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.Extensibility.PackageStores;
using Privobex.ProGet.Extensibility.UserDirectories;
using Privobex.ProGet.WebApplication.Pages.Feeds;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Universal
{
    /// <summary>
    /// Matches every path under /upack/; permission checks are made inside the handler through
    /// WebUserContext, per feed and per endpoint, not before it.
    /// </summary>
    [RegexUrl("/upack/", ".*")]
    [AuthenticationNotRequired]
    internal sealed class UniversalRepositoryHandler : ApiHandlerBase
    {
        /// <summary>
        /// Group 1 is the feed name and group 2 the optional endpoint. The pattern is not anchored
        /// at the end, so the match covers only the prefix: for
        /// "/upack/Main/download/grp/pkg/1.0.0" group 1 is "Main", group 2 is "download" and the
        /// match length spans "/upack/Main/download".
        /// </summary>
        private static readonly LazyRegex BaseUrlRegex = new LazyRegex(@"^/upack/(?<1>[^/]+)(/(?<2>[^/]+)?)?", RegexOptions.Compiled | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        /// <summary>
        /// Resolves the feed, enforces Feeds_View, then routes on the lower-cased endpoint segment;
        /// anything that matches no route ends in a HandlerException.
        /// </summary>
        protected override Task ProcessRequestInternalAsync(HttpContext context)
        {
            // Trailing slashes are trimmed so "/upack/Main/" matches like "/upack/Main" with an
            // empty endpoint; the trimmed path keeps the same prefix, so the match length stays
            // valid against the untrimmed path below.
            var baseUrlMatch = BaseUrlRegex.Match(context.Request.Url.AbsolutePath.TrimEnd('/'));

            if (!baseUrlMatch.Success)
            {
                // GetValues(null) returns the query items that have no '=' sign, so
                // "/upack/?list-feeds" lists the feeds, while "/upack/?x=list-feeds" does not.
                if (context.Request.QueryString.GetValues(null)?.Contains("list-feeds", StringComparer.OrdinalIgnoreCase) == true)
                    return ProcessFeedListRequestAsync(context);

                throw new HandlerException(HttpStatusCode.NotFound, "The requested resource was not found.");
            }

            // The feed segment is percent-decoded before lookup, so "My%20Feed" finds the feed
            // named "My Feed".
            string feedName = Uri.UnescapeDataString(baseUrlMatch.Groups[1].Value);
            using (var feed = UniversalFeed.GetUniversalFeed(feedName))
            {
                // A missing feed and an inactive feed give the same 404, so a client cannot tell
                // them apart.
                if (feed == null || !feed.IsActive)
                    throw new HandlerException(HttpStatusCode.NotFound, "Invalid feed: " + feedName);
                // Anonymous callers get 401 with a Basic challenge so a client can retry with
                // credentials; signed-in users without the task get 403.
                if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_View, feed.FeedId))
                {
                    if (WebUserContext.IsAnonymous)
                        context.Response.AddHeader("WWW-Authenticate", $"Basic realm=\"ProGet Feed {feed.FeedName}\"");

                    var code = WebUserContext.IsAnonymous ? HttpStatusCode.Unauthorized : HttpStatusCode.Forbidden;
                    throw new HandlerException(code, $"The {SecuredTask.Feeds_View.ToString()} task is required to perform this action.");
                }

                // Lower-casing makes endpoint names case-insensitive, so "Download" and "DOWNLOAD"
                // route the same way.
                var method = Uri.UnescapeDataString(baseUrlMatch.Groups[2].Value ?? string.Empty).ToLowerInvariant();
                // Whatever follows the matched prefix becomes the package path:
                // "/upack/Main/download/grp/pkg/1.0.0/" gives "grp/pkg/1.0.0".
                var url = context.Request.Url.AbsolutePath.Substring(baseUrlMatch.Length).Trim('/');

                // Routes are checked in order. "downloaf" and "uploaf" go to the same handlers as
                // download and upload, and a PUT to the bare feed URL with no endpoint is treated
                // as an upload.
                if (method == "download" || (method == "downloaf"))
                    return ProcessDownloadRequestAsync(feed, context, url);
                else if (method == "upload" || (method == "uploaf") || (context.Request.HttpMethod == "PUT" && string.IsNullOrEmpty(method)))
                    return ProcessUploadRequestAsync(feed, context, url);
                else if (method == "search")
                    return ProcessSearchRequestAsync(feed, context);
                else if (method == "packages")
                    return ProcessPackagesRequest(feed, context);
                else if (method == "versions")
                    return ProcessVersionsRequest(feed, context);
                else if (method == "icons")
                    return ProcessIconsRequestAsync(feed, context, url);
                else if (method == "delete")
                    return ProcessDeleteRequestAsync(feed, context, url);
                else if (method == "info")
                    return ProcessInfoRequestAsync(feed, context, url);
                else if (string.IsNullOrEmpty(method) && context.Request.HttpMethod == "GET")
                {
                    // A browser GET on the bare feed URL gets a short HTML note instead of an
                    // error; the feed name is HTML-encoded and the link attribute-encoded before
                    // they are embedded.
                    context.Response.ContentType = "text/html";
                    context.Response.Write($"This is the API endpoint for the {HttpUtility.HtmlEncode(feed.FeedName)} universal feed. It is not intended to be browsed directly. To view the contents of this feed in your browser, visit the <a href=\"{HttpUtility.HtmlAttributeEncode(BrowseFeedPage.BuildUrl(feed.FeedName))}\">browse feed page</a>.");
                    // No asynchronous work is done here, so an already completed task is returned.
                    return Task.FromResult<object>(null);
                }

                // Every other combination ends here with 400, for example an unknown endpoint or a
                // POST to the bare feed URL.
                throw new HandlerException(HttpStatusCode.BadRequest, "The requested URL does not correspond to any API endpoint.");
            }
        }

        /// <summary>
        /// Writes a JSON array of feed names, for example ["Main","Tools"], keeping only feeds of
        /// the FeedTypes.ProGet type that the caller may view; feeds the caller cannot view are
        /// left out silently rather than rejected.
        /// </summary>
        private static async Task ProcessFeedListRequestAsync(HttpContext context)
        {
            context.Response.ContentType = "application/json";

            var db = new Context(false);
            var feeds = await db.Feeds_GetFeedsAsync((YNIndicator)false);

            // The permission check runs per feed during enumeration, so the list depends on the
            // current user.
            var packageFeeds = feeds.Where(f => f.FeedType_Name == FeedTypes.ProGet).Where(f => WebUserContext.IsAuthorizedForTask(SecuredTask.Feeds_View, f.Feed_Id));

            using (var writer = new JsonTextWriter(context.Response.Output))
            {
                writer.WriteStartArray();
                foreach (var feed in packageFeeds)
                    writer.WriteValue(feed.Feed_Name);
                writer.WriteEndArray();
                writer.Flush();
            }
        }
        /// <summary>
        /// Two path forms are handled. With an explicit version, "a/b/pkg/1.2.3" gives group "a/b",
        /// name "pkg" and version 1.2.3, and "pkg/1.2.3" gives an empty group. In latest mode
        /// "a/pkg" gives group "a" and name "pkg", and the newest version is resolved. Every
        /// failure becomes a 400 or 404 HandlerException.
        /// </summary>
        private static async Task<UniversalPackageVersionInfo> ResolvePackageAsync(UniversalFeed feed, string url, NameValueCollection queryString = null)
        {
            // Each segment is decoded on its own, so an encoded slash inside a name stays part of
            // that segment instead of splitting the path.
            var urlParts = url.Split('/').Select(u => Uri.UnescapeDataString(u)).ToList();

            // Latest mode is chosen when the query has "latest" either as a key with a value
            // (?latest=1) or as a bare flag (?latest). Only the download endpoint passes a query
            // string, so delete and icons always need an explicit version.
            if (queryString?["latest"] == null && (queryString == null || queryString.GetValues(null)?.Contains("latest", StringComparer.OrdinalIgnoreCase) != true))
            {
                if (urlParts.Count < 2)
                    throw new HandlerException(HttpStatusCode.BadRequest, "Expected URL of format [group]/[name]/[version]");

                // The last segment must parse as a version; TryParse returns null otherwise, which
                // becomes a 400 that echoes the text.
                var version = UniversalPackageVersion.TryParse(urlParts[urlParts.Count - 1]);
                if (version == null)
                    throw new HandlerException(HttpStatusCode.BadRequest, "Invalid version: " + urlParts[urlParts.Count - 1]);

                string name = urlParts[urlParts.Count - 2];

                // Everything before the name is joined back with '/', so groups may have any
                // depth.
                string group = string.Empty;
                if (urlParts.Count > 2)
                    group = string.Join("/", urlParts.Take(urlParts.Count - 2));

                var package = await feed.TryGetPackageVersionAsync(group, name, version);
                if (package == null)
                    throw new HandlerException(HttpStatusCode.NotFound, "Package not found.");

                return package;
            }

            if (urlParts.Count < 1)
                throw new HandlerException(HttpStatusCode.BadRequest, "Expected URL of format [group]/[name]");

            string name2 = urlParts[urlParts.Count - 1];

            string group2 = string.Empty;
            if (urlParts.Count > 1)
                group2 = string.Join("/", urlParts.Take(urlParts.Count - 1));

            // The group and name come from the stored package, and the version lookup uses those
            // values rather than the decoded path parts.
            var p = await feed.TryGetPackageAsync(group2, name2);

            // A package with no latest version counts as not found, the same as an unknown
            // package.
            if (p?.LatestVersion == null)
                throw new HandlerException(HttpStatusCode.NotFound, "Package not found.");

            var pv = await feed.TryGetPackageVersionAsync(p.Group, p.Name, p.LatestVersion);
            if (pv == null)
                throw new HandlerException(HttpStatusCode.NotFound, "Package not found.");

            return pv;
        }
        /// <summary>
        /// Looks a name up in both the form body and the query string. Giving it in both places is
        /// a 400 even when the values agree, and a name given in neither returns null.
        /// </summary>
        private static string ReadArgument(HttpContext context, string name)
        {
            var request = context.Request;

            var formValue = request.Form[name];
            var queryValue = request.QueryString[name];

            if (formValue != null && queryValue != null)
                throw new HandlerException(HttpStatusCode.BadRequest, $"Argument \"{name}\" was specified multiple times.");

            return formValue ?? queryValue;
        }

        /// <summary>
        /// Null or empty strings are skipped, so an ungrouped package simply has no "group"
        /// property instead of an empty one; the DateTime and bool overloads below always write
        /// their property.
        /// </summary>
        private static void WriteProperty(JsonTextWriter writer, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                writer.WritePropertyName(name);
                writer.WriteValue(value);
            }
        }
        private static void WriteProperty(JsonTextWriter writer, string name, DateTime value)
        {
            writer.WritePropertyName(name);
            writer.WriteValue(value);
        }
        private static void WriteProperty(JsonTextWriter writer, string name, bool value)
        {
            writer.WritePropertyName(name);
            writer.WriteValue(value);
        }
        /// <summary>
        /// Writes one package as a JSON object. The download count is written as a string, and
        /// "versions" and "tags" appear only when present: tags need at least one entry, while
        /// versions may be an empty array.
        /// </summary>
        private static void WritePackage(UniversalFeed feed, JsonTextWriter writer, UniversalPackageInfo package)
        {
            writer.WriteStartObject();

            WriteProperty(writer, "group", package.Group);
            WriteProperty(writer, "name", package.Name);
            WriteProperty(writer, "latestVersion", package.LatestVersion.ToString());
            WriteProperty(writer, "title", package.Title);
            WriteProperty(writer, "description", package.Description);
            WriteProperty(writer, "downloads", package.DownloadCount.ToString());
            WriteProperty(writer, "isLocal", package.IsLocal);
            WriteProperty(writer, "isCached", package.IsCached);

            if (!string.IsNullOrEmpty(package.IconUrl) && package.IconUrl.StartsWith("package://"))
            {
                // The URL is feed.ProGetBaseUrl followed by "icons/", then the group, name and
                // latest version; a group "a/b", name "pkg" and version 1.0.0 give
                // "...icons/a/b/pkg/1.0.0".
                string url = feed.ProGetBaseUrl + "icons/";
                // The group is escaped with EscapeUriString so its '/' separators survive, while
                // name and version use EscapeDataString, which also escapes '/'.
                if (!string.IsNullOrEmpty(package.Group))
                    url += Uri.EscapeUriString(package.Group) + "/";

                url += Uri.EscapeDataString(package.Name)
                    + "/"
                    + Uri.EscapeDataString(package.LatestVersion.ToString());

                WriteProperty(writer, "icon", url);
            }
            else
            {
                // Any other icon URL, such as an http address, is passed through unchanged; an
                // empty one is omitted by WriteProperty.
                WriteProperty(writer, "icon", package.IconUrl);
            }

            if (package.Versions != null)
            {
                writer.WritePropertyName("versions");
                writer.WriteStartArray();
                foreach (var version in package.Versions)
                    writer.WriteValue(version.ToString());
                writer.WriteEndArray();
            }

            if (package.Tags != null && package.Tags.Count > 0)
            {
                writer.WritePropertyName("tags");
                writer.WriteStartArray();
                foreach (string tag in package.Tags)
                    writer.WriteValue(tag);
                writer.WriteEndArray();
            }

            writer.WriteEndObject();
        }

        /// <summary>
        /// Deletes one explicit package version; a request that names no version cannot reach the
        /// latest form here, because no query string is passed to ResolvePackageAsync.
        /// </summary>
        private static async Task ProcessDeleteRequestAsync(UniversalFeed feed, HttpContext context, string url)
        {
            // Both DELETE and POST are accepted, so clients that cannot send DELETE can still
            // remove packages.
            EnsureMethod(context, "DELETE", "POST");

            // Needs Packages_Delete on top of the Feeds_View already checked by the dispatcher;
            // anonymous callers get 401, others 403.
            if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Packages_Delete, feed.FeedId))
            {
                var code = WebUserContext.IsAnonymous ? HttpStatusCode.Unauthorized : HttpStatusCode.Forbidden;
                throw new HandlerException(code, $"The {SecuredTask.Packages_Delete.ToString()} task is required to perform this action.");
            }

            var packageInfo = await ResolvePackageAsync(feed, url);

            await feed.DeletePackageAsync(packageInfo.Group, packageInfo.Name, packageInfo.Version);
        }
        /// <summary>
        /// Streams a package either as the stored .upack file or, with contentOnly, as a new zip or
        /// tgz holding only the files under package/. The download is recorded only after
        /// transmission completes, so a failure anywhere before that leaves the count unchanged.
        /// </summary>
        private static async Task ProcessDownloadRequestAsync(UniversalFeed feed, HttpContext context, string url)
        {
            EnsureMethod(context, "GET");

            var package = await ResolvePackageAsync(feed, url, context.Request.QueryString);

            // The header has the form "group:name:version"; with an empty group the string starts
            // with ':', which TrimStart removes, giving "pkg:1.0.0".
            context.Response.AppendHeader("X-upack-id", $"{package.Group}:{package.Name}:{package.Version}".TrimStart(':'));

            using (var packageStream = await feed.OpenPackageAsync(package.Group, package.Name, package.Version))
            {
                // The package row can exist while its file is missing, which gives 404 here rather
                // than an exception later.
                if (packageStream == null)
                    throw new HandlerException(HttpStatusCode.NotFound, "The package was not found.");

                // contentOnly may be given with a value (?contentOnly=tgz) or as a bare flag
                // (?contentOnly).
                if (context.Request.QueryString["contentOnly"] != null || (context.Request.QueryString.GetValues(null)?.Contains("contentOnly", StringComparer.OrdinalIgnoreCase) == true))
                {
                    using (var sourceZip = new ZipArchive(packageStream, ZipArchiveMode.Read))
                    using (var tempStream = TemporaryStream.Create(packageStream.Length))
                    {
                        string requestedContent = AH.CoalesceStr(context.Request.QueryString["contentOnly"], "zip");
                        // Only "zip" and "tgz" are accepted, compared case-insensitively; any
                        // other value ends in 400.
                        if (string.Equals(requestedContent, "zip", StringComparison.OrdinalIgnoreCase))
                        {
                            // leaveOpen is true so tempStream survives the archive's disposal; the
                            // archive writes its central directory when disposed, which is why the
                            // rewind and send come after this using block.
                            using (var tempZip = new ZipArchive(tempStream, ZipArchiveMode.Create, true))
                            {
                                foreach (var entry in sourceZip.Entries)
                                {
                                    // Only entries strictly inside package/ are copied, so
                                    // upack.json and the bare "package/" entry are dropped; the
                                    // prefix is stripped, turning "package/bin/a.dll" into
                                    // "bin/a.dll".
                                    if (entry.FullName.Length > "package/".Length && entry.FullName.StartsWith("package/", StringComparison.OrdinalIgnoreCase))
                                    {
                                        var newEntry = tempZip.CreateEntry(entry.FullName.Substring("package/".Length));
                                        // Timestamps are carried over so extracted files keep
                                        // their original dates.
                                        newEntry.LastWriteTime = entry.LastWriteTime;
                                        using (var source = entry.Open())
                                        using (var dest = newEntry.Open())
                                        {
                                            source.CopyTo(dest);
                                        }
                                    }
                                }
                            }

                            tempStream.Position = 0;
                            await context.Response.TransmitStreamAsync(tempStream, $"{package.Name}-{package.Version}.zip", "application/zip");
                        }
                        else if (string.Equals(requestedContent, "tgz", StringComparison.OrdinalIgnoreCase))
                        {
                            // GZipStream leaves tempStream open and the tar stream does not own
                            // the gzip stream, so disposing both flushes the tar trailer and gzip
                            // footer without closing tempStream, which is rewound and sent
                            // afterwards.
                            using (var gzip = new GZipStream(tempStream, CompressionLevel.Fastest, true))
                            using (var tar = new TarOutputStream(gzip) { IsStreamOwner = false })
                            {
                                foreach (var entry in sourceZip.Entries)
                                {
                                    // Uses the same package/ filter as the zip branch, so both
                                    // formats hold the same set of entries.
                                    if (entry.FullName.Length > "package/".Length && entry.FullName.StartsWith("package/", StringComparison.OrdinalIgnoreCase))
                                    {
                                        // Zip directory entries end in '/'; they become tar
                                        // directory entries with the slashes trimmed, so
                                        // "package/bin/" becomes "bin".
                                        if (entry.FullName.EndsWith("/"))
                                        {
                                            tar.PutNextEntry(new TarEntry(new TarHeader { Name = entry.FullName.Substring("package/".Length).Trim('/'), ModTime = entry.LastWriteTime.UtcDateTime, TypeFlag = TarHeader.LF_DIR }));
                                        }
                                        else
                                        {
                                            // The tar header carries the size before the data, so
                                            // Size must equal the number of bytes copied from the
                                            // entry, which is why entry.Length is used.
                                            tar.PutNextEntry(new TarEntry(new TarHeader { Name = entry.FullName.Substring("package/".Length).Trim('/'), ModTime = entry.LastWriteTime.UtcDateTime, Size = entry.Length }));

                                            using (var source = entry.Open())
                                            {
                                                source.CopyTo(tar);
                                            }
                                        }

                                        // CloseEntry pads the entry's data to the tar block
                                        // boundary before the next header starts.
                                        tar.CloseEntry();
                                    }
                                }
                            }

                            tempStream.Position = 0;
                            await context.Response.TransmitStreamAsync(tempStream, $"{package.Name}-{package.Version}.tgz", "application/x-compressed");
                        }
                        else
                        {
                            throw new HandlerException(HttpStatusCode.BadRequest, "Invalid value for contentOnly: must be \"zip\" or \"tgz\".");
                        }
                    }
                }
                else
                {
                    // Without contentOnly the stored package goes out unchanged with a .upack file
                    // name.
                    await context.Response.TransmitStreamAsync(packageStream, $"{package.Name}-{package.Version}.upack", "application/octet-stream");
                }
            }

            // Runs after the using block, so the package stream is already closed when the
            // database is updated.
            await RecordPackageDownloadAsync(context, package, feed);
        }
        /// <summary>
        /// Always increments the package's download counter, then optionally adds a statistics row
        /// and a deployment record, each controlled by its own setting.
        /// </summary>
        private static async Task RecordPackageDownloadAsync(HttpContext context, UniversalPackageVersionInfo package, UniversalFeed feed)
        {
            using (var db = new Context())
            {
                await db.ProGetPackages_IncrementDownloadCountAsync(feed.FeedId, package.Group, package.Name, package.Version.ToString());

                if (ProGetConfig.Feeds.PackageStatisticsEnabled)
                {
                    // An anonymous caller is stored under the anonymous user's name, and a missing
                    // host address or user agent is stored as an empty string.
                    await db.PackageDownloads_AddDownloadAsync(
                        feed.FeedName,
                        AH.ConcatNE(package.Group, "/") + package.Name,
                        package.Version.ToString(),
                        WebUserContext.UserInfo?.Name ?? UserDirectoryBase.AnonymousUser.Name,
                        context.Request.UserHostAddress ?? "",
                        context.Request.UserAgent ?? ""
                    );
                }

                if (ProGetConfig.Feeds.RecordPackageDeployments)
                {
                    // A deployment is recorded only when FromContext returns data for this
                    // request; otherwise nothing is written even with the setting on.
                    var metadata = PackageDeploymentData.FromContext(context);
                    if (metadata != null)
                    {
                        // This call takes the package name before the group, unlike the calls
                        // above.
                        await db.Packages_RecordPackageDeploymentAsync(
                            feed.FeedId,
                            package.Name,
                            package.Group,
                            package.Version.ToString(),
                            metadata.Application,
                            metadata.Url,
                            metadata.Target,
                            metadata.Date,
                            metadata.UserName,
                            metadata.Description,
                            null
                        );
                    }
                }
            }
        }
        private static async Task ProcessIconsRequestAsync(UniversalFeed feed, HttpContext context, string url)
        {
            EnsureMethod(context, "GET");

            // Icons need an explicit version in the path, for example "grp/pkg/1.0.0", as produced
            // by WritePackage.
            var package = await ResolvePackageAsync(feed, url);

            // The published date is passed as the cache key, and when EnableCaching returns true
            // nothing more is written.
            if (context.EnableCaching(package.PublishedDate))
                return;

            if (string.IsNullOrEmpty(package.IconUrl))
            {
                // endResponse is false, so the redirect is set without ending the request
                // abruptly, and the return stops any further output.
                context.Response.Redirect("/resources/images/icons/package.svg", false);
                return;
            }

            if (package.IconUrl.StartsWith("package://", StringComparison.OrdinalIgnoreCase))
            {
                // RescanIfMissingFileCache is passed so the archive can be opened even when cached
                // file data is missing.
                using (var zipFileStream = await feed.OpenPackageAsync(package.Group, package.Name, package.Version, OpenPackageOptions.RescanIfMissingFileCache))
                using (var zipFile = new ZipArchive(zipFileStream, ZipArchiveMode.Read))
                {
                    var iconPath = "package/" + package.IconUrl.Substring("package://".Length);


                    var entry = zipFile.GetEntry(iconPath);
                    if (entry == null)
                        throw new HandlerException(HttpStatusCode.NotFound, $"Icon {iconPath} not found in package.");

                    // The content type is chosen from the icon path's file extension.
                    context.Response.ContentType = Privobex.Web.MimeMapping.GetMimeMapping(iconPath);
                    using (var stream = entry.Open())
                    {
                        await stream.CopyToAsync(context.Response.OutputStream);
                    }
                }
            }
            else
            {
                try
                {
                    // The remote icon is fetched with the server process's default credentials,
                    // and its content type and bytes are copied to the response.
                    var request = WebRequest.CreateHttp(package.IconUrl);
                    request.UseDefaultCredentials = true;
                    using (var iconResponse = (HttpWebResponse)await request.GetResponseAsync())
                    {
                        context.Response.ContentType = iconResponse.ContentType;
                        using (var iconResponseStream = iconResponse.GetResponseStream())
                            await iconResponseStream.CopyToAsync(context.Response.OutputStream);
                    }
                }
                catch (WebException ex)
                {
                    // A WebException that carries an HTTP response keeps that status: a remote 404
                    // becomes a 404 naming the URL, and any other status is passed on with its
                    // description.
                    var response = ex.Response as HttpWebResponse;

                    if (response != null)
                    {
                        if (response.StatusCode == HttpStatusCode.NotFound)
                            throw new HandlerException(HttpStatusCode.NotFound, "Icon not found at " + package.IconUrl);
                        else
                            throw new HandlerException(response.StatusCode, response.StatusDescription);
                    }
                    else
                    {
                        // Failures with no HTTP response, such as a name that cannot be resolved,
                        // are rethrown unchanged.
                        throw;
                    }
                }
            }
        }
        /// <summary>
        /// Writes {"packageCount":n,"packageVersionCount":m} for the whole feed.
        /// </summary>
        private static async Task ProcessInfoRequestAsync(UniversalFeed feed, HttpContext context, string url)
        {
            EnsureMethod(context, "GET");

            var info = await feed.GetFeedInfo();

            context.Response.ContentType = "application/json";
            using (var writer = new JsonTextWriter(context.Response.Output))
            {
                writer.WriteStartObject();

                writer.WritePropertyName("packageCount");
                writer.WriteValue(info.PackageCount);

                writer.WritePropertyName("packageVersionCount");
                writer.WriteValue(info.PackageVersionCount);

                writer.WriteEndObject();
            }
        }
        /// <summary>
        /// With a name argument, writes one package object (404 if unknown); without one, writes an
        /// array of popular packages limited by the count argument.
        /// </summary>
        private static async Task ProcessPackagesRequest(UniversalFeed feed, HttpContext context)
        {
            EnsureMethod(context, "GET");

            // Every argument goes through ReadArgument, so the same name in both the form and the
            // query is a 400.
            string group = ReadArgument(context, "group");
            string name = ReadArgument(context, "name");
            var count = AH.ParseInt(ReadArgument(context, "count"));

            context.Response.ContentType = "application/json";
            var writer = new JsonTextWriter(context.Response.Output);

            // An empty name is treated the same as a missing one, so ?name= returns the popular
            // list.
            if (!string.IsNullOrEmpty(name))
            {
                var package = await feed.TryGetPackageAsync(group, name);
                if (package == null)
                    throw new HandlerException(HttpStatusCode.NotFound, "The specified package was not found.");

                WritePackage(feed, writer, package);
            }
            else
            {
                writer.WriteStartArray();

                var packages = await feed.GetPopularPackagesAsync(count);
                foreach (var package in packages)
                    WritePackage(feed, writer, package);

                writer.WriteEndArray();
            }
        }
        /// <summary>
        /// Writes a JSON array of the packages matching the term; a missing or blank term is a 400.
        /// </summary>
        private static async Task ProcessSearchRequestAsync(UniversalFeed feed, HttpContext context)
        {
            EnsureMethod(context, "GET");

            string term = ReadArgument(context, "term");
            ReadArgument(context, "include");
            ReadArgument(context, "exclude");

            // The check runs after all arguments are read, so duplicate arguments are reported
            // before a missing term.
            if (string.IsNullOrWhiteSpace(term))
                throw new HandlerException(HttpStatusCode.BadRequest, "Missing required argument \"term\".");

            context.Response.ContentType = "application/json";
            var writer = new JsonTextWriter(context.Response.Output);
            writer.WriteStartArray();

            var packages = await feed.SearchPackagesAsync(term);
            foreach (var package in packages)
                WritePackage(feed, writer, package);

            writer.WriteEndArray();
        }

        /// <summary>
        /// Accepts a package upload. Packages_Upload is required to upload at all, while
        /// Packages_Replace decides whether an existing version may be overwritten. Metadata is
        /// gathered in a fixed order: URL path, then query string, then body. Responds with 201 on
        /// success.
        /// </summary>
        private static async Task ProcessUploadRequestAsync(UniversalFeed feed, HttpContext context, string url)
        {
            EnsureMethod(context, "PUT", "POST");
            if (!WebUserContext.IsAuthorizedForTask(SecuredTask.Packages_Upload, feed.FeedId))
            {
                var code = WebUserContext.IsAnonymous ? HttpStatusCode.Unauthorized : HttpStatusCode.Forbidden;
                throw new HandlerException(code, $"The {SecuredTask.Packages_Upload.ToString()} task is required to perform this action.");
            }

            context.Response.ContentType = "text/plain";

            // Without Packages_Replace the install runs create-only, so uploading an existing
            // version raises PackageAlreadyExistsException, which is reported below as missing the
            // Replace task.
            bool canOverwrite = WebUserContext.IsAuthorizedForTask(SecuredTask.Packages_Replace, feed.FeedId);

            Stream packageStream = null;
            try
            {
                // The metadata object owns any uploaded content stream and is disposed once
                // GetPackageStream has run; the returned stream is owned by this method and closed
                // in the finally block.
                using (var metadata = new PackageUploadMetadata())
                {
                    // The URL is processed first, while no properties exist yet; a later query
                    // argument such as ?name=x then collides in AddPropertyAsync, so PUT
                    // .../upload/pkg/1.0.0?name=x is a 400.
                    if (!string.IsNullOrEmpty(url))
                        metadata.ProcessUrl(url);

                    await metadata.ProcessArgsAsync(context.Request.QueryString);

                    // This is an exact string comparison, so a content type with parameters such
                    // as a charset suffix is handled by the branches below instead.
                    if (context.Request.ContentType == "application/json")
                    {
                        JObject json;
                        try
                        {
                            // JObject.Load accepts only a JSON object, so an array, a plain value
                            // or malformed text all end in the 400 below.
                            json = JObject.Load(new JsonTextReader(new StreamReader(context.Request.InputStream, context.Request.ContentEncoding)));
                        }
                        catch
                        {
                            throw new HandlerException(HttpStatusCode.BadRequest, "Request Content-Type is application/json, but the request body does not contain a valid JSON object.");
                        }

                        await metadata.ProcessJson(json);
                    }
                    else if (context.Request.Files?.Count > 0)
                    {
                        // Only the first uploaded file becomes the content; form fields are not
                        // read in this branch.
                        metadata.SetContentStream(context.Request.Files[0].InputStream);
                    }
                    else
                    {
                        // Form fields may carry the content themselves (content-b64 or
                        // content-url); only if they did not is the raw request body used as the
                        // package data.
                        await metadata.ProcessArgsAsync(context.Request.Form);

                        if (!metadata.HasContent)
                            metadata.SetContentStream(context.Request.InputStream);
                    }

                    // Format detection and conversion happen here; see GetPackageStream for the
                    // order.
                    packageStream = metadata.GetPackageStream();
                }

                try
                {
                    await feed.InstallPackageAsync(packageStream, canOverwrite ? InstallPackageOptions.Overwrite : InstallPackageOptions.CreateOnly);
                }
                catch (InvalidPackageException ex)
                {
                    // Package validation errors become 400 responses carrying the validator's
                    // message.
                    throw new HandlerException(HttpStatusCode.BadRequest, ex.Message);
                }
                catch (PackageAlreadyExistsException)
                {
                    throw new HandlerException(WebUserContext.IsAnonymous ? HttpStatusCode.Unauthorized : HttpStatusCode.Forbidden, $"The {SecuredTask.Packages_Replace.ToString()} task is required to perform this action.");
                }

                context.Response.StatusCode = 201;
            }
            finally
            {
                // Runs even when conversion or installation fails, so the converted stream is
                // always closed.
                packageStream?.Dispose();
            }
        }
        /// <summary>
        /// With a version argument, writes one version object, optionally with its file list;
        /// without one, writes an array of every version of the package, never with file lists.
        /// </summary>
        private static async Task ProcessVersionsRequest(UniversalFeed feed, HttpContext context)
        {
            EnsureMethod(context, "GET");

            var groupName = ReadArgument(context, "group");
            string name = ReadArgument(context, "name");
            string versionText = ReadArgument(context, "version");
            string includeFileListText = ReadArgument(context, "includeFileList");

            // Only text bool.TryParse accepts, such as "true" or "True", turns the list on; "1",
            // "yes" or any other text leaves it off.
            bool includeFileList = false;
            if (!string.IsNullOrWhiteSpace(includeFileListText))
                bool.TryParse(includeFileListText, out includeFileList);

            context.Response.ContentType = "application/json";
            var writer = new JsonTextWriter(context.Response.Output);
            if (!string.IsNullOrEmpty(versionText))
            {
                var version = await feed.TryGetPackageVersionAsync(groupName, name, UniversalPackageVersion.Parse(versionText));
                if (version == null)
                    throw new HandlerException(HttpStatusCode.NotFound, "The specified package was not found.");

                // Passing the feed is how WritePackageVersionAsync is told to add the file list;
                // null turns it off.
                await WritePackageVersionAsync(writer, version, includeFileList ? feed : null);
            }
            else
            {
                var versions = await feed.GetPackageVersionsAsync(groupName, name);
                writer.WriteStartArray();
                foreach (var version in versions)
                    await WritePackageVersionAsync(writer, version, null);

                writer.WriteEndArray();
            }
        }
        /// <summary>
        /// Writes the exported version object; when a feed is given it also opens the package and
        /// adds a "fileList" array of the entries under package/.
        /// </summary>
        private static async Task WritePackageVersionAsync(JsonTextWriter writer, UniversalPackageVersionInfo package, UniversalFeed feed)
        {
            var obj = package.Export();

            if (feed != null)
            {
                try
                {
                    // The list is built fully before being attached, so any failure while opening
                    // or reading the archive is swallowed and the object is written without
                    // "fileList" at all.
                    var fileList = new JArray();

                    using (var stream = await feed.OpenPackageAsync(package.Group, package.Name, package.Version, OpenPackageOptions.RescanIfMissingFileCache))
                    {
                        // When the package file cannot be opened the stream is null, and an empty
                        // "fileList" array is still added.
                        if (stream != null)
                        {
                            using (var zip = new ZipArchive(stream, ZipArchiveMode.Read))
                            {
                                foreach (var entry in zip.Entries)
                                {
                                    if (entry.FullName.Length > "package/".Length && entry.FullName.StartsWith("package/", StringComparison.OrdinalIgnoreCase))
                                    {
                                        fileList.Add(ConvertZipEntry(entry));
                                    }
                                }
                            }
                        }
                    }

                    obj.Add(new JProperty("fileList", fileList));
                }
                catch
                {
                }
            }

            obj.WriteTo(writer);
        }

        /// <summary>
        /// Expects an entry whose name starts with "package/", as the callers check. Directories
        /// keep their trailing slash and get only a name; files also get size and date.
        /// </summary>
        private static JObject ConvertZipEntry(ZipArchiveEntry entry)
        {
            if (entry.FullName.EndsWith("/"))
            {
                return new JObject
                {
                    new JProperty("name", entry.FullName.Substring("package/".Length))
                };
            }
            else
            {
                // The date uses the local clock time of LastWriteTime with its offset dropped and
                // is labelled UTC, so 10:00 at +02:00 is written as 10:00Z.
                return new JObject
                {
                    new JProperty("name", entry.FullName.Substring("package/".Length)),
                    new JProperty("size", entry.Length),
                    new JProperty("date", new DateTime(entry.LastWriteTime.DateTime.Ticks, DateTimeKind.Utc))
                };
            }
        }

        /// <summary>
        /// Collects upload metadata in raw, a JObject that ends up as upack.json, and at most one
        /// content stream in rawContent, then converts that content into a upack archive stream.
        /// </summary>
        private sealed class PackageUploadMetadata : IDisposable
        {
            private JObject raw = new JObject();
            /// <summary>
            /// Holds the single content source; every setter rejects a second one with 400, and
            /// Dispose closes whatever is still held.
            /// </summary>
            private Stream rawContent;
            /// <summary>
            /// A completed task shared by the branches of AddPropertyAsync that finish without
            /// asynchronous work.
            /// </summary>
            private readonly Task Complete = Task.FromResult<object>(null);

            public bool HasContent => rawContent != null;

            /// <summary>
            /// Adds every key of a query string or form collection as a property, with "tags"
            /// turned into a string array and the content keys routed to the content setters.
            /// </summary>
            public async Task ProcessArgsAsync(NameValueCollection args)
            {
                foreach (string name in args.Keys)
                {
                    object value = args[name];
                    // Tags are comma-separated, trimmed, blank items dropped and duplicates
                    // removed case-insensitively, keeping the first spelling: "a, B,,b " becomes
                    // ["a","B"].
                    if (string.Equals(name, "tags", StringComparison.OrdinalIgnoreCase))
                        value = ((string)value ?? string.Empty).Split(',').Where(t => !string.IsNullOrWhiteSpace(t)).Select(t => t.Trim()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();

                    await this.AddPropertyAsync(name, value).ConfigureAwait(false);
                }
            }
            /// <summary>
            /// Used for uploaded files and the raw request body; a null stream is a programming
            /// error, while a second content source is a client error (400).
            /// </summary>
            public void SetContentStream(Stream stream)
            {
                if (stream == null)
                    throw new ArgumentNullException(nameof(stream));

                if (this.rawContent != null)
                    throw new HandlerException(HttpStatusCode.BadRequest, "Content was specified multiple times.");

                this.rawContent = stream;
            }
            /// <summary>
            /// JSON values are added as they are, so tags here must already be an array; the comma
            /// splitting applies only to query and form input.
            /// </summary>
            public async Task ProcessJson(JObject json)
            {
                foreach (var property in json.Properties())
                    await this.AddPropertyAsync(property.Name, property.Value).ConfigureAwait(false);
            }
            /// <summary>
            /// Reads group, name and version from an upload URL path: "grp/sub/pkg/1.0.0" gives
            /// group "grp/sub", name "pkg" and version "1.0.0", and a single segment is rejected
            /// with 400.
            /// </summary>
            public void ProcessUrl(string url)
            {
                var parts = url.Split('/');

                if (parts.Length < 2)
                    throw new HandlerException(HttpStatusCode.BadRequest, "When specified in the URL, a minimum of package name and version is required.");

                // Casting a JProperty to string yields its value, or null when the property is
                // absent.
                string name = (string)this.raw.Property("name");
                string version = (string)this.raw.Property("version");

                if (!string.IsNullOrEmpty(name))
                    throw new HandlerException(HttpStatusCode.BadRequest, $"Argument \"name\" was specified multiple times.");

                if (!string.IsNullOrEmpty(version))
                    throw new HandlerException(HttpStatusCode.BadRequest, $"Argument \"version\" was specified multiple times.");

                version = Uri.UnescapeDataString(parts[parts.Length - 1]);
                name = Uri.UnescapeDataString(parts[parts.Length - 2]);

                if (parts.Length > 2)
                {
                    string group = (string)this.raw.Property("group");
                    if (!string.IsNullOrEmpty(group))
                        throw new HandlerException(HttpStatusCode.BadRequest, $"Argument \"group\" was specified multiple times.");

                    // A group is added only when there are three or more segments; each group
                    // segment is decoded separately and joined with '/'.
                    group = string.Join("/", parts.Take(parts.Length - 2).Select(p => Uri.UnescapeDataString(p)));
                    this.raw.Add(new JProperty("group", group));
                }

                this.raw.Add(new JProperty("name", name));
                this.raw.Add(new JProperty("version", version));
            }
            /// <summary>
            /// Tries the formats in order: an archive that already has upack.json, then a nupkg,
            /// then a plain zip, then a tgz. Each Try method catches its own failures and returns
            /// null, so a failed format falls through to the next, and when none fits the result is
            /// a 400.
            /// </summary>
            public Stream GetPackageStream()
            {
                var packageStream = this.TryMungeWithUpack();
                if (packageStream != null)
                    return packageStream;

                // Nupkg import runs before the name and version check because it can fill both
                // from the package's own metadata.
                packageStream = this.TryImportNupkg();
                if (packageStream != null)
                    return packageStream;

                // Plain zip and tgz content carries no metadata, so from this point name and
                // version must come from the request.
                string name = (string)this.raw.Property("name");
                string version = (string)this.raw.Property("version");

                if (string.IsNullOrWhiteSpace(name) || string.IsNullOrWhiteSpace(version))
                    throw new HandlerException(HttpStatusCode.BadRequest, "The \"name\" and \"version\" arguments must be specified for package creation.");

                packageStream = this.TryImportZip();
                if (packageStream != null)
                    return packageStream;

                packageStream = this.TryImportTgz();
                if (packageStream != null)
                    return packageStream;

                throw new HandlerException(HttpStatusCode.BadRequest, "Package data is not a valid upack, zip, or tgz file.");
            }

            /// <summary>
            /// After a successful upack pass rawContent is null, so the returned stream is not
            /// closed here; after the other conversions the original content is closed while the
            /// new stream lives on.
            /// </summary>
            public void Dispose() => this.rawContent?.Dispose();

            /// <summary>
            /// Keys are compared case-insensitively for the two content keys; any other key becomes
            /// a manifest property, and repeating one is a 400.
            /// </summary>
            private Task AddPropertyAsync(string name, object value)
            {
                if (string.Equals(name, "content-b64", StringComparison.OrdinalIgnoreCase))
                {
                    this.SetContent(value?.ToString());
                    return Complete;
                }
                else if (string.Equals(name, "content-url", StringComparison.OrdinalIgnoreCase))
                {
                    // Only content-url does asynchronous work, so its task is returned for the
                    // caller to await in order.
                    return this.FetchContentAsync(value?.ToString());
                }
                else
                {
                    if (this.raw.Property(name) != null)
                        throw new HandlerException(HttpStatusCode.BadRequest, $"Argument \"{name}\" was specified multiple times.");

                    this.raw.Add(new JProperty(name, value));
                    return Complete;
                }
            }
            /// <summary>
            /// Decodes inline base64 content into a read-only memory stream; malformed base64 makes
            /// Convert.FromBase64String throw FormatException, which is not turned into a 400 here.
            /// </summary>
            private void SetContent(string base64)
            {
                if (this.rawContent != null)
                    throw new HandlerException(HttpStatusCode.BadRequest, "Content was specified multiple times.");

                this.rawContent = new MemoryStream(Convert.FromBase64String(base64), false);
            }
            /// <summary>
            /// Downloads content from the given URL into a temporary stream and rewinds it for the
            /// format checks. An unparseable URL and any WebException both become 400 responses
            /// that name the URL.
            /// </summary>
            private async Task FetchContentAsync(string url)
            {
                if (this.rawContent != null)
                    throw new HandlerException(HttpStatusCode.BadRequest, "Content was specified multiple times.");

                Uri uri;
                try
                {
                    uri = new Uri(url);
                }
                catch
                {
                    throw new HandlerException(HttpStatusCode.BadRequest, "Invalid url in \"content-url\" argument.");
                }

                try
                {
                    // The request is sent with the server process's default credentials.
                    var req = WebRequest.CreateHttp(uri);
                    req.UseDefaultCredentials = true;

                    using (var response = (HttpWebResponse)(await req.GetResponseAsync().ConfigureAwait(false)))
                    using (var responseStream = response.GetResponseStream())
                    {
                        // A positive Content-Length sizes the temporary stream; when the length is
                        // unknown (-1) or zero, a fixed size is passed instead.
                        this.rawContent = TemporaryStream.Create(response.ContentLength > 0 ? response.ContentLength : 1048576);
                        await responseStream.CopyToAsync(this.rawContent).ConfigureAwait(false);
                        this.rawContent.Position = 0;
                    }
                }
                catch (WebException ex)
                {
                    // With no HTTP response (for example a connection failure) the exception
                    // message is reported; otherwise the remote status code and description are
                    // reported.
                    var response = ex.Response as HttpWebResponse;
                    if (response == null)
                        throw new HandlerException(HttpStatusCode.BadRequest, $"Error fetching package from {url}: {ex.Message}");

                    throw new HandlerException(HttpStatusCode.BadRequest, $"Error fetching package from {url}: The remote server returned {(int)response.StatusCode}: {response.StatusDescription}");
                }
            }

            /// <summary>
            /// Handles content that is already a upack zip. When the request supplied properties,
            /// they are merged over the archive's upack.json, so request values replace manifest
            /// values, and the result is written back into the archive. Without request properties
            /// the archive is returned as it is. Any failure, such as content that is not a zip or
            /// invalid JSON, returns null.
            /// </summary>
            private Stream TryMungeWithUpack()
            {
                try
                {
                    bool changed;
                    // leaveOpen keeps rawContent usable by the later format attempts if this one
                    // fails.
                    using (var rawZip = new ZipArchive(this.rawContent, ZipArchiveMode.Read, true))
                    {
                        // A zip with no upack.json is not a upack, so null passes it on to the
                        // other importers.
                        var jsonEntry = rawZip.GetEntry("upack.json");
                        if (jsonEntry == null)
                            return null;

                        JObject json;
                        using (var entryStream = jsonEntry.Open())
                        using (var tr = new StreamReader(entryStream, PrivobexLib.UTF8Encoding))
                        using (var reader = new JsonTextReader(tr))
                        {
                            json = JObject.Load(reader);
                        }

                        // HasValues is true when the URL, query, form or JSON supplied at least
                        // one property.
                        if (this.raw.HasValues)
                        {
                            json.Merge(this.raw);
                            this.raw = json;
                            changed = false;
                        }
                        else
                        {
                            this.raw = json;
                            changed = true;
                        }
                    }

                    if (!changed)
                    {
                        // The stream is rewound and reopened in Update mode so the merged manifest
                        // replaces the entry inside the same archive.
                        this.rawContent.Position = 0;
                        using (var rawZip = new ZipArchive(this.rawContent, ZipArchiveMode.Update, true))
                        using (var entryStream = rawZip.GetEntry("upack.json").Open())
                        {
                            // The entry is truncated first, so bytes of a longer old manifest do
                            // not remain after the new JSON.
                            entryStream.SetLength(0);
                            using (var tw = new StreamWriter(entryStream, PrivobexLib.UTF8Encoding))
                            using (var writer = new JsonTextWriter(tw))
                            {
                                this.raw.WriteTo(writer);
                            }
                        }
                    }

                    // The content stream is handed to the caller and the field cleared, so Dispose
                    // does not close the stream being installed.
                    var result = this.rawContent;
                    result.Position = 0;
                    this.rawContent = null;
                    return result;
                }
                catch
                {
                }

                return null;
            }
            /// <summary>
            /// Wraps a plain zip as a upack: upack.json is built from the request properties, then
            /// every entry, directories included, is copied under package/ with its timestamp, for
            /// example "bin/a.dll" becoming "package/bin/a.dll".
            /// </summary>
            private Stream TryImportZip()
            {
                try
                {
                    using (var rawZip = new ZipArchive(this.rawContent, ZipArchiveMode.Read, true))
                    {
                        // The temporary stream is sized from the source length and stays open
                        // after the new archive is disposed, so it can be rewound and returned.
                        var tempStream = TemporaryStream.Create(this.rawContent.Length);
                        using (var upackZip = new ZipArchive(tempStream, ZipArchiveMode.Create, true))
                        {
                            using (var jsonEntryStream = upackZip.CreateEntry("upack.json").Open())
                            using (var tw = new StreamWriter(jsonEntryStream, PrivobexLib.UTF8Encoding))
                            using (var writer = new JsonTextWriter(tw))
                            {
                                this.raw.WriteTo(writer);
                            }

                            foreach (var entry in rawZip.Entries)
                            {
                                var newEntry = upackZip.CreateEntry("package/" + entry.FullName);
                                newEntry.LastWriteTime = entry.LastWriteTime;

                                // Entries with zero length are created without opening a data
                                // stream, so directories and empty files become empty entries.
                                if (entry.Length > 0)
                                {
                                    using (var rawEntryStream = entry.Open())
                                    using (var upackEntryStream = newEntry.Open())
                                    {
                                        rawEntryStream.CopyTo(upackEntryStream);
                                    }
                                }
                            }
                        }

                        tempStream.Position = 0;
                        return tempStream;
                    }
                }
                catch
                {
                    return null;
                }
            }
            /// <summary>
            /// Reads the content as a NuGet package and fills name, version, title, icon and
            /// description from it, but only where the request gave no value, so request values
            /// always win. Package files are then copied under package/ without the NuGet metadata
            /// entries.
            /// </summary>
            private Stream TryImportNupkg()
            {
                try
                {
                    var nugetPackage = NuGetPackage.ReadFromNupkgFile(this.rawContent);
                    if (nugetPackage == null)
                        return null;

                    if (this.raw.Property("name") == null)
                        this.raw.Add(new JProperty("name", nugetPackage.Id));

                    // The universal version is built from the NuGet parts with a missing minor or
                    // patch taken as 0, so NuGet "2.1" gives major 2, minor 1, patch 0, and any
                    // special version is carried over.
                    if (this.raw.Property("version") == null)
                        this.raw.Add(new JProperty("version", new UniversalPackageVersion(nugetPackage.Version.Major, nugetPackage.Version.Minor ?? 0, nugetPackage.Version.Patch ?? 0, nugetPackage.Version.SpecialVersion).ToString()));

                    if (this.raw.Property("title") == null && !string.IsNullOrWhiteSpace(nugetPackage.Title))
                        this.raw.Add(new JProperty("title", nugetPackage.Title));

                    if (this.raw.Property("icon") == null && !string.IsNullOrWhiteSpace(nugetPackage.GetPropertyValueOrDefault<string>("IconUrl")))
                        this.raw.Add(new JProperty("icon", nugetPackage.GetPropertyValueOrDefault<string>("IconUrl")));

                    // The description falls back to the summary only when the package has no
                    // description.
                    if (this.raw.Property("description") == null)
                    {
                        if (!string.IsNullOrWhiteSpace(nugetPackage.Description))
                            this.raw.Add(new JProperty("description", nugetPackage.Description));
                        else if (!string.IsNullOrWhiteSpace(nugetPackage.Summary))
                            this.raw.Add(new JProperty("description", nugetPackage.Summary));
                    }

                    // The same rawContent is opened again as a zip to copy the files; leaveOpen
                    // keeps it usable for the fallback importers if this fails.
                    using (var rawZip = new ZipArchive(this.rawContent, ZipArchiveMode.Read, true))
                    {
                        var tempStream = TemporaryStream.Create(this.rawContent.Length);
                        using (var upackZip = new ZipArchive(tempStream, ZipArchiveMode.Create, true))
                        {
                            using (var jsonEntryStream = upackZip.CreateEntry("upack.json").Open())
                            using (var tw = new StreamWriter(jsonEntryStream, PrivobexLib.UTF8Encoding))
                            using (var writer = new JsonTextWriter(tw))
                            {
                                this.raw.WriteTo(writer);
                            }

                            foreach (var entry in rawZip.Entries)
                            {
                                // Nuspec and packaging entries are skipped so only the package's
                                // own files land under package/.
                                if (IsNuGetMetadataEntry(entry.FullName))
                                    continue;

                                var newEntry = upackZip.CreateEntry("package/" + entry.FullName);
                                newEntry.LastWriteTime = entry.LastWriteTime;

                                if (entry.Length > 0)
                                {
                                    using (var rawEntryStream = entry.Open())
                                    using (var upackEntryStream = newEntry.Open())
                                    {
                                        rawEntryStream.CopyTo(upackEntryStream);
                                    }
                                }
                            }
                        }

                        tempStream.Position = 0;
                        return tempStream;
                    }
                }
                catch
                {
                    return null;
                }
            }
            /// <summary>
            /// Unpacks gzip-compressed tar content into a new upack zip whose upack.json comes from
            /// the request properties; any failure, including content that is not gzip, returns
            /// null.
            /// </summary>
            private Stream TryImportTgz()
            {
                try
                {
                    // Earlier zip attempts may have moved the stream position, so it is rewound
                    // before decompressing.
                    this.rawContent.Position = 0;
                    // Neither the gzip nor the tar stream closes rawContent when disposed.
                    using (var gzip = new GZipStream(this.rawContent, CompressionMode.Decompress, true))
                    using (var tar = new TarInputStream(gzip) { IsStreamOwner = false })
                    {
                        // The compressed length is used as the initial size of the temporary
                        // stream.
                        var tempStream = TemporaryStream.Create(this.rawContent.Length);
                        using (var upackZip = new ZipArchive(tempStream, ZipArchiveMode.Create, true))
                        {
                            using (var jsonEntryStream = upackZip.CreateEntry("upack.json").Open())
                            using (var tw = new StreamWriter(jsonEntryStream, PrivobexLib.UTF8Encoding))
                            using (var writer = new JsonTextWriter(tw))
                            {
                                this.raw.WriteTo(writer);
                            }

                            var entry = tar.GetNextEntry();
                            while (entry != null)
                            {
                                if (entry.IsDirectory)
                                {
                                    // Directory entries get exactly one trailing slash, so "bin"
                                    // or "bin/" both become "package/bin/".
                                    var dirEntry = upackZip.CreateEntry("package/" + entry.Name.TrimEnd('/') + "/");
                                    dirEntry.LastWriteTime = entry.ModTime;
                                }
                                else
                                {
                                    // File entries drop any trailing slash and keep the tar
                                    // modification time.
                                    var zipEntry = upackZip.CreateEntry("package/" + entry.Name.TrimEnd('/'));
                                    zipEntry.LastWriteTime = entry.ModTime;

                                    using (var fileStream = zipEntry.Open())
                                    {
                                        // Copies just the current entry's bytes; the next
                                        // GetNextEntry call then moves on to the following header.
                                        tar.CopyEntryContents(fileStream);
                                    }
                                }

                                entry = tar.GetNextEntry();
                            }
                        }

                        tempStream.Position = 0;
                        return tempStream;
                    }
                }
                catch
                {
                    return null;
                }
            }
            /// <summary>
            /// Marks nupkg entries that describe the package rather than belong to it; the name is
            /// the path inside the nupkg.
            /// </summary>
            private static bool IsNuGetMetadataEntry(string entryName)
            {
                // Only a .nuspec at the root matches; "lib/x.nuspec" has a '/' and is kept as
                // content.
                if (entryName.EndsWith(".nuspec", StringComparison.OrdinalIgnoreCase) && !entryName.Contains("/"))
                    return true;

                if (string.Equals(entryName, "[Content_Types].xml", StringComparison.OrdinalIgnoreCase))
                    return true;

                if (string.Equals(entryName, "_rels/.rels", StringComparison.OrdinalIgnoreCase))
                    return true;

                // These entries would otherwise be copied as
                // "package/package/services/metadata/...", since every kept entry gets the
                // package/ prefix.
                if (entryName.StartsWith("package/services/metadata/", StringComparison.OrdinalIgnoreCase))
                    return true;

                return false;
            }
        }
    }
}
