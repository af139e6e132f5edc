/*
 * Serves a package-feed HTTP API under /proget/, where the path selects a feed and a command. PUT
 * uploads a package stream into the feed. GET and POST either stream a stored package zip, return
 * group, package or version listings as JSON, or return a package icon. Downloads and icons both
 * use ResolvePackage to turn trailing path segments into a group, name and version, and the JSON
 * listings share ReadArgument and the two writer helpers. Errors are raised as HandlerException
 * carrying an HTTP status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Web;
using System.IO;
using System.IO.Compression;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.ProGet.ProGetRepository;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;
using Newtonsoft.Json;
using Privobex.Web;
using Privobex.Common.WebApplication.SimpleHandlers.Api;
using Privobex.ProGet.Data;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.ProGetRepository
{
    /// <summary>
    /// Every path under /proget/ is routed here, and BaseUrlRegex captures the feed name and an
    /// optional command. For example, "/proget/main/files/a/b/1.0" gives feed "main" and command
    /// "files", and the match stops after "files", so "a/b/1.0" is passed on as the url argument.
    /// </summary>
    [RegexUrl("/proget/", ".*")]
    internal sealed class ProGetRepositoryHandler : ApiHandlerBase
    {
        // /proget/[feed-name]
        // /proget/[feed-name]/
        // /proget/[feed-name]/[command]
        private static readonly LazyRegex BaseUrlRegex = new LazyRegex(@"^/proget/(?<1>[^/]+)(/(?<2>[^/]+)?)?", RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase | RegexOptions.Compiled | RegexOptions.CultureInvariant);

        /// <summary>
        /// Steps run in a fixed order: match the path, resolve the feed, then check the method,
        /// then dispatch. An unknown feed therefore gives 404 before a wrong method can give 405.
        /// </summary>
        protected override async Task ProcessRequestInternalAsync(HttpContext context)
        {
            // extract feed name and command.
            var match = BaseUrlRegex.Match(context.Request.Url.AbsolutePath);
            // A path like "/proget/" has no feed segment, so the regex fails.
            if (!match.Success)
                throw new HandlerException(HttpStatusCode.NotFound, "The requested resource was not found.");

            var feedName = Uri.UnescapeDataString(match.Groups[1].Value);
            ProGetFeed feed;
            try
            {
                // Any exception from the lookup, whatever its cause, is reported as a 404 for that
                // feed name.
                feed = ProGetFeed.GetFeed(feedName);
            }
            catch
            {
                throw new HandlerException(HttpStatusCode.NotFound, "Invalid feed: " + feedName);
            }

            if (context.Request.HttpMethod == "PUT")
            {
                // PUT must address the feed itself. "/proget/main" and "/proget/main/" pass
                // because group 2 is empty there and the match covers the whole path.
                // "/proget/main/x" is rejected.
                if (match.Groups[2].Success || context.Request.Url.AbsolutePath.Length != match.Length)
                    throw new HandlerException(HttpStatusCode.BadRequest, "Invalid URL.");

                await this.ProcessPutRequestAsync(feed, context);
                return;
            }
            else if (context.Request.HttpMethod != "GET" && context.Request.HttpMethod != "POST")
            {
                throw new HandlerException(HttpStatusCode.MethodNotAllowed, "Only GET, POST, and PUT are supported.");
            }

            // GET and POST need a command segment. "/proget/main/" matches the regex but leaves
            // group 2 empty.
            if (string.IsNullOrEmpty(match.Groups[2].Value))
                throw new HandlerException(HttpStatusCode.BadRequest, "Invalid URL.");

            // Commands are compared lower-cased, so "Files" and "FILES" both select the download
            // branch.
            var command = Uri.UnescapeDataString(match.Groups[2].Value).ToLowerInvariant();
            // The leftover path after the command has its surrounding slashes trimmed, so
            // "/a/b/1.0/" becomes "a/b/1.0" for ResolvePackage.
            var url = context.Request.Url.AbsolutePath.Substring(match.Length).Trim('/');

            if (command == "files")
            {
                // The streaming branches are awaited before returning. The JSON branches write
                // synchronously to the response output.
                await this.ProcessDownloadRequestAsync(feed, context, url);
                return;
            }
            else if (command == "groups")
            {
                this.ProcessGroupsRequest(feed, context);
            }
            else if (command == "packages")
            {
                this.ProcessPackagesRequest(feed, context);
            }
            else if (command == "versions")
            {
                this.ProcessVersionsRequest(feed, context);
            }
            else if (command == "icons")
            {
                await this.ProcessIconRequestAsync(feed, context, url);
            }
            else
            {
                throw new HandlerException(HttpStatusCode.NotFound, "The requested resource was not found.");
            }
        }

        /// <summary>
        /// Status 201 is set only after the install finishes. Any exception from installing, of
        /// whatever kind, becomes a 400 response that includes the exception message.
        /// </summary>
        private async Task ProcessPutRequestAsync(ProGetFeed feed, HttpContext context)
        {
            context.Response.ContentType = "text/plain";
            try
            {
                await feed.InstallPackageAsync(context.Request.InputStream);
                context.Response.StatusCode = 201;
            }
            catch (Exception ex)
            {
                throw new HandlerException(HttpStatusCode.BadRequest, "Invalid ProGet package: " + ex.Message);
            }
        }
        /// <summary>
        /// Builds the storage path from the resolved package. Group slashes become directory
        /// separators, so group "tools/build", name "pkg" and version 1.2.0 give
        /// StoragePath/tools/build/pkg/pkg-1.2.0.zip.
        /// </summary>
        private async Task ProcessDownloadRequestAsync(ProGetFeed feed, HttpContext context, string url)
        {
            var package = ResolvePackage(feed, url);

            var fileName = string.Format("{0}-{1}.zip", package.Name, package.Version);
            var filePath = feed.StoragePath;
            if (!string.IsNullOrWhiteSpace(package.Group))
                filePath = Path.Combine(filePath, package.Group.Replace('/', Path.DirectorySeparatorChar));
            filePath = Path.Combine(filePath, package.Name, fileName);

            using (var file = File.OpenRead(filePath))
            {
                await context.Response.TransmitStreamAsync(file, fileName, "application/octet-stream");
            }

            // The download count rises only after the stream has been transmitted. If the open or
            // the transmission throws, the count is left unchanged.
            DB.ProGetPackages_IncrementDownloadCount(feed.FeedId, package.Group, package.Name, package.Version.ToString());
        }
        /// <summary>
        /// Without includePackages the response is a bare array of group names. With it, the
        /// response is an object holding "groups" and "packages" arrays.
        /// </summary>
        private void ProcessGroupsRequest(ProGetFeed feed, HttpContext context)
        {
            bool includePackages = false;
            var includePackagesStr = ReadArgument(context, "includePackages");
            if (!string.IsNullOrEmpty(includePackagesStr))
            {
                // bool.TryParse ignores case, so "True" and "FALSE" are accepted. Any other
                // non-empty text is rejected.
                if (!bool.TryParse(includePackagesStr, out includePackages))
                    throw new HandlerException(HttpStatusCode.BadRequest, "Expected \"true\" or \"false\" for includePackages argument.");
            }

            // This is null when the argument is absent from both the form and the query string,
            // and that null is passed straight to the feed enumerations.
            var group = ReadArgument(context, "group");

            context.Response.ContentType = "application/json";
            var writer = new JsonTextWriter(context.Response.Output);

            if (!includePackages)
            {
                writer.WriteStartArray();

                foreach (var name in feed.EnumerateGroups(group))
                {
                    writer.WriteValue(name);
                }

                writer.WriteEndArray();
            }
            else
            {
                writer.WriteStartObject();

                writer.WritePropertyName("groups");
                writer.WriteStartArray();
                foreach (var name in feed.EnumerateGroups(group))
                {
                    writer.WriteValue(name);
                }
                writer.WriteEndArray();

                writer.WritePropertyName("packages");
                writer.WriteStartArray();
                foreach (var package in feed.EnumeratePackages(group))
                {
                    WritePackage(writer, package);
                }
                writer.WriteEndArray();

                writer.WriteEndObject();
            }
        }
        /// <summary>
        /// When a name is given, the response is one package object. Otherwise it is an array of
        /// every package in the group. Both shapes include the package's version list.
        /// </summary>
        private void ProcessPackagesRequest(ProGetFeed feed, HttpContext context)
        {
            var group = ReadArgument(context, "group");
            var name = ReadArgument(context, "name");

            context.Response.ContentType = "application/json";
            var writer = new JsonTextWriter(context.Response.Output);

            if (!string.IsNullOrEmpty(name))
            {
                // A named package that is missing gives 404, and this happens before any JSON is
                // written.
                var package = feed.TryGetPackage(group, name);
                if (package == null)
                    throw new HandlerException(HttpStatusCode.NotFound, "The specified package was not found.");

                // The version strings are only produced lazily, as WritePackage iterates them
                // inside the object.
                var versions = feed.EnumeratePackageVersions(group, name).Select(p => p.Version.ToString());
                WritePackage(writer, package, versions);
            }
            else
            {
                writer.WriteStartArray();
                foreach (var package in feed.EnumeratePackages(group))
                {
                    // Each listed package gets its own version enumeration, so the cost grows with
                    // the number of packages.
                    var versions = feed.EnumeratePackageVersions(group, package.Name).Select(p => p.Version.ToString());

                    WritePackage(writer, package, versions);
                }
                writer.WriteEndArray();
            }
        }
        /// <summary>
        /// A name is required. Without a version the response is an array of all versions of the
        /// package, and with one it is a single object.
        /// </summary>
        private void ProcessVersionsRequest(ProGetFeed feed, HttpContext context)
        {
            var group = ReadArgument(context, "group");
            var name = ReadArgument(context, "name");
            if (string.IsNullOrEmpty(name))
                throw new HandlerException(HttpStatusCode.BadRequest, "Missing required \"name\" argument.");

            var versionStr = ReadArgument(context, "version");
            ProGetPackageVersion version = null;
            if (!string.IsNullOrEmpty(versionStr))
            {
                // A version string that cannot be parsed is rejected with 400 rather than treated
                // as absent.
                version = ProGetPackageVersion.TryParse(versionStr);
                if (version == null)
                    throw new HandlerException(HttpStatusCode.BadRequest, "Invalid version.");
            }

            context.Response.ContentType = "application/json";
            var writer = new JsonTextWriter(context.Response.Output);

            if (version == null)
            {
                writer.WriteStartArray();
                foreach (var package in feed.EnumeratePackageVersions(group, name))
                {
                    WritePackageVersion(writer, package);
                }
                writer.WriteEndArray();
            }
            else
            {
                var package = feed.TryGetPackageVersion(group, name, version);
                if (package == null)
                    throw new HandlerException(HttpStatusCode.NotFound, "Package not found.");

                WritePackageVersion(writer, package);
            }
        }
        /// <summary>
        /// The body is produced only when EnableCaching, given the published date, returns false.
        /// When it returns true, nothing is written here.
        /// </summary>
        private async Task ProcessIconRequestAsync(ProGetFeed feed, HttpContext context, string url)
        {
            var package = ResolvePackage(feed, url);

            if (!context.EnableCaching(package.PublishedDate))
            {
                if (string.IsNullOrEmpty(package.IconUrl))
                {
                    // Packages without an icon URL are redirected to a built-in default image.
                    context.Response.Redirect("/resources/images/icons/package.svg");
                    return;
                }
                else if (package.IconUrl.StartsWith("package://", StringComparison.OrdinalIgnoreCase))
                {
                    var filePath = feed.StoragePath;
                    if (!string.IsNullOrEmpty(package.Group))
                        filePath = Path.Combine(filePath, package.Group);
                    filePath = Path.Combine(filePath, package.Name, string.Format("{0}-{1}.zip", package.Name, package.Version));

                    // Sharing Read and Delete lets other readers open the zip, and lets it be
                    // deleted, while this icon is being read.
                    using (var zipFileStream = new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read | FileShare.Delete))
                    using (var zipFile = new ZipArchive(zipFileStream, ZipArchiveMode.Read))
                    {
                        var entryPath = "package/" + package.IconUrl.Substring("package://".Length);
                        var entry = zipFile.GetEntry(entryPath);
                        context.Response.ContentType = Privobex.Web.MimeMapping.GetMimeMapping(entryPath);

                        using (var stream = entry.Open())
                        {
                            await stream.CopyToAsync(context.Response.OutputStream);
                        }
                    }
                }
                else
                {
                    // Any other icon URL is fetched on the server, and the remote body and content
                    // type are copied to the response.
                    var iconRequest = (System.Net.HttpWebRequest)System.Net.WebRequest.Create(package.IconUrl);

                    using (var iconResponse = (System.Net.HttpWebResponse)await iconRequest.GetResponseAsync())
                    {
                        context.Response.ContentType = iconResponse.ContentType;

                        using (var iconResponseStream = iconResponse.GetResponseStream())
                        {
                            await iconResponseStream.CopyToAsync(context.Response.OutputStream);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// The last segment is the version and the one before it is the name. All earlier segments
        /// are rejoined with "/" to form the group. "a/b/pkg/1.0" gives group "a/b" and name "pkg".
        /// "pkg/1.0" gives an empty group.
        /// </summary>
        private static ProGetPackageVersionInfo ResolvePackage(ProGetFeed feed, string url)
        {
            // The path is split before each segment is unescaped, so an encoded slash stays inside
            // its segment.
            var urlArguments = url.Split('/').Select(Uri.UnescapeDataString).ToList();

            // At least a name and a version are required. A single segment is rejected.
            if (urlArguments.Count < 2)
                throw new HandlerException(HttpStatusCode.BadRequest, "Expected URL of format /files/[group]/[name]/[version]");

            var version = ProGetPackageVersion.TryParse(urlArguments[urlArguments.Count - 1]);
            if (version == null)
                throw new HandlerException(HttpStatusCode.BadRequest, "Invalid version: " + urlArguments[urlArguments.Count - 1]);
            var name = urlArguments[urlArguments.Count - 2];
            var group = string.Empty;
            if (urlArguments.Count > 2)
                group = string.Join("/", urlArguments.Take(urlArguments.Count - 2));

            var package = feed.TryGetPackageVersion(group, name, version);
            if (package == null)
                throw new HandlerException(HttpStatusCode.NotFound, "Package not found.");

            return package;
        }

        #region Utils

        /// <summary>
        /// A form value takes precedence over a query-string value of the same name. The result is
        /// null when neither is present.
        /// </summary>
        private static string ReadArgument(HttpContext context, string name)
        {
            var request = context.Request;
            return request.Form[name] ?? request.QueryString[name];
        }

        /// <summary>
        /// Null or empty values are left out, so clients must treat a missing property as having no
        /// value.
        /// </summary>
        private static void WriteProperty(JsonTextWriter writer, string name, string value)
        {
            if (!string.IsNullOrEmpty(value))
            {
                writer.WritePropertyName(name);
                writer.WriteValue(value);
            }
        }
        /// <summary>
        /// The "versions" array is written only when versions are supplied. The groups listing
        /// passes none, so its package objects have no versions.
        /// </summary>
        private static void WritePackage(JsonTextWriter writer, ProGetPackageInfo package, IEnumerable<string> versions = null)
        {
            writer.WriteStartObject();

            WriteProperty(writer, "group", package.Group);
            WriteProperty(writer, "name", package.Name);
            WriteProperty(writer, "latestVersion", package.LatestVersion.ToString());
            WriteProperty(writer, "title", package.Title);
            WriteProperty(writer, "description", package.Description);
            WriteProperty(writer, "icon", package.IconUrl);
            // The download count is written as a JSON string, not as a number.
            WriteProperty(writer, "downloads", package.DownloadCount.ToString());

            if (versions != null)
            {
                writer.WritePropertyName("versions");
                writer.WriteStartArray();
                foreach (var version in versions)
                {
                    writer.WriteValue(version);
                }
                writer.WriteEndArray();
            }

            writer.WriteEndObject();
        }
        /// <summary>
        /// Numeric and date fields are written as strings through ToString, and "dependencies"
        /// appears only when at least one dependency exists.
        /// </summary>
        private static void WritePackageVersion(JsonTextWriter writer, ProGetPackageVersionInfo package)
        {
            writer.WriteStartObject();

            WriteProperty(writer, "group", package.Group);
            WriteProperty(writer, "name", package.Name);
            WriteProperty(writer, "version", package.Version.ToString());
            WriteProperty(writer, "title", package.Title);
            WriteProperty(writer, "description", package.Description);
            WriteProperty(writer, "icon", package.IconUrl);
            WriteProperty(writer, "downloads", package.DownloadCount.ToString());
            WriteProperty(writer, "size", package.Size.ToString());
            WriteProperty(writer, "published", package.PublishedDate.ToString());

            if (package.Dependencies.Count > 0)
            {
                writer.WritePropertyName("dependencies");
                writer.WriteStartArray();
                foreach (var dep in package.Dependencies)
                {
                    writer.WriteValue(dep.ToString());
                }
                writer.WriteEndArray();
            }

            writer.WriteEndObject();
        }

        #endregion
    }
}
