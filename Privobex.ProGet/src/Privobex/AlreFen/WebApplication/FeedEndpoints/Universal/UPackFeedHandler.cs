/*
 * Serves the HTTP API of a universal package feed. The first URL segment picks an endpoint, and
 * each handler checks the HTTP method and privileges, resolves a package from the rest of the
 * path, then streams a package, a file or a manifest, or writes JSON. Listing, search and version
 * queries merge the packages stored locally with what each of the feed's connectors reports, and
 * prefer the local data. Uploads go through UpackUploadRequest, which gathers arguments and
 * content from the query string and body and turns a upack, NuGet package, plain zip or tgz into a
 * upack stream before the feed stores it. The handler keeps no per-request state in fields; its
 * shared instance and compiled regex are read-only.
 */
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net.Http;
using System.Net.Mime;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
using ICSharpCode.SharpZipLib.Tar;
using Privobex.IO;
using Privobex.AlreFen.Data;
using Privobex.AlreFen.Data.Tables;
using Privobex.AlreFen.Feeds;
using Privobex.AlreFen.Feeds.Assets;
using Privobex.AlreFen.Feeds.NuGet.V2;
using Privobex.AlreFen.Feeds.Universal;
using Privobex.AlreFen.Feeds.Universal.JsonModels;
using Privobex.AlreFen.WebApplication.Pages.Packages;
using Privobex.AlreFen.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.AlreFen.WebApplication.FeedEndpoints.Universal;

/// <summary>
/// Authentication is not enforced at the class level; each endpoint checks privileges through
/// apiContext instead, starting with ViewFeed for every request in ProcessRequestAsync.
/// </summary>
[AuthenticationNotRequired]
internal sealed class UPackFeedHandler : FeedHandler<UPackFeed>
{
    /// <summary>
    /// Single shared instance; every handler method is static, so it holds no per-request data.
    /// </summary>
    public static readonly UPackFeedHandler Instance = new();

    /// <summary>
    /// Captures the leading run of characters up to the first slash as group 1; the group is
    /// optional, so an empty relative URL still matches with an empty capture.
    /// </summary>
    private static readonly LazyRegex BaseUrlRegex = new("^(?<1>[^/]+)?", RegexOptions.Compiled | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    public override Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, UPackFeed feed, string relativeUrl)
    {
        // Splits the relative URL into the endpoint segment and the remainder passed to the chosen
        // handler.
        var match = BaseUrlRegex.Match(relativeUrl);
        if (!match.Success)
            throw new HttpException(404, "The requested resource was not found.");

        // ViewFeed is checked before dispatch, so every endpoint, including the plain HTML page,
        // requires it; some handlers add stricter checks of their own.
        apiContext.ValidatePrivileges(AlreFenSecuredTask.ViewFeed, feed.FeedId);

        // The endpoint name is unescaped and lowercased, and an empty segment becomes null so the
        // root-URL cases below can match. Example: "Download/grp/pkg/1.0.0" gives "download".
        var endpoint = AH.NullIf(Uri.UnescapeDataString(match.Groups[1].Value ?? "").ToLowerInvariant(), "");
        // Drops the endpoint segment and any surrounding slashes, so "Download/grp/pkg/1.0.0"
        // leaves "grp/pkg/1.0.0".
        var url = relativeUrl[match.Length..].Trim('/');

        switch (endpoint)
        {
            case "download" or "downloaf":
                return ProcessDownloadRequestAsync(feed, context, apiContext, url);
            case "download-file":
                return ProcessDownloadFileRequestAsync(feed, context, apiContext, url);
            case "download-vpack":
                return ProcessDownloadVpackRequestAsync(feed, context, apiContext, url);
            case "upload" or "uploaf":
            // A PUT to the feed root, with no endpoint segment, is handled as an upload.
            case null when context.Request.HttpMethod == "PUT":
                return ProcessUploadRequestAsync(feed, context, apiContext, url);
            case "search":
                return ProcessSearchRequestAsync(feed, context, apiContext);
            case "packages":
                return ProcessPackagesRequest(feed, context, apiContext);
            case "versions":
                return ProcessVersionsRequest(feed, context, apiContext);
            case "icons":
                return ProcessIconsRequestAsync(feed, context, apiContext, url);
            case "delete":
                return ProcessDeleteRequestAsync(feed, context, apiContext, url);
            case "info":
                return ProcessInfoRequestAsync(feed, context, apiContext, url);
            case "meta":
                return ProcessMetaRequestAsync(feed, context, apiContext, url);
            case "import":
                return ProcessImportRequestAsync(feed, context, apiContext);
            // A GET on the feed root returns a short HTML note instead of API data; other methods
            // on the root fall through to the 400 below.
            case null when context.Request.HttpMethod == HttpMethod.Get.Method:
                context.Response.ContentType = MediaTypeNames.Text.Html;
                // The feed name and the link are HTML-encoded before being written into the
                // markup.
                context.Response.Write($"This is the API endpoint for the {HttpUtility.HtmlEncode(feed.FeedName)} universal feed. It is not intended to be browsed directly. To view the contents of this feed in your browser, visit the <a href=\"{HttpUtility.HtmlAttributeEncode(ListPackagesPage.BuildUrl(feed.FeedId))}\">browse feed page</a>.");
                return Task.CompletedTask;
            default:
                throw new HttpException(400, "The requested URL does not correspond to any API endpoint.");
        }
    }

    /// <summary>
    /// Splits a [group]/[name]/[version] path into its parts; the group may itself contain slashes.
    /// The returned Group is every segment before the name joined with "/", and Name is the segment
    /// just before the version. Example: "a/b/pkg/1.2.0" gives Group "a/b", Name "pkg", Version
    /// 1.2.0. When "latest" is requested, the version segment is absent and Version is null:
    /// "a/b/pkg" gives Group "a/b", Name "pkg".
    /// </summary>
    private static (string Group, string Name, PackageVersion<SemanticVersion2> Version) GetPackageInfoFromUrl(string url, NameValueCollection? queryString = null)
    {
        var arr = url.Split('/').Select(Uri.UnescapeDataString).ToList();
        // Counts "latest" as requested either as a key with any value or as a bare "?latest",
        // which NameValueCollection stores among the values of the null key.
        if (queryString?["latest"] == null && queryString?.GetValues(null)?.Contains("latest", StringComparer.OrdinalIgnoreCase) != true)
        {
            // At least a name and a version segment are required; a single segment yields 400.
            if (arr.Count < 2)
                throw new HttpException(400, "Expected URL of format [group]/[name]/[version]");

            // The last segment must parse as a semantic version; how a parse failure surfaces
            // depends on PackageVersion.Parse.
            var version = PackageVersion<SemanticVersion2>.Parse(Uri.UnescapeDataString(arr[^1]));
            var group = arr[^2];
            var name = "";
            if (arr.Count > 2)
                name = string.Join("/", arr.Take(arr.Count - 2));

            // Tuple order matters: the first element is read as Group and the second as Name by
            // every caller.
            return (name, group, version);
        }
        else
        {
            if (arr.Count < 1)
                throw new HttpException(400, "Expected URL of format [group]/[name]");

            var group = arr[^1];
            var name = "";
            if (arr.Count > 1)
                name = string.Join("/", arr.Take(arr.Count - 1));

            return (name, group, null);
        }
    }

    /// <summary>
    /// Resolves the URL to one package, or throws 404. With an explicit version it looks that
    /// version up directly; with "latest" it takes every version of the name, cached ones included,
    /// and keeps the highest.
    /// </summary>
    private static async Task<IUniversalPackage> GetPackageAsync(UPackFeed feed, string url, NameValueCollection? queryString = null, CancellationToken cancellationToken = default)
    {
        var (group, name, version) = GetPackageInfoFromUrl(url, queryString);
        var nameId = new PackageNameId(FeedType.Universal, name, group);

        if (version != null)
        {
            var pvid = new PackageVersionId(nameId, version.OriginalString, null);

            var package = await feed.GetPackageAsync(pvid, true, cancellationToken);
            return package ?? throw new HttpException(404, "Package not found.");
        }
        else
        {
            // Ordering descending by Version and taking the first picks the highest version, e.g.
            // 2.0.0 over 1.10.0 over 1.9.0.
            var package = await feed.GetPackagesAsync(nameId, includeCached: true, cancellationToken: cancellationToken)
                .OrderByDescending(p => p.Version)
                .FirstOrDefaultAsync(cancellationToken);

            return package ?? throw new HttpException(404, "Package not found.");
        }
    }

    /// <summary>
    /// Request body of the import endpoint; deserialized with camelCase naming, so the JSON
    /// properties are assetDirectory, from and deleteFromSource.
    /// </summary>
    private sealed record ImportPackageArgs(string? AssetDirectory, string? From, bool? DeleteFromSource);

    /// <summary>
    /// Reads one argument from either the form body or the query string; giving it in both is a
    /// 400, and an empty value is returned as null.
    /// </summary>
    private static string? ReadArgument(AhHttpContext context, string name)
    {
        var request = context.Request;
        var formValue = request.Form[name];
        var qsValue = request.QueryString[name];

        if (formValue != null && qsValue != null)
            throw new HttpException(400, $"Argument \"{name}\" was specified multiple times.");

        return AH.NullIf(formValue ?? qsValue, "");
    }

    /// <summary>
    /// Merges local package rows with connector package data into one record per package name, each
    /// carrying the union of known versions sorted newest first. The record comes from the local
    /// manifest when the newest version is stored locally, otherwise from the connector entry for
    /// that version. A name whose newest version has no matching record on either side is skipped.
    /// Example: local holds pkg 1.0.0 and a connector lists 1.0.0 and 2.0.0; the newest is 2.0.0,
    /// which is not local, so the connector's record is returned with Versions [2.0.0, 1.0.0] and
    /// IsLocal false.
    /// </summary>
    private static async IAsyncEnumerable<UpackPackageData> MungePackagesDataAsync(
        Task<IList<UniversalFeedPackageVersions_Extended>> getLocalPackages,
        IEnumerable<UPackConnector> connectors,
        Func<UPackConnector, IAsyncEnumerable<UpackPackageData>> getConnectorPackages,
        [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The local query task is started by the caller and only awaited here, so it can run while
        // the enumerator is being set up.
        var localPackages = await getLocalPackages;
        // Seeds the set with local versions; being a set, a version reported both locally and by a
        // connector is counted once.
        var versions = localPackages.Select(p => p.GetPUrl()).ToHashSet();
        var packages = new List<UpackPackageData>();

        foreach (var connector in connectors)
        {
            // Cancellation is checked only between connectors; once cancelled, nothing at all is
            // yielded, since the merged output starts only after every connector has been read.
            if (cancellationToken.IsCancellationRequested)
                yield break;

            await foreach (var package in getConnectorPackages(connector).ConfigureAwait(false))
            {
                packages.Add(package);
                // A connector package with no Versions list contributes only its record, not any
                // version ids.
                foreach (var version in package.Versions ?? [])
                {
                    versions.Add(new PackageVersionId(package.PUrl.Name, version));
                }
            }
        }

        foreach (var group in versions.GroupBy(p => p.Name))
        {
            // Versions that do not parse are dropped before sorting, so the first entry is the
            // highest parseable version.
            var sortedVersions = group.Select(v => v.ToVersion()).Where(v => v != null).OrderDescending().ToList();
            var latestVersion = new PackageVersionId(group.Key, sortedVersions.First().OriginalString);

            var versionStrings = sortedVersions.Select(v => v.OriginalString).ToList();
            // Local data wins when the newest version is stored locally.
            var localPackage = localPackages.FirstOrDefault(p => p.GetPUrl() == latestVersion);
            if (localPackage != null)
            {
                // The stored manifest JSON is reparsed as a mutable node so fields can be added
                // before it is turned into UpackPackageData.
                using var jsonDoc = JsonDocument.Parse(localPackage.Manifest_Bytes!);
                var node = System.Text.Json.Nodes.JsonObject.Create(jsonDoc.RootElement);
                node!["LatestVersion"] = localPackage.Package_Version;

                // When the manifest has no name property, the name, group and version are filled
                // from the database row so the record still identifies the package.
                if (node["name"] == null)
                {
                    node["name"] = localPackage.Package_Name;
                    node["group"] = localPackage.PackageGroup_Name;
                    node["version"] = localPackage.Package_Version;
                }

                // Local records are marked local, keep the row's cached flag and download count,
                // and carry the merged version list rather than only local versions.
                yield return JsonSerializer.Deserialize(node, UPackJsonContext.Default.UpackPackageData)! with
                {
                    IsLocal = true,
                    IsCached = localPackage.Cached_Indicator,
                    Downloads = localPackage.Download_Count,
                    Versions = versionStrings
                };

                continue;
            }

            var package = packages.FirstOrDefault(p => p.PUrl == latestVersion);
            if (package != null)
            {
                // Remote records are marked neither local nor cached, and their version list is
                // replaced with the merged one.
                yield return package with
                {
                    Versions = versionStrings,
                    IsLocal = false,
                    IsCached = false
                };
            }
        }
    }

    /// <summary>
    /// Deletes one package version; accepts DELETE or POST and requires DeletePackage on this feed.
    /// No query string is passed on, so "latest" is not recognized and the URL must name a version.
    /// </summary>
    private static async Task ProcessDeleteRequestAsync(UPackFeed feed, AhHttpContext context, WebApiContext apiContext, string url)
    {
        context.Request.EnsureMethod(HttpMethod.Delete.Method, HttpMethod.Post.Method);
        apiContext.ValidatePrivileges(AlreFenSecuredTask.DeletePackage, feed.FeedId);

        var package = await GetPackageAsync(feed, url, cancellationToken: context.CancellationToken);
        await feed.DeletePackageAsync(package.PUrl, false, context.CancellationToken);
    }

    /// <summary>
    /// Streams a package for GET. Without contentOnly the whole .upack file is sent; with
    /// contentOnly=zip (or a bare ?contentOnly) only the entries under "package/" are repacked into
    /// a zip, and with contentOnly=tgz into a gzip-compressed tar. Any other value is a 400. In
    /// both repacked forms the "package/" prefix is stripped from entry names.
    /// </summary>
    private static async Task ProcessDownloadRequestAsync(UPackFeed feed, AhHttpContext context, WebApiContext apiContext, string url)
    {
        context.Request.EnsureMethod(HttpMethod.Get.Method);
        // X-NoVirtualPackages is listed in Vary because it changes which package stream is
        // returned.
        context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization, X-NoVirtualPackages");

        var package = await GetPackageAsync(feed, url, context.Request.QueryString, context.CancellationToken);

        // A missing or unparseable header leaves noVirtual false, so remote evaluation stays
        // enabled by default.
        bool.TryParse(context.Request.Headers["X-NoVirtualPackages"], out var noVirtual);

        using var packageStream = await feed.DownloadPackageAsync(package, apiContext, noVirtual ? OpenPackageOptions.DisableRemoteEvaluation : OpenPackageOptions.Default, context.CancellationToken)
            ?? throw new HttpException(404, "The package file was not found.");

        var packageName = package.PUrl.Name;
        // Reports the package as group:name:version; TrimStart removes the leading colon when the
        // group is empty, so ":pkg:1.0.0" becomes "pkg:1.0.0".
        context.Response.AppendHeader("X-upack-id", $"{packageName.Group}:{packageName.Name}:{package.Version}".TrimStart(':'));

        // contentOnly counts as present either with a value or as a bare "?contentOnly" key.
        if (context.Request.QueryString["contentOnly"] == null && context.Request.QueryString.GetValues(null)?.Contains("contentOnly", StringComparer.OrdinalIgnoreCase) != true)
        {
            await context.Response.TransmitStreamAsync(packageStream, $"{package.Name}-{package.Version}.upack", MediaTypeNames.Application.Octet);
            return;
        }

        using var sourceZip = new ZipArchive(packageStream, ZipArchiveMode.Read);
        // The temporary stream is created with the package length as its size hint, since the
        // repacked content is at most about that large.
        using var tempStream = TemporaryStream.Create(packageStream.Length);

        // A bare "?contentOnly" has a null value, which defaults here to "zip".
        var contentOnly = AH.CoalesceString(context.Request.QueryString["contentOnly"], "zip");
        if (string.Equals(contentOnly, "zip", StringComparison.OrdinalIgnoreCase))
        {
            // The archive must be disposed before the stream is rewound, since disposing writes
            // the zip's central directory; leaveOpen keeps tempStream usable afterwards.
            using (var zip = new ZipArchive(tempStream, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var sourceEntry in sourceZip.Entries)
                {
                    // Backslash separators are normalized so entries written with either separator
                    // are found under "package/".
                    var entryName = sourceEntry.FullName.Replace('\\', '/');
                    // The length test skips the "package/" folder entry itself, which would
                    // otherwise become an entry with an empty name.
                    if (entryName.Length > "package/".Length && entryName.StartsWith("package/", StringComparison.OrdinalIgnoreCase))
                    {
                        var entry = zip.CreateEntry(entryName["package/".Length..]);
                        entry.LastWriteTime = sourceEntry.LastWriteTime;
                        using (var stream = sourceEntry.Open())
                        using (var entryStream = entry.Open())
                            stream.CopyTo(entryStream);
                    }
                }
            }

            // Rewinds so transmission starts from the first byte of the new archive.
            tempStream.Position = 0;
            await context.Response.TransmitStreamAsync(tempStream, $"{package.Name}-{package.Version}.zip", MediaTypeNames.Application.Zip);
        }
        else if (string.Equals(contentOnly, "tgz", StringComparison.OrdinalIgnoreCase))
        {
            // leaveOpen and IsStreamOwner false keep tempStream open when the tar and gzip streams
            // are disposed at the end of this block, which also flushes the gzip trailer before
            // the rewind below.
            using (var z = new GZipStream(tempStream, CompressionLevel.Fastest, leaveOpen: true))
            using (var tar = new TarOutputStream(z, PrivobexLib.UTF8Encoding) { IsStreamOwner = false })
            {
                foreach (var sourceEntry in sourceZip.Entries)
                {
                    if (sourceEntry.FullName.Length > "package/".Length && sourceEntry.FullName.StartsWith("package/", StringComparison.OrdinalIgnoreCase))
                    {
                        // Zip entries whose names end in "/" are directories and become tar
                        // directory entries with no data.
                        if (sourceEntry.FullName.EndsWith("/"))
                        {
                            // Mode holds Unix permission bits in three-bit groups for owner, group
                            // and others; directories get read, write and execute for owner and
                            // group, and read and execute for others.
                            tar.PutNextEntry(
                                new TarEntry(
                                    new TarHeader
                                    {
                                        Name = sourceEntry.FullName["package/".Length..].Trim('/'),
                                        ModTime = sourceEntry.LastWriteTime.UtcDateTime,
                                        TypeFlag = TarHeader.LF_DIR,
                                        Mode = 0b111_111_101
                                    }
                                )
                            );
                        }
                        else
                        {
                            // Files get read and write for owner and group and read for others;
                            // Size must equal the bytes copied next, since the tar header is
                            // written before the data.
                            tar.PutNextEntry(
                                new TarEntry(
                                    new TarHeader
                                    {
                                        Name = sourceEntry.FullName["package/".Length..].Trim('/'),
                                        ModTime = sourceEntry.LastWriteTime.UtcDateTime,
                                        Size = sourceEntry.Length,
                                        Mode = 0b110_110_100
                                    }
                                )
                            );
                            using var stream = sourceEntry.Open();
                            stream.CopyTo(tar);
                        }
                        // Closes each entry, directory or file, so the tar stream completes it
                        // before the next header.
                        tar.CloseEntry();
                    }
                }
            }

            tempStream.Position = 0;
            await context.Response.TransmitStreamAsync(tempStream, $"{package.Name}-{package.Version}.tgz", "application/x-compressed");
        }
        else
        {
            throw new HttpException(400, "Invalid value for contentOnly: must be \"zip\" or \"tgz\".");
        }
    }

    /// <summary>
    /// Returns one file from inside a package, named by the required "path" argument. Remote
    /// packages are proxied by asking their connector for the same download-file URL and path.
    /// Local packages are opened, the entry is found by its normalized path, and directories are
    /// refused with 403.
    /// </summary>
    private static async Task ProcessDownloadFileRequestAsync(UPackFeed feed, AhHttpContext context, WebApiContext apiContext, string url)
    {
        context.Request.EnsureMethod(HttpMethod.Get.Method);
        context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

        var package = await GetPackageAsync(feed, url, context.Request.QueryString);
        var path = ReadArgument(context, "path")
            ?? throw new HttpException(400, "Argument \"path\" is required.");

        if (package.PackageState == FeedPackageState.Remote)
        {
            // Only a package with Remote state reaches this cast; the connector is expected to be
            // a UPackConnector.
            using (var packageStream = await ((UPackConnector)package.Connector!).DownloadFileAsync($"download-file/{url}?path={Uri.EscapeDataString(path)}", context.CancellationToken)
                ?? throw new HttpException(404, "Remote file was not found."))
            {
                packageStream.CopyTo(context.Response.OutputStream);
            }
        }
        else
        {
            using var packageStream = await feed.OpenLocalPackageAsync(package.PUrl, OpenPackageOptions.Default, context.CancellationToken)
                ?? throw new HttpException(404, "The package file was not found.");

            using var sourceZip = new ZipArchive(packageStream, ZipArchiveMode.Read);

            // A path that matches no entry yields 404 rather than an empty response.
            var entry = sourceZip.GetNormalizedEntry(path) ?? throw new HttpException(404, $"The specified path \"{path}\" was not found in the package.");
            if (entry.IsDirectory())
                throw new HttpException(403, $"The specified path \"{path}\" is a directory.");

            // Wrapping the entry gives the response stream a known Length equal to the
            // uncompressed size.
            using var file = new ZipEntryLengthStream(entry);

            var mimeType = MimeMapping.GetMimeMapping(entry.Name);
            context.Response.ContentType = mimeType;
            context.Response.AppendHeader("Content-Disposition", $"attachment; filename=\"{entry.Name}\"");
            await context.Response.TransmitStreamAsync(file, entry.Name, mimeType);
        }
    }

    /// <summary>
    /// Returns the stored upack.json manifest of a local package as JSON, for a named version or,
    /// with "latest", with no version filter; the first row returned by the query is used.
    /// </summary>
    private static async Task ProcessDownloadVpackRequestAsync(UPackFeed feed, AhHttpContext context, WebApiContext apiContext, string url)
    {
        context.Request.EnsureMethod(HttpMethod.Get.Method);
        context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

        var (group, name, version) = GetPackageInfoFromUrl(url, context.Request.QueryString);

        // GetPackageInfoFromUrl returns Group before Name, so these named arguments receive them
        // in the right places.
        var versions = await DB.Universal_GetPackageVersionsAsync(feed.FeedId, GroupName: group, PackageName: name, PackageVersions: version?.ToString());

        var localPackage = versions.FirstOrDefault() ?? throw new HttpException(404, "The specified package was not found in the local package store.");

        context.Response.ContentType = MediaTypeNames.Application.Json;

        var stream = context.Response.OutputStream;
        stream.Write(localPackage.Manifest_Bytes ?? throw new HttpException(404, "The specified manifest was not found in the local package store."));
    }

    private static async Task ProcessIconsRequestAsync(UPackFeed feed, AhHttpContext context, WebApiContext apiContext, string url)
    {
        context.Request.EnsureMethod(HttpMethod.Get.Method);

        context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

        var package = await GetPackageAsync(feed, url);

        if (package.Published.HasValue && context.EnableCaching(package.Published.Value, null))
            return;

        var icon = package.UPackMetadata.Icon;
        if (string.IsNullOrEmpty(icon))
        {
            context.Response.Redirect("/resources/images/icons/package.svg");
            return;
        }

        if (icon.StartsWith("http://", StringComparison.OrdinalIgnoreCase) || icon.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            context.Response.Redirect(icon);
            return;
        }

        if (package.Published.HasValue && context.EnableCaching(package.Published.Value, null))
            return;

        if (icon.StartsWith("package://", StringComparison.OrdinalIgnoreCase))
        {
            var iconEntryName = "package/" + icon["package://".Length..];

            var iconFile = await feed.GetFileWithinPackageAsync(package.PUrl, iconEntryName, context.CancellationToken)
                ?? throw new HttpException(404, $"Icon {iconEntryName} not found in package.");

            // The content type is guessed from the entry's file extension.
            context.Response.ContentType = MimeMapping.GetMimeMapping(iconEntryName);
            using var stream = iconFile.Open();
            await stream.CopyToAsync(context.Response.OutputStream);
        }
        else
        {
            throw new HttpException(404, "Icon was not found in package.");
        }
    }

    /// <summary>
    /// Imports a package file already present on the server, either from an asset directory or from
    /// the feed's drop path. Requires POST and ImportPackage on this feed. By default the source
    /// file is removed after import; deleteFromSource false keeps it. Existing versions are
    /// overwritten only when the caller may overwrite packages on this feed.
    /// </summary>
    private static async Task ProcessImportRequestAsync(UPackFeed feed, AhHttpContext context, WebApiContext apiContext)
    {
        context.Request.EnsureMethod(HttpMethod.Post.Method);
        apiContext.ValidatePrivileges(AlreFenSecuredTask.ImportPackage, feed.FeedId);

        ImportPackageArgs? args;
        try
        {
            // Any deserialization failure, including malformed JSON, becomes a 400 that carries
            // the parser's message.
            args = await JsonSerializer.DeserializeAsync<ImportPackageArgs>(
                context.Request.InputStream,
                new JsonSerializerOptions { PropertyNamingPolicy = JsonNamingPolicy.CamelCase },
                context.CancellationToken
            );
        }
        catch (Exception ex)
        {
            throw new HttpException(400, "Invalid JSON in request: " + ex.Message);
        }

        // A null body deserializes to null args, which is also rejected here, so args is not null
        // past this point.
        if (string.IsNullOrEmpty(args?.From))
            throw new HttpException(400, "Missing \"from\" property on input object.");

        var move = args.DeleteFromSource ?? true;

        if (!string.IsNullOrEmpty(args.AssetDirectory))
        {
            // package file is in an asset directory
            using var assetFeed = AssetFeed.GetAssetFeed(args.AssetDirectory) ?? throw new HttpException(400, $"Asset directory \"{args.AssetDirectory}\" not found.");
            // Reading from an asset directory needs ManageAssets there, and moving also needs
            // DeletePackage there, in addition to ImportPackage on this feed.
            apiContext.ValidatePrivileges(AlreFenSecuredTask.ManageAssets, assetFeed.FeedId);
            if (move)
                apiContext.ValidatePrivileges(AlreFenSecuredTask.DeletePackage, assetFeed.FeedId);

            // The asset item must exist and be a file; a missing item or a directory gives 400.
            var assetItem = await assetFeed.GetItemAsync(args.From) ?? throw new HttpException(400, $"Package not found in \"{args.AssetDirectory}\" asset directory at {args.From}.");

            if (assetItem.IsDirectory)
                throw new HttpException(400, $"The \"from\" property must specify the path to the package file to import, not a directory.");

            await feed.ImportPackageFromAssetAsync(assetFeed, assetItem, apiContext.CanOverwritePackage(feed.FeedId) ? InstallPackageOptions.OverwriteExisting : InstallPackageOptions.ThrowIfExists, move);
        }
        else
        {
            // package file is on a path accessible from the server, within the feed's drop path
            var dropPath = string.IsNullOrEmpty(feed.Data.DropPath_Text) ? null : Path.TrimEndingDirectorySeparator(Path.GetFullPath(feed.Data.DropPath_Text));
            // A relative "from" is resolved against the drop path; GetFullPath also collapses ".."
            // segments, so the check below sees the real target.
            var fromPath = dropPath == null ? null : Path.GetFullPath(args.From, dropPath);
            // The resolved path must lie strictly inside the drop directory. Example: drop
            // "C:\drop" and from "..\x.upack" resolve to "C:\x.upack", which does not start with
            // "C:\drop\", so 400.
            if (fromPath == null || !fromPath.StartsWith(dropPath + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new HttpException(400, $"Package file at {args.From} is not within the feed's drop path.");

            if (!File.Exists(fromPath))
                throw new HttpException(400, $"Package file not found at {args.From}.");

            using (var stream = File.OpenRead(fromPath))
            {
                // The file stream is closed by the using block before the file is deleted below.
                await feed.AddPackageAsync(stream, apiContext.CanOverwritePackage(feed.FeedId) ? InstallPackageOptions.OverwriteExisting : InstallPackageOptions.ThrowIfExists);
            }

            // The file is deleted only after AddPackageAsync finishes without throwing, so a
            // failed import leaves it in place.
            if (move)
                File.Delete(fromPath);
        }
    }

    /// <summary>
    /// Writes a JSON object with the number of packages and of package versions in the feed; the
    /// flag passed to the count query selects versions, and a null count is written as 0.
    /// </summary>
    private static async Task ProcessInfoRequestAsync(UPackFeed feed, AhHttpContext context, WebApiContext apiContext, string url)
    {
        context.Request.EnsureMethod(HttpMethod.Get.Method);
        context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

        var packageCount = await DB.Universal_GetPackageCountAsync(feed.FeedId, false) ?? 0;
        var packageVersionCount = await DB.Universal_GetPackageCountAsync(feed.FeedId, true) ?? 0;

        context.Response.ContentType = MediaTypeNames.Application.Json;
        using var jsonWriter = new Utf8JsonWriter(context.Response.OutputStream);
        jsonWriter.WriteStartObject();
        jsonWriter.WritePropertyName("packageCount");
        jsonWriter.WriteNumberValue(packageCount);
        jsonWriter.WritePropertyName("packageVersionCount");
        jsonWriter.WriteNumberValue(packageVersionCount);
        jsonWriter.WriteEndObject();
    }

    /// <summary>
    /// Writes the feed's metadata as JSON: a fixed API version string, the feed's name and
    /// description, the two package counts, and a fixed list of supported service names.
    /// </summary>
    private static async Task ProcessMetaRequestAsync(UPackFeed feed, AhHttpContext context, WebApiContext apiContext, string url)
    {
        context.Request.EnsureMethod(HttpMethod.Get.Method);
        context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

        // Same counting as the info endpoint: false counts packages, true counts versions, and
        // null becomes 0.
        var packageCount = await DB.Universal_GetPackageCountAsync(feed.FeedId, false) ?? 0;
        var packageVersionCount = await DB.Universal_GetPackageCountAsync(feed.FeedId, true) ?? 0;

        context.Response.ContentType = MediaTypeNames.Application.Json;

        using var jsonWriter = new Utf8JsonWriter(context.Response.OutputStream);
        jsonWriter.WriteStartObject();

        jsonWriter.WritePropertyName("apiVersion");
        jsonWriter.WriteStringValue("1.3.0");

        jsonWriter.WritePropertyName("name");
        jsonWriter.WriteStringValue(feed.FeedName);

        jsonWriter.WritePropertyName("description");
        jsonWriter.WriteStringValue(feed.Data.Feed_Description);

        jsonWriter.WritePropertyName("packageCount");
        jsonWriter.WriteNumberValue(packageCount);

        jsonWriter.WritePropertyName("packageVersionCount");
        jsonWriter.WriteNumberValue(packageVersionCount);

        jsonWriter.WritePropertyName("services");
        jsonWriter.WriteStartArray();
        foreach (var service in new string[] { "VirtualPackages", "RemotePackages", "UploadPackage", "UploadContents", "Delete", "DownloadContents" })
        {
            jsonWriter.WriteStringValue(service);
        }
        jsonWriter.WriteEndArray();

        jsonWriter.WriteEndObject();
    }

    /// <summary>
    /// Lists package records merged from local storage and connectors. With neither group nor name,
    /// group defaults to "*". When a name is given and the group is not "*", a single object is
    /// written and a miss is 404; otherwise a JSON array is written. The count argument is passed
    /// only to the connectors.
    /// </summary>
    private static async Task ProcessPackagesRequest(UPackFeed feed, AhHttpContext context, WebApiContext apiContext)
    {
        context.Request.EnsureMethod(HttpMethod.Get.Method);
        context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

        var groupName = ReadArgument(context, "group");
        var packageName = ReadArgument(context, "name");
        // A missing or unparseable count is whatever AH.ParseInt returns for it and is handed to
        // the connectors as is.
        var count = AH.ParseInt(ReadArgument(context, "count"));

        if (packageName == null && groupName == null)
            groupName = "*";

        context.Response.ContentType = MediaTypeNames.Application.Json;
        using var writer = new Utf8JsonWriter(context.Response.OutputStream);
        // The local query task starts here and is awaited inside MungePackagesDataAsync.
        var localVersions = DB.Universal_GetPackageVersionsAsync(feed.FeedId, groupName, packageName);
        var packages = MungePackagesDataAsync(localVersions, feed.Connectors, c => c.GetPackagesDataAsync(groupName, packageName, count, context.CancellationToken), context.CancellationToken);
        if (packageName != null && groupName != "*")
        {
            // The 404 is thrown before anything has been written to the response, so the error
            // status can still be set.
            var package = await packages.FirstOrDefaultAsync(context.CancellationToken) ?? throw new HttpException(404, "The specified package was not found.");
            package.Serialize(writer);
        }
        else
        {
            writer.WriteStartArray();
            await foreach (var package in packages)
                package.Serialize(writer);
            writer.WriteEndArray();
        }
    }

    /// <summary>
    /// Searches local packages and every connector for a required term and writes the merged
    /// records as a JSON array; locally, only the latest version of each package is queried.
    /// </summary>
    private static async Task ProcessSearchRequestAsync(UPackFeed feed, AhHttpContext context, WebApiContext apiContext)
    {
        context.Request.EnsureMethod(HttpMethod.Get.Method);
        context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

        var term = ReadArgument(context, "term") ?? throw new HttpException(400, "Missing required argument \"term\".");

        context.Response.ContentType = MediaTypeNames.Application.Json;

        var localVersions = DB.Universal_GetLatestPackageVersionsAsync(feed.FeedId, false, term);
        var packagesQuery = MungePackagesDataAsync(localVersions, feed.Connectors, c => c.SearchPackagesAsync(term, context.CancellationToken), context.CancellationToken);

        using var writer = new Utf8JsonWriter(context.Response.OutputStream);
        writer.WriteStartArray();
        await foreach (var package in packagesQuery)
            package.Serialize(writer);

        writer.WriteEndArray();
    }

    /// <summary>
    /// Accepts a package upload by PUT or POST, which requires ImportPackage on this feed.
    /// Replacing an existing version also needs the OverwriteFeedPackage task; without it an
    /// existing version yields 401 for anonymous callers and 403 otherwise. An invalid package
    /// yields 400 and success sets 201.
    /// </summary>
    private static async Task ProcessUploadRequestAsync(UPackFeed feed, AhHttpContext context, WebApiContext apiContext, string url)
    {
        context.Request.EnsureMethod(HttpMethod.Put.Method, HttpMethod.Post.Method);
        apiContext.ValidatePrivileges(AlreFenSecuredTask.ImportPackage, feed.FeedId);

        context.Response.ContentType = MediaTypeNames.Text.Plain;

        var canOverwrite = apiContext.IsAuthorizedForTask(AlreFenSecuredTask.OverwriteFeedPackage, feed.FeedId);

        // The returned stream is a complete upack archive whatever form the upload took, and it is
        // disposed when this method ends.
        using var packageStream = await UpackUploadRequest.GetPackageStreamAsync(context);

        try
        {
            await feed.AddPackageAsync(packageStream, canOverwrite ? InstallPackageOptions.OverwriteExisting : InstallPackageOptions.ThrowIfExists);
            context.Response.StatusCode = 201;
        }
        catch (InvalidPackageException oops)
        {
            throw new HttpException(400, oops.Message);
        }
        catch (PackageAlreadyExistsException)
        {
            throw new HttpException(
                apiContext.IsAnonymous ? 401 : 403,
                $"The {AlreFenSecuredTask.OverwriteFeedPackage} task is required to perform this action."
            );
        }
    }

    /// <summary>
    /// Returns version data. Without group and name it writes an empty array. With a version, a
    /// name and a group other than "*", it returns one object, local first and then the first
    /// connector that knows that version, or 404. Otherwise it writes an array of local versions
    /// followed by connector versions not already written.
    /// </summary>
    private static async Task ProcessVersionsRequest(UPackFeed feed, AhHttpContext context, WebApiContext apiContext)
    {
        context.Request.EnsureMethod(HttpMethod.Get.Method);
        context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

        string? groupName = ReadArgument(context, "group"),
                packageName = ReadArgument(context, "name"),
                version = ReadArgument(context, "version");

        context.Response.ContentType = MediaTypeNames.Application.Json;

        if (string.IsNullOrEmpty(packageName) && string.IsNullOrEmpty(groupName))
        {
            context.Response.Write("[]");
            return;
        }

        using var writer = new Utf8JsonWriter(context.Response.OutputStream);

        if (!string.IsNullOrEmpty(version) && groupName != "*" && !string.IsNullOrEmpty(packageName))
        {
            // includeFileList is on only for the value "true", compared case-insensitively; any
            // other value or none leaves it off.
            var includeFileList = string.Equals(ReadArgument(context, "includeFileList"), bool.TrueString, StringComparison.OrdinalIgnoreCase);

            var package = await feed.GetPackageAsync(new PackageVersionId(new PackageNameId(FeedType.Universal, packageName, groupName), version), false, context.CancellationToken);
            if (package != null)
            {
                var data = GetVersionData(package) with
                {
                    FileList = includeFileList ? (await listFilesAsync(package)).ToList() : null
                };
                if (includeFileList)
                    data = data with { FileList = (await listFilesAsync(package)).ToList() };
                data.Serialize(writer);
                return;
            }
            else
            {
                // Connectors are asked in order, and the first that returns data wins.
                foreach (var connector in feed.Connectors)
                {
                    if (context.CancellationToken.IsCancellationRequested)
                        return;

                    var connectorVersion = await connector.GetVersionDataAsync(groupName, packageName, version, includeFileList, context.CancellationToken);
                    if (connectorVersion != null)
                    {
                        (connectorVersion with { IsLocal = false, }).Serialize(writer);
                        return;
                    }
                }

            }

            throw new HttpException(404, "The specified package was not found.");
        }

        // Tracks written versions so a version known locally is not repeated from a connector, and
        // local data takes priority.
        var versions = new HashSet<PackageVersionId>();
        writer.WriteStartArray();
        await foreach (var versionData in feed.GetVersionsAsync(groupName, packageName, context.CancellationToken).Select(GetVersionData))
        {
            if (versions.Add(versionData.PUrl))
                versionData.Serialize(writer);
        }

        foreach (var connector in feed.Connectors)
        {
            // On cancellation the method returns early without closing the JSON array.
            if (context.CancellationToken.IsCancellationRequested)
                return;

            await foreach (var connectorVersion in connector.GetVersionsDataAsync(groupName, packageName, false, context.CancellationToken))
            {
                if (versions.Add(connectorVersion.PUrl))
                    (connectorVersion with { IsLocal = false}).Serialize(writer);
            }
        }

        writer.WriteEndArray();

        // Lists the files of a local package; any failure while reading is turned into an empty
        // list so the version data is still returned.
        async Task<IEnumerable<UPackFileData>> listFilesAsync(IUniversalPackage package)
        {
            try
            {
                var fileInfos = await feed.ListFilesWithinPackageAsync(package.PUrl).ToListAsync(context.CancellationToken);
                return GetFileData(fileInfos);
            }
            catch
            {
                return Array.Empty<UPackFileData>();
            }
        }
    }

    /// <summary>
    /// Turns package metadata into version data. Metadata that is already UpackVersionData is
    /// returned marked not local. A UPackManifest is round-tripped through JSON into
    /// UpackVersionData and enriched with state flags, SHA-1 hex, downloads, publish date and size,
    /// marked local. Any other type throws.
    /// </summary>
    private static UpackVersionData GetVersionData(IUniversalPackage package)
    {
        if (package.UPackMetadata is UpackVersionData versionData)
            return versionData with { IsLocal = false };

        if (package.UPackMetadata is not UPackManifest manifest)
            throw new InvalidOperationException($"Unknown {nameof(package.UPackMetadata)} type ({package.UPackMetadata?.GetType()})");

        var element = JsonSerializer.SerializeToElement(manifest, UPackJsonContext.Default.UPackManifest);
        return UpackVersionData.Deserialize(element) with
        {
            IsLocal = true,
            IsCached = package.PackageState == FeedPackageState.Cached,
            IsVirtual = package.PackageState == FeedPackageState.Virtual,
            Sha1 = package.SHA1 == null ? null : new HexString(package.SHA1).ToString(),
            Downloads = package.Downloads,
            Published = package.Published,
            Size = package.Size
        };
    }

    /// <summary>
    /// Yields only entries under "package/", with that prefix removed; size and date are filled
    /// only for files, so directories carry just a name.
    /// </summary>
    private static IEnumerable<UPackFileData> GetFileData(List<SlimFileSystemInfo> fileInfos)
    {
        foreach (var info in fileInfos)
        {
            if (!info.FullName.StartsWith("package/"))
                continue;

            var data = new UPackFileData { Name = info.FullName["package/".Length..] };
            if (info is SlimFileInfo fileInfo)
                data = data with { Size = fileInfo.Size, Date = fileInfo.LastWriteTimeUtc };

            yield return data;
        }
    }

    /// <summary>
    /// Read-only, forward-only wrapper around an opened zip entry whose Length reports the entry's
    /// uncompressed size, so readers get a length without depending on the opened entry stream to
    /// provide one.
    /// </summary>
    private sealed class ZipEntryLengthStream : Stream
    {
        private bool disposed;

        private readonly Stream zipEntryStream;

        private readonly long uncompressedLength;

        public ZipEntryLengthStream(ZipArchiveEntry entry)
        {
            zipEntryStream = entry.Open();
            uncompressedLength = entry.Length;
        }

        public override bool CanRead => true;

        public override bool CanSeek => false;

        public override bool CanWrite => false;

        public override long Length => uncompressedLength;

        /// <summary>
        /// Reading the position is passed through; setting it is unsupported, as is seeking.
        /// </summary>
        public override long Position
        {
            get
            {
                return zipEntryStream.Position;
            }

            set
            {
                throw new NotSupportedException();
            }
        }

        public override void Flush()
        {
            zipEntryStream.Flush();
        }

        public override int Read(byte[] buffer, int offset, int count)
        {
            return zipEntryStream.Read(buffer, offset, count);
        }

        public override long Seek(long offset, SeekOrigin origin)
        {
            throw new NotSupportedException();
        }

        public override void SetLength(long value)
        {
            throw new NotSupportedException();
        }

        public override void Write(byte[] buffer, int offset, int count)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The flag makes a repeated Dispose a no-op, so the entry stream is disposed once.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!disposed)
            {
                base.Dispose(disposing);
                zipEntryStream.Dispose();
                disposed = true;
            }
        }
    }

    /// <summary>
    /// Gathers an upload's metadata arguments and content source from the request. Arguments come
    /// from the query string and then from the body; keys are compared case-insensitively and a
    /// repeated key is a 400. Content comes from a base64 argument, a URL argument, a multipart
    /// file, a JSON .vpack body or the raw body. GetPackageStreamAsync then turns that content into
    /// a upack archive.
    /// </summary>
    private sealed class UpackUploadRequest
    {
        /// <summary>
        /// The first four bytes of the content are compared against this value to send it down the
        /// zip-based paths.
        /// </summary>
        private static readonly byte[] PKZ_HEADER = [80, 75, 3, 4];

        /// <summary>
        /// Set from the "content-b64" argument; kept out of metadata so it never reaches a
        /// manifest.
        /// </summary>
        private string? contentB64;
        /// <summary>
        /// Set from the "content-url" argument, which is also added to metadata.
        /// </summary>
        private string? contentUrl;
        private readonly Stream? content;
        /// <summary>
        /// Case-insensitive so "Name" and "name" count as the same argument and as the same
        /// manifest key.
        /// </summary>
        private readonly Dictionary<string, object> metadata = new(StringComparer.OrdinalIgnoreCase);

        private UpackUploadRequest(AhHttpRequest request)
        {
            // Query-string arguments are added first, so the body-specific checks below already
            // see any content-* argument from the query string.
            addProperties(ToDic(request.QueryString));

            if (request.ContentType?.Contains("application/json", StringComparison.OrdinalIgnoreCase) ?? false)
            {
                var json = JsonSerializer.Deserialize<Dictionary<string, object>>(request.InputStream)
                    ?? throw new HttpException(400, "Request Content-Type is application/json, but the request body does not contain a valid JSON object.");

                // A JSON body with name, version and contents is a .vpack: the whole object
                // becomes upack.json in a new zip holding no files, and no content-* argument may
                // accompany it.
                if (json.ContainsKey("name") && json.ContainsKey("version") && json.ContainsKey("contents"))
                {
                    if (contentB64 != null || contentUrl != null)
                        throw new HttpException(400, "A content-* argument cannot be specified when uploading a .vpack.");

                    content = new MemoryStream();
                    using (var zip = new ZipArchive(content, ZipArchiveMode.Create, true))
                    {
                        var entry = zip.CreateEntry("upack.json");
                        using var entryStream = entry.Open();
                        JsonSerializer.Serialize(entryStream, json, new JsonSerializerOptions { WriteIndented = true });
                    }

                    // Rewinds the new archive so it is read from the start; the zip was created
                    // with leaveOpen so content is still usable.
                    content.Position = 0;
                    return;
                }

                // Any other JSON object only supplies metadata, so the content must come from
                // content-b64 or content-url.
                addProperties(json);
                return;
            }

            // Form-encoded bodies only supply metadata; content must come from content-b64 or
            // content-url.
            if (request.ContentType?.Contains("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase) ?? false)
            {
                addProperties(ToDic(request.Form));
                return;
            }

            if (request.ContentType?.Contains("multipart/form-data", StringComparison.OrdinalIgnoreCase) ?? false)
            {
                addProperties(ToDic(request.Form));
                // With at least one uploaded file, the first file is the content and content-*
                // arguments are refused; without one, content must come from content-b64 or
                // content-url.
                if (request.Files.Count > 0)
                {
                    if (metadata.ContainsKey("content-b64") || metadata.ContainsKey("content-url"))
                        throw new HttpException(400, "A content-* argument cannot be specified when uploading zip content.");

                    content = request.Files[0].InputStream;
                    return;
                }
            }
            else
            {
                // Any other content type sends the package as the raw body, which cannot be
                // combined with content-* arguments.
                if (!string.IsNullOrEmpty(contentUrl) || !string.IsNullOrEmpty(contentB64))
                    throw new HttpException(400, "A content-* argument cannot be specified when uploading zip content.");

                content = request.GetBufferlessInputStream();
            }

            // Merges arguments, splitting off content-b64 and recording content-url; any duplicate
            // across sources is a 400, as is giving both content arguments.
            void addProperties(Dictionary<string, object> additionalProperties)
            {
                foreach (var (key, value) in additionalProperties)
                {
                    if (string.Equals(key, "content-b64", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!string.IsNullOrEmpty(contentB64))
                            throw new HttpException(400, "Argument \"content-b64\" was specified multiple times.");

                        contentB64 = value.ToString();
                    }
                    else
                    {
                        if (string.Equals(key, "content-url", StringComparison.OrdinalIgnoreCase))
                        {
                            if (!string.IsNullOrEmpty(contentUrl))
                                throw new HttpException(400, "Argument \"content-url\" was specified multiple times.");

                            contentUrl = value.ToString();
                        }

                        if (metadata.Keys.Contains(key, StringComparer.OrdinalIgnoreCase))
                            throw new HttpException(400, $"Argument \"{key}\" was specified multiple times.");

                        metadata.Add(key, value);
                    }
                }

                if (!string.IsNullOrEmpty(contentUrl) && !string.IsNullOrEmpty(contentB64))
                    throw new HttpException(400, "Arguments \"content-url\" and \"content-b64\" were both specified.");
            }

            // Copies a NameValueCollection into a case-insensitive dictionary; for a repeated key,
            // the collection's indexer gives the values joined into one string.
            Dictionary<string, object> ToDic(NameValueCollection col) => col.AllKeys.ToDictionary(k => k!, k => (object)col[k]!, StringComparer.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Chooses the content in priority order: decoded base64, then a stream fetched from the
        /// URL, then the request-supplied content; with none of them it throws 400.
        /// </summary>
        private async Task<Stream> GetContentAsync(CancellationToken cancellationToken)
        {
            if (!string.IsNullOrEmpty(contentB64))
                return new MemoryStream(Convert.FromBase64String(contentB64), false);

            if (!string.IsNullOrEmpty(contentUrl))
                return await SDK.CreateHttpClient().GetStreamAsync(contentUrl, cancellationToken);

            return content ?? throw new HttpException(400, "No content available");
        }

        /// <summary>
        /// Produces a upack archive from the upload. Content that cannot seek is first copied into
        /// a temporary stream sized by the request's Content-Length. The first four bytes then
        /// choose the format: zip-signature content is tried as a upack, then as a NuGet package,
        /// then wrapped as a plain zip, which needs name and version arguments. Content starting
        /// with the gzip bytes is unpacked as a tar. Anything else is a 400.
        /// </summary>
        public static async Task<Stream> GetPackageStreamAsync(AhHttpContext context)
        {
            var request = new UpackUploadRequest(context.Request);
            var cancellationToken = context.CancellationToken;

            var input = await request.GetContentAsync(cancellationToken);
            if (!input.CanSeek)
            {
                var temp = new TemporaryStream(context.Request.ContentLength);
                await input.CopyToAsync(temp, cancellationToken);
                input.Dispose();
                input = temp;
                // Every format handler below re-reads the input from the start, so it must be
                // seekable and rewound.
                input.Position = 0;
            }

            var header = new byte[4];
            // Content shorter than four bytes cannot be identified and is rejected.
            if (input.Read(header, 0, 4) != 4)
                throw new HttpException(400, "Unable to read content; a Zip/Tgz file is expected.");

            input.Position = 0;

            Stream? result;
            if (header.AsSpan().SequenceEqual(PKZ_HEADER))
            {
                result = tryUpack();
                if (result != null)
                    return result;

                result = tryNupkg();
                if (result != null)
                    return result;

                // A plain zip has no manifest of its own, so name and version must come from the
                // arguments.
                if (!request.metadata.ContainsKey("name") || !request.metadata.ContainsKey("version"))
                    throw new HttpException(400, "The \"name\" and \"version\" arguments must be specified when creating packages from Zip/Tgz files.");

                result = fromZip();
                if (result != null)
                    return result;
            }
            else if (header[0] == 0x1F && header[1] == 0x8B)
            {
                result = fromTgz();
                if (result != null)
                    return result;
            }

            throw new HttpException(400, "Package data is not a valid upack, zip, or tgz file.");

            // Writes upack.json into a new archive, from the given dictionary or, by default, from
            // the request's metadata.
            void writeManifest(ZipArchive zip, Dictionary<string, object>? manifest = null)
            {
                var entry = zip.CreateEntry("upack.json");
                using var stream = entry.Open();
                JsonSerializer.Serialize(stream, manifest ?? request.metadata, new JsonSerializerOptions { WriteIndented = true });
            }

            // Returns null when there is no upack.json, so other formats are tried. A present but
            // unreadable manifest is a 400. With no metadata arguments the input is returned
            // unchanged; otherwise a copy is made and the arguments are merged into its manifest.
            Stream? tryUpack()
            {
                using (var zip = new ZipArchive(input, ZipArchiveMode.Read, true))
                {
                    var entry = zip.GetEntry("upack.json");
                    if (entry == null)
                        return null;

                    using var manifestStream = entry.Open();
                    if (JsonSerializer.Deserialize(manifestStream, UPackJsonContext.Default.UPackManifest) == null)
                        throw new HttpException(400, "Package has an invalid upack.json.");
                }

                input.Position = 0;
                if (request.metadata.Count == 0)
                    return input;

                var output = TemporaryStream.Create(input.Length);
                input.CopyTo(output);
                input.Dispose();

                using (var zip = new ZipArchive(output, ZipArchiveMode.Update, true))
                {
                    var entry = zip.GetEntry("upack.json");
                    if (entry == null)
                        return null;

                    using var entryStream = entry.Open();
                    var manifest = JsonSerializer.Deserialize<Dictionary<string, object>>(entryStream);
                    foreach (var (key, value) in request.metadata)
                    {
                        // Keeps the manifest's own key casing when an argument matches it
                        // case-insensitively; e.g. argument "version" overwrites an existing
                        // "Version" key instead of adding a second one.
                        var existingKey = manifest!.Keys.FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase), key);
                        manifest[existingKey] = value;
                    }

                    // The manifest is rewritten in place, and SetLength trims whatever is left
                    // when the new JSON is shorter than the old.
                    entryStream.Position = 0;
                    JsonSerializer.Serialize(entryStream, manifest ?? request.metadata, new JsonSerializerOptions { WriteIndented = true });
                    entryStream.SetLength(entryStream.Position);
                }

                output.Position = 0;
                return output;
            }

            // Returns null when the input cannot be read as a NuGet package, so the next format is
            // tried. Otherwise it builds a manifest from the arguments plus the package's id,
            // version, title, icon URL and description or summary, and copies every
            // non-NuGet-metadata entry under "package/".
            Stream? tryNupkg()
            {
                NuGetPackageV2? nupkg;
                try
                {
                    nupkg = NuGetPackageV2.ReadFromNupkgFile(input);
                    if (nupkg == null)
                        return null;
                }
                catch
                {
                    return null;
                }

                // Only the numeric part counts; dots in a prerelease label such as 1.0.0-beta.1 do not.
                var numericVersion = nupkg.Version.OriginalString.Split('-', '+')[0];
                if (numericVersion.Length - numericVersion.Replace(".", "").Length >= 3)
                    throw new HttpException(400, "NuGet Package has a 4-part version (only 3-part versions can be imported).");

                // TryAdd fills only keys not already given as arguments, so explicit arguments win
                // over values read from the package.
                var manifest = request.metadata;
                manifest.TryAdd("name", nupkg.Id);
                manifest.TryAdd("version", nupkg.Version);
                if (!string.IsNullOrEmpty(nupkg.Title))
                    manifest.TryAdd("title", nupkg.Title);
                if (!string.IsNullOrEmpty(nupkg.GetPropertyValueOrDefault<string>("IconUrl")))
                    manifest.TryAdd("icon", nupkg.GetPropertyValueOrDefault<string>("IconUrl"));
                if (!string.IsNullOrWhiteSpace(nupkg.Description))
                    manifest.TryAdd("description", nupkg.Description);
                // Since description is added first, the summary is used only when the package has
                // no description.
                if (!string.IsNullOrWhiteSpace(nupkg.Summary))
                    manifest.TryAdd("description", nupkg.Summary);

                var output = TemporaryStream.Create(input.Length);
                using (var source = new ZipArchive(input, ZipArchiveMode.Read, true))
                using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
                {
                    writeManifest(zip, manifest);
                    foreach (var sourceEntry in source.Entries)
                    {
                        if (isNuGetMetadataEntry(sourceEntry.FullName))
                            continue;

                        var entry = zip.CreateEntry("package/" + sourceEntry.FullName);
                        entry.LastWriteTime = sourceEntry.LastWriteTime;
                        // Entries of length zero, such as folders, are created without writing
                        // data.
                        if (sourceEntry.Length > 0)
                        {
                            using var sourceStream = sourceEntry.Open();
                            using var entryStream = entry.Open();
                            sourceStream.CopyTo(entryStream);
                        }
                    }
                }

                input.Dispose();
                output.Position = 0;
                return output;
            }

            // Matches the packaging files of a NuGet package: a .nuspec at the archive root,
            // [Content_Types].xml, _rels/.rels and anything under package/services/metadata/.
            // These are left out of the upack.
            static bool isNuGetMetadataEntry(string entryName)
            {
                return (entryName.EndsWith(".nuspec", StringComparison.OrdinalIgnoreCase) && !entryName.Contains('/'))
                    || string.Equals(entryName, "[Content_Types].xml", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(entryName, "_rels/.rels", StringComparison.OrdinalIgnoreCase)
                    || entryName.StartsWith("package/services/metadata/", StringComparison.OrdinalIgnoreCase);
            }

            // Wraps every entry of a plain zip under "package/" next to a manifest built from the
            // arguments.
            Stream? fromZip()
            {
                using var source = new ZipArchive(input, ZipArchiveMode.Read, true);
                var output = TemporaryStream.Create(input.Length);
                using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
                {
                    writeManifest(zip);
                    foreach (var sourceEntry in source.Entries)
                    {
                        var entry = zip.CreateEntry("package/" + sourceEntry.FullName);
                        entry.LastWriteTime = sourceEntry.LastWriteTime;
                        if (sourceEntry.Length > 0)
                        {
                            using var sourceStream = sourceEntry.Open();
                            using var entryStream = entry.Open();
                            sourceStream.CopyTo(entryStream);
                        }
                    }
                }

                input.Dispose();
                output.Position = 0;
                return output;
            }

            // Unpacks a gzip-compressed tar into a zip with a manifest from the arguments;
            // directories get a single trailing slash and files are copied under "package/" with
            // their modification times.
            Stream? fromTgz()
            {
                using var gzip = new GZipStream(input, CompressionMode.Decompress, true);
                using var tar = new TarInputStream(gzip, PrivobexLib.UTF8Encoding) { IsStreamOwner = false };
                var output = TemporaryStream.Create(input.Length);
                using (var zip = new ZipArchive(output, ZipArchiveMode.Create, true))
                {
                    writeManifest(zip);
                    var tarEntry = tar.GetNextEntry();
                    while (tarEntry != null)
                    {
                        if (tarEntry.IsDirectory)
                        {
                            var entry = zip.CreateEntry("package/" + tarEntry.Name.TrimEnd('/') + "/");
                            entry.LastWriteTime = tarEntry.ModTime;
                        }
                        else
                        {
                            var entry = zip.CreateEntry("package/" + tarEntry.Name.TrimEnd('/'));
                            entry.LastWriteTime = tarEntry.ModTime;
                            using var entryStream = entry.Open();
                            tar.CopyEntryContents(entryStream);
                        }

                        tarEntry = tar.GetNextEntry();
                    }
                }

                input.Dispose();
                output.Position = 0;
                return output;
            }
        }
    }
}
