/*
 * Renders a package's files as a nested list that the js_tree script turns into a tree, and serves
 * each file for download or inline preview. AddContentControlsAsync stops with a message when the
 * feed type lacks file access or the package is remote. Otherwise AddDirectoriesAndFilesAsync
 * sorts the listing and places each file under the Ul returned by EnsureDirectory, which shares a
 * dictionary of directory lists keyed by cumulative path. CreateFileItem embeds URLs from
 * DownloadPackageFileHandler.BuildUrl, and that handler parses them back, checks the download
 * permission for the feed, then streams the file as an attachment or with a preview content type.
 */
using System.Net.Mime;
using Privobex.IO;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Resources;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.ClientResources;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

[PackagePageUrl("files")]

[SecuredTaskRequired(ProGetSecuredTask.Admin)]
internal sealed partial class PackageFilesPage : PackagePageBase
{
    protected override string WhiteLabelClasses => "package-files";

    public static string BuildUrl(FeedId feedId, PackageVersionId package)
    {
        return BuildPackageUrl<PackageFilesPage>(feedId, package);
    }

    protected override void IncludePageClientResources()
    {
        base.IncludePageClientResources();
        this.IncludeClientResource(ClientResources.js_tree.js_tree_js);
    }
    
    protected override async Task AddContentControlsAsync(ContentContainer content)
    {
        this.Title = $"{this.Package.DisplayName} {this.Package.Version} Files";

        // Feed types without package file access get only an error box and no listing.
        if (!this.PackageFeed.TypeInfo.SupportsPackageFileAccess)
        {
            content.Controls.Add(
                InfoBox.Error($"{this.PackageFeed.FeedType} feeds do not support browsing files in packages.")
                    
            );
            return;
        }

        // Remote packages get a hint instead of a listing; the Download clause is added only when
        // the feed's Cache_Connectors_Indicator is set.
        if (this.Package.PackageState == FeedPackageState.Remote)
        {
            content.Controls.Add(
                InfoBox.Info($"File browsing is not available for remote {this.PackageFeed.TypeInfo.PackageTypeName}s. Try using the Pull to ProGet option", this.PackageFeed.Data.Cache_Connectors_Indicator ? $", or the Download {this.PackageFeed.TypeInfo.PackageTypeName} Option (which will cache the {this.PackageFeed.TypeInfo.PackageTypeName}) " : "", ".")
            );
            return;
        }

        // A null result means the package listed no entries.
        var filesUl = await this.AddDirectoriesAndFilesAsync();
        if (filesUl != null)
        {
            // The files-tree ID given to the inner Div is the selector passed to
            // PackageFilesPage.Init at the end of this block.
            AhControls.Add(content.Controls,
                new Div(InfoBox.Info(new P("This package is a ", PrivobexDocsLink.VPack("Virtual Package"), ".  The files shown below are the computed output of this ", new A(PackageMetadataPage.BuildUrl(this.PackageFeed.FeedId, this.Package.PUrl), "virtual package's metadata"), "."),
                        new ActionButtonContainer(new OpenModalButtonLink(PreviewVirtualPackPage.BuildUrl(this.PackageFeed.FeedId, this.PackageName, this.PackageGroup, this.PackageVersion), "View Raw Metadata"))))
                {
                    // The virtual package notice and its raw metadata modal are built for every
                    // package but visible only for Universal feeds with Virtual packages, which
                    // matches the UPackFeed cast PreviewVirtualPackPage requires.
                    Visible = this.PackageFeed.FeedType == FeedType.Universal && this.Package.PackageState == FeedPackageState.Virtual
                },


                new Div(
                    new Div(filesUl)
                    {
                        ID = "files-tree",
                        Style = "margin-top: 20px;"
                    },
                    new ActionButtonContainer(
                        new A("javascript:return void(0);", "Download") { Class = "button solid blue download" },
                        new A("javascript:return void(0);", "Preview") { Class = " button solid grey preview" }
                    )
                )
                {
                    Class = "border-box"
                },

                new JavascriptBlock("PackageFilesPage.Init('#files-tree')")
            );
        }
        else
        {
            content.Controls.Add(InfoBox.Info("Could not load files for file browsing."));
        }
    }

    /// <summary>
    /// Returns the root Ul with files nested under directory items, or null when the listing is
    /// empty.
    /// </summary>
    private async Task<Ul> AddDirectoriesAndFilesAsync()
    {
        Ul filesUl = new();

        var packageId = this.Package.PUrl;
        // The whole async listing is buffered because it has to be sorted before any node is
        // built.
        var files = await this.PackageFeed.ListFilesWithinPackageAsync(packageId, this.Context.CancellationToken).ToListAsync(this.Context.CancellationToken);
        if (files.Count == 0)
            return null;

        // Deepest directories come first by slash count, and root files, ranked -1, come last. For
        // example a/b/x.txt (1), a/y.txt (0) and z.txt (-1) are placed in that order. Sorting by
        // name within a directory keeps each directory's files contiguous.
        var filesList = files.OrderByDescending(f => string.IsNullOrWhiteSpace(f.DirectoryName) ? -1 : f.DirectoryName.Count(c => c == '/'))
                             .ThenBy(f => string.IsNullOrWhiteSpace(f.DirectoryName))
                             .ThenBy(f => f.DirectoryName)
                             .ThenBy(f => f.Name)
                             .ToList();


        // dirUl holds the list the previous directory's files went into. dirParts maps each
        // cumulative path to its Ul, so a directory met again, or a parent already built for a
        // deeper one, is reused rather than duplicated.
        Ul dirUl = null;
        string currentDirectory = string.Empty;
        Dictionary<string, Ul> dirParts = [];

        foreach (var file in filesList)
        {
            // Directory entries are skipped, so directories appear only as parents of files and an
            // empty directory is not shown.
            if (file is SlimDirectoryInfo)
                continue;

            var li = CreateFileItem(file);

            if (string.IsNullOrWhiteSpace(file.DirectoryName))
            {
                filesUl.Controls.Add(li);
            }
            else
            {
                // EnsureDirectory runs only when the directory changes; this relies on the sort
                // keeping each directory's files together.
                if (currentDirectory != file.DirectoryName)
                {
                    currentDirectory = file.DirectoryName;
                    dirUl = EnsureDirectory(filesUl, dirUl, currentDirectory, dirParts);
                }

                dirUl.Controls.Add(li);
            }
        }

        return filesUl;
    }

    /// <summary>
    /// Adds the page's own stylesheet and script, plus a dark mode stylesheet when dark mode is on.
    /// </summary>
    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/packages/packagefilespage.cs.css"));
        this.IncludeClientResource(new JavascriptResource("/pages/packages/packagefilespage.cs.js"));
        if (this.IsDarkModeEnabled)
        {
            this.IncludeClientResource(new StylesheetResource("/pages/packages/packagefilespage.cs.darkmode.css"));
        }
    }

    /// <summary>
    /// Builds one tree leaf whose preview and download URLs differ only in the download flag passed
    /// to the handler.
    /// </summary>
    private Li CreateFileItem(SlimFileSystemInfo f)
    {
        var previewUrl = DownloadPackageFileHandler.BuildUrl(this.PackageFeed.FeedName, this.PackageGroup, this.PackageName, this.PackageVersion, f.FullName, false);
        var downloadUrl = DownloadPackageFileHandler.BuildUrl(this.PackageFeed.FeedName, this.PackageGroup, this.PackageName, this.PackageVersion, f.FullName, true);

        Li li;
        // File entries show their formatted size in a node-size span. Any other entry shows only
        // its name, or an empty label when the name is null.
        if (f is SlimFileInfo sfi)
            li = new(f.Name + " ", new Span("(" + WUtil.FormatSize(sfi.Size) + ")") { Class = "node-size" });
        else
            li = new(f.Name ?? "");

        // The tree script reads this JSON to mark the node as a file and to find its preview and
        // download targets.
        li.Attributes.Add("data-jstree", $"{{\"type\": \"file\", \"previewUrl\": \"{previewUrl}\", \"downloadUrl\": \"{downloadUrl}\" }}");

        return li;
    }

    /// <summary>
    /// Walks each path segment and returns the Ul for the last one, creating any segment not yet in
    /// dirParts. For a/b with an empty dictionary, it adds Li a to the root list with a new Ul
    /// keyed a. It then adds Li b inside that Ul with a new Ul keyed a/b and returns the a/b Ul.
    /// </summary>
    internal static Ul EnsureDirectory(Ul filesUl, Ul dirUl, string currentDirectory, Dictionary<string, Ul> dirParts)
    {
        // Trimming slashes makes /a/b/ and a/b produce the same keys.
        string[] pathParts = currentDirectory.Trim(['/']).Split(['/']);
        
        for (int i = 0; i < pathParts.Length; i++)
        {
            var pathPart = pathParts[i];
            var pathKey = GetPathKey(i, pathParts);
            if (dirParts.ContainsKey(pathKey))
            {
                dirUl = dirParts[pathKey];
            }
            else
            {
                var li = new Li(pathPart);
                // A top-level part always attaches to the root list; otherwise a new top-level
                // directory would nest under whatever dirUl held from the previous directory.
                if (dirUl is null || i == 0)
                    filesUl.Controls.Add(li);
                else
                    dirUl.Controls.Add(li);

                // The new Ul becomes the parent of the next deeper segment and is the result when
                // this is the last segment.
                dirUl = new Ul();
                dirParts.Add(pathKey, dirUl);
                li.Controls.Add(dirUl);
            }
        }

        return dirUl;
    }
    /// <summary>
    /// Joins the first i+1 segments, so for [a, b, c] and i = 1 the key is a/b.
    /// </summary>
    internal static string GetPathKey(int i, string[] parts) => string.Join("/", parts.Take(i+1));

    [CanonicalUrl("/package-files/download")]
    public sealed class DownloadPackageFileHandler : SimpleAsyncHandler
    {
        /// <summary>
        /// Every value is URL-escaped, a null group is sent as an empty string, and download is
        /// written as lowercase true or false.
        /// </summary>
        public static string BuildUrl(string feed, string group, string name, string version, string path, bool download)
        {
            return $"/package-files/download?feedName={Uri.EscapeDataString(feed)}&group={Uri.EscapeDataString(group ?? string.Empty)}&packageId={Uri.EscapeDataString(name)}&version={Uri.EscapeDataString(version)}&path={Uri.EscapeDataString(path)}&download={download.ToString().ToLowerInvariant()}";
        }
        protected override async Task ProcessRequestAsync(AhHttpContext context)
        {
            // Query arguments are parsed first, so a missing required argument fails with 400
            // before any feed is loaded.
            var data = RequestData.Parse(context);
            using var feed = Feed.GetFeed(data.FeedName);

            // Permission is checked against the download task scoped to this feed's id before the
            // feed type is examined.
            if (!UserContext.Current.CanPerformTask(new ScopedTask(ProGetSecuredTask.Feeds_DownloadPackage, feed.FeedId)))
                throw new HttpException(403, $"User not authorized to download packages for feed {data.FeedName}.");

            if (feed is not IPackageFeed packageFeed || !packageFeed.TypeInfo.SupportsPackageFileAccess)
                throw new HttpException(400, "API not supported on this feed.");

            // The package id uses the resolved feed's own type, so the same handler serves any
            // feed type with file access.
            var upackId = new PackageVersionId(new PackageNameId(feed.FeedType, data.Package.Name, data.Package.Group), data.Package.Version);

            using var file = await packageFeed.GetFileWithinPackageAsync(upackId, data.Path, context.CancellationToken) ?? throw new HttpException(404, "File not found.");
            using var stream = file.Open();

            if (data.Download)
            {
                // Downloads are wrapped with the file's known length and sent under the file's
                // base name.
                using var s = new PositionStream(stream, file.Length);
                await context.Response.TransmitStreamAsync(s, PathEx.GetFileName(file.FullName));
            }
            else
            {
                // A null content type means neither the MIME mapping nor the extension lists
                // recognised the file.
                var contentType = GetNaivePreviewableContentType(file.FullName);
                if (contentType is not null)
                {
                    context.Response.ContentType = contentType;
                    await stream.CopyToAsync(context.Response.OutputStream);
                }
                else
                {
                    context.Response.ContentType = "text/plain";

                    // Unrecognised files are sniffed. If the first read, up to 2048 bytes,
                    // contains a zero byte, a message replaces the content. Otherwise those bytes
                    // are written and the rest of the stream follows, still as plain text.
                    byte[] buffer = new byte[2048];

                    int read = await stream.ReadAsync(buffer, 0, buffer.Length);
                    if (Array.IndexOf(buffer, (byte)0x00, 0, read) >= 0)
                    {
                        context.Response.Output.Write("Preview is not supported for binary files.");
                        return;
                    }
                    await context.Response.OutputStream.WriteAsync(buffer, 0, read);
                    await stream.CopyToAsync(context.Response.OutputStream);
                }
            }
        }

        /// <summary>
        /// Extensions matched when the MIME mapping gave no text, xml or image type, turning them
        /// into plain text or XML previews.
        /// </summary>
        private static readonly string[] commonTextExtensions = [
                    ".otter", ".ps1", ".json", ".js", ".ts", ".css", ".less", ".cs", ".md", ".aspx", ".master", ".java", ".properties", ".yml", ".gitignore", ".bat", ".sql"
                ];
        private static readonly string[] commonXmlExtensions = [".nuspec", ".config"];
        /// <summary>
        /// Checks run in order, so image/svg+xml and application/xhtml+xml become text/plain before
        /// the image or xml checks can match them. Other image types keep their type, and remaining
        /// text or xml types are narrowed to text/plain or text/xml.
        /// </summary>
        private static string GetNaivePreviewableContentType(string name)
        {
            var type = Privobex.Web.MimeMapping.GetMimeMapping(name);
            // Scriptable SVG and XHTML types are shown as plain text. Other image types keep their
            // real MIME type so the browser renders them. Text and XML types are narrowed to plain
            // text or XML so they display instead of running as other content.
            if (type.IndexOf("svg", StringComparison.OrdinalIgnoreCase) > -1 || type.IndexOf("xhtml", StringComparison.OrdinalIgnoreCase) > -1) return MediaTypeNames.Text.Plain;
            if (type.IndexOf("image", StringComparison.OrdinalIgnoreCase) > -1) return type;
            if (type.IndexOf("text", StringComparison.OrdinalIgnoreCase) > -1) return MediaTypeNames.Text.Plain;
            if (type.IndexOf("xml", StringComparison.OrdinalIgnoreCase) > -1) return MediaTypeNames.Text.Xml;

            if (commonTextExtensions.Any(x => name.EndsWith(x, StringComparison.OrdinalIgnoreCase))) return MediaTypeNames.Text.Plain;
            if (commonXmlExtensions.Any(x => name.EndsWith(x, StringComparison.OrdinalIgnoreCase))) return MediaTypeNames.Text.Xml;

            return null;
        }

        private sealed class RequestData
        {
            public static RequestData Parse(AhHttpContext context)
            {
                var requestData = context.Request.QueryString;
                var group = requestData["group"];
                var name = GetArgument(requestData, "packageId");

                // The slash split runs only when the group parameter is absent. BuildUrl always
                // sends group, even as an empty string, so its links never take this path. A
                // packageId of g/sub/pkg with no group gives group g/sub and name pkg.
                if (group is null && name.LastIndexOf('/') is var index and > -1)
                {
                    group = name[..index];
                    name = name[(index + 1)..];
                }

                // download is optional; absent or blank it becomes null, which compares unequal to
                // true, so the default is preview.
                return new RequestData
                {
                    Package = new(group, name, GetArgument(requestData, "version"), null),
                    FeedName = GetArgument(requestData, "feedName"),
                    Path = GetArgument(requestData, "path"),
                    Download = string.Equals(GetArgument(requestData, "download", false), "true", StringComparison.OrdinalIgnoreCase)
                };
            }

            private RequestData()
            {
            }

            public ReplicationPackageId Package { get; private set; }
            public string FeedName { get; private set; }
            public string Path { get; private set; }
            public bool Download { get; private set; }

            /// <summary>
            /// Blank or whitespace values count as missing: required arguments fail with 400,
            /// optional ones return null.
            /// </summary>
            private static string GetArgument(System.Collections.Specialized.NameValueCollection args, string name, bool required = true)
            {
                var value = args[name];
                if (string.IsNullOrWhiteSpace(value))
                {
                    if (required)
                        throw new HttpException(400, $"{name} argument is required.");

                    return null;
                }

                return value;
            }
        }
    }
}
