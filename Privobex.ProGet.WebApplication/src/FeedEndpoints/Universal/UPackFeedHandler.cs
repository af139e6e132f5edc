/*
 * Serves the HTTP API of a universal package feed. One entry method reads the first path segment
 * of the relative URL as a task name and hands the request to a handler for downloads, uploads,
 * imports, searches, listings, icons or feed metadata. Handlers that name a package parse the rest
 * of the URL into group, name and optional version, resolve it against the feed and its
 * connectors, and stream zip, tgz or JSON back on the response. Listing and search merge local
 * database rows with connector results into one record per package name. Uploads pass through a
 * nested request parser that gathers metadata from the query string and body and turns zip, tgz,
 * NuGet or vpack input into a upack archive before the feed stores it.
 */
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO.Compression;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.RegularExpressions;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.Feeds.NuGet;
using Privobex.ProGet.Feeds.NuGet.V2;
using Privobex.ProGet.Feeds.Universal;
using Privobex.ProGet.Feeds.Universal.JsonModels;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Universal;

/// <summary>
/// Requests get in without authentication here; access is instead checked per task through the
/// WebApiContext, starting with the browse check that every request passes.
/// </summary>
[AuthenticationNotRequired]
internal sealed class UPackFeedHandler : FeedHandler<UPackFeed>
{
    /// <summary>
    /// One shared handler instance; it keeps no per-request state, so it can serve every feed.
    /// </summary>
    public static readonly UPackFeedHandler Instance = new();

    /// <summary>
    /// Captures the first path segment, everything up to the first slash, as group 1. The whole
    /// match is optional, so an empty URL or one that starts with a slash still matches, with an
    /// empty group and zero length.
    /// </summary>
    private static readonly LazyRegex BaseUrlRegex = new(@"^(?<1>[^/]+)?", RegexOptions.Compiled | RegexOptions.ExplicitCapture | RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

    /// <summary>
    /// Splits the URL into a task segment and a remaining path, then dispatches. Example:
    /// "download/tools/app/1.0.0" gives task "download", a match length of 8 and, after the leading
    /// slash is trimmed, the path "tools/app/1.0.0".
    /// </summary>
    public override Task ProcessRequestAsync(AhHttpContext context, Security.WebApiContext apiContext, UPackFeed feed, string relativeUrl)
    {
        var m = BaseUrlRegex.Match(relativeUrl);
        if (!m.Success)
            throw new HttpException(404, "The requested resource was not found.");

        // BrowseFeed on this feed is required before any dispatch; write tasks add their own
        // stricter checks, so this is the only check the read-only endpoints make.
        apiContext.ValidatePrivileges(ProGetSecuredTask.BrowseFeed, feed.FeedId);

        // The segment is unescaped and lowercased so task names match regardless of case; an empty
        // segment becomes null, which selects the feed-root cases below.
        var task = AH.NullIf(Uri.UnescapeDataString(m.Groups[1].Value ?? string.Empty).ToLowerInvariant(), string.Empty);
        var path = relativeUrl[m.Length..].Trim('/');

        // A plain GET on the feed root returns a short HTML note instead of data; the feed name
        // and the browse link are HTML-encoded before they are inserted.
        if (task is null && context.Request.HttpMethod == "GET")
        {
            context.Response.ContentType = "text/html";
            context.Response.Write($"This is the API endpoint for the {System.Web.HttpUtility.HtmlEncode(feed.FeedName)} universal feed. It is not intended to be browsed directly. To view the contents of this feed in your browser, visit the <a href=\"{System.Web.HttpUtility.HtmlAttributeEncode(Pages.Packages.ListPackagesPage.BuildUrl(feed.FeedId))}\">browse feed page</a>.");
            return Task.CompletedTask;
        }

        // Unknown task names give 400. A PUT to the feed root with no task segment is handled as
        // an upload, just like the upload task.
        return task switch
        {
            "download" or "downloaf" => ProcessDownloadRequestAsync(feed, context, apiContext, path),
            "download-file" => ProcessDownloadFileRequestAsync(feed, context, apiContext, path),
            "download-vpack" => ProcessDownloadVpackRequestAsync(feed, context, apiContext, path),
            "upload" or "uploaf" => ProcessUploadRequestAsync(feed, context, apiContext, path),
            "search" => ProcessSearchRequestAsync(feed, context, apiContext),
            "delete" => ProcessDeleteRequestAsync(feed, context, apiContext, path),
            "import" => ProcessImportRequestAsync(feed, context, apiContext),
            "packages" => ProcessPackagesRequest(feed, context, apiContext),
            "versions" => ProcessVersionsRequest(feed, context, apiContext),
            "icons" => ProcessIconsRequestAsync(feed, context, apiContext, path),
            "info" => ProcessInfoRequestAsync(feed, context, apiContext, path),
            "meta" => ProcessMetaRequestAsync(feed, context, apiContext, path),
            null when context.Request.HttpMethod == "PUT" => ProcessUploadRequestAsync(feed, context, apiContext, path),
            _ => throw new HttpException(400, "The requested URL does not correspond to any API endpoint.")
        };
    }

    /// <summary>
    /// Turns a package URL into group, name and optional version. Segments are unescaped one by
    /// one, so an escaped slash inside a segment stays in that segment. With the latest flag the
    /// last segment is the name; without it the last segment is the version and the one before it
    /// the name. All segments before those form the group, joined by slashes, or an empty string if
    /// there are none.
    /// </summary>
    private static (string? group, string name, PackageVersion<SemanticVersion2>? latest) GetPackageInfoFromUrl(string url, NameValueCollection? queryString = null)
    {
        var parts = url.Split('/').Select(Uri.UnescapeDataString).ToList();

        // The latest flag counts as either a latest key with any value or a bare "?latest" token,
        // which NameValueCollection stores among the values of the null key; the token is matched
        // ignoring case.
        if (queryString?["latest"] is not null || queryString?.GetValues(null)?.Contains("latest", StringComparer.OrdinalIgnoreCase) == true)
        {
            if (parts.Count < 1)
                throw new HttpException(400, "Expected URL of format [group]/[name]");

            // Example: "a/b/tool" gives name "tool" and group "a/b"; "tool" alone gives an empty
            // group.
            var name = parts[^1];
            var group = string.Empty;
            if (parts.Count > 1)
                group = string.Join("/", parts.Take(parts.Count - 1));

            return (group, name, null);
        }
        else
        {
            // Without the latest flag, at least a name and a version segment are needed.
            if (parts.Count < 2)
                throw new HttpException(400, "Expected URL of format [group]/[name]/[version]");

            // Example: "a/b/tool/1.2.0" gives version 1.2.0, name "tool" and group "a/b";
            // "tool/1.2.0" gives the same name and version with an empty group.
            var latest = PackageVersion<SemanticVersion2>.Parse(Uri.UnescapeDataString(parts[^1]), null);
            var name = parts[^2];
            var group = string.Empty;
            if (parts.Count > 2)
                group = string.Join("/", parts.Take(parts.Count - 2));

            return (group, name, latest);
        }
    }
    /// <summary>
    /// Resolves a URL to one package. If the URL carries a version, that exact version is looked
    /// up; otherwise every version of the name is fetched, connectors included, and the highest one
    /// is taken. Either way, no match gives 404.
    /// </summary>
    private static async Task<IUniversalPackage> GetPackageAsync(UPackFeed feed, string url, NameValueCollection? queryString = null, CancellationToken cancellationToken = default)
    {
        var (group, name, latest) = GetPackageInfoFromUrl(url, queryString);
        var packageNameId = new PackageNameId(FeedType.Universal, name, group);

        if (latest is not null)
        {
            // The version's original string is passed, so the lookup uses the text as written in
            // the URL.
            var version = await feed.GetPackageAsync(new PackageVersionId(packageNameId, latest.OriginalString), true, cancellationToken);
            return version ?? throw new HttpException(404, "Package not found.");
        }
        else
        {
            // Connector packages are included here, so the latest version may come from a remote
            // source rather than local storage.
            var pkg = await feed.GetPackagesAsync(packageNameId, null, includeConnectors: true, cancellationToken)
              .OrderByDescending(p => p.Version)
              .FirstOrDefaultAsync(cancellationToken);

            return pkg ?? throw new HttpException(404, "Package not found.");
        }
    }

    /// <summary>
    /// Reads a named argument from the form or the query string, but not from both. A name present
    /// in both gives 400, so a caller cannot send two conflicting values.
    /// </summary>
    private static string? ReadArgument(AhHttpContext context, string name)
    {
        var formValue = context.Request.Form[name];
        var queryValue = context.Request.QueryString[name];

        if (formValue != null && queryValue != null)
            throw new HttpException(400, $"Argument \"{name}\" was specified multiple times.");

        // An empty string comes back as null, so callers can treat missing and empty arguments the
        // same way.
        return (formValue ?? queryValue).NullIf("");
    }

    /// <summary>
    /// Builds the version record for the versions endpoint. Metadata that is already a
    /// UpackVersionData is passed on marked as not local. A UPackManifest is serialized to a
    /// JsonElement, read back as UpackVersionData, then overlaid with the local state, the SHA-1 as
    /// hex, downloads, publish date and size. Any other metadata type throws
    /// InvalidOperationException.
    /// </summary>
    private static UpackVersionData GetVersionData(IUniversalPackage package)
    {
        if (package.UPackMetadata is UpackVersionData data)
        {
            return data with { IsLocal = false };
        }
        else if (package.UPackMetadata is UPackManifest manifest)
        {
            var je = JsonSerializer.SerializeToElement(manifest, UPackJsonContext.Default.UPackManifest);
            return UpackVersionData.Deserialize(je) with
            {
                IsLocal = true,
                IsCached = package.PackageState == FeedPackageState.Cached,
                IsVirtual = package.PackageState == FeedPackageState.Virtual,
                Sha1 = package.SHA1 is null ? null : new HexString(package.SHA1).ToString(),
                Downloads = package.Downloads,
                Published = package.Published,
                Size = package.Size
            };
        }

        throw new InvalidOperationException($"Unknown {nameof(IUniversalPackage.UPackMetadata)} type ({package.UPackMetadata?.GetType()})");
    }
    /// <summary>
    /// Merges local rows with connector results into one record per package name. It collects the
    /// PUrls of the local rows and of every version each connector reports, groups them by name and
    /// sorts each group's versions in descending order. For the highest version it yields the
    /// matching local row if there is one, else the connector record whose PUrl matches; a name
    /// with neither yields nothing. Versions lists every version of the name, newest first.
    /// </summary>
    private static async IAsyncEnumerable<UpackPackageData> MungePackagesDataAsync(Task<IList<UniversalFeedPackageVersions_Extended>> getLocalPackages, IEnumerable<UPackConnector> connectors, Func<UPackConnector, IAsyncEnumerable<UpackPackageData>> getConnectorPackages, [EnumeratorCancellation] CancellationToken cancellationToken)
    {
        // The caller has already started the local query; it is awaited here, before any connector
        // is asked.
        var packageVersions = await getLocalPackages;
        // A set, so a version that exists both locally and on a connector is counted once.
        var names = packageVersions.Select(p => p.GetPUrl()).ToHashSet();

        var remotePackages = new List<UpackPackageData>();
        foreach (var connector in connectors)
        {
            // Cancellation is checked only between connectors; a request cancelled during
            // connector listing ends the sequence before anything is yielded.
            if (cancellationToken.IsCancellationRequested)
                yield break;

            // All connector results are buffered before anything is yielded, because the latest
            // version of a name is known only once every source has been read.
            await foreach (var p in getConnectorPackages(connector).ConfigureAwait(false))
            {
                remotePackages.Add(p);

                foreach (var ver in p.Versions ?? Enumerable.Empty<string>())
                    names.Add(new PackageVersionId(p.PUrl.Name, ver));
            }
        }

        foreach (var byName in names.GroupBy(p => p.Name))
        {
            // Versions that ToVersion cannot parse are dropped; each name group needs at least one
            // parseable version, since First supplies the latest.
            var vers = byName.Select(v => v.ToVersion()).Where(v => v is not null).OrderDescending().ToList();

            var latestVersion = new PackageVersionId(byName.Key, vers.First()!.OriginalString);
            var versions = vers.Select(v => v.OriginalString).ToList();

            // Local rows are checked first, so when the latest version exists both locally and
            // remotely, the local manifest is the one reported.
            var localPackage = packageVersions.FirstOrDefault(p => p.GetPUrl() == latestVersion);
            if (localPackage is not null)
            {
                // The stored manifest bytes are parsed into a mutable JsonObject so fields can be
                // added before it is read as UpackPackageData.
                using var doc = JsonDocument.Parse(localPackage.Manifest_Bytes!);

                var node = JsonObject.Create(doc.RootElement)!;
                node["LatestVersion"] = localPackage.Package_Version;
                // A manifest without a name property takes its name, group and version from the
                // database row's columns instead.
                if (node["name"] is null)
                {
                    node["name"] = localPackage.Package_Name;
                    node["group"] = localPackage.PackageGroup_Name;
                    node["version"] = localPackage.Package_Version;
                }

                // Manifest fields are overlaid with the row's cached flag and download count and
                // with the merged version list of the name.
                yield return JsonSerializer.Deserialize(node, UPackJsonContext.Default.UpackPackageData)! with
                {
                    IsLocal = true,
                    IsCached = localPackage.Cached_Indicator,
                    Downloads = localPackage.Download_Count,
                    Versions = versions
                };

                continue;
            }

            var remote = remotePackages.FirstOrDefault(p => p.PUrl == latestVersion);
            if (remote is not null)
            {
                // Connector records are marked neither local nor cached, and the merged version
                // list replaces whatever list the connector sent.
                yield return remote with { Versions = versions, IsLocal = false, IsCached = false };
                continue;
            }
        }
    }
    /// <summary>
    /// Read-only, forward-only wrapper over an opened zip entry that reports the entry's
    /// uncompressed size as Length. The stream that ZipArchiveEntry.Open returns in read mode does
    /// not support Length, so this wrapper lets a consumer learn the size without seeking. Seeking,
    /// setting Position or the length, and writing all throw NotSupportedException.
    /// </summary>
    private sealed class ZipEntryLengthStream : Stream
    {
        private bool disposed;
        private readonly Stream zipEntryStream;
        private readonly long uncompressedLength;

        public ZipEntryLengthStream(ZipArchiveEntry entry)
        {
            // The entry is opened once; the wrapper owns that stream and disposes it.
            this.zipEntryStream = entry.Open();
            this.uncompressedLength = entry.Length;

        }

        public override bool CanRead => true;
        public override bool CanSeek => false;
        public override bool CanWrite => false;
        public override long Length => this.uncompressedLength;
        /// <summary>
        /// Reading Position passes through to the inner stream; setting it throws, in line with
        /// CanSeek being false.
        /// </summary>
        public override long Position { get => zipEntryStream.Position; set => throw new NotSupportedException(); }

        public override void Flush() => this.zipEntryStream.Flush();
        public override int Read(byte[] buffer, int offset, int count) => this.zipEntryStream.Read(buffer, offset, count);
        public override long Seek(long offset, SeekOrigin origin) => throw new NotSupportedException();
        public override void SetLength(long value) => throw new NotSupportedException();
        public override void Write(byte[] buffer, int offset, int count) => throw new NotSupportedException();

        /// <summary>
        /// The disposed flag makes sure repeated Dispose calls release the inner entry stream only
        /// once.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (!this.disposed)
            {
                base.Dispose(disposing);
                this.zipEntryStream.Dispose();
                this.disposed = true;
            }
        }
    }
    /// <summary>
    /// Accepts DELETE or POST and requires FeedManageContents. The query string is not passed on,
    /// so the URL must end with an explicit version.
    /// </summary>
    private static async Task ProcessDeleteRequestAsync(UPackFeed feed, AhHttpContext context, Security.WebApiContext apiContext, string url)
    {
        context.Request.EnsureMethod("DELETE", "POST");

        apiContext.ValidatePrivileges(ProGetSecuredTask.FeedManageContents, feed.FeedId);

        var package = await GetPackageAsync(feed, url, cancellationToken: context.CancellationToken);

        await feed.DeletePackageAsync(package.PUrl, false, context.CancellationToken);
    }
    private static async Task ProcessDownloadRequestAsync(UPackFeed feed, AhHttpContext context, Security.WebApiContext apiContext, string url)
    {
        context.Request.EnsureMethod("GET");

        // Vary includes X-NoVirtualPackages because that header changes which package data is
        // served, so caches must key on it.
        context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization, X-NoVirtualPackages");

        var package = await GetPackageAsync(feed, url, context.Request.QueryString, context.CancellationToken);

        // A missing or unparsable header leaves noVirtual false, so virtual packages are served by
        // default.
        _ = bool.TryParse(context.Request.Headers["X-NoVirtualPackages"], out var noVirtual);

        using var packageStream = await feed.DownloadPackageAsync(package, apiContext, noVirtual ? OpenPackageOptions.NoVirtual : OpenPackageOptions.None, cancellationToken: context.CancellationToken)
            ?? throw new HttpException(404, "The package file was not found.");

        var name = package.PUrl.Name;
        // Builds group:name:version. For a package with an empty group the string starts with a
        // colon, which TrimStart removes; for example ":tool:1.0.0" becomes "tool:1.0.0".
        context.Response.AppendHeader("X-upack-id", $"{name.Group}:{name.Name}:{package.Version}".TrimStart(':'));

        // Without a contentOnly key or a bare contentOnly token, the whole .upack file is sent
        // unchanged. Otherwise only the files under package/ are repacked as zip or tgz.
        if (context.Request.QueryString["contentOnly"] == null && (context.Request.QueryString.GetValues(null)?.Contains("contentOnly", StringComparer.OrdinalIgnoreCase) != true))
        {
            await context.Response.TransmitStreamAsync(packageStream, $"{package.Name}-{package.Version}.upack", "application/octet-stream");
            return;
        }

        using var sourceZip = new ZipArchive(packageStream, ZipArchiveMode.Read);
        // The temporary stream is sized from the package length when the source can seek;
        // otherwise no size hint is given.
        using var tempStream = Privobex.IO.TemporaryStream.Create(packageStream.CanSeek ? packageStream.Length : null);

        // A bare "?contentOnly" or an empty value falls back to zip.
        var contentOnly = AH.CoalesceString(context.Request.QueryString["contentOnly"], "zip");
        if (string.Equals(contentOnly, "zip", StringComparison.OrdinalIgnoreCase))
        {
            // leaveOpen keeps tempStream usable after the archive is disposed. Disposing the
            // archive writes its central directory, so this block must close before Position is
            // reset and the stream is sent.
            using (var destZip = new ZipArchive(tempStream, ZipArchiveMode.Create, leaveOpen: true))
            {
                foreach (var entry in sourceZip.Entries)
                {
                    // Backslashes are turned into slashes so entries written with Windows
                    // separators still match the package/ prefix.
                    var fullName = entry.FullName.Replace('\\', '/');
                    // The length test skips the package/ folder entry itself, since stripping the
                    // prefix would leave an empty name. Example: "package/bin/app.dll" is stored
                    // as "bin/app.dll".
                    if (fullName.Length > "package/".Length && fullName.StartsWith("package/", StringComparison.OrdinalIgnoreCase))
                    {
                        var destEntry = destZip.CreateEntry(fullName["package/".Length..]);
                        destEntry.LastWriteTime = entry.LastWriteTime;

                        using (var destStream = entry.Open())
                        using (var stream = destEntry.Open())
                            destStream.CopyTo(stream);
                    }
                }
            }

            tempStream.Position = 0;
            await context.Response.TransmitStreamAsync(tempStream, $"{package.Name}-{package.Version}.zip", "application/zip");
            return;
        }

        if (string.Equals(contentOnly, "tgz", StringComparison.OrdinalIgnoreCase))
        {
            // With IsStreamOwner false and leaveOpen true, closing the tar writer does not close
            // the gzip stream, and closing the gzip stream does not close tempStream. The usings
            // dispose tarOut first and then the gzip stream, so the tar trailer passes through
            // gzip before its output ends.
            using (var destTarball = new GZipStream(tempStream, CompressionLevel.Fastest, leaveOpen: true))
            using (var tarOut = new ICSharpCode.SharpZipLib.Tar.TarOutputStream(destTarball, PrivobexLib.UTF8Encoding) { IsStreamOwner = false })
            {
                foreach (var entry in sourceZip.Entries)
                {
                    if (entry.FullName.Length > "package/".Length && entry.FullName.StartsWith("package/", StringComparison.OrdinalIgnoreCase))
                    {
                        // Zip directory entries end with a slash and become tar directory headers
                        // whose mode is octal 775, decimal 509; files get octal 664, decimal 436.
                        if (entry.FullName.EndsWith('/'))
                        {
                            tarOut.PutNextEntry(
                                new ICSharpCode.SharpZipLib.Tar.TarEntry(
                                    new ICSharpCode.SharpZipLib.Tar.TarHeader
                                    {
                                        Name = entry.FullName["package/".Length..].Trim('/'),
                                        ModTime = entry.LastWriteTime.UtcDateTime,
                                        TypeFlag = ICSharpCode.SharpZipLib.Tar.TarHeader.LF_DIR,
                                        Mode = Convert.ToInt32("775", 8)
                                    }
                                )
                            );
                        }
                        else
                        {
                            // The header's Size is the zip entry's uncompressed length and must
                            // equal the number of bytes copied into tarOut for this entry.
                            tarOut.PutNextEntry(
                                new ICSharpCode.SharpZipLib.Tar.TarEntry(
                                    new ICSharpCode.SharpZipLib.Tar.TarHeader
                                    {
                                        Name = entry.FullName["package/".Length..].Trim('/'),
                                        ModTime = entry.LastWriteTime.UtcDateTime,
                                        Size = entry.Length,
                                        Mode = Convert.ToInt32("664", 8)
                                    }
                                )
                            );

                            using (var stream = entry.Open())
                                stream.CopyTo(tarOut);
                        }

                        // Each entry is closed before the next header is written.
                        tarOut.CloseEntry();
                    }
                }
            }

            tempStream.Position = 0;
            await context.Response.TransmitStreamAsync(tempStream, $"{package.Name}-{package.Version}.tgz", "application/x-compressed");
            return;
        }

        // Any other contentOnly value gives 400.
        throw new HttpException(400, "Invalid value for contentOnly: must be \"zip\" or \"tgz\".");
    }
    /// <summary>
    /// Returns one file from inside a package, chosen by the path argument; the URL may end with a
    /// version or use the latest flag.
    /// </summary>
    private static async Task ProcessDownloadFileRequestAsync(UPackFeed feed, AhHttpContext context, Security.WebApiContext apiContext, string url)
    {
        context.Request.EnsureMethod("GET");

        context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

        var package = await GetPackageAsync(feed, url, context.Request.QueryString);

        // path may come from the form or the query string, and is required.
        var path = ReadArgument(context, "path") ?? throw new HttpException(400, "Argument \"path\" is required.");

        // Remote packages have no local archive, so the request goes to the connector's
        // download-file endpoint with the same URL and path, and its body is copied straight to
        // the response.
        if (package.PackageState == FeedPackageState.Remote)
        {
            using var hse =
                await ((UPackConnector)(object)package.Connector).DownloadFileAsync($"download-file/{url}?path={path}", context.CancellationToken)
                ?? throw new HttpException(404, "Remote file was not found.");
            hse.CopyTo(context.Response.OutputStream);

            return;
        }

        using var packageStream = await feed.OpenLocalPackageAsync(package.PUrl, OpenPackageOptions.None, context.CancellationToken)
            ?? throw new HttpException(404, "The package file was not found.");

        using var sourceZip = new ZipArchive(packageStream, ZipArchiveMode.Read);

        // A path not in the archive gives 404; a path that names a directory gives 403.
        var entry = sourceZip.GetNormalizedEntry(path) ?? throw new HttpException(404, $"The specified path \"{path}\" was not found in the package.");
        if (entry.IsDirectory())
            throw new HttpException(403, $"The specified path \"{path}\" is a directory.");

        // The wrapper gives the transmitted stream a known length.
        using var file = new ZipEntryLengthStream(entry);
        // The MIME type is guessed from the entry's file name, and Content-Disposition marks the
        // response as an attachment named after the entry.
        var contentType = MimeMapping.GetMimeMapping(entry.Name);
        context.Response.ContentType = contentType;
        context.Response.AppendHeader("Content-Disposition", $"attachment; filename=\"{entry.Name}\"");

        await context.Response.TransmitStreamAsync(file, entry.Name, contentType);
    }
    /// <summary>
    /// Returns the stored manifest of a version straight from the database, without consulting
    /// connectors. With the latest flag the version passed to the query is null; the first row
    /// returned is used, and no row gives 404.
    /// </summary>
    private static async Task ProcessDownloadVpackRequestAsync(UPackFeed feed, AhHttpContext context, Security.WebApiContext apiContext, string url)
    {
        context.Request.EnsureMethod("GET");

        context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

        var (group, name, latest) = GetPackageInfoFromUrl(url, context.Request.QueryString);

        var versions = await DB.Universal_GetPackageVersionsAsync(feed.FeedId, group, name, latest?.ToString());
        var version = versions.FirstOrDefault() ?? throw new HttpException(404, "The specified package was not found in the local package store.");

        context.Response.ContentType = "application/json";
        // The raw manifest bytes are written as the JSON body; a row without stored bytes gives
        // 404.
        context.Response.OutputStream.Write((version.Manifest_Bytes ?? throw new HttpException(404, "The specified manifest was not found in the local package store.")));
    }
    /// <summary>
    /// Turns a package's file listing into UPackFileData. Only entries under package/ are kept,
    /// with the prefix stripped, so "package/docs/a.txt" becomes "docs/a.txt". Files also get their
    /// size and UTC write time; other entries, such as directories, carry only a name. Results are
    /// yielded lazily.
    /// </summary>
    private static IEnumerable<UPackFileData> MungeFileData(List<Privobex.IO.SlimFileSystemInfo> fileInfos)
    {
        foreach (var file in fileInfos)
        {
            if (!file.FullName.StartsWith("package/"))
                continue;

            var uPackFileData = new UPackFileData
            {
                Name = file.FullName["package/".Length..]
            };

            if (file is Privobex.IO.SlimFileInfo f)
            {
                uPackFileData = uPackFileData with
                {
                    Size = f.Size,
                    Date = f.LastWriteTimeUtc
                };
            }

            yield return uPackFileData;
        }
    }
    private static async Task ProcessIconsRequestAsync(UPackFeed feed, AhHttpContext context, Security.WebApiContext apiContext, string url)
    {
        context.Request.EnsureMethod("GET");

        context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

        var package = await GetPackageAsync(feed, url);

        // When the package has a publish date and EnableCaching reports true, the request ends
        // here with no body.
        if (package.Published.HasValue && context.EnableCaching(package.Published.Value))
            return;

        if (string.IsNullOrEmpty(package.IconUrl))
        {
            // A package without an icon gets the generic package image.
            context.Response.Redirect("/resources/images/icons/package.svg");
            return;
        }

        // Absolute http or https icon URLs are redirected, so the client fetches the image from
        // its own host.
        if (package.IconUrl.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || package.IconUrl.StartsWith("http://", StringComparison.OrdinalIgnoreCase))
        {
            context.Response.Redirect(package.IconUrl);
            return;
        }

        if (package.Published.HasValue && context.EnableCaching(package.Published.Value))
            return;

        if (package.IconUrl.StartsWith("package://", StringComparison.OrdinalIgnoreCase))
        {
            var iconEntryName = "package/" + package.IconUrl["package://".Length..];

            var file = await feed.GetFileWithinPackageAsync(package.PUrl, iconEntryName, context.CancellationToken)
                ?? throw new HttpException(404, $"Icon {iconEntryName} not found in package.");

            // The content type is guessed from the entry name before the entry's bytes are copied
            // out.
            context.Response.ContentType = MimeMapping.GetMimeMapping(iconEntryName);
            using var entryStream = file.Open();
            await entryStream.CopyToAsync(context.Response.OutputStream);
            return;
        }

        // Icon URLs with any other scheme give 404.
        throw new HttpException(404, "Icon was not found in package.");
    }
    /// <summary>
    /// JSON body of an import, read with camelCase names: assetDirectory, from and
    /// deleteFromSource.
    /// </summary>
    private sealed record ImportPackageArgs(string? AssetDirectory, string? From, bool? DeleteFromSource);
    /// <summary>
    /// Adds a package file that is already on the server, taken from an asset directory or from the
    /// feed's drop path. Requires FeedPush. Without overwrite permission it installs with
    /// CreateOnly, so an existing package is not replaced.
    /// </summary>
    private static async Task ProcessImportRequestAsync(UPackFeed feed, AhHttpContext context, Security.WebApiContext apiContext)
    {
        context.Request.EnsureMethod("POST");

        apiContext.ValidatePrivileges(ProGetSecuredTask.FeedPush, feed.FeedId);

        ImportPackageArgs? args;
        try
        {
            args = await JsonSerializer.DeserializeAsync<ImportPackageArgs>(
                context.Request.InputStream,
                new JsonSerializerOptions
                {
                    PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
                },
                context.CancellationToken
            );
        }
        catch (Exception ex)
        {
            // Any deserialization failure, such as malformed JSON or a wrong property type,
            // becomes a 400 carrying the parser's message.
            throw new HttpException(400, "Invalid JSON in request: " + ex.Message);
        }

        // from is required; a body that deserializes to null also ends here.
        if (string.IsNullOrEmpty(args?.From))
            throw new HttpException(400, "Missing \"from\" property on input object.");

        // Unless deleteFromSource is false, the source is removed after the import, so the default
        // is a move.
        var move = args.DeleteFromSource ?? true;

        if (!string.IsNullOrEmpty(args.AssetDirectory))
        {
            using var assetFeed = AssetFeed.GetAssetFeed(args.AssetDirectory) ?? throw new HttpException(400, $"Asset directory \"{args.AssetDirectory}\" not found.");

            // Reading from the asset directory needs FeedDownload there, and a move also needs
            // FeedManageContents there, so an import cannot remove assets the caller could not
            // delete directly.
            apiContext.ValidatePrivileges(ProGetSecuredTask.FeedDownload, assetFeed.FeedId);
            if (move)
                apiContext.ValidatePrivileges(ProGetSecuredTask.FeedManageContents, assetFeed.FeedId);

            var fromAsset = await assetFeed.GetItemAsync(args.From) ?? throw new HttpException(400, $"Package not found in \"{args.AssetDirectory}\" asset directory at {args.From}.");

            // from must name a file, not a folder.
            if (fromAsset.IsDirectory)
                throw new HttpException(400, "The \"from\" property must specify the path to the package file to import, not a directory.");

            await feed.ImportPackageFromAssetAsync(assetFeed, fromAsset, !apiContext.CanOverwritePackage(feed.FeedId) ? InstallPackageOptions.CreateOnly : InstallPackageOptions.None, move);
        }
        else
        {
            // A file on the server is taken only from within the feed's drop path.
            var dropPath = string.IsNullOrEmpty(feed.Data.DropPath_Text) ? null : Path.TrimEndingDirectorySeparator(Path.GetFullPath(feed.Data.DropPath_Text));
            // A relative from is resolved against the drop path with ".." segments collapsed; an
            // absolute from stays as it is. Example: drop path "/srv/drop" and from
            // "../etc/x.upack" give "/srv/etc/x.upack", which the next check rejects.
            var fromPath = dropPath == null ? null : Path.GetFullPath(args.From, dropPath);
            // A separator is appended so that a sibling such as "/srv/dropzone/x" does not pass as
            // being inside "/srv/drop"; the comparison is ordinal. A feed with no drop path
            // rejects every import of this kind.
            if (fromPath == null || !fromPath.StartsWith(dropPath + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                throw new HttpException(400, $"Package file at {args.From} is not within the feed's drop path.");

            if (!File.Exists(fromPath))
                throw new HttpException(400, $"Package file not found at {args.From}.");

            // The using closes the file before the move deletes it.
            using (var localFile = File.OpenRead(fromPath))
                await feed.AddPackageAsync(localFile, !apiContext.CanOverwritePackage(feed.FeedId) ? InstallPackageOptions.CreateOnly : InstallPackageOptions.None);

            // The source is deleted only after AddPackageAsync returns; if that call throws, the
            // file stays where it is.
            if (move)
                File.Delete(fromPath);
        }
    }
    /// <summary>
    /// Writes a JSON object with the feed's package count and package-version count.
    /// </summary>
    private static async Task ProcessInfoRequestAsync(UPackFeed feed, AhHttpContext context, Security.WebApiContext apiContext, string url)
    {
        context.Request.EnsureMethod("GET");

        context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

        // A null count from the database is written as 0.
        var packageCount = (await DB.Universal_GetPackageCountAsync(feed.FeedId, false)).GetValueOrDefault();
        var versionCount = (await DB.Universal_GetPackageCountAsync(feed.FeedId, true)).GetValueOrDefault();

        context.Response.ContentType = "application/json";

        // The writer is disposed when the method ends, which flushes the JSON to the response.
        using var writer = new Utf8JsonWriter(context.Response.OutputStream);
        writer.WriteStartObject();

        writer.WritePropertyName("packageCount");
        writer.WriteNumberValue(packageCount);

        writer.WritePropertyName("packageVersionCount");
        writer.WriteNumberValue(versionCount);

        writer.WriteEndObject();
    }
    /// <summary>
    /// Describes the feed to clients: a fixed API version string, the feed's name and description,
    /// the two counts, and a list of supported services.
    /// </summary>
    private static async Task ProcessMetaRequestAsync(UPackFeed feed, AhHttpContext context, Security.WebApiContext apiContext, string url)
    {
        context.Request.EnsureMethod("GET");

        context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

        var packageCount = (await DB.Universal_GetPackageCountAsync(feed.FeedId, false)).GetValueOrDefault();
        var versionCount = (await DB.Universal_GetPackageCountAsync(feed.FeedId, true)).GetValueOrDefault();

        context.Response.ContentType = "application/json";

        using var writer = new Utf8JsonWriter(context.Response.OutputStream);
        writer.WriteStartObject();

        writer.WritePropertyName("apiVersion");
        writer.WriteStringValue("1.3.0");

        writer.WritePropertyName("name");
        writer.WriteStringValue(feed.FeedName);

        writer.WritePropertyName("description");
        writer.WriteStringValue(feed.FeedDescription);

        writer.WritePropertyName("packageCount");
        writer.WriteNumberValue(packageCount);

        writer.WritePropertyName("packageVersionCount");
        writer.WriteNumberValue(versionCount);

        writer.WritePropertyName("services");
        writer.WriteStartArray();

        // The six service names are fixed and do not depend on feed settings or connectors.
        foreach (var service in new string[] { "VirtualPackages", "RemotePackages", "UploadPackage", "UploadContents", "Delete", "DownloadContents" })
            writer.WriteStringValue(service);

        writer.WriteEndArray();
        writer.WriteEndObject();
    }

    /// <summary>
    /// Lists packages as JSON from local rows merged with connector results, optionally filtered by
    /// the group and name arguments.
    /// </summary>
    private static async Task ProcessPackagesRequest(UPackFeed feed, AhHttpContext context, Security.WebApiContext apiContext)
    {
        context.Request.EnsureMethod("GET");

        context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

        var groupName = ReadArgument(context, "group");
        var packageName = ReadArgument(context, "name");
        // count is passed only to the connectors; the local queries do not take it.
        var count = AH.ParseInt(ReadArgument(context, "count"));

        context.Response.ContentType = "application/json";

        using var writer = new Utf8JsonWriter(context.Response.OutputStream);

        // Without a group or name, the latest version of every local package is listed; otherwise
        // every version matching group and name is fetched, and the merge reduces these to one
        // record per name. The query task starts here and is awaited inside the merge.
        var localPackages = string.IsNullOrEmpty(groupName) && string.IsNullOrEmpty(packageName)
            ? DB.Universal_GetLatestPackageVersionsAsync(feed.FeedId, false)
            : DB.Universal_GetPackageVersionsAsync(feed.FeedId, groupName, packageName);

        var data = MungePackagesDataAsync(localPackages, feed.Connectors, c => c.GetPackagesDataAsync(groupName, packageName, count, context.CancellationToken), context.CancellationToken);

        // A named package outside the wildcard group "*" is returned as one object, the first
        // merged record, or 404; every other case returns an array.
        if (packageName is not null && groupName != "*")
        {
            // FirstOrDefaultAsync stops the merged enumeration after the first record.
            var first = await data.FirstOrDefaultAsync(context.CancellationToken);
            _ = first ?? throw new HttpException(404, "The specified package was not found.");

            first.Serialize(writer);
        }
        else
        {
            writer.WriteStartArray();

            await foreach (var item in data)
                item.Serialize(writer);

            writer.WriteEndArray();
        }
    }
    /// <summary>
    /// Searches by the required term argument: local latest versions that match the term, merged
    /// with each connector's search results, returned as a JSON array.
    /// </summary>
    private static async Task ProcessSearchRequestAsync(UPackFeed feed, AhHttpContext context, Security.WebApiContext apiContext)
    {
        context.Request.EnsureMethod("GET");

        context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

        var term = ReadArgument(context, "term") ?? throw new HttpException(400, "Missing required argument \"term\".");

        context.Response.ContentType = "application/json";

        var localPackages = DB.Universal_GetLatestPackageVersionsAsync(feed.FeedId, false, term);

        var data = MungePackagesDataAsync(localPackages, feed.Connectors, c => c.SearchPackagesAsync(term, context.CancellationToken), context.CancellationToken);

        using var writer = new Utf8JsonWriter(context.Response.OutputStream);
        writer.WriteStartArray();

        await foreach (var item in data)
            item.Serialize(writer);

        writer.WriteEndArray();
    }
    /// <summary>
    /// Accepts PUT or POST and requires FeedPush; the body is turned into a upack stream by
    /// UpackUploadRequest before the feed stores it.
    /// </summary>
    private static async Task ProcessUploadRequestAsync(UPackFeed feed, AhHttpContext context, Security.WebApiContext apiContext, string url)
    {
        context.Request.EnsureMethod("PUT", "POST");

        apiContext.ValidatePrivileges(ProGetSecuredTask.FeedPush, feed.FeedId);

        context.Response.ContentType = "text/plain";

        // Overwrite permission is only read here; without it the feed is told to create only.
        var canOverwrite = apiContext.IsAuthorizedForTask(ProGetSecuredTask.FeedOverwriteContents, feed.FeedId);

        using var packageStream = await UpackUploadRequest.GetPackageStreamAsync(context);

        try
        {
            await feed.AddPackageAsync(packageStream, canOverwrite ? InstallPackageOptions.None : InstallPackageOptions.CreateOnly);
            // 201 is set only after the feed has accepted the package.
            context.Response.StatusCode = 201;
        }
        catch (InvalidPackageException ipe)
        {
            throw new HttpException(400, ipe.Message);
        }
        catch (PackageAlreadyExistsException)
        {
            // When the package already exists and overwriting was not allowed, anonymous callers
            // get 401 and signed-in callers get 403, both naming the required task.
            throw new HttpException(
                apiContext.IsAnonymous ? 401 : 403,
                $"The {ProGetSecuredTask.FeedOverwriteContents} task is required to perform this action."
            );
        }
    }
    /// <summary>
    /// Lists versions, or returns one version record, from local storage and connectors.
    /// </summary>
    private static async Task ProcessVersionsRequest(UPackFeed feed, AhHttpContext context, Security.WebApiContext apiContext)
    {
        context.Request.EnsureMethod("GET");

        context.Response.AppendHeader("Vary", "Accept-Encoding, Authorization");

        var groupName = ReadArgument(context, "group");
        var packageName = ReadArgument(context, "name");
        var version = ReadArgument(context, "version");

        context.Response.ContentType = "application/json";

        // With neither name nor group, an empty JSON array is written directly and nothing is
        // looked up.
        if (string.IsNullOrEmpty(packageName) && string.IsNullOrEmpty(groupName))
        {
            context.Response.Write("[]");
            return;
        }

        using var writer = new Utf8JsonWriter(context.Response.OutputStream);

        // Listing mode applies when there is no version, the group is "*" or there is no name:
        // every matching version, local ones first, then each connector in turn.
        if (string.IsNullOrEmpty(version) || groupName == "*" || string.IsNullOrEmpty(packageName))
        {
            // Holds the PUrls already written. The first source to report a version wins, so local
            // records hide connector duplicates and earlier connectors hide later ones.
            var versionsListing = new HashSet<PackageVersionId>();

            writer.WriteStartArray();

            await foreach (var item in feed.GetVersionsAsync(groupName, packageName, context.CancellationToken).Select(GetVersionData))
                if (versionsListing.Add(item.PUrl))
                    item.Serialize(writer);

            foreach (var source in feed.Connectors)
            {
                if (context.CancellationToken.IsCancellationRequested)
                    return;

                await foreach (var item in source.GetVersionsDataAsync(groupName, packageName, false, context.CancellationToken))
                    if (versionsListing.Add(item.PUrl))
                        (item with { IsLocal = false }).Serialize(writer);
            }

            writer.WriteEndArray();
            return;
        }

        // includeFileList is on only when the value equals "True" ignoring case; other values,
        // such as "1", leave it off.
        var includeFileList = string.Equals(ReadArgument(context, "includeFileList"), bool.TrueString, StringComparison.OrdinalIgnoreCase);

        // A single version is looked up locally first.
        var package = await feed.GetPackageAsync(new PackageVersionId(new PackageNameId(FeedType.Universal, packageName, groupName), version), false, context.CancellationToken);
        if (package is not null)
        {
            var data = GetVersionData(package) with { FileList = includeFileList ? (await GetFilesForVpackAsync(package)).ToList() : null };

            if (includeFileList)
                data = data with { FileList = (await GetFilesForVpackAsync(package)).ToList() };

            data.Serialize(writer);
        }
        else
        {
            // check connectors for package
            foreach (var source in feed.Connectors)
            {
                if (context.CancellationToken.IsCancellationRequested)
                    break;

                // Connectors are asked in order and the first one to return data is written,
                // marked as not local; if none does, the body is left empty.
                var remote = await source.GetVersionDataAsync(groupName, packageName, version, includeFileList, context.CancellationToken);
                if (remote is not null)
                {
                    (remote with { IsLocal = false }).Serialize(writer);
                    break;
                }
            }
        }

        // Lists the files inside a package for the file list. Any failure while listing gives an
        // empty list, so the version record is still returned when the archive cannot be read.
        async Task<IEnumerable<UPackFileData>> GetFilesForVpackAsync(IUniversalPackage package)
        {
            try
            {
                var fileInfos = await feed.ListFilesWithinPackageAsync(package.PUrl).ToListAsync(context.CancellationToken);
                return MungeFileData(fileInfos);
            }
            catch
            {
                return [];
            }
        }
    }

    /// <summary>
    /// Parses an upload into metadata arguments and one content source, then turns that content
    /// into a upack archive. The constructor is private; GetPackageStreamAsync is the only way in.
    /// </summary>
    private sealed class UpackUploadRequest
    {
        /// <summary>
        /// Compared against the first four bytes of the upload to choose the zip-based conversions.
        /// </summary>
        private static readonly byte[] PKZ_HEADER = new byte[] { 0x50, 0x4B, 0x03, 0x04 };

        /// <summary>
        /// Base64 package data from content-b64; this key is kept out of metadata.
        /// </summary>
        private string? contentB64;
        /// <summary>
        /// Download URL from content-url; this key is also added to metadata.
        /// </summary>
        private string? contentUrl;
        /// <summary>
        /// Set when the request body or an uploaded file is the content, or to an in-memory zip
        /// built from a vpack.
        /// </summary>
        private readonly Stream? content;
        /// <summary>
        /// Arguments that are merged into upack.json; keys are compared ignoring case.
        /// </summary>
        private readonly Dictionary<string, object> metadata = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Reads the query string first, then, by content type, a JSON body, a urlencoded form or a
        /// multipart form; for any other content type the raw body is the package.
        /// </summary>
        private UpackUploadRequest(AhHttpRequest request)
        {
            // Merges one set of arguments. The same key arriving twice, for example in both the
            // query and the form, gives 400.
            void addProperties(Dictionary<string, object> additionalProperties)
            {
                foreach (var (key, value) in additionalProperties)
                {
                    if (string.Equals(key, "content-b64", StringComparison.OrdinalIgnoreCase))
                    {
                        if (!string.IsNullOrEmpty(this.contentB64))
                            throw new HttpException(400, "Argument \"content-b64\" was specified multiple times.");

                        this.contentB64 = value.ToString();
                    }
                    else
                    {
                        if (string.Equals(key, "content-url", StringComparison.OrdinalIgnoreCase))
                        {
                            if (!string.IsNullOrEmpty(this.contentUrl))
                                throw new HttpException(400, "Argument \"content-url\" was specified multiple times.");

                            this.contentUrl = value.ToString();
                        }

                        if (this.metadata.Keys.Contains(key, StringComparer.OrdinalIgnoreCase))
                            throw new HttpException(400, $"Argument \"{key}\" was specified multiple times.");

                        // tags given as a string are split on commas, trimmed and de-duplicated
                        // ignoring case: "a, b,,A" becomes ["a", "b"]. Other values are stored as
                        // given.
                        this.metadata.Add(key, string.Equals(key, "tags", StringComparison.OrdinalIgnoreCase) && value is string tags
                            ? tags.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).Distinct(StringComparer.OrdinalIgnoreCase).ToArray()
                            : value);
                    }
                }

                // content-url and content-b64 together give 400; the check runs after each merge,
                // so a pair split between the query and the body is caught too.
                if (!string.IsNullOrEmpty(this.contentUrl) && !string.IsNullOrEmpty(this.contentB64))
                    throw new HttpException(400, "Arguments \"content-url\" and \"content-b64\" were both specified.");
            }

            // Flattens a NameValueCollection into a dictionary keyed ignoring case; a key with
            // several values gets the comma-joined string from the indexer.
            static Dictionary<string, object> ToDic(NameValueCollection col) => col.AllKeys.ToDictionary(k => k!, k => (object)col[k]!, StringComparer.OrdinalIgnoreCase);

            addProperties(ToDic(request.QueryString));

            if (request.ContentType?.Contains("application/json", StringComparison.OrdinalIgnoreCase) ?? false)
            {
                // The JSON body must be an object; its values are deserialized as JsonElement and
                // kept that way in metadata.
                var json = JsonSerializer.Deserialize<Dictionary<string, object>>(request.InputStream)
                    ?? throw new HttpException(400, "Request Content-Type is application/json, but the request body does not contain a valid JSON object.");

                // A body with name, version and contents is taken as a vpack: the whole object
                // becomes upack.json in a new zip that holds no files, and content-* arguments are
                // not allowed.
                if (json.ContainsKey("name") && json.ContainsKey("version") && json.ContainsKey("contents"))
                {
                    if (this.contentB64 != null || this.contentUrl != null)
                        throw new HttpException(400, "A content-* argument cannot be specified when uploading a .vpack.");

                    this.content = new MemoryStream();
                    // leaveOpen keeps the MemoryStream alive after disposing the archive writes it
                    // out; the stream is then rewound.
                    using (var zip = new ZipArchive(this.content, ZipArchiveMode.Create, true))
                    {
                        var entry = zip.CreateEntry("upack.json");
                        using var entryStream = entry.Open();
                        JsonSerializer.Serialize(entryStream, json, new JsonSerializerOptions { WriteIndented = true });
                    }

                    this.content.Position = 0;
                    return;
                }

                // Any other JSON object is treated as a set of arguments, just like a form.
                addProperties(json);
                return;
            }

            if (request.ContentType?.Contains("application/x-www-form-urlencoded", StringComparison.OrdinalIgnoreCase) ?? false)
            {
                addProperties(ToDic(request.Form));
                return;
            }

            // For multipart uploads the form fields are arguments and the first uploaded file, if
            // there is one, is the content; any further files are ignored.
            if (request.ContentType?.Contains("multipart/form-data", StringComparison.OrdinalIgnoreCase) ?? false)
            {
                addProperties(ToDic(request.Form));
                if (request.Files.Count > 0)
                {
                    if (this.metadata.ContainsKey("content-b64") || this.metadata.ContainsKey("content-url"))
                        throw new HttpException(400, "A content-* argument cannot be specified when uploading zip content.");

                    this.content = request.Files[0].InputStream;
                }
            }
            else
            {
                // With any other content type the raw body is the package, so content-* arguments
                // are rejected. The bufferless stream is read as the body arrives.
                if (!string.IsNullOrEmpty(this.contentUrl) || !string.IsNullOrEmpty(this.contentB64))
                    throw new HttpException(400, "A content-* argument cannot be specified when uploading zip content.");

                this.content = request.GetBufferlessInputStream();
            }
        }

        private async Task<Stream> GetContentAsync(CancellationToken cancellationToken)
        {
            // Sources are taken in order: base64 data, then the URL, then the stream. No source at
            // all gives 400.
            if (!string.IsNullOrEmpty(this.contentB64))
                return new MemoryStream(Convert.FromBase64String(this.contentB64), false);

            // The URL is fetched with the SDK's HTTP client, and the response stream is returned
            // to the caller.
            if (!string.IsNullOrEmpty(this.contentUrl))
                return await SDK.CreateHttpClient().GetStreamAsync(this.contentUrl, cancellationToken);

            return this.content ?? throw new HttpException(400, "No content available");
        }

        /// <summary>
        /// Reads the content and looks at its first bytes to pick a conversion. Zip input is tried
        /// as an existing upack, then as a NuGet package, then as a plain zip; input that the tgz
        /// check selects is converted from a tarball; anything else gives 400. Each conversion
        /// returns a stream rewound to the start.
        /// </summary>
        public static async Task<Stream> GetPackageStreamAsync(AhHttpContext context)
        {
            var request = new UpackUploadRequest(context.Request);
            var cancellationToken = context.CancellationToken;

            var input = await request.GetContentAsync(cancellationToken);
            // Detection reads a header and then rewinds, and zip reading needs to seek, so input
            // that cannot seek is first copied into a temporary stream and the original is
            // disposed.
            if (!input.CanSeek)
            {
                var temp = new Privobex.IO.TemporaryStream(context.Request.ContentLength);
                await input.CopyToAsync(temp, cancellationToken);
                input.Dispose();
                input = temp;
                input.Position = 0;
            }

            var header = new byte[4];
            if (input.Read(header, 0, 4) != 4)
                throw new HttpException(400, "Unable to read content; a Zip/Tgz file is expected.");

            input.Position = 0;

            // A plain zip is accepted only when name and version arguments were given, since it
            // has no manifest of its own.
            if (header.SequenceEqual(PKZ_HEADER))
            {
                var stream = TryUpack();
                if (stream != null)
                    return stream;

                stream = TryNuGet();
                if (stream != null)
                    return stream;

                if (!request.metadata.ContainsKey("name") || !request.metadata.ContainsKey("version"))
                    throw new HttpException(400, "The \"name\" and \"version\" arguments must be specified when creating packages from Zip/Tgz files.");

                stream = FromZip();
                if (stream != null)
                    return stream;
            }
            else if (header[0] == 0x1F && header[1] == 0x8B)
            {
                // These two leading bytes select the tgz conversion.
                var stream = FromTgz();
                if (stream != null)
                    return stream;
            }

            throw new HttpException(400, "Package data is not a valid upack, zip, or tgz file.");

            // Writes upack.json, indented, from the given manifest or else from the request
            // metadata.
            void WriteManifest(ZipArchive zip, Dictionary<string, object>? manifest = null)
            {
                var entry = zip.CreateEntry("upack.json");
                using var entryStream = entry.Open();
                JsonSerializer.Serialize(entryStream, manifest ?? request.metadata, new JsonSerializerOptions { WriteIndented = true });
            }

            // Returns null when there is no upack.json at the root, so other formats are tried; a
            // upack.json that deserializes to null gives 400. With no metadata arguments the input
            // is returned unchanged; otherwise it is copied to a temporary stream and upack.json
            // is rewritten with the arguments merged in.
            Stream? TryUpack()
            {
                using (var zip = new ZipArchive(input, ZipArchiveMode.Read, true))
                {
                    var entry = zip.GetEntry("upack.json");
                    if (entry == null)
                        return null;

                    using var manifestStream = entry.Open();
                    if (JsonSerializer.Deserialize(manifestStream, UPackJsonContext.Default.UPackManifest) is null)
                        throw new HttpException(400, "Package has an invalid upack.json.");
                }

                input.Position = 0;
                if (request.metadata.Count == 0)
                    return input;

                var output = Privobex.IO.TemporaryStream.Create(input.Length);
                input.CopyTo(output);
                input.Dispose();

                using (var zip = new ZipArchive(output, ZipArchiveMode.Update, true))
                {
                    var entry = zip.GetEntry("upack.json");
                    if (entry == null)
                        return null;

                    using var manifestStream = entry.Open();
                    var manifest = JsonSerializer.Deserialize<Dictionary<string, object>>(manifestStream);
                    foreach (var (key, value) in request.metadata)
                    {
                        // Argument keys are matched to existing manifest keys ignoring case, so
                        // the existing spelling is kept: an argument "Title" overwrites a manifest
                        // "title" instead of adding a second key.
                        var existingKey = manifest!.Keys.FirstOrDefault(k => string.Equals(k, key, StringComparison.OrdinalIgnoreCase), key);
                        manifest[existingKey] = value;
                    }

                    // The manifest is rewritten from the start and the entry is cut off at the end
                    // of the new JSON, so no bytes from a longer old manifest remain.
                    manifestStream.Position = 0;
                    JsonSerializer.Serialize(manifestStream, manifest ?? request.metadata, new JsonSerializerOptions { WriteIndented = true });
                    manifestStream.SetLength(manifestStream.Position);
                }

                output.Position = 0;
                return output;
            }

            // Returns null whenever the input cannot be read as a NuGet package, so the plain zip
            // path is tried next. Otherwise it builds a new upack: upack.json from the arguments
            // plus the NuGet id, version, title, icon URL and description, and the files copied
            // under package/ except NuGet's own metadata entries.
            Stream? TryNuGet()
            {
                NuGetPackageV2? nuget;
                try
                {
                    nuget = NuGetPackageV2.ReadFromNupkgFile(input);
                    if (nuget is null)
                        return null;
                }
                catch
                {
                    return null;
                }

                if (nuget.Version.OriginalString.Length - nuget.Version.OriginalString.Replace(".", "").Length >= 4)
                    throw new HttpException(400, "NuGet Package has a 4-part version (only 3-part versions can be imported).");

                // manifest is request.metadata itself, and TryAdd fills only keys the caller did
                // not pass, so explicit arguments override the package's values.
                var manifest = request.metadata;
                manifest.TryAdd("name", nuget.Id);
                manifest.TryAdd("version", nuget.Version);
                if (!string.IsNullOrEmpty(nuget.Title))
                    manifest.TryAdd("title", nuget.Title);
                if (!string.IsNullOrEmpty(nuget.GetPropertyValueOrDefault<string>("IconUrl")))
                    manifest.TryAdd("icon", nuget.GetPropertyValueOrDefault<string>("IconUrl"));
                if (!string.IsNullOrWhiteSpace(nuget.Description))
                    manifest.TryAdd("description", nuget.Description);
                // Summary is used only when no description is set, since TryAdd does not replace
                // an existing key.
                if (!string.IsNullOrWhiteSpace(nuget.Summary))
                    manifest.TryAdd("description", nuget.Summary);

                // The temporary stream's initial size is the input length.
                var output = Privobex.IO.TemporaryStream.Create(input.Length);
                using (var sourceZip = new ZipArchive(input, ZipArchiveMode.Read, true))
                using (var destZip = new ZipArchive(output, ZipArchiveMode.Create, true))
                {
                    WriteManifest(destZip, manifest);

                    foreach (var entry in sourceZip.Entries)
                    {
                        if (IsNuGetMetadataEntry(entry.FullName))
                            continue;

                        var destEntry = destZip.CreateEntry("package/" + entry.FullName);
                        destEntry.LastWriteTime = entry.LastWriteTime;
                        // Zero-length entries are created but not opened, so empty files and
                        // directory entries carry over as empty entries.
                        if (entry.Length > 0)
                        {
                            using var sourceStream = entry.Open();
                            using var destStream = destEntry.Open();
                            sourceStream.CopyTo(destStream);
                        }
                    }
                }

                input.Dispose();
                output.Position = 0;
                return output;
            }

            // Example: "MyLib.nuspec" matches but "content/x.nuspec" does not, because a nuspec
            // counts only at the root; the other matches are the content-types file, the
            // relationships file and anything under package/services/metadata/.
            static bool IsNuGetMetadataEntry(string entryName)
            {
                return (entryName.EndsWith(".nuspec", StringComparison.OrdinalIgnoreCase) && !entryName.Contains('/'))
                    || string.Equals(entryName, "[Content_Types].xml", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(entryName, "_rels/.rels", StringComparison.OrdinalIgnoreCase)
                    || entryName.StartsWith("package/services/metadata/", StringComparison.OrdinalIgnoreCase);
            }

            // Places every entry of a plain zip under package/ and writes upack.json from the
            // request metadata; the caller has already checked for name and version.
            Stream? FromZip()
            {
                using var sourceZip = new ZipArchive(input, ZipArchiveMode.Read, true);
                var output = Privobex.IO.TemporaryStream.Create(input.Length);
                using (var destZip = new ZipArchive(output, ZipArchiveMode.Create, true))
                {
                    WriteManifest(destZip);

                    foreach (var entry in sourceZip.Entries)
                    {
                        var destEntry = destZip.CreateEntry("package/" + entry.FullName);
                        destEntry.LastWriteTime = entry.LastWriteTime;
                        if (entry.Length > 0)
                        {
                            using var sourceStream = entry.Open();
                            using var destStream = destEntry.Open();
                            sourceStream.CopyTo(destStream);
                        }
                    }
                }

                input.Dispose();
                output.Position = 0;
                return output;
            }

            // Decompresses the input and reads its tar entries in order. Directories become
            // "package/<name>/" entries and files become "package/<name>" entries, each keeping
            // its modification time; upack.json comes from the request metadata.
            Stream? FromTgz()
            {
                using var gzip = new GZipStream(input, CompressionMode.Decompress, true);
                // IsStreamOwner false and leaveOpen true keep the input open until it is disposed
                // on purpose after the conversion.
                using var tarIn = new ICSharpCode.SharpZipLib.Tar.TarInputStream(gzip, PrivobexLib.UTF8Encoding) { IsStreamOwner = false };

                var output = Privobex.IO.TemporaryStream.Create(input.Length);
                using (var destZip = new ZipArchive(output, ZipArchiveMode.Create, true))
                {
                    WriteManifest(destZip);

                    var tarEntry = tarIn.GetNextEntry();
                    while (tarEntry != null)
                    {
                        if (tarEntry.IsDirectory)
                        {
                            var dirEntry = destZip.CreateEntry("package/" + tarEntry.Name.TrimEnd('/') + "/");
                            dirEntry.LastWriteTime = tarEntry.ModTime;
                        }
                        else
                        {
                            var fileEntry = destZip.CreateEntry("package/" + tarEntry.Name.TrimEnd('/'));
                            fileEntry.LastWriteTime = tarEntry.ModTime;
                            using var destStream = fileEntry.Open();
                            // Copies the current entry's bytes, stopping at the entry's size.
                            tarIn.CopyEntryContents(destStream);
                        }

                        tarEntry = tarIn.GetNextEntry();
                    }
                }

                // The input is disposed once the conversion is done; the returned stream is the
                // new archive, rewound to the start.
                input.Dispose();
                output.Position = 0;
                return output;
            }
        }
    }
}
