/*
 * Serves a JSON array listing the files inside one package on a feed. The handler reads the feed
 * name, package id and version from the query string, checks download permission, asks the feed
 * for the package's file list, and writes a JSON object for each file and for each directory above
 * it. Directory objects are built from the file paths, not taken from the feed. A set of already
 * written paths, shared across the whole response, keeps any directory from appearing twice.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Web;
using Privobex.ProGet.Web.SimpleHandlers;
using Privobex.Web.PageFree;
using Newtonsoft.Json;
using Privobex.IO;
using Privobex.ProGet.Extensibility.PackageStores;
using Privobex.ProGet.Feeds;
namespace Privobex.ProGet.WebApplication.SimpleHandlers.PackageFiles
{
    [CanonicalUrl("/package-files/list")]
    internal sealed class ListPackageFilesHandler : ApiHandlerBase
    {
        protected override async Task ProcessRequestInternalAsync(HttpContext context)
        {
            var request = RequestData.Parse(context);
            using (var feed = Feed.GetFeed(request.FeedName))
            {
                // The permission check runs before the feed's existence is tested, passing a null
                // feed id when no feed matched the name.
                Util.Users.CheckFeedPermissions(feed?.FeedId, ProGetSecuredTask.Download_DownloadPackage);
                if (feed == null)
                    throw new HttpException(404, "No such feed: " + request.FeedName);
                if (!feed.SupportsPackageFileAccess)
                    throw new HttpException(400, "API not supported on this feed.");
                var entries = await feed.ListPackageFilesAsync(request.Package.Name, request.Package.Version, request.Package.Group);
                // A null list means the package is missing and gives 404, while an empty list
                // still produces an empty JSON array.
                if (entries == null)
                    throw new HttpException(404, "Package not found.");
                context.Response.ContentType = "application/json";
                using (var w = new JsonTextWriter(context.Response.Output))
                {
                    WriteEntries(entries, w);
                }
            }
        }

        private sealed class RequestData
        {
            public static RequestData Parse(HttpContext context)
            {
                var q = context.Request.QueryString;

                var groupAndName = GetArgument(q, "packageId");

                string group = null;
                string name = groupAndName;
                // Splits on the last slash, so "a/b/c" gives group "a/b" and name "c", and an id
                // with no slash gives a null group.
                var slash = groupAndName.LastIndexOf('/');
                if (slash > -1)
                {
                    group = groupAndName.Substring(0, slash);
                    name = groupAndName.Substring(slash + 1);
                }

                return new RequestData
                {
                    Package = new ReplicationPackageId(group, name, GetArgument(q, "version")),
                    FeedName = GetArgument(q, "feedName")
                };
            }

            private RequestData()
            {
            }

            public ReplicationPackageId Package { get; private set; }
            public string FeedName { get; private set; }

            /// <summary>
            /// Blank or whitespace-only values count as missing, so a required argument fails with
            /// 400 and an optional one comes back as null.
            /// </summary>
            private static string GetArgument(System.Collections.Specialized.NameValueCollection args, string name, bool required = true)
            {
                string value = args[name];
                if (string.IsNullOrWhiteSpace(value))
                {
                    if (required)
                        throw new HttpException(400, name + " argument is required.");
                    else
                        return null;
                }

                return value;
            }
        }

        private static void WriteEntries(IEnumerable<SlimFileSystemInfo> entries, JsonTextWriter json)
        {
            // Only file entries are kept, and their directories are rebuilt from the paths. Deeper
            // files come first, so "lib/net45/a.dll" is written before "readme.txt", which has no
            // container.
            var orderedEntries = entries.OfType<SlimFileInfo>()
                .Select(e => new { e, entry = ZipPackageEntry.Create(e) })
                .OrderByDescending(a => a.entry.AncestorCount)
                .Select(a => a.entry);

            // Comparison ignores case, so "Lib/" and "lib/" are treated as the same directory and
            // written once.
            var containerPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            json.WriteStartArray();
            foreach (var entry in orderedEntries)
            {
                // Each entry's directories are written before the entry itself, starting with the
                // nearest one and climbing upward, so a child directory precedes its parent in the
                // output.
                WriteContainersRecursive(containerPaths, json, entry.Container);
                entry.WriteJson(json);
            }
            json.WriteEndArray();
        }
        private static void WriteContainersRecursive(HashSet<string> containerPaths, JsonTextWriter json, ZipPackageEntry container)
        {
            if (container == null)
                return;

            // Add returns false for a path already seen, which also ends the climb, because that
            // directory's ancestors were written when it was first added.
            if (containerPaths.Add(container.FullPath))
            {
                container.WriteJson(json);

                WriteContainersRecursive(containerPaths, json, container.Container);
            }
        }

        private sealed class ZipPackageEntry
        {
            public static ZipPackageEntry Create(SlimFileSystemInfo entry)
            {
                // Backslashes become forward slashes so that paths using either separator share
                // the same containers and dedupe keys.
                var fullPath = entry.FullName.Replace('\\', '/');

                return new ZipPackageEntry(
                    fullPath: fullPath,
                    isDirectory: entry is SlimDirectoryInfo,
                    container: CreateContainer(fullPath)
                );
            }
            private ZipPackageEntry(string fullPath, bool isDirectory, ZipPackageEntry container)
            {
                FullPath = fullPath ?? throw new ArgumentNullException(nameof(fullPath));
                IsDirectory = isDirectory;
                this.Container = container;
            }

            public void WriteJson(JsonTextWriter json)
            {
                // skip root /
                if (FullPath == "/")
                    return;

                json.WriteStartObject();

                json.WriteProperty("fullPath", this.FullPath);
                // Top-level entries have no container and report "/" as their parent.
                json.WriteProperty("parentFullPath", this.Container?.FullPath ?? "/");
                json.WriteProperty("name", this.Name);
                json.WriteProperty("isDirectory", this.IsDirectory);

                json.WriteEndObject();
            }

            public string FullPath { get; private set; }
            public ZipPackageEntry Container { get; private set; }
            public bool IsDirectory { get; private set; }

            /// <summary>
            /// The trailing slash is trimmed so a directory such as "lib/net45/" is named "net45"
            /// instead of an empty string.
            /// </summary>
            public string Name => Privobex.IO.PathEx.GetFileName(this.FullPath.TrimEnd('/'));
            public int AncestorCount
            {
                get
                {
                    int count = 0;
                    var parent = this.Container;
                    while (parent != null)
                    {
                        count++;
                        parent = parent.Container;
                    }
                    return count;
                }
            }

            private static ZipPackageEntry CreateContainer(string fullPath)
            {
                // Ends the recursion: a path with no slash has no container, and "/" is treated as
                // the root.
                if (string.IsNullOrEmpty(fullPath) || fullPath.IndexOf('/') == -1 || fullPath == "/")
                    return null;

                // Trimming the trailing slash first makes a directory path yield its parent rather
                // than itself, and the appended slash marks the result as a directory path.
                var container = Privobex.IO.PathEx.GetDirectoryName(fullPath.Trim('/')) + "/";
                return new ZipPackageEntry(container, true, CreateContainer(container));
            }
        }
    }
}
