/*
 * Shows a modal that explains a replication-state export and offers a button that downloads it.
 * The download itself comes from a static Ajax method that streams a zip archive straight into the
 * HTTP response. The modal and the Ajax method each load the replication by the id in the query
 * string, so the button's URL must carry that id. For every configured feed, the archive gets the
 * local feed state. For outgoing replications it also gets the remote server's view of the same
 * feed, fetched with the replication's sync token.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using Privobex.ProGet.Data;
using Privobex.ProGet.Feeds;
using Privobex.ProGet.Feeds.Assets;
using Privobex.ProGet.Feeds.Docker;
using Privobex.ProGet.WebApplication.SimpleHandlers.FeedSync;
using Privobex.Security;
using Privobex.Web;
using Privobex.Web.Controls;
using Privobex.Web.Controls.ButtonLinks;
using Privobex.Web.Controls.Layout;
using Privobex.Web.Controls.SimpleHtml;
using Privobex.Web.Handlers;
using Privobex.Web.HttpArgs;
using Privobex.Web.PageFree;

namespace Privobex.ProGet.WebApplication.Pages.Replication;

[ModalPage(Height = 315)]
[PageTitle("Export Replication State")]
[CanonicalUrl("/replication/debug/export")]
[SecuredTaskRequired(ProGetSecuredTask.ManageOutgoingReplication)]
internal sealed class ExportReplicationStatePage : ProGetSimplePage
{
    /// <summary>
    /// Bound from the query string under the same name that BuildUrl and the export link use.
    /// </summary>
    [QueryStringArgument]
    public int FeedReplicationId { get; set; }

    public static string BuildUrl(int feedReplicationId) => BuildUrl<ExportReplicationStatePage>(Arg(nameof(FeedReplicationId), feedReplicationId));

    protected override void IncludePageClientResources()
    {
        this.IncludeClientResources(Privobex.Web.ClientResources.PrivobexLibCR.AH);
        this.IncludeClientResources(Privobex.Web.ClientResources.PrivobexLibWebCR.inedojq_frameddialog);

        base.IncludePageClientResources();
    }

    protected override async Task CreateChildControlsAsync()
    {
        // A missing replication stops page rendering with an exception naming the id, while a
        // replication whose Configuration is null is shown with a default configuration instead.
        var replication = await DB.FeedReplications_GetReplicationAsync(this.FeedReplicationId)
            ?? throw new InvalidOperationException($"Could not find replication configuration (ID={this.FeedReplicationId}).");

        var replicationConfig = replication.Configuration ?? new();

        // Only the note matching the configured direction is visible, and a direction that is
        // neither value shows no note. The Export link targets the Ajax method with the id
        // appended by hand, because that static method has no page instance and parses the id back
        // from the query string itself.
        this.MainContent.Add(
            new InfoBox(
                InfoBoxType.Primary,
                new H2("This is used for support purposes only!"),
                new P("This will export the current state for each feed configured in this replication.  Once exported, attach the exported file to your Privobex Support ticket."),
                new P(new I(new B("Note:"), " If the exported file is too large to attach to your ticket, reply to your support ticket to have a secure upload link sent to you."))
            ),
            new InfoBox(InfoBoxType.Info, new P("Outgoing replication configurations will export the feed state for its local feeds and the related remote feeds."))
            {
                Visible = replicationConfig.Direction == ReplicationDirection.Outgoing
            },
            new InfoBox(InfoBoxType.Info, new P("Incoming replication configurations will include the feed state for all configured feeds."))
            {
                Visible = replicationConfig.Direction == ReplicationDirection.Incoming
            },
            new ActionButtonContainer(
                new ButtonLink(Ajax.GetUrl(ExportReplicationStateAsync) + $"?{nameof(FeedReplicationId)}={this.FeedReplicationId}", "Export")
                {
                    Attributes = { { "onclick", GetRefreshOnCloseButtonJS() } },
                    Target = "_blank"
                },
                new CloseModalButtonLink()
            )
        );
    }

    /// <summary>
    /// Runs as a static Ajax endpoint, so it re-reads and re-validates the id rather than using the
    /// page property. Example: FeedReplicationId=abc fails to parse and throws before any header or
    /// byte is written.
    /// </summary>
    [AjaxMethod]
    private static async Task ExportReplicationStateAsync(AhHttpContext context)
    {
        if (!int.TryParse(context.Request.QueryString[nameof(FeedReplicationId)], out var replicationId))
            throw new InvalidOperationException("Could not parse replication id.");

        var replication = await DB.FeedReplications_GetReplicationAsync(replicationId)
            ?? throw new InvalidOperationException($"Could not find replication configuration (ID={replicationId}).");

        var replicationConfig = replication.Configuration ?? new();

        // Headers are set before the archive is opened because the zip writes directly into the
        // response stream. The file name embeds the server's local date as yyyyMMdd and time as
        // HHmmss.
        context.Response.ContentType = "application/octet-stream";
        var now = DateTime.Now;
        context.Response.AppendHeader("Content-Disposition", $"attachment; filename=\"replication-state_{now:yyyyMMdd}_{now:HHmmss}.ahpz\"");

        // Disposing the archive at the end of this block finishes the zip inside the response, and
        // the HTTP client is disposed along with it.
        using (var zip = new ZipArchive(context.Response.OutputStream, ZipArchiveMode.Create))
        using (var client = CreateHttpClient())
        {
            // Only outgoing replications set a base address, and every remote request below sits
            // behind the same outgoing check, so incoming exports contain only locally produced
            // entries.
            if (replicationConfig.Direction == ReplicationDirection.Outgoing)
                client.BaseAddress = new Uri(replicationConfig.RemoteUrl);

            client.DefaultRequestHeaders.Add("X-ProGet-SyncToken", replicationConfig.SyncToken);

            // With the newer package replication, the remote feed list is saved once as feeds.json
            // before any per-feed entries.
            if (replicationConfig.UseNewPackageReplication && replicationConfig.Direction == ReplicationDirection.Outgoing)
            {
                using var feedsGetRequest = new HttpRequestMessage(HttpMethod.Get, "/api/feed-replication-v3/");
                using var feedsGetResponse = await client.SendAsync(feedsGetRequest, context.CancellationToken);
                await WriteEntryAsync("feeds.json", feedsGetResponse.Content);
            }

            // FeedIds and RemoteFeedNames are read by the same index, so a remote name pairs with
            // the feed at the same position. When RemoteFeedNames is null, every remote name is
            // null and the local feed name is used in remote requests.
            for (int feedIndex = 0; feedIndex < replicationConfig.FeedIds.Length; feedIndex++)
            {
                var feedId = replicationConfig.FeedIds[feedIndex];
                string? remoteFeedName = replicationConfig.RemoteFeedNames?[feedIndex];

                // A feed id that does not resolve yields no entries at all; the finally block
                // disposes each feed that did resolve, even when writing fails.
                Feed? feed = Feed.GetFeed(feedId);
                try
                {
                    if (feed != null)
                    {
                        // Every resolved feed first gets a FeedName.state entry holding its local
                        // state number, or "unknown" when none is stored.
                        await WriteTextEntryAsync($"{feed.FeedName}.state", (feed.Data.FeedState_Number?.ToString()) ?? "unknown");

                        // Docker and asset checks come first, so those feeds never take the v3
                        // path. A package feed without the newer package replication falls through
                        // to the last branch.
                        if (feed is DockerFeed dockerFeed)
                        {
                            if (replicationConfig.Direction == ReplicationDirection.Outgoing)
                            {
                                using var request = new HttpRequestMessage(HttpMethod.Get, "/api/feed-replication/" + (remoteFeedName ?? feed.FeedName) + "/state");
                                // Asks the remote side for Docker sync protocol 2 when the newer
                                // Docker replication is configured, otherwise 1.
                                request.Headers.Add("X-ProGet-DockerSyncVersion", replicationConfig.UseNewDockerReplication ? "2" : "1");
                                var response = await client.SendAsync(request, context.CancellationToken);

                                // The remote body becomes the .incoming.json entry and the remote
                                // X-ProGet-FeedState header becomes the .incoming.state entry, so
                                // local and remote state sit side by side.
                                await WriteEntryAsync(Filename(feed, remoteFeedName), response.Content);
                                await WriteTextEntryAsync($"{Filename(feed, remoteFeedName, ".state")}", Response_FeedState(response, "X-ProGet-FeedState") ?? "unknown");
                            }

                            // The local state goes into FeedName.json. The entry stream is
                            // disposed at the end of this branch, because the archive in create
                            // mode allows only one open entry at a time.
                            using var jsonEntryStream = zip.CreateEntry(feed.FeedName + ".json", CompressionLevel.Optimal).Open();
                            FeedSyncHandler.WriteDockerFeedState(jsonEntryStream, dockerFeed);
                        }
                        else if (feed is AssetFeed assetFeed)
                        {
                            if (replicationConfig.Direction == ReplicationDirection.Outgoing)
                            {
                                using var request = new HttpRequestMessage(HttpMethod.Get, "/api/feed-replication/" + (remoteFeedName ?? feed.FeedName) + "/state");
                                var response = await client.SendAsync(request, context.CancellationToken);

                                await WriteEntryAsync(Filename(feed, remoteFeedName), response.Content);
                                await WriteTextEntryAsync($"{Filename(feed, remoteFeedName, ".state")}", Response_FeedState(response, "X-ProGet-FeedState") ?? "unknown");
                            }

                            using var jsonEntryStream = zip.CreateEntry(feed.FeedName + ".json", CompressionLevel.Optimal).Open();
                            // The writer is declared after the stream, so it is disposed first and
                            // flushes its text into the entry before the entry closes.
                            using var jsonEntryTextWriter = new StreamWriter(jsonEntryStream, PrivobexLib.UTF8Encoding);

                            FeedSyncHandler.WriteAssetFeedState(jsonEntryTextWriter, assetFeed);
                        }
                        else if (replicationConfig.UseNewPackageReplication && feed is IPackageFeed packageFeed)
                        {
                            if (replicationConfig.Direction == ReplicationDirection.Outgoing)
                            {
                                // The v3 API takes the feed name as a query argument and no state
                                // header is read here, so only the .incoming.json entry is
                                // written.
                                using var request = new HttpRequestMessage(HttpMethod.Get, "/api/feed-replication-v3/list?feedName=" + (remoteFeedName ?? feed.FeedName));
                                var response = await client.SendAsync(request, context.CancellationToken);
                                await WriteEntryAsync(Filename(feed, remoteFeedName), response.Content);
                            }

                            using var jsonEntryStream = zip.CreateEntry(feed.FeedName + ".json", CompressionLevel.Optimal).Open();
                            using var jsonWriter = new Utf8JsonWriter(jsonEntryStream);

                            // The local package list is written in the v3 listing format,
                            // honouring the request's cancellation token.
                            await FeedSyncV3Handler.WriteListPackagesJsonAsync(jsonWriter, packageFeed, context.CancellationToken);
                        }
                        else
                        {
                            if (replicationConfig.Direction == ReplicationDirection.Outgoing)
                            {
                                using var request = new HttpRequestMessage(HttpMethod.Get, "/api/feed-replication/" + (remoteFeedName ?? feed.FeedName) + "/state");
                                // The fallback branch asks the remote for NuGet sync version 2.
                                // The local metadata below is produced under the same version
                                // header, so both sides use one format.
                                request.Headers.Add("X-ProGet-NuGetSyncVersion", "2");
                                var response = await client.SendAsync(request, context.CancellationToken);

                                await WriteEntryAsync(Filename(feed, remoteFeedName), response.Content);
                                await WriteTextEntryAsync($"{Filename(feed, remoteFeedName, ".state")}", Response_FeedState(response, "X-ProGet-FeedState") ?? "unknown");
                            }

                            using var jsonEntryStream = zip.CreateEntry(feed.FeedName + ".json", CompressionLevel.Optimal).Open();
                            using var textWriter = new StreamWriter(jsonEntryStream, PrivobexLib.UTF8Encoding);

                            await FeedSyncHandler.WriteMetadata(textWriter, feed, new FeedSyncContext(new Dictionary<string, string?>() { { "X-ProGet-NuGetSyncVersion", "2" } }), context.CancellationToken);
                        }
                    }
                }
                finally
                {
                    feed?.Dispose();
                }
            }

            // These local helpers capture the archive. Each one opens a single entry, fills it and
            // closes it before returning, which keeps within the one-open-entry limit.
            async Task WriteEntryAsync(string fileName, HttpContent source)
            {
                using var entryStream = zip.CreateEntry(fileName, CompressionLevel.Optimal).Open();
                // Copies the HTTP body as received whatever its status code, so an error response
                // from the remote is archived like any other.
                await source.CopyToAsync(entryStream);
            }

            async Task WriteTextEntryAsync(string fileName, string content)
            {
                using var entryStream = zip.CreateEntry(fileName, CompressionLevel.Optimal).Open();
                using var entryTextWriter = new StreamWriter(entryStream);
                await entryTextWriter.WriteAsync(content);
            }
        }
    }

    /// <summary>
    /// Builds the client for remote state requests. The timeout is disabled so large state
    /// downloads are not cut off; a request ends only when it completes or the caller's
    /// cancellation token fires.
    /// </summary>
    private static HttpClient CreateHttpClient()
    {
        HttpClient client = Privobex.SDK.CreateHttpClient();
        client.Timeout = System.Threading.Timeout.InfiniteTimeSpan;

        // The application version header is added only when the version is known.
        Version? version = PrivobexLib.ApplicationVersion;
        if (version != null)
            client.DefaultRequestHeaders.Add("X-ProGet-Version", version.ToString());

        return client;
    }

    /// <summary>
    /// Builds the export button's onclick script, which opens the link's href itself. If the page
    /// sits in a parent iframe named like this window and the parent has jQuery with the dialog
    /// plugin, the script closes that dialog with refreshOnClose false and removes the iframe.
    /// Otherwise it closes the current window. Doubled braces in the interpolated line produce
    /// single braces in the script.
    /// </summary>
    internal static string GetRefreshOnCloseButtonJS()
    {
        var js = new StringBuilder();
        js.AppendLine("window.open($(this).attr('href'));");
        js.AppendLine("if (parent.jQuery && parent.jQuery.fn.inedojq_frameddialog && parent.jQuery('iframe[name=\"' + window.name + '\"]').length)");
        js.AppendLine($"parent.jQuery('iframe[name=\"' + window.name + '\"]').trigger('dialogclose',{{refreshOnClose:false}}).attr('src','about:blank').remove();");
        js.AppendLine("else{");
        js.AppendLine("window.close();");
        js.AppendLine("}");
        return js.ToString();
    }

    /// <summary>
    /// Names the entries that hold remote data. Example: feed Main with remote name Mirror gives
    /// Main(Mirror).incoming.json. A blank remote name, or one equal to Main ignoring case, gives
    /// Main.incoming.json; passing .state gives the matching .state name.
    /// </summary>
    static string Filename(Feed feed, string? remoteFeedName, string fileExtension = ".json")
    {
        var name = feed.FeedName;

        if (!string.IsNullOrWhiteSpace(remoteFeedName) && !feed.FeedName.Equals(remoteFeedName, StringComparison.OrdinalIgnoreCase))
            name = name + "(" + remoteFeedName + ")";

        name += ".incoming" + fileExtension;

        return name;
    }

    /// <summary>
    /// Returns the header's values joined with no separator, so a single value comes back
    /// unchanged. A missing header gives null, which callers replace with "unknown".
    /// </summary>
    internal static string? Response_FeedState(HttpResponseMessage response, string header)
    {
        if (response.Headers.TryGetValues(header, out var values))
            return string.Join(string.Empty, values);
        else
            return null;
    }
}
