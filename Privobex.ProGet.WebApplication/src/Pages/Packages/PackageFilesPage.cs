/*
 * Renders a package's files as a nested HTML list for a client-side tree, and serves single files
 * from that package through a nested handler. AddContentControlsAsync first checks that the feed
 * supports file access and that the package is local or cached, then AddDirectoriesAndFiles lists
 * and orders the files and builds folder nodes through CreateFolderTree, sharing a dictionary of
 * folder paths to list elements. Each file item carries preview and download URLs built by
 * DownloadPackageFileHandler.BuildUrl. The handler checks download permission, then streams the
 * file as an attachment, serves it with a naive content type, or sniffs it for binary content. A
 * modal page shows a universal package's manifest JSON re-indented.
 */
using Privobex.IO;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.WebApplication.Controls;
using Privobex.ProGet.WebApplication.Resources;
using Privobex.ProGet.WebApplication.Security;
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
using System.Collections.Specialized;
using System.Text.Json;

namespace Privobex.ProGet.WebApplication.Pages.Packages;

[PackagePageUrl("files")]
[SecuredTaskRequired(ProGetSecuredTask.ViewFeed)]
internal sealed class PackageFilesPage : PackagePageBase
{
    protected override string WhiteLabelClasses => "package-files";

    public static string BuildUrl(FeedId feedId, BrowsablePackageId package) => BuildPackageUrl<PackageFilesPage>(feedId, package);

    protected override void IncludePageClientResources()
    {
        base.IncludePageClientResources();
        // The tree script is added after the base page resources.
        this.IncludeClientResource(ClientResources.js_tree.js_tree_js);
    }

    protected override async Task AddContentControlsAsync(ContentContainer content)
    {
        this.Title = this.Package.Title + " Files";

        // Both conditions must hold: the feed implements IStandardPackageFeed and reports file
        // access support. The cast in AddDirectoriesAndFiles relies on this check having passed
        // first.
        if (this.Feed is not IStandardPackageFeed { SupportsPackageFileAccess: true })
        {
            content.Controls.Add(InfoBox.Error("Browsing package files is not supported on this feed type."));
            return;
        }

        // A remote package that is neither local nor cached has no stored content to list. The
        // extra sentence about downloading is offered only when the feed caches connector
        // packages.
        if (!this.Package.IsLocal && !this.Package.IsCached)
        {
            content.Controls.Add(InfoBox.Info("File browsing is not available for remote " + this.Feed.PackageTypeName + "s. Try using the Pull to ProGet option", this.Feed.CacheConnectors ? $", or the Download {this.Feed.PackageTypeName} Option (which will cache the {this.Feed.PackageTypeName}) " : "", "."));
            return;
        }

        // A null result means the package listed no files, which leads to the else branch below.
        if (await AddDirectoriesAndFiles() is Ul filesUl)
        {
            content.Controls.Add(new Div(InfoBox.Info(new P("This package is a ", PrivobexDocsLink.VPack("Virtual Package"), ".  The files shown below are the computed output of this ", new A(PackageMetadataPage.BuildUrl(this.Feed.FeedId, this.Package.Id), "virtual package's metadata"), "."),
                new ActionButtonContainer(new OpenModalButtonLink(PreviewVirtualPackPage.BuildUrl(this.Feed.FeedId, this.PackageName, this.PackageGroup, this.PackageVersion), "View Raw Metadata"))))
            {
                // The virtual-package notice is always added but stays hidden unless the feed is a
                // universal feed and the package is virtual.
                Visible = this.Feed.FeedType == FeedType.UniversalFeedType && this.Package.IsVirtual
            },
            new Div(filesUl)
            {
                ID = "files-tree",
                Style = "margin-top: 20px;"
            },
            new ActionButtonContainer(
                new A("javascript:return void(0);", "Download"){
                    Class = "button solid blue download"
                },
                new A("javascript:return void(0);", "Preview"){
                    Class =" button solid grey preview"
                }
                ),
            new JavascriptBlock("PackageFilesPage.Init('#files-tree')"));
        }
        else
        {
            content.Controls.Add(InfoBox.Info("Could not load files for file browsing."));
        }
    }

    private async Task<Ul?> AddDirectoriesAndFiles()
    {
        var filesUl = new Ul();
        // Only the first standard package's PUrl is used. First throws if there are none.
        var pUrl = this.Package.StandardPackages.First().PUrl;

        var files = await ((IStandardPackageFeed)this.Feed).ListFilesWithinPackageAsync(pUrl, this.Context.CancellationToken).ToListAsync(this.Context.CancellationToken);
        if (files.Count == 0)
            return null;

        // Sorts deepest directories first by slash count, with root files (blank directory) given
        // -1 so they come last, then by directory and file name. For example "a/b/c" (2) sorts
        // before "a/b" (1), which sorts before "a" (0), which sorts before root files. Files from
        // one directory end up contiguous, so the directory-change check below runs once per
        // directory.
        var orderedFiles = files
                            .OrderByDescending(f => !string.IsNullOrWhiteSpace(f.DirectoryName) ? f.DirectoryName?.Count(c => c == '/') : -1)
                            .ThenBy(f => string.IsNullOrWhiteSpace(f.DirectoryName))
                            .ThenBy(f => f.DirectoryName)
                            .ThenBy(f => f.Name)
                            .ToList();

        // dirUl is the list of the directory currently being filled. dirParts maps every directory
        // prefix to its list, so each folder node is created only once however often it is
        // reached.
        Ul? dirUl = null;
        string currentDirectory = string.Empty;
        Dictionary<string, Ul> dirParts = [];

        // Directory entries are skipped, so folders appear only as parents of files. An empty
        // directory is not shown.
        foreach (var file in orderedFiles.Where(f => f is not SlimDirectoryInfo))
        {
            var li = this.CreateFileLi(file);

            if (string.IsNullOrWhiteSpace(file.DirectoryName))
            {
                filesUl.Controls.Add(li);
            }
            else
            {
                if (currentDirectory != file.DirectoryName)
                {
                    currentDirectory = file.DirectoryName!;
                    // Find or create new sub-tree
                    dirUl = CreateFolderTree(filesUl, dirUl, currentDirectory, dirParts);
                }

                dirUl!.Controls.Add(li);
            }
        }

        return filesUl;
    }

    protected override void AddSideBySideResources()
    {
        this.IncludeClientResource(new StylesheetResource("/pages/packages/packagefilespage.cs.css"));
        this.IncludeClientResource(new JavascriptResource("/pages/packages/packagefilespage.cs.js"));

        if (this.IsDarkModeEnabled)
        {
            this.IncludeClientResource(new StylesheetResource("/pages/packages/packagefilespage.cs.darkmode.css"));
        }
    }

    private Li CreateFileLi(SlimFileSystemInfo f)
    {
        // Both URLs point at the same handler and differ only in the download flag.
        var previewUrl = DownloadPackageFileHandler.BuildUrl(this.Feed.FeedName, this.PackageGroup, this.PackageName, this.PackageVersion, f.FullName, false);
        var downloadUrl = DownloadPackageFileHandler.BuildUrl(this.Feed.FeedName, this.PackageGroup, this.PackageName, this.PackageVersion, f.FullName, true);

        // Only SlimFileInfo entries show a formatted size.
        var li = f is SlimFileInfo file
                    ? new Li(f.Name + " ", new Span($"({WUtil.FormatSize(file.Size)})") { Class = "node-size" })
                    : new Li(f.Name ?? "");

        // The JSON is built by interpolation. The URL values come from BuildUrl, whose query
        // values are percent-encoded.
        li.Attributes.Add("data-jstree", $"{{\"type\": \"file\", \"previewUrl\": \"{previewUrl}\", \"downloadUrl\": \"{downloadUrl}\" }}");

        return li;
    }

    /// <summary>
    /// Walks the path one segment at a time. It reuses a folder list found in dirParts, or else
    /// creates an Li for the segment with a new child Ul and records it under its prefix. It
    /// returns the Ul of the deepest segment. Example: "lib/net8.0" when "lib" exists: i=0 finds
    /// "lib"; i=1 misses "lib/net8.0", adds an Li to lib's Ul and stores the new Ul.
    /// </summary>
    internal static Ul CreateFolderTree(Ul filesUl, Ul? dirUl, string currentDirectory, Dictionary<string, Ul> dirParts)
    {
        // Create a currentDirectory tree
        var parts = currentDirectory.Trim('/').Split('/');

        for (int i = 0; i < parts.Length; i++)
        {
            var part = parts[i];
            var subDir = SubDir(i, parts);

            if (dirParts.ContainsKey(subDir))
            {
                dirUl = dirParts[subDir];
            }
            else
            {
                var li = new Li(part);
                // The first segment always attaches to the root list. Without the i == 0 test, a
                // new top-level folder would nest under the previous directory's list passed in as
                // dirUl.
                if (dirUl == null || i == 0)
                {
                    filesUl.Controls.Add(li);
                }
                else
                {
                    dirUl.Controls.Add(li);
                }

                dirUl = new Ul();
                dirParts.Add(subDir, dirUl);
                li.Controls.Add(dirUl);
            }
        }

        return dirUl!;
    }

    /// <summary>
    /// Joins the first i+1 segments. For parts [a, b, c] and i=1 this gives "a/b". The keys come
    /// from trimmed segments, so "/a/" and "a" share one key.
    /// </summary>
    internal static string SubDir(int i, string[] parts) => string.Join("/", parts.Take(i + 1));

    [CanonicalUrl("/package-files/download")]
    public sealed class DownloadPackageFileHandler : SimpleAsyncHandler
    {
        /// <summary>
        /// These extension lists are fallbacks for names whose MIME mapping mentions neither text
        /// nor xml.
        /// </summary>
        private static readonly string[] commonTextExtensions = [".otter", ".ps1", ".json", ".js", ".ts", ".css", ".less", ".cs", ".md", ".aspx", ".master", ".java", ".properties", ".yml", ".gitignore", ".bat", ".sql"];
        private static readonly string[] commonXmlExtensions = [".nuspec", ".config"];

        public static string BuildUrl(string feed, string? group, string name, string version, string path, bool download)
        {
            // Every value is percent-encoded. A null group becomes an empty value, and download is
            // written as lowercase "true" or "false".
            return $"/package-files/download?feedName={Uri.EscapeDataString(feed)}&group={Uri.EscapeDataString(group ?? string.Empty)}&packageId={Uri.EscapeDataString(name)}&version={Uri.EscapeDataString(version)}&path={Uri.EscapeDataString(path)}&download={download.ToString().ToLowerInvariant()}";
        }

        /// <summary>
        /// Checks run in order: parse (400 on missing arguments), permission (403), feed support
        /// (400), file lookup (404). After that one of three response modes is chosen.
        /// </summary>
        protected override async Task ProcessRequestAsync(AhHttpContext context)
        {
            var requestData = RequestData.Parse(context);
            using var feed = Feed.GetFeed(requestData.FeedName);

            var scopedTask = new ScopedTask(ProGetSecuredTask.DownloadPackages, feed.FeedId);
            if (!UserContext.Current.CanPerformTask(ref scopedTask))
            {
                throw new HttpException(403, "User not authorized to download packages for feed " + requestData.FeedName + ".");
            }

            if (feed is not IStandardPackageFeed { SupportsPackageFileAccess: true } standardFeed)
            {
                throw new HttpException(400, "API not supported on this feed.");
            }

            var pUrl = new PackageVersionId(new PackageNameId(feed.FeedType, requestData.Package.Name, requestData.Package.Group), requestData.Package.Version);

            PackageFileInfo? file = await standardFeed.GetFileWithinPackageAsync(pUrl, requestData.Path, context.CancellationToken);

            if (file == null)
            {
                throw new HttpException(404, "File not found.");
            }

            // The file and its opened stream are disposed once the response is written.
            using (file)
            using (var content = file.Open())
            {
                var fileName = PathEx.GetFileName(file.FullName);

                if (requestData.Download)
                {
                    // A download is sent as a stream of the file's known length, named after the
                    // last path segment.
                    using var stream = new PositionStream(content, file.Length);
                    await context.Response.TransmitStreamAsync(stream, fileName);
                    return;
                }
                else if (GetNaivePreviewableContentType(file.FullName) is string naiveMimeType)
                {
                    context.Response.ContentType = naiveMimeType;
                    await content.CopyToAsync(context.Response.OutputStream);
                    return;
                }

                context.Response.ContentType = "text/plain";

                // Only the bytes returned by this single read, at most 2048, are inspected. Any
                // zero byte among them marks the file as binary. For an empty file 0 bytes are
                // read, IndexOf returns -1, and the response is an empty text/plain body.
                var buffer = new byte[2048];
                int numberOfBytesRead = await content.ReadAsync(buffer, 0, buffer.Length);

                if (Array.IndexOf<byte>(buffer, 0, 0, numberOfBytesRead) >= 0)
                {
                    context.Response.Output.Write("Preview is not supported for binary files.");
                }
                else
                {
                    // The sniffed bytes are written first because they were already consumed from
                    // the stream. Then the rest is copied.
                    await context.Response.OutputStream.WriteAsync(buffer, 0, numberOfBytesRead);
                    await content.CopyToAsync(context.Response.OutputStream);
                }
            }
        }

        /// <summary>
        /// Order matters. Images other than SVG keep their own type. "image/svg+xml" skips the
        /// first test and is served as text/plain by the xml test. Any text type, including HTML,
        /// is downgraded to text/plain. A null result sends the caller to the sniffing path.
        /// </summary>
        private static string? GetNaivePreviewableContentType(string name)
        {
            var mimeType = MimeMapping.GetMimeMapping(name);

            if (mimeType.IndexOf("image", StringComparison.OrdinalIgnoreCase) > -1 && mimeType.IndexOf("svg", StringComparison.OrdinalIgnoreCase) < 0)
                return mimeType;
            if (mimeType.IndexOf("text", StringComparison.OrdinalIgnoreCase) > -1)
                return "text/plain";
            if (mimeType.IndexOf("xml", StringComparison.OrdinalIgnoreCase) > -1)
                return "text/plain";
            if (commonTextExtensions.Any(x => name.EndsWith(x, StringComparison.OrdinalIgnoreCase)))
                return "text/plain";
            if (commonXmlExtensions.Any(x => name.EndsWith(x, StringComparison.OrdinalIgnoreCase)))
                return "text/plain";
            return null;
        }

        private sealed class RequestData
        {
            /// <summary>
            /// The group argument is read raw, without GetArgument. Only a group missing entirely
            /// (null) triggers splitting the packageId at its last '/'. For example "a/b/pkg"
            /// becomes group "a/b" and packageId "pkg".
            /// </summary>
            public static RequestData Parse(AhHttpContext context)
            {
                var args = context.Request.QueryString;

                // check for old style PackageId (which has the group prefixed)
                var group = args["group"];
                var packageId = GetArgument(args, "packageId")!;
                if (group == null)
                {
                    var groupDelimiterIndex = packageId.LastIndexOf('/');
                    if (groupDelimiterIndex > -1)
                    {
                        group = packageId[..groupDelimiterIndex];
                        packageId = packageId[(groupDelimiterIndex + 1)..];
                    }
                }

                // Download is true only for a case-insensitive "true". A missing or other value
                // gives false.
                return new RequestData
                {
                    Package = new ReplicationPackageId(group, packageId, GetArgument(args, "version")!, null),
                    FeedName = GetArgument(args, "feedName")!,
                    Path = GetArgument(args, "path")!,
                    Download = string.Equals(GetArgument(args, "download", required: false), "true", StringComparison.OrdinalIgnoreCase)
                };
            }

            /// <summary>
            /// The private constructor makes Parse the only way to create an instance.
            /// </summary>
            private RequestData()
            {
            }

            public ReplicationPackageId Package { get; private set; }
            public string FeedName { get; private set; }
            public string Path { get; private set; }
            public bool Download { get; private set; }

            /// <summary>
            /// A blank or whitespace value counts as missing. A required argument then raises 400,
            /// and an optional one returns null.
            /// </summary>
            private static string? GetArgument(NameValueCollection args, string name, bool required = true)
            {
                var result = args[name];
                if (string.IsNullOrWhiteSpace(result))
                {
                    if (required)
                        throw new HttpException(400, name + " argument is required.");
                    else
                        return null;
                }
                return result;
            }
        }
    }

    [ModalPage]
    [CanonicalUrl("/packages/files/preview-virtualpack")]
    [SecuredTaskRequired(ProGetSecuredTask.DownloadPackages)]
    [PageTitle("Preview Virtual Pack Metadata")]
    internal sealed class PreviewVirtualPackPage : ProGetSimplePage, IScopedByFeed
    {
        [QueryStringArgument]
        public string? PackageName { get; set; }
        [QueryStringArgument(IsOptional = true)]
        public string? PackageGroup { get; set; }
        [QueryStringArgument]
        public string? PackageVersion { get; set; }
        [IdQueryStringArgument]
        public FeedId FeedId { get; set; }
        /// <summary>
        /// The explicit interface member returns the same FeedId converted to int?.
        /// </summary>
        int? IScopedByFeed.FeedId => this.FeedId;

        public static string BuildUrl(FeedId feedId, string? packageName, string? packageGroup, string? packageVersion) => HttpArgumentProvider.BuildUrl<PreviewVirtualPackPage>(Arg("FeedId", feedId), Arg("PackageName", packageName), Arg("PackageGroup", packageGroup), Arg("PackageVersion", packageVersion));

        protected sealed override async Task CreateChildControlsAsync()
        {
            // A feed that is not a universal feed yields the same 404 as a missing one.
            using var feed = Feed.GetFeed(this.FeedId) as UPackFeed ?? throw new HttpException(404, "Feed not found.");
            var meta = await feed.GetPackageAsync(new PackageVersionId(new PackageNameId(FeedType.UniversalFeedType, this.PackageName!, this.PackageGroup), this.PackageVersion!), cancellationToken: this.Context.CancellationToken) ?? throw new HttpException(404, "Package not found.");


            using var ms = new MemoryStream();
            // The writer is disposed at the end of this block, which flushes its buffered output
            // into ms before ToArray reads it.
            using (var document = JsonDocument.Parse(meta.LocalPackageInfo.Manifest_Bytes))
            using (var writer = new Utf8JsonWriter(ms, new JsonWriterOptions
            {
                Indented = true,
                SkipValidation = true // we don't have to validate because we PARSED it above..
            }))
            {
                document.WriteTo(writer);

                ms.Position = 0;
            }

            // The re-indented manifest is decoded as UTF-8 and shown preformatted, with a close
            // button.
            this.MainContent.Add(
                new Pre(PrivobexLib.UTF8Encoding.GetString(ms.ToArray())),
                new ActionButtonContainer(new CloseModalButtonLink())
                );
        }
    }
}
