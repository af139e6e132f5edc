/*
 * Serves a Debian repository's Release, InRelease and Release.gpg files for a feed at
 * /dists/{feed}/{file}. A request is refused while the API is disabled, then authenticated with
 * basic auth and checked for download permission on the feed. GenerateReleaseIndexAsync builds the
 * release index from the feed's packages. It groups them by component and architecture and formats
 * each group's Packages index with DebianPackageIndexHandler. It then writes a hash line for each
 * index through PathMd5 and WriteListMember. Release gets the index as is; the other two need a
 * signing key and return it signed.
 */
using System.Security.Cryptography;
using Privobex.Diagnostics;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Debian;

[RegexUrl("/dists/", UrlSuffixPattern)]
public sealed class DebianReleaseIndexHandler : IHttpAsyncHandler
{
    internal const string UrlSuffixPattern = @"(?<1>[^/]+)/(?<2>Release|InRelease|Release\.gpg)";

    /// <summary>
    /// Group 1 is the feed name, which cannot contain '/', and group 2 is the file name. The suffix
    /// matches UrlSuffixPattern, so paths routed here by the attribute match.
    /// </summary>
    internal static readonly LazyRegex UrlRegex = new(@"^/dists/(?<1>[^/]+)/(?<2>Release|InRelease|Release\.gpg)$");

    public async Task ProcessRequestAsync(AhHttpContext context)
    {
        if (ProGetConfig.Service.DisableApiAndJobs)
        {
            context.Response.StatusCode = 503;
            context.Response.Write("API is currently disabled.");
            return;
        }

        var m = UrlRegex.Match(context.Request.Url.AbsolutePath);

        var feedName = m.Groups[1].Value;
        var fileName = m.Groups[2].Value;

        var request = WebApiContext.CreateFromBasicAuth(context);

        using var feed = DebianFeed.GetDebianFeed(feedName);

        context.Response.ContentType = "text/plain";

        // The status depends on what the caller may see. Callers allowed to view the feed get 403
        // for a Debian feed and 404 otherwise. Everyone else gets 401 with a Basic challenge so
        // clients can retry with credentials, and the message does not say whether the feed
        // exists.
        if ((feed == null) || (feed.FeedType != Feeds.FeedType.Debian) || !request.IsAuthorizedForTask(ProGetSecuredTask.Feed_DownloadPackages, feed.FeedId))
        {
            if (request.IsAuthorizedForTask(ProGetSecuredTask.Feed_View, feed?.FeedId))
            {
                if (feed?.FeedType == Feeds.FeedType.Debian)
                {
                    context.Response.StatusCode = 403;
                    context.Response.Write(request.UsernameForDownloadRecords + " does not have permission to download packages from this feed.");
                    return;
                }
                else
                {
                    context.Response.StatusCode = 404;
                    context.Response.Write("No such Debian feed.");
                    return;
                }
            }
            else
            {
                context.Response.Headers.Add("WWW-Authenticate", $"Basic realm=\"ProGet feed {feedName}\"");
                context.Response.StatusCode = 401;
                context.Response.Write(request.UsernameForDownloadRecords + $" does not have permission to download packages from this feed, or there is no Debian feed with the name '{feedName}'.");
                return;
            }
        }

        // The index is rebuilt on every request, before the signing key is checked.
        var releaseIndex = await GenerateReleaseIndexAsync(feed);

        if (fileName == "Release")
        {
            context.Response.OutputStream.Write(releaseIndex);
        }
        else if (feed.DebianFeedConfig.SecretKeys?.Length is not > 0)
        {
            context.Response.StatusCode = 400;
            context.Response.Write("This feed does not have a signing key associated with it.");
        }
        else if (fileName == "InRelease")
        {
            // InRelease and Release.gpg differ only in the flag passed to Sign.
            context.Response.OutputStream.Write(feed.Sign(releaseIndex, false));
        }
        else
        {
            context.Response.OutputStream.Write(feed.Sign(releaseIndex, true));
        }
    }

    public static async Task<byte[]> GenerateReleaseIndexAsync(DebianFeed feed)
    {
        var allPackages = await feed.GetAllPackagesAsync(null);

        var groups = allPackages.GroupBy(
            p => new { p.Component, p.Architecture }
        );

        // An empty feed still advertises "main" and "amd64". "all" is left out of Architectures,
        // but its groups still get index files; for example, main/amd64 plus main/all lists only
        // amd64 but hashes both Packages files.
        var components = groups.Select(g => g.Key.Component).DefaultIfEmpty("main").ToSortedSet();
        var architectures = groups.Select(g => g.Key.Architecture).Where(a => a != "all").DefaultIfEmpty("amd64").ToSortedSet();
        // Sorting by component then architecture keeps the hash lists in a stable order between
        // requests.
        var indexFiles = groups
            .OrderBy(g => g.Key.Component)
            .ThenBy(g => g.Key.Architecture)
            .Select(
                g => PathMd5(
                    $"{g.Key.Component}/binary-{g.Key.Architecture}/Packages",
                    DebianPackageIndexHandler.FormatPackageIndex(feed, g)
                )
            )
            .ToList();

        // DefaultIfEmpty() supplies a single null when no package has a date, so Max returns null
        // and no Date line is written.
        var latestPublishDate = allPackages.Select(p => p.PublishDate).Where(d => d != null).DefaultIfEmpty().Max();

        using var data = new MemoryStream();
        // LF line endings are forced regardless of platform, and leaveOpen keeps disposing the
        // writer from closing the stream.
        using var writer = new StreamWriter(data, PrivobexLib.UTF8Encoding, 4096, true)
        {
            NewLine = "\n"
        };

        if (latestPublishDate != null)
        {
            // Invariant culture keeps day and month names in English whatever the server locale.
            writer.WriteLine(latestPublishDate.Value.ToUniversalTime().ToString("'Date:' ddd, dd MMM yyyy HH:mm:ss 'UTC'", System.Globalization.DateTimeFormatInfo.InvariantInfo));
        }

        writer.Write("Components:");
        foreach (var component in components)
        {
            writer.Write(' ');
            writer.Write(component);
        }
        writer.WriteLine();

        writer.Write("Architectures:");
        foreach (var arch in architectures)
        {
            writer.Write(' ');
            writer.Write(arch);
        }
        writer.WriteLine();

        writer.Write("Suite: stable");
        writer.WriteLine();

        writer.Write("Codename: ");
        // The codename is the feed name, which matches the dists path segment used to request this
        // file.
        writer.WriteLine(feed.FeedName);

        if (!string.IsNullOrWhiteSpace(feed.Data.Feed_Description))
        {
            writer.Write("Description: ");
            // Newlines are replaced so the description stays on one field line.
            writer.WriteLine(feed.Data.Feed_Description.Replace('\n', ' '));
        }

        if (indexFiles.Count > 0)
        {
            WriteListMember(writer, "MD5Sum:", indexFiles.Select(h => h.Item1));
            WriteListMember(writer, "SHA1:", indexFiles.Select(h => h.Item2));
            WriteListMember(writer, "SHA256:", indexFiles.Select(h => h.Item3));
            WriteListMember(writer, "SHA512:", indexFiles.Select(h => h.Item4));
        }

        // Flushing is needed before ToArray because the writer buffers up to 4096 chars.
        writer.Flush();
        return data.ToArray();
    }

    internal static (string, string, string, string) PathMd5(string path, byte[] data)
    {
        // Example: a 1234-byte "main/binary-amd64/Packages" gives lines of the form "<hex hash>
        // 1234 main/binary-amd64/Packages".
        var suffix = $" {data.Length} {path}";

        using (HashAlgorithm md5 = HashFactory.GetMD5())
        using (HashAlgorithm sha1 = HashFactory.GetSHA1())
        using (HashAlgorithm sha256 = HashFactory.GetSHA256())
        using (HashAlgorithm sha512 = HashFactory.GetSHA512())
        {
            // Tuple order is MD5, SHA1, SHA256, SHA512, matching Item1–Item4 as read by
            // GenerateReleaseIndexAsync.
            return (
                new HexString(md5.ComputeHash(data)) + suffix,
                new HexString(sha1.ComputeHash(data)) + suffix,
                new HexString(sha256.ComputeHash(data)) + suffix,
                new HexString(sha512.ComputeHash(data)) + suffix
            );
        }
    }

    internal static void WriteListMember(TextWriter writer, string key, IEnumerable<string> files)
    {
        // The key goes on its own line and each entry follows on a line starting with a space, as
        // a continuation of that field.
        writer.WriteLine(key);
        foreach (var file in files)
        {
            writer.Write(' ');
            writer.WriteLine(file);
        }
    }
}
