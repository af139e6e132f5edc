/*
 * Serves one Conda feed over HTTP. Every request first needs view privilege. POST and PUT become
 * package uploads; other requests are routed by matching the relative URL against the generated
 * regexes: icon PNGs, per-subdir repodata, channeldata, then package archives, with anything else
 * answered by 404. Repodata and channeldata first pass a last-modified check that can end the
 * request early, then go out either bzip2-compressed when the URL ends in ".bz2" or as plain JSON
 * through the context's compressed output. WriteChannelData builds the channeldata JSON from the
 * feed's package summaries.
 */
using System.Text.Json;
using System.Text.RegularExpressions;
using Privobex.Diagnostics;
using Privobex.Extensibility.FileSystems;
using Privobex.IO;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Conda;
using Privobex.ProGet.Feeds.VirtualPaths;
using Privobex.ProGet.FilesInternal;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Handlers;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Conda;

internal sealed partial class CondaFeedHandler : FeedHandler<CondaFeed>
{
    public static readonly CondaFeedHandler Instance = new();

    /// <summary>
    /// Private, so the static Instance is the only handler created here.
    /// </summary>
    private CondaFeedHandler()
    {
    }

    public override async Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, CondaFeed feed, string relativeUrl)
    {
        apiContext.ValidatePrivileges(ProGetSecuredTask.ViewPackages, feed.FeedId);

        // Uploads are chosen by method alone, before any URL matching, so a POST or PUT to any
        // relative URL is treated as a package push and also needs push privilege.
        if (context.Request.HttpMethod is "POST" or "PUT")
        {
            apiContext.ValidatePrivileges(ProGetSecuredTask.PushPackages, feed.FeedId);
            try
            {
                // The body is read unbuffered. Callers without OverwritePackageUnreviewed get
                // QueueForReview; authorized callers pass 0, no options.
                await feed.AddPackageAsync(
                    context.Request.GetBufferlessInputStream(),
                    apiContext.IsAuthorizedForTask(ProGetSecuredTask.OverwritePackageUnreviewed) ? 0 : InstallPackageOptions.QueueForReview,
                    null,
                    inferPackageName: true
                );
            }
            catch (PackageAlreadyExistsException ex)
            {
                // An existing package becomes 401 for anonymous callers and 403 for signed-in
                // ones, carrying the exception's message.
                throw new HttpException(apiContext.IsAnonymous ? 401 : 403, ex.Message);
            }
        }
        else if (IconUrlRegex().IsMatch(relativeUrl))
        {
            context.Request.EnsureMethod("GET", "HEAD");
            var info = await feed.FileSystem.GetInfoAsync(relativeUrl);
            if (info == null)
            {
                context.Response.StatusCode = 404;
                return;
            }

            // When EnableCaching returns true, the handler stops without writing a body; the file
            // time is compared as local time.
            if (info.LastModifyTime != null && context.EnableCaching(info.LastModifyTime.Value.LocalDateTime))
                return;

            // The open can still yield null after GetInfoAsync found the file, so the 404 check is
            // repeated.
            using var stream = await feed.FileSystem.OpenReadAsync(relativeUrl, FileAccessHints.SequentialScan);
            if (stream == null)
            {
                context.Response.StatusCode = 404;
                return;
            }

            context.Response.ContentType = MimeMapping.GetMimeMapping(relativeUrl);
            await stream.CopyToAsync(context.Response.OutputStream);
        }
        else if (RepoDataRegex().Match(relativeUrl) is { Success: true } m)
        {
            context.Request.EnsureMethod("GET", "HEAD");
            // The date includes connectors, so cached repodata is revalidated when connector data
            // changes as well as local packages.
            var lastModified = await feed.GetLastUpdateDateWithConnectorsAsync(context.CancellationToken);
            if (lastModified != null && context.EnableCaching(lastModified.Value.ToLocalTime()))
                return;

            // Group 1 is the subdir, e.g. "linux-64/repodata.json.bz2" gives "linux-64"; unlike
            // the download branch it is not unescaped.
            var subdir = m.Groups[1].Value;

            if (relativeUrl.EndsWith(".bz2"))
            {
                context.Response.ContentType = "application/x-tar";
                // Disposing the outer BufferedStream at scope end flushes it and disposes the
                // bzip2 stream, which completes the compressed output.
                using var output = new BufferedStream(new SharpCompress.Compressors.BZip2.BZip2Stream(context.Response.OutputStream, SharpCompress.Compressors.CompressionMode.Compress, false));
                await feed.WriteRepoDataAsync(subdir, output, context.CancellationToken);
            }
            else
            {
                context.Response.ContentType = "application/json";
                using var output = context.GetOutputStreamWithCompression();
                await feed.WriteRepoDataAsync(subdir, output, context.CancellationToken);
            }
        }
        else if (ChannelDataRegex().IsMatch(relativeUrl))
        {
            context.Request.EnsureMethod("GET", "HEAD");
            var lastModified = await feed.GetLastUpdateDateWithConnectorsAsync(context.CancellationToken);
            if (lastModified != null && context.EnableCaching(lastModified.Value.ToLocalTime()))
                return;

            // All channel packages are loaded before any JSON is written.
            var channelPackages = await feed.GetChannelDataAsync(context.CancellationToken);

            if (relativeUrl.EndsWith(".bz2"))
            {
                context.Response.ContentType = "application/x-tar";
                using var output = new BufferedStream(new SharpCompress.Compressors.BZip2.BZip2Stream(context.Response.OutputStream, SharpCompress.Compressors.CompressionMode.Compress, false));
                WriteChannelData(output, channelPackages);
            }
            else
            {
                context.Response.ContentType = "application/json";
                using var output = context.GetOutputStreamWithCompression();
                WriteChannelData(output, channelPackages);
            }
        }
        else if (PackageDownloadRegex().Match(relativeUrl) is { Success: true } p)
        {
            context.Request.EnsureMethod("GET", "HEAD");
            // Both captures are percent-decoded before the filename is split.
            var subdir = Uri.UnescapeDataString(p.Groups[1].Value);
            var filename = Uri.UnescapeDataString(p.Groups[2].Value);

            // The filename is split on its last two hyphens, so only the name may contain hyphens:
            // "scikit-learn-1.4.0-py_0" gives build "py_0", version "1.4.0" and name
            // "scikit-learn". The regex already stripped ".tar.bz2" or ".conda".
            var build = filename[(filename.LastIndexOf('-') + 1)..];
            var vIndex = filename.LastIndexOf('-', filename.LastIndexOf('-') - 1);
            var version = filename[(vIndex + 1)..filename.LastIndexOf('-')];
            var name = filename[..vIndex];

            // Only the URL's extension decides the archive format that is part of the package URL
            // looked up.
            var format = relativeUrl.EndsWith(".tar.bz2") ? CondaArchiveFormat.TarBz2 : CondaArchiveFormat.Conda;

            var package = await feed.GetPackageAsync(CondaFeed.CreatePUrl(name, version, build, subdir, format), true) 
                ?? throw new HttpException(404, $"Package {relativeUrl} not found.");

            // The download filename is rebuilt from the stored package, not taken from the
            // request.
            var filepath = $"{package.Name}-{package.Version}-{package.Manifest.Build}{package.Manifest.Extension}";
            using var stream = await feed.DownloadPackageAsync(package, apiContext, cancellationToken: context.CancellationToken) 
                ?? throw new HttpException(404, $"Package file {package.Manifest.Subdir}/{filepath} was not found in storage.");

            // The stream is wrapped with the package's recorded size; ".tar.bz2" archives are sent
            // as "application/x-tar", ".conda" ones as "binary/octet-stream".
            await context.Response.TransmitStreamAsync(
                new PositionStream(stream, package.Size!.Value),
                filepath,
                package.Manifest.Format == CondaArchiveFormat.TarBz2 ? "application/x-tar" : "binary/octet-stream"
            );
        }
        else
        {
            throw new HttpException(404, "Endpoint not available.");
        }
    }

    /// <summary>
    /// Writes one object: "channeldata_version" 1, a "packages" object keyed by package name, and a
    /// sorted top-level "subdirs" list. The writer is disposed, and so flushed, at the end of the
    /// using block; the stream itself is left to the caller.
    /// </summary>
    private static void WriteChannelData(Stream output, IEnumerable<CondaChannelPackageInfo> packages)
    {
        // Collects every package's subdirs while writing, because the top-level list can only be
        // written after the packages object closes.
        HashSet<string> subdirs = [];

        using (var json = new Utf8JsonWriter(output))
        {
            json.WriteStartObject();
            json.WriteNumber("channeldata_version", 1);
            json.WriteStartObject("packages");

            foreach (var p in packages)
            {
                subdirs.UnionWith(p.Subdirs);

                json.WriteStartObject(p.Name);
                json.WriteBoolean("activate.d", p.ActivateD);
                json.WriteBoolean("binary_prefix", p.BinaryPrefix);
                json.WriteBoolean("deactivate.d", p.DeactivateD);
                json.WriteString("description", p.Description);
                json.WritePropertyName("dev_url");
                // dev_url takes three shapes: null for none, a bare string for one URL, and an
                // array for two or more.
                switch (p.DevUrl.Length)
                {
                    case 0:
                        json.WriteNullValue();
                        break;
                    case 1:
                        json.WriteStringValue(p.DevUrl[0]);
                        break;
                    default:
                        json.WriteStartArray();
                        foreach (var url in p.DevUrl)
                            json.WriteStringValue(url);
                        json.WriteEndArray();
                        break;
                }
                json.WriteString("doc_source_url", p.DocSourceUrl);
                json.WriteString("doc_url", p.DocUrl);
                json.WriteString("home", p.Home);
                json.WritePropertyName("icon_hash");
                // icon_hash is "md5:<hex>:<length>"; icon_url is the relative "icons/<hex>.png",
                // the form the icon branch matches when the hex is 32 lowercase digits. Both are
                // null when there is no hash.
                if (p.IconHash != null)
                    json.WriteStringValue($"md5:{AH.FormatHex(p.IconHash, false)}:{p.IconLength}");
                else
                    json.WriteNullValue();
                json.WritePropertyName("icon_url");
                if (p.IconHash != null)
                    json.WriteStringValue($"icons/{AH.FormatHex(p.IconHash, false)}.png");
                else
                    json.WriteNullValue();

                // not implemented
                json.WriteNull("identifiers");
                json.WriteNull("keywords");

                json.WriteString("license", p.License);
                json.WriteBoolean("post_link", p.PostLink);
                json.WriteBoolean("pre_link", p.PreLink);
                json.WriteBoolean("pre_unlink", p.PreUnlink);

                // not implemented
                json.WriteNull("recipe_origin");

                // run_exports is always written as an object, empty when RunExports is null; each
                // key holds an object whose entries are string arrays.
                json.WriteStartObject("run_exports");
                if (p.RunExports != null)
                {
                    foreach (var (k, v) in p.RunExports)
                    {
                        json.WriteStartObject(k);
                        foreach (var (ck, cv) in v)
                        {
                            json.WriteStartArray(ck);
                            foreach (var value in cv)
                                json.WriteStringValue(value);
                            json.WriteEndArray();
                        }
                        json.WriteEndObject();
                    }
                }
                json.WriteEndObject();


                json.WriteString("source_git_url", p.SourceGitUrl);
                json.WriteString("source_url", p.SourceUrl);
                json.WriteStartArray("subdirs");
                // Subdirs are sorted so the output does not depend on set order.
                foreach (var subdir in p.Subdirs.Order())
                    json.WriteStringValue(subdir);
                json.WriteEndArray();
                json.WriteString("summary", p.Summary);
                json.WriteNull("tags");
                json.WriteBoolean("text_prefix", p.TextPrefix);
                json.WriteNumber("timestamp", p.Timestamp);
                json.WriteString("version", p.Version);
                json.WriteEndObject();
            }
            // Closes "packages"; the collected subdirs follow as a sorted, de-duplicated array.
            json.WriteEndObject();
            json.WriteStartArray("subdirs");
            foreach (var subdir in subdirs.Order())
                json.WriteStringValue(subdir);
            json.WriteEndArray();
            json.WriteEndObject();
        }
    }

    [GeneratedRegex("^icons/[0-9a-f]{32}\\.png$")]
    private static partial Regex IconUrlRegex();

    /// <summary>
    /// With ExplicitCapture only the named group 1, the subdir, is captured; the optional ".bz2"
    /// group is not.
    /// </summary>
    [GeneratedRegex("^(?<1>[^/]+)/repodata\\.json(\\.bz2)?$", RegexOptions.ExplicitCapture)]
    private static partial Regex RepoDataRegex();

    [GeneratedRegex("^channeldata\\.json(\\.bz2)?$")]
    private static partial Regex ChannelDataRegex();

    /// <summary>
    /// Group 1 is the subdir and group 2 the filename without extension; backtracking leaves
    /// ".tar.bz2" or ".conda" out of group 2.
    /// </summary>
    [GeneratedRegex("^(?<1>[^/]+)/(?<2>[^/]+)\\.(tar\\.bz2|conda)$", RegexOptions.ExplicitCapture)]
    private static partial Regex PackageDownloadRegex();
}
