/*
 * Mirrors a yum-style RPM repository into an RPM feed. It reads repodata/repomd.xml, finds the
 * location of the primary index, and buffers that gzip index into a temporary stream. It then
 * collects every package href from the index. Each package is downloaded relative to SourceUrl and
 * installed, and existing packages are skipped unless Overwrite is set. After the package loop,
 * the feed's repository data is flagged dirty. An HTTP error response on either index request is
 * logged and ends the run with nothing installed.
 */
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Privobex.Diagnostics;
using Privobex.ExecutionEngine.Executer;
using Privobex.IO;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Rpm;
using Privobex.Serialization;

namespace Privobex.ProGet.Executions;

public sealed class ImportRpmFeedExecution : ManualExecution
{
    /// <summary>
    /// A plain string, because it is compared with XmlReader.NamespaceURI; RepoNS is an XNamespace
    /// for building XNames.
    /// </summary>
    private const string CommonNs = "http://linux.duke.edu/metadata/common";
    private static readonly XNamespace RepoNS = XNamespace.Get("http://linux.duke.edu/metadata/repo");

    [Persistent]
    public int FeedId { get; set; }

    [Persistent]
    public bool Overwrite { get; set; }

    [Persistent]
    public string SourceUrl { get; set; }

    public override async Task ExecuteAsync(IManualExecutionContext context)
    {
        if (string.IsNullOrEmpty(this.SourceUrl))
            throw new ExecutionFailureException("SourceUrl is not specified.");

        List<string> rpmPackageArray;

        using (var getIndexLog = context.Log.CreateChildScope("Download Indexes"))
        using (var indexStream = await DownloadIndexAsync(context, getIndexLog))
        {
            // Null means an HTTP error was already logged.
            if (indexStream == null)
                return;

            // The list is built inside the using block, so the index stream and its log scope are
            // disposed as soon as parsing ends.
            rpmPackageArray = GetPackageList(indexStream, context);
        }

        var url = this.SourceUrl;
        if (!url.EndsWith("/"))
            url += "/";

        using var getPackagesLog = context.Log.CreateChildScope("Download Packages");

        using var feed = RpmFeed.GetRpmFeed(this.FeedId);

        foreach (string packagePath in rpmPackageArray)
        {
            getPackagesLog.LogDebug("Downloading " + packagePath + "...");

            var request = WebRequest.CreateHttp(url + packagePath);
            using var response = await request.GetResponseAsync(context.CancellationToken);
            using var responseStream = response.GetResponseStream();

            try
            {
                // Only an existing package is skipped. Other failures end the run, including HTTP
                // errors on a package download.
                await feed.InstallPackageAsync(responseStream, this.Overwrite ? InstallPackageOptions.Overwrite : InstallPackageOptions.CreateOnly);
            }
            catch (PackageAlreadyExistsException)
            {
                continue;
            }
        }

        // Runs only after every package has been processed without an unhandled exception.
        await DB.Rpm_SetRepositoryDataDirtyAsync(this.FeedId);
    }

    /// <summary>
    /// Returns the compressed primary index as a stream rewound to its start, or null after logging
    /// an HTTP error response. A malformed repomd.xml throws ExecutionFailureException.
    /// </summary>
    private async Task<Stream> DownloadIndexAsync(IManualExecutionContext context, ManualExecutionLogScope log)
    {
        HttpWebResponse httpWebResponse;

        var url = this.SourceUrl;
        if (!url.EndsWith("/"))
            url += "/";

        log.LogInformation("Reading index at " + url + "repodata/repomd.xml...");

        XDocument repoManDoc;
        try
        {
            var request = WebRequest.CreateHttp(url + "repodata/repomd.xml");
            using (var response = await request.GetResponseAsync(context.CancellationToken))
            using (var responseStream = response.GetResponseStream())
            {
                repoManDoc = XDocument.Load(responseStream);
            }
        }
        catch (WebException ex) when ((httpWebResponse = ex.Response as HttpWebResponse) != null)
        {
            log.LogError($"Server returned {(int)httpWebResponse.StatusCode} {httpWebResponse.StatusDescription}");
            return null;
        }

        // The root must be repomd in the repo namespace; a document with no root also fails this
        // check.
        if (repoManDoc.Root?.Name != RepoNS + "repomd")
            throw new ExecutionFailureException("Invalid repomd.xml: expected \"repomd\" element at document root.");

        // The first data element whose type attribute is "primary" is used.
        var primaryElement = repoManDoc.Root.Elements(RepoNS + "data")
            .FirstOrDefault(e => (string)e.Attribute("type") == "primary");

        if (primaryElement == null)
            throw new ExecutionFailureException("repomd.xml is missing a primary index.");

        var locationElement = primaryElement.Element(RepoNS + "location");
        if (locationElement == null)
            throw new ExecutionFailureException("repomd.xml is missing a location element in its primary index specification.");

        string primaryPath = (string)locationElement.Attribute("href");
        if (string.IsNullOrWhiteSpace(primaryPath))
            throw new ExecutionFailureException("repomd.xml is missing a location element with href attribute in its primary index specification.");

        // The size element is optional; it serves only as a size hint for the temporary stream,
        // and 0 when absent.
        long indexSize = 0;
        var sizeElement = primaryElement.Element(RepoNS + "size");
        if (sizeElement != null)
            indexSize = (long)sizeElement;

        log.LogInformation("Reading primary index at " + url + primaryPath + "...");

        try
        {
            var request = WebRequest.CreateHttp(url + primaryPath);
            // Turning off read buffering lets a large index stream straight into the temporary
            // stream.
            request.AllowReadStreamBuffering = false;
            using (var response = await request.GetResponseAsync(context.CancellationToken))
            using (var responseStream = response.GetResponseStream())
            {
                // On success the caller owns this stream; if the copy fails it is disposed before
                // the exception is rethrown.
                Stream tempStream = TemporaryStream.Create(indexSize);
                try
                {
                    await responseStream.CopyToAsync(tempStream, 81920, context.CancellationToken);
                    // Rewound so that GetPackageList reads the index from its first byte.
                    tempStream.Position = 0;
                    return tempStream;
                }
                catch
                {
                    tempStream?.Dispose();
                    throw;
                }
            }
        }
        catch (WebException ex) when ((httpWebResponse = ex.Response as HttpWebResponse) != null)
        {
            log.LogError($"Server returned {(int)httpWebResponse.StatusCode} {httpWebResponse.StatusDescription}");
            return null;
        }
    }

    /// <summary>
    /// Decompresses the gzip stream and reads it forward only. It collects, in document order, the
    /// href of each location element in the common namespace. Empty hrefs are skipped and
    /// duplicates are kept.
    /// </summary>
    private static List<string> GetPackageList(Stream indexStream, IManualExecutionContext context)
    {
        using var gzipStream = new GZipStream(indexStream, CompressionMode.Decompress);
        using var bufferedStream = new BufferedStream(gzipStream);
        using var primaryXml = XmlReader.Create(bufferedStream);

        var rpmPackageArray = new List<string>();

        while (primaryXml.Read())
        {

            // Looking for tags that look like: <location href="Packages/j/jabberd-conference-0.9-11.el5.i386.rpm"/>
            if (primaryXml.NodeType == XmlNodeType.Element
                && primaryXml.NamespaceURI == CommonNs
                && primaryXml.LocalName == "location")
            {
                string path = primaryXml.GetAttribute("href");
                if (!string.IsNullOrEmpty(path))
                    rpmPackageArray.Add(path);
            }
        }

        return rpmPackageArray;
    }
}
