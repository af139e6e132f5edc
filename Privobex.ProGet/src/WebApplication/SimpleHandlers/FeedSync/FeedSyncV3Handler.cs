/*
 * Serves the feed-replication API under /api/feed-replication-v3/, where a remote instance
 * authenticates with a sync token or an API key and then lists feeds, reads package and tag
 * changes, downloads or uploads packages and symbol packages, writes metadata and tags, and
 * reports its status. ProcessRequestInternalAsync checks the license and token and picks the
 * incoming replication configuration that covers the requested feed. It enforces that
 * configuration's pull and push flags, then dispatches on the lowercased path to a single handler.
 * Package transfers can be chunked through X-ProGet-Range: downloads serve byte ranges, and
 * uploads append ordered parts to a temp file named by X-ProGet-Sync-RequestId, which is installed
 * on a final "complete" request.
 */
using System.Buffers;
using System.Collections.Concurrent;
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using Privobex.Data;
using Privobex.Diagnostics;
using Privobex.ProGet.Data;
using Privobex.ProGet.Data.Tables;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.Licensing;
using Privobex.ProGet.WebApplication.Security;
using Privobex.Serialization;
using Privobex.Web;
using Privobex.Web.Handlers;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.SimpleHandlers.FeedSync;

[CanonicalRegexUrl(@"\A/api/feed-replication-v3/(?<1>.*)")]
internal sealed partial class FeedSyncV3Handler : ApiHandlerBase, IPageFreeRegexHandler
{
    // The minimum ProGet source version needed to support this implemention.
    private static readonly Version MinSupportedVersion = new("25.0.12.0");

    /// <summary>
    /// Path remainder captured by the URL regex after the fixed prefix, e.g. "list" or
    /// "package/metadata/"; ProcessRequestInternalAsync normalizes it into an endpoint name.
    /// </summary>
    private readonly string relativeUrl;

    public FeedSyncV3Handler(string relativeUrl)
    {
        this.relativeUrl = relativeUrl;
    }

    /// <summary>
    /// Singleline lets the group take everything after the prefix; an empty remainder selects the
    /// feed listing.
    /// </summary>
    [GeneratedRegex(@"\A/api/feed-replication-v3/(?<1>.*)", RegexOptions.Singleline)]
    public static partial Regex UrlRegex();

    static IHttpAsyncHandler IPageFreeRegexHandler.Create(Match match) => new FeedSyncV3Handler(match.Groups[1].Value);

    protected override bool LogExceptions => false;

    /// <summary>
    /// Checks run in a fixed order: license (403), token presence (401), at least one incoming
    /// configuration (400), then either the feed listing or the feed-specific path. Once a feed is
    /// loaded, the remaining work runs inside try, so success and failure are both logged against
    /// that feed.
    /// </summary>
    protected override async Task ProcessRequestInternalAsync(AhHttpContext context)
    {
        if (!LicensingInformation.IsReplicationInclused)
            throw new HttpException(403, "Feed replication requires a ProGet Enterprise license.");

        _ = GetSourceVersion();

        var token = GetSyncToken();
        if (string.IsNullOrEmpty(token))
            throw new HttpException(401, "Missing X-ProGet-SyncToken request header.");

        var allReplications = await DB.FeedReplications_GetReplicationsAsync();

        // Only incoming configurations count. Sorting descending on the bool puts token matches
        // first, and the sort is stable; e.g. [A(token x), B(token t), C(token t)] with token t
        // becomes [B, C, A]. Later lookups therefore prefer a configuration that carries the
        // caller's token.
        var configurations = allReplications
            .Where(r => r.Configuration.Direction == ReplicationDirection.Incoming)
            .OrderByDescending(r => r.Configuration.SyncToken == token) // Group feeds configured for this server to the top
            .ToList();

        // True only when some incoming configuration holds exactly this token; otherwise the token
        // is later treated as an API key. A header token made only of whitespace passes the empty
        // check above but gives false here.
        var syncTokenMatches = !string.IsNullOrWhiteSpace(token)
            && configurations.Any(c => c.Configuration.SyncToken == token);

        if (configurations.Count <= 0)
            throw new HttpException(400, "No feeds are configured for replications.");

        // Trimming slashes and folding case makes "/Package/Metadata/" and "package/metadata"
        // reach the same handler.
        var endpoint = this.relativeUrl.Trim('/').ToLowerInvariant();
        if (endpoint.Length == 0)
        {
            ListFeeds(context, token, configurations, syncTokenMatches);
            return;
        }

        var feedName = context.Request.QueryString["feedName"];
        if (string.IsNullOrWhiteSpace(feedName))
            throw new HttpException(400, "Feed name not specified.");
        feedName = Uri.UnescapeDataString(feedName);

        // An unknown feed throws before the try block, so no replication log message is written
        // for it.
        var feed = Feed.GetFeedOrNull(feedName)
            ?? throw new HttpException(404, $"Feed \"{feedName}\" not found.");
            
        try
        {
            // Asset and Docker feeds get their own message; any other feed must implement
            // IPackageFeed, because every endpoint handler works on that interface.
            if (feed is AssetFeed || feed is DockerFeed)
                throw new HttpException(400, "Feed does not support the V3 replication protocol.");

            if (feed is not IPackageFeed packageFeed)
                throw new HttpException(400, $"Feed \"{feedName}\" does not support replication.");

            // Because of the token-first ordering, a configuration that covers this feed and
            // carries the request's token wins over others covering the same feed.
            var current = configurations.FirstOrDefault(r => r.Configuration.FeedIds.Contains(feed.FeedId))
                ?? throw new HttpException(400, $"Replication is not enabled for feed \"{feedName}\".");

            // When the token isn't this configuration's sync token, it is resolved as an API key.
            // The key needs one permission per enabled direction: download when content or deletes
            // are pushed, add when content is pulled, delete when deletes are pulled. A matching
            // sync token skips all three checks.
            if (token != current.Configuration.SyncToken)
            {
                var apiKey = WebApiContext.CreateFromKey(context, token, true);
                if (!apiKey.CanDownloadPackage())
                {
                    if (current.Configuration.PushContent || current.Configuration.PushDeletes)
                        throw new HttpException(403, "API key does not have permission to download packages.");
                }
                if (!apiKey.CanAddPackage() && current.Configuration.PullContent)
                    throw new HttpException(403, "API key does not have permission to add packages.");
                if (!apiKey.CanDeletePackage() && current.Configuration.PullDeletes)
                    throw new HttpException(403, "API key does not have permission to delete packages.");
            }

            // Direction checks that apply to the whole endpoint: metadata can be written only when
            // pulling content, and tags can be posted only when pulling content and deleted only
            // when pulling deletes. Other methods on the tag endpoint pass this check and are
            // rejected by HandleTagAsync.
            if (endpoint == "package/metadata" && !current.Configuration.PullContent)
                throw new HttpException(403, "This replication endpoint does not support pushing package metadata.");
            if (endpoint == "tag" && ((context.Request.HttpMethod == "POST" && !current.Configuration.PullContent) || (context.Request.HttpMethod == "DELETE" && !current.Configuration.PullDeletes)))
                throw new HttpException(403, "This replication endpoint does not support pushing or deleting tags.");

            // One handler runs per request. An unknown endpoint throws inside the switch and is
            // logged as a failure for this feed like any handler error.
            await (endpoint switch
            {
                "set-status" => SetFeedStatusAsync(context, packageFeed),
                "set-settings" => SetFeedSettingsAsync(context, packageFeed, current),
                "list" => ListPackagesAsync(context, packageFeed),
                "package" => HandlePackageAsync(context, packageFeed, current),
                "symbols" => HandleSymbolPackageAsync(context, packageFeed, current),
                "package/metadata" => SetPackageMetadataAsync(context, packageFeed),
                "tag" => HandleTagAsync(context, packageFeed),
                _ => throw new HttpException(404, "Unknown endpoint: " + endpoint)
            });

            // Reached only when the handler's task completes without throwing.
            Logger.Log(new ReplicationLogMessage($"Feed replication connection attempt succeeded for feed {feed.FeedName}.", feed));
        }
        catch (Exception ex)
        {
            // Ensure we log any exceptions.
            Logger.Log(new ReplicationLogMessage($"Feed replication connection attempt failed for feed {feed?.FeedName ?? "<null>"}: {ex.Message}", feed, ex));
            throw;
        }
        finally
        {
            // Disposes the feed in every outcome, so a handler must finish with the feed before
            // its returned task completes.
            feed?.Dispose();
        }

        Version? GetSourceVersion()
        {
            // Yields null when X-ProGet-Version is absent or can't be parsed.
            return Version.TryParse(context.Request.Headers["X-ProGet-Version"], out var version) ? version : null;
        }

        string? GetSyncToken()
        {
            // The token query value is checked first; when it trims to empty, the
            // X-ProGet-SyncToken header is used instead.
            return context.Request.QueryString["token"]?.Trim().NullIf(string.Empty) ?? context.Request.Headers["X-ProGet-SyncToken"];
        }
    }

    /// <summary>
    /// Log entry for one replication attempt, tied to a feed through IProGetLogContext. It keeps
    /// the feed and the optional exception so that severity and details are worked out when read.
    /// </summary>
    sealed class ReplicationLogMessage : IMessage, IProGetLogContext
    {
        private readonly Exception? ex;
        private readonly Feed? feed;
        public ReplicationLogMessage(string message, Feed? feed, Exception? ex = null)
        {
            this.ex = ex;
            this.feed = feed;
            this.Message = message;
        }
        public string Message { get; }
        /// <summary>
        /// Severity follows the exception: none means success at Debug, an HttpException is a
        /// request-level rejection at Information, and anything else is Error.
        /// </summary>
        public MessageLevel Level => this.ex switch
        {
            null => MessageLevel.Debug,
            HttpException => MessageLevel.Information,
            _ => MessageLevel.Error
        };
        public string Category => "Feed Replication";
        public string? Details
        {
            get
            {
                // Rebuilt on each read from the exception text, when there is one, plus the client
                // IP and user agent of the current HTTP context. Both of these print blank when
                // there is no current context.
                var sb = new StringBuilder();
                if (this.ex is not null)
                {
                    sb.AppendLine("Stack trace:");
                    sb.AppendLine(ex.ToString());
                }

                sb.AppendLine("Request details:");
                sb.AppendLine($"IP address: {AhHttpContext.Current?.Request.GetClientIPAddress()}");
                sb.AppendLine($"User agent: {AhHttpContext.Current?.Request.UserAgent}");
                return sb.ToString();
            }
        }
        public object? ContextData => this;
        public int? FeedId => this.feed?.FeedId;
        /// <summary>
        /// ConnectorId is always null for these messages; only FeedId links the entry to a feed.
        /// </summary>
        public int? ConnectorId => null;
    }

    /// <summary>
    /// Writes a JSON array of the feeds the caller may replicate. With a matching sync token, only
    /// configurations holding that token count. Otherwise a configuration counts only if the API
    /// key can download, add and delete on every one of its feeds.
    /// </summary>
    private static void ListFeeds(AhHttpContext context, string token, List<FeedReplications> configurations, bool syncTokenMatches)
    {
        context.Request.EnsureMethod("GET");
        var maybeKey = syncTokenMatches ? null : WebApiContext.CreateFromKey(context, token, true);

        // Each configuration is flattened into one entry per feed id, then grouped by feed id, so
        // a feed covered by several configurations appears once. It is described by the first
        // configuration in list order, because ToLookup keeps first-seen order.
        var mappedConfigs = configurations
            .Where(c => syncTokenMatches ? c.Configuration.SyncToken == token : c.Configuration.FeedIds.All(id => maybeKey!.CanDownloadPackage(id) && maybeKey.CanAddPackage(id) && maybeKey.CanDeletePackage(id)))
            .SelectMany(c => c.Configuration.FeedIds.Select(id => new { FeedId = id, TransferConfiguration = c }))
            // Use ToLookup into a grouping, to convert IEnumerable<IGrouping<int, FeedReplications>> into IEnumerable<FeedReplications>
            .ToLookup(item => item.FeedId, item => item.TransferConfiguration)
            .Select(group => new { FeedId = group.Key, FeedConfiguration = group.First() });

        context.Response.ContentType = "application/json";
        using var output = context.GetOutputStreamWithCompression();
        using var writer = new Utf8JsonWriter(output);

        writer.WriteStartArray();
        foreach (var c in mappedConfigs)
        {
            // Each feed is loaded and disposed within its own iteration. Asset and Docker feeds
            // are skipped even when a configuration names them, matching their rejection in
            // ProcessRequestInternalAsync.
            using var feed = Feed.GetFeed(c.FeedId);
            // Docker feeds aren't supported
            if (feed is DockerFeed || feed is AssetFeed)
                continue;

            writer.WriteStartObject();
            writer.WriteString(Names.FeedName, feed.FeedName);
            
            // Only include state if it has been explicitly set.
            if (feed.Data.FeedState_Number is not null)
                writer.WriteNumber(Names.FeedState, (int)feed.Data.FeedState_Number);

            // The four direction flags are copied from this server's configuration and are written
            // even when false.
            var config = c.FeedConfiguration.Configuration;
            writer.WriteBoolean(Names.PullContent, config.PullContent);
            writer.WriteBoolean(Names.PullDeletes, config.PullDeletes);
            writer.WriteBoolean(Names.PushContent, config.PushContent);
            writer.WriteBoolean(Names.PushDeletes, config.PushDeletes);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();
    }

    /// <summary>
    /// Stores the status a client reports in the POST body on the feed's replication client entry,
    /// together with the caller's IP address. Text values go through Truncate(50), and values that
    /// end up empty are passed as null.
    /// </summary>
    private static Task SetFeedStatusAsync(AhHttpContext context, IPackageFeed feed, string? eventText = null, Exception? ex = null)
    {
        context.Request.EnsureMethod("POST");
        var statusInformation = JsonSerializer.Deserialize(context.Request.InputStream, FeedSyncV3JsonContext.Default.FeedStatusInformation)!;

        LastReplicationInformation? lastReplicationInfo = null;
        // Execution details are recorded only when the body has an ExecutionId. A missing run date
        // defaults to the current UTC time. LastDownloadDateTicks is stamped with now only when
        // ExecutionState is "X", otherwise it is null. The record is passed on as persisted XML.
        if (statusInformation.ExecutionId != null)
        {
            lastReplicationInfo = new LastReplicationInformation
            {
                ExecutionId = statusInformation.ExecutionId ?? -1,
                ExecutionState = statusInformation.ExecutionState,
                ExecutionStatus = statusInformation.ExecutionStatus,
                ExecutionRunDateTicks = statusInformation.ExecutionRunDate?.ToUniversalTime().Ticks ?? DateTime.UtcNow.Ticks,
                LastDownloadDateTicks = statusInformation.ExecutionState == "X" ? DateTime.UtcNow.Ticks : null
            };
        }

        return DB.ReplicationClients_CreateOrUpdateEntryAsync(
            feedId: feed.FeedId,
            clientAddress: context.Request.GetClientIPAddress()?.Truncate(50),
            instanceName: statusInformation.InstanceName?.Truncate(50).NullIf(string.Empty),
            clientUserAgent: context.Request.UserAgent?.Truncate(50).NullIf(string.Empty),
            edgeNode_ind: statusInformation.EdgeNodeIndicator,
            instanceCategoryName: statusInformation.InstanceCategoryName?.Truncate(50).NullIf(string.Empty),
            instanceSubcategoryName: statusInformation.InstanceSubcategoryName?.Truncate(50).NullIf(string.Empty),
            isError: ex is not null,
            lastError: ex?.Message,
            eventText: AH.CoalesceString(eventText.NullIf(string.Empty), statusInformation.EventText.NullIf(string.Empty)),
            executionLogUrl: statusInformation.ExecutionLogUrl.NullIf(string.Empty),
            Complete: statusInformation.Completed,
            lastReplicationExecutionInfo: lastReplicationInfo == null ? null : Persistence.SerializeToPersistedObjectXml(lastReplicationInfo)
        );
    }

    /// <summary>
    /// Shorter update of the same client entry, used by the package, symbol and tag handlers when
    /// they fail. Only the address, error flag, error message and event text are passed.
    /// </summary>
    private static Task WriteFeedEventAsync(AhHttpContext context, IPackageFeed feed, string? eventText = null, Exception? ex = null)
    {
        return DB.ReplicationClients_CreateOrUpdateEntryAsync(
            feedId: feed.FeedId,
            clientAddress: context.Request.GetClientIPAddress()?.Truncate(50),
            isError: ex is not null,
            lastError: ex?.Message,
            eventText: eventText.NullIf(string.Empty)
        );
    }

    private static Task SetFeedSettingsAsync(AhHttpContext context, IPackageFeed feed, FeedReplications current)
    {
        throw new HttpException(400, "feed settings not yet supported");
    }

    /// <summary>
    /// GET only. No explicit Flush is called, so disposing the writer at the end of this method is
    /// what pushes the buffered JSON to the compressed stream.
    /// </summary>
    private static async Task ListPackagesAsync(AhHttpContext context, IPackageFeed feed)
    {
        context.Request.EnsureMethod("GET");
        context.Response.ContentType = "application/json";

        using var responseStream = context.GetOutputStreamWithCompression();
        using var writer = new Utf8JsonWriter(responseStream);

        await WriteListPackagesJsonAsync(writer, feed, context.CancellationToken);
    }

    /// <summary>
    /// Writes one object holding five arrays in a fixed order: all, deleted, symbols, tags and
    /// tagDeletes. Each array is filled as the matching feed query yields its entries. Tag entries
    /// reuse the publishedDate name for their UpdatedDate value.
    /// </summary>
    internal static async Task WriteListPackagesJsonAsync(Utf8JsonWriter writer, IPackageFeed feed, CancellationToken cancellationToken = default)
    {
        writer.WriteStartObject();
        
        // write all packages
        writer.WriteStartArray("all"u8);
        await foreach (var update in feed.GetReplicationPackages25Async(cancellationToken))
        {
            writer.WriteStartObject();
            writer.WriteString(Names.Purl, update.Purl.ToString());
            // The SHA-256 hash goes out as a Base64 string.
            writer.WriteBase64String(Names.Sha256, update.SHA256);
            writer.WriteString(Names.PublishedDate, update.PublishedDate);
            if (!string.IsNullOrEmpty(update.PublishedBy))
                writer.WriteString(Names.PublishedBy, update.PublishedBy);
            writer.WriteBoolean(Names.Listed, update.Listed);
            writer.WriteBoolean(Names.Cached, update.Cached);
            writer.WriteBoolean(Names.Deprecated, update.Deprecated);
            if (!string.IsNullOrEmpty(update.DeprecationReason))
                writer.WriteString(Names.DeprecationReason, update.DeprecationReason);
            // A whitespace-only origin URL is omitted as well, while the other optional strings
            // are omitted only when empty.
            if (!string.IsNullOrWhiteSpace(update.OriginUrl))
                writer.WriteString(Names.OriginUrl, update.OriginUrl);
            
            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        writer.WriteStartArray("deleted"u8);
        await foreach (var update in feed.GetReplicationPackageDeletes25Async(cancellationToken))
        {
            writer.WriteStartObject();
            writer.WriteString(Names.Purl, update.Purl.ToString());
            writer.WriteString(Names.PublishedDate, update.PublishedDate);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        writer.WriteStartArray("symbols"u8);
        await foreach (var update in feed.GetReplicationSymbolPackages25Async(cancellationToken))
        {
            writer.WriteStartObject();
            writer.WriteString(Names.Purl, update.Purl.ToString());
            writer.WriteString(Names.PublishedDate, update.PublishedDate);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        writer.WriteStartArray("tags"u8);
        await foreach (var tagUpdate in feed.GetReplicationTags25Async(cancellationToken))
        {
            writer.WriteStartObject();
            writer.WriteString(Names.Tag, tagUpdate.Tag);
            writer.WriteString(Names.Purl, tagUpdate.Purl);
            writer.WriteString(Names.PublishedDate, tagUpdate.UpdatedDate);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        writer.WriteStartArray("tagDeletes"u8);
        await foreach (var tagUpdate in feed.GetReplicationTagDeletes25Async(cancellationToken))
        {
            writer.WriteStartObject();
            writer.WriteString(Names.Tag, tagUpdate.Tag);
            writer.WriteString(Names.Purl, tagUpdate.Purl);
            writer.WriteString(Names.PublishedDate, tagUpdate.UpdatedDate);
            writer.WriteEndObject();
        }
        writer.WriteEndArray();

        writer.WriteEndObject();
    }

    /// <summary>
    /// Moves one package named by the purl query value: GET sends it, PUT installs it and DELETE
    /// removes it, each only when the matching configuration flag allows. An unparsable purl gives
    /// 404. Any failure after parsing is recorded on the client entry with the purl, then rethrown.
    /// </summary>
    private static async Task HandlePackageAsync(AhHttpContext context, IPackageFeed feed, FeedReplications current)
    {
        context.Request.EnsureMethod("GET", "PUT", "DELETE");

        if (!PUrl.TryParse(context.Request.QueryString["purl"], out var purl))
            throw new HttpException(404, $"Could not parse Package URL \"{context.Request.QueryString["purl"]}\"");

        try
        {
            var packageId = PackageVersionId.FromPUrl(purl);
            if (context.Request.HttpMethod == "GET")
            {
                if (!current.Configuration.PushContent)
                    throw new HttpException(403, "This replication endpoint does not support pulling packages.");

                // Any non-empty X-ProGet-Range value is passed to the feed as a flag. The package,
                // and with it its stream, is disposed after the copy.
                using var package = await feed.GetReplicationPackage25Async(packageId, !string.IsNullOrEmpty(context.Request.Headers["X-ProGet-Range"]), context.CancellationToken)
                    ?? throw new HttpException(404, "The specified package was not found.");

                context.Response.ContentType = "application/octet-stream";

                await HandlePossiblyChunkedGetRequestAsync(context, package.PackageStream);
            }
            else if (context.Request.HttpMethod == "PUT")
            {
                if (!current.Configuration.PullContent)
                    throw new HttpException(403, "This replication endpoint does not support pushing packages.");

                // publishDate is required and is parsed by DateTime.TryParse under the server's
                // current culture.
                if (!DateTime.TryParse(context.Request.QueryString["publishDate"], out var publishDate))
                    throw new HttpException(400, "Missing required publishDate argument.");

                // The install callback receives either the request body or the assembled temp
                // file, depending on the range mode.
                await HandlePossiblyChunkedPutRequestAsync(context, s => feed.InstallReplicationPackage25Async(new FeedReplicationPackageInfo25(packageId, s, publishDate), context.CancellationToken));
            }
            else if (context.Request.HttpMethod == "DELETE")
            {
                if (!current.Configuration.PullDeletes)
                    throw new HttpException(403, "This replication endpoint does not support deleting packages.");

                await feed.DeleteReplicationPackage25Async(packageId, context.CancellationToken);
            }
        }
        catch (Exception ex)
        {
            await WriteFeedEventAsync(context, feed, $"An error occurred while handling package {purl}", ex);
            throw;
        }
    }

    /// <summary>
    /// A literal JSON null body becomes a 400. The dispatcher passes no cancellation token, so the
    /// default one is used.
    /// </summary>
    private static async Task SetPackageMetadataAsync(AhHttpContext context, IPackageFeed feed, CancellationToken cancellationToken = default)
    {
        context.Request.EnsureMethod("POST");

        var metadata = JsonSerializer.Deserialize(context.Request.InputStream, FeedSyncV3JsonContext.Default.FeedReplicationPackageMetadata)
            ?? throw new HttpException(400, "Invalid request body, could not parse package metadata JSON.");

        await feed.SetReplicationPackageMetadata25Async(metadata, cancellationToken);
    }

    /// <summary>
    /// A range is honored only when the stream can seek and X-ProGet-Range matches "bytes=start-"
    /// or "bytes=start-end". Otherwise the whole stream is copied with the default status.
    /// </summary>
    private static async Task HandlePossiblyChunkedGetRequestAsync(AhHttpContext context, Stream source)
    {
        if (source.CanSeek)
        {
            var match = RequestRangeRegex().Match(context.Request.Headers["X-ProGet-Range"] ?? string.Empty);
            if (match.Success)
            {
                if (!long.TryParse(match.Groups[1].ValueSpan, out var start) || start < 0)
                    throw new HttpException(416, "Invalid Range header.");

                long? end = null;
                if (!match.Groups[2].ValueSpan.IsEmpty)
                {
                    // The end must lie between start and the last byte index; e.g. with a
                    // 1000-byte stream and start 0, an end of 1000 is lowered to 999 and accepted.
                    if (!long.TryParse(match.Groups[2].ValueSpan, out var e) || e < start || e >= source.Length)
                    {
                        // For whatever buggy reason, the end range is being requested as the file length instead of file length -1, causing
                        // errors as we try to seek and read past the end of the file. This is a workaround to fix that, at least until we can
                        // ensure all instances are running an upgraded version of ProGet that's not using the buggy client...
                        if (start == 0 && source.Length != 0 && e >= source.Length)
                            e = source.Length - 1;
                        else
                            throw new HttpException(416, "Invalid Range header.");
                    }

                    end = e;
                }

                // For a 1000-byte stream, "bytes=0-499" gives 206, X-ProGet-Content-Range "bytes
                // 0-499/1000" and exactly 500 bytes. "bytes=500-" has no end, so the header reads
                // "bytes 500-999/1000" and the copy below sends the rest from position 500.
                context.Response.StatusCode = 206;
                context.Response.AppendHeader("X-ProGet-Content-Range", $"bytes {start}-{end ?? source.Length - 1}/{source.Length}");
                source.Position = start;

                if (end is not null && end >= start)
                {
                    await CopyPartAsync(source, context.Response.OutputStream, end.Value - start + 1, context.CancellationToken);
                    return;
                }
            }
        }

        // Copies from the current position to the end, which is either the whole stream or the
        // tail of an open-ended range.
        await source.CopyToAsync(context.Response.OutputStream);
    }

    /// <summary>
    /// X-ProGet-Range chooses the mode. A "bytes=start-end" part is appended to the temp file for
    /// X-ProGet-Sync-RequestId, "complete" installs that file, and any other value installs
    /// straight from the body. Any exception, including one from the install, deletes the temp
    /// file, so a failed chunked upload must start again from byte 0.
    /// </summary>
    private static async Task HandlePossiblyChunkedPutRequestAsync(AhHttpContext context, Func<Stream, Task> installAsync)
    {
        var id = context.Request.Headers["X-ProGet-Sync-RequestId"];

        try
        {
            var match = RequestRangeRegex().Match(context.Request.Headers["X-ProGet-Range"] ?? string.Empty);
            if (match.Success)
            {
                if (!long.TryParse(match.Groups[1].ValueSpan, out var start) || start < 0)
                    throw new HttpException(416, "Invalid Range header.");

                // Upload parts need both ends, so "bytes=10-" fails here with 416. The end is
                // checked only for order and is not compared with the body length.
                if (!long.TryParse(match.Groups[2].ValueSpan, out var end) || end < start)
                    throw new HttpException(416, "Invalid Range header.");

                if (string.IsNullOrWhiteSpace(id))
                    throw new HttpException(400, "Missing X-ProGet-Sync-RequestId header.");

                using var partStream = OpenNextPart(id);

                // Append mode opens at the current file length, so a part is accepted only if it
                // starts exactly there. E.g. after parts 0-99 and 100-199 the file holds 200 bytes
                // and the next part must start at 200. A repeated or skipped part gets 400, and
                // the catch then discards the upload.
                if (partStream.Position != start)
                    throw new HttpException(400, "Unexpected part; parts must be uploaded in order.");

                using var inputStream = context.Request.GetBufferlessInputStream();
                await inputStream.CopyToAsync(partStream);
            }
            else if (context.Request.Headers["X-ProGet-Range"] == "complete")
            {
                if (string.IsNullOrWhiteSpace(id))
                    throw new HttpException(400, "Missing X-ProGet-Sync-RequestId header.");

                // Opened with DeleteOnClose, so the assembled file is removed once the install is
                // done and the stream is disposed. If no part was ever stored under this id,
                // opening fails.
                using var partStream = OpenCompleteUpload(id);

                await installAsync(partStream);
            }
            else
            {
                await installAsync(context.Request.GetBufferlessInputStream());
            }
        }
        catch
        {
            DeleteTempUpload(id);
            throw;
        }
    }

    /// <summary>
    /// Case-insensitive and anchored at both ends: "bytes=0-99" and "BYTES=5-" match, while
    /// "bytes=-99" and "bytes=0-1,5-9" don't. ExplicitCapture keeps only the two named groups.
    /// </summary>
    [GeneratedRegex("\\Abytes=(?<1>[0-9]+)-(?<2>[0-9]+)?\\z", RegexOptions.Singleline | RegexOptions.ExplicitCapture | RegexOptions.CultureInvariant | RegexOptions.IgnoreCase)]
    private static partial Regex RequestRangeRegex();

    /// <summary>
    /// Same flow as HandlePackageAsync for symbol packages, but only GET and PUT are allowed and an
    /// unparsable purl is a 400. The download is fetched without a range flag, yet a seekable
    /// stream may still be served in ranges.
    /// </summary>
    private static async Task HandleSymbolPackageAsync(AhHttpContext context, IPackageFeed feed, FeedReplications current)
    {
        context.Request.EnsureMethod("GET", "PUT");

        if (!PUrl.TryParse(context.Request.QueryString["purl"], out var purl))
            throw new HttpException(400, $"Could not parse Package URL \"{context.Request.QueryString["purl"]}\"");

        try
        {
            var packageId = PackageVersionId.FromPUrl(purl);
            if (context.Request.HttpMethod == "GET")
            {
                if (!current.Configuration.PushContent)
                    throw new HttpException(403, "This replication endpoint does not support pulling symbol packages.");

                using var package = await feed.GetReplicationSymbolPackage25Async(packageId, context.CancellationToken)
                    ?? throw new HttpException(404, "The specified package was not found.");

                context.Response.ContentType = "application/octet-stream";
                await HandlePossiblyChunkedGetRequestAsync(context, package.PackageStream);
            }
            else if (context.Request.HttpMethod == "PUT")
            {
                if (!current.Configuration.PullContent)
                    throw new HttpException(403, "This replication endpoint does not support pushing symbol packages.");

                if (!DateTime.TryParse(context.Request.QueryString["publishDate"], out var published))
                    throw new HttpException(400, "Could not parse publishDate.");

                await HandlePossiblyChunkedPutRequestAsync(context, s => feed.InstallSymbolReplicationPackage25Async(new FeedReplicationPackageInfo25(packageId, s, published), context.CancellationToken));
            }
        }
        catch (Exception ex)
        {
            await WriteFeedEventAsync(context, feed, $"An error occurred while handling symbol package {purl}", ex);
            throw;
        }
    }

    /// <summary>
    /// POST installs the tag described by the JSON body, and DELETE removes tagName from
    /// packageName, both read from the query. Only failures of the feed calls are recorded on the
    /// client entry; parsing errors are thrown before the try blocks.
    /// </summary>
    private static async Task HandleTagAsync(AhHttpContext context, IPackageFeed feed)
    {
        context.Request.EnsureMethod("POST", "DELETE");

        if (context.Request.HttpMethod == "POST")
        {
            var tag = await JsonSerializer.DeserializeAsync(context.Request.InputStream, FeedSyncV3JsonContext.Default.FeedReplicationTag)
                ?? throw new HttpException(400, "Invalid request body, could not parse tag JSON.");

            try
            {
                await feed.InstallReplicationTag25Async(tag, context.CancellationToken);
            }
            catch (Exception ex)
            {
                await WriteFeedEventAsync(context, feed, $"An error occurred while updating tag {tag.Tag} for package {tag.Purl}", ex);
                throw;
            }
        }
        else if (context.Request.HttpMethod == "DELETE")
        {
            if (!PackageNameId.TryParse(context.Request.QueryString["packageName"], out var packageName))
                throw new HttpException(400, "Invalid packageName.");

            var tagName = context.Request.QueryString["tagName"];
            if (string.IsNullOrEmpty(tagName))
                throw new HttpException(400, "Missing tagName.");

            try
            {
                await feed.DeleteReplicationTag25Async(packageName, tagName, context.CancellationToken);
            }
            catch (Exception ex)
            {
                await WriteFeedEventAsync(context, feed, $"An error occurred while updating tag {tagName} for package {packageName}", ex);
                throw;
            }
        }
    }

    /// <summary>
    /// Creates the temp directory on first use. FileShare.None makes a second concurrent open for
    /// the same id fail with an IOException, so two writes can't interleave.
    /// </summary>
    private static FileStream OpenNextPart(string id)
    {
        var path = GetTempUploadPath(id);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);

        return File.Open(path, new FileStreamOptions
        {
            Mode = FileMode.Append,
            Access = FileAccess.Write,
            Share = FileShare.None,
            Options = FileOptions.SequentialScan | FileOptions.Asynchronous
        });
    }

    private static FileStream OpenCompleteUpload(string id)
    {
        var path = GetTempUploadPath(id);
        // Read-only and exclusive; FileMode.Open requires the file to exist.
        return File.Open(path, new FileStreamOptions
        {
            Mode = FileMode.Open,
            Access = FileAccess.Read,
            Share = FileShare.None,
            Options = FileOptions.DeleteOnClose | FileOptions.SequentialScan | FileOptions.Asynchronous
        });
    }

    /// <summary>
    /// Attempts to delete the temp file, if any, without throwing an exception, in cases where we don't care if it fails.
    /// </summary>
    /// <param name="id"></param>
    private static void DeleteTempUpload(string? id)
    {
        // GetTempUploadPath can throw for a bad id and File.Delete can throw for a locked file.
        // Both are swallowed, so the caller rethrows its own original exception.
        try
        {
            var path = GetTempUploadPath(id);
            File.Delete(path);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Maps an id to "&lt;packages root&gt;/.temp/&lt;id&gt;.syncTemp". Both paths are made
    /// absolute, and the file's directory must equal the temp directory (ordinal). An id like "abc"
    /// passes, while "../abc" or "sub/abc" resolves to another directory and gets 400.
    /// </summary>
    private static string GetTempUploadPath(string? id)
    {
        var tempDirectory = Path.GetFullPath(Path.Combine(ProGetConfig.Storage.PackagesRootPath, ".temp"));
        var path = Path.GetFullPath(Path.Combine(tempDirectory, id + ".syncTemp"));
        if (!string.Equals(Path.GetDirectoryName(path), tempDirectory, StringComparison.Ordinal))
            throw new HttpException(400, "Invalid X-ProGet-Sync-RequestId header.");

        return path;
    }

    /// <summary>
    /// Copies at most bytesToCopy bytes from the current position, stops early if source ends, and
    /// returns the count copied. Each read is capped at the bytes still needed, and the pool may
    /// return more than 81920 bytes. E.g. with a 131072-byte buffer, copying 200000 bytes reads
    /// 131072 and then 68928. The int cast is bounded by the buffer length.
    /// </summary>
    private static async ValueTask<long> CopyPartAsync(Stream source, Stream destination, long bytesToCopy, CancellationToken cancellationToken)
    {
        var buffer = ArrayPool<byte>.Shared.Rent(81920);
        try
        {
            long totalBytesCopied = 0;
            var bytesRead = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, bytesToCopy - totalBytesCopied)), cancellationToken);

            while (bytesRead > 0 && totalBytesCopied < bytesToCopy)
            {
                await destination.WriteAsync(buffer.AsMemory(0, bytesRead), cancellationToken);
                totalBytesCopied += bytesRead;
                bytesRead = await source.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, bytesToCopy - totalBytesCopied)), cancellationToken);
            }

            return totalBytesCopied;
        }
        finally
        {
            // The rented array goes back to the pool even when a read, a write or cancellation
            // throws.
            ArrayPool<byte>.Shared.Return(buffer);
        }
    }

    /// <summary>
    /// Property names are encoded once as JsonEncodedText so the writers don't re-escape them for
    /// every entry. They fix the camelCase names in the listing responses.
    /// </summary>
    private static class Names
    {
        public static readonly System.Text.Json.JsonEncodedText Cached = System.Text.Json.JsonEncodedText.Encode("cached"u8);
        public static readonly System.Text.Json.JsonEncodedText Deprecated = System.Text.Json.JsonEncodedText.Encode("deprecated"u8);
        public static readonly System.Text.Json.JsonEncodedText DeprecationReason = System.Text.Json.JsonEncodedText.Encode("deprecationReason"u8);
        public static readonly System.Text.Json.JsonEncodedText FeedName = System.Text.Json.JsonEncodedText.Encode("feedName"u8);
        public static readonly System.Text.Json.JsonEncodedText FeedState = System.Text.Json.JsonEncodedText.Encode("feedState"u8);
        public static readonly System.Text.Json.JsonEncodedText Listed = System.Text.Json.JsonEncodedText.Encode("listed"u8);
        public static readonly System.Text.Json.JsonEncodedText OriginUrl = System.Text.Json.JsonEncodedText.Encode("originUrl"u8);
        public static readonly System.Text.Json.JsonEncodedText PullContent = System.Text.Json.JsonEncodedText.Encode("pullContent"u8);
        public static readonly System.Text.Json.JsonEncodedText PullDeletes = System.Text.Json.JsonEncodedText.Encode("pullDeletes"u8);
        public static readonly System.Text.Json.JsonEncodedText PushContent = System.Text.Json.JsonEncodedText.Encode("pushContent"u8);
        public static readonly System.Text.Json.JsonEncodedText PushDeletes = System.Text.Json.JsonEncodedText.Encode("pushDeletes"u8);
        public static readonly System.Text.Json.JsonEncodedText Purl = System.Text.Json.JsonEncodedText.Encode("purl"u8);
        public static readonly System.Text.Json.JsonEncodedText PublishedDate = System.Text.Json.JsonEncodedText.Encode("publishedDate"u8);
        public static readonly System.Text.Json.JsonEncodedText PublishedBy = System.Text.Json.JsonEncodedText.Encode("publishedBy"u8);
        public static readonly System.Text.Json.JsonEncodedText Sha256 = System.Text.Json.JsonEncodedText.Encode("sha256"u8);
        public static readonly System.Text.Json.JsonEncodedText Tag = System.Text.Json.JsonEncodedText.Encode("tag"u8);
    }

    /// <summary>
    /// Body of a set-status POST, read through FeedSyncV3JsonContext with camelCase names such as
    /// "instanceName" and "executionId". Because FeedName, InstanceName and Completed are required,
    /// System.Text.Json rejects a body that lacks any of them.
    /// </summary>
    public sealed class FeedStatusInformation
    {
        public required string FeedName { get; set; }
        public required string InstanceName { get; set; }
        public string? InstanceCategoryName { get; set; }
        public string? InstanceSubcategoryName { get; set; }
        public bool EdgeNodeIndicator { get; set; }
        public string? EventText { get; set; }
        public string? ExecutionLogUrl { get; set; }
        public required bool Completed { get; set; }
        public int? ExecutionId { get; set; }
        public string? ExecutionState { get; set; }
        public string? ExecutionStatus { get; set; }
        public DateTime? ExecutionRunDate { get; set; }
    }

    [JsonSourceGenerationOptions(PropertyNamingPolicy = JsonKnownNamingPolicy.CamelCase)]
    [JsonSerializable(typeof(FeedStatusInformation))]
    [JsonSerializable(typeof(FeedReplicationPackageMetadata))]
    [JsonSerializable(typeof(FeedReplicationTag))]
    public partial class FeedSyncV3JsonContext : JsonSerializerContext
    {
    }
}
