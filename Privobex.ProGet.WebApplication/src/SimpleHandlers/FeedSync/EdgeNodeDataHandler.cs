/*
 * Receives download statistics that an edge node reports for one feed and records them in the
 * database. A request must pass a license check, give a feed name in the URL, carry a sync token
 * that matches a non-draft incoming replication, and come from a known replication client before
 * its body is read. The body may be Brotli-compressed and is parsed as one JSON object. Its
 * package or image entries are read lazily and passed through Batch into database calls of at most
 * 1000 records each.
 */
using System;
using System.Collections.Generic;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Data.TableTypes;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Licensing;
using Privobex.Web;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.FeedSync;

/// <summary>
/// The path after the prefix must begin with at least one character that is not a slash, so an
/// empty feed segment does not match this handler.
/// </summary>
[RegexUrl("/api/edge-node-data/", "(?>[^/]+.*)")]
internal sealed class EdgeNodeDataHandler : ApiHandlerBase
{
    /// <summary>
    /// These are the UTF-8 property names of the request body, matched byte by byte by
    /// TryGetProperty. The count and date names are shared by package and image entries.
    /// </summary>
    private static ReadOnlySpan<byte> PUrlProperty => "p"u8;
    private static ReadOnlySpan<byte> DownloadCountProperty => "c"u8;
    private static ReadOnlySpan<byte> LastDownloadedDateProperty => "d"u8;
    private static ReadOnlySpan<byte> ImageDigestProperty => "i"u8;
    private static ReadOnlySpan<byte> PackagesProperty => "packages"u8;
    private static ReadOnlySpan<byte> ImagesProperty => "images"u8;

    protected override async Task ProcessRequestInternalAsync(AhHttpContext context)
    {
        if (!LicensingInformation.IsReplicationInclused)
            throw new HttpException(403, "Feed replication requires a ProGet Enterprise license.");

        // Everything after the prefix, with outer slashes trimmed, is unescaped, so
        // "/api/edge-node-data/my%20feed/" gives "my feed".
        var feedName = Uri.UnescapeDataString(context.Request.Url.AbsolutePath["/api/edge-node-data/".Length..].Trim('/').ToString());
        if (string.IsNullOrEmpty(feedName))
            throw new HttpException(400, "Missing feed name in url.");

        var token = context.Request.Headers["X-ProGet-SyncToken"];
        if (string.IsNullOrEmpty(token))
            throw new HttpException(401, "Missing X-ProGet-SyncToken request header.");

        // The feed is disposed when the request ends, and a name with no loaded feed is a 400.
        using var feed = Feed.GetFeed(FeedCache.GetFeed(feedName))
            ?? throw new HttpException(400, "Feed " + feedName + " not found.");

        // The client is looked up before the token check, so an unknown edge node gets a 400
        // whether or not its token is valid.
        var client = await GetReplicationClientAsync(context.Request, feedName);

        // validate that the token matches an active pull replication
        var isValid = DB.Context.Default
            .FeedReplications_GetReplications()
            .Where(r => !r.Draft_Indicator && r.Configuration.Direction == ReplicationDirection.Incoming)
            .Any(r => r.Configuration.SyncToken == token);

        if (!isValid)
            throw new HttpException(403, "Invalid sync token.");

        // since we've effectively locked the request stream, this must come after verifying the token
        using var src = context.Request.Headers["Content-Encoding"] == "br"
            ? new BrotliStream(context.Request.GetBufferlessInputStream(), CompressionMode.Decompress)
            : context.Request.GetBufferlessInputStream();

        // The whole body is buffered into this document, and the lazy readers below depend on it.
        // It must stay undisposed until both batch loops finish, which the enclosing using scope
        // ensures.
        using var doc = await JsonDocument.ParseAsync(src, cancellationToken: context.CancellationToken);

        if (doc.RootElement.ValueKind != JsonValueKind.Object)
            throw new HttpException(400, "Expected object as root element.");

        if (feed is IPackageFeed spf)
        {
            // This reader is lazy. A missing or non-array "packages" value yields nothing, and
            // entries without a string purl are skipped. GetInt64 throws if the count is not an
            // integer that fits in a long.
            IEnumerable<EdgeNodePackage> ReadPackages()
            {
                if (doc.RootElement.TryGetProperty(PackagesProperty, out var packagesArray) && packagesArray.ValueKind == JsonValueKind.Array)
                {
                    foreach (var p in packagesArray.EnumerateArray())
                    {
                        if (!p.TryGetProperty(PUrlProperty, out var pUrlElem) || pUrlElem.ValueKind != JsonValueKind.String)
                            continue;

                        long downloads = 0;
                        if (p.TryGetProperty(DownloadCountProperty, out var downloadsElem) && downloadsElem.ValueKind == JsonValueKind.Number)
                            downloads = downloadsElem.GetInt64();

                        DateTime? downloadDate = null;
                        // Only date strings that System.Text.Json can parse count. A string that
                        // fails to parse leaves the date null, so the entry is kept only if its
                        // count is positive.
                        if (p.TryGetProperty(LastDownloadedDateProperty, out var dateElem) && dateElem.ValueKind == JsonValueKind.String && dateElem.TryGetDateTime(out var dt))
                            downloadDate = dt;

                        // we no-op any data record that has no relevant stats
                        if (downloads <= 0 && downloadDate is null)
                            continue;

                        yield return new EdgeNodePackage(PUrl.Parse(pUrlElem.GetString()), downloads, downloadDate);
                    }
                }
            }

            // An input of 2500 kept entries makes three calls with 1000, 1000 and 500 records, and
            // an empty input makes no call. The feed type is turned into a purl package type for
            // the stored stats.
            foreach (var batch in Batch(ReadPackages(), 1000))
                await DB.ReplicationClients_RecordEdgeNodePackageStatsAsync(client.ReplicationClient_Id, Privobex.ProGet.Data.Domains.FeedTypes.ToPUrlPackageType(spf.FeedType), batch);
        }
        else if (feed is DockerFeed df)
        {
            // This mirrors ReadPackages, except that an entry is keyed by its image digest string
            // instead of a parsed purl.
            IEnumerable<EdgeNodeDockerImage> ReadImages()
            {
                if (doc.RootElement.TryGetProperty(ImagesProperty, out var imagesArray) && imagesArray.ValueKind == JsonValueKind.Array)
                {
                    foreach (var dockerImage in imagesArray.EnumerateArray())
                    {
                        if (!dockerImage.TryGetProperty(ImageDigestProperty, out var digestElem) || digestElem.ValueKind != JsonValueKind.String)
                            continue;

                        long downloads = 0;
                        if (dockerImage.TryGetProperty(DownloadCountProperty, out var downloadsElem) && downloadsElem.ValueKind == JsonValueKind.Number)
                            downloads = downloadsElem.GetInt64();

                        DateTime? downloadDate = null;
                        if (dockerImage.TryGetProperty(LastDownloadedDateProperty, out var dateElem) && dateElem.ValueKind == JsonValueKind.String && dateElem.TryGetDateTime(out var dt))
                            downloadDate = dt;

                        // we no-op any data record that has no relevant stats
                        if (downloads <= 0 && downloadDate is null)
                            continue;


                        yield return new EdgeNodeDockerImage(digestElem.GetString(), downloads, downloadDate);
                    }
                }
            }

            // Image stats are recorded against the feed id, while package stats are recorded by
            // package type.
            foreach (var batch in Batch(ReadImages(), 1000))
                await DB.ReplicationClients_RecordEdgeNodeDockerStatsAsync(feed.FeedId, client.ReplicationClient_Id, batch);
        }
        else
            throw new HttpException(400, feed.FeedTypeName + " feeds do not support edge node data.");
    }

    /// <summary>
    /// The edge node is matched by the instance name header, the caller's IP address and the feed
    /// name. The header is passed as it is even when absent, and no match gives a 400.
    /// </summary>
    private static async Task<ReplicationClients> GetReplicationClientAsync(AhHttpRequest request, string feedName)
    {
        var ipAddress = request.GetClientIPAddress();
        var instanceName = request.Headers["X-ProGet-InstanceName"];
        return await DB.ReplicationClients_GetEdgeNodeAsync(instanceName, ipAddress, feedName)
            ?? throw new HttpException(400, "Edge node for " + feedName + " not found or is not configured for replication.");
    }

    /// <summary>
    /// Every batch yielded is the same list, which is cleared once the consumer asks for the next
    /// one. A caller must finish with each batch before moving on, as the awaited database calls
    /// above do.
    /// </summary>
    private static IEnumerable<IEnumerable<T>> Batch<T>(IEnumerable<T> source, int batchSize)
    {
        var items = new List<T>(batchSize);
        foreach (var item in source)
        {
            items.Add(item);
            if (items.Count >= batchSize)
            {
                yield return items;
                items.Clear();
            }
        }
        // Any remainder smaller than batchSize is sent as a final short batch.
        if (items.Count > 0)
            yield return items;
    }

    /// <summary>
    /// Contains variables passed to RecordEdgeNodePackageStatsAsync.
    /// </summary>
    private sealed record EdgeNodePackage(PUrl PUrl, long Downloads, DateTime? DownloadDate) : IEdgeNodePackageStatEntry
    {
        /// <summary>
        /// The group, name and version come straight from the purl parsed in ReadPackages.
        /// </summary>
        string IEdgeNodePackageStatEntry.PackageGroup_Name => this.PUrl.PackageGroupName;
        string IEdgeNodePackageStatEntry.Package_Name => this.PUrl.PackageName;
        string IEdgeNodePackageStatEntry.Package_Version => this.PUrl.PackageVersion;
        /// <summary>
        /// The qualifier as the string the stat entry expects.
        /// </summary>
        string IEdgeNodePackageStatEntry.Qualifier_Text => this.PUrl.Qualifier;
        long IEdgeNodePackageStatEntry.Download_Count => this.Downloads;
        DateTime? IEdgeNodePackageStatEntry.LastDownloaded_Date => this.DownloadDate;
    }

    /// <summary>
    /// Contains variables passed to RecordEdgeNodeDockerStatsAsync.
    /// </summary>
    private sealed record EdgeNodeDockerImage(string Digest, long Downloads, DateTime? DownloadDate) : IEdgeNodeDockerStatEntry
    {
        string IEdgeNodeDockerStatEntry.Image_Digest => this.Digest;
        long IEdgeNodeDockerStatEntry.Download_Count => this.Downloads;
        DateTime? IEdgeNodeDockerStatEntry.LastDownloaded_Date => this.DownloadDate;
    }
}
