/*
 * Serves an RPM repository over HTTP for one feed. GET and HEAD requests are checked for download
 * permission, then routed by relative path to a generated repomd.xml index, stored repodata files,
 * or package files. PUT and POST upload a package instead. The repomd.xml document is built from
 * the index records that the feed's EnsureIndexAsync returns. Its location hrefs name files that
 * WriteRepoData streams from the feed's file system once IsWithinRepoData accepts the path.
 * Missing permissions become 401 or 403 through ValidateTask.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Xml;
using Privobex.Extensibility.FileSystems;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Rpm;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Security;
using Privobex.Web;

namespace Privobex.ProGet.WebApplication.FeedEndpoints.Rpm;
#nullable enable

internal sealed class RpmFeedHandler : FeedHandler<RpmFeed>
{
    /// <summary>
    /// Shared single instance; the private constructor keeps callers on it, and the class holds no
    /// per-request state.
    /// </summary>
    public static readonly RpmFeedHandler Instance = new();

    private RpmFeedHandler()
    {
    }

    public override Task ProcessRequestAsync(AhHttpContext context, WebApiContext apiContext, RpmFeed feed, string relativeUrl)
    {
        // Any method other than GET, HEAD, PUT or POST falls out of the switch and reaches the 405
        // at the end.
        switch (context.Request.HttpMethod)
        {
            case "GET":
            case "HEAD":
                // Checked once for every read path, index files included; package downloads
                // additionally require ViewFeed inside ProcessDownloadRequest.
                ValidateTask(apiContext, feed.FeedId, ProGetSecuredTask.DownloadPackage);

                // Exact paths are tested before the general repodata/ prefix; testing the prefix
                // first would send repomd.xml to the file-system reader instead of the generated
                // document. The packages/ prefix is stripped, so
                // packages/x86_64/foo/foo-1.2-3.x86_64.rpm arrives downstream as
                // x86_64/foo/foo-1.2-3.x86_64.rpm.
                if (relativeUrl.Equals("repodata/repomd.xml", StringComparison.OrdinalIgnoreCase))
                    return WriteRepomd(context, feed);
                else if (relativeUrl.Equals("repodata/repomd.xml.asc", StringComparison.OrdinalIgnoreCase))
                    return WriteRepomdSignature(context, feed);
                else if (relativeUrl.Equals("repodata/repo.pub", StringComparison.OrdinalIgnoreCase))
                    return WritePublicKeys(context, feed);
                else if (relativeUrl.StartsWith("repodata/", StringComparison.OrdinalIgnoreCase))
                    return WriteRepoData(context, feed, relativeUrl);
                else if (relativeUrl.StartsWith("packages/", StringComparison.OrdinalIgnoreCase))
                    return ProcessDownloadRequest(context, apiContext, feed, relativeUrl["packages/".Length..]);
                else
                    throw new HttpException(404, "Endpoint not found.");

            case "PUT":
            case "POST":
                // Uploads skip the download check above, because ProcessPackageUpload checks
                // upload permission itself.
                return ProcessPackageUpload(context, apiContext, feed);
        }

        throw new HttpException(405, context.Request.HttpMethod + " method not allowed.");
    }

    private static async Task ProcessPackageUpload(AhHttpContext context, WebApiContext apiContext, RpmFeed feed)
    {
        ValidateTask(apiContext, feed.FeedId, ProGetSecuredTask.UploadPackage);

        try
        {
            // The request body is streamed unbuffered into the feed. Users allowed to overwrite
            // get Default options; everyone else gets CreateOnly.
            await feed.InstallPackageAsync(
                context.Request.GetBufferlessInputStream(),
                apiContext.IsAuthorizedForTask(ProGetSecuredTask.OverwriteUploadedPackages, feed.FeedId) ? InstallPackageOptions.Default : InstallPackageOptions.CreateOnly
            );
        }
        catch (InvalidPackageException)
        {
            // Parse failures reported by the feed become a 400 for the client.
            throw new HttpException(400, "Unable to parse package header. The supplied package may be an invalid RPM file.");
        }
        catch (PackageAlreadyExistsException)
        {
            // Under CreateOnly an existing package surfaces here, and the 403 names the account
            // that lacks overwrite rights.
            throw new HttpException(403, "The current user account (" + apiContext.UsernameForDownloadRecords + ") is not authorized to overwrite packages.");
        }
    }
    private static async Task ProcessDownloadRequest(AhHttpContext context, WebApiContext apiContext, RpmFeed feed, string relativeUrl)
    {
        // The GET branch has already checked DownloadPackage, so a package download needs both
        // permissions.
        ValidateTask(apiContext, feed.FeedId, ProGetSecuredTask.ViewFeed);

        // A failed lookup and a missing file both give 404, with distinct messages so the two
        // cases can be told apart.
        var package = await GetPackageAsync() ?? throw new HttpException(404, "Package not found.");
        var packageStream = await feed.DownloadPackageAsync(package, apiContext) ?? throw new HttpException(404, "Package file not found.");

        // The stream is disposed even if copying to the response fails.
        using (packageStream)
        {
            context.Response.ContentType = "application/x-rpm";
            await packageStream.CopyToAsync(context.Response.OutputStream);
        }

        Task<IRpmPackage?> GetPackageAsync()
        {
            // Two URL shapes are accepted: a bare file name, or arch/name/file. Empty entries are
            // dropped, so a doubled slash does not change the count.
            var components = relativeUrl.Split('/', StringSplitOptions.RemoveEmptyEntries);
            if (components.Length == 1)
            {
                return feed.GetLocalPackageFromFileNameAsync(components[0]);
            }
            else if (components.Length == 3)
            {
                // Splitting happens before unescaping, so an escaped slash stays inside its own
                // segment.
                var fileArch = Uri.UnescapeDataString(components[0]);
                var fileName = Uri.UnescapeDataString(components[1]);
                var fileVersion = Uri.UnescapeDataString(components[2]);
                var prefix = fileName + "-";
                var suffix = "." + fileArch + ".rpm";
                // For x86_64/foo/foo-1.2-3.x86_64.rpm, the prefix is "foo-" and the suffix is
                // ".x86_64.rpm", so verString is "1.2-3" and is parsed as the version.
                if (fileVersion.StartsWith(prefix) && fileVersion.EndsWith(suffix))
                {
                    var verString = fileVersion[prefix.Length..^suffix.Length];
                    return feed.GetPackageAsync(fileName, PackageVersion<FullRpmVersion>.Parse(verString), fileArch);
                }
            }

            // Any other segment count, or a file segment that does not fit its name and arch,
            // yields null, which the caller turns into 404.
            return Task.FromResult<IRpmPackage?>(null);
        }
    }

    private static void ValidateTask(WebApiContext apiContext, int feedId, ProGetSecuredTask task)
    {
        // Callers without permission get 401 only when they are anonymous and have no API key, so
        // that they are prompted to log in; key holders and signed-in users get 403 naming the
        // account.
        if (!apiContext.IsAuthorizedForTask(task, feedId))
        {
            if (apiContext.KeyData != null)
                throw new HttpException(403, $"The current user account ({apiContext.UsernameForDownloadRecords}) cannot perform the {task} task.");
            else if (apiContext.IsAnonymous)
                throw new HttpException(401, "You must log in to perform this action.");
            else
                throw new HttpException(403, $"The current user account ({apiContext.UsernameForDownloadRecords}) cannot perform the {task} task.");
        }
    }

    /// <summary>
    /// The content type is set before any body bytes are written; the stream overload then writes
    /// the document.
    /// </summary>
    private static Task WriteRepomd(AhHttpContext context, RpmFeed feed)
    {
        context.Response.ContentType = "text/xml";
        return WriteRepomd(feed, context.Response.OutputStream);
    }
    private static async Task WriteRepomd(RpmFeed feed, Stream output)
    {
        // The index is ensured before its records are read; the returned entries supply both the
        // revision and the data elements.
        var repositories = await feed.EnsureIndexAsync();

        // CloseOutput is false, so disposing the writer leaves the response stream open.
        // WriteEndDocumentOnClose closes repomd and the document when the using scope ends.
        using var writer = XmlWriter.Create(
            output,
            new XmlWriterSettings
            {
                Encoding = PrivobexLib.UTF8Encoding,
                Indent = true,
                NewLineChars = "\n",
                CloseOutput = false,
                WriteEndDocumentOnClose = true
            }
        );

        writer.WriteStartDocument();
        writer.WriteStartElement("repomd", "http://linux.duke.edu/metadata/repo");
        writer.WriteAttributeString("xmlns", "http://linux.duke.edu/metadata/repo");
        writer.WriteAttributeString("xmlns", "rpm", null, "http://linux.duke.edu/metadata/rpm");

        // Revision is the sum of every entry's revision number, so entries at 3 and 5 give 8, and
        // a rise in any one entry raises it.
        var revision = repositories.Sum(d => d.Revision_Number);
        writer.WriteElementString("revision", revision.ToString());

        // Entries are written in type-name order, and any entry whose open size is zero is left
        // out.
        foreach (var data in repositories.OrderBy(d => d.DataType_Name))
        {
            if (data.Open_Data_Size == 0)
                continue;

            writer.WriteStartElement("data");
            writer.WriteAttributeString("type", data.DataType_Name);

            writer.WriteStartElement("checksum");
            writer.WriteAttributeString("type", "sha256");
            // The same SHA256_Bytes hash also forms the file name in location, so each href and
            // its checksum agree.
            writer.WriteValue(new HexString(data.SHA256_Bytes).ToString());
            writer.WriteEndElement();

            writer.WriteStartElement("open-checksum");
            writer.WriteAttributeString("type", "sha256");
            writer.WriteValue(new HexString(data.Open_SHA256_Bytes).ToString());
            writer.WriteEndElement();

            writer.WriteStartElement("location");
            // The href is repodata/<sha256 hex>-<type>.xml.gz, or .yaml.gz for the modules entry;
            // WriteRepoData serves these names.
            if (data.DataType_Name != "modules")
                writer.WriteAttributeString("href", $"repodata/{new HexString(data.SHA256_Bytes)}-{data.DataType_Name}.xml.gz");
            else
                writer.WriteAttributeString("href", $"repodata/{new HexString(data.SHA256_Bytes)}-{data.DataType_Name}.yaml.gz");
            writer.WriteEndElement();

            // Whole seconds since 1970, computed by ConvertTime.
            writer.WriteElementString("timestamp", ConvertTime(data.Generated_Date));
            writer.WriteElementString("size", data.Data_Size.ToString());
            writer.WriteElementString("open-size", data.Open_Data_Size.ToString());

            writer.WriteEndElement();
        }
    }
    private static Task WriteRepomdSignature(AhHttpContext context, RpmFeed feed)
    {
        // The signature path is answered with 404 for every feed.
        throw new HttpException(404, "Signature not available.");
    }
    private static Task WritePublicKeys(AhHttpContext context, RpmFeed feed)
    {
        throw new HttpException(404, "Signature not available.");
    }
    private static async Task WriteRepoData(AhHttpContext context, RpmFeed feed, string relativeUrl)
    {
        // The path is checked before the file system is touched; a rejected path gets the same 404
        // as a missing file.
        if (!IsWithinRepoData(relativeUrl))
            throw new HttpException(404, "The requested index was not found.");

        Stream? stream;
        // An IOException while opening is treated like a null stream, so both end in 404.
        try
        {
            stream = await feed.FileSystem.OpenReadAsync(relativeUrl).ConfigureAwait(false);
        }
        catch (IOException)
        {
            stream = null;
        }

        if (stream is null)
            throw new HttpException(404, "The requested index was not found.");

        using (stream)
        {
            context.Response.ContentType = "application/gzip";
            await stream.CopyToAsync(context.Response.OutputStream);
        }
    }

    private static bool IsWithinRepoData(string relativeUrl)
    {
        // Both the raw and the unescaped form must pass. For example, repodata/%2e%2e/x passes raw
        // but fails once unescaped, because a segment becomes "..".
        foreach (var path in new[] { relativeUrl, Uri.UnescapeDataString(relativeUrl) })
        {
            if (path.Contains('\0'))
                return false;
            // Both slash kinds split the path. The first segment must be repodata and at least one
            // must follow, so "repodata" alone is rejected.
            var segments = path.Split('/', '\\');
            if (segments.Length < 2 || !segments[0].Equals("repodata", StringComparison.OrdinalIgnoreCase))
                return false;
            // Empty, ".", ".." and colon-bearing segments are all rejected; this also rules out a
            // trailing slash.
            if (segments.Skip(1).Any(s => s.Length == 0 || s == "." || s == ".." || s.Contains(':')))
                return false;
        }

        return true;
    }

    private static string ConvertTime(DateTime t)
    {
        // Ticks since 1970-01-01 are divided into whole seconds, so 1970-01-02 00:00 gives 86400.
        // The DateTime Kind is not consulted.
        return ((t.Ticks - new DateTime(1970, 1, 1).Ticks) / TimeSpan.TicksPerSecond).ToString();
    }
}
