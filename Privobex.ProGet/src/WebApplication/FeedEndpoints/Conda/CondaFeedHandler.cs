/*
 * Serves a Conda channel over HTTP for one feed and accepts package uploads. Every request first
 * needs view rights. POST and PUT stream the request body into the feed as a new package. Other
 * methods are matched against four path patterns in order: icon, per-platform repodata, channel
 * data and package download; anything else gets 404. Repodata and channel data responses are
 * skipped when the feed's last update date lets caching apply, and are sent as plain or
 * bzip2-compressed JSON. WriteChannelData builds the channel data document from the feed's package
 * info.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.Extensibility.FileSystems;
using Privobex.IO;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Conda;
using Privobex.ProGet.Feeds.Pypi;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using SharpCompress.Compressors.BZip2;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Conda;

internal sealed partial class CondaFeedHandler : FeedHandler<CondaFeed>
{
    /// <summary>
    /// The one shared instance; the private constructor blocks any other construction.
    /// </summary>
    public static readonly CondaFeedHandler Instance = new();

    private CondaFeedHandler()
    {
    }

    /*
     * Summary of Endpoints (all relative to the feed's base URL)
     *
     * Get index and registration information:
     * GET /channeldata.json
     * GET /channeldata.json.bz2
     *
     * Download package file(s):
     * GET /{platform}/{packageId}-{version}-{build}.{extension}
     *
     * Get repository contents:
     * GET /{platform}/repodata.json
     * GET /{platform}/repodata.json.bz2
     *
     * Upload package file (ProGet specific):
     * PUT /
     * POST /
     */

    public override async Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, CondaFeed feed, string relativeUrl)
    {
        // This runs before method dispatch, so an upload needs both view and add rights.
        apiContext.ValidatePrivileges(ProGetSecuredTask.ArtifactsView, feed.FeedId);

        switch (context.Request.HttpMethod)
        {
            case "POST" or "PUT":
                apiContext.ValidatePrivileges(ProGetSecuredTask.ArtifactsAdd, feed.FeedId);

                try
                {
                    // Overwrite is passed only to callers with the admin override right. For
                    // anyone else an existing package raises PackageAlreadyExistsException, which
                    // becomes 401 for anonymous callers and 403 for signed-in ones.
                    await feed.AddPackageAsync(
                        context.Request.GetBufferlessInputStream(),
                        apiContext.IsAuthorizedForTask(ProGetSecuredTask.ArtifactsAdminOverride) ? InstallPackageOptions.Overwrite : InstallPackageOptions.None
                    );
                }
                catch (PackageAlreadyExistsException ex)
                {
                    throw new HttpException(
                        apiContext.IsAnonymous ? 401 : 403,
                        ex.Message
                    );
                }
                break;
            default:
                // The order of these checks matters. IconUrlRegex needs exactly 32 lowercase hex
                // characters, so a path such as icons/abc.png falls through to the later patterns
                // and ends in 404.
                if (IconUrlRegex().IsMatch(relativeUrl))
                {
                    context.Request.EnsureMethod("GET", "HEAD");

                    // relativeUrl goes straight to the feed file system as a path; the regex above
                    // limits it to icons/<hex>.png.
                    var fsi = await feed.FileSystem.GetInfoAsync(relativeUrl);
                    if (fsi == null)
                    {
                        context.Response.StatusCode = 404;
                    }
                    else if (!fsi.LastModifyTime.HasValue || !context.EnableCaching(fsi.LastModifyTime.Value.LocalDateTime))
                    {
                        using var content = await feed.FileSystem.OpenReadAsync(relativeUrl, FileAccessHints.Sequential);
                        // A null stream is also reported as 404. The break leaves the switch
                        // before any header or body is written.
                        if (content is null)
                        {
                            context.Response.StatusCode = 404;
                            break;
                        }

                        context.Response.ContentType = MimeMapping.GetMimeMapping(relativeUrl);
                        await content.CopyToAsync(context.Response.OutputStream);
                    }
                }
                else if (RepoDataRegex().Match(relativeUrl) is { Success: true } repoDataMatch)
                {
                    context.Request.EnsureMethod("GET", "HEAD");

                    // The last update date includes connectors, so a change in a connected source
                    // also invalidates cached repodata.
                    var lastUpdateDate = await feed.GetLastUpdateDateWithConnectorsAsync(context.CancellationToken);
                    if (lastUpdateDate.HasValue && context.EnableCaching(lastUpdateDate.Value.ToLocalTime()))
                        break;

                    // Group 1 is the platform segment, for example "linux-64" from
                    // "linux-64/repodata.json.bz2". It is passed as the fullTextSearch argument.
                    var fullTextSearch = repoDataMatch.Groups[1].Value;

                    if (relativeUrl.EndsWith(".bz2"))
                    {
                        context.Response.ContentType = "application/x-tar";

                        // The bzip2 stream wraps the response output with leaveOpen false.
                        // Disposing the BufferedStream at the end of this block flushes and closes
                        // the compressor, and with it the response stream. The buffer batches
                        // small writes before compression.
                        using var bzip2 = new BufferedStream(BZip2Stream.Create(context.Response.OutputStream, SharpCompress.Compressors.CompressionMode.Compress, decompressConcatenated: false, leaveOpen: false));
                        await feed.WriteRepoDataAsync(fullTextSearch, bzip2, context.CancellationToken);
                    }
                    else
                    {
                        context.Response.ContentType = "application/json";

                        // Without .bz2, the context supplies the output stream, with whatever
                        // response compression it picks.
                        using var json = context.GetOutputStreamWithCompression();
                        await feed.WriteRepoDataAsync(fullTextSearch, json, context.CancellationToken);
                    }
                }
                else if (ChannelDataRegex().IsMatch(relativeUrl))
                {
                    context.Request.EnsureMethod("GET", "HEAD");

                    var lastUpdateDate = await feed.GetLastUpdateDateWithConnectorsAsync(context.CancellationToken);
                    if (lastUpdateDate.HasValue && context.EnableCaching(lastUpdateDate.Value.ToLocalTime()))
                        break;

                    // The channel data is fetched before the encoding is chosen, so both branches
                    // write the same package list.
                    var packageInfos = await feed.GetChannelDataAsync(context.CancellationToken);

                    if (relativeUrl.EndsWith(".bz2"))
                    {
                        context.Response.ContentType = "application/x-tar";

                        using var bzip2 = new BufferedStream(BZip2Stream.Create(context.Response.OutputStream, SharpCompress.Compressors.CompressionMode.Compress, decompressConcatenated: false, leaveOpen: false));
                        WriteChannelData(bzip2, packageInfos);
                    }
                    else
                    {
                        context.Response.ContentType = "application/json";

                        using var json = context.GetOutputStreamWithCompression();
                        WriteChannelData(json, packageInfos);
                    }
                }
                else if (PackageDownloadRegex().Match(relativeUrl) is { Success: true } match)
                {
                    context.Request.EnsureMethod("GET", "HEAD");

                    // Worked example: "linux-64/scikit-learn-1.4.0-py311_0.conda" gives subdir
                    // "linux-64" and packageFile "scikit-learn-1.4.0-py311_0". The split runs from
                    // the right: build is "py311_0", version is "1.4.0" and packageId is
                    // "scikit-learn". This way dashes inside the package id survive.
                    var subdir = Uri.UnescapeDataString(match.Groups[1].Value);
                    var packageFile = Uri.UnescapeDataString(match.Groups[2].Value);
                    var dashBuildIndex = packageFile.LastIndexOf('-');
                    var build = packageFile[(dashBuildIndex + 1)..];
                    var dashVersionIndex = packageFile.LastIndexOf('-', dashBuildIndex - 1);
                    // The version is normalized through PypiVersion so that the package URL built
                    // from it uses the same form as stored packages.
                    var version = PypiVersion.Parse(packageFile[(dashVersionIndex + 1)..dashBuildIndex]).ToNormalizedUniqueString();
                    var packageId = packageFile[..dashVersionIndex];
                    // Format comes from the extension the pattern allowed: .tar.bz2 maps to
                    // TarBz2, and anything else (.conda) maps to Conda.
                    var format = relativeUrl.EndsWith(".tar.bz2") ? CondaArchiveFormat.TarBz2 : CondaArchiveFormat.Conda;

                    var file = await feed.GetPackageAsync(CondaFeed.CreatePUrl(packageId, version, build, subdir, format));
                    if (file == null)
                    {
                        throw new HttpException(404, $"Package {relativeUrl} not found.");
                    }

                    // The download name is rebuilt from stored metadata rather than echoing the
                    // request path.
                    var downloadName = $"{file.Name}-{file.Version}-{file.Manifest.Build}{file.Manifest.Extension}";

                    var fileStream = await feed.DownloadPackageAsync(file, apiContext, OpenPackageOptions.Default, context.CancellationToken);
                    if (fileStream == null)
                    {
                        throw new HttpException(404, $"Package file {file.Manifest.Subdir}/{downloadName} was not found in storage.");
                    }

                    using (fileStream)
                    {
                        // The stream is wrapped in a PositionStream with the recorded file size.
                        // The content type follows the stored archive format, not the requested
                        // extension.
                        await context.Response.TransmitStreamAsync(
                            new PositionStream(fileStream, file.Size!.Value),
                            downloadName,
                            file.Manifest.Format == CondaArchiveFormat.TarBz2 ? "application/x-tar" : "binary/octet-stream"
                        );
                    }
                }
                else
                {
                    throw new HttpException(404, "Endpoint not available.");
                }
                break;
        }
    }

    /// <summary>
    /// Writes a channeldata_version 1 object. Its "packages" object is keyed by package name,
    /// followed by a top-level "subdirs" array holding the sorted union of every package's subdirs.
    /// Disposing the Utf8JsonWriter at the end flushes its buffered output into the stream.
    /// </summary>
    private static void WriteChannelData(Stream output, IEnumerable<CondaChannelPackageInfo> packages)
    {
        // Platforms are collected during the package loop because the top-level subdirs list is
        // written after all packages. The HashSet removes duplicates across packages.
        var platforms = new HashSet<string>();
        using var json = new Utf8JsonWriter(output);
        json.WriteStartObject();

        json.WriteNumber("channeldata_version", 1);
        json.WriteStartObject("packages");
        foreach (var package in packages)
        {
            platforms.UnionWith(package.Subdirs);

            json.WriteStartObject(package.Name);
            json.WriteBoolean("activate.d", package.ActivateD);
            json.WriteBoolean("binary_prefix", package.BinaryPrefix);
            json.WriteBoolean("deactivate.d", package.DeactivateD);
            json.WriteString("description", package.Description);
            json.WritePropertyName("dev_url");
            // dev_url takes one of three shapes: null when there are no URLs, a bare string for
            // exactly one, and an array for two or more.
            switch (package.DevUrl.Length)
            {
                case 0:
                    json.WriteNullValue();
                    break;
                case 1:
                    json.WriteStringValue(package.DevUrl[0]);
                    break;
                default:
                    json.WriteStartArray();
                    foreach (var devUrl in package.DevUrl)
                        json.WriteStringValue(devUrl);
                    json.WriteEndArray();
                    break;
            }
            json.WriteString("doc_source_url", package.DocSourceUrl);
            json.WriteString("doc_url", package.DocUrl);
            json.WriteString("home", package.Home);
            json.WritePropertyName("icon_hash");
            // Both icon fields are null together when there is no icon hash. Otherwise icon_hash
            // reads "md5:<hex>:<length>" and icon_url is "icons/<hex>.png", the path form that the
            // first routing branch serves.
            if (package.IconHash != null)
                json.WriteStringValue($"md5:{package.IconHash.FormatHex()}:{package.IconLength}");
            else
                json.WriteNullValue();
            json.WritePropertyName("icon_url");
            if (package.IconHash != null)
                json.WriteStringValue($"icons/{package.IconHash.FormatHex()}.png");
            else
                json.WriteNullValue();
            json.WriteNull("identifiers");
            json.WriteNull("keywords");
            json.WriteString("license", package.License);
            json.WriteBoolean("post_link", package.PostLink);
            json.WriteBoolean("pre_link", package.PreLink);
            json.WriteBoolean("pre_unlink", package.PreUnlink);
            json.WriteNull("recipe_origin");
            // run_exports is always written as an object, empty when the package has none. Each
            // key maps to an object whose keys map to arrays of strings.
            json.WriteStartObject("run_exports");
            if (package.RunExports != null)
            {
                foreach (var kvp1 in package.RunExports)
                {
                    json.WriteStartObject(kvp1.Key);
                    foreach (var kvp2 in kvp1.Value)
                    {
                        json.WriteStartArray(kvp2.Key);
                        foreach (var value in kvp2.Value)
                            json.WriteStringValue(value);
                        json.WriteEndArray();
                    }
                    json.WriteEndObject();
                }
            }
            json.WriteEndObject();
            json.WriteString("source_git_url", package.SourceGitUrl);
            json.WriteString("source_url", package.SourceUrl);
            json.WriteStartArray("subdirs");
            // Each package's subdirs are sorted with the default string ordering, so the output
            // does not depend on set order.
            foreach (var subdir in package.Subdirs.Order())
                json.WriteStringValue(subdir);
            json.WriteEndArray();
            json.WriteString("summary", package.Summary);
            json.WriteNull("tags");
            json.WriteBoolean("text_prefix", package.TextPrefix);
            json.WriteNumber("timestamp", package.Timestamp);
            json.WriteString("version", package.Version.ToString());

            json.WriteEndObject();
        }
        json.WriteEndObject();


        json.WriteStartArray("subdirs");
        foreach (var subdir in platforms.Order())
            json.WriteStringValue(subdir);
        json.WriteEndArray();

        json.WriteEndObject();
    }

    /// <summary>
    /// Only this exact path shape is served from the file system.
    /// </summary>
    [GeneratedRegex("^icons/[0-9a-f]{32}\\.png$")]
    private static partial Regex IconUrlRegex();
    /// <summary>
    /// Group 1 is the single path segment before the slash. ExplicitCapture keeps the optional
    /// ".bz2" group from being captured.
    /// </summary>
    [GeneratedRegex("^(?<1>[^/]+)/repodata\\.json(\\.bz2)?$", RegexOptions.ExplicitCapture)]
    private static partial Regex RepoDataRegex();
    [GeneratedRegex("^channeldata\\.json(\\.bz2)?$")]
    private static partial Regex ChannelDataRegex();
    /// <summary>
    /// Group 1 is the subdir and group 2 the file name without its .tar.bz2 or .conda extension;
    /// neither may contain a slash.
    /// </summary>
    [GeneratedRegex("^(?<1>[^/]+)/(?<2>[^/]+)\\.(tar\\.bz2|conda)$", RegexOptions.ExplicitCapture)]
    private static partial Regex PackageDownloadRegex();
}
