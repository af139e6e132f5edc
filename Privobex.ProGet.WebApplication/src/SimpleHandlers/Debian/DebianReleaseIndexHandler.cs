/*
 * Serves the Release, InRelease and Release.gpg indexes of a Debian feed under /dists/{feed}/. The
 * handler resolves the feed, applies the access rules, builds the Release text with
 * GenerateReleaseIndexAsync, and returns it plain or signed. GenerateReleaseIndexAsync groups the
 * feed's packages by component and architecture. It formats each group's Packages file with
 * DebianPackageIndexHandler.FormatPackageIndex and hashes it through Generate. WriteFiles then
 * emits those hash lines as the checksum sections. The feed object is disposed in the finally
 * block on every path that reaches the try.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Debian;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.Debian;

[RegexUrl("/dists/", UrlSuffixPattern)]
public sealed class DebianReleaseIndexHandler : IHttpAsyncHandler
{
    /// <summary>
    /// "/dists/myfeed/InRelease" gives feed "myfeed" and index "InRelease". No other file name
    /// matches.
    /// </summary>
    internal const string UrlSuffixPattern = "(?<1>[^/]+)/(?<2>Release|InRelease|Release\\.gpg)";
    internal static readonly LazyRegex UrlRegex = new("^/dists/" + UrlSuffixPattern + "$");

    public async Task ProcessRequestAsync(AhHttpContext context)
    {
        if (ProGetConfig.Service.DisableApiAndJobs)
        {
            context.Response.StatusCode = 503;
            context.Response.Write("API is currently disabled.");
            return;
        }

        var match = UrlRegex.Match(context.Request.Url.AbsolutePath);
        string feedName = match.Groups[1].Value;
        string indexType = match.Groups[2].Value;

        var apiContext = WebApiContext.CreateFromBasicAuth(context);
        var feed = DebianFeed.GetDebianFeed(feedName);

        try
        {
            context.Response.ContentType = "text/plain";

            // Only Debian feeds with consume rights get an index. Everyone else gets 403
            // if they may view the feed, 404 if the feed is missing or of another type, and
            // otherwise a 401 challenge that does not reveal whether the feed exists.
            if (feed == null || feed.FeedType != FeedType.Debian || !apiContext.IsAuthorizedForTask(ProGetSecuredTask.CanConsume, feed.FeedId))
            {
                // When the feed is missing, a null feed id is passed, so only a caller who may
                // view feeds in general gets the 404 rather than the 401.
                if (apiContext.IsAuthorizedForTask(ProGetSecuredTask.FeedView, feed?.FeedId))
                {
                    if (feed != null && feed.FeedType == FeedType.Debian)
                    {
                        context.Response.StatusCode = 403;
                        context.Response.Write(apiContext.UsernameForDownloadRecords + " does not have permission to download packages from this feed.");
                    }
                    else
                    {
                        context.Response.StatusCode = 404;
                        context.Response.Write("No such Debian feed.");
                    }
                }
                else
                {
                    // The realm names the feed, so clients prompt for credentials for that
                    // specific feed.
                    context.Response.Headers.Add("WWW-Authenticate", "Basic realm=\"ProGet feed " + feedName + "\"");
                    context.Response.StatusCode = 401;
                    context.Response.Write(apiContext.UsernameForDownloadRecords + " does not have permission to download packages from this feed, or there is no Debian feed with the name '" + feedName + "'.");
                }

                return;
            }

            var feedDetails = await GenerateReleaseIndexAsync(feed);
            // The plain Release needs no signing key and is written as generated.
            if (indexType == "Release")
            {
                context.Response.OutputStream.Write(feedDetails);
                return;
            }

            // Both signed forms need a key, so a feed without one answers 400 to InRelease and
            // Release.gpg.
            if (feed.PublicKeys == null)
            {
                context.Response.StatusCode = 400;
                context.Response.Write("This feed does not have a signing key associated with it.");
                return;
            }

            if (indexType == "InRelease")
            {
                // In the Debian repository format, InRelease is the Release text with an inline
                // signature and Release.gpg is a detached signature. The boolean picks which form
                // is produced, with true for the detached one.
                context.Response.OutputStream.Write(feed.Sign(feedDetails, false));
            }
            else // .gpg
            {
                context.Response.OutputStream.Write(feed.Sign(feedDetails, true));
            }
        }
        finally
        {
            feed?.Dispose();
        }
    }

    public static async Task<byte[]> GenerateReleaseIndexAsync(DebianFeed feed)
    {
        var packages = await feed.GetAllPackagesAsync(null, null, true);

        // The group key is an anonymous type, so groups compare by both component and
        // architecture.
        var groups = from p in packages
                     group p by new { Component = p.Component, p.Architecture };

        // Sorted sets remove duplicates, so main/amd64 and main/i386 yield a single "main". An
        // empty feed still advertises "main" and "amd64". "all" is left off the Architectures
        // line, but its group still gets its own Packages entry below.
        var components = groups.Select(g => g.Key.Component).DefaultIfEmpty("main").ToSortedSet();
        var archs = groups.Select(g => g.Key.Architecture).Where(a => a != "all").DefaultIfEmpty("amd64").ToSortedSet();

        // Each group becomes a path such as "main/binary-amd64/Packages" with hashes of its
        // formatted index. The fixed ordering keeps the four checksum sections listing files in
        // the same order.
        var entries = groups.OrderBy(g => g.Key.Component)
            .ThenBy(g => g.Key.Architecture)
            .Select(g => Generate(g.Key.Component + "/binary-" + g.Key.Architecture + "/Packages", DebianPackageIndexHandler.FormatPackageIndex(feed, g)))
            .ToList();

        // Max over nullable dates returns null when there are no packages or no dates, in which
        // case the Date line is omitted.
        var date = packages.Select(p => p.PublishDate).Where(d => d.HasValue).Max();

        using var stream = new MemoryStream();
        // leaveOpen keeps the MemoryStream usable after the writer is disposed. ToArray is called
        // after this block so the writer has flushed.
        using (var writer = new StreamWriter(stream, PrivobexLib.UTF8Encoding, 4096, true))
        {
            // Lines end in "\n" on every platform.
            writer.NewLine = "\n";

            if (date.HasValue)
            {
                // The invariant culture keeps English day and month names, as in "Date: Tue, 05
                // Mar ... UTC".
                writer.WriteLine(date.Value.ToUniversalTime().ToString("'Date:' ddd, dd MMM yyyy HH:mm:ss 'UTC'", CultureInfo.InvariantCulture));
            }

            writer.Write("Components:");
            foreach (string line in components)
            {
                writer.Write(' ');
                writer.Write(line);
            }

            writer.WriteLine();
            writer.Write("Architectures:");
            foreach (string arch in archs)
            {
                writer.Write(' ');
                writer.Write(arch);
            }

            writer.WriteLine();
            writer.Write("Suite: stable");

            writer.WriteLine();
            writer.Write("Codename: ");
            writer.WriteLine(feed.FeedName);

            if (!string.IsNullOrWhiteSpace(feed.FeedDescription))
            {
                writer.Write("Description: ");
                // A raw newline would start a new field in the Release file, so newlines are
                // flattened to spaces.
                writer.WriteLine(feed.FeedDescription.Replace('\n', ' '));
            }

            // A feed with no packages gets no checksum sections.
            if (entries.Count > 0)
            {
                WriteFiles(writer, "MD5Sum:", entries.Select(h => h.Md5));
                WriteFiles(writer, "SHA1:", entries.Select(h => h.Sha1));
                WriteFiles(writer, "SHA256:", entries.Select(h => h.Sha256));
                WriteFiles(writer, "SHA512:", entries.Select(h => h.Sha512));
            }
        }

        return stream.ToArray();
    }

    internal static (string Md5, string Sha1, string Sha256, string Sha512) Generate(string path, byte[] data)
    {
        // Each entry reads "<hex hash> <size> <path>". A 1234-byte index gives "<md5> 1234
        // main/binary-amd64/Packages".
        var suffix = $" {data.LongLength} {path}";
        using var md5 = HashFactory.GetMD5();
        using var sha1 = HashFactory.GetSHA1();
        using var sha256 = HashFactory.GetSHA256();
        using var sha512 = HashFactory.GetSHA512();
        return (new HexString(md5.ComputeHash(data)) + suffix, new HexString(sha1.ComputeHash(data)) + suffix, new HexString(sha256.ComputeHash(data)) + suffix, new HexString(sha512.ComputeHash(data)) + suffix);
    }

    /// <summary>
    /// The key line is followed by entries indented one space, which marks them as continuation
    /// lines of that field.
    /// </summary>
    internal static void WriteFiles(TextWriter writer, string key, IEnumerable<string> files)
    {
        writer.WriteLine(key);
        foreach (var line in files)
        {
            writer.Write(' ');
            writer.WriteLine(line);
        }
    }
}
