/*
 * Serves one feed as an RPM repository over HTTP: GET and HEAD requests are routed by relative URL
 * to a generated repomd.xml, to stored repodata files or to package downloads, while PUT and POST
 * upload a package. Every route first checks a secured task through ValidateTask, which turns a
 * refusal into a 401 or 403. repomd.xml is rebuilt on each request from the records returned by
 * EnsureIndexAsync, and its location hrefs point back under repodata/, where WriteRepoData streams
 * the files straight from the feed's file system. The signature and public key routes always
 * answer 404.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Privobex.Extensibility.FileSystems;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Rpm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

#nullable enable

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Rpm;

internal sealed class RpmFeedHandler : FeedHandler<RpmFeed>
{
    /// <summary>
    /// The constructor is private, so this shared instance is the only one; it holds no state, so
    /// all requests can share it.
    /// </summary>
    public static readonly RpmFeedHandler Instance = new();

    private RpmFeedHandler()
    {
    }

    public override Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, RpmFeed feed, string relativeUrl)
    {
        if (context.Request.HttpMethod is "GET" or "HEAD")
        {
            ValidateTask(apiContext, feed.FeedId, ProGetSecuredTask.Feed_View);
            // The exact repomd.xml, .asc and repo.pub arms must stay ahead of the repodata/ prefix
            // arm, or those names would be looked up as stored files. All matches ignore case.
            // relativeUrl[9..] drops the nine characters of "packages/".
            return relativeUrl switch
            {
                _ when relativeUrl.Equals("repodata/repomd.xml", StringComparison.OrdinalIgnoreCase) => WriteRepomd(context, feed),
                _ when relativeUrl.Equals("repodata/repomd.xml.asc", StringComparison.OrdinalIgnoreCase) => WriteRepomdSignature(context, feed),
                _ when relativeUrl.Equals("repodata/repo.pub", StringComparison.OrdinalIgnoreCase) => WritePublicKeys(context, feed),
                _ when relativeUrl.StartsWith("repodata/", StringComparison.OrdinalIgnoreCase) => WriteRepoData(context, feed, relativeUrl),
                _ when relativeUrl.StartsWith("packages/", StringComparison.OrdinalIgnoreCase) => ProcessDownloadRequest(context, apiContext, feed, relativeUrl[9..]),
                _ => throw new HttpException(404, "Endpoint not found.")
            };
        }
        else if (context.Request.HttpMethod is "PUT" or "POST")
        {
            // Upload has no Feed_View check; ProcessPackageUpload checks Feed_UploadPackage
            // itself.
            return ProcessPackageUpload(context, apiContext, feed);
        }
        else
        {
            throw new HttpException(405, context.Request.HttpMethod + " method not allowed.");
        }
    }

    private static async Task ProcessPackageUpload(AhHttpContext context, WebApiContext apiContext, RpmFeed feed)
    {
        ValidateTask(apiContext, feed.FeedId, ProGetSecuredTask.Feed_UploadPackage);

        try
        {
            // Callers without Feed_OverwritePackage get DisallowOverwrite, so re-uploading an
            // existing package raises PackageAlreadyExistsException, which is answered with 403.
            await feed.InstallPackageAsync(context.Request.GetBufferlessInputStream(), apiContext.IsAuthorizedForTask(ProGetSecuredTask.Feed_OverwritePackage, feed.FeedId) ? InstallPackageOptions.None : InstallPackageOptions.DisallowOverwrite);
        }
        catch (InvalidPackageException)
        {
            throw new HttpException(400, "Unable to parse package header. The supplied package may be an invalid RPM file.");
        }
        catch (PackageAlreadyExistsException)
        {
            throw new HttpException(403, $"The current user account ({apiContext.UsernameForDownloadRecords}) is not authorized to overwrite packages.");
        }
    }

    private static async Task ProcessDownloadRequest(AhHttpContext context, WebApiContext apiContext, RpmFeed feed, string relativeUrl)
    {
        ValidateTask(apiContext, feed.FeedId, ProGetSecuredTask.Feed_DownloadPackage);

        // A null result from fetch, meaning no matching package, becomes a 404 before any download
        // is attempted.
        var pkg = await fetch()
            ?? throw new HttpException(404, "Package not found.");

        using var packageStream = await feed.DownloadPackageAsync(pkg, apiContext, OpenPackageOptions.None)
            ?? throw new HttpException(404, "Package file not found.");

        context.Response.ContentType = "application/x-rpm";
        await packageStream.CopyToAsync(context.Response.OutputStream);

        Task<IRpmPackage?> fetch()
        {
            // Two URL shapes are accepted: a bare file name, looked up without unescaping, or
            // arch/name/file. For "x86_64/foo/foo-1.2-3.x86_64.rpm" the prefix is "foo-", the
            // suffix is ".x86_64.rpm" and the version is "1.2-3". Any other segment count, or a
            // file name that doesn't fit, gives null. Empty segments are dropped first, so "a//b"
            // counts as two parts.
            var parts = relativeUrl.Split(['/'], StringSplitOptions.RemoveEmptyEntries);
            if (parts.Length == 1)
            {
                return feed.GetLocalPackageFromFileNameAsync(parts[0]);
            }
            else if (parts.Length == 3)
            {
                var arch = Uri.UnescapeDataString(parts[0]);
                var packageName = Uri.UnescapeDataString(parts[1]);
                var fileName = Uri.UnescapeDataString(parts[2]);

                var prefix = packageName + "-";
                var suffix = "." + arch + ".rpm";

                if (fileName.StartsWith(prefix) && fileName.EndsWith(suffix))
                {
                    var versionString = fileName[prefix.Length..^suffix.Length];
                    return feed.GetPackageAsync(packageName, PackageVersion<FullRpmVersion>.Parse(versionString, null), arch);
                }
            }

            return Task.FromResult<IRpmPackage?>(null);
        }
    }

    /// <summary>
    /// A caller with key data gets 403 even when also anonymous. Only an anonymous caller without a
    /// key gets 401, which asks for a login. Any other refused user also gets 403.
    /// </summary>
    private static void ValidateTask(WebApiContext apiContext, int feedId, ProGetSecuredTask task)
    {
        if (!apiContext.IsAuthorizedForTask(task, feedId))
        {
            if (apiContext.KeyData is not null)
                throw new HttpException(403, $"The current user account ({apiContext.UsernameForDownloadRecords}) cannot perform the {task} task.");
            else if (apiContext.IsAnonymous)
                throw new HttpException(401, "You must log in to perform this action.");
            else
                throw new HttpException(403, $"The current user account ({apiContext.UsernameForDownloadRecords}) cannot perform the {task} task.");
        }
    }

    private static Task WriteRepomd(AhHttpContext context, RpmFeed feed)
    {
        context.Response.ContentType = "text/xml";
        return WriteRepomd(feed, context.Response.OutputStream);
    }
    /// <summary>
    /// WriteEndDocumentOnClose closes the open repomd element when the writer is disposed, which is
    /// why the root element is never ended explicitly. CloseOutput = false leaves the response
    /// stream open after disposal.
    /// </summary>
    private static async Task WriteRepomd(RpmFeed feed, Stream output)
    {
        var index = await feed.EnsureIndexAsync();
        using var writer = XmlWriter.Create(output, new XmlWriterSettings
        {
            CloseOutput = false,
            Encoding = Privobex.PrivobexLib.UTF8Encoding,
            WriteEndDocumentOnClose = true,
            Indent = true,
            NewLineChars = "\n",
        });

        writer.WriteStartDocument();
        writer.WriteStartElement("repomd", "http://linux.duke.edu/metadata/repo");
        writer.WriteAttributeString("xmlns", "http://linux.duke.edu/metadata/repo");
        writer.WriteAttributeString("xmlns", "rpm", null, "http://linux.duke.edu/metadata/rpm");

        // The revision is the sum over all index entries, so it rises whenever any entry's number
        // rises. For example, entries at 2, 5 and 1 give 8.
        long revision = index.Sum(d => d.Revision_Number);
        writer.WriteElementString("revision", revision.ToString());

        // Ordering by type name keeps the element order the same from one request to the next.
        foreach (var item in index.OrderBy(d => d.DataType_Name))
        {
            writer.WriteStartElement("data");
            writer.WriteAttributeString("type", item.DataType_Name);

            writer.WriteStartElement("checksum");
            writer.WriteAttributeString("type", "sha256");
            writer.WriteValue(new HexString(item.SHA256_Bytes).ToString());
            writer.WriteEndElement();

            writer.WriteStartElement("open-checksum");
            writer.WriteAttributeString("type", "sha256");
            writer.WriteValue(new HexString(item.Open_SHA256_Bytes).ToString());
            writer.WriteEndElement();

            writer.WriteStartElement("location");
            // The file name is the hex SHA-256 of the compressed data followed by the type, such
            // as repodata/<hex>-primary.xml.gz. A client's request for it reaches WriteRepoData
            // through the repodata/ prefix arm.
            writer.WriteAttributeString("href", $"repodata/{new HexString(item.SHA256_Bytes)}-{item.DataType_Name}.xml.gz");
            writer.WriteEndElement();

            writer.WriteElementString("timestamp", ConvertTime(item.Generated_Date));
            writer.WriteElementString("size", item.Data_Size.ToString());
            writer.WriteElementString("open-size", item.Open_Data_Size.ToString());

            writer.WriteEndElement();
        }
    }
    private static Task WriteRepomdSignature(AhHttpContext context, RpmFeed feed) => throw new HttpException(404, "Signature not available.");
    private static Task WritePublicKeys(AhHttpContext context, RpmFeed feed) => throw new HttpException(404, "Signature not available.");
    private static async Task WriteRepoData(AhHttpContext context, RpmFeed feed, string relativeUrl)
    {
        Stream? dataStream;

        try
        {
            // The path is passed on with its repodata/ prefix intact. An IOException and a null
            // stream are both answered with 404.
            dataStream = await feed.FileSystem.OpenReadAsync(relativeUrl, FileAccessHints.RandomAccess).ConfigureAwait(false);
        }
        catch (IOException)
        {
            dataStream = null;
        }

        if (dataStream is null)
            throw new HttpException(404, "The requested index was not found.");

        using (dataStream)
        {
            context.Response.ContentType = "application/gzip";
            await dataStream.CopyToAsync(context.Response.OutputStream);
        }
    }

    /// <summary>
    /// Whole seconds since 1970-01-01, with any fraction cut off by integer division. The
    /// DateTime's Kind is not considered. For example, 1970-01-02 00:00:00 gives 86400.
    /// </summary>
    private static string ConvertTime(DateTime t) => ((t.Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerSecond).ToString();
}
